/*
 * Tests DatabaseAccess from end to end: schema and raw SQL, table checksums, serial number
 * checkout, jobs, parameter sets, device types, firmware, lookup tables, test results and failed
 * connections. xUnit makes a new instance for each test, so the constructor gives every test an
 * empty database with all tables and Dispose deletes it, and no test sees another's rows. The
 * expected ids rest on each table numbering its rows from 1 in insertion order. AddComputer,
 * AddTileType and Firmware seed the rows that several tests build on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Synevel;
using Xunit;
using DA = Synevel.DatabaseAccess;

namespace Tests
{
    /// <summary>
    /// DatabaseAccess with DatabaseType.SqlCeServer, each test on its own database file in a
    /// temporary folder, with every table created through the Create*Table methods.
    /// </summary>
    public class DatabaseAccessTests : IDisposable
    {
        /// <summary>
        /// Must list every table that the constructor creates, because the schema test checks each
        /// name.
        /// </summary>
        private static readonly string[] Tables = { "Checksums", "CircuitHardwareDescriptions", "Computers", "D3LEDSN", "D3MAC", "D3RubySN",
            "D3SmartNodeSN", "D3TestFixtureSN", "DeviceClassDescriptors", "DeviceClassNumbers", "DeviceTypes", "Firmware", "FlashTypes",
            "FirmwareSeverityLevels", "FirmwareStatuses", "Jobs", "LedDriverMap", "LEDForwardVoltages", "Parameters", "ParameterSets",
            "TestErrors", "TestResults" };

        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each instance gets a folder of
        /// its own.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "DatabaseAccessTests" + Guid.NewGuid().ToString("N"));
        private readonly DA db;

        public DatabaseAccessTests()
        {
            Directory.CreateDirectory(folder);
            // The file must exist before DatabaseAccess opens it:
            // BadConnection_ShowsInCurrentStatusWithoutThrowing shows that a missing file leaves
            // the connection unopened.
            File.WriteAllBytes(Path.Combine(folder, "factory.sdf"), new byte[0]);
            db = new DA("Data Source=" + Path.Combine(folder, "factory.sdf"), DA.DatabaseType.SqlCeServer);
            db.CreateChecksumTable(); db.CreateCircuitHardwareDescriptionsTable(); db.CreateComputersTable(); db.CreateD3LEDSNTable();
            db.CreateD3MACTable(); db.CreateD3RubySNTable(); db.CreateD3SmartNodeSNTable(); db.CreateD3TestFixtureSNTable();
            db.CreateDeviceClassDescriptorsTable(); db.CreateDeviceClassNumbersTable(); db.CreateDeviceTypesTable(); db.CreateFirmwareTable();
            db.CreateFlashTypesTable(); db.CreateFirmwareSeverityLevelsTable(); db.CreateFirmwareStatusesTable(); db.CreateJobsTable();
            db.CreateLedDriverMapTable(); db.CreateLEDForwardVoltagesTable(); db.CreateParametersTable(); db.CreateParameterSetsTable();
            db.CreateTestErrorsTable(); db.CreateTestResultsTable();
        }

        public void Dispose()
        {
            // The connection is closed before the folder is deleted, since an open database file
            // can block Directory.Delete.
            db.Close();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Adds a Computers row for this machine and returns its id: 1 on an empty table, as
        /// Station_ComputerIsAddedAndFoundByName checks. ReadIDs later reports this row as
        /// Environment.MachineName.
        /// </summary>
        private int AddComputer()
        {
            db.AddComputerID();
            return db.ReadComputerID();
        }

        /// <summary>
        /// Seeds circuit description 7 with circuits 1 and 2, a one-entry Red driver map, and a 16
        /// by 8 device type that points at both. It returns the new device type id, which is 1 on
        /// an empty table.
        /// </summary>
        private int AddTileType()
        {
            db.ExecuteNonQuery("INSERT INTO CircuitHardwareDescriptions (DescriptionID,CircuitNumber,CircuitColor,XPosition,YPosition) VALUES (7,1,0,0,0),(7,2,1,1,0)");
            List<DA.LedDriverMapInfo> map = new List<DA.LedDriverMapInfo> { new DA.LedDriverMapInfo(0, 0, 0, 0, 1, "Red", "U1", "3", "R0") };
            int mapID = db.WriteLedDriverMap(map);
            DA.DeviceTypeInfo tile = new DA.DeviceTypeInfo(0, "D3-TILE");
            tile.DeviceName = "Tile";
            tile.CircuitHardwareDescriptionID = 7;
            tile.PhysicalPitch = 10;
            tile.PhysicalPixelsHorizontal = 16;
            tile.PhysicalPixelsVertical = 8;
            tile.LedDriverMapID = mapID;
            return db.WriteDeviceType(tile);
        }

        /// <summary>
        /// Every lookup reference points at id 1 with an empty name, because only the ids are
        /// written. Tests that read the joined names must first insert row 1 of each table.
        /// </summary>
        private static DA.FirmwareInfo Firmware(int id, String name, byte[] file)
        {
            DA.FirmwareInfo firmware = new DA.FirmwareInfo();
            firmware.FirmwareID = id;
            firmware.FirmwareReadableName = name;
            firmware.FileName = name + ".bin";
            firmware.FirmwareVersion = "1.0";
            firmware.FirmwareFile = file;
            firmware.ReleaseDate = new DateTime(2024, 3, 5, 14, 30, 0);
            firmware.DeviceClassNumber = new DA.DeviceClassNumberInfo(1, 0, String.Empty);
            firmware.DeviceClassDescriptor = new DA.DeviceClassDescriptorInfo(1, String.Empty);
            firmware.UsedOnDevice = new DA.DeviceTypeInfo(1, String.Empty);
            firmware.AttachedDevice = new DA.DeviceTypeInfo(1, String.Empty);
            firmware.SeverityLevel = new DA.SeverityLevelInfo(1, String.Empty);
            firmware.Status = new DA.FirmwareStatusInfo(1, String.Empty);
            firmware.Information = "notes";
            firmware.FlashFormatCode = 2;
            return firmware;
        }

        [Fact]
        public void Schema_TablesExistRawSqlRunsAndChecksumIsKept()
        {
            // Passing the table name as the message names the table that is missing when the check
            // fails.
            Assert.All(Tables, table => Assert.True(db.TableExists(table), table));
            Assert.False(db.TableExists("NoSuchTable"));

            db.ExecuteNonQuery("INSERT INTO FirmwareStatuses (StatusName) VALUES ('Released')");
            IDbCommand command = db.GetCommand("INSERT INTO FirmwareStatuses (StatusName) VALUES (@Name)");
            IDbDataParameter param = command.CreateParameter();
            param.ParameterName = "@Name";
            param.Value = "Beta";
            command.Parameters.Add(param);
            command.ExecuteNonQuery();
            using (IDataReader reader = db.GetDataReader("SELECT FirmwareStatusID, StatusName FROM FirmwareStatuses WHERE StatusName='Beta'"))
            {
                Assert.True(reader.Read());
                // The inline insert took id 1, so id 2 for 'Beta' shows that the parameter bound
                // by GetCommand's command was used in the second insert.
                Assert.Equal(2, reader.GetInt32(0));
            }

            int checksum = db.CalculateChecksum("FirmwareStatuses");
            db.AddTableChecksum("FirmwareStatuses", checksum);
            // A stored checksum reads back unchanged.
            Assert.Equal(checksum, db.ReadChecksum("FirmwareStatuses"));
        }

        [Fact]
        public void Checksum_FollowsContentAndIsKeptOncePerTable()
        {
            // CHECKSUM_AGG is NULL for an empty table, which gives checksum 0.
            Assert.Equal(0, db.CalculateChecksum("FirmwareStatuses"));
            db.ExecuteNonQuery("INSERT INTO FirmwareStatuses (StatusName) VALUES ('Released'),('Beta')");
            int first = db.CalculateChecksum("FirmwareStatuses");
            // The same content gives the same value twice, and changing one row changes it.
            Assert.Equal(first, db.CalculateChecksum("FirmwareStatuses"));
            db.ExecuteNonQuery("UPDATE FirmwareStatuses SET StatusName='Retired' WHERE StatusName='Beta'");
            int second = db.CalculateChecksum("FirmwareStatuses");
            Assert.NotEqual(first, second);

            db.AddTableChecksum("FirmwareStatuses", first);
            db.AddTableChecksum("FirmwareStatuses", second);
            // A second AddTableChecksum for the same table replaces the first: the newer value is
            // read, and Checksums keeps one row.
            Assert.Equal(second, db.ReadChecksum("FirmwareStatuses"));
            // A table with no stored checksum reads 0.
            Assert.Equal(0, db.ReadChecksum("Jobs"));
            using (IDataReader reader = db.GetDataReader("SELECT COUNT(*) FROM Checksums"))
            {
                reader.Read();
                Assert.Equal(1, reader.GetInt32(0));
            }
        }

        [Fact]
        public void GetSchema_ReadsPositionTypeLengthAndNullability()
        {
            // The schema is keyed by column name, and Position gives the table order. The key
            // column D3LEDSN and CheckOutTime are not nullable, a datetime column has length 0,
            // nvarchar(255) gives 255, and an unknown table gives an empty dictionary rather than
            // an exception.
            Dictionary<String, DA.SchemaInfo> schema = db.GetSchema("D3LEDSN");

            Assert.Equal(new[] { "D3LEDSN", "CheckOutTime", "CheckOutByComputerID", "JobID", "AssignedTime", "AssignedByComputerID", "AssignedNotes" },
                schema.Values.OrderBy(c => c.Position).Select(c => c.ColumnName));
            Assert.False(schema["D3LEDSN"].IsNullable);
            Assert.False(schema["CheckOutTime"].IsNullable);
            Assert.True(schema["JobID"].IsNullable);
            Assert.Equal("datetime", schema["AssignedTime"].DataType);
            Assert.Equal(0, schema["AssignedTime"].MaxCharacterLength);
            Assert.Equal("nvarchar", schema["AssignedNotes"].DataType);
            Assert.Equal(255, schema["AssignedNotes"].MaxCharacterLength);
            Assert.Empty(db.GetSchema("NoSuchTable"));
        }

        [Fact]
        public void Station_ComputerIsAddedAndFoundByName()
        {
            // With no row for this machine the id reads 0.
            Assert.Equal(0, db.ReadComputerID());
            Assert.Equal(1, AddComputer());
        }

        [Fact]
        public void SerialsAndMacs_AreCheckedOutAssignedAndReadBack()
        {
            int computer = AddComputer();
            db.WriteJob(new DA.JobInfo(0, "JOB", 1, true, 5));

            // Each CheckOut returns how many numbers this computer now holds unassigned, and
            // ReadNext hands the lowest of them to the named job.
            Assert.Equal(2, db.CheckOutLEDSNs(2, computer));
            Assert.Equal(1, db.CheckOutD3MACs(1, computer));
            Assert.Equal(1, db.CheckOutSmartNodeSNs(1, computer));
            Assert.Equal(1L, db.ReadNextLEDSN("JOB", computer));
            Assert.Equal(1L, db.ReadNextD3MAC("JOB", computer));
            Assert.Equal(1L, db.ReadNextSmartNodeSN("JOB", computer));

            // D3MAC 1 is already taken, so the two manual numbers continue at 2 and 3.
            List<long> ids = db.ManualCheckOut(DA.D3Tables.D3MAC, 2, computer, "lot 7", 1, DateTime.UtcNow, 0);
            Assert.Equal(new long[] { 2, 3 }, ids);
            // The notes filter "lot" matches the notes "lot 7", so it matches part of the text.
            List<DA.IdInfo> read = db.ReadIDs(DA.D3Tables.D3MAC, 1, "lot");
            Assert.Equal(ids, read.Select(i => i.ID));
            Assert.All(read, i => Assert.Equal("lot 7", i.AssignedNotes));
            Assert.All(read, i => Assert.Equal(Environment.MachineName, i.AssignedByComputer));
            // A table with no rows starts at 1, even with 4 as the last argument.
            Assert.Equal(new long[] { 1 }, db.ManualCheckOut(DA.D3Tables.D3TestFixtureSN, 1, computer, "fixture", 1, DateTime.UtcNow, 4));
        }

        [Fact]
        public void CheckOut_CountsThisComputersUnassignedNumbersOnly()
        {
            int computer = AddComputer();
            db.WriteJob(new DA.JobInfo(0, "JOB", 1, true, 5));

            Assert.Equal(3, db.CheckOutLEDSNs(3, computer));
            // Enough are available, so none are added and the available count comes back.
            Assert.Equal(3, db.CheckOutLEDSNs(1, computer));
            // The other computer's three numbers are not counted, so one new number, 4, is checked
            // out for it.
            Assert.Equal(1, db.CheckOutLEDSNs(1, computer + 1));
            Assert.Equal(1L, db.ReadNextLEDSN("JOB", computer));
            // After 1 goes to the job, 2 and 3 remain for this computer; a count of 0 adds none
            // and reports those two.
            Assert.Equal(2, db.CheckOutLEDSNs(0, computer));

            Assert.Equal(0L, db.ReadNextSmartNodeSN("JOB", computer));
            Assert.Equal(1, db.CheckOutSmartNodeSNs(1, computer));
            Assert.Equal(1L, db.ReadNextSmartNodeSN("JOB", computer));
            // Smart node numbers: none held gives 0; one checked out is handed out once, then the
            // read gives 0 again.
            Assert.Equal(0L, db.ReadNextSmartNodeSN("JOB", computer));

            // Without notes every number of the job comes back; a number assigned by ReadNext has no notes.
            db.ManualCheckOut(DA.D3Tables.D3LEDSN, 1, computer, "rework", 1, DateTime.UtcNow, 0);
            List<DA.IdInfo> all = db.ReadIDs(DA.D3Tables.D3LEDSN, 1, null);
            // The manual LED number is 5, the next after 1 to 4, and the list comes in id order.
            Assert.Equal(new long[] { 1, 5 }, all.Select(i => i.ID));
            Assert.Null(all[0].AssignedNotes);
        }

        [Fact]
        public void ReadIDs_EachRowStartsEmpty()
        {
            int computer = AddComputer();
            db.WriteJob(new DA.JobInfo(0, "JOB", 1, true, 5));
            db.ManualCheckOut(DA.D3Tables.D3MAC, 1, computer, "batch-7", 1, DateTime.UtcNow, 0);
            db.CheckOutD3MACs(1, computer);
            // The manual MAC 1 was assigned at once and does not count as available, so the
            // checkout adds MAC 2 and ReadNext returns it.
            Assert.Equal(2L, db.ReadNextD3MAC("JOB", computer));

            List<DA.IdInfo> read = db.ReadIDs(DA.D3Tables.D3MAC, 1, null);
            // The second row reads null notes rather than the first row's "batch-7".
            Assert.Equal(new[] { "batch-7", null }, read.Select(i => i.AssignedNotes));
        }

        [Fact]
        public void Jobs_AreWrittenReadAndFoundByName()
        {
            int tile = AddTileType();
            db.WriteParameterSet("TileSet", tile, new List<TestParameter>());
            db.WriteJob(new DA.JobInfo(0, "JOB-B", 1, false, 3));
            db.WriteJob(new DA.JobInfo(0, "JOB-A", 1, true, 12));

            List<DA.JobInfo> jobs = db.ReadJobs(false);
            // JOB-A comes first although JOB-B was written first, so the jobs are read in name
            // order.
            Assert.Equal(new[] { "JOB-A", "JOB-B" }, jobs.Select(j => j.JobName));
            Assert.Equal("TileSet", jobs[0].ParameterSetName);
            Assert.Equal("D3-TILE", jobs[0].DeviceType.DeviceType);
            Assert.True(jobs[0].Active);
            Assert.Equal(12, jobs[0].NumExpectedDevices);
            // Only active jobs come back when true is passed.
            Assert.Equal(new[] { "JOB-A" }, db.ReadJobs(true).Select(j => j.JobName));
            // JOB-B uses the same parameter set and device type yet is missing, so this overload
            // also returns active jobs only.
            Assert.Equal(new[] { "JOB-A" }, db.ReadJobs(new[] { "D3-PAC", "D3-TILE" }).Select(j => j.JobName));
            Assert.Empty(db.ReadJobs(new[] { "D3-PAC" }));
            // JOB-B was written first and has id 1; an unknown name gives 0.
            Assert.Equal(1, db.ReadJobIDfromName("JOB-B"));
            Assert.Equal(0, db.ReadJobIDfromName("NO-JOB"));
        }

        [Fact]
        public void ParameterSets_AreReadByIdJobAndDeviceTypeAndDeleted()
        {
            int tile = AddTileType();
            db.WriteParameterSet("TileSet", tile, new List<TestParameter> {
                new TestParameter { Name = TestParameter.PARAMETERS.RED_LED_VOLTAGE, Value = "2.1" },
                new TestParameter { Name = TestParameter.PARAMETERS.EEPROM_SIZE, Value = "256" } });
            // Set 2 belongs to another device type id, so ReadParameterSets(tile) leaves it out.
            db.WriteParameterSet("OtherSet", tile + 1, new List<TestParameter>());
            db.WriteJob(new DA.JobInfo(0, "JOB", 1, true, 1));

            DA.ParameterSetInfo byID = db.ReadParameterSet(1);
            Assert.Equal("TileSet", byID.ParameterSetName);
            Assert.Equal("D3-TILE", byID.DeviceType);
            Assert.Equal("256", byID.Parameters[TestParameter.PARAMETERS.EEPROM_SIZE]);
            // The job reaches the set through its parameter set id, 1.
            DA.ParameterSetInfo byJob = db.ReadParameterSet("JOB");
            Assert.Equal(1, byJob.ParameterSetID);
            Assert.Equal("2.1", byJob.Parameters[TestParameter.PARAMETERS.RED_LED_VOLTAGE]);
            Assert.Equal(new[] { "TileSet" }, db.ReadParameterSets(tile).Select(s => s.ParameterSetName));
            Assert.Equal(tile, db.ReadDeviceTypeFromParameterSetID(1).DeviceTypeID);

            db.DeleteParameterSet(1);
            Assert.Empty(db.ReadParameterSets(tile));
            // After the delete, reading set 1 gives an object with no parameters rather than null.
            Assert.Empty(db.ReadParameterSet(1).Parameters);
        }

        [Fact]
        public void Upserts_JobsAndParameterSetsAreKeyedByName()
        {
            db.WriteJob(new DA.JobInfo(0, "JOB", 2, true, 5));
            // Writing the same job name again updates the row: the id stays 1 while set, active
            // flag and device count take the new values.
            db.WriteJob(new DA.JobInfo(0, "JOB", 1, false, 9));
            DA.JobInfo job = db.ReadJobs(false).Single();
            Assert.Equal(1, job.JobID);
            Assert.Equal(1, job.ParameterSetID);
            Assert.False(job.Active);
            Assert.Equal(9, job.NumExpectedDevices);

            db.WriteParameterSet("Set", 1, new List<TestParameter> {
                new TestParameter { Name = TestParameter.PARAMETERS.REVISION, Value = "A" },
                new TestParameter { Name = TestParameter.PARAMETERS.EEPROM_SIZE, Value = "256" } });
            // Rewriting "Set" replaces both its device type and its whole parameter list, so
            // EEPROM_SIZE is gone and only REVISION "B" is left.
            db.WriteParameterSet("Set", 2, new List<TestParameter> { new TestParameter { Name = TestParameter.PARAMETERS.REVISION, Value = "B" } });
            DA.ParameterSetInfo set = db.ReadParameterSet("JOB");
            Assert.Equal(2, set.DeviceTypeID);
            Assert.Equal("B", set.Parameters.Single().Value);
        }

        [Fact]
        public void DeviceTypes_AreWrittenWithTheirCircuitsAndDriverMap()
        {
            // The empty map stores no rows, so AddTileType's map also gets id 1 and the next map
            // gets 2.
            Assert.Equal(1, db.WriteLedDriverMap(new List<DA.LedDriverMapInfo>()));
            int tile = AddTileType();
            Assert.Equal(2, db.WriteLedDriverMap(new List<DA.LedDriverMapInfo> { new DA.LedDriverMapInfo(1, 0, 0, 0, 1, "Blue", "U2", "5", "B0") }));

            DA.DeviceTypeInfo read = db.ReadDeviceType(tile);
            Assert.Equal("Tile", read.DeviceName);
            Assert.Equal(7, read.CircuitHardwareDescriptionID);
            Assert.Equal(1, read.LedDriverMapID);
            Assert.Equal(16, read.PhysicalPixelsHorizontal);
            Assert.Equal(new[] { 1, 2 }, read.CircuitHardwareDescription.Select(c => c.CircuitNumber));
            // The map with id 1 holds only AddTileType's Red entry.
            Assert.Equal("Red/U1/3/R0", read.LedDriverMap.Select(m => m.Color + "/" + m.DriverRefDes + "/" + m.DriverPin + "/" + m.NetName).Single());

            read.DeviceName = "Tile v2";
            read.LedDriverMapID = 2;
            // A device type that already has an id is updated in place and keeps that id.
            Assert.Equal(tile, db.WriteDeviceType(read));
            DA.DeviceTypeInfo listed = db.ReadDeviceTypes().Single();
            Assert.Equal("Tile v2", listed.DeviceName);
            Assert.Equal("Blue", db.ReadDeviceType(tile).LedDriverMap.Single().Color);
        }

        [Fact]
        public void NullColumns_ReadBackAsUnset()
        {
            DA.DeviceTypeInfo unset = new DA.DeviceTypeInfo();
            unset.DeviceType = "D3-PAC";
            // Fields left unset are stored as NULL and read back as 0 or an empty list.
            int pac = db.WriteDeviceType(unset);
            DA.DeviceTypeInfo read = db.ReadDeviceType(pac);
            Assert.Equal("D3-PAC", read.DeviceType);
            Assert.Equal(0, read.CircuitHardwareDescriptionID);
            Assert.Equal(0, read.PhysicalPitch);
            Assert.Empty(read.LedDriverMap);
            Assert.Equal(0, db.ReadDeviceTypes().Single().LedDriverMapID);

            // Job 0 and attached device 0 are stored as NULL by UpdateFirmware, JobID 0 by WriteFirmware.
            DA.FirmwareInfo firmware = Firmware(5, "app", new byte[] { 1 });
            firmware.AttachedDevice = new DA.DeviceTypeInfo(pac, String.Empty);
            db.WriteFirmware(firmware, true);
            // A JobID of 0 written by WriteFirmware reads back as job 0.
            Assert.Equal(0, db.ReadFirmwareLite(5).Job.JobID);
            Assert.Equal(pac, db.ReadFirmwareLite(5).AttachedDevice.DeviceTypeID);
            firmware.AttachedDevice = new DA.DeviceTypeInfo();
            db.UpdateFirmware(firmware);
            Assert.Equal(0, db.ReadFirmwareLite(5).AttachedDevice.DeviceTypeID);
        }

        [Fact]
        public void Firmware_IsWrittenUpdatedReadAndDropped()
        {
            int tile = AddTileType();
            db.WriteDeviceClassDescriptor(new DA.DeviceClassDescriptorInfo(0, "Application"));
            db.WriteDeviceClassNumber(new DA.DeviceClassNumberInfo(0, 40, "Tile"));
            db.ExecuteNonQuery("INSERT INTO FirmwareSeverityLevels (SeverityName) VALUES ('Low')");
            db.ExecuteNonQuery("INSERT INTO FirmwareStatuses (StatusName) VALUES ('Released')");
            db.WriteJob(new DA.JobInfo(0, "JOB", 1, true, 1));
            DA.FirmwareInfo app = Firmware(100, "app", new byte[] { 1, 2, 0, 255 });
            app.AttachedDeviceRequired = true;
            app.JobSpecific = true;
            app.Job = new DA.JobInfo(1, "JOB", 1, true, 1);
            // Written with true, the given id 100 is kept.
            db.WriteFirmware(app, true);
            DA.FirmwareInfo boot = Firmware(0, "boot", new byte[] { 9 });
            boot.AttachedDevice = new DA.DeviceTypeInfo();
            // Boot has id 0 and is written with false; ReadFirmwareIDs later shows it as 101, the
            // next id after 100.
            db.WriteFirmware(boot, false);

            DA.FirmwareInfo read = db.ReadFirmware().Single(f => f.FirmwareID == 100);
            // Bytes 0 and 255 survive the round trip.
            Assert.Equal(new byte[] { 1, 2, 0, 255 }, read.FirmwareFile);
            Assert.Equal(new DateTime(2024, 3, 5, 14, 30, 0), read.ReleaseDate);
            // Each lookup id 1 reads back as the name of the row inserted above.
            Assert.Equal("Application", read.DeviceClassDescriptor.DeviceClassDescriptor);
            Assert.Equal(40, read.DeviceClassNumber.DeviceClassNumber);
            Assert.Equal("D3-TILE", read.UsedOnDevice.DeviceType);
            Assert.Equal("Low", read.SeverityLevel.SeverityName);
            Assert.Equal("Released", read.Status.StatusName);
            Assert.Equal("JOB", read.Job.JobName);
            Assert.True(read.AttachedDeviceRequired && read.JobSpecific);
            Assert.Equal(2, read.FlashFormatCode);
            Assert.Equal(new[] { 100, 101 }, db.ReadFirmwareIDs());

            app.FirmwareVersion = "1.1";
            app.JobSpecific = false;
            db.UpdateFirmware(app);
            db.UpdateFirmwareFile(101, new byte[] { 5, 5 });
            // Only app's version changed, and the list is in id order.
            Assert.Equal(new[] { "1.1", "1.0" }, db.ReadFirmwareLite().Select(f => f.FirmwareVersion));
            Assert.False(db.ReadFirmwareLite(100).JobSpecific);
            Assert.Equal(new byte[] { 5, 5 }, db.ReadFirmwareLite(101).FirmwareFile);
            // An unknown id gives an empty record with id 0, not an exception.
            Assert.Equal(0, db.ReadFirmwareLite(7).FirmwareID);
            DA.FirmwareInfo file = db.ReadFirmwareFile(100);
            Assert.Equal("Application", file.DeviceClassDescriptor.DeviceClassDescriptor);
            Assert.Equal(new byte[] { 1, 2, 0, 255 }, file.FirmwareFile);

            db.DropFirmware();
            Assert.False(db.TableExists("Firmware"));
            // Each failed read is retried and reported through the message event, up to ten times.
            List<bool> messages = new List<bool>();
            db.DatabaseAccessMessageEvent += (status, error) => messages.Add(error);
            Assert.ThrowsAny<Exception>(() => db.ReadFirmwareLite(100));
            // Ten messages, each with the error argument false, come before the exception.
            Assert.Equal(Enumerable.Repeat(false, 10), messages);
        }

        [Fact]
        public void LookupTables_AreWrittenAndRead()
        {
            db.ExecuteNonQuery("INSERT INTO FirmwareSeverityLevels (SeverityName) VALUES ('Low'),('High')");
            db.ExecuteNonQuery("INSERT INTO FirmwareStatuses (StatusName) VALUES ('Released')");
            db.WriteDeviceClassDescriptor(new DA.DeviceClassDescriptorInfo(0, "Boot"));
            db.WriteDeviceClassNumber(new DA.DeviceClassNumberInfo(0, 40, "Tile"));
            db.WriteDeviceClassNumber(new DA.DeviceClassNumberInfo(0, 3, "Pac"));
            DA.FlashTypeInfo flash = new DA.FlashTypeInfo();
            flash.FlashFormatCode = 2;
            flash.ProductIDByteString = "0A05";
            flash.FlashName = "M25P16";
            db.WriteFlashType(flash);
            // With FlashTypeID 1 the second write updates the row from the first write instead of
            // adding one.
            flash.FlashTypeID = 1;
            flash.FlashName = "M25P16-V";
            db.WriteFlashType(flash);

            Assert.Equal(new[] { "1:Low", "2:High" }, db.ReadSeverityLevels().Select(s => s.SeverityLevelID + ":" + s.SeverityName));
            Assert.Equal("Released", db.ReadFirmwareStatuses().Single().StatusName);
            Assert.Equal("Boot", db.ReadDeviceClassDescriptors().Single().DeviceClassDescriptor);
            // Numbers come in class number order, 3 before 40, while the ids show insertion order.
            Assert.Equal(new[] { "2:3:Pac", "1:40:Tile" }, db.ReadDeviceClassNumbers().Select(n => n.DeviceClassNumberID + ":" + n.DeviceClassNumber + ":" + n.Description));
            DA.FlashTypeInfo read = db.ReadFlashTypes().Single();
            Assert.Equal("M25P16-V", read.FlashName);
            // ProductID is taken from the hex text "0A05", that is 2565.
            Assert.Equal(0x0A05, read.ProductID);
            Assert.Equal("0A05", db.ReadFlashType(0x0A05).ProductIDByteString);
            // An unknown product id gives a record with id 0.
            Assert.Equal(0, db.ReadFlashType(0x0A06).FlashTypeID);
        }

        [Fact]
        public void FlashTypes_ProductIDsAbove0x7FFFAreWrittenAndFound()
        {
            DA.FlashTypeInfo flash = new DA.FlashTypeInfo();
            flash.FlashFormatCode = 2;
            // 0x8001 is 32769, past the signed 16-bit range, and must still be stored and found as
            // written.
            flash.ProductID = 0x8001;
            flash.FlashName = "W25Q64";
            db.WriteFlashType(flash);
            Assert.Equal(1, db.ReadFlashType(0x8001).FlashTypeID);
            flash.FlashTypeID = 1;
            flash.ProductID = 0xFFFE;
            db.WriteFlashType(flash);
            Assert.Equal(0xFFFE, db.ReadFlashTypes().Single().ProductID);
            // The byte string is made from ProductID as four upper-case hex digits.
            Assert.Equal("FFFE", db.ReadFlashType(0xFFFE).ProductIDByteString);
        }

        [Fact]
        public void Results_TestResultsAndForwardVoltagesAreStored()
        {
            int computer = AddComputer();
            db.WriteJob(new DA.JobInfo(0, "JOB", 1, true, 1));
            db.WriteTestResult(new DA.TestResultInfo(0, new DateTime(2024, 6, 1, 8, 0, 0), computer, 0, 5000000001L, 7000000002L, true, "Done", "None", "", 3, false));
            db.WriteTestResult(new DA.TestResultInfo(0, new DateTime(2024, 6, 1, 9, 0, 0), computer, 1, 5000000001L, 7000000003L, false, "LED", "LedOpen", "row 3", 3, false));
            // The job is given by name and stored as its id, 1.
            db.ReportLEDForwardFoltage(new byte[16], 5000000001L, computer, "JOB", 25, "Red", 4, 2, 2.5f, 0.25f);

            List<DA.TestResultInfo> results = db.ReadTestResults();
            // Results come back in insertion order, with the job ids shown.
            Assert.Equal(new[] { 42, 1 }, results.Select(r => r.JobID));
            Assert.Equal(new[] { true, false }, results.Select(r => r.Passed));
            Assert.Equal(7000000003L, results[1].DeviceUnderTestSN);
            Assert.Equal(new DateTime(2024, 6, 1, 9, 0, 0), results[1].TestTime);
            Assert.Equal("row 3", results[1].TestErrorData);
            using (IDataReader reader = db.GetDataReader("SELECT JobID, Color, CurrentRow, ForwardVoltage, Uploaded FROM LEDForwardVoltages"))
            {
                Assert.True(reader.Read());
                Assert.Equal(1, reader.GetInt32(0));
                Assert.Equal("Red", reader.GetString(1));
                Assert.Equal(2, reader.GetInt32(2));
                // 2.5f is exact in binary, so it reads back as the double 2.5.
                Assert.Equal(2.5, reader.GetDouble(3));
                // A new row starts with Uploaded false.
                Assert.False(reader.GetBoolean(4));
            }
        }

        [Fact]
        public void BadConnection_ShowsInCurrentStatusWithoutThrowing()
        {
            DA missing = new DA("Data Source=" + Path.Combine(folder, "missing.sdf"), DA.DatabaseType.SqlCeServer);
            // The constructor does not throw; the failure shows up only in CurrentStatus, and
            // OpenConnection then returns false.
            Assert.StartsWith("Unable to open database connection:", missing.CurrentStatus);
            Assert.False(missing.OpenConnection());
            DA malformed = new DA("no connection string", DA.DatabaseType.SqlCeServer);
            Assert.StartsWith("Unable to open database connection:", malformed.CurrentStatus);

            db.Close();
            // After Close, ManageDatabaseConnection opens the connection again and returns true.
            Assert.True(db.ManageDatabaseConnection());
            Assert.Equal(ConnectionState.Open, db.Connection.State);
        }
    }
}
