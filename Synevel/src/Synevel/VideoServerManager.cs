using System.Windows.Forms;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.ComponentModel;
using System.Threading;

using Synevel;
using System.Windows;

namespace Synevel
{
	/// <summary>
	/// Manages the communication between the GUI and the video server.
	/// This class manages all activities related to the video device
	/// and passes information from the user to the video server properly
	/// formatted.
	/// </summary>
	public class VideoServerManager
	{
		#region Enums

		#region Video Source
		/// <summary>
		/// Specifies the source type that the video server should use
		/// to generate the frames to send to the LED boards.
		/// </summary>
		public enum VIDEO_MODE
		{ 
			/// <summary>
			/// This mode allows the user to edit a single led displayed
			/// on a face.  All other leds are off.
			/// </summary>
			SingleLed, 
			/// <summary>
			/// This mode uses a canned test pattern.  Vsync is only
			/// sent once a second.
			/// </summary>
			TestPattern, 
			/// <summary>
			/// This mode sends Vsync as fast as the system will allow.
			/// </summary>
			Video
		};
		#endregion

		#region Test Pattern Types
		/// <summary>
		/// Specifies the type of test pattern to display. This setting
		/// is ignored if the VIDEO_MODE is different than TestPattern.
		/// </summary>
		public enum TEST_PATTERN_TYPE 
		{ 
			/// <summary>
			/// Displays canned test patterns unique to each face.
			/// </summary>
			Patterns,
			/// <summary>
			/// Displays the MAC address of the LED boards.
			/// </summary>
			MacAddress,
			/// <summary>
			/// Displays the spanning tree structure.
			/// </summary>
			SpanningTree,
			/// <summary>
			/// Turns on only one LED, whos color and position is
			/// set by the user.
			/// </summary>
			SingleModule,
			/// <summary>
			/// Displays a color correction pattern to assist the
			/// user in tuning the LED colors.
			/// </summary>
			CorrectionPreview
		};

		

		#endregion

		#region Manual Pattern Types
		/// <summary>
		/// Specifies a test pattern to use.  This setting is only
		/// effective if the TEST_PATTERN_TYPE is manual.
		/// </summary>
		public enum MANUAL_PATTERN_TYPE
		{ 
			/// <summary>
			/// Displays a solid red pattern on the face.
			/// </summary>
			SolidRed, 
			/// <summary>
			/// Displays a solid green pattern on the face.
			/// </summary>
			SolidGreen, 
			/// <summary>
			/// Displays a solid blue pattern on the face.
			/// </summary>
			SolidBlue, 
			/// <summary>
			/// Displays a solid white pattern on the face.
			/// </summary>
			SolidWhite
		};
		#endregion

		#endregion
		/// <summary>
		/// Alters the brightness of the LCT2600s on all LED boards on all faces.
		/// 0 = no current in the LEDs.
		/// 100 = full current in the LEDs.
		/// </summary>
		public int BrightnessPercentage
		{
			get { return frameSource.BrightnessPercentage; }
			set { frameSource.BrightnessPercentage = value;}
		}

		/// <summary>
		/// The test pattern to place on the screen.
		/// </summary>
		public TEST_PATTERN_TYPE TestPatternType
		{
			get { return frameSource.TestPatternType; }
			set { frameSource.TestPatternType = value; }
		}

		/// <summary>
		/// The type of manual pattern to send to the LED screens.  This option is only
		/// applicable if TestPatternType indicates manual.
		/// </summary>
		public MANUAL_PATTERN_TYPE ManualPatternType
		{
			get { return frameSource.ManualPatternType; }
			set { frameSource.ManualPatternType = value; }
		}

		/// <summary>
		/// Used to power cycle the sign power switches on all LED boards.
		/// </summary>
		public bool SignEnabled
		{
			get
			{
				return signEnabled;
			}

			set
			{
				signEnabled = value;
			}
		}

		/// <summary>
		/// Used to power down all LEDs on all LED boards.
		/// </summary>
		public bool PowerOn
		{
			get
			{
				return powerOn;
			}

			set
			{
				powerOn = value;
			}
		}

