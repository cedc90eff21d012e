/*
 * Checks the command client rig.CC against the stub terminal rig.T by sending each command and
 * then reading the value back, either with the matching get command or straight from the stub's
 * fields. xUnit builds a new TerminalTests for every test, so each test starts from its own Rig
 * with an unset clock, empty settings and fresh counters. Every call here is blocking with
 * Rig.Wait as its timeout, and the returned ResultCode is asserted before any value is compared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VelteVia;
using VelteVia.Stubs;
using Xunit;
using static VelteVia.CUDP;

namespace VelteVia.Tests
{
    /// <summary>Clock, identity, firmware, settings, relay and display.</summary>
    public class TerminalTests
    {
        private readonly Rig rig = new Rig();
        private String Ip => rig.Ip;
        /// <summary>
        /// Every command is addressed to the rig's port plus 2, the same offset the transport tests
        /// use.
        /// </summary>
        private int Port => rig.Port + 2;

        [Fact]
        public void SetClockReadsBackAndAnImpossibleDateLeavesItAsItWas()
        {
            // The read-back below compares only hour and minute of the time, not the 58 seconds.
            Assert.Equal(ResultCode.Success, rig.CC.SetDate(2027, 5, 14, 5, Ip, Port, true, Rig.Wait, 0));
            Assert.Equal(ResultCode.Success, rig.CC.SetTime(23, 59, 58, Ip, Port, true, Rig.Wait, 0));
            int year = 0, month = 0, day = 0, hour = 0, min = 0, sec = 0;
            Assert.Equal(ResultCode.Success, rig.CC.GetTime(Ip, Port, true, Rig.Wait, 0, ref hour, ref min, ref sec));
            Assert.Equal(ResultCode.Success, rig.CC.GetDate(Ip, Port, true, Rig.Wait, 0, ref year, ref month, ref day));
            Assert.Equal((23, 59), (hour, min));
            Assert.Equal((2027, 5, 14), (year, month, day));

            // Moving the clock to 10:00 first lets the final read show that neither rejected call
            // below changed the date or the hour.
            Assert.Equal(ResultCode.Success, rig.CC.SetTime(10, 0, 0, Ip, Port, true, Rig.Wait, 0));
            // 30 February does not exist, so SetDate must fail and leave 14 May 2027 stored.
            Assert.Equal(ResultCode.Failed, rig.CC.SetDate(2027, 2, 30, 2, Ip, Port, true, Rig.Wait, 0));
            // Hour 24 lies outside 0 to 23 and must fail in the same way.
            Assert.Equal(ResultCode.Failed, rig.CC.SetTime(24, 0, 0, Ip, Port, true, Rig.Wait, 0));
            Assert.Equal(ResultCode.Success, rig.CC.GetDate(Ip, Port, true, Rig.Wait, 0, ref year, ref month, ref day));
            Assert.Equal(ResultCode.Success, rig.CC.GetTime(Ip, Port, true, Rig.Wait, 0, ref hour, ref min, ref sec));
            Assert.Equal((2027, 5, 14, 10), (year, month, day, hour));
        }

        [Fact]
        public void DateTypeAndCultureReadBackWhatWasSet()
        {
            byte type = 0;
            int culture = 0;
            // An unset date type makes the get fail instead of returning a default value.
            Assert.Equal(ResultCode.Failed, rig.CC.GetDateType(Ip, Port, true, Rig.Wait, 0, ref type));
            Assert.Equal(ResultCode.Success, rig.CC.SetDateType(2, Ip, Port, true, Rig.Wait, 0));
            Assert.Equal(ResultCode.Success, rig.CC.SetCulture(1065, Ip, Port, true, Rig.Wait, 0));
            Assert.Equal(ResultCode.Success, rig.CC.GetDateType(Ip, Port, true, Rig.Wait, 0, ref type));
            Assert.Equal(ResultCode.Success, rig.CC.GetCulture(Ip, Port, true, Rig.Wait, 0, ref culture));
            // Both values come back as set, so date type and culture are stored separately and
            // neither overwrites the other.
            Assert.Equal((2, 1065), (type, culture));
        }

        [Fact]
        public void VersionsAreTheTerminalsOwn()
        {
            String software = null, sensor = null;
            Assert.Equal(ResultCode.Success, rig.CC.GetSoftwareVersion(Ip, Port, true, Rig.Wait, 0, ref software));
            Assert.Equal(ResultCode.Success, rig.CC.GetFingerprintSensorVersion(Ip, Port, true, Rig.Wait, 0, ref sensor));
            // The expected strings are the ones the stub terminal reports.
            Assert.Equal(("3.1.4", "FS-9"), (software, sensor));
        }

        [Fact]
        public void SerialNumberWrittenIsReadBack()
        {
            String serial = null;
            // The serial goes out as raw UTF-8 bytes and comes back as a string, so the round trip
            // passes through that encoding.
            Assert.Equal(ResultCode.Success, rig.CC.SendSerialNo(Encoding.UTF8.GetBytes("VV-2027-0042"), Ip, Port, true, Rig.Wait, 0));
            Assert.Equal(ResultCode.Success, rig.CC.GetSerialNumber(Ip, Port, true, Rig.Wait, 0, ref serial));
            Assert.Equal("VV-2027-0042", serial);
        }

        [Fact]
        public void SearchListsTheTerminalThatAnswersAndNothingWhereNobodyDoes()
        {
            // Protocol is set on the CCommands type itself, so switching to UDP here affects every
            // instance, not only this rig's.
            CCommands.Protocol = ProtocolType.UDP;
            // Each entry in found joins the answering terminal's address and its serial with a
            // comma.
            Assert.Equal(ResultCode.Success, rig.CC.SearchDevice(Ip, Port, true, 300, 0, out List<String> found));
            Assert.Equal(new[] { Ip + ",SN-100" }, found);
            // No terminal listens on Port + 50, so the search ends in Timeout and found is still
            // assigned, but empty.
            Assert.Equal(ResultCode.Timeout, rig.CC.SearchDevice(Ip, Port + 50, true, 200, 1, out found));
            Assert.Empty(found);
        }

        [Fact]
        public void OnlineAnnouncementReachesTheHandler()
        {
            // A single online line for this address and serial is expected, coming from the
            // terminal the Rig started.
            Assert.Equal(1, rig.Count($"online {Ip} SN-100"));
        }

        [Fact]
        public void FirmwareIsAcceptedWhenItsCrcMatches()
        {
            // 1000 is not a multiple of 256, so the loop below sends full 256-byte chunks at
            // offsets 0, 256 and 512 and a last 232-byte chunk at 768.
            byte[] image = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7 + 3)).ToArray();
            Assert.Equal(ResultCode.Success, rig.CC.InvalidateFirmware(Ip, Port, true, Rig.Wait, 0));
            for (int offset = 0; offset < image.Length; offset += 256)
                Assert.Equal(ResultCode.Success, rig.CC.FirmwareUpdate(image[offset..Math.Min(offset + 256, image.Length)], offset, Ip, Port, true, Rig.Wait, 0));
            // The (byte) cast makes crc + 1 wrap from 255 to 0, so the wrong checksum always
            // differs from crc.
            byte crc = Terminal.Crc8(image);
            // The length argument is the index of the last byte, 999, not the byte count.
            Assert.Equal(ResultCode.Failed, rig.CC.SendFirmwareValidation((byte)(crc + 1), image.Length - 1, Ip, Port, true, Rig.Wait, 0));
            Assert.Equal(ResultCode.Success, rig.CC.SendFirmwareValidation(crc, image.Length - 1, Ip, Port, true, Rig.Wait, 0));
            // After the matching validation the stub holds exactly the bytes sent, in chunk order.
            Assert.Equal(image, rig.T.FirmwareImage);
        }

        [Fact]
        public void ResetTerminalAnnouncesItselfAgain()
        {
            Assert.Equal(ResultCode.Success, rig.CC.ResetHardware(Ip, Port, true, Rig.Wait, 0));
            // The second announcement can come after ResetHardware returns, so the count is
            // checked through Rig.Until instead of once.
            Rig.Until(() => rig.Count($"online {Ip} SN-100") == 2);
            String serial = null;
            // The serial query also goes through Rig.Until because the terminal may not answer
            // straight after its reset.
            Rig.Until(() => rig.CC.GetSerialNumber(Ip, Port, true, Rig.Wait, 0, ref serial) == ResultCode.Success);
        }

        [Fact]
        public void FactoryDefaultForgetsSettings()
        {
            Assert.Equal(ResultCode.Success, rig.CC.SetRejectDuplicateCardIDTimeout(30, Ip, Port, true, Rig.Wait, 0));
            Assert.Equal(ResultCode.Success, rig.CC.FactoryDefault(Ip, Port, true, Rig.Wait, 0));
            byte timeout = 0;
            // After FactoryDefault the timeout of 30 is gone: the get fails instead of returning
            // any value.
            Assert.Equal(ResultCode.Failed, rig.CC.GetRejectDuplicateCardIDTimeout(Ip, Port, true, Rig.Wait, 0, ref timeout));
        }

        [Fact]
        public void SettingsAreKeptByVariable()
        {
            // MenuPassword has never been set, so GetSetting fails.
            Assert.Equal(ResultCode.Failed, rig.CC.GetSetting(SystemVariable.MenuPassword, Ip, Port, true, Rig.Wait, 0, out byte[] data));
            Assert.Equal(ResultCode.Success, rig.CC.SetSetting(SystemVariable.DateType, new byte[] { 1 }, Ip, Port, true, Rig.Wait, 0));
            // Culture is kept as four raw bytes and comes back exactly as sent.
            Assert.Equal(ResultCode.Success, rig.CC.SetSetting(SystemVariable.Culture, new byte[] { 9, 8, 0, 0 }, Ip, Port, true, Rig.Wait, 0));
            Assert.Equal(ResultCode.Success, rig.CC.GetSetting(SystemVariable.DateType, Ip, Port, true, Rig.Wait, 0, out data));
            Assert.Equal(new byte[] { 1 }, data);
            Assert.Equal(ResultCode.Success, rig.CC.GetSetting(SystemVariable.Culture, Ip, Port, true, Rig.Wait, 0, out data));
            Assert.Equal(new byte[] { 9, 8, 0, 0 }, data);

            // Each record is a variable id, a length, then that many bytes: the timeout 45 in one
            // byte, then the password "123" in three bytes.
            byte[] variables = { (byte)SystemVariable.RejectDuplicateCardIDTimeout, 1, 45, (byte)SystemVariable.MenuPassword, 3, 0x31, 0x32, 0x33 };
            // Cutting to seven bytes leaves the password record short, with length 3 but only two
            // bytes after it; the whole batch fails, and the next line shows that even the
            // complete timeout record was not stored.
            Assert.Equal(ResultCode.Failed, rig.CC.SendVariables(Ip, Port, true, Rig.Wait, 0, variables[..7]));
            Assert.Equal(ResultCode.Failed, rig.CC.GetSetting(SystemVariable.RejectDuplicateCardIDTimeout, Ip, Port, true, Rig.Wait, 0, out data));
            Assert.Equal(ResultCode.Success, rig.CC.SendVariables(Ip, Port, true, Rig.Wait, 0, variables));
            byte timeout = 0;
            Assert.Equal(ResultCode.Success, rig.CC.GetRejectDuplicateCardIDTimeout(Ip, Port, true, Rig.Wait, 0, ref timeout));
            Assert.Equal(45, timeout);
            Assert.Equal(ResultCode.Success, rig.CC.GetSetting(SystemVariable.MenuPassword, Ip, Port, true, Rig.Wait, 0, out data));
            Assert.Equal("123", Encoding.UTF8.GetString(data));

            // These specific setters write to the same per-variable store that SetSetting uses, as
            // the stub's Settings shows.
            Assert.Equal(ResultCode.Success, rig.CC.SetFingerPrintSensorAutoSense(1, Ip, Port, true, Rig.Wait, 0));
            // The password uses non-ASCII digits; its UTF-8 bytes decode back unchanged.
            Assert.Equal(ResultCode.Success, rig.CC.SetMenuPassword("۴۴۵۶", Ip, Port, true, Rig.Wait, 0));
            Assert.Equal(new byte[] { 1 }, rig.T.Settings[SystemVariable.FingerPrintSensorAutoSense]);
            Assert.Equal("۴۴۵۶", Encoding.UTF8.GetString(rig.T.Settings[SystemVariable.MenuPassword]));
        }

        [Fact]
        public void RelayDisplayAndIconShowWhatWasSent()
        {
            // Relay slot 2 on the stub is expected to hold the value 1 afterwards.
            Assert.Equal(ResultCode.Success, rig.CC.SetRelay(2, 1, Ip, Port, true, Rig.Wait, 0));
            Assert.Equal(ResultCode.Success, rig.CC.ShowMessage("Door opens at 8", 5, Ip, Port, true, Rig.Wait, 0));
            Assert.Equal(ResultCode.Success, rig.CC.ShowDatabaseIcon(5, Ip, Port, true, Rig.Wait, 0));
            Assert.Equal(1, rig.T.Relays[2]);
            Assert.Equal("Door opens at 8", rig.T.Display);
            Assert.True(rig.T.DatabaseIconShown);
        }
    }
}
