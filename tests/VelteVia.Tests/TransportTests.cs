/*
 * Exercises the networking of CCommands: opening its listeners, answers over TCP and UDP, timeouts
 * with resends, non-blocking calls, addresses with no connection, and concurrent callers on one or
 * two instances. Each test builds its own Rig, and the theories pass the protocol to it. The
 * stub's RepliesLeft counter is used both to silence the terminal and to count the requests it
 * received. Timing checks use Stopwatch ranges rather than exact values.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using VelteVia;
using Xunit;
using static VelteVia.CUDP;
using ProtocolType = VelteVia.CUDP.ProtocolType;

namespace VelteVia.Tests
{
    public class TransportTests
    {
        [Fact]
        public void StartListensOnBothPortsAndATakenPortLeavesItsFlagFalse()
        {
            Rig rig = new Rig();
            Assert.True(rig.CC.udp_is_initialized);
            Assert.True(rig.CC.tcp_is_initialized);
            // A tcp line for the rig's address with True is recorded exactly once.
            Assert.Equal(1, rig.Count($"tcp {rig.Ip} True"));

            // UDP takes port and a TCP listener takes port + 1 before a CCommands is built on
            // port; construction must not throw, and both flags must stay false.
            int port = rig.Port + 1000;
            using UdpClient udp = new UdpClient(port);
            TcpListener tcp = new TcpListener(IPAddress.Any, port + 1);
            tcp.Start();
            CCommands taken = new CCommands(port, null, null, null);
            // The listener is stopped right after construction; the UdpClient is released by its
            // using declaration when the method ends.
            tcp.Stop();
            Assert.False(taken.udp_is_initialized);
            Assert.False(taken.tcp_is_initialized);
        }

        [Fact]
        public void TcpAndUdpBothReturnTheTerminalsAnswer()
        {
            Rig rig = new Rig();
            String serial = null;
            Assert.Equal(ResultCode.Success, rig.CC.GetSerialNumber(rig.Ip, rig.Port + 2, true, Rig.Wait, 0, ref serial));
            Assert.Equal("SN-100", serial);

            // Protocol is static and set after this Rig was built; changing the stub's serial as
            // well proves the second answer is fetched again over UDP, not reused.
            CCommands.Protocol = ProtocolType.UDP;
            rig.T.Serial = "SN-200";
            Assert.Equal(ResultCode.Success, rig.CC.GetSerialNumber(rig.Ip, rig.Port + 2, true, Rig.Wait, 0, ref serial));
            Assert.Equal("SN-200", serial);
        }

        [Theory]
        [InlineData(ProtocolType.TCP)]
        [InlineData(ProtocolType.UDP)]
        public void ASilentTerminalTimesOutAfterEverySendAndANonBlockingCallReturnsAtOnce(ProtocolType protocol)
        {
            Rig rig = new Rig(protocol);
            // At 0 the stub stays silent but keeps counting down for each request it gets, so
            // every send shows as a decrement.
            rig.T.RepliesLeft = 0;
            String serial = "unset";
            Stopwatch watch = Stopwatch.StartNew();
            // A 200 ms timeout with 2 as the last argument: elapsed time of at least 550 ms and
            // the counter reaching -3 match three sends, the first plus two more.
            Assert.Equal(ResultCode.Timeout, rig.CC.GetSerialNumber(rig.Ip, rig.Port + 2, true, 200, 2, ref serial));
            Assert.InRange(watch.ElapsedMilliseconds, 550, 2000);
            Rig.Until(() => rig.T.RepliesLeft == -3);

            rig.T.RepliesLeft = 10;
            watch.Restart();
            // With blocking false the call returns NotWaited at once and leaves serial untouched,
            // yet the request is still sent, which takes RepliesLeft from 10 to 9.
            Assert.Equal(ResultCode.NotWaited, rig.CC.GetSerialNumber(rig.Ip, rig.Port + 2, false, 5000, 2, ref serial));
            Assert.InRange(watch.ElapsedMilliseconds, 0, 150);
            Assert.Equal("unset", serial);
            Rig.Until(() => rig.T.RepliesLeft == 9);
        }

        [Fact]
        public void OverTcpAnIpWithNoConnectionFailsAtOnce()
        {
            Rig rig = new Rig();
            String serial = null;
            Stopwatch watch = Stopwatch.StartNew();
            Assert.Equal(ResultCode.NoConnection, rig.CC.GetSerialNumber("127.0.0.250", rig.Port + 2, true, 2000, 3, ref serial));
            Assert.InRange(watch.ElapsedMilliseconds, 0, 500);
        }

        [Theory]
        [InlineData(ProtocolType.TCP)]
        [InlineData(ProtocolType.UDP)]
        public async Task TwoThreadsOnOneTerminalEachGetTheirOwnAnswer(ProtocolType protocol)
        {
            Rig rig = new Rig(protocol);
            rig.T.Settings[SystemVariable.DateType] = new byte[] { 7 };
            // Culture is seeded with the four bytes BitConverter gives for 1065, which GetCulture
            // must turn back into 1065.
            rig.T.Settings[SystemVariable.Culture] = BitConverter.GetBytes(1065);
            // The two tasks send different commands to one terminal 30 times each, so an answer
            // handed to the wrong waiting caller would give a wrong value or a failed call.
            Task<bool> dates = Task.Run(() =>
            {
                for (int i = 0; i < 30; i++)
                {
                    byte type = 0;
                    if (rig.CC.GetDateType(rig.Ip, rig.Port + 2, true, Rig.Wait, 0, ref type) != ResultCode.Success || type != 7)
                        return false;
                }
                return true;
            });
            Task<bool> cultures = Task.Run(() =>
            {
                for (int i = 0; i < 30; i++)
                {
                    int culture = 0;
                    if (rig.CC.GetCulture(rig.Ip, rig.Port + 2, true, Rig.Wait, 0, ref culture) != ResultCode.Success || culture != 1065)
                        return false;
                }
                return true;
            });
            Assert.True(await dates);
            Assert.True(await cultures);
        }

        [Fact]
        public async Task TwoInstancesEachGetTheirOwnTerminalsAnswerAndANewOneLeavesAWaitingCommandItsSlot()
        {
            // Different date types on the two terminals make any answer crossed between instances
            // show up as a wrong value.
            Rig one = new Rig(), two = new Rig();
            one.T.Settings[SystemVariable.DateType] = new byte[] { 7 };
            two.T.Settings[SystemVariable.DateType] = new byte[] { 9 };
            Func<Rig, byte, bool> dateTypes = (rig, expected) => Enumerable.Range(0, 30).All(_ =>
            {
                byte type = 0;
                return rig.CC.GetDateType(rig.Ip, rig.Port + 2, true, Rig.Wait, 0, ref type) == ResultCode.Success && type == expected;
            });
            // LongRunning asks for a dedicated thread, so both loops run at the same time.
            Task<bool> first = Task.Factory.StartNew(() => dateTypes(one, 7), TaskCreationOptions.LongRunning);
            Task<bool> second = Task.Factory.StartNew(() => dateTypes(two, 9), TaskCreationOptions.LongRunning);
            Assert.True(await first);
            Assert.True(await second);

            // The first terminal goes silent, and once its counter reaches -1 the
            // GetSoftwareVersion call is waiting on its first send.
            one.T.RepliesLeft = 0;
            String version = null;
            Task<ResultCode> waiting = Task.Run(() => one.CC.GetSoftwareVersion(one.Ip, one.Port + 2, true, 500, 3, ref version));
            Rig.Until(() => one.T.RepliesLeft == -1);
            // A new instance created while that call waits must not take over its slot: once
            // replies resume, the call still succeeds.
            new Rig();
            one.T.RepliesLeft = 10;
            Assert.Equal(ResultCode.Success, await waiting);
        }
    }
}