		/// <summary>
		/// Indicates the pattern number to send to each video device.
		/// This feature allows the users to send static frame data to
		/// each LED board in order to verify configuration and manufacturing.
		/// This setting is ignored if there is no message queue to 
		/// send to the device.
		/// </summary>
		public bool ManualPattern
		{
			get{ return this.frameSource.ManualPattern; }
			set { this.frameSource.ManualPattern = value; }
		}

		/// <summary>
		/// Used to set my mode as far as what my current data source should
		/// be and how VSync data messages should be sent to the devices.
		/// </summary>
		public VIDEO_MODE VideoMode
		{
			get { return videoMode; }
			set
			{
				videoMode = value;
				// Each mode stops whichever source conflicts with it. SingleLed stops both the
				// test pattern and the video. TestPattern stops only the video and does not start
				// the test pattern itself. Video stops the test pattern and then starts the video.
				switch (videoMode)
				{ 
					case VIDEO_MODE.SingleLed:
						// SetDataMode is called before the per-module broadcast VSYNC is enabled.
						// It also stops the test pattern and may restart it, which is why the
						// running checks come after it.
						SetDataMode(1, MTDefines.PIXEL_MODE.RAW, MTDefines.BITS_PER_COLOR.BIT8);
						videoServer.SendBroadCastVsyncPerModule = true;
						if (frameSource.IsRunningTestPattern)
							frameSource.StopTestPattern();
						if (frameSource.IsRunningVideo)
							frameSource.StopVideo();
						break;

					case VIDEO_MODE.TestPattern:
						if (frameSource.IsRunningVideo)
							frameSource.StopVideo();
						videoServer.SendBroadCastVsyncPerModule = false;
						break;

					case VIDEO_MODE.Video:
						if (frameSource.IsRunningTestPattern)
							frameSource.StopTestPattern();						
						// The data mode is switched to BGR before StartVideo, so the first video
						// frame is tagged with the BGR data mode.
						SetDataMode(1, MTDefines.PIXEL_MODE.BGR, MTDefines.BITS_PER_COLOR.BIT8);
						frameSource.StartVideo();
						videoServer.SendBroadCastVsyncPerModule = false;
						break;
				}
			}
		}

		/// <summary>
		/// Registers a method to be invoked when new statistics are calculated 
		/// and received by the VideoServerManager.
		/// </summary>
		public NewStatisticsHandler StatisticsHandler
		{
			set
			{ 
				// Each assignment adds another handler and never replaces an earlier one, so
				// assigning the same method twice makes it run twice.
				videoServer.NewStatistics += value;
			}
		}

		/// <summary>
		/// Controls the frame rate for the video data.
		/// Units are microseconds per frame.
		/// Actual speeds available will depend on the source.
		/// Test Pattern - 99 ms limits the update rate at a maximum 
		/// of once a second.  If set to lower than 99ms, the test pattern will 
		/// update as often as possible.
		/// Frame resolution limits the maximum speed that the system can achieve.
		/// Higher resolutions will allow for faster speeds, up to 100 frames
		/// per second, before hardware limitations prevent faster update rates.
		/// </summary>
		public int FramePeriod
		{
			get { return frameSource.FramePeriod; }
			set { frameSource.FramePeriod = value; }
		}
		
		/// <summary>
		/// Reference to my selected network interface
		/// </summary>
		private MAC selectedInterface;

		/// <summary>
		/// Reference to the VideoServer object
		/// </summary>
		private Videoserver videoServer;
		
		/// <summary>
		/// Indicates which source to use for the data
		/// </summary>
		private VIDEO_MODE videoMode;
		
		/// <summary>
		/// A Face table class used to configure the video server thread.
		/// </summary>
		private FaceTable faceTable;

		/// <summary>
		/// This used to transmit VSYNC and frame data to the LED boards.
		/// </summary>
		private Dictionary<ulong, Videoserver.VideoDeviceRecord> videoDeviceList;
		
		/// <summary>
		/// This produces the frames that the Video Server thread sends to the LED boards.
		/// </summary>
		private FrameSource frameSource;

		/// <summary>
		/// The data mode to use for frame data messages.
		/// </summary>
		private byte dataMode = 0;

		/// <summary>
		/// The current state of the powerOn setting.
		/// </summary>
		private bool powerOn;

