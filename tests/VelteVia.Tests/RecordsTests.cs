/*
 * Drives the host's CCommands calls for users, fingerprint templates, live capture, messages and
 * the attendance log against the stub terminal of a Rig. Each call goes to the terminal's UDP port
 * and is checked by its ResultCode. Where the host has no read command, as for messages, the test
 * looks at the terminal's in-memory state directly. Each test tunes the stub beforehand through
 * BlockSize, RepliesLeft and its capture fields, so listing, resuming and failing paths can be
 * reached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using VelteVia;
using Xunit;
using static VelteVia.CUDP;

namespace VelteVia.Tests
{
    /// <summary>Users, fingerprints, messages and the attendance log.</summary>
    public class RecordsTests
    {
        /// <summary>
        /// xUnit builds a new instance of the test class for every test, so each test gets its own
        /// Rig, with a fresh address, fresh ports and an empty terminal.
        /// </summary>
        private readonly Rig rig = new Rig();
        private String Ip => rig.Ip;
        /// <summary>
        /// Rig starts the terminal's UDP listener at Port + 2, so commands sent here reach the
        /// terminal, not the host's own ports.
        /// </summary>
        private int Port => rig.Port + 2;

        [Fact]
        public void UsersAreAddedReadListedAndDeleted()
        {
            Assert.Equal(ResultCode.Success, rig.CC.AddUserData(Ip, Port, true, Rig.Wait, 0, new clsUserInfo { CardID = 4711, Name = "Ali Rezaei" }));
            Assert.Equal(ResultCode.Success, rig.CC.AddUserData(Ip, Port, true, Rig.Wait, 0, new clsUserInfo { CardID = 90001, Name = "سارا احمدی" }));
            clsUserInfo user = null;
            Assert.Equal(ResultCode.Success, rig.CC.GetUserData(90001, Ip, Port, true, Rig.Wait, 0, ref user));
            Assert.Equal((90001L, "سارا احمدی"), (user.CardID, user.Name));
            // The stub answers an unknown card with Failed, and the test expects that code to come
            // through unchanged.
            Assert.Equal(ResultCode.Failed, rig.CC.GetUserData(5, Ip, Port, true, Rig.Wait, 0, ref user));
            int count = 0;
            Assert.Equal(ResultCode.Success, rig.CC.GetUsersCount(Ip, Port, true, Rig.Wait, 0, ref count));
            Assert.Equal(2, count);
            // With one user per block, the two users take two blocks. The stub flags block 0 as
            // having more (2 > 1) and block 1 as the last (2 > 2 is false), so the list is
            // complete only if every flagged block is fetched. The stub sorts by card number,
            // which fixes the expected order.
            rig.T.BlockSize = 1;
            Assert.Equal(ResultCode.Success, rig.CC.GetUserList(Ip, Port, true, Rig.Wait, 0, out List<String> list));
            Assert.Equal(new[] { "4711,Ali Rezaei", "90001,سارا احمدی" }, list);

            Assert.Equal(ResultCode.Success, rig.CC.DeleteUserData(4711, Ip, Port, true, Rig.Wait, 0));
            Assert.Equal(ResultCode.Success, rig.CC.GetUsersCount(Ip, Port, true, Rig.Wait, 0, ref count));
            Assert.Equal(1, count);
            Assert.Equal(ResultCode.Success, rig.CC.DeleteAllUsersData(Ip, Port, true, Rig.Wait, 0));
            Assert.Equal(ResultCode.Success, rig.CC.GetUsersCount(Ip, Port, true, Rig.Wait, 0, ref count));
            Assert.Equal(0, count);
        }

        /// <summary>
        /// The first eight bytes are the card as an Int64, because the stub takes a template's
        /// owner from its first Int64. After them come length filler bytes, so Template(4712, 1) is
        /// 9 bytes long.
        /// </summary>
        private static byte[] Template(long card, int length)
        {
            return BitConverter.GetBytes(card).Concat(Enumerable.Range(0, length).Select(i => (byte)(card + i))).ToArray();
        }

        [Fact]
        public void TemplatesAreStoredReadListedAndDeleted()
        {
            byte[] first = Template(4711, 500), second = Template(4712, 1), third = Template(4713, 40);
            Assert.Equal(ResultCode.Success, rig.CC.SendFingerPrintData(first, Ip, Port, true, Rig.Wait, 0));
            Assert.Equal(ResultCode.Success, rig.CC.SendFingerPrintDataNew(second, Ip, Port, true, Rig.Wait, 0));
            Assert.Equal(ResultCode.Success, rig.CC.SendFingerPrintDataNewDB(third, Ip, Port, true, Rig.Wait, 0));
            // The stub refuses a card it already holds unless the request's overwrite flag is set,
            // so Success here means this send asked it to overwrite.
            Assert.Equal(ResultCode.Success, rig.CC.SendFingerPrintData(first, Ip, Port, true, Rig.Wait, 0));
            byte[] back = null;
            Assert.Equal(ResultCode.Success, rig.CC.GetFingerPrintData(4711, Ip, Port, true, Rig.Wait, 0, ref back));
            Assert.Equal(first, back);
            Assert.Equal(ResultCode.Success, rig.CC.GetFingerPrintData(4712, Ip, Port, true, Rig.Wait, 0, ref back));
            Assert.Equal(second, back);
            // With the default BlockSize of 10, the three cards fit in one block. They come back
            // sorted and as strings.
            Assert.Equal(ResultCode.Success, rig.CC.GetFingerPrintList(Ip, Port, true, Rig.Wait, 0, out List<String> cards));
            Assert.Equal(new[] { "4711", "4712", "4713" }, cards);

            Assert.Equal(ResultCode.Success, rig.CC.DeleteFingerPrint(4712, Ip, Port, true, Rig.Wait, 0));
            Assert.Equal(ResultCode.Failed, rig.CC.GetFingerPrintData(4712, Ip, Port, true, Rig.Wait, 0, ref back));
            Assert.Equal(ResultCode.Success, rig.CC.DeleteAllFingerPrints(Ip, Port, true, Rig.Wait, 0));
            Assert.Equal(ResultCode.Success, rig.CC.GetFingerPrintList(Ip, Port, true, Rig.Wait, 0, out cards));
            Assert.Empty(cards);
        }

        [Fact]
        public void LiveCaptureReturnsWhatIsOnTheSensorAndReader()
        {
            // Nothing is on the reader yet (CardOnReader is null), so the stub answers Failed.
            Assert.Equal(ResultCode.Failed, rig.CC.GetCardID(Ip, Port, true, Rig.Wait, 0, out String card));
            rig.T.FingerImage = Enumerable.Range(0, 4096).Select(i => (byte)(i % 251)).ToArray();
            rig.T.FingerMinutiae = new byte[] { 12, 40, 7, 99, 3 };
            rig.T.CardOnReader = 123456789;
            Assert.Equal(ResultCode.Success, rig.CC.GetImage(Ip, Port, true, Rig.Wait, 0, out byte[] image));
            Assert.Equal(ResultCode.Success, rig.CC.GetMinutiae(Ip, Port, true, Rig.Wait, 0, out byte[] minutiae));
            Assert.Equal(ResultCode.Success, rig.CC.GetCardID(Ip, Port, true, Rig.Wait, 0, out card));
            Assert.Equal(rig.T.FingerImage, image);
            Assert.Equal(rig.T.FingerMinutiae, minutiae);
            Assert.Equal("123456789", card);
        }

        [Fact]
        public void MessagesArriveUnchangedAndAreCleared()
        {
            // The non-ASCII text must arrive byte-for-byte unchanged, and the group message must
            // be stored once under each of its cards.
            clsGroupMessage group = new clsGroupMessage { Message = "جلسه ساعت ۱۰" };
            group.CardIDs.AddRange(new long[] { 20, 21 });
            Assert.Equal(ResultCode.Success, rig.CC.AddUserMessage(10, Ip, Port, true, Rig.Wait, 0, "Please see HR"));
            Assert.Equal(ResultCode.Success, rig.CC.AddGroupMessage(Ip, Port, true, Rig.Wait, 0, group));
            Assert.Equal(ResultCode.Success, rig.CC.SetRegisteredTo(Ip, Port, true, Rig.Wait, 0, "شرکت ولته"));
            Assert.Equal(new Dictionary<long, String> { [10] = "Please see HR", [20] = "جلسه ساعت ۱۰", [21] = "جلسه ساعت ۱۰" }, rig.T.Messages);
            Assert.Equal("شرکت ولته", rig.T.RegisteredTo);
            Assert.Equal(ResultCode.Success, rig.CC.DeleteAllUserMessages(Ip, Port, true, Rig.Wait, 0));
            Assert.Empty(rig.T.Messages);
        }

        /// <summary>
        /// Makes 15 records, five on each of the first three days of the month, at 08:05:30 through
        /// 12:05:30. Cards alternate 100, 101, 100, 101, 100, and entry types alternate 0, 1, 0, 1,
        /// 0. The stub truncates each time to whole seconds.
        /// </summary>
        private void ClockInFiveADay()
        {
            for (int day = 1; day <= 3; day++)
                for (int n = 0; n < 5; n++)
                    rig.T.ClockIn(100 + n % 2, new DateTime(2026, 11, day, 8 + n, 5, 30), (byte)(n % 2), 1);
        }

        [Fact]
        public void LogIsCountedDownloadedAndMarked()
        {
            ClockInFiveADay();
            rig.T.BlockSize = 4;
            // The range covers days 2 and 3 to their last second, which is 10 of the 15 records.
            DateTime from = new DateTime(2026, 11, 2), to = new DateTime(2026, 11, 3, 23, 59, 59);
            long count = 0;
            Assert.Equal(ResultCode.Success, rig.CC.GetRecordsCount(false, from, to, Ip, Port, true, Rig.Wait, 0, ref count));
            Assert.Equal(10, count);
            // At four per block, the 10 records take three blocks (4, 4, 2). The second-to-last by
            // time is the day 3 record at 11:05:30, n = 3, which is card 101 with entry type 1.
            Assert.Equal(ResultCode.Success, rig.CC.GetLogData(false, from, to, Ip, Port, true, Rig.Wait, 0, out List<String> log, 0, out int next));
            Assert.Equal(10, log.Count);
            Assert.Equal("100,2026-11-02 08:05:30,0,1,0", log[0]);
            Assert.Equal("101,2026-11-03 11:05:30,1,1,0", log[^2]);

            // The stub marks a record only when card, time, entry type and reader type all match
            // exactly. Here that is the day 2 record with n = 1, and the same call one second
            // later finds nothing.
            Assert.Equal(ResultCode.Success, rig.CC.MarkRecord(101, new DateTime(2026, 11, 2, 9, 5, 30), 1, 1, Ip, Port, true, Rig.Wait, 0));
            Assert.Equal(ResultCode.Failed, rig.CC.MarkRecord(101, new DateTime(2026, 11, 2, 9, 5, 31), 1, 1, Ip, Port, true, Rig.Wait, 0));
            Assert.Equal(ResultCode.Success, rig.CC.GetRecordsCount(true, from, to, Ip, Port, true, Rig.Wait, 0, ref count));
            Assert.Equal(9, count);
            Assert.Equal(ResultCode.Success, rig.CC.GetLogData(true, from, to, Ip, Port, true, Rig.Wait, 0, out log, 0, out next));
            Assert.Equal(9, log.Count);
            Assert.DoesNotContain("101,2026-11-02 09:05:30,1,1,0", log);

            // When from is after to, the stub's filter matches nothing. The test expects a count
            // of 0 with Success, not an error.
            Assert.Equal(ResultCode.Success, rig.CC.GetRecordsCount(false, to, from, Ip, Port, true, Rig.Wait, 0, ref count));
            Assert.Equal(0, count);
        }

        [Fact]
        public void LogDownloadResumesWhereItStopped()
        {
            // The 15 records at four per block take four blocks (4, 4, 4, 3). The 300 ms lower
            // bound is three times the 100 ms delay set below.
            ClockInFiveADay();
            rig.T.BlockSize = 4;
            CCommands.FP_Operation_Delay = 100;
            DateTime from = new DateTime(2026, 1, 1), to = new DateTime(2027, 1, 1);
            Stopwatch watch = Stopwatch.StartNew();
            Assert.Equal(ResultCode.Success, rig.CC.GetLogData(false, from, to, Ip, Port, true, Rig.Wait, 0, out List<String> all, 0, out int next));
            Assert.InRange(watch.ElapsedMilliseconds, 300, 2000);
            Assert.Equal(15, all.Count);
            // Starting at block 2 skips 2 × 4 = 8 records, leaving the last 7.
            Assert.Equal(ResultCode.Success, rig.CC.GetLogData(false, from, to, Ip, Port, true, Rig.Wait, 0, out List<String> tail, 2, out next));
            Assert.Equal(all.Skip(8), tail);

            // The stub answers two more requests and then stays silent. The download should keep
            // blocks 0 and 1 in first, time out, and hand back in next the block to resume from.
            // The final assert checks that no record is lost or repeated across the break.
            rig.T.RepliesLeft = 2;
            Assert.Equal(ResultCode.Timeout, rig.CC.GetLogData(false, from, to, Ip, Port, true, 200, 0, out List<String> first, 0, out next));
            rig.T.RepliesLeft = int.MaxValue;
            Assert.Equal(ResultCode.Success, rig.CC.GetLogData(false, from, to, Ip, Port, true, Rig.Wait, 0, out List<String> rest, next, out next));
            Assert.Equal(all, first.Concat(rest));
        }
    }
}
