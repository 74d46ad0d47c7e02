/*
 * Integration tests drive Control and Device over a Linux veth pair against a ModuleStandIn
 * process that answers as two modules on the far end. ModulesFixture creates the pair with the ip
 * tool, builds a Control on the host end, and starts the process. It collects the process's stdout
 * lines in a queue and blocks until discovery has found both modules. DeviceTests shares one
 * fixture: some tests act on the discovered modules and check events, properties or the process's
 * log lines, while others feed hand-built packets to a lone Device through ParsePacket.
 * DeviceGridTests builds its own fixture on a second pair and drives the device grid by
 * reflection, and every wait goes through WaitFor polling.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Synevel;
using Xunit;
using Control = Synevel.Control;

// The collections run one after another: each capture holds a thread-pool thread, and on two
// cores side-by-side collections starve the stand-ins' output and each other's waits.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A veth pair with a Control on one end and the LED module stand-in (two modules) on the other.
    /// </summary>
    public class ModulesFixture : IDisposable
    {
        /// <summary>
        /// Host-side interface name; Dispose deletes the link by this name, which also removes its
        /// veth peer.
        /// </summary>
        public readonly string Host;
        /// <summary>
        /// Not readonly because the grid test closes the first Control and puts a fresh one on the
        /// same interface.
        /// </summary>
        public Control Control;
        /// <summary>
        /// Every non-null stdout line of the module process, enqueued from the output reader; tests
        /// match whole lines with Contains.
        /// </summary>
        public readonly ConcurrentQueue<string> StandInLines = new ConcurrentQueue<string>();
        /// <summary>
        /// Counts SpanningTreeUpdate raises; the discovery test requires at least two.
        /// </summary>
        public int SpanningTreeUpdates;
        private readonly Process standIn;

        /// <summary>
        /// The grid test uses synt2/synt3 instead, so its pair never clashes with this default one.
        /// </summary>
        public ModulesFixture() : this("synt0", "synt1") { }

        internal ModulesFixture(string host, string modules)
        {
            Host = host;
            // Deleting first clears a pair left from an earlier run so the add below does not hit
            // an existing name; ip's exit code is never read, so deleting a missing link passes
            // silently.
            Ip("link del " + host);
            Ip("link add " + host + " type veth peer name " + modules);
            Ip("link set " + host + " up");
            Ip("link set " + modules + " up");
            Control = new Control(Utils.GetMACAddressFromID(host));
            // Subscribed before the process starts, so updates raised during discovery are
            // counted.
            Control.SpanningTreeUpdate += t => Interlocked.Increment(ref SpanningTreeUpdates);
            // The only argument is the far interface name; stdout is redirected so its log lines
            // reach StandInLines.
            standIn = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ModuleStandIn.exe") + " " + modules)
            { UseShellExecute = false, RedirectStandardOutput = true });
            // A null Data marks the end of the stream and is not queued.
            standIn.OutputDataReceived += (s, e) => { if (e.Data != null) StandInLines.Enqueue(e.Data); };
            standIn.BeginOutputReadLine();
            // The fixture fails unless within 5 s both modules are listed and each has a nonzero
            // Version, so tests start only after status has been parsed for both.
            Assert.True(WaitFor(() => Control.DeviceList.Count == 2 && Control.DeviceList.All(d => d.Version != 0)));
        }

        public Device Module(int number)
        {
            // Matches on the last MAC digit, so number must be a single digit; First throws when
            // no module has that address.
            return Control.DeviceList.First(d => d.MAC.String == "00:18:B7:00:00:0" + number);
        }

        /// <summary>
        /// Polls every 20 ms until the condition holds or the time is spent, then evaluates it once
        /// more and returns that, so a condition that turns true at the deadline still passes. The
        /// condition runs on every poll, which Columns relies on to pump WinForms messages.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < milliseconds)
                Thread.Sleep(20);
            return condition();
        }

        public static void Ip(string arguments)
        {
            // Runs synchronously, so each link change is done before the next command.
            Process.Start(new ProcessStartInfo("ip", arguments) { UseShellExecute = false }).WaitForExit();
        }

        public void Dispose()
        {
            // The process is killed before its interface is deleted.
            standIn.Kill();
            Ip("link del " + Host);
        }
    }

    /// <summary>
    /// The Synevel device jobs, through Control and Device against the module stand-in. Mono's
    /// WinForms does not build forms on two threads at once, so the grid tests wait their turn.
    /// </summary>
    [Collection("Synevel devices")]
    public class DeviceTests : IClassFixture<ModulesFixture>
    {
        private readonly ModulesFixture modules;

        public DeviceTests(ModulesFixture modules)
        {
            this.modules = modules;
        }

        /// <summary>
        /// Builds a D3 file: an 8-byte header, a DEVICE_CLASS tag of length 8 (the class byte plus
        /// the seven ASCII bytes), END_TAG, then the body. Byte 1 is the header length, bytes 4–5
        /// the total length big-endian, bytes 6–7 the checksum taken while they are still zero.
        /// With a 2500-byte body: header 8 + 2 + 8 + 1 = 19, so file[1] = 19; total 2519 gives
        /// file[4] = 0x09 and file[5] = 0xD7.
        /// </summary>
        private static byte[] D3File(byte version, MTDefines.DEVICE_CLASS deviceClass, byte[] body)
        {
            List<byte> file = new List<byte> { version, 0, 0, 0, 0, 0, 0, 0, (byte)MTDefines.TAGS.DEVICE_CLASS, 8, (byte)deviceClass };
            file.AddRange(System.Text.Encoding.ASCII.GetBytes("RS10PAC"));
            file.Add((byte)MTDefines.TAGS.END_TAG);
            file[1] = (byte)file.Count;
            file.AddRange(body);
            file[4] = (byte)(file.Count >> 8);
            file[5] = (byte)file.Count;
            ushort checksum = Utils.CalculateChecksum(file.ToArray(), file.Count);
            file[6] = (byte)(checksum >> 8);
            file[7] = (byte)checksum;
            return file.ToArray();
        }

        private static byte[] Status(params byte[] tags)
        {
            // With no tags this is a bare status, which the state-machine tests feed to let the
            // device take its next step.
            return new byte[] { (byte)MTDefines.OPCODE.ID_STATUS }.Concat(tags).ToArray();
        }

        [Fact]
        public void Discovery_puts_both_modules_in_the_device_list_and_the_topology()
        {
            // Sorted because the device list has no fixed order.
            Assert.Equal(new[] { "00:18:B7:00:00:01", "00:18:B7:00:00:02" }, modules.Control.DeviceList.Select(d => d.MAC.String).OrderBy(m => m));
            Assert.True(modules.SpanningTreeUpdates >= 2);
            Dictionary<string, Control.SpanningTreeInfo> topology = modules.Control.SpanningTreeTopology;
            // Module 1's right neighbour is module 2, and module 2 sees module 1 as its left
            // neighbour and child; the root must agree with the status field "Root MAC".
            Assert.Equal("00:18:B7:00:00:02", topology["00:18:B7:00:00:01"].Right);
            Assert.Equal("00:18:B7:00:00:01", topology["00:18:B7:00:00:02"].Left);
            Assert.Equal("00:18:B7:00:00:01", topology["00:18:B7:00:00:02"].Child);
            Assert.Equal(topology["00:18:B7:00:00:01"].Root, modules.Module(1).GetIDAndStatusInfo()["Root MAC"]);
        }

        [Fact]
        public void Status_strings_match_what_the_modules_sent()
        {
            Device first = modules.Module(1);
            Dictionary<string, string> info = first.GetIDAndStatusInfo();
            Assert.Equal("RS10PAC", info["Device Class Descriptor"]);
            // The leading spaces and the trailing spaces of GammaString are part of the formatted
            // strings as produced.
            Assert.Equal(" Ambient= 0 - 30C, Controller= 0 - 45C", info["Temperature"]);
            Assert.Equal(" Input= 24.0V VRED= 4.5V", info["Voltage"]);
            Assert.Equal("2.3", info["Firmware Version"]);
            Assert.Equal(" Right= 00:18:B7:00:00:02", info["Detected MAC"]);
            Assert.Equal("[Shared Gamma: 0xBEEF]  ", first.GammaString);
            Assert.Equal("RGB", first.VideoFormat.PixelModeString);
            Assert.Equal("Raw", modules.Module(2).VideoFormat.PixelModeString);
            Assert.Equal("16 Bit", first.VideoFormat.BitsPerColorString);
            Assert.Equal(20, first.LedBoard.BoardDimensions.Width);
        }

        [Fact]
        public void Control_commands_reach_the_module()
        {
            Device second = modules.Module(2);
            second.FindMeFront(true);
            second.Reboot();
            // The reboot has no visible state, so it is confirmed only by the process's log line.
            Assert.True(ModulesFixture.WaitFor(() => modules.StandInLines.Contains("00:18:B7:00:00:02 reboot")));
            Assert.True(ModulesFixture.WaitFor(() => second.FindMeFrontEnabled));
            second.PowerOn = true;
            second.SignEnabled = true;
            second.Brightness = 50;
            // Power, sign enable and brightness come back through the module's next status;
            // brightness is checked by the log line the process writes for the control packet.
            Assert.True(ModulesFixture.WaitFor(() => second.DeviceIDAndStatus.SignEnabled == 0xC0));
            Assert.Contains("00:18:B7:00:00:02 control BRIGHTNESS = 0x40", modules.StandInLines);
        }

        [Fact]
        public void Correction_enable_is_sent_after_the_next_status()
        {
            Device first = modules.Module(1);
            first.CorrectionEnabled = true;
            // The enable bit shows only in a later status, so the test polls for it instead of
            // checking at once.
            Assert.True(ModulesFixture.WaitFor(() => (first.DeviceIDAndStatus.SignEnabled & 0x20) != 0));
        }

        [Fact]
        public void Programming_a_D3_file_and_the_builders_end_in_FileWriteDone()
        {
            Device first = modules.Module(1);
            List<string> done = new List<string>();
            first.FileWriteDone += (mac, success, message) => done.Add(success + " " + message);
            Device.FILE_VERIFICATION_RESULT verified = Device.FILE_VERIFICATION_RESULT.NotRun;
            first.FileReadDone += (mac, success, result, bytes, message) => verified = result;

            // With verify on, the write is read back, so success shows as FileReadDone reporting
            // Passed.
            first.ProgramD3File(D3File(0x10, MTDefines.DEVICE_CLASS.MODULE_BOOT_MODE, new byte[2500]), true);
            Assert.True(ModulesFixture.WaitFor(() => verified == Device.FILE_VERIFICATION_RESULT.Passed));
            first.ProgramGarfieldIDFile(new MAC("00:18:B7:AA:BB:CC"));
            // done reaches 2 only if both the D3 write and the Garfield ID write raised
            // FileWriteDone with the success message.
            Assert.True(ModulesFixture.WaitFor(() => done.Count == 2));
            first.ProgramPACIDFile("WS10PAC", new MAC("00:18:B7:AA:BB:CD"), false);
            Assert.True(ModulesFixture.WaitFor(() => done.Count == 3));
            Assert.All(done, d => Assert.Equal("True File Written Successfully.", d));
            // The PAC ID file goes out as a single MODULE_ID write at address 0 of 31 bytes.
            Assert.Contains("00:18:B7:00:00:01 write MODULE_ID at 0, 31 bytes", modules.StandInLines);
        }

        [Fact]
        public void Reading_a_file_returns_the_bytes_written_with_and_without_verify()
        {
            Device second = modules.Module(2);
            bool written = false;
            byte[] read = null;
            Device.FILE_VERIFICATION_RESULT result = Device.FILE_VERIFICATION_RESULT.Failed;
            second.FileWriteDone += (mac, success, message) => written = success;
            second.FileReadDone += (mac, success, verify, bytes, message) => { result = verify; read = bytes; };
            second.ProgramSecondaryIDFile("WS10PAC", new MAC("00:18:B7:01:02:03"));
            Assert.True(ModulesFixture.WaitFor(() => written));
            // FileBytes keeps the bytes just programmed, which both reads below must return
            // unchanged.
            byte[] file = second.D3FileUpdateControl.FileBytes;

            second.ReadD3File(MTDefines.FILE.MODULE_ID2, 0, false);
            Assert.True(ModulesFixture.WaitFor(() => read != null));
            Assert.Equal(file, read);
            // Without verify, the result stays NotRun; with verify it must be Passed.
            Assert.Equal(Device.FILE_VERIFICATION_RESULT.NotRun, result);
            read = null;
            second.ReadD3File(MTDefines.FILE.MODULE_ID2, 0, true);
            Assert.True(ModulesFixture.WaitFor(() => read != null));
            Assert.Equal(file, read);
            Assert.Equal(Device.FILE_VERIFICATION_RESULT.Passed, result);
        }

        [Fact]
        public void An_SPI_transfer_runs_over_more_than_one_packet()
        {
            Device second = modules.Module(2);
            // 20000 bits is exactly the 2500 bytes given; the process logs it as two packets of
            // 8032 and 11968 bits, which sum to 20000.
            second.SPITransfer(0x05, 20000, new byte[2500]);
            Assert.True(ModulesFixture.WaitFor(() => modules.StandInLines.Contains("00:18:B7:00:00:02 SPI control 0x05, 8032 bits")));
            Assert.Contains("00:18:B7:00:00:02 SPI control 0x05, 11968 bits", modules.StandInLines);
            Assert.True(ModulesFixture.WaitFor(() => second.FileUpdateStatus == "Programming Complete."));
        }

        [Theory]
        [InlineData(0x00, "RGB")]
        [InlineData(0x04, "Monochrome")]
        [InlineData(0x08, "RG")]
        [InlineData(0x0C, "BGR")]
        [InlineData(0x18, "Raw Bypass")]
        [InlineData(0x1C, "Raw")]
        public void Status_tags_are_parsed_past_pads_and_stop_at_the_end_tag(byte pixelMode, string expected)
        {
            // Built directly, not discovered, so only ParsePacket feeds it and nothing on the wire
            // answers this MAC.
            Device device = new Device(modules.Control, new MAC("00:18:B7:00:00:99"));
            // Two zero pads come first and must be skipped; CKT_PROC_DESC carries index 2 and
            // three bytes that must unpack to the four values below; VERSION after END_TAG must be
            // ignored, which is why the version stays "0.0".
            device.ParsePacket(Status(0, 0, (byte)MTDefines.TAGS.VIDEO_FMT, 8, 0, 16, 0, 8, 0, 0, pixelMode, 2,
                (byte)MTDefines.TAGS.CKT_PROC_DESC, 4, 2, 1, 0x12, 0x35,
                (byte)MTDefines.TAGS.END_TAG, (byte)MTDefines.TAGS.VERSION, 1, 0x45));
            Assert.Equal(expected, device.VideoFormat.PixelModeString);
            Device.CircuitProcessingInfo circuit = device.DeviceIDAndStatus.CircuiteProcessingInfo[2];
            Assert.Equal(new[] { 1, 2, 3, 0x15 }, new[] { circuit.XOffset, circuit.YOffset, circuit.MWeight, circuit.NWeight }.Select(b => (int)b));
            Assert.Equal("12 Bit", device.VideoFormat.BitsPerColorString);
            Assert.Equal(16, device.VideoFormat.SizeX);
            Assert.Equal("0.0", device.VersionString);
        }

        [Fact]
        public void A_modules_Ethernet_status_before_its_topology_entry_does_not_stop_the_status()
        {
            // A device with no topology entry; the 25-byte ETHER_STAT must be consumed so the
            // VERSION tag after it is still read, and 0x45 reads back as "4.5".
            Device device = new Device(modules.Control, new MAC("00:18:B7:00:00:95"));
            // Port 0, forwarding (4), not the root.
            byte[] ether = new byte[25];
            ether[2] = 0x04;
            device.ParsePacket(Status(new byte[] { (byte)MTDefines.TAGS.ETHER_STAT, 25 }.Concat(ether).Concat(new byte[] { (byte)MTDefines.TAGS.VERSION, 1, 0x45 }).ToArray()));
            Assert.Equal("4.5", device.VersionString);
        }

        [Fact]
        public void An_FPGA_bitstream_header_is_found_at_the_first_byte_or_further_in()
        {
            byte[] header = { 0xff, 0xff, 0xff, 0xff, 0xaa, 0x99, 0x55, 0x66, 0x30 };
            // Passed by ref so the validator can swap the array; for the header found two bytes
            // in, the array must come back as the header alone.
            byte[] first = (byte[])header.Clone(), later = new byte[] { 0x00, 0x09 }.Concat(header).ToArray();
            Assert.True(Utils.ValidateFPGABitstreamHeader(ref first));
            Assert.True(Utils.ValidateFPGABitstreamHeader(ref later));
            Assert.Equal(header, later);
        }

        [Fact]
        public void D3_files_carry_their_length_and_a_checksum_and_a_wrong_header_is_refused()
        {
            Device device = new Device(modules.Control, new MAC("00:18:B7:00:00:98"));
            // A PAC ID file is header only, so byte 1 and the length in bytes 4–5 both equal the
            // whole length, and the checksum over the full file comes out 0.
            byte[] file = device.CreatePACID("WS10PAC", new MAC("00:18:B7:01:02:03"));
            Assert.Equal(0x10, file[0]);
            Assert.Equal(file.Length, file[1]);
            Assert.Equal(file.Length, (file[4] << 8) | file[5]);
            Assert.Equal(0, Utils.CalculateChecksum(file, file.Length));

            bool ended = false;
            device.FileWriteDone += (mac, success, message) => ended = true;
            // Version 0x11 puts the state to ERROR, and a MODULE_BOOT_MODE file sent without
            // verify gives "Invalid file type."; neither attempt may raise FileWriteDone.
            device.ProgramD3File(D3File(0x11, MTDefines.DEVICE_CLASS.UNDEFINED, new byte[10]), false);
            Assert.Equal(Device.D3_PROGRAM_STATE.ERROR, device.D3FileUpdateControl.CurrentState);
            device.ProgramD3File(D3File(0x10, MTDefines.DEVICE_CLASS.MODULE_BOOT_MODE, new byte[10]), false);
            Assert.Equal("Invalid file type.", device.D3FileUpdateControl.ErrorMessage);
            Assert.False(ended);
        }

        [Fact]
        public void A_failed_write_is_retried_from_its_start_address_and_then_given_up()
        {
            Device device = new Device(modules.Control, new MAC("00:18:B7:00:00:97"));
            string ended = null;
            device.FileWriteDone += (mac, success, message) => ended = success + " " + message;
            device.ProgramLEDMap(System.Text.Encoding.ASCII.GetBytes("Bootloader").Concat(new byte[] { 0, 0, 0, 2, 0, 0, 0, 4, 1, 2, 3, 4, 5, 6 }).ToArray());
            byte[] deviceError = { (byte)MTDefines.OPCODE.FILE_WRITE_RESPONSE, 0, 0x02, 0xA8, 0x00, 0, 4, 0x20 };
            // Each pass lets the device send its write on a bare status and then answers with a
            // device error; up to 12 passes let the retry limit run out, and the loop stops early
            // once FileWriteDone fires.
            for (int retry = 0; retry <= 11 && ended == null; retry++)
            {
                device.ParsePacket(Status());
                // 170 × 1024 = 174080; each retry must start from this address again, not from
                // where the failed write left off.
                Assert.Equal(170u * 1024, device.D3FileUpdateControl.AddressCounter);
                device.ParsePacket(deviceError);
            }
            device.ParsePacket(Status());
            Assert.Equal("False File Write Response:  Device Error.", ended);

            device.ProgramGarfieldIDFile(new MAC("00:18:B7:01:02:03"));
            // A write response whose file index differs from the one requested must end the write
            // with the index mismatch message.
            device.ParsePacket(new byte[] { (byte)MTDefines.OPCODE.FILE_WRITE_RESPONSE, 0, 0, 0, 8, 0, 8, 0 });
            device.ParsePacket(Status());
            Assert.Equal("False File Write Response:  FILE_SEL index did not match.", ended);
        }

        [Fact]
        public void A_lost_read_is_asked_again_for_the_same_bytes()
        {
            List<byte[]> requests = new List<byte[]>();
            SharpPcap.PcapDevice wire = SharpPcap.Pcap.GetAllDevices().First(d => d.Name == "synt1");
            // Bytes 0–5 of an Ethernet frame are the destination MAC, so byte 5 equal to 0x96
            // keeps only frames sent to this device; the list is locked because the capture
            // callback adds from its own thread.
            wire.OnPacketArrival += (sender, packet) => { if (packet.Bytes[5] == 0x96) lock (requests) requests.Add(packet.Data); };
            wire.OpenStandard(true, 10);
            wire.StartCapture();
            try
            {
                Device device = new Device(modules.Control, new MAC("00:18:B7:00:00:96"));
                device.ReadD3File(MTDefines.FILE.MODULE_ID, 0, false);
                // No module answers this MAC, so the first request goes unanswered; the two
                // statuses after the pause are what let the device ask again.
                Thread.Sleep(600);
                device.ParsePacket(Status());
                device.ParsePacket(Status());
                Assert.True(ModulesFixture.WaitFor(() => requests.Count == 2));
            }
            finally
            {
                wire.StopCapture();
                wire.Close();
            }
            // The resent request must begin with the same bytes as the first, i.e. ask for the
            // same part of the file.
            Assert.Equal(requests[0].Take(7), requests[1].Take(7));
        }

        [Fact]
        public void Reading_a_blank_file_ends_in_a_header_error()
        {
            Device first = modules.Module(1);
            string ended = null;
            first.FileReadDone += (mac, success, verify, bytes, message) => ended = success + " " + message;
            // No test here writes CALIBRATION_DATA, so the read fails the header check on the file
            // version.
            first.ReadD3File(MTDefines.FILE.CALIBRATION_DATA, 0, false);
            Assert.True(ModulesFixture.WaitFor(() => ended != null));
            Assert.Equal("False File Header Invalid:  File Version Invalid.", ended);
        }
    }

    /// <summary>
    /// The device grid on the Control form, on its own veth pair.
    /// </summary>
    [Collection("Synevel devices")]
    public class DeviceGridTests
    {
        private static T Field<T>(object owner, string name)
        {
            // Reads a private instance field by name; GetField returns null for an unknown name,
            // and the GetValue call then throws.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        private static List<string> Columns(Control control)
        {
            // The grid is the private dgvInfo inside the form's first DeviceGridView.
            DataGridView grid = Field<DataGridView>(control.Controls.OfType<DeviceGridView>().First(), "dgvInfo");
            // Messages are pumped while waiting so the grid can fill; the result of WaitFor is
            // ignored, so the headers are returned even if two rows never appear.
            ModulesFixture.WaitFor(() =>
            {
                Application.DoEvents();
                return grid.Rows.Count == 2;
            });
            return grid.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText).ToList();
        }

        [Fact]
        public void The_grid_shows_the_modules_and_keeps_the_chosen_columns_across_a_restart()
        {
            // The saved column choice is cleared so the grid starts with its default columns, and
            // restored in finally, as empty when nothing was saved.
            string saved = Utils.RegistryGetValue(Registry.LocalMachine, "D3", "Synevel", "SelectedColumns");
            Utils.RegistrySetValue(Registry.LocalMachine, "D3", "Synevel", "SelectedColumns", "");
            using (ModulesFixture modules = new ModulesFixture("synt2", "synt3"))
            {
                try
                {
                    modules.Control.Show();
                    Assert.Contains("Temperature", Columns(modules.Control));

                    DeviceGridView view = modules.Control.Controls.OfType<DeviceGridView>().First();
                    // Calls the private header handler as a right click on column 2 of the header
                    // row (-1), which must open the column chooser.
                    typeof(DeviceGridView).GetMethod("OnHeaderClick", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(view, new object[] { null, new DataGridViewCellMouseEventArgs(2, -1, 5, 5, new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0)) });
                    ContextMenuStrip chooser = Field<ContextMenuStrip>(view, "headerMenuStrip");
                    Assert.True(chooser.Visible);
                    foreach (ToolStripMenuItem item in chooser.Items)
                        item.Checked = item.Text != "Temperature" && item.Text != "Close";
                    // Clicking the last item applies the choice, after which Temperature must be
                    // gone from the headers.
                    chooser.Items.Cast<ToolStripItem>().Last().PerformClick();
                    Assert.DoesNotContain("Temperature", Columns(modules.Control));
                    modules.Control.Close();

                    // A fresh Control on the same interface must read the stored choice, keeping
                    // MAC Address and leaving out Temperature; the fixture's Dispose still deletes
                    // the link.
                    modules.Control = new Control(Utils.GetMACAddressFromID("synt2"));
                    modules.Control.Show();
                    List<string> columns = Columns(modules.Control);
                    Assert.Contains("MAC Address", columns);
                    Assert.DoesNotContain("Temperature", columns);
                    modules.Control.Close();
                }
                finally
                {
                    Utils.RegistrySetValue(Registry.LocalMachine, "D3", "Synevel", "SelectedColumns", saved ?? "");
                }
            }
        }
    }
}