		/// <summary>
		/// The current state of the signEnable setting.
		/// </summary>
		private bool signEnabled;


		#region Constructors
		/// <summary>
		/// Constructor to build an instance of the class and configure it.
		/// </summary>
		/// <param name="macAddress">Indicates the NIC that the VideoSever transmits/receives
		/// on.</param>
		/// <param name="mControl">Reference to the Control form.  Needed for custom event
		/// handler assignment.</param>
		public VideoServerManager(string macAddress, Control mControl)
		{
			selectedInterface = new MAC(macAddress);
			faceTable = new FaceTable();
			videoDeviceList = new Dictionary<ulong, Videoserver.VideoDeviceRecord>();
			// The initial mode is assigned to the field directly, bypassing the VideoMode setter,
			// so no data mode is sent and no source is started at construction.
			this.videoMode = VIDEO_MODE.TestPattern;
			// faceTable and videoDeviceList are passed by reference, so the video server and this
			// manager share the same instances. Configure relies on this when it clears them and
			// refills them in place.
			videoServer =
				new Videoserver(macAddress, ref faceTable, ref videoDeviceList);
			
			//Setup the handler to update connected devices after a new device has been added to the list.
			mControl.DeviceList.ListChanged += new ListChangedEventHandler(OnDeviceListChanged);
			//Setup the handler to update spanning tree data
			mControl.SpanningTreeUpdate += new SpanningTreeUpdateHandler(OnSpanningTreeUpdate);

			// The server is started before frameSource exists. NewFrame is hooked up only
			// afterwards, so no frames reach the server until then.
			videoServer.StartVideoServer();

			// FrameSource shares the same face table, so faces added by Configure or
			// OnDeviceListChanged are visible to it.
			this.frameSource = new FrameSource(ref faceTable, 100, 100);
			//This will push the frames to the video server every time a new one is created.
			this.frameSource.NewFrame += new NewFrameHandler(videoServer.OnNewFrame);
			
			//Copy my initial spanning tree over
			frameSource.SpanningTreeTopology = mControl.SpanningTreeTopology;
		}

		/// <summary>
		/// Handles updates to the spanning tree topology from the Control.
		/// </summary>
		/// <param name="SpanningTreeTopology">List of all devices connected and the spanning tree relationships.</param>
		private void OnSpanningTreeUpdate(Dictionary<string, Control.SpanningTreeInfo> SpanningTreeTopology)
		{
			this.frameSource.SpanningTreeTopology = SpanningTreeTopology;
		}
		#endregion

		/// <summary>
		/// Allows the user to add the ability to attempt to color-correct each of the LEDs in order
		/// to provide a more uniform output color.
		/// </summary>
		/// <param name="module">Identifies the module to perform correction on.</param>
		/// <param name="red">Identifies the strength of the red filter to use.</param>
		/// <param name="green">Identifies the strength of the green filter to use.</param>
		/// <param name="blue">Identifies the strength of the blue filter to use.</param>
		public void AddCorrectionData(string module, byte red, byte green, byte blue)
		{
			// An existing entry is replaced, never merged, so each call sets all three channels
			// for the module.
			if (frameSource.ModuleCorrectionData.ContainsKey(module))
			{
				frameSource.ModuleCorrectionData[module] = new FrameSource.CorrectionData(red, green, blue);
			}
			else
			{
				frameSource.ModuleCorrectionData.Add(module, new FrameSource.CorrectionData(red, green, blue));
			}
		}

