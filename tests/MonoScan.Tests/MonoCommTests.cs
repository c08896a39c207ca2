using System;
using System.Collections.Generic;
using MonoScan;
using Xunit;

using Status = MonoScan.MonoComm.Status;
using Vag = MonoScan.MonoComm.Vag;
using VagIso = MonoScan.MonoComm.Vag.Iso;
using IsoStart = MonoScan.MonoComm.Iso.StartCommType;

namespace MonoScan.Tests
{
    // MonoComm against the stand-in adapter and car (stubs/MonoComm/vehicle.c describes the car).
    public class MonoCommTests : IDisposable
    {
        const string Port = "\\\\.\\COM1";

        static readonly List<string> messages = new List<string>();
        static readonly MonoComm.MessageHandlerDelegate handler = (context, message) => messages.Add(message);

        public MonoCommTests()
        {
            messages.Clear();
            Assert.Equal(Status.Ok, MonoComm.Construct(IntPtr.Zero, handler));
        }

        public void Dispose()
        {
            MonoComm.Destruct();
        }

        static void Connect1281(byte address, uint baudRate)
        {
            string[] descriptions;
            uint blockCharTime;
            Assert.Equal(Status.Ok, Vag.Connect(Port, baudRate, address, out descriptions, out blockCharTime));
        }

        [Fact]
        public void StatusNamesFollowTheRangesTheCallersTest()
        {
            Assert.True(Status.Ok == Status.OK && Status.OK == Status.Success && (uint)Status.Ok == 0);
            Assert.Equal(Status.InvalidChecksum, Status.ProtocolError);
            Assert.Equal(Status.UseKwp2000InitComm, Status.KeywordMismatch);
            Assert.Equal(Status.BaudRateOperationOutOfRange, Status.ReceiveNoAnswer);
            foreach (Status link in new[] { Status.ReceiveNoAnswer, Status.ProtocolError, Status.KeywordMismatch,
                Status.NoResponse, Status.NotConnected, Status.EcuSessionLost, Status.InvalidBlockLength })
                Assert.InRange((uint)link, 1u, 0xFFu);
            foreach (Status soft in new[] { Status.NotAvailable, Status.ReadFailed })
                Assert.Equal(0x100u, (uint)soft);
            Assert.True((int)Status.Busy >= 0x100 && Status.Rejected >= Status.Error && Status.FirstManufacturerError > Status.Busy);
            Assert.Equal("MonoComm: Control unit asks for KW2000", new MonoComm.Exception(Status.KeywordMismatch).Message);
        }

        [Fact]
        public void Kw1281ConnectAnswersOnlyAtTheUnitsBaudRate()
        {
            string[] descriptions;
            uint blockCharTime;
            Assert.Equal(Status.InvalidChecksum, Vag.Connect(Port, 9600, 0x25, out descriptions, out blockCharTime));
            Assert.Null(descriptions);
            Assert.Equal(Status.Ok, Vag.Connect(Port, 4800, 0x25, out descriptions, out blockCharTime));
            Assert.Equal(new[] { "6X0953253   ", "IMMOBILIZER      D09", "$SC:00000", "$WC:12345", "VWZ7Z0W0612345" }, descriptions);
            Assert.Equal(1000u, blockCharTime);
            Assert.Equal(Status.Ok, Vag.Idle());
            Assert.Equal(Status.Ok, Vag.Disconnect());
            Assert.Equal(Status.NotConnected, Vag.Idle());
            Assert.Equal(Status.NotConnected, Vag.Connect("LPT1", 9600, 0x17, out descriptions, out blockCharTime));
        }

        [Fact]
        public void Kw2000UnitsAnswerTheirOwnInit()
        {
            string[] descriptions;
            uint blockCharTime;
            Assert.Equal(Status.Ok, MonoComm.SetMessageLevel(MonoComm.MessageLevel.Warning));
            // Gearbox: 10400 baud answer asks for KW2000, slow init only.
            Assert.Equal(Status.UseKwp2000InitComm, Vag.Connect(Port, 10400, 0x02, out descriptions, out blockCharTime));
            Assert.Equal(Status.BaudRateOperationOutOfRange, VagIso.StartCommunication(Port, IsoStart.Fast, 0x02, out blockCharTime));
            Assert.Equal(Status.Ok, VagIso.StartCommunication(Port, IsoStart.Slow, 0x02, out blockCharTime));
            VagIso.IdentificationGeneral identification;
            Assert.Equal(Status.Ok, VagIso.ReadEcuIdentificationGeneral(out identification));
            Assert.Equal("01M927733", identification.partNumber.Trim());
            Assert.Equal("AG4 Getriebe 01M", identification.partName);
            Assert.Equal(new uint[] { 2, 12345, 444 }, new[] { identification.coding, identification.workshopCode, identification.importerCode });
            Assert.Equal(Status.Ok, MonoComm.Iso.StopCommunication());
            // ABS: no answer to the 5-baud init, fast init only; airbags: nothing at all.
            Assert.Equal(Status.ReceiveNoAnswer, Vag.Connect(Port, 9600, 0x03, out descriptions, out blockCharTime));
            Assert.Equal(Status.Ok, VagIso.StartCommunication(Port, IsoStart.FastInit, 0x03, out blockCharTime));
            Assert.Equal(Status.ReceiveNoAnswer, VagIso.StartCommunication(Port, IsoStart.FastInit, 0x15, out blockCharTime));
            Assert.Contains(messages, m => m.Contains("attempt 3 of 3"));
        }

