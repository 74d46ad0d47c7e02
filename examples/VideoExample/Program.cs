// The library's example: a host that sends video to the LED modules. Usage: VideoExample <adapter MAC>
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Synevel;
using Control = Synevel.Control;

namespace VideoExample
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Control control = new Control(args[0]);
            VideoServerManager video = new VideoServerManager(args[0], control);
            // The modules send their status every second; it gives each its LED board.
            Thread.Sleep(2500);
            var modules = control.DeviceList.Where(d => d.LedBoard != null).ToList();

            video.SetDataMode(1, MTDefines.PIXEL_MODE.RAW, MTDefines.BITS_PER_COLOR.BIT8);
            video.Configure(FaceTable.CONFIGURATION_OPTIONS.SingleModulePerFace, modules);
            video.TestPatternType = VideoServerManager.TEST_PATTERN_TYPE.Patterns;

            // While the layout is open, a click lights that LED alone; closing it goes back to the
            // test pattern.
            LedLayout layout = new LedLayout();
            layout.InitializeBoard(modules[0].MAC, modules[0].LedBoard);
            layout.LedSelected += video.SelectSingleLED;
            layout.Shown += (s, e) => video.VideoMode = VideoServerManager.VIDEO_MODE.SingleLed;
            layout.FormClosed += (s, e) =>
            {
                video.VideoMode = VideoServerManager.VIDEO_MODE.TestPattern;
                video.StartTestPattern();
            };
            control.Shown += (s, e) => layout.Show(control);
            control.FormClosed += (s, e) => video.Close();
            Application.Run(control);
        }
    }
}