		/// <summary>
		/// Allows the user to adjust the amount of correction applied to a particular module.  This method
		/// allows the adjustment to occur without changing the amount applied to other modules on different
		/// LED boards.
		/// </summary>
		/// <param name="module">The module to be adjusted.</param>
		/// <param name="redAdjustment">
		/// The amount to adjust the red tint of the module.  Positive means to increase the red tint.
		/// Negative means to decrease the red tint.  Total range for red tint is between 0 and 127.
		/// If this adjustment results in the tint reaching beyond 0 and 127, then no adjustment is made.
		/// There is no wrap-around behavior.
		/// </param>
		/// <param name="greenAdjustment">
		/// The amount to adjust the green tint of the module.  Positive means to increase the green tint.
		/// Negative means to decrease the green tint.  Total range for green tint is between 0 and 127.
		/// If this adjustment results in the tint reaching beyond 0 and 127, then no adjustment is made.
		/// There is no wrap-around behavior.
		/// </param>
		/// <param name="blueAdjustment">
		/// The amount to adjust the blue tint of the module.  Positive means to increase the blue tint.
		/// Negative means to decrease the blue tint.  Total range for blue tint is between 0 and 127.
		/// If this adjustment results in the tint reaching beyond 0 and 127, then no adjustment is made.
		/// There is no wrap-around behavior.
		/// </param>
		public void AdjustCorrectionData(string module, sbyte redAdjustment, sbyte greenAdjustment, sbyte blueAdjustment)
		{
			if (frameSource.ModuleCorrectionData.ContainsKey(module))
			{
				FrameSource.CorrectionData currentCorrection = frameSource.ModuleCorrectionData[module];
				
				// Each channel is checked on its own. If a sum falls outside 0..127, only that
				// channel's adjustment is dropped and the other channels still change. For
				// example, 10 + (-20) leaves the 10 as it was.
				if (currentCorrection.Red + redAdjustment > 127 || currentCorrection.Red + redAdjustment < 0)
					redAdjustment = 0;
				if (currentCorrection.Green + greenAdjustment > 127 || currentCorrection.Green + greenAdjustment < 0)
					greenAdjustment = 0;
				if (currentCorrection.Blue + blueAdjustment > 127 || currentCorrection.Blue + blueAdjustment < 0)
					blueAdjustment = 0;
				
				frameSource.ModuleCorrectionData[module] = 
					new FrameSource.CorrectionData((byte)(currentCorrection.Red + redAdjustment),
													(byte)(currentCorrection.Green + greenAdjustment),
													(byte)(currentCorrection.Blue + blueAdjustment));
			}
			else
			{
				// For a module with no stored correction, the adjustments start from 0: a positive
				// one becomes the starting value and a negative one is dropped, leaving 0.
				frameSource.ModuleCorrectionData.Add(module, new FrameSource.CorrectionData((byte)System.Math.Max(0, (int)redAdjustment),
					(byte)System.Math.Max(0, (int)greenAdjustment), (byte)System.Math.Max(0, (int)blueAdjustment)));
			}
		}

		/// <summary>
		/// Adds an LED board to the list of boards to transmit VSYNC and frame data to.
		/// </summary>
		/// <param name="videoDevice">
		/// The information about the device to add.  This
		/// is a reference to an entry in the device list
		/// maintained by the Control.
		/// </param>
		public void AddVideoDevice(Videoserver.VideoDeviceRecord videoDevice)
		{
			lock (videoDeviceList)
			{
				// A MAC address that is already present is ignored, so the first record added for
				// a board is kept and later records do not replace it.
				if (!this.videoDeviceList.ContainsKey(videoDevice.MacAddress.Value))
				{
					this.videoDeviceList.Add(videoDevice.MacAddress.Value, videoDevice);
				}
			}
		}
		
		/// <summary>
		/// Adds an LED board to the list of boards to transmit VSYNC and frame data to.
		/// </summary>
		/// <param name="macAddress">
		/// The LED boards MAC address.
		/// </param>
		/// <param name="faceID">
		/// Face identifier for the LED board.
		/// </param>
		/// <param name="startX">
		/// Left most x-coordinate of the video frame for the LED board.
		/// </param>
		/// <param name="startY">
		/// Left most y-coordinate of the video frame for the LED board.
		/// </param>
		/// <param name="iWidth">
		/// Video frame width in pixels for the LED board.
		/// </param>
		/// <param name="iHeight">
		/// Video frame height in pixels for the LED board.
		/// </param>
		public void AddVideoDevice(MAC macAddress, int faceID, int startX, int startY, int iWidth, int iHeight)
		{
			AddVideoDevice(new Videoserver.VideoDeviceRecord(macAddress, faceID, startX, startY, iWidth, iHeight));
		}

