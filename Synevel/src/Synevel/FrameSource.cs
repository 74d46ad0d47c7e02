/*
 * Builds LED frames, one byte array per face in face-table order, and hands each finished set to
 * NewFrame subscribers. Frames come from two places: a DirectShow screen capture, whose
 * sample-grabber callback reaches OnCaptureDone, and a periodic multimedia timer whose Tick runs
 * one pattern builder. That builder is BuildMacPattern until TestPatternType is first set, and
 * after that whichever builder TestPatternType chooses; SelectSingleLED and SetSingleModulePattern
 * change frames on demand. The methods share currentFrame, previousFrame, brightness and the glyph
 * table, and every method that locks takes the face table before currentFrame, which is replaced
 * on each rebuild. Callers pick a pattern type, call StartTestPattern or StartVideo, then the
 * matching Stop method, and Close last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Synevel
{
    public class FrameSource
    {
        /// <summary>
        /// Full-scale value written into the 'r' and 'c' glyphs, which ignore the brightness
        /// setting.
        /// </summary>
        private const byte LED_RAW_VALUE = 255;
        //Actual Video Resolution
        int frameWidth, frameHeight;
        //Location to Start Screen Capture
        int videoStartX, videoStartY;
        //Pattern Counter
        int patternCount;

        /// <summary>
        /// Last frame set a builder kept. Most builders point it at the same arrays as
        /// currentFrame. The single-module path instead keeps it as a separate unscaled copy, which
        /// BuildSingleModulePattern scales into currentFrame on each tick. FrameChanged compares
        /// the two.
        /// </summary>
        private byte[][] previousFrame;
        /// <summary>
        /// Frame set being built or sent: one byte array per face, in face-table order. It is also
        /// the object the builders lock, and it is replaced while that lock is held, so every
        /// method that replaces it takes the face-table lock first.
        /// </summary>
        private byte[][] currentFrame;
        //Video Status
        bool bVideoRunning;
        //The brightness to apply to the LEDs
        private byte brightness;
        /// <summary>
        /// Set once BuildSpanningTreeTopology has drawn and sent a full frame, and cleared when
        /// SpanningTreeTopology is assigned. While it is false, the next spanning-tree tick redraws
        /// instead of resending.
        /// </summary>
        private bool frameValid;
        /// <summary>
        /// When true, BuildTestPattern repeats each face's current pattern and
        /// BuildCorrectionPreview takes its colour from ManualPatternType instead of stepping on
        /// each tick.
        /// </summary>
        private bool manualPattern;
        private VideoServerManager.MANUAL_PATTERN_TYPE manualPatternType;
        /// <summary>
        /// Periodic timer that drives the pattern builders; TestPatternType decides which handler
        /// its Tick runs.
        /// </summary>
        private Multimedia.Timer mControlTimer;
        /// <summary>
        /// Same object the caller holds. Its face list sets how many frame arrays there are and
        /// their sizes, and it is locked before currentFrame.
        /// </summary>
        private FaceTable faceTable;
        /// <summary>
        /// Palette table. None of the builders reads it.
        /// </summary>
        private System.Drawing.Color[] colors = new System.Drawing.Color[] {System.Drawing.Color.Blue, System.Drawing.Color.Green,
        System.Drawing.Color.Yellow, System.Drawing.Color.DarkKhaki, System.Drawing.Color.DarkSalmon, System.Drawing.Color.Firebrick,
        System.Drawing.Color.Red, System.Drawing.Color.LightSkyBlue, System.Drawing.Color.DarkOrange, System.Drawing.Color.Purple};

        /// <summary>
        /// Read only by BuildCorrectionPreview, and only while ManualPattern is true. SolidRed,
        /// SolidGreen, SolidBlue and SolidWhite pin the colour step; any other value leaves the
        /// last step in place.
        /// </summary>
        public VideoServerManager.MANUAL_PATTERN_TYPE ManualPatternType
        {
            get
            { return manualPatternType; }
            set
            { manualPatternType = value; }
        }

        public bool ManualPattern
        {
            get
            { return manualPattern; }
            set
            { manualPattern = value; }
        }

        private VideoServerManager.TEST_PATTERN_TYPE testPatternType;
        private Dictionary<string, Synevel.Control.SpanningTreeInfo> spanningTreeTopology;
        /// <summary>
        /// Neighbour, child, root and status data keyed by device string; the builders index it
        /// with the first device string of each face. Assigning it clears frameValid, so the next
        /// spanning-tree tick redraws at once instead of resending the cached frame.
        /// </summary>
        public Dictionary<string, Synevel.Control.SpanningTreeInfo> SpanningTreeTopology
        {
            get
            { return spanningTreeTopology; }
            set
            { spanningTreeTopology = value; frameValid = false; }
        }

        /// <summary>
        /// Removing a handler that is not attached does nothing, so detaching all five first leaves
        /// exactly the chosen builder on Tick, or none for a value outside the switch. This also
        /// drops the BuildMacPattern handler the constructor attaches. The change applies from the
        /// next tick without restarting the timer.
        /// </summary>
        public VideoServerManager.TEST_PATTERN_TYPE TestPatternType
        {
            get
            { return testPatternType; }
            set
            {
                testPatternType = value;
                //Make sure all of the event handlers are detached
                mControlTimer.Tick -= BuildTestPattern;
                mControlTimer.Tick -= BuildMacPattern;
                mControlTimer.Tick -= BuildSpanningTreeTopology;
                mControlTimer.Tick -= BuildSingleModulePattern;
                mControlTimer.Tick -= BuildCorrectionPreview;

                switch (testPatternType)
                {
                    case VideoServerManager.TEST_PATTERN_TYPE.Patterns:
                        mControlTimer.Tick += BuildTestPattern;
                        break;

                    case VideoServerManager.TEST_PATTERN_TYPE.MacAddress:
                        mControlTimer.Tick += BuildMacPattern;
                        break;

                    case VideoServerManager.TEST_PATTERN_TYPE.SpanningTree:
                        mControlTimer.Tick += BuildSpanningTreeTopology;
                        break;

                    case VideoServerManager.TEST_PATTERN_TYPE.SingleModule:
                        mControlTimer.Tick += BuildSingleModulePattern;
                        break;
                    case VideoServerManager.TEST_PATTERN_TYPE.CorrectionPreview:
                        mControlTimer.Tick += BuildCorrectionPreview;
                        break;
                }
            }
        }

        /// <summary>
        /// Ticks since the last full spanning-tree redraw; set back to 0 on each redraw.
        /// </summary>
        private int spanningTreeCounter = 0;

        /// <summary>
        /// Side of a module face an arrow is drawn on; the key of the side map InsertRootChild
        /// keeps for each call.
        /// </summary>
        public enum ARROW_LOCATION
        {
            Top,
            Bottom,
            Left,
            Right
        }

        /// <summary>
        /// What InsertRootChild has recorded on a side: Standard for an arrow to an adjacent
        /// neighbour, Child or Root for the shorter arrows toward non-adjacent ones, End for the
        /// end-of-chain block, and Unassigned for a free side. Later steps take only a free side or
        /// one that already holds their own kind.
        /// </summary>
        public enum ARROW_TYPE
        {
            Standard,
            Child,
            Root,
            Source,
            End,
            Unassigned
        }

        /// <summary>
        /// Stored as a 0–255 byte with integer division in both directions, so values do not
        /// round-trip. Setting 10 gives brightness 2550 / 100 = 25, and reading it back gives 2500
        /// / 255 = 9. Setting it rebuilds the glyph table, because lit glyph pixels hold the
        /// brightness value itself.
        /// </summary>
        public int BrightnessPercentage
        {
            get{return brightness*100/255;}
            set
            {
                brightness = ((byte)(value * 255 / 100));
                InitializeCharacterLookup();
            }
        }

        private Dictionary<string, System.Drawing.Color> topologyColors = new Dictionary<string, System.Drawing.Color>();

        /// <summary>
        /// Glyph bitmaps keyed by character, stored row by row and seven rows tall; each glyph's
        /// width is its length divided by 7.
        /// </summary>
        private Dictionary<char, byte[]> charLookup;
        /// <summary>
        /// Per-channel correction bytes for one module. BuildCorrectionPreview reads each as a
        /// signed byte and scales that channel's output by (512 + value) / 512.
        /// </summary>
        public struct CorrectionData
        {
            public byte Red;
            public byte Green;
            public byte Blue;

            public CorrectionData(byte red, byte green, byte blue)
            {
                Red = red;
                Green = green;
                Blue = blue;
            }
        }
        /// <summary>
        /// Keyed by the first device string of a face; a face with no entry gets no correction.
        /// </summary>
        private Dictionary<string,CorrectionData> moduleCorrectionData = new Dictionary<string,CorrectionData>();
        public Dictionary<string, CorrectionData> ModuleCorrectionData
        {
            get { return moduleCorrectionData; }
            set { moduleCorrectionData = value; }
        }

        /// <summary>
        /// DirectShow objects that StartVideo creates and StopVideo releases. OnCaptureDone's error
        /// path also registers the grabber callback again.
        /// </summary>
        private ISampleGrabber		sampGrabber = null;
        private IMediaControl		mediaCtrl = null;
        private VideoInfoHeader		videoInfoHeader;
        private IGraphBuilder		graphBuilder = null;
        private SampleGrabberCB		sampleGrabberCB = null;

        /// <summary>
        /// Raised with the frame set passed by reference, plus the capture width and height.
        /// Callers pass currentFrame itself, so a handler that assigns a new array replaces
        /// currentFrame.
        /// </summary>
        public event NewFrameHandler NewFrame;

        /// <summary>
        /// Capture size in pixels. StartVideo builds the capture rectangle from it, OnCaptureDone
        /// and BuildTestPattern2 size their arrays from it, and every NewFrame call reports it,
        /// including calls that carry module-sized frames.
        /// </summary>
        public int FrameWidth
        {
            get { return frameWidth; }
            set { frameWidth = value; }
        }
        public int FrameHeight
        {
            get { return frameHeight; }
            set { frameHeight = value; }
        }

        /// <summary>
        /// Top-left corner of the captured screen region. It is read only when StartVideo builds
        /// the source name, so a change applies on the next start.
        /// </summary>
        public int VideoStartX
        {
            set { videoStartX = value; }
            get { return videoStartX; }
        }
        public int VideoStartY
        {
            set { videoStartY = value; }
            get { return videoStartY; }
        }

        /// <summary>
        /// Reflects only the timer; it can be true while no builder is attached to Tick.
        /// </summary>
        public bool IsRunningTestPattern
        {
            get { return mControlTimer.IsRunning; }
        }
        public bool IsRunningVideo
        {
            get { return bVideoRunning; }
        }

        /// <summary>
        /// Timer period in milliseconds, 1000 after construction. It also sets how many
        /// spanning-tree ticks pass between full redraws.
        /// </summary>
        public int FramePeriod
        {
            get { return mControlTimer.Period; }
            set { mControlTimer.Period = value; }
        }

        /// <summary>
        /// Starts with an empty frame set so that currentFrame is never null when it is locked, and
        /// with BuildMacPattern on the timer until TestPatternType is set. The timer is created but
        /// not started.
        /// </summary>
        public FrameSource(ref FaceTable faceTable, int frameWidth, int frameHeight)
        {
            this.frameWidth = frameWidth;
            this.frameHeight = frameHeight;
            videoStartX = 0;
            videoStartY = 0;                    
            this.faceTable = faceTable;
            currentFrame = new byte[0][];
            bVideoRunning = false;

            mControlTimer = new Multimedia.Timer( );

            // Periodic, 1000 ms apart with 10 ms resolution: one frame per second until
            // FramePeriod changes.
            mControlTimer.Mode = Multimedia.TimerMode.Periodic;
            mControlTimer.Period = 1000;
            mControlTimer.Resolution = 10;
            // Attached here directly rather than through TestPatternType, so testPatternType keeps
            // its default value until it is first set.
            mControlTimer.Tick += BuildMacPattern;

            // The setter already builds the glyph table at brightness 25; the later
            // InitializeCharacterLookup call builds it again with the same value.
            BrightnessPercentage=10;
            patternCount = 0;
            InitializeCharacterLookup();
            frameValid = false;
            manualPattern = false;
        }

        /// <summary>
        /// Hides the original BuildSpanningTreeTopology from the user by allowing it to update at a normal rate, then extracting the relevant information and running at a reduced rate of once every 10 seconds
        /// </summary>
        private void BuildSpanningTreeTopology(object sender, EventArgs e)
        {
            spanningTreeCounter++;
            // A full redraw happens once every 10000/FramePeriod ticks, which is about every 10 s.
            // With a 1000 ms period that is every 10th tick; between redraws the cached frame is
            // sent again. A period above 10000 gives 0, so every tick redraws. The redraw also
            // happens when a new topology marked the cached frame stale, or when the face count no
            // longer matches it.
            if (spanningTreeCounter < 10000 / FramePeriod && frameValid && currentFrame.Length == faceTable.Faces.Count)
            {
                OnNewFrame(ref currentFrame);
            }
            else
            {
                // Reset before redrawing, so the next redraw is again 10000 / FramePeriod ticks
                // away.
                spanningTreeCounter = 0;
                string localMac;

                lock (faceTable)
                {
                    lock (currentFrame)
                    {
                        //Rebuild frame                        
                        currentFrame = new byte[faceTable.Faces.Count][];
                        int frameCounter = 0;

                        int planeStart;
                        // localMac is set once per rebuild, not once per face, so a face with no
                        // devices is drawn with whatever value the previous face left.
                        localMac = string.Empty;
                        if (faceTable != null)
                        {
                            if (faceTable.Faces.Count > 0)
                            {                                
                                foreach (FaceTable.FaceTableRecord face in faceTable.Faces)
                                {
                                    int ledCount = face.LedPositions.Count();
                                    // Each LED position gets its own plane of ModuleSizeX ×
                                    // ModuleSizeY bytes. Pixel (x, y) of plane i is at x +
                                    // y·ModuleSizeX + i·ModuleSizeX·ModuleSizeY, so on an 8×8
                                    // module, pixel (3, 1) of plane 2 is byte 3 + 8 + 128 = 139.
                                    currentFrame[frameCounter] = new byte[face.ModuleSizeX * face.ModuleSizeY * ledCount];

                                    if (face.Devices.Count > 0) localMac = face.Devices[0].String;

                                    for (int i = 0; i < face.LedPositions.Length; i++)
                                    {
                                        planeStart = i * face.ModuleSizeX * face.ModuleSizeY; //the index of each LED should have a whole copy of the module
                                        for (int y = 0; y < face.ModuleSizeY; y++)
                                        {
                                            for (int x = 0; x < face.ModuleSizeX; x++)
                                            {
                                                // Top and left edges are lit in blue and red planes,
                                                // and every other pixel is cleared first, so the
                                                // overlays below only ever add lit pixels.
                                                if ((x == 0 || y == 0) && (face.LedPositions[i].CircuitColor == LedBoard.LED_COLOR.BLUE || face.LedPositions[i].CircuitColor == LedBoard.LED_COLOR.RED))
                                                    currentFrame[frameCounter][x + y * face.ModuleSizeX + planeStart] = brightness;
                                                else
                                                    currentFrame[frameCounter][x + y * face.ModuleSizeX + planeStart] = 0;

                                                // Bottom and right edges are added where the
                                                // device's neighbour field equals the all-zeros
                                                // address string.
                                                if (spanningTreeTopology != null && spanningTreeTopology[localMac].Below == "00:00:00:00:00:00")
                                                {
                                                    if (y == face.ModuleSizeY - 1 && (face.LedPositions[i].CircuitColor == LedBoard.LED_COLOR.BLUE || face.LedPositions[i].CircuitColor == LedBoard.LED_COLOR.RED))
                                                        currentFrame[frameCounter][x + y * face.ModuleSizeX + planeStart] = brightness;
                                                }
                                                if (spanningTreeTopology != null && spanningTreeTopology[localMac].Right == "00:00:00:00:00:00")
                                                {
                                                    if (x == face.ModuleSizeX - 1 && (face.LedPositions[i].CircuitColor == LedBoard.LED_COLOR.BLUE || face.LedPositions[i].CircuitColor == LedBoard.LED_COLOR.RED))
                                                        currentFrame[frameCounter][x + y * face.ModuleSizeX + planeStart] = brightness;
                                                }

                                            }
                                        }
                                    }

                                    // Arrows are drawn after the border, so they overwrite it
                                    // where they cross. Faces with no device string so far get no
                                    // arrows.
                                    if (!string.IsNullOrEmpty(localMac)) InsertRootChild(localMac, face.ModuleSizeX, face.ModuleSizeY, face.LedPositions, ref currentFrame[frameCounter]);
                                    frameCounter++;                                    
                                }
                                // previousFrame now refers to the very same arrays, so
                                // FrameChanged reports no change until another path replaces one
                                // of them.
                                previousFrame = currentFrame;
                                OnNewFrame(ref currentFrame);
                                // Set only after a full redraw has been sent; the resend branch
                                // relies on it together with the face-count check.
                                frameValid = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Compares previousFrame with currentFrame, first by outer length, then by each inner
        /// length, then byte by byte, and returns true at the first difference. Either set being
        /// null counts as changed. Two references to the same arrays therefore compare equal.
        /// </summary>
        public bool FrameChanged()
        {
            if (previousFrame == null || currentFrame == null) return true;
            if (previousFrame.Length != currentFrame.Length) return true;
            for (int i = 0; i < currentFrame.Length; i++)
            {
                if (currentFrame[i].Length != previousFrame[i].Length) return true;
                for (int j = 0; j < currentFrame[i].Length; j++)
                {
                    if (currentFrame[i][j] != previousFrame[i][j]) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Overlays spanning-tree arrows for one device onto every LED plane of a face frame,
        /// reading the device's four neighbours, Child and Root from spanningTreeTopology. The
        /// arrowTypes map lives for the whole call, across all pixels and planes, so a side a step
        /// picks on the first pixel is picked again on every later one. For a 16×16 module the
        /// centre is (8, 8) and the quarter points are 4 and 12.
        /// </summary>
        private void InsertRootChild(string mac, int width, int height, LedBoard.LED_POSITION[] ledPositions, ref byte[] frame)
        {
            int quarterWidth = 0, quarterHeight = 0, halfWidth, halfHeight, planeStart;
            bool onEdge = false;
            bool assigned = false;
            Dictionary<ARROW_LOCATION, ARROW_TYPE> arrowTypes = new Dictionary<ARROW_LOCATION, ARROW_TYPE>();
            arrowTypes.Add(ARROW_LOCATION.Top, ARROW_TYPE.Unassigned);
            arrowTypes.Add(ARROW_LOCATION.Bottom, ARROW_TYPE.Unassigned);
            arrowTypes.Add(ARROW_LOCATION.Left, ARROW_TYPE.Unassigned);
            arrowTypes.Add(ARROW_LOCATION.Right, ARROW_TYPE.Unassigned);
            // Integer halves and quarters: a width of 15 gives halfWidth 7 and quarterWidth 3.
            halfWidth = width / 2;
            halfHeight = height / 2;
            quarterWidth = halfWidth / 2;
            quarterHeight = halfHeight / 2;

            // With no topology the frame keeps only the border drawn by the caller.
            if (spanningTreeTopology == null) return;

            // onEdge marks a device with at least one neighbour field equal to the all-zeros
            // address. For such a device the non-adjacent arrows below may use only a side that
            // has no neighbour; an interior device may use any free side.
            if (spanningTreeTopology[mac].Below == "00:00:00:00:00:00" || spanningTreeTopology[mac].Above == "00:00:00:00:00:00" || spanningTreeTopology[mac].Left == "00:00:00:00:00:00" || spanningTreeTopology[mac].Right == "00:00:00:00:00:00")
            {
                onEdge = true;
            }

            for (int i = 0; i < ledPositions.Length; i++)
            {
                planeStart = i * width * height; //the index of each LED should have a whole copy of the module
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        //The blue line goes from the source to the root
                        if (spanningTreeTopology[mac].Child == spanningTreeTopology[mac].Right && spanningTreeTopology[mac].Right != "00:00:00:00:00:00")
                        {
                            // Child is the right-hand neighbour: a full-length line from the
                            // centre to the right edge, with its tip at width − 2 and wings at
                            // width − 3, so it points out toward the child. VerifyColor picks blue
                            // planes, or red ones when a blocked state applies.
                            if (VerifyColor(mac, ledPositions[i].CircuitColor, false, false))
                            {
                                if (x > halfWidth && y == halfHeight) frame[x + y * width + planeStart] = brightness;
                                if (x == width - 2 && (y == halfHeight - 1 || y == halfHeight + 1)) frame[x + y * width + planeStart] = brightness;
                                if (x == width - 3 && (y == halfHeight - 2 || y == halfHeight + 2)) frame[x + y * width + planeStart] = brightness;
                            }
                            // The side is recorded whether or not this plane passed the colour
                            // test, so later steps treat it as taken on every plane.
                            arrowTypes[ARROW_LOCATION.Right] = ARROW_TYPE.Standard;
                        }

                        //the red line goes from the source to the root
                        if (spanningTreeTopology[mac].Root == spanningTreeTopology[mac].Left && spanningTreeTopology[mac].Left != "00:00:00:00:00:00")
                        {
                            // Root is the left-hand neighbour: a line from the left edge to the
                            // centre, tip at x = 3 and wings at x = 2, so the arrow points inward
                            // from the root. With rootCheck set, VerifyColor passes only blue
                            // planes.
                            if (VerifyColor(mac, ledPositions[i].CircuitColor, true, false))
                            {
                                if (x < halfWidth && y == halfHeight) frame[x + y * width + planeStart] = brightness;
                                if (x == 3 && (y == halfHeight - 1 || y == halfHeight + 1)) frame[x + y * width + planeStart] = brightness;
                                if (x == 2 && (y == halfHeight - 2 || y == halfHeight + 2)) frame[x + y * width + planeStart] = brightness;
                            }
                            arrowTypes[ARROW_LOCATION.Left] = ARROW_TYPE.Standard;
                        }

                        //the blue line goes from the end to the root
                        if (spanningTreeTopology[mac].Child == spanningTreeTopology[mac].Left && spanningTreeTopology[mac].Left != "00:00:00:00:00:00")
                        {
                            // Child on the left: a line from x = 1 to the centre, tip at x = 2 and
                            // wings at x = 3, pointing out toward the child.
                            if (VerifyColor(mac, ledPositions[i].CircuitColor, false, false))
                            {
                                if (x < halfWidth && x > 0 && y == halfHeight) frame[x + y * width + planeStart] = brightness;
                                if (x == 2 && (y == halfHeight - 1 || y == halfHeight + 1)) frame[x + y * width + planeStart] = brightness;
                                if (x == 3 && (y == halfHeight - 2 || y == halfHeight + 2)) frame[x + y * width + planeStart] = brightness;
                            }
                            arrowTypes[ARROW_LOCATION.Left] = ARROW_TYPE.Standard;
                        }

                        //the red line goes from the end to the root
                        if (spanningTreeTopology[mac].Root == spanningTreeTopology[mac].Right && spanningTreeTopology[mac].Right != "00:00:00:00:00:00")
                        {
                            // Root on the right: tip at width − 3 and wings at width − 2, pointing
                            // inward toward the centre.
                            if (VerifyColor(mac, ledPositions[i].CircuitColor, true, false))
                            {
                                if (x > halfWidth && y == halfHeight) frame[x + y * width + planeStart] = brightness;
                                if (x == width - 3 && (y == halfHeight - 1 || y == halfHeight + 1)) frame[x + y * width + planeStart] = brightness;
                                if (x == width - 2 && (y == halfHeight - 2 || y == halfHeight + 2)) frame[x + y * width + planeStart] = brightness;
                            }
                            arrowTypes[ARROW_LOCATION.Right] = ARROW_TYPE.Standard;
                        }

                        //the blue line goes from the end to the root
                        if (spanningTreeTopology[mac].Child == spanningTreeTopology[mac].Below && spanningTreeTopology[mac].Below != "00:00:00:00:00:00")
                        {
                            // Child below: a vertical line from the centre down, tip at height −
                            // 2, pointing down toward the child.
                            if (VerifyColor(mac, ledPositions[i].CircuitColor, false, false))
                            {
                                if (x == halfWidth && y > halfHeight) frame[x + y * width + planeStart] = brightness;
                                if (y == height - 2 && (x == halfWidth - 1 || x == halfWidth + 1)) frame[x + y * width + planeStart] = brightness;
                                if (y == height - 3 && (x == halfWidth - 2 || x == halfWidth + 2)) frame[x + y * width + planeStart] = brightness;
                            }
                            arrowTypes[ARROW_LOCATION.Bottom] = ARROW_TYPE.Standard;
                        }

                        //the red line goes from the end to the root
                        if (spanningTreeTopology[mac].Root == spanningTreeTopology[mac].Above && spanningTreeTopology[mac].Above != "00:00:00:00:00:00")
                        {
                            // Root above: tip at y = 3 and wings at y = 2, pointing down into the
                            // module.
                            if (VerifyColor(mac, ledPositions[i].CircuitColor, true, false))
                            {
                                if (x == halfWidth && y < halfHeight) frame[x + y * width + planeStart] = brightness;
                                if (y == 3 && (x == halfWidth - 1 || x == halfWidth + 1)) frame[x + y * width + planeStart] = brightness;
                                if (y == 2 && (x == halfWidth - 2 || x == halfWidth + 2)) frame[x + y * width + planeStart] = brightness;
                            }
                            arrowTypes[ARROW_LOCATION.Top] = ARROW_TYPE.Standard;
                        }

                        //the blue line goes from the end to the root
                        if (spanningTreeTopology[mac].Child == spanningTreeTopology[mac].Above && spanningTreeTopology[mac].Above != "00:00:00:00:00:00")
                        {
                            // Child above: tip at y = 2 and wings at y = 3, pointing up toward the
                            // child.
                            if (VerifyColor(mac, ledPositions[i].CircuitColor, false, false))
                            {
                                if (x == halfWidth && y < halfHeight) frame[x + y * width + planeStart] = brightness;
                                if (y == 2 && (x == halfWidth - 1 || x == halfWidth + 1)) frame[x + y * width + planeStart] = brightness;
                                if (y == 3 && (x == halfWidth - 2 || x == halfWidth + 2)) frame[x + y * width + planeStart] = brightness;
                            }
                            arrowTypes[ARROW_LOCATION.Top] = ARROW_TYPE.Standard;
                        }

                        //the red line goes from the end to the root
                        if (spanningTreeTopology[mac].Root == spanningTreeTopology[mac].Below && spanningTreeTopology[mac].Below != "00:00:00:00:00:00")
                        {
                            // Root below: tip at height − 3 and wings at height − 2, pointing up
                            // into the module.
                            if (VerifyColor(mac, ledPositions[i].CircuitColor, true, false))
                            {
                                if (x == halfWidth && y > halfHeight) frame[x + y * width + planeStart] = brightness;
                                if (y == height - 3 && (x == halfWidth - 1 || x == halfWidth + 1)) frame[x + y * width + planeStart] = brightness;
                                if (y == height - 2 && (x == halfWidth - 2 || x == halfWidth + 2)) frame[x + y * width + planeStart] = brightness;
                            }
                            arrowTypes[ARROW_LOCATION.Bottom] = ARROW_TYPE.Standard;
                        }

                        // Child is none of the four neighbours. A half-length arrow, from the
                        // quarter point to the centre, goes on the first usable side in the order
                        // top, bottom, left, right. A side is usable when it has no neighbour or
                        // the device is not on an edge, and when it is free or already holds a
                        // Child arrow. That second part makes every later pixel choose the same
                        // side as the first.
                        if (spanningTreeTopology[mac].Child != spanningTreeTopology[mac].Above && spanningTreeTopology[mac].Child != spanningTreeTopology[mac].Below && spanningTreeTopology[mac].Child != spanningTreeTopology[mac].Left && spanningTreeTopology[mac].Child != spanningTreeTopology[mac].Right)
                        {
                            assigned = false;
                            //draw a child line to where it needs to go
                            if (assigned == false && (spanningTreeTopology[mac].Above == "00:00:00:00:00:00" || onEdge == false) &&
                                (arrowTypes[ARROW_LOCATION.Top] == ARROW_TYPE.Unassigned || arrowTypes[ARROW_LOCATION.Top] == ARROW_TYPE.Child))
                            {
                                // sequentialCheck makes VerifyColor pass red and green planes and
                                // refuse blue, unless a blocked state applies, in which case only
                                // red passes.
                                if (VerifyColor(mac, ledPositions[i].CircuitColor, false, true))
                                {
                                    // With 16 rows the line runs at x = 8 over rows 5–7, with its
                                    // tip at row 6 and wings at row 7, so it points up toward the
                                    // edge.
                                    if (x == halfWidth && y > quarterHeight && y < halfHeight) frame[x + y * width + planeStart] = brightness;
                                    if (y == quarterHeight + 2 && (x == halfWidth - 1 || x == halfWidth + 1)) frame[x + y * width + planeStart] = brightness;
                                    if (y == quarterHeight + 3 && (x == halfWidth - 2 || x == halfWidth + 2)) frame[x + y * width + planeStart] = brightness;
                                }
                                arrowTypes[ARROW_LOCATION.Top] = ARROW_TYPE.Child;
                                assigned = true;
                            }
                            if (assigned == false && (spanningTreeTopology[mac].Below == "00:00:00:00:00:00" || onEdge == false) &&
                                (arrowTypes[ARROW_LOCATION.Bottom] == ARROW_TYPE.Unassigned || arrowTypes[ARROW_LOCATION.Bottom] == ARROW_TYPE.Child))
                            {
                                if (VerifyColor(mac, ledPositions[i].CircuitColor, false, true))
                                {
                                    // Bottom variant: rows between halfHeight and halfHeight +
                                    // quarterHeight. For 16 rows that is rows 9–11, with the tip
                                    // at row 10 and wings at row 9, pointing down.
                                    if (x == halfWidth && y < quarterHeight + halfHeight && y > halfHeight) frame[x + y * width + planeStart] = brightness;
                                    if (y == quarterHeight + halfHeight - 2 && (x == halfWidth - 1 || x == halfWidth + 1)) frame[x + y * width + planeStart] = brightness;
                                    if (y == quarterHeight + halfHeight - 3 && (x == halfWidth - 2 || x == halfWidth + 2)) frame[x + y * width + planeStart] = brightness;
                                }
                                arrowTypes[ARROW_LOCATION.Bottom] = ARROW_TYPE.Child;
                                assigned = true;
                            }
                            if (assigned == false && (spanningTreeTopology[mac].Left == "00:00:00:00:00:00" || onEdge == false) &&
                                (arrowTypes[ARROW_LOCATION.Left] == ARROW_TYPE.Unassigned || arrowTypes[ARROW_LOCATION.Left] == ARROW_TYPE.Child))
                            {
                                // The left and right variants mirror this horizontally, spanning
                                // from the quarter column to the centre.
                                if (VerifyColor(mac, ledPositions[i].CircuitColor, false, true))
                                {
                                    if (x > quarterWidth && x < halfWidth && y == halfHeight) frame[x + y * width + planeStart] = brightness;
                                    if (x == quarterWidth + 2 && (y == halfHeight - 1 || y == halfHeight + 1)) frame[x + y * width + planeStart] = brightness;
                                    if (x == quarterWidth + 3 && (y == halfHeight - 2 || y == halfHeight + 2)) frame[x + y * width + planeStart] = brightness;
                                }
                                arrowTypes[ARROW_LOCATION.Left] = ARROW_TYPE.Child;
                                assigned = true;
                            }
                            if (assigned == false && ((spanningTreeTopology[mac].Right == "00:00:00:00:00:00" || onEdge == false) &&
                                (arrowTypes[ARROW_LOCATION.Right] == ARROW_TYPE.Unassigned || arrowTypes[ARROW_LOCATION.Right] == ARROW_TYPE.Child)))
                            {
                                if (VerifyColor(mac, ledPositions[i].CircuitColor, false, true))
                                {
                                    if (x < quarterWidth + halfWidth && x > halfWidth && y == halfHeight) frame[x + y * width + planeStart] = brightness;
                                    if (x == quarterWidth + halfWidth - 2 && (y == halfHeight - 1 || y == halfHeight + 1)) frame[x + y * width + planeStart] = brightness;
                                    if (x == quarterWidth + halfWidth - 3 && (y == halfHeight - 2 || y == halfHeight + 2)) frame[x + y * width + planeStart] = brightness;
                                }
                                arrowTypes[ARROW_LOCATION.Right] = ARROW_TYPE.Child;
                                assigned = true;
                            }
                        }

                        // Root is not adjacent: the same side search and half-length line as the
                        // Child case, but with the chevron reversed so it points toward the
                        // centre. It runs only for Root values that pass the address-prefix test
                        // on the next line; those that fail it get the source arrow below.
                        if (spanningTreeTopology[mac].Root != spanningTreeTopology[mac].Above && spanningTreeTopology[mac].Root != spanningTreeTopology[mac].Below && spanningTreeTopology[mac].Root != spanningTreeTopology[mac].Left && spanningTreeTopology[mac].Root != spanningTreeTopology[mac].Right)
                            if (spanningTreeTopology[mac].Root != "00:18:B7:DD:DD:DD" && spanningTreeTopology[mac].Root.Contains("00:18:B7"))
                            {
                                assigned = false;
                                //draw a root line to where it needs to go
                                if (assigned == false && (spanningTreeTopology[mac].Above == "00:00:00:00:00:00" || onEdge == false) &&
                                    (arrowTypes[ARROW_LOCATION.Top] == ARROW_TYPE.Unassigned || arrowTypes[ARROW_LOCATION.Top] == ARROW_TYPE.Root))
                                {
                                    // Same colour rule as the non-adjacent Child arrow: non-blue
                                    // planes, or only red when a blocked state applies.
                                    if (VerifyColor(mac, ledPositions[i].CircuitColor, false, true))
                                    {
                                        if (x == halfWidth && y > quarterHeight && y < halfHeight) frame[x + y * width + planeStart] = brightness;
                                        // With 16 rows the tip is at row 7 and the wings at row 6,
                                        // so the arrow points down toward the centre.
                                        if (y == quarterHeight + 3 && (x == halfWidth - 1 || x == halfWidth + 1)) frame[x + y * width + planeStart] = brightness;
                                        if (y == quarterHeight + 2 && (x == halfWidth - 2 || x == halfWidth + 2)) frame[x + y * width + planeStart] = brightness;
                                    }
                                    arrowTypes[ARROW_LOCATION.Top] = ARROW_TYPE.Root;
                                    assigned = true;
                                }
                                if (assigned == false && (spanningTreeTopology[mac].Below == "00:00:00:00:00:00" || onEdge == false) &&
                                    (arrowTypes[ARROW_LOCATION.Bottom] == ARROW_TYPE.Unassigned || arrowTypes[ARROW_LOCATION.Bottom] == ARROW_TYPE.Root))
                                {
                                    if (VerifyColor(mac, ledPositions[i].CircuitColor, false, true))
                                    {
                                        if (x == halfWidth && y < quarterHeight + halfHeight && y > halfHeight) frame[x + y * width + planeStart] = brightness;
                                        if (y == quarterHeight + halfHeight - 3 && (x == halfWidth - 1 || x == halfWidth + 1)) frame[x + y * width + planeStart] = brightness;
                                        if (y == quarterHeight + halfHeight - 2 && (x == halfWidth - 2 || x == halfWidth + 2)) frame[x + y * width + planeStart] = brightness;
                                    }
                                    arrowTypes[ARROW_LOCATION.Bottom] = ARROW_TYPE.Root;
                                    assigned = true;
                                }
                                if (assigned == false && (spanningTreeTopology[mac].Left == "00:00:00:00:00:00" || onEdge == false) &&
                                    (arrowTypes[ARROW_LOCATION.Left] == ARROW_TYPE.Unassigned || arrowTypes[ARROW_LOCATION.Left] == ARROW_TYPE.Root))
                                {
                                    if (VerifyColor(mac, ledPositions[i].CircuitColor, false, true))
                                    {
                                        if (x > quarterWidth && x < halfWidth && y == halfHeight) frame[x + y * width + planeStart] = brightness;
                                        if (x == quarterWidth + 3 && (y == halfHeight - 1 || y == halfHeight + 1)) frame[x + y * width + planeStart] = brightness;
                                        if (x == quarterWidth + 2 && (y == halfHeight - 2 || y == halfHeight + 2)) frame[x + y * width + planeStart] = brightness;
                                    }
                                    arrowTypes[ARROW_LOCATION.Left] = ARROW_TYPE.Root;
                                    assigned = true;
                                }
                                if (assigned == false && ((spanningTreeTopology[mac].Right == "00:00:00:00:00:00" || onEdge == false) &&
                                    (arrowTypes[ARROW_LOCATION.Right] == ARROW_TYPE.Unassigned || arrowTypes[ARROW_LOCATION.Right] == ARROW_TYPE.Root)))
                                {
                                    if (VerifyColor(mac, ledPositions[i].CircuitColor, false, true))
                                    {
                                        if (x < quarterWidth + halfWidth && x > halfWidth && y == halfHeight) frame[x + y * width + planeStart] = brightness;
                                        if (x == quarterWidth + halfWidth - 3 && (y == halfHeight - 1 || y == halfHeight + 1)) frame[x + y * width + planeStart] = brightness;
                                        if (x == quarterWidth + halfWidth - 2 && (y == halfHeight - 2 || y == halfHeight + 2)) frame[x + y * width + planeStart] = brightness;
                                    }
                                    arrowTypes[ARROW_LOCATION.Right] = ARROW_TYPE.Root;
                                    assigned = true;
                                }
                            }

                        //draw a source line to where it needs to go
                        if (spanningTreeTopology[mac].Root == "00:18:B7:DD:DD:DD" || !spanningTreeTopology[mac].Root.Contains("00:18:B7"))
                        {
                            // Runs for Root values that fail the address-prefix test, so this
                            // arrow and the non-adjacent root arrow never both run. It draws a
                            // full-length, inward-pointing arrow on every plane with no colour
                            // test, using the same side order. This block does not record its side
                            // in arrowTypes.
                            assigned = false;
                            if (assigned == false && (spanningTreeTopology[mac].Above == "00:00:00:00:00:00" || onEdge == false) &&
                                (arrowTypes[ARROW_LOCATION.Top] == ARROW_TYPE.Unassigned || arrowTypes[ARROW_LOCATION.Top] == ARROW_TYPE.Source))
                            {
                                // Top example with 16 rows: a line at x = 8 over rows 1–7, with
                                // the tip at row 3 and wings at row 2.
                                if (x == halfWidth && y < halfHeight && y > 0) frame[x + y * width + planeStart] = brightness;
                                if (y == 3 && (x == halfWidth - 1 || x == halfWidth + 1)) frame[x + y * width + planeStart] = brightness;
                                if (y == 2 && (x == halfWidth - 2 || x == halfWidth + 2)) frame[x + y * width + planeStart] = brightness;
                                assigned = true;
                            }
                            if (assigned == false && (spanningTreeTopology[mac].Below == "00:00:00:00:00:00" || onEdge == false) &&
                                (arrowTypes[ARROW_LOCATION.Bottom] == ARROW_TYPE.Unassigned || arrowTypes[ARROW_LOCATION.Bottom] == ARROW_TYPE.Source))
                            {
                                if (x == halfWidth && y > halfHeight) frame[x + y * width + planeStart] = brightness;
                                if (y == height - 3 && (x == halfWidth - 1 || x == halfWidth + 1)) frame[x + y * width + planeStart] = brightness;
                                if (y == height - 2 && (x == halfWidth - 2 || x == halfWidth + 2)) frame[x + y * width + planeStart] = brightness;
                                assigned = true;
                            }
                            if (assigned == false && (spanningTreeTopology[mac].Left == "00:00:00:00:00:00" || onEdge == false) &&
                                (arrowTypes[ARROW_LOCATION.Left] == ARROW_TYPE.Unassigned || arrowTypes[ARROW_LOCATION.Left] == ARROW_TYPE.Source))
                            {
                                if (x < halfWidth && y == halfHeight) frame[x + y * width + planeStart] = brightness;
                                if (x == 3 && (y == halfHeight - 1 || y == halfHeight + 1)) frame[x + y * width + planeStart] = brightness;
                                if (x == 2 && (y == halfHeight - 2 || y == halfHeight + 2)) frame[x + y * width + planeStart] = brightness;
                                assigned = true;
                            }
                            if (assigned == false && ((spanningTreeTopology[mac].Right == "00:00:00:00:00:00" || onEdge == false) &&
                                (arrowTypes[ARROW_LOCATION.Right] == ARROW_TYPE.Unassigned || arrowTypes[ARROW_LOCATION.Right] == ARROW_TYPE.Source)))
                            {
                                if (x > halfWidth && y == halfHeight) frame[x + y * width + planeStart] = brightness;
                                if (x == width - 3 && (y == halfHeight - 1 || y == halfHeight + 1)) frame[x + y * width + planeStart] = brightness;
                                if (x == width - 2 && (y == halfHeight - 2 || y == halfHeight + 2)) frame[x + y * width + planeStart] = brightness;
                                assigned = true;
                            }
                        }

                        // A device whose Child is the all-zeros address gets a red 3×3 end block
                        // next to the centre. It goes on the side opposite the first recorded
                        // arrow found in the order bottom, top, right, left; with no recorded
                        // arrow on any of those sides it gets none. Only red planes are lit.
                        if (spanningTreeTopology[mac].Child == "00:00:00:00:00:00")
                        {
                            assigned = false;
                            if (assigned == false && (arrowTypes[ARROW_LOCATION.Bottom] != ARROW_TYPE.Unassigned && arrowTypes[ARROW_LOCATION.Bottom] != ARROW_TYPE.End))
                            {
                                if (ledPositions[i].CircuitColor == LedBoard.LED_COLOR.RED)
                                {
                                    // On a 16×16 module the block covers columns 7–9 and rows 5–7,
                                    // just above the centre.
                                    if (x > halfWidth - 2 && x < halfWidth + 2 && y < halfHeight && y > halfHeight - 4) frame[x + y * width + planeStart] = brightness;
                                }
                                arrowTypes[ARROW_LOCATION.Top] = ARROW_TYPE.End;
                                assigned = true;
                            }
                            if (assigned == false && arrowTypes[ARROW_LOCATION.Top] != ARROW_TYPE.Unassigned && arrowTypes[ARROW_LOCATION.Top] != ARROW_TYPE.End)
                            {
                                if (ledPositions[i].CircuitColor == LedBoard.LED_COLOR.RED)
                                {
                                    // The block below the centre covers rows halfHeight + 1 to
                                    // halfHeight + 3: rows 9–11 on a 16-row module.
                                    if (x > halfWidth - 2 && x < halfWidth + 2 && y > halfHeight && y < halfHeight + 4) frame[x + y * width + planeStart] = brightness;
                                }
                                arrowTypes[ARROW_LOCATION.Bottom] = ARROW_TYPE.End;
                                assigned = true;
                            }
                            if (assigned == false && arrowTypes[ARROW_LOCATION.Right] != ARROW_TYPE.Unassigned && arrowTypes[ARROW_LOCATION.Right] != ARROW_TYPE.End)
                            {
                                if (ledPositions[i].CircuitColor == LedBoard.LED_COLOR.RED)
                                {
                                    if (x < halfWidth && x > halfWidth - 4 && y > halfHeight - 2 && y < halfHeight + 2) frame[x + y * width + planeStart] = brightness;
                                }
                                arrowTypes[ARROW_LOCATION.Left] = ARROW_TYPE.End;
                                assigned = true;
                            }
                            if (assigned == false && arrowTypes[ARROW_LOCATION.Left] != ARROW_TYPE.Unassigned && arrowTypes[ARROW_LOCATION.Left] != ARROW_TYPE.End)
                            {
                                if (ledPositions[i].CircuitColor == LedBoard.LED_COLOR.RED)
                                {
                                    if (x > halfWidth && x < halfWidth + 4 && y > halfHeight - 2 && y < halfHeight + 2) frame[x + y * width + planeStart] = brightness;
                                }
                                arrowTypes[ARROW_LOCATION.Right] = ARROW_TYPE.End;
                                assigned = true;
                            }
                        }                        
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether the current colour plane takes an arrow pixel. With rootCheck, only blue
        /// passes. Otherwise only red passes when the child is blocked and lists this device as its
        /// own child, or when this device is blocked. Failing those, sequentialCheck passes every
        /// non-blue plane and the plain case passes only blue, so green never passes the plain
        /// case.
        /// </summary>
        private bool VerifyColor(string macAddress, LedBoard.LED_COLOR color, bool rootCheck, bool sequentialCheck)
        {
            if (rootCheck)
            {
                if (color == LedBoard.LED_COLOR.BLUE)
                    return true;
                else
                    return false;
            }
            else
            {
                // The child lookup is skipped when Child is the all-zeros address; otherwise the
                // child needs its own entry in the topology.
                if (spanningTreeTopology[macAddress].Child != "00:00:00:00:00:00")
                {
                    if (spanningTreeTopology[spanningTreeTopology[macAddress].Child].Status == MTDefines.SPANNING_TREE_STATUS.BLOCKED && spanningTreeTopology[spanningTreeTopology[macAddress].Child].Child == macAddress && color == LedBoard.LED_COLOR.RED)
                        return true;
                    else if (spanningTreeTopology[spanningTreeTopology[macAddress].Child].Status == MTDefines.SPANNING_TREE_STATUS.BLOCKED && spanningTreeTopology[spanningTreeTopology[macAddress].Child].Child == macAddress)
                        return false;
                }
                if (spanningTreeTopology[macAddress].Status == MTDefines.SPANNING_TREE_STATUS.BLOCKED && color == LedBoard.LED_COLOR.RED)
                    return true;
                else if (spanningTreeTopology[macAddress].Status == MTDefines.SPANNING_TREE_STATUS.BLOCKED)
                    return false;
                else if (sequentialCheck && color == LedBoard.LED_COLOR.BLUE)
                    return false;
                else if (sequentialCheck) { return true; }
                else if (color == LedBoard.LED_COLOR.BLUE) return true;
                else return false;
            }
        }

        /// <summary>
        /// Stores raw colour data for one face in both currentFrame and a separate previousFrame,
        /// which BuildSingleModulePattern later scales by brightness; nothing is sent here. Other
        /// faces keep what earlier calls stored unless the frame set has to be reallocated. A
        /// device not found in the face table changes nothing beyond that reallocation.
        /// </summary>
        public void SetSingleModulePattern(MAC device, byte[] frameData)
        {
            lock (faceTable)
            lock (currentFrame)
            {
                //Make sure the current frame is initialized, with a stored copy apart from it
                if (previousFrame == null || previousFrame == currentFrame || currentFrame.Length != faceTable.Faces.Count)
                {
                    // This also happens when previousFrame points at the same arrays as
                    // currentFrame, as the other builders leave it, so the stored copy never
                    // shares arrays with the sent frame. Data stored for every face is dropped at
                    // that point.
                    currentFrame = new byte[faceTable.Faces.Count][];
                    previousFrame = new byte[faceTable.Faces.Count][];
                }
                //Determine which index this MAC address is for
                int index = faceTable.GetFaceIndex(device);

                //If this MAC matches one in the face table
                if (index > -1)
                {
                    //Store the LEDs per module
                    int LedsPerModule = faceTable.Faces[index].ModuleSizeX * faceTable.Faces[index].ModuleSizeY;
                    // This face's arrays are zeroed on every call, so data from an earlier call
                    // for the same face does not survive.
                    currentFrame[index] = new byte[faceTable.Faces[index].ModuleSizeX * faceTable.Faces[index].ModuleSizeY * faceTable.Faces[index].LedPositions.Length];
                    //Initialize the previous frame
                    previousFrame[index] = new byte[faceTable.Faces[index].ModuleSizeX * faceTable.Faces[index].ModuleSizeY  * faceTable.Faces[index].LedPositions.Length];
                    //Loop through the frame data
                    for (int j = 0; j < currentFrame[index].Length; j++)
                    {
                        //Loop through the LED positions
                        foreach (LedBoard.LED_POSITION position in faceTable.Faces[index].LedPositions)
                        {
                            //Red pixels are every 3rd data point starting with R
                            if (position.CircuitColor == LedBoard.LED_COLOR.RED && j % 3 == 2)
                            {
                                // position.CircuitNumber picks the plane here, so it is treated as
                                // the plane index.
                                currentFrame[faceTable.GetFaceIndex(device)][LedsPerModule * position.CircuitNumber + j % LedsPerModule] = frameData[j];
                                previousFrame[faceTable.GetFaceIndex(device)][LedsPerModule * position.CircuitNumber + j % LedsPerModule] = frameData[j];
                            }
                            //Blue pixels are every 3rd data point starting with B
                            else if (position.CircuitColor == LedBoard.LED_COLOR.BLUE && j % 3 == 0)
                            {
                                currentFrame[faceTable.GetFaceIndex(device)][LedsPerModule * position.CircuitNumber + j % LedsPerModule] = frameData[j];
                                previousFrame[faceTable.GetFaceIndex(device)][LedsPerModule * position.CircuitNumber + j % LedsPerModule] = frameData[j];
                            }
                            //Green pixels are every 3rd data point starting with G
                            else if (position.CircuitColor == LedBoard.LED_COLOR.GREEN && j % 3 == 1)
                            {
                                currentFrame[faceTable.GetFaceIndex(device)][LedsPerModule * position.CircuitNumber + j % LedsPerModule] = frameData[j];
                                previousFrame[faceTable.GetFaceIndex(device)][LedsPerModule * position.CircuitNumber + j % LedsPerModule] = frameData[j];
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// On each tick, scales the stored single-module data into currentFrame and sends it. A
        /// face with nothing stored is allocated as zeros on this tick and scaled from the next
        /// one. Scaling uses BrightnessPercentage, so a stored 200 at brightness 25, which reads
        /// back as 9 %, is sent as 200 × 9 / 100 = 18.
        /// </summary>
        private void BuildSingleModulePattern(object sender, EventArgs e)
        {
            lock(faceTable)
            lock (currentFrame)
            {
                //Make sure the current frame is initialized, with a stored copy apart from it
                if (previousFrame == null || previousFrame == currentFrame || currentFrame.Length != faceTable.Faces.Count)
                {
                    currentFrame = new byte[faceTable.Faces.Count][];
                    previousFrame = new byte[faceTable.Faces.Count][];
                }                
                for (int i = 0; i < currentFrame.Length; i++)
                {         
                    //Make sure the currentFrame is initialized
                    if (currentFrame[i] == null)
                    {
                        currentFrame[i] = new byte[faceTable.Faces[i].ModuleSizeX * faceTable.Faces[i].ModuleSizeY * faceTable.Faces[i].LedPositions.Length];
                        previousFrame[i] = new byte[faceTable.Faces[i].ModuleSizeX * faceTable.Faces[i].ModuleSizeY * faceTable.Faces[i].LedPositions.Length];
                    }
                    else
                    {
                        //Loop through the values in the frame
                        for (int j = 0; j < currentFrame[i].Length; j++)
                        {   
                            //Scale the stored value by the brightness
                            currentFrame[i][j] = (byte)(previousFrame[i][j] * BrightnessPercentage/100);
                        }
                    }
                }
                //Send notification to frame waiters
                OnNewFrame(ref currentFrame);
            }            
        }

        /// <summary>
        /// Lights modules in one colour at a time, with the per-module correction applied. Each LED
        /// takes two bytes, high byte first, in 16-bit data modes, and the high byte alone in 8-bit
        /// ones. Without ManualPattern the colour steps on each tick: red, green, blue, then all.
        /// </summary>
        private void BuildCorrectionPreview(object sender, EventArgs e)
        {
            // Rebuilds every face from scratch on each tick and leaves previousFrame pointing at
            // the new set.
            lock (faceTable)
            {
                lock (currentFrame)
                {
                    //Rebuild frame
                    currentFrame = new byte[faceTable.Faces.Count][];
                    int frameCounter = 0;
                    
                    int pos; //current position within the frame
                    byte correctionValue = 0;
                    // In manual mode patternCount is set straight to 0–3, which the modulo below
                    // maps to red, green, blue and all planes; an unlisted manual type keeps the
                    // last value.
                    if(!manualPattern)
                        patternCount++;
                    else
                    {
                        if (manualPatternType == VideoServerManager.MANUAL_PATTERN_TYPE.SolidRed)
                            patternCount = 0;
                        else if (manualPatternType == VideoServerManager.MANUAL_PATTERN_TYPE.SolidGreen)
                            patternCount = 1;
                        else if (manualPatternType == VideoServerManager.MANUAL_PATTERN_TYPE.SolidBlue)
                            patternCount = 2;
                        else if (manualPatternType == VideoServerManager.MANUAL_PATTERN_TYPE.SolidWhite)
                            patternCount = 3;
                    }
                    if (faceTable != null)
                    {
                        if (faceTable.Faces.Count > 0)
                        {

                            foreach (FaceTable.FaceTableRecord face in faceTable.Faces)
                            {
                                pos = 0; //the index of each LED should have a whole copy of the module
                                // Bytes are written strictly in order, plane by plane and row by
                                // row, so pos alone tracks the position. In 16-bit modes each LED
                                // takes two consecutive bytes and the array is twice as long.
                                int ledCount = face.LedPositions.Count();
                                //If the data mode is 16 bit, the array needs to be twice as big
                                if((face.DataMode & 0x03)==(int)MTDefines.BITS_PER_COLOR.BIT16)
                                    ledCount*=2;
                                currentFrame[frameCounter] = new byte[face.ModuleSizeX * face.ModuleSizeY * ledCount];

                                //Fill the data of the parent module
                                foreach (LedBoard.LED_POSITION position in face.LedPositions)
                                {
                                    //Determine what the correction should be
                                    correctionValue = 0;
                                    // Correction comes from the face's first device. With no
                                    // device or no table entry it stays 0, which gives a factor of
                                    // exactly 1. Each plane uses the byte for its own colour.
                                    if (face.Devices.Count > 0)
                                        if (moduleCorrectionData.ContainsKey(face.Devices[0].String))
                                        {
                                            if (position.CircuitColor == LedBoard.LED_COLOR.RED)
                                                correctionValue = moduleCorrectionData[face.Devices[0].String].Red;
                                            else if (position.CircuitColor == LedBoard.LED_COLOR.BLUE)
                                                correctionValue = moduleCorrectionData[face.Devices[0].String].Blue;
                                            else if (position.CircuitColor == LedBoard.LED_COLOR.GREEN)
                                                correctionValue = moduleCorrectionData[face.Devices[0].String].Green;
                                        }
                                    for (int y = 0; y < face.ModuleSizeY; y++)
                                    {
                                        for (int x = 0; x < face.ModuleSizeX; x++)
                                        {
                                            if ((patternCount % 4 == 0 && position.CircuitColor == LedBoard.LED_COLOR.RED) ||
                                                (patternCount % 4 == 1 && position.CircuitColor == LedBoard.LED_COLOR.GREEN) ||
                                                (patternCount % 4 == 2 && position.CircuitColor == LedBoard.LED_COLOR.BLUE) ||
                                                (patternCount % 4 == 3))
                                            {
                                                // Level = 65535 × BrightnessPercentage / 100 × (512
                                                // + signed correction) / 512, truncated to int. At 9
                                                // % with no correction that is 5898, sent as high
                                                // byte 23 and, in 16-bit modes, low byte 10. A
                                                // correction byte of 0xF0 (−16) gives 5713, sent as
                                                // bytes 22 and 81.
                                                currentFrame[frameCounter][pos++] = (byte)((int)(ushort.MaxValue * BrightnessPercentage / 100.0f * ((512.0f+(sbyte)correctionValue) / 512.0f))>>8);
                                                if ((face.DataMode & 0x03) == (int)MTDefines.BITS_PER_COLOR.BIT16)
                                                    currentFrame[frameCounter][pos++] = (byte)((int)(ushort.MaxValue * BrightnessPercentage / 100.0f * ((512.0f + (sbyte)correctionValue) / 512.0f)) & 0xFF);
                                            }
                                            else
                                            {
                                                currentFrame[frameCounter][pos++] = 0;
                                                if ((face.DataMode & 0x03) == (int)MTDefines.BITS_PER_COLOR.BIT16)
                                                    currentFrame[frameCounter][pos++] = 0;
                                            }
                                        }
                                    }
                                }

                                frameCounter++;
                            }
                            previousFrame = currentFrame;
                            OnNewFrame(ref currentFrame);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws each face's red border plus its device text from index 12 on, then sends the set
        /// and keeps it as previousFrame. The border follows the spanning-tree rule: top and left
        /// always, bottom and right where the device's neighbour field is the all-zeros address.
        /// Unlike the topology view, it lights red planes only and skips the neighbour test for
        /// faces with no devices.
        /// </summary>
        private void BuildMacPattern(object sender, EventArgs e)
        {
            lock (faceTable)
            {
                lock (currentFrame)
                {
                    //Rebuild frame
                    currentFrame = new byte[faceTable.Faces.Count][];
                    int frameCounter = 0;

                    string localMac;
                    localMac = string.Empty;
                    int planeStart = 0;
                    if (faceTable != null)
                    {
                        if (faceTable.Faces.Count > 0)
                        {
                            foreach (FaceTable.FaceTableRecord face in faceTable.Faces)
                            {
                                int ledCount = face.LedPositions.Count();
                                currentFrame[frameCounter] = new byte[face.ModuleSizeX * face.ModuleSizeY * ledCount];

                                // localMac is not reset per face, but every read below also
                                // requires the current face to have a device, so it always holds
                                // this face's string when read.
                                if (face.Devices.Count > 0) localMac = face.Devices[0].String;
                                for (int i = 0; i < ledCount; i++)
                                {
                                    planeStart = i * face.ModuleSizeX * face.ModuleSizeY; //the index of each LED should have a whole copy of the module
                                    for (int y = 0; y < face.ModuleSizeY; y++)
                                    {
                                        for (int x = 0; x < face.ModuleSizeX; x++)
                                        {
                                            // Border is drawn in red planes only. Bottom and right
                                            // edges are added where the face's device has no
                                            // neighbour, as in the topology view.
                                            if ((x == 0 || y == 0) && face.LedPositions[i].CircuitColor == LedBoard.LED_COLOR.RED)
                                                currentFrame[frameCounter][x + y * face.ModuleSizeX + planeStart] = brightness;
                                            else
                                                currentFrame[frameCounter][x + y * face.ModuleSizeX + planeStart] = 0;
                                            if(spanningTreeTopology!=null && face.Devices.Count > 0 && spanningTreeTopology[localMac].Below=="00:00:00:00:00:00")
                                            {
                                                if (y == face.ModuleSizeY - 1 && face.LedPositions[i].CircuitColor == LedBoard.LED_COLOR.RED)
                                                    currentFrame[frameCounter][x + y * face.ModuleSizeX + planeStart] = brightness;
                                            }
                                            if(spanningTreeTopology!=null && face.Devices.Count > 0 && spanningTreeTopology[localMac].Right == "00:00:00:00:00:00")
                                            {
                                                if (x == face.ModuleSizeX - 1 && face.LedPositions[i].CircuitColor == LedBoard.LED_COLOR.RED)
                                                    currentFrame[frameCounter][x + y * face.ModuleSizeX + planeStart] = brightness;
                                            }
                                        }
                                    }                                                                    
                                }
                                //Draw the text after the status information has been built
                                if (face.Devices.Count > 0) InsertString(face.Devices[0].String.Substring(12), face.ModuleSizeX, face.ModuleSizeY, ledCount, ref currentFrame[frameCounter]);
                                frameCounter++;
                            }
                            previousFrame = currentFrame;
                            OnNewFrame(ref currentFrame);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stamps text into every LED plane of one face from charLookup glyphs, choosing a layout
        /// by module width: one line from 25 columns, two lines split at ':' from 12, one glyph per
        /// 8-row band from 6. Narrower modules, and modules too short for the chosen layout, get
        /// nothing. Each character must be a charLookup key, and glyph rows overwrite the pixels
        /// beneath them, unlit glyph pixels included.
        /// </summary>
        private void InsertString(string text, int width, int height, int ledCount, ref byte[] frame)
        {
            int startX = 0, startY = 0;
            int pos=0;
            int charSize = 0;
            
            // 25 columns fit four 5-column glyphs and one 1-column colon with single gaps:
            // 5+1+5+1+1+1+5+1+5 = 25.
            if (width >= 25)
            {
                // Centres the 25-column line. At width 32 the text starts at column 3. The 7 glyph
                // rows from startY fit from a height of 8.
                startX = (width - 25) / 2;
                if(height >= 8)
                    startY = (height - 5) / 2;
                else
                    return;
                foreach (char c in text.ToCharArray())
                {
                    // Glyph width comes from the table: 5 for digits and capitals, 1 for ':', 9
                    // for 'r' and 'c'. Each glyph row is copied into the same rows of every plane.
                    charSize = charLookup[c].Length/7;
                    for (int j = 0; j < ledCount; j++)
                    {
                        for (int y = 0; y < 7; y++)
                        {
                            // Plane j starts at j·height·width. On a 32×8 module, with startX 3
                            // and startY 1, the top glyph row in plane 1 starts at byte 3 + 32 +
                            // 256 = 291.
                            pos = startX + ((startY + y) * width) + (j * height * width);
                            Array.Copy(charLookup[c], y * charSize, frame, pos, charSize);
                        }
                    }
                    // Moves on by the glyph width plus a one-column gap.
                    startX = startX + charSize + 1;
                }

            }
            else if (width >= 12)
            {
                // The two lines take rows startY to startY + 14, which fit from a height of 16.
                if (height >= 16)
                    startY = ((height - 15) / 2) + 1;
                else
                    return;
                // Two 5-column glyphs with a 2-column gap span 12 columns. On a 16×16 module the
                // lines start at column 3, rows 1 and 9, so the glyphs occupy columns 3–7 and
                // 10–14.
                startX = ((width - 12) / 2) + 1;
                foreach (char c in text.ToCharArray())
                {
                    // A colon is not drawn; it starts the second line eight rows down, back at the
                    // left margin.
                    if (c == ':')
                    {
                        startY += 8;
                        startX = ((width - 12) / 2) + 1;
                        continue;
                    }
                    for (int j = 0; j < ledCount; j++)
                    {
                        for (int y = 0; y < 7; y++)
                        {
                            pos = startX + ((startY + y) * width) + (j * height * width);
                            // Five bytes are copied per row, the width of the digit and letter
                            // glyphs.
                            Array.Copy(charLookup[c], y * 5, frame, pos, 5);
                        }
                    }
                    startX = startX + 7;
                }
            }
            else if (width >= 6)
            {
                // Vertical layout: each glyph takes an 8-row band, so four glyphs need 32 rows. On
                // a 6×32 module they sit at column 1, in rows 1–7, 9–15, 17–23 and 25–31.
                if (height >= 32)
                    startY = ((height - 32) / 2) + 1;
                else
                    return;
                startX = ((width - 6) / 2) + 1;
                foreach (char c in text.ToCharArray())
                {
                    // Colons are dropped in this layout.
                    if (c == ':') { continue; }
                    for (int j = 0; j < ledCount; j++)
                    {
                        for (int y = 0; y < 7; y++)
                        {
                            pos = startX + ((startY + y) * width) + (j * height * width);
                            Array.Copy(charLookup[c], y * 5, frame, pos, 5);
                        }
                    }
                    // Each glyph moves down one 8-row band and returns to the same column.
                    startY = startY + 8;
                    startX = ((width - 6) / 2) + 1;
                }
            }
            else
            {
                //cannot do anything on a module this narrow
            }
        }

        /// <summary>
        /// Rebuilds the glyph table with the current brightness as the lit value, so it has to run
        /// again after brightness changes, as the BrightnessPercentage setter does. Glyphs 0–9 and
        /// A–F are 5×7 and ':' is 1×7, all stored row by row; 'r' and 'c' are 9×7 and use
        /// LED_RAW_VALUE. These 19 keys are the only ones, so InsertString accepts upper-case
        /// hexadecimal, colons and those two letters.
        /// </summary>
        private void InitializeCharacterLookup()
        {
            charLookup = new Dictionary<char, byte[]>();
            charLookup.Add(':',new byte[]{
                0,
                brightness,
                brightness,
                0,
                brightness,
                brightness,
                0
            });
            charLookup.Add('0', new byte[]{
                0,brightness,brightness,brightness,0,
                brightness,0,0,0,brightness,
                brightness,0,0,0,brightness,
                brightness,0,0,0,brightness,
                brightness,0,0,0,brightness,
                brightness,0,0,0,brightness,
                0,brightness,brightness,brightness,0
            });
            charLookup.Add('1', new byte[]{
                0,0,brightness,0,0,
                0,brightness,brightness,0,0,
                0,0,brightness,0,0,
                0,0,brightness,0,0,
                0,0,brightness,0,0,
                0,0,brightness,0,0,
                0,brightness,brightness,brightness,0
            });
            charLookup.Add('2', new byte[]{
                0,brightness,brightness,brightness,0,
                brightness,0,0,0,brightness,
                0,0,0,0,brightness,
                0,0,0,brightness,0,
                0,0,brightness,0,0,
                0,brightness,0,0,0,
                brightness,brightness,brightness,brightness,brightness
            });
            charLookup.Add('3', new byte[]{
                brightness,brightness,brightness,brightness,brightness,
                0,0,0,brightness,0,
                0,0,brightness,0,0,
                0,0,0,brightness,0,
                0,0,0,0,brightness,
                brightness,0,0,0,brightness,
                0,brightness,brightness,brightness,0
            });
            charLookup.Add('4', new byte[]{
                0,0,0,brightness,0,
                0,0,brightness,brightness,0,
                0,brightness,0,brightness,0,
                brightness,brightness,brightness,brightness,brightness,
                0,0,0,brightness,0,
                0,0,0,brightness,0,
                0,0,0,brightness,0
            });
            charLookup.Add('5', new byte[]{
                brightness,brightness,brightness,brightness,brightness,
                brightness,0,0,0,0,
                brightness,brightness,brightness,brightness,0,
                0,0,0,0,brightness,
                0,0,0,0,brightness,
                brightness,0,0,0,brightness,
                0,brightness,brightness,brightness,0
            });
            charLookup.Add('6', new byte[]{
                0,0,brightness,brightness,0,
                0,brightness,0,0,0,
                brightness,0,0,0,0,
                brightness,brightness,brightness,brightness,0,
                brightness,0,0,0,brightness,
                brightness,0,0,0,brightness,
                0,brightness,brightness,brightness,0
            });
            charLookup.Add('7', new byte[]{
                brightness,brightness,brightness,brightness,brightness,
                0,0,0,0,brightness,
                0,0,0,brightness,0,
                0,0,brightness,0,0,
                0,brightness,0,0,0,
                0,brightness,0,0,0,
                0,brightness,0,0,0
            });
            charLookup.Add('8', new byte[]{
                0,brightness,brightness,brightness,0,
                brightness,0,0,0,brightness,
                brightness,0,0,0,brightness,
                0,brightness,brightness,brightness,0,
                brightness,0,0,0,brightness,
                brightness,0,0,0,brightness,
                0,brightness,brightness,brightness,0
            });
            charLookup.Add('9', new byte[]{
                0,brightness,brightness,brightness,0,
                brightness,0,0,0,brightness,
                brightness,0,0,0,brightness,
                0,brightness,brightness,brightness,brightness,
                0,0,0,0,brightness,
                0,0,0,brightness,0,
                0,brightness,brightness,0,0
            });
            charLookup.Add('A', new byte[]{
                0,brightness,brightness,brightness,0,
                brightness,0,0,0,brightness,
                brightness,0,0,0,brightness,
                brightness,brightness,brightness,brightness,brightness,
                brightness,0,0,0,brightness,
                brightness,0,0,0,brightness,
                brightness,0,0,0,brightness
            });
            charLookup.Add('B', new byte[]{
                brightness,brightness,brightness,brightness,0,
                brightness,0,0,0,brightness,
                brightness,0,0,0,brightness,
                brightness,brightness,brightness,brightness,0,
                brightness,0,0,0,brightness,
                brightness,0,0,0,brightness,
                brightness,brightness,brightness,brightness,0
            });
            charLookup.Add('C', new byte[]{
                0,brightness,brightness,brightness,0,
                brightness,0,0,0,brightness,
                brightness,0,0,0,0,
                brightness,0,0,0,0,
                brightness,0,0,0,0,
                brightness,0,0,0,brightness,
                0,brightness,brightness,brightness,0
            });
            charLookup.Add('D', new byte[]{
                brightness,brightness,brightness,brightness,0,
                brightness,0,0,0,brightness,
                brightness,0,0,0,brightness,
                brightness,0,0,0,brightness,
                brightness,0,0,0,brightness,
                brightness,0,0,0,brightness,
                brightness,brightness,brightness,brightness,0
            });
            charLookup.Add('E', new byte[]{
                brightness,brightness,brightness,brightness,brightness,
                brightness,0,0,0,0,
                brightness,0,0,0,0,
                brightness,brightness,brightness,brightness,0,
                brightness,0,0,0,0,
                brightness,0,0,0,0,
                brightness,brightness,brightness,brightness,brightness
            });
            charLookup.Add('F', new byte[]{
                brightness,brightness,brightness,brightness,brightness,
                brightness,0,0,0,0,
                brightness,0,0,0,0,
                brightness,brightness,brightness,brightness,0,
                brightness,0,0,0,0,
                brightness,0,0,0,0,
                brightness,0,0,0,0
            });
            charLookup.Add('r', new byte[]{
                LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,0,
                0,0,0,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,0,LED_RAW_VALUE,LED_RAW_VALUE,
                LED_RAW_VALUE,0,LED_RAW_VALUE,LED_RAW_VALUE,0,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,0,
                LED_RAW_VALUE,LED_RAW_VALUE,0,0,0,0,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,
                0,LED_RAW_VALUE,0,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,0,LED_RAW_VALUE,
                LED_RAW_VALUE,0,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,0,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,
                0,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE
            });
            charLookup.Add('c', new byte[]{
                LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,
                0,0,0,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,0,LED_RAW_VALUE,LED_RAW_VALUE,
                LED_RAW_VALUE,0,LED_RAW_VALUE,LED_RAW_VALUE,0,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,
                LED_RAW_VALUE,LED_RAW_VALUE,0,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,
                0,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,0,LED_RAW_VALUE,
                LED_RAW_VALUE,LED_RAW_VALUE,0,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,0,0,0,
                LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE,LED_RAW_VALUE
            });
        }

        /// <summary>
        /// Fills each face according to its pixel mode. BGR faces get a capture-sized array cycling
        /// through colour bytes; RAW faces get whole LED planes lit in turn; faces in other modes
        /// are left null. Lit bytes are 0xFF whatever the brightness. patternCount goes up once per
        /// call while there is at least one face.
        /// </summary>
        private void BuildTestPattern2(object sender, EventArgs e)
        {
            lock (faceTable)
            {
                lock(currentFrame)
                {
                    int i, index, pos, x, y; //counters
                    //Rebuild frame
                    currentFrame = new byte[faceTable.Faces.Count][];
                    i = 0;
                    if (faceTable != null)
                    {
                        if (faceTable.Faces.Count > 0)
                        {
                            patternCount++;
                            foreach (FaceTable.FaceTableRecord face in faceTable.Faces)
                            {
                                // Pixel mode is read from DataMode bits 2–4 (mask 0x1C) and bits
                                // per colour from bits 0–1 (mask 0x03).
                                if ((face.DataMode&0x1C) == (int)MTDefines.PIXEL_MODE.BGR)
                                {
                                    currentFrame[i] = new byte[frameWidth * frameHeight * 3];
                                    for (index = 0; index < currentFrame[i].Length; index++)
                                    {
                                        // (index + patternCount) % 3 == 0 lights one byte of each
                                        // triple, moving one byte along per tick; every fourth
                                        // count lights all bytes.
                                        switch ((index + patternCount) % 3)
                                        {
                                            case 0:
                                                currentFrame[i][index] = 0xFF;
                                                break;
                                            default:
                                                currentFrame[i][index] = 0x00;
                                                break;
                                        }
                                        if (patternCount % 4 == 0)
                                            currentFrame[i][index] = 0xFF;
                                    }
                                    // The reset happens inside the face loop, so later BGR faces
                                    // in the same tick see patternCount 0, which also lights them
                                    // fully.
                                    if (patternCount % 4 == 0)
                                        patternCount = 0;
                                }
                                else if ((face.DataMode & 0x1C) == (int)MTDefines.PIXEL_MODE.RAW)
                                {
                                    pos = 0;
                                    int ledCount = face.LedPositions.Count();
                                    // In 16-bit modes each LED gets two bytes, both written with
                                    // the same value below.
                                    if ((face.DataMode & 0x03) == (int)MTDefines.BITS_PER_COLOR.BIT16)
                                        ledCount *= 2;
                                    currentFrame[i] = new byte[face.ModuleSizeX * face.ModuleSizeY * ledCount];
                                    foreach (LedBoard.LED_POSITION position in face.LedPositions)
                                    {
                                        // This loop runs x outermost, so bytes go column by column
                                        // within each plane, not row by row as in the other
                                        // builders.
                                        for (x = 0; x < face.ModuleSizeX; x++)
                                        {
                                            for (y = 0; y < face.ModuleSizeY; y++)
                                            {
                                                // With n LED positions the cycle is n + 1 ticks.
                                                // With n = 3, count 1 lights all planes (1 + 3 = 4),
                                                // count 2 lights circuit 2, count 3 lights circuit
                                                // 1, count 4 lights circuit 0, and count 5 starts
                                                // the cycle again.
                                                if (((patternCount + face.LedPositions.Length) % (face.LedPositions.Length + 1)) == 0)
                                                {
                                                    currentFrame[i][pos++] = 0xFF;
                                                    if ((face.DataMode & 0x03) == (int)MTDefines.BITS_PER_COLOR.BIT16)
                                                        currentFrame[i][pos++] = 0xFF;
                                                }
                                                else if (((patternCount + position.CircuitNumber) % (face.LedPositions.Length + 1)) == 0)
                                                {
                                                    currentFrame[i][pos++] = 0xFF;
                                                    if ((face.DataMode & 0x03) == (int)MTDefines.BITS_PER_COLOR.BIT16)
                                                        currentFrame[i][pos++] = 0xFF;
                                                }
                                                else
                                                {
                                                    currentFrame[i][pos++] = 0x00;
                                                    if ((face.DataMode & 0x03) == (int)MTDefines.BITS_PER_COLOR.BIT16)
                                                        currentFrame[i][pos++] = 0x00;
                                                }
                                            }
                                        }
                                    }
                                }
                                i++;
                            }
                            previousFrame = currentFrame;
                            OnNewFrame(ref currentFrame);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stops and disposes the timer first, then tears down video if it is running; meant as the
        /// last call on this object.
        /// </summary>
        public void Close()
        {
            if (mControlTimer != null)
            {
                mControlTimer.Stop();
                mControlTimer.Dispose();
            }
            if (bVideoRunning)
            {
                StopVideo();
            }
        }

        /// <summary>
        /// Sample-grabber callback. It turns one bottom-up RGB24 capture into a frame set holding
        /// an identical top-down copy of the image for each face, then sends it. arBytes must hold
        /// at least frameWidth·3·frameHeight bytes. Any exception shows a message box and registers
        /// the callback again with selector 0, which ISampleGrabber uses for SampleCB, rather than
        /// the selector 1 StartVideo uses.
        /// </summary>
        public void OnCaptureDone(byte[] arBytes)
        {
		    try
		    {
			    int sourceOffset, targetStride, sourceStride;

                // The face table is held first, as the builders hold it, since currentFrame is
                // replaced inside its own lock.
                lock (faceTable)
                lock (currentFrame)
                {
                    //Rebuild frame
                    currentFrame = new byte[faceTable.Faces.Count][];


                    // Source and target rows are both taken as exactly frameWidth·3 bytes, with no
                    // row padding.
                    sourceStride = frameWidth * 3;
                    targetStride = frameWidth * 3;

                    //Build the number of frames as number of modules
                    for (int j = 0; j < faceTable.Faces.Count; j++)
                    {
                        //Arrays are returned upside down, so fill the final array from the last line to the first
                        sourceOffset = (frameHeight - 1) * sourceStride;
                        currentFrame[j] = new byte[frameWidth * frameHeight * 3];
                        // With frameHeight 4, target row 0 takes source row 3, row 1 takes row 2,
                        // and so on until row 3 takes row 0.
                        for (int i = 0; i < frameHeight; i++)
                        {
                            Array.Copy(arBytes, sourceOffset, currentFrame[j], i * targetStride, targetStride);
                            sourceOffset -= sourceStride;
                        }
                    }
                    OnNewFrame(ref currentFrame);
                }
		    }
		    catch (Exception ex)
		    {
			    MessageBox.Show(string.Format("Error while trying to process frame: {0}", ex.Message));
			    sampGrabber.SetCallback (sampleGrabberCB, 0);
		    }
	    }
        /// <summary>
        /// Runs the handlers synchronously on the caller's thread. Every caller except
        /// BuildTestPattern raises it while holding the face-table and frame locks.
        /// </summary>
        protected virtual void OnNewFrame(ref byte[][] frames)
        {
            if (NewFrame != null)
                NewFrame(ref frames,frameWidth,frameHeight);
        }

        /// <summary>
        /// Rebuilds the frame set to show one LED on one face, toggling it between 0 and 16 on each
        /// call; every other face is cleared. When previousFrame holds arrays of matching sizes,
        /// they are reused in place. With maintainFrameState set, the chosen face's other pixels
        /// keep their last values; without it they are cleared. The result becomes previousFrame
        /// and is sent.
        /// </summary>
        public void SelectSingleLED(MAC device, int circuitNumber, int positionX, int positionY, bool maintainFrameState)
        {
            int ledCount = 0, pos = 0, frameCounter = 0;
            lock (faceTable)
            {
                lock (currentFrame)
                {

                    //Rebuild frame
                    currentFrame = new byte[faceTable.Faces.Count][];

                    if (faceTable != null)
                    {
                        if (faceTable.Faces.Count > 0)
                        {

                            foreach (FaceTable.FaceTableRecord face in faceTable.Faces)
                            {
                                pos = 0;
                                // ledCount doubles in 16-bit modes, so each pixel gets two bytes
                                // and pos moves by two per pixel.
                                ledCount = face.LedPositions.Count();
                                //If the data mode is 16 bit, the array needs to be twice as big
                                if ((face.DataMode & 0x03) == (int)MTDefines.BITS_PER_COLOR.BIT16)
                                    ledCount *= 2;
                                currentFrame[frameCounter] = new byte[face.ModuleSizeX * face.ModuleSizeY * ledCount];
                                // The reused array is the same object previousFrame holds, so the
                                // writes below change previousFrame as well.
                                if (previousFrame != null)
                                    if (previousFrame.Length == currentFrame.Length && previousFrame[frameCounter].Length == currentFrame[frameCounter].Length)
                                        currentFrame[frameCounter] = previousFrame[frameCounter];

                                foreach (LedBoard.LED_POSITION position in face.LedPositions)
                                {
                                    for (int y = 0; y < face.ModuleSizeY; y++)
                                    {
                                        for (int x = 0; x < face.ModuleSizeX; x++)
                                        {
                                            // Only the face at the device's index in the face
                                            // table is edited; every other face is zeroed pixel by
                                            // pixel.
                                            if (faceTable.GetFaceIndex(device) != frameCounter)
                                            {
                                                currentFrame[frameCounter][pos++] = 0;
                                                if ((face.DataMode & 0x03) == (int)MTDefines.BITS_PER_COLOR.BIT16)
                                                    currentFrame[frameCounter][pos++] = 0;
                                                continue;
                                            }
                                            if (position.CircuitNumber == circuitNumber && x == positionX && y == positionY)
                                            {
                                                // The toggle reads the first byte only: 0 becomes 16
                                                // and anything else becomes 0, so two identical
                                                // calls turn the LED on and then off. In 16-bit
                                                // modes both bytes are written.
                                                if (currentFrame[frameCounter][pos] == 0)
                                                {
                                                    currentFrame[frameCounter][pos++] = 16;  //Use 16 to see the LEDs going on and off
                                                    if ((face.DataMode & 0x03) == (int)MTDefines.BITS_PER_COLOR.BIT16)
                                                        currentFrame[frameCounter][pos++] = 16;
                                                }
                                                else if (position.CircuitNumber == circuitNumber && x == positionX && y == positionY && currentFrame[frameCounter][pos] != 0)
                                                {
                                                    currentFrame[frameCounter][pos++] = 0;
                                                    if ((face.DataMode & 0x03) == (int)MTDefines.BITS_PER_COLOR.BIT16)
                                                        currentFrame[frameCounter][pos++] = 0;
                                                }
                                            }
                                            else if (!maintainFrameState)
                                            {
                                                currentFrame[frameCounter][pos++] = 0;
                                                if ((face.DataMode & 0x03) == (int)MTDefines.BITS_PER_COLOR.BIT16)
                                                    currentFrame[frameCounter][pos++] = 0;
                                            }
                                            else
                                            {
                                                // Skipping keeps the byte already there: the
                                                // previous value in a reused array, or 0 in a new
                                                // one.
                                                pos++;
                                                if ((face.DataMode & 0x03) == (int)MTDefines.BITS_PER_COLOR.BIT16)
                                                    pos++;
                                            }
                                        }
                                    }
                                }
                                frameCounter++;
                            }
                            previousFrame = currentFrame;
                            OnNewFrame(ref currentFrame);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts the timer if it is idle; it runs whichever builder is attached to Tick at that
        /// moment.
        /// </summary>
        public void StartTestPattern()
        {
            if (!mControlTimer.IsRunning)
                mControlTimer.Start();
        }

        /// <summary>
        /// Builds a DirectShow graph that captures the screen region and delivers RGB24 frames to
        /// OnCaptureDone. On failure it shows a message, releases what it made, and bVideoRunning
        /// stays false.
        /// </summary>
        public void StartVideo()
        {
            Type comtype = null;
            object comobj = null;
            IBaseFilter sourceFilter = null;
            IBaseFilter grabberFilter = null;
            ICaptureGraphBuilder2 capGraph = null;
            int hr = 0;
            string dispName;
            
            try
            {
                // Each COM object goes into comobj first and moves to its typed field or local
                // right after, so the finally block releases comobj only when a cast or a step in
                // between failed.
                comtype = Type.GetTypeFromCLSID(Clsid.FilterGraph);
                if (comtype == null) throw new NotImplementedException( "DirectShow FilterGraph not installed/registered!" );
                comobj = Activator.CreateInstance(comtype);
                graphBuilder = (IGraphBuilder) comobj; comobj = null;

                Guid clsid = Clsid.CaptureGraphBuilder2;
                Guid riid = typeof(ICaptureGraphBuilder2).GUID;
                comobj = DsCreateInstance.CreateDsInstance( ref clsid, ref riid );
                capGraph = (ICaptureGraphBuilder2) comobj; comobj = null;

			    //Using SampleGrabber (preferred method)
			    comtype = Type.GetTypeFromCLSID(Clsid.SampleGrabber);
			    if (comtype == null)
				    throw new NotImplementedException("DirectShow SampleGrabber not installed/registered!");
			    comobj = Activator.CreateInstance( comtype );
			    sampGrabber = (ISampleGrabber) comobj; comobj = null;

                mediaCtrl = (IMediaControl) graphBuilder;
                grabberFilter = (IBaseFilter) sampGrabber;

                hr = capGraph.SetFiltergraph( graphBuilder );
				if( hr < 0 ) Marshal.ThrowExceptionForHR(hr);

				// The grabber is restricted to RGB24 video, which OnCaptureDone's
				// three-bytes-per-pixel copy relies on.
				AMMediaType mediaType = new AMMediaType();
				mediaType.majorType = MediaType.Video;
				mediaType.subType = MediaSubType.RGB24;
				mediaType.formatType = FormatType.VideoInfo;
                hr = sampGrabber.SetMediaType (mediaType);
				if( hr < 0 ) Marshal.ThrowExceptionForHR(hr);

                hr = graphBuilder.AddFilter( grabberFilter, "Grabber" );
				if( hr < 0 ) Marshal.ThrowExceptionForHR(hr);

                // The capture rectangle runs from the start point to the start point plus the
                // frame size, at 30 frames per second. A start of (100, 50) with a 64×32 frame
                // gives left 100, top 50, right 164 and bottom 82.
                dispName = string.Format("USCREEN://left={0}&top={1}&right={2}&bottom={3}&fps={4}", videoStartX, videoStartY, (videoStartX + frameWidth), (videoStartY + frameHeight), 30);
                hr = graphBuilder.AddSourceFilter(dispName, "Source", out sourceFilter);

                Guid cat = PinCategory.Capture;
                Guid med = MediaType.Video;
                // Connects the source's capture pin to the grabber, with no renderer after it.
                hr = capGraph.RenderStream(ref cat, ref med, sourceFilter, null, grabberFilter);
                if (hr < 0) Marshal.ThrowExceptionForHR(hr);

				//Store the video size in a VideoInfoHeader structure
				mediaType = new AMMediaType();
                // The connected format is read back and its format block freed with CoTaskMemFree,
                // as DirectShow expects of the caller; only the VideoInfoHeader copy is kept.
                hr = sampGrabber.GetConnectedMediaType( mediaType );
                if (hr < 0) Marshal.ThrowExceptionForHR(hr);
				if(mediaType.formatType!=FormatType.VideoInfo || mediaType.formatPtr==IntPtr.Zero)
				    throw new NotSupportedException( "Unknown Grabber Media Format" );
				videoInfoHeader = (VideoInfoHeader) Marshal.PtrToStructure(mediaType.formatPtr, typeof (VideoInfoHeader));
				Marshal.FreeCoTaskMem(mediaType.formatPtr);mediaType.formatPtr=IntPtr.Zero;

                // Samples reach this class only through the callback: no internal buffering, and
                // continuous rather than one-shot delivery.
                hr = sampGrabber.SetBufferSamples( false );
				if( hr == 0 )
					hr = sampGrabber.SetOneShot( false );
				if( hr == 0 )
					hr = sampGrabber.SetCallback( null, 0 );
				if( hr < 0 )
					Marshal.ThrowExceptionForHR( hr );

				sampleGrabberCB = new SampleGrabberCB();
                sampleGrabberCB.OnCaptureDone += new CaptureDone(OnCaptureDone);
                // Selector 1 asks for buffer callbacks. The callback object's OnCaptureDone event
                // is wired to this class's OnCaptureDone before it is registered.
                hr = sampGrabber.SetCallback(sampleGrabberCB, 1);
                hr = mediaCtrl.Run();
                if (hr < 0) Marshal.ThrowExceptionForHR(hr);
                // Set only after Run succeeds, so a failure at any earlier step leaves it false.
                bVideoRunning = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("Error while trying to start video: {0}", ex.Message));
                // Releases the graph builder and grabber made before the failure.
                StopVideo();
            }
            finally
            {
                // grabberFilter is a cast of sampGrabber, which stays alive in its field, so it is
                // only cleared here. capGraph and the source filter are released because the graph
                // keeps its own references to the filters added to it.
                grabberFilter = null;
                if (comobj != null) Marshal.ReleaseComObject( comobj ); comobj = null;
                if (capGraph != null) Marshal.ReleaseComObject( capGraph ); capGraph = null;
                if (sourceFilter != null) Marshal.ReleaseComObject(sourceFilter); sourceFilter = null;
            }
        }

        /// <summary>
        /// Stops ticks only; the attached builder stays attached for the next StartTestPattern.
        /// </summary>
        public void StopTestPattern()
        {
            if (mControlTimer.IsRunning)
                mControlTimer.Stop();
        }

        /// <summary>
        /// Stops the graph, releases the graph builder and the grabber, and clears every video
        /// field. mediaCtrl is a cast of graphBuilder, so it is stopped and cleared but not
        /// released separately. Each step checks for null, so StartVideo's error path can call it
        /// with whatever was created. An exception shows a message and leaves bVideoRunning
        /// unchanged.
        /// </summary>
        public void StopVideo()
        {
		    try
		    {
                if (mediaCtrl != null)
                {
                    mediaCtrl.Stop();
                    mediaCtrl = null;
                }

			    if (graphBuilder != null)
				    Marshal.ReleaseComObject( graphBuilder ); graphBuilder = null;
			    if( sampGrabber != null)
				    Marshal.ReleaseComObject( sampGrabber );sampGrabber = null;

			    videoInfoHeader=null;
			    sampleGrabberCB=null;

			    bVideoRunning=false;
		    }
            catch (Exception ex)
		    {
			    MessageBox.Show(string.Format("Error while trying to stop video: {0}", ex.Message));
		    }
        }

        /// <summary>
        /// Fills each face from its own pattern data: GetNextPattern is called once per face on
        /// each tick, or GetCurrentPattern in manual mode. WHITE lights every plane. The other
        /// patterns light only the plane whose CircuitNumber matches the pattern's, as solid, even
        /// or odd rows (H_STRIPE1/2), or even or odd columns (V_STRIPE1/2); an unlisted pattern
        /// leaves the face dark. previousFrame is not updated, and NewFrame is raised after both
        /// locks are released.
        /// </summary>
        public void BuildTestPattern(Object sender, EventArgs e)
        {
            int pos = 0;
            TestPatterns.LedColorPattern patternData;

            lock (faceTable)
            {
                lock (currentFrame)
                {
                    int i;
                    //Rebuild frame
                    currentFrame = new byte[faceTable.Faces.Count][];
                    i = 0;
                    if (faceTable != null)
                    {
                        if (faceTable.Faces.Count > 0)
                        {

                            foreach (FaceTable.FaceTableRecord face in faceTable.Faces)
                            {
                                if (manualPattern)
                                    patternData = face.Patterns.GetCurrentPattern();
                                else
                                    patternData = face.Patterns.GetNextPattern();
                                int ledCount = face.LedPositions.Count();
                                // One byte per LED here, even for faces in 16-bit data modes,
                                // unlike the correction and single-LED builders.
                                currentFrame[i] = new byte[face.ModuleSizeX * face.ModuleSizeY * ledCount];
                                pos = 0;
                                switch (patternData.Pattern)
                                {
                                    case TestPatterns.LED_PATTERN.WHITE:
                                        foreach (LedBoard.LED_POSITION position in face.LedPositions)
                                        {
                                            for (int y = 0; y < face.ModuleSizeY; y++)
                                                for (int x = 0; x < face.ModuleSizeX; x++)
                                                    currentFrame[i][pos++] = brightness;
                                        }
                                        break;

                                    case TestPatterns.LED_PATTERN.SOLID:
                                        foreach (LedBoard.LED_POSITION position in face.LedPositions)
                                        {
                                            if (position.CircuitNumber == patternData.CircuitNumber)
                                            {
                                                for (int y = 0; y < face.ModuleSizeY; y++)
                                                    for (int x = 0; x < face.ModuleSizeX; x++)
                                                        currentFrame[i][pos++] = brightness;
                                            }
                                            else
                                            {
                                                for (int y = 0; y < face.ModuleSizeY; y++)
                                                    for (int x = 0; x < face.ModuleSizeX; x++)
                                                        currentFrame[i][pos++] = 0;
                                            }
                                        }
                                        break;

                                    case TestPatterns.LED_PATTERN.H_STRIPE1:
                                        foreach (LedBoard.LED_POSITION position in face.LedPositions)
                                        {
                                            if (position.CircuitNumber == patternData.CircuitNumber)
                                            {
                                                for (int y = 0; y < face.ModuleSizeY; y++)
                                                    for (int x = 0; x < face.ModuleSizeX; x++)
                                                        if (y % 2 == 0)
                                                            currentFrame[i][pos++] = brightness;
                                                        else
                                                            currentFrame[i][pos++] = 0;
                                            }
                                            else
                                            {
                                                for (int y = 0; y < face.ModuleSizeY; y++)
                                                    for (int x = 0; x < face.ModuleSizeX; x++)
                                                        currentFrame[i][pos++] = 0;
                                            }
                                        }
                                        break;

                                    case TestPatterns.LED_PATTERN.H_STRIPE2:
                                        foreach (LedBoard.LED_POSITION position in face.LedPositions)
                                        {
                                            if (position.CircuitNumber == patternData.CircuitNumber)
                                            {
                                                for (int y = 0; y < face.ModuleSizeY; y++)
                                                    for (int x = 0; x < face.ModuleSizeX; x++)
                                                        if (y % 2 != 0)
                                                            currentFrame[i][pos++] = brightness;
                                                        else
                                                            currentFrame[i][pos++] = 0;
                                            }
                                            else
                                            {
                                                for (int y = 0; y < face.ModuleSizeY; y++)
                                                    for (int x = 0; x < face.ModuleSizeX; x++)
                                                        currentFrame[i][pos++] = 0;
                                            }
                                        }
                                        break;
                                    case TestPatterns.LED_PATTERN.V_STRIPE1:
                                        foreach (LedBoard.LED_POSITION position in face.LedPositions)
                                        {
                                            if (position.CircuitNumber == patternData.CircuitNumber)
                                            {
                                                for (int y = 0; y < face.ModuleSizeY; y++)
                                                    for (int x = 0; x < face.ModuleSizeX; x++)
                                                        if (x % 2 == 0)
                                                            currentFrame[i][pos++] = brightness;
                                                        else
                                                            currentFrame[i][pos++] = 0;
                                            }
                                            else
                                            {
                                                for (int y = 0; y < face.ModuleSizeY; y++)
                                                    for (int x = 0; x < face.ModuleSizeX; x++)
                                                        currentFrame[i][pos++] = 0;
                                            }
                                        }
                                        break;

                                    case TestPatterns.LED_PATTERN.V_STRIPE2:
                                        foreach (LedBoard.LED_POSITION position in face.LedPositions)
                                        {
                                            if (position.CircuitNumber == patternData.CircuitNumber)
                                            {
                                                for (int y = 0; y < face.ModuleSizeY; y++)
                                                    for (int x = 0; x < face.ModuleSizeX; x++)
                                                        if (x % 2 != 0)
                                                            currentFrame[i][pos++] = brightness;
                                                        else
                                                            currentFrame[i][pos++] = 0;
                                            }
                                            else
                                            {
                                                for (int y = 0; y < face.ModuleSizeY; y++)
                                                    for (int x = 0; x < face.ModuleSizeX; x++)
                                                        currentFrame[i][pos++] = 0;
                                            }
                                        }
                                        break;
                                }
                                i++;
                            }
                        }
                    }
                }
            }
            OnNewFrame(ref currentFrame);
        }
    }
}