        [Fact]
        public void Kw1281FaultsLoginAndAdaptionsMarshalStructArrays()
        {
            Connect1281(0x17, 9600);
            Vag.Fault[] faults;
            Assert.Equal(Status.Ok, Vag.GetFaults(out faults));
            Assert.Equal(new ushort[] { 771, 1039, 1117 }, Array.ConvertAll(faults, f => f.Code));
            Assert.True(faults[0].Sporadic && !faults[1].Sporadic && faults[1].SubCode == 31);
            Assert.Equal(Status.Ok, Vag.ClearFaults());
            Assert.Equal(Status.Ok, Vag.GetFaults(out faults));
            Assert.True(faults.Length == 1 && faults[0].Code == 0xFFFF && faults[0].SubCode == 8);

            Vag.Zone[] zones = null;
            Assert.Equal(Status.Ok, Vag.GetGroupMeasurements(Vag.MeasurementMode.Normal, 1, ref zones));
            Assert.Equal(4, zones.Length);
            Assert.True(zones[1].Type == 1 && zones[1].Int > 500 && zones[0].String == null && zones[2].String.StartsWith("Oil pressure"));
            Assert.Equal(Status.NotAvailable, Vag.GetGroupMeasurements(Vag.MeasurementMode.Normal, 9, ref zones));

            ushort value;
            Assert.Equal(Status.AccessDenied, Vag.SaveGroupAdaption(54321, 9, 20000, out value, ref zones));
            Assert.Equal(Status.AccessDenied, Vag.Login(54321, 11111));
            Assert.Equal(Status.Ok, Vag.Login(54321, 13861));
            Assert.Equal(Status.Rejected, Vag.SaveGroupAdaption(54321, 9, 100, out value, ref zones));
            Assert.Equal(Status.Ok, Vag.SaveGroupAdaption(54321, 9, 20000, out value, ref zones));
            Assert.Equal(Status.Ok, Vag.GetGroupAdaption(9, out value, ref zones));
            Assert.True(value == 20000 && zones.Length == 1 && zones[0].Int == 200000);
            Assert.Equal(Status.ReadFailed, Vag.GetGroupAdaption(77, out value, ref zones));

            string[] descriptions;
            Assert.Equal(Status.Ok, Vag.SetCoding(54321, 4711, out descriptions));
            Assert.Equal(new[] { "$SC:04711", "$WC:54321" }, new[] { descriptions[2], descriptions[3] });
        }

        [Fact]
        public void MemoryAndBasicSettingsMarshalByteArrays()
        {
            Connect1281(0x17, 9600);
            byte checksum;
            byte[] data = new byte[4];
            Assert.Equal(Status.Ok, Vag.GetEepromData(0x0010, 0x10, out checksum, data));
            Assert.Equal(123456, BitConverter.ToInt32(data, 0));
            Assert.Equal(0x23, checksum);
            Assert.Equal(Status.AccessDenied, Vag.GetEepromData(0x00BE, 4, out checksum, data));
            Assert.Equal(Status.NotAvailable, Vag.GetRamData(0x07FE, 4, out checksum, data));

            Connect1281(0x01, 9600);
            Assert.Equal(Status.NotAvailable, Vag.GetEpromData(0x0000, 1, out checksum, data));
            byte[] zones = null;
            Status status = Vag.GetMeasurements(Vag.MeasurementMode.Body, ref zones);
            if (status == Status.Ok)
                Assert.True(zones.Length == 6 && zones[1] >= 70 && zones[5] > 200);
            else
                Assert.Equal(Status.NotAvailable, status);
            Assert.Equal(Status.Ok, Vag.ClearFaults());
            Assert.Equal(Status.Busy, Vag.Idle());
        }