		/// <summary>
		/// Returns a list of the data modes that the VideoServerManager supports.
		/// </summary>
		/// <returns>The names of the data modes available in the current video mode.</returns>
		public string[] AvailableDataModes()
		{
			// If the video mode matches no case, an empty array is returned.
			string[] returnValue = new string[0];

			// The lists offered here follow the mode that the VideoMode setter applies. Video only
			// offers BGR, and SingleLed only offers raw modes.
			switch (videoMode)
			{
				case VIDEO_MODE.SingleLed:
					returnValue = new string[]{"Raw - 8 Bit", "Raw - 16 Bit"};
					break;
				case VIDEO_MODE.TestPattern:
					returnValue = new string[]{"BGR", "Raw - 8 Bit", "Raw - 16 Bit"};
					break;
				case VIDEO_MODE.Video:
					returnValue = new string[]{"BGR"};
					break;
			}

			return returnValue;
		}

		/// <summary>
		/// Clears all the color correction data stored and disables all color correction.
		/// </summary>
		public void ClearCorrectionData()
		{
			frameSource.ModuleCorrectionData.Clear();
		}
		
		/// <summary>
		/// Performs configuration onthe video server.
		/// </summary>
		/// <param name="configuration">Indicates what external monitor.</param>
		/// <param name="deviceList">Indicates the list of devices to expect 
		/// to communicate with from the software.</param>
		public void Configure(FaceTable.CONFIGURATION_OPTIONS configuration, List<Device> deviceList)
		{
			int faceID = 0;

			// The face table lock is held for the whole rebuild, so other face table users that
			// take this lock never see a partly filled face list. The device list's own lock is
			// taken first, in the order the video server takes the two.
			lock (videoDeviceList)
			lock (faceTable)
			{
				faceTable.Configuration = configuration;
				faceTable.Faces.Clear();
				// The device list is cleared and refilled under its own lock, which AddVideoDevice,
				// RemoveVideoDevice and the video server take too.
				videoDeviceList.Clear();

				foreach (Device dev in deviceList)
				{

					// Devices without an LED board get no face and no video record.
					if (dev.LedBoard != null)
					{
						//Configure face data and get face ID for later reference

						faceID = faceTable.AddFace
							(dev.LedBoard.BoardDimensions.Width,
							dev.LedBoard.BoardDimensions.Height,
							0,
							0,
							dev.VideoFormat.SizeX,
							dev.VideoFormat.SizeY,
							dev.VideoFormat.SizeX + dev.VideoFormat.OverlapX,
							dev.VideoFormat.SizeY + dev.VideoFormat.OverlapY,
							dataMode,
							dev.LedBoard.LedPositionQueue.ToArray(),
							dev.MAC);

						//Add Video Device references to the group of devices we care about
						//for this test.
						videoDeviceList.Add(dev.MAC.Value,new Videoserver.VideoDeviceRecord(dev.MAC, faceID, 0, 0
							, dev.LedBoard.BoardDimensions.Width, dev.LedBoard.BoardDimensions.Height));

						// Apply the current sign power and LED power settings to the device.
						dev.SignEnabled = signEnabled;
						// New and reconfigured devices take the manager's last stored power and
						// sign settings. Setting PowerOn or SignEnabled here only stores the value
						// and does not touch devices that are already configured.
						dev.PowerOn = powerOn;
					}
				}
			}
		}

		/// <summary>
		/// Stops the frame generation and shuts down the video server upon a graceful shutdown.
		/// </summary>
		public void Close()
		{
			if (this.frameSource.IsRunningTestPattern)
				StopTestPattern();
			if (this.frameSource.IsRunningVideo)
				this.frameSource.StopVideo();

			if (this.frameSource != null)
				this.frameSource.Close();

			if (this.videoServer != null)
				this.videoServer.Close();
		}
	
		/// <summary>
		/// Changes the pattern sent to the LED boards to the next canned pattern number.
		/// If it reaches the maximum number of patterns, it wraps back around to 0.
		/// </summary>
		public void NextPattern()
		{
			lock (faceTable)
			{
				// If there are no faces, nothing happens. Each face advances its own pattern
				// sequence.
				if (faceTable != null && faceTable.Faces.Count > 0)
				{
					foreach (FaceTable.FaceTableRecord face in faceTable.Faces)
					{
						face.Patterns.GetNextPattern();
					}
				}
			}
		}

