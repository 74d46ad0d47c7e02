using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using SharpPcap;
using Synevel;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The module stand-in's two modules on vidt1, the Control on vidt0.
    /// </summary>
    public class VideoFixture : ModulesFixture
    {
        public VideoFixture() : base("vidt0", "vidt1") { }
    }

    /// <summary>
    /// Video to the modules through VideoServerManager, as it joins FrameSource and Videoserver,
    /// against the module stand-in, which prints one line per frame it receives; then the rules
    /// underneath.
    /// </summary>
    [Collection("Synevel devices")]
    public class VideoTests : IClassFixture<VideoFixture>
    {
        private readonly VideoFixture modules;
        private readonly List<Device> devices;

        public VideoTests(VideoFixture modules)
        {
            this.modules = modules;
            // The LedBoard comes from a module's status message, and Configure, LedLayout and
            // LedPositionQueue below all read it, so the tests wait until both modules have
            // reported.
            Assert.True(ModulesFixture.WaitFor(() => modules.Module(1).LedBoard != null && modules.Module(2).LedBoard != null));
            devices = new List<Device> { modules.Module(1), modules.Module(2) };
        }

        private VideoServerManager Start(VideoServerManager.TEST_PATTERN_TYPE type, MTDefines.BITS_PER_COLOR bits = MTDefines.BITS_PER_COLOR.BIT8)
        {
            VideoServerManager video = new VideoServerManager(Utils.GetMACAddressFromID("vidt0"), modules.Control);
            try
            {
                video.SetDataMode(1, MTDefines.PIXEL_MODE.RAW, bits);
                video.Configure(FaceTable.CONFIGURATION_OPTIONS.SingleModulePerFace, devices);
                // 100 ms frames, so several frames come within WaitFor's 3 s and Between's 100 ms
                // sleep is one frame period.
                video.FramePeriod = 100;
                video.TestPatternType = type;
                video.StartTestPattern();
                return video;
            }
            catch
            {
                // Closing here also waits for the daemon to end, so a failed Start does not leave
                // a server running into the next test.
                Close(video);
                throw;
            }
        }

        /// <summary>
        /// Makes a change between frames: a frame still being sent when its face changes size or
        /// goes away would be read past its end.
        /// </summary>
        private static void Between(VideoServerManager video, Action change)
        {
            video.StopTestPattern();
            // Lets the frame that was in flight finish before change touches the faces.
            Thread.Sleep(100);
            change();
            video.StartTestPattern();
        }

        private static void Close(VideoServerManager video)
        {
            video.Close();
            // The daemon's events are static: the next server starts once this one has ended.
            Assert.True(ModulesFixture.WaitFor(() => !Videoserver.TerminateDaemon.WaitOne(0)));
        }

        private int Mark()
        {
            // Lines before this count are ignored by Line and Frame.
            return modules.StandInLines.Count;
        }

        /// <summary>
        /// The first stand-in line after mark that holds every part, or null after 3 s.
        /// </summary>
        private string Line(int mark, params string[] parts)
        {
            string line = null;
            // The assignment inside the lambda keeps the matching line; each part must appear as a
            // substring, and WaitFor gives up after 3000 ms, leaving null.
            ModulesFixture.WaitFor(() => (line = modules.StandInLines.Skip(mark).FirstOrDefault(l => parts.All(l.Contains))) != null, 3000);
            return line;
        }

        private string Frame(int mark, int module, params string[] parts)
        {
            return Line(mark, new[] { "00:18:B7:00:00:0" + module + " frame" }.Concat(parts).ToArray());
        }

        private static int Sum(string line)
        {
            return int.Parse(Regex.Match(line, @"sum (\d+)").Groups[1].Value);
        }

        [Fact]
        public void ConfigureAddAndRemoveVideoDevices()
        {
            VideoServerManager video = Start(VideoServerManager.TEST_PATTERN_TYPE.Patterns);
            try
            {
                // Both modules get frames before anything changes.
                Assert.NotNull(Frame(Mark(), 1));
                Assert.NotNull(Frame(Mark(), 2));
                // A reset of the bound list (index -1) changes no device.
                modules.Control.DeviceList.ResetBindings();
                // Removal happens between frames so a frame is never built for a face that changes
                // partway through.
                Between(video, () => video.RemoveVideoDevice(devices[1].MAC));
                Assert.NotNull(Frame(Mark(), 1));
                // The frame of module 1 awaited above lets any line from a frame sent before the
                // removal land before this mark.
                int mark = Mark();
                Assert.NotNull(Frame(mark, 1));
                Assert.NotNull(Frame(Mark(), 1));
                // Two more frames of module 1 went by with none for module 2.
                Assert.DoesNotContain(modules.StandInLines.Skip(mark), l => l.StartsWith("00:18:B7:00:00:02 frame"));
                // Module 2 goes back on face 0 and receives frames again.
                video.AddVideoDevice(devices[1].MAC, 0, 0, 0, 20, 20);
                Assert.NotNull(Frame(Mark(), 2));
                // A record whose face does not exist gets no slot in the frame; the others go on.
                video.AddVideoDevice(new MAC("00:18:B7:00:00:98"), 9, 0, 0, 20, 20);
                // Not asserted: it only lets a frame built before the add go by.
                Frame(Mark(), 1);
                Assert.NotNull(Frame(Mark(), 1));
                Assert.NotNull(Frame(Mark(), 2));
            }
            finally
            {
                Close(video);
            }
        }

        [Fact]
        public void DataModesSetWhatEachFrameCarries()
        {
            VideoServerManager video = Start(VideoServerManager.TEST_PATTERN_TYPE.Patterns);
            try
            {
                Assert.NotNull(Frame(Mark(), 1, "mode 0x3C, 1600 bytes in 2 packets"));
                Between(video, () => video.SetDataMode(1, MTDefines.PIXEL_MODE.RAW, MTDefines.BITS_PER_COLOR.BIT16));
                // Between already restarted the pattern; the type change takes effect on the
                // running pattern.
                video.TestPatternType = VideoServerManager.TEST_PATTERN_TYPE.CorrectionPreview;
                // Low bits 0x03 double the size to 3200 bytes: 1496 + 1496 + 208, three packets.
                Assert.NotNull(Frame(Mark(), 1, "mode 0x3F, 3200 bytes in 3 packets"));
                // Back to 8 bits: the preview sends one byte a LED, the high one.
                Between(video, () => video.SetDataMode(1, MTDefines.PIXEL_MODE.RAW, MTDefines.BITS_PER_COLOR.BIT8));
                // Checked on module 2, which had the same mode change.
                Assert.NotNull(Frame(Mark(), 2, "mode 0x3C, 1600 bytes", "starts 17-17"));
            }
            finally
            {
                Close(video);
            }
        }

        [Fact]
        public void EveryTestPatternTypeReachesTheModules()
        {
            // SpanningTree first: its first tick draws, later ones resend the frame held.
            VideoServerManager video = Start(VideoServerManager.TEST_PATTERN_TYPE.SpanningTree);
            try
            {
                foreach (VideoServerManager.TEST_PATTERN_TYPE type in new[] { VideoServerManager.TEST_PATTERN_TYPE.SpanningTree,
                    VideoServerManager.TEST_PATTERN_TYPE.MacAddress, VideoServerManager.TEST_PATTERN_TYPE.SingleModule })
                {
                    video.TestPatternType = type;
                    // Module 2 gets 1600 bytes of 200; module 1 keeps whatever the SingleModule
                    // type gives a module without stored data.
                    if (type == VideoServerManager.TEST_PATTERN_TYPE.SingleModule)
                        video.SetSingleModulePattern(devices[1].MAC, Enumerable.Repeat((byte)200, 1600).ToArray());
                    // Not asserted: it lets a frame drawn with the previous type go by before the
                    // mark.
                    Frame(Mark(), 2);
                    int mark = Mark();
                    // Each module gets its own picture: its neighbours, its address, its data.
                    Assert.NotEqual(Sum(Frame(mark, 1)), Sum(Frame(mark, 2)));
                }
                // The stored data at the brightness of 9 percent.
                Assert.Equal(1600 * (200 * 9 / 100), Sum(Frame(Mark(), 2)));
                // Patterns and CorrectionPreview: the data mode and correction tests.
            }
            finally
            {
                Close(video);
            }
        }

        [Fact]
        public void ManualPatternBrightnessAndFramePeriodChangeWhatArrives()
        {
            VideoServerManager video = Start(VideoServerManager.TEST_PATTERN_TYPE.Patterns);
            try
            {
                // With the manual pattern on, the same picture is resent each frame until
                // NextPattern or PreviousPattern.
                video.ManualPattern = true;
                Frame(Mark(), 1);
                // Text after the last colon is everything after "frame N:", so comparing it
                // compares mode, size, packets, sum, first lit byte and starting bytes but not the
                // frame counter.
                string held = Frame(Mark(), 1).Split(':').Last();
                Assert.EndsWith(held, Frame(Mark(), 1));
                video.NextPattern();
                Frame(Mark(), 1);
                // The frame after the one that may still carry the old pattern must differ.
                Assert.DoesNotContain(held, Frame(Mark(), 1));
                video.PreviousPattern();
                Frame(Mark(), 1);
                Assert.EndsWith(held, Frame(Mark(), 1));

                int dim = Sum(Frame(Mark(), 1));
                video.BrightnessPercentage = 50;
                Frame(Mark(), 1);
                // The pattern's lit bytes are 25 at the starting brightness and 127 at 50 percent,
                // so a sum of 25 * n becomes 127 * n.
                Assert.Equal(dim / 25 * 127, Sum(Frame(Mark(), 1)));

                video.FramePeriod = 1000;
                Frame(Mark(), 1);
                int mark = Mark();
                // At a 1000 ms period at most one frame can land in 700 ms; at 100 ms at least
                // four must.
                Thread.Sleep(700);
                Assert.True(modules.StandInLines.Skip(mark).Count(l => l.StartsWith("00:18:B7:00:00:01 frame")) <= 1);
                video.FramePeriod = 100;
                Frame(Mark(), 1);
                mark = Mark();
                Thread.Sleep(700);
                Assert.True(modules.StandInLines.Skip(mark).Count(l => l.StartsWith("00:18:B7:00:00:01 frame")) >= 4);
            }
            finally
            {
                Close(video);
            }
        }

        [Fact]
        public void SingleLedLightsByCallAndByLayoutClickAndClosingTheLayoutResets()
        {
            VideoServerManager video = Start(VideoServerManager.TEST_PATTERN_TYPE.Patterns);
            LedLayout layout = new LedLayout();
            try
            {
                // In SingleLed mode the test pattern no longer decides what the modules show.
                video.VideoMode = VideoServerManager.VIDEO_MODE.SingleLed;
                int mark = Mark();
                video.SelectSingleLED(devices[0].MAC, 2, 5, 3, true);
                // Circuit 2's plane starts at 800; pixel (5, 3) of a 20-wide module is 65 further.
                Assert.NotNull(Frame(mark, 1, "sum 16, first lit byte 865"));
                // The vsync goes to that module alone, not to the broadcast address.
                Assert.NotNull(Line(mark, "00:18:B7:00:00:01 vsync"));
                Assert.DoesNotContain(modules.StandInLines.Skip(mark), l => l.Contains("vsync to all"));

                layout.InitializeBoard(devices[0].MAC, devices[0].LedBoard);
                layout.LedSelected += video.SelectSingleLED;
                layout.Show();
                // Calls the layout's private click handler for cell column 0, row 0 with a left
                // click, as a user's click would, through the LedSelected handler attached above.
                typeof(LedLayout).GetMethod("OnCellMouseClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(layout,
                    new object[] { null, new DataGridViewCellMouseEventArgs(0, 0, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)) });
                // The frame after the click has byte 0 lit.
                Assert.NotNull(Frame(mark, 1, "sum 32, first lit byte 0,"));
                mark = Mark();
                // No FormClosed handler is attached here, as the example program does; the frame
                // that follows is all dark.
                layout.Close();
                Assert.NotNull(Frame(mark, 1, "sum 0,"));

                // Back in test pattern mode the vsync is broadcast again.
                video.VideoMode = VideoServerManager.VIDEO_MODE.TestPattern;
                video.StartTestPattern();
                Assert.NotNull(Line(Mark(), "vsync to all modules"));
            }
            finally
            {
                layout.Dispose();
                Close(video);
            }
        }

        [Fact]
        public void CorrectionDataIsAddedAdjustedAndClearedInThePreview()
        {
            // 16-bit mode so each LED value shows as two bytes in the "starts" field.
            VideoServerManager video = Start(VideoServerManager.TEST_PATTERN_TYPE.CorrectionPreview, MTDefines.BITS_PER_COLOR.BIT16);
            try
            {
                video.ManualPattern = true;
                // Solid red makes the first two bytes of every frame the red value at 9 percent.
                video.ManualPatternType = VideoServerManager.MANUAL_PATTERN_TYPE.SolidRed;
                // 9 percent of 65535, high byte first: 0x170A; times (512 + correction) / 512.
                Assert.NotNull(Frame(Mark(), 1, "starts 17-0A"));
                // A correction of 100 scales by 612 / 512: about 5898 * 1.195, which gives 0x1B8A.
                video.AddCorrectionData(devices[0].MAC.String, 100, 0, 0);
                Assert.NotNull(Frame(Mark(), 1, "starts 1B-8A"));
                // The correction is per module: module 2 keeps the uncorrected value.
                Assert.NotNull(Frame(Mark(), 2, "starts 17-0A"));
                // An adjustment that would leave 0..127 is dropped; one with no stored value starts from 0.
                video.AdjustCorrectionData(devices[0].MAC.String, -120, 0, 0);
                // Module 2 has no stored value, so this adjustment gives -5, outside 0..127, and
                // is dropped like the one above.
                video.AdjustCorrectionData(devices[1].MAC.String, -5, 0, 0);
                Assert.NotNull(Frame(Mark(), 2, "starts 17-0A"));
                Assert.NotNull(Frame(Mark(), 1, "starts 1B-8A"));
                // 100 - 30 leaves 70, so the scale is 582 / 512, about 0x1A30.
                video.AdjustCorrectionData(devices[0].MAC.String, -30, 0, 0);
                Assert.NotNull(Frame(Mark(), 1, "starts 1A-30"));
                // Clearing removes every module's correction.
                video.ClearCorrectionData();
                Assert.NotNull(Frame(Mark(), 1, "starts 17-0A"));
            }
            finally
            {
                Close(video);
            }
        }

        [Fact]
        public void SilencedModuleRetriesThenTimesOutWithoutStoppingTheOthers()
        {
            // A second capture on the modules' side of the veth pair records the raw frames the
            // manager sends.
            PcapDevice wire = Pcap.GetAllDevices().First(d => d.Name == "vidt1");
            List<byte[]> frames = new List<byte[]>();
            wire.OnPacketArrival += (s, p) => { lock (frames) frames.Add(p.Bytes); };
            wire.OpenStandard(true, 1);
            wire.StartCapture();
            // A record with default values until the first report arrives, so the WaitFor lambdas
            // never read null.
            Videoserver.StatisticsRecord statistics = new Videoserver.StatisticsRecord();
            VideoServerManager video = Start(VideoServerManager.TEST_PATTERN_TYPE.Patterns);
            try
            {
                video.StatisticsHandler = r => statistics = r;
                // Resends come at every 8th wake of the daemon: on a loaded machine the two resends
                // need more than 100 ms to go out before the next frame.
                video.FramePeriod = 500;
                MAC silent = new MAC("00:18:B7:00:00:99");
                video.AddVideoDevice(silent, 0, 0, 0, 20, 20);
                // At least three retries and one dropped frame show the manager gave up on the
                // silent module.
                Assert.True(ModulesFixture.WaitFor(() => statistics.PacketRetries >= 3 && statistics.DroppedFrames >= 1));
                // The answering modules still get complete frames while the silent one times out.
                Assert.NotNull(Frame(Mark(), 1));
                Assert.NotNull(Frame(Mark(), 2));
                // Statistics come every 500 ticks, so the acks of the frames above can show a report later.
                Assert.True(ModulesFixture.WaitFor(() => statistics.AckPackets > 0 && statistics.TotalPackets > statistics.AckPackets && statistics.FramesPerSecond > 0));

                byte[][] sent = null;
                // Headers are payload type 0x41 at frame byte 14; four of them means a header, its
                // two resends and the next frame's header.
                Assert.True(ModulesFixture.WaitFor(() =>
                {
                    lock (frames)
                        sent = frames.Where(f => f[14] == 0x41 && new MAC(f).Value == silent.Value).ToArray();
                    return sent.Length >= 4;
                }));
                // A header and two resends of it, alike (the resend was byte-swapped), then the
                // module is given up for that frame; the next frame's header follows.
                Assert.All(sent.Take(3), f => Assert.Equal(sent[0], f));
                // The fourth header differs from the first three at payload byte 1.
                Assert.NotEqual(sent[0][15], sent[3][15]);
                byte[] header = sent[0];
                // The header's source field is this address, not vidt0's.
                Assert.Equal("00:18:B7:FF:FF:FF", new MAC(header.Skip(6).ToArray()).String);
                // Length field 46 and payload type 0x41.
                Assert.Equal(new byte[] { 0, 46, 0x41 }, header.Skip(12).Take(3));
                // Payload bytes 9 to 26 are nine pairs of 0x40, 0x00.
                Assert.Equal(Enumerable.Repeat(new byte[] { 0x40, 0 }, 9).SelectMany(b => b), header.Skip(14 + 9).Take(18));
                Assert.Equal(0x3C, header[14 + 27]);

                // Data packets: type, sequence (frame bits 7-6, packet index), module id, data.
                // The last frame's second packet and its first: a late ack can put a resend between
                // them, or end a frame after its first.
                byte[][] data;
                lock (frames)
                    data = frames.Where(f => f[14] == 0x42 && new MAC(f).Value == devices[0].MAC.Value).ToArray();
                byte[] second = data.Last(f => (f[15] & 0x3F) == 2);
                // 1500 - 4 header bytes = 1496 data bytes, and 108 - 4 = 104; together the 1600
                // bytes of a 0x3C frame.
                Assert.Equal(new[] { 1500, 108 }, new[] { data.Last(f => f[15] == second[15] - 1), second }.Select(f => (f[12] << 8) | f[13]));
            }
            finally
            {
                // The manager closes before the capture stops, so its last frames can still be
                // captured.
                Close(video);
                wire.StopCapture();
                wire.Close();
            }
        }

        [Fact]
        public void CloseStopsFramesAndStatistics()
        {
            int reports = 0;
            VideoServerManager video = Start(VideoServerManager.TEST_PATTERN_TYPE.Patterns);
            try
            {
                // Counts every statistics report from here on.
                video.StatisticsHandler = r => reports++;
                Assert.NotNull(Frame(Mark(), 1));
            }
            finally
            {
                Close(video);
            }
            int mark = Mark(), before = reports;
            // Longer than a second, so a daemon still running would have produced frames at 100 ms
            // and likely a report.
            Thread.Sleep(1100);
            Assert.DoesNotContain(modules.StandInLines.Skip(mark), l => l.Contains("frame"));
            Assert.Equal(before, reports);
        }

        [Fact]
        public void CapturedFrameReachesTheModules()
        {
            VideoServerManager video = Start(VideoServerManager.TEST_PATTERN_TYPE.Patterns);
            // Room for one 100 x 100 RGB24 frame, 3 bytes a pixel.
            IntPtr buffer = Marshal.AllocHGlobal(100 * 100 * 3);
            try
            {
                Between(video, () => video.SetDataMode(1, MTDefines.PIXEL_MODE.BGR, MTDefines.BITS_PER_COLOR.BIT8));
                // With the pattern stopped, only the captured frame can reach the modules.
                video.StopTestPattern();
                // StartVideo hands SampleGrabberCB's buffers to FrameSource.OnCaptureDone.
                FrameSource source = (FrameSource)typeof(VideoServerManager).GetField("frameSource", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(video);
                SampleGrabberCB grabber = new SampleGrabberCB();
                grabber.OnCaptureDone += source.OnCaptureDone;
                // An RGB24 frame of 100 x 100, pixel (x, y) = x, y, 7, bottom row first.
                for (int i = 0; i < 100 * 100; i++)
                    Marshal.Copy(new byte[] { (byte)(i % 100), (byte)(i / 100), 7 }, 0, buffer + i * 3, 3);
                int mark = Mark();
                ((ISampleGrabberCB)grabber).BufferCB(0, buffer, 100 * 100 * 3);
                // The module's 20 x 20 region starts at the picture's top row, y = 99.
                Assert.NotNull(Frame(mark, 1, "mode 0x2C, 1200 bytes in 1 packets, sum 42400", "starts 00-63-07-01-63-07-02-63"));
                // Module 2's face takes a region with the same sum.
                Assert.NotNull(Frame(mark, 2, "sum 42400"));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
                Close(video);
            }
        }

        [Fact]
        public void FaceTableSizesPacketsAndMatchesFaces()
        {
            LedBoard.LED_POSITION[] four = devices[0].LedBoard.LedPositionQueue.ToArray();
            // A region 30 wide by 60 lines in mode 0x2C: 30 * 3 = 90 bytes a line.
            FaceTable.FaceTableRecord raster = new FaceTable.FaceTableRecord(20, 20, 0, 0, 20, 20, 30, 60, 0x2C, four, null);
            // 90-byte lines: 16 to a packet, 60 lines in 4 packets, 12 in the last.
            Assert.Equal(new[] { 3, 16, 12 }, new[] { raster.NumFullVideoPacketsRequired, raster.NumLinesPerFullPacket, raster.NumLinesForLastPacket });
            // 750-byte lines, one to a packet: 3 lines take 3 packets, though their bytes fit in 2.
            FaceTable.FaceTableRecord wide = new FaceTable.FaceTableRecord(250, 3, 0, 0, 250, 3, 250, 3, 0x2C, four, null);
            Assert.Equal(new[] { 2, 1, 1 }, new[] { wide.NumFullVideoPacketsRequired, wide.NumLinesPerFullPacket, wide.NumLinesForLastPacket });
            // Mode 0x3F: 400 pixels, 4 circuits, 2 bytes = 3200; 3200 - 2 * 1496 = 208 for the
            // last packet.
            FaceTable.FaceTableRecord led16 = new FaceTable.FaceTableRecord(20, 20, 0, 0, 20, 20, 20, 20, 0x3F, four, null);
            Assert.Equal(new[] { 3200, 3, 208 }, new[] { led16.LedBufferSize, led16.LedBufferNumPackets, led16.LedBufferLastPacketSize });
            // 22 * 17 = 374 pixels times 4 = 1496, exactly one packet, so the last packet is full
            // rather than empty.
            FaceTable.FaceTableRecord exact = new FaceTable.FaceTableRecord(22, 17, 0, 0, 22, 17, 22, 17, 0x3C, four, null);
            Assert.Equal(new[] { 1496, 1, 1496 }, new[] { exact.LedBufferSize, exact.LedBufferNumPackets, exact.LedBufferLastPacketSize });

            FaceTable table = new FaceTable();
            MAC a = new MAC("00:18:B7:00:00:0A"), b = new MAC("00:18:B7:00:00:0B"), c = new MAC("00:18:B7:00:00:0C");
            // AddFace returns the face index: b, with the same LED positions as a, joins face 0.
            Assert.Equal(0, table.AddFace(20, 20, 0, 0, 20, 20, 20, 20, 0x3C, four, a));
            Assert.Equal(0, table.AddFace(20, 20, 0, 0, 20, 20, 20, 20, 0x3C, four, b));
            // c, with its LED positions reversed, needs a face of its own.
            Assert.Equal(1, table.AddFace(20, 20, 0, 0, 20, 20, 20, 20, 0x3C, four.Reverse().ToArray(), c));
            table.RemoveVideoDevice(a);
            // With a gone, face 0 still holds b.
            Assert.Equal(0, table.GetFaceIndex(b));
            table.RemoveVideoDevice(b);
            // With face 0 emptied, c's face moves down to index 0.
            Assert.Equal(0, table.GetFaceIndex(c));
            table.Configuration = FaceTable.CONFIGURATION_OPTIONS.SingleModulePerFace;
            // In SingleModulePerFace mode a gets a new face instead of joining c's.
            Assert.Equal(1, table.AddFace(20, 20, 0, 0, 20, 20, 20, 20, 0x3C, four.Reverse().ToArray(), a));
        }

        [Fact]
        public void SingleLedIsAddressedByRowAndColumnOnANonSquareModule()
        {
            FaceTable table = new FaceTable();
            MAC mac = new MAC("00:18:B7:00:00:0D");
            // 4 pixels wide, 10 high: x 3, y 8 is byte 8 * 4 + 3 of the one circuit.
            table.AddFace(4, 10, 0, 0, 4, 10, 4, 10, 0x3C, new[] { new LedBoard.LED_POSITION(LedBoard.LED_COLOR.RED, 1, 0, 0) }, mac);
            // A FrameSource over the table with a 4 x 10 picture.
            FrameSource source = new FrameSource(ref table, 4, 10);
            byte[] lit = null;
            source.NewFrame += (ref byte[][] frames, int width, int height) => lit = frames[0];
            // Circuit 1, x 3, y 8 gives byte 35; the single LED lights alone in the frame.
            source.SelectSingleLED(mac, 1, 3, 8, false);
            Assert.Equal(new[] { 35 }, Enumerable.Range(0, lit.Length).Where(i => lit[i] != 0));
        }

        /// <summary>
        /// The first frames a FrameSource builds with the test pattern running every 50 ms. A tick
        /// of an earlier run can still deliver the first.
        /// </summary>
        private static List<byte[][]> Frames(FrameSource source, int count)
        {
            List<byte[][]> built = new List<byte[][]>();
            ManualResetEvent got = new ManualResetEvent(false);
            NewFrameHandler handler = (ref byte[][] frames, int width, int height) => 
            {
                lock (built)
                {
                    built.Add(frames);
                    // Set at exactly count; later ticks can still add frames before the pattern
                    // stops, so only the first count are returned.
                    if (built.Count == count)
                        got.Set();
                }
            };
            source.NewFrame += handler;
            source.FramePeriod = 50;
            source.StartTestPattern();
            try
            {
                Assert.True(got.WaitOne(5000));
            }
            finally
            {
                // Stopping and unhooking in finally keeps a failed wait from leaving a running
                // pattern that would feed a later call.
                source.StopTestPattern();
                source.NewFrame -= handler;
            }
            lock (built)
                return built.Take(count).ToList();
        }

        private static Dictionary<string, Synevel.Control.SpanningTreeInfo> Alone(params MAC[] macs)
        {
            string none = new MAC().String;
            // Every module maps to the same record, with each neighbour set to new MAC().String,
            // so no module has a neighbour.
            return macs.ToDictionary(m => m.String, m => new Synevel.Control.SpanningTreeInfo("00:18:B7:DD:DD:DD", none, none, none, none, none));
        }

        [Fact]
        public void PatternTypeChangesStopThePreviewANewTopologyIsRedrawnAndAddressesKeepToTheModule()
        {
            LedBoard.LED_POSITION[] red = { new LedBoard.LED_POSITION(LedBoard.LED_COLOR.RED, 0, 0, 0) };
            MAC a = new MAC("00:18:B7:00:00:1A"), b = new MAC("00:18:B7:00:00:1B"), c = new MAC("00:18:B7:00:00:1C");
            FaceTable table = new FaceTable { Configuration = FaceTable.CONFIGURATION_OPTIONS.SingleModulePerFace };
            table.AddFace(16, 16, 0, 0, 16, 16, 16, 16, 0x3C, red, a);
            FrameSource source = new FrameSource(ref table, 16, 16);
            try
            {
                // The preview lights red at 9 percent (23) every 4 ticks; the patterns use 25.
                source.TestPatternType = VideoServerManager.TEST_PATTERN_TYPE.CorrectionPreview;
                // Switching away from the preview must stop it: 8 frames at 50 ms cover more than
                // one 4-tick preview cycle, and none holds 23.
                source.TestPatternType = VideoServerManager.TEST_PATTERN_TYPE.Patterns;
                Assert.DoesNotContain(Frames(source, 8), f => f[0].Contains((byte)23));

                source.SpanningTreeTopology = Alone(a);
                source.TestPatternType = VideoServerManager.TEST_PATTERN_TYPE.SpanningTree;
                // Alone, the module's outline is closed on the right; with a module there it is open.
                Assert.NotEqual(0, Frames(source, 2)[1][0][15 + 5 * 16]);
                Dictionary<string, Synevel.Control.SpanningTreeInfo> joined = Alone(a, b);
                Synevel.Control.SpanningTreeInfo info = joined[a.String];
                info.Right = b.String;
                joined[a.String] = info;
                // With b on a's right, the right edge of the outline is open and that pixel is
                // dark.
                source.SpanningTreeTopology = joined;
                Assert.Equal(0, Frames(source, 2)[1][0][15 + 5 * 16]);

                // Address text: none on a module too short for its 7 rows; a face with no device
                // gets its border alone.
                lock (table)
                {
                    table.AddFace(32, 6, 0, 0, 32, 6, 32, 6, 0x3C, red, b);
                    table.AddFace(16, 15, 0, 0, 16, 15, 16, 15, 0x3C, red, c);
                    table.AddFace(16, 16, 0, 0, 16, 16, 16, 16, 0x3C, red, new MAC("00:18:B7:00:00:1D"));
                    // Face 3 keeps its record but has no device.
                    table.Faces[3].Devices.Clear();
                }
                source.SpanningTreeTopology = Alone(a, b, c);
                source.TestPatternType = VideoServerManager.TEST_PATTERN_TYPE.MacAddress;
                // Alone, a module's outline is closed on all four sides.
                Assert.Equal(new[] { 2 * 32 + 2 * 4, 2 * 16 + 2 * 13, 16 + 15 }, Frames(source, 2)[1].Skip(1).Select(f => f.Count(p => p != 0)));
            }
            finally
            {
                source.Close();
            }
        }

        [Fact]
        public void TestPatternsStepThroughEachCircuitThenWhiteAndWrap()
        {
            // A TestPatterns with only the first two LED positions, so the steps cover two
            // circuits.
            TestPatterns patterns = new TestPatterns(devices[0].LedBoard.LedPositionQueue.Take(2).ToArray());
            var order = new[] { TestPatterns.LED_PATTERN.V_STRIPE1, TestPatterns.LED_PATTERN.V_STRIPE2, TestPatterns.LED_PATTERN.H_STRIPE1,
                TestPatterns.LED_PATTERN.H_STRIPE2, TestPatterns.LED_PATTERN.SOLID };
            var steps = new List<TestPatterns.LedColorPattern> { patterns.GetCurrentPattern() };
            for (int i = 0; i < 11; i++)
                steps.Add(patterns.GetNextPattern());
            // Twelve steps: the five patterns on the first circuit, the five on the second, white,
            // then wrapping to V_STRIPE1.
            Assert.Equal(order.Concat(order).Concat(new[] { TestPatterns.LED_PATTERN.WHITE, TestPatterns.LED_PATTERN.V_STRIPE1 }), steps.Select(s => s.Pattern));
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 1, 1, 1, 1, 1, 0, 0 }, steps.Select(s => s.CircuitNumber));
            // Stepping back from the wrap returns to WHITE.
            Assert.Equal(TestPatterns.LED_PATTERN.WHITE, patterns.GetPreviousPattern().Pattern);
        }

        [Fact]
        public void StatisticsRatesFollowFrameTimeAndPackets()
        {
            Videoserver.StatisticsRecord record = new Videoserver.StatisticsRecord { FrameTime = 40, FramesPerSecond = 12.5, TotalPackets = 250000, PacketRetries = 5 };
            // A 40 ms frame time allows at most 1000 / 40 = 25 frames per second.
            Assert.Equal(25, record.MaxFramesPerSecond);
            // 50 matches 12.5 of the 25 possible frames per second as a percentage.
            Assert.Equal(50, record.Bandwidth);
            // 5 retries in 250000 packets is 5 * 1000000 / 250000 = 20 per million, compared to 6
            // decimal places.
            Assert.Equal(20, record.RetriesPPM, 6);
            // A record with every field at its default reports a bandwidth of 0.
            Assert.Equal(0, new Videoserver.StatisticsRecord().Bandwidth);
        }
    }
}