        [Fact]
        public void Kw2000DtcsFreezeFramesAndActuators()
        {
            uint blockCharTime;
            Assert.Equal(Status.Ok, VagIso.StartCommunication(Port, IsoStart.Slow, 0x02, out blockCharTime));
            VagIso.Dtc[] dtcs;
            Assert.Equal(Status.Ok, VagIso.ReadDtcByStatusExtended(VagIso.DtcStatus.TestFailed, VagIso.DtcGroupCode.EmissionsRelated, out dtcs));
            Assert.Equal(new ushort[] { 1792, 1888 }, Array.ConvertAll(dtcs, d => d.Code));
            Assert.True(!dtcs[0].Sporadic && dtcs[1].Sporadic && dtcs[1].SubCode == 9);
            Vag.Zone[] zones;
            Assert.Equal(Status.Ok, VagIso.ReadFreezeFrameDataByDtc(1792, out zones));
            Assert.Equal(new[] { 2450, 52 }, Array.ConvertAll(zones, z => z.Int));
            Assert.Equal(Status.Ok, VagIso.ClearDiagnosticInformationExtended((VagIso.DtcGroupCode)0));
            Assert.Equal(Status.NotAvailable, VagIso.ReadFreezeFrameDataByDtc(1792, out zones));

            Assert.Equal(Status.Rejected, VagIso.TestActuator(VagIso.TestActuatorOption.Start));
            Assert.Equal(Status.Ok, VagIso.StartDiagnosticSession(VagIso.DiagnosticSessionMode.ExtendedDiagnostics));
            // Start selects actuator 1; Next runs the selected one, the next Next selects the following one.
            List<string> steps = new List<string>();
            zones = null;
            for (Status status = VagIso.TestActuator(VagIso.TestActuatorOption.Start); status == Status.Ok && VagIso.ReadActuatorData(ref zones) == Status.Ok && zones.Length != 0;
                status = VagIso.TestActuator(VagIso.TestActuatorOption.Next))
                steps.Add(zones[0].Int + "/" + zones.Length);
            Assert.Equal(new[] { "1/1", "1/3", "2/1", "2/3" }, steps);

            // The ABS is no emissions unit: the callers retry with all groups.
            Assert.Equal(Status.Ok, VagIso.StartCommunication(Port, IsoStart.Fast, 0x03, out blockCharTime));
            Assert.True(VagIso.ReadDtcByStatusExtended(VagIso.DtcStatus.TestFailed, VagIso.DtcGroupCode.EmissionsRelated, out dtcs) >= Status.Error);
            Assert.Equal(Status.Ok, VagIso.ReadDtcByStatusExtended(VagIso.DtcStatus.TestFailed, VagIso.DtcGroupCode.AllGroups, out dtcs));
            Assert.Equal(2, dtcs.Length);
            VagIso.Capabilities capabilities;
            Assert.Equal(Status.Ok, VagIso.ReadCapabilities(out capabilities));
            Assert.Equal(VagIso.Capabilities.Syncro | VagIso.Capabilities.ClearAll | VagIso.Capabilities.Groups | VagIso.Capabilities.Actuators, capabilities);
        }

        [Fact]
        public void IsoDtcsMarshalAsCodes()
        {
            uint blockCharTime;
            Assert.Equal(Status.Ok, MonoComm.Iso.StartCommunication(Port, IsoStart.Slow, 0x33, out blockCharTime));
            ushort[] codes;
            Assert.Equal(Status.Ok, MonoComm.Iso.ReadDtc(out codes));
            Assert.Equal(new ushort[] { 0x0101, 0x0130, 0x0420 }, codes);
            Assert.Equal(Status.Ok, MonoComm.Iso.ClearDiagnosticInformation());
            Assert.Equal(Status.Ok, MonoComm.Iso.ReadDtc(out codes));
            Assert.Empty(codes);
            Assert.Equal(Status.Ok, MonoComm.Iso.TesterPresent());
        }

        [Fact]
        public void SettingsAndMessageLevelAreKept()
        {
            MonoComm.Settings settings;
            Assert.Equal(Status.Ok, MonoComm.GetSettings(out settings));
            Assert.True(settings.iso.scannerAddress == 0xF1 && settings.vag.timeout == 1000 && settings.port.enableDtr);
            settings.vag.timeout = 400;
            settings.port.enableDtr = false;
            Assert.Equal(Status.Ok, MonoComm.SetSettings(ref settings));
            settings.iso.byteTimeout = 0;
            Assert.Equal(Status.InvalidConfiguration, MonoComm.SetSettings(ref settings));
            Assert.Equal(Status.Ok, MonoComm.GetSettings(out settings));
            Assert.True(settings.vag.timeout == 400 && !settings.port.enableDtr && settings.iso.byteTimeout == 20);

            Assert.Equal(Status.Ok, MonoComm.SetMessageLevel(MonoComm.MessageLevel.Log2));
            Assert.Equal(MonoComm.MessageLevel.Log2, MonoComm.GetMessageLevel());
            Connect1281(0x17, 9600);
            Assert.Contains(messages, m => m.StartsWith("MonoComm Log2: TX") || m.StartsWith("MonoComm Log1: KW1281 connect: ok"));
            Assert.Equal(Status.Ok, MonoComm.SetMessageLevel(MonoComm.MessageLevel.Error));
        }
    }
}