		/// <summary>
		/// Returns to the last pattern.  This function is intended for the
		/// test system only.
		/// </summary>
		public void PreviousPattern()
		{
			lock (faceTable)
			{
				if (faceTable != null && faceTable.Faces.Count > 0)
				{
					foreach (FaceTable.FaceTableRecord face in faceTable.Faces)
					{
						face.Patterns.GetPreviousPattern();
					}
				}
			}
		}

		/// <summary>
		/// Called by the DeviceList.ListChanged event generator.
		/// This method moves new device information generated by
		/// the Control class to the VideoServerManager class.
		/// Any device receiving this information will be expecting to receive
		/// video data.
		/// </summary>
		/// <param name="sender">Reference to the device list that changed.</param>
		/// <param name="e">Holds the information about the ItemAdded operation.</param>
		public void OnDeviceListChanged(object sender, ListChangedEventArgs e)
		{
			//If the device list count is not the same size as the new index,
			//we have missed information. A reset names no device (NewIndex -1).
			if(e.NewIndex >= 0 && ((BindingList<Device>)sender).Count > e.NewIndex)
			{
				// The device is read by NewIndex. The checks above keep that index inside the
				// list.
				Device device = ((BindingList<Device>)sender)[e.NewIndex];
				int faceID = 0;

				switch (e.ListChangedType)
				{
					case ListChangedType.ItemAdded:
					{
						//Add device to video device list
						if (device.LedBoard != null)
						{
							// Only the face table update is done under this lock. AddVideoDevice
							// takes the device list lock separately, so the two locks are never
							// held at the same time here.
							lock (faceTable)
							{
								//Configure face data and get face ID for later reference
								faceID = faceTable.AddFace
									(device.LedBoard.BoardDimensions.Width, 
									device.LedBoard.BoardDimensions.Height, 
									0, 
									0, 
									device.VideoFormat.SizeX, 
									device.VideoFormat.SizeY, 
									device.VideoFormat.SizeX + device.VideoFormat.OverlapX, 
									device.VideoFormat.SizeY + device.VideoFormat.OverlapY, 
									this.dataMode, 
									device.LedBoard.LedPositionQueue.ToArray(),
									device.MAC);
							}
		
							//Add Video Device references to the group of devices we care about
							//for this test.
							this.AddVideoDevice(device.MAC, faceID, 0, 0, device.LedBoard.BoardDimensions.Width, device.LedBoard.BoardDimensions.Height);

							device.PowerOn = powerOn;
							device.SignEnabled = signEnabled;
						}
					} break;

					case ListChangedType.ItemChanged:
					{
						// The frame source's topology is replaced only when the changed property
						// is SpanningTreeTopology. Other property changes are ignored.
						if (e.PropertyDescriptor.DisplayName == "SpanningTreeTopology")
							this.frameSource.SpanningTreeTopology = device.SpanningTreeTopology;
					} break;

					case ListChangedType.ItemDeleted:
					{
						//Handled by Refresh_Click, so no need to implement here.
					} break;
				}
			}
		}

		/// <summary>
		/// Called by the Control module to remove device data when a device
		/// is removed from the device list.
		/// </summary>
		/// <param name="macAddress">The MAC address of the device to remove.</param>
		public void RemoveVideoDevice(MAC macAddress)
		{
			lock (videoDeviceList)
			{
				// Both the video record and the face are removed under the device list lock. The
				// face table lock is not taken here.
				this.videoDeviceList.Remove(macAddress.Value);
				this.faceTable.RemoveVideoDevice(macAddress);
			}
		}

		/// <summary>
		/// Resets the statistics within the video server.
		/// </summary>
		public void ResetStatistics()
		{
			videoServer.ResetStatistics();
		}

		/// <summary>
		/// Specifies which LED to light up all other LEDs are set to zero for the given face.
		/// </summary>
		/// <param name="device">Specifies the device to use.</param>
		/// <param name="circuitNumber">Specifies the circuit number (i.e. the LCT chip number) of the LED.</param>
		/// <param name="positionX">Specifies the x position of the LED on the board.</param>
		/// <param name="positionY">Specifies the y position of the LED on the board.</param>
		/// <param name="maintainFrameState">Indicates whether or not to maintain the frame state.  
		/// If this option is selected then all LED positions are loaded with the current values that they contain,
		/// otherwise all LEDs, other than the selected LED, are set to off when it is selected.</param>
		public void SelectSingleLED(MAC device, int circuitNumber, int positionX, int positionY, bool maintainFrameState)
		{
			frameSource.SelectSingleLED(device, circuitNumber, positionX, positionY, maintainFrameState);
		}
		
		/// <summary>
		/// Used to indicate the currect display mode and how to interpret the incoming frame
		/// data.
		/// </summary>
		/// <param name="displayMode">3-bit representation of the display type.  This value
		/// is stored in D[7:5] so the SetDataMode function will shift it over.</param>
		/// <param name="pixelMode">Indicates the ordering of pixels in the frame data.  Unless
		/// specified by the LED board interface, pixels are interpreted in order of multiple module
		/// index values, circuits, LED position.</param>
		/// <param name="bitsPerColor">Indicates the number of bits per color to interpret
		/// on the incoming data.</param>
		public void SetDataMode(uint displayMode, MTDefines.PIXEL_MODE pixelMode, MTDefines.BITS_PER_COLOR bitsPerColor)
		{
			// The running state is captured before stopping, so that only a test pattern that was
			// running before the change is restarted afterwards.
			bool isTestPatternRunning = this.frameSource.IsRunningTestPattern;
			// The test pattern is stopped while the face table's data mode changes, so no frame is
			// produced with a data mode different from the one the faces expect.
			this.frameSource.StopTestPattern();
			
			uint dataMode = displayMode;
			// The display mode occupies bits 7..5 of the data mode byte, so a displayMode of 1
			// becomes 1 << 5 = 32 before the pixel mode and bits-per-colour flags are ORed into
			// the low bits. Only the low 8 bits survive the cast to byte below, so displayMode
			// values above 7 lose their high bits.
			dataMode = dataMode << 5;
			dataMode |= (uint)pixelMode;
			dataMode |= (uint)bitsPerColor;
			this.dataMode = (byte) dataMode;
			
			lock (faceTable)
			{
				// Faces added later pick up this.dataMode through AddFace. This call updates the
				// faces that already exist.
				faceTable.UpdateDataMode(this.dataMode);
			}
			
			if (isTestPatternRunning)
			{
				// This pause separates stopping the test pattern from starting it again after the
				// data mode change.
				Thread.Sleep(200);
				this.frameSource.StartTestPattern();
			}
		}
		
		/// <summary>
		/// Assigns frame data to a specific device.  Frame data is then used instead of the manual pattern
		/// for that device only.
		/// </summary>
		/// <param name="device">
		/// The MAC address of the device for which to modify the frame data.
		/// </param>
		/// <param name="frameData">
		/// The frame data to place on the device.
		/// </param>
		public void SetSingleModulePattern(MAC device, byte[] frameData)
		{
			frameSource.SetSingleModulePattern(device, frameData);
		}
		
		/// <summary>
		/// Specifies where to sample the target for video display.
		/// </summary>
		/// <param name="startX">Left-most x-coordinate of the video sample area.</param>
		/// <param name="startY">Left-most y-coordinate of the video sample area.</param>
		/// <param name="height">Height of the video sample area.</param>
		/// <param name="width">Width of the video sample area.</param>
		public void SetVideoRegion(int startX, int startY, int height, int width)
		{
			// When in Video mode, the video is stopped while the region changes and restarted
			// afterwards, so no frame mixes the old and new region values.
			if (videoMode == VIDEO_MODE.Video)
				frameSource.StopVideo();

			this.frameSource.VideoStartX = startX;
			this.frameSource.VideoStartY = startY;
			this.frameSource.FrameHeight = height;
			this.frameSource.FrameWidth = width;

			if (videoMode == VIDEO_MODE.Video)
				frameSource.StartVideo();

		}
		
		/// <summary>
		/// Initiates the transmission of the test pattern.
		/// </summary>
		public void StartTestPattern()
		{
			this.frameSource.StartTestPattern();
		}

		/// <summary>
		/// Stops the transmission VSYNC.
		/// </summary>
		public void StopTestPattern()
		{
			this.frameSource.StopTestPattern();
		}
	}
}
