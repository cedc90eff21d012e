/*
 * Checks the server-mode round trip over TCP and over UDP, and that the host reports a dropped TCP
 * connection. The handler records each request and answers it, granting only card 4711. AskHost
 * returns the display text the stub shows on receiving that answer.
 */
using System;
using VelteVia;
using Xunit;
using static VelteVia.CUDP;
using ProtocolType = VelteVia.CUDP.ProtocolType;

namespace VelteVia.Tests
{
    public class ServerModeTests
    {
        [Theory]
        [InlineData(ProtocolType.TCP)]
        [InlineData(ProtocolType.UDP)]
        public void TerminalAsksAndShowsTheHostsDecision(ProtocolType protocol)
        {
            Rig rig = new Rig(protocol);
            String asked = null;
            ResultCode sent = ResultCode.Failed;
            rig.OnServerMode = (ip, command, card) =>
            {
                asked = $"{ip} {command} {card}";
                sent = rig.CC.ServerModeSendResultToDevice(ip, rig.Port + 2, true, Rig.Wait, 0, command, card == 4711,
                                                           new clsUserInfo { CardID = card, Name = card == 4711 ? "Ali" : "?" });
            };
            Assert.Equal("Access granted: Ali", rig.T.AskHost(ServerModeCommand.Entry, 4711, 3000));
            Assert.Equal($"{rig.Ip} Entry 4711", asked);
            // The stub releases AskHost while still handling the answer, so the sending call may
            // not have returned yet.
            Rig.Until(() => sent == ResultCode.Success);
            Assert.Equal("Access denied: ?", rig.T.AskHost(ServerModeCommand.Exit, 13, 3000));
            Assert.Equal($"{rig.Ip} Exit 13", asked);
        }

        [Fact]
        public void AConnectionThatGoesAwayIsReportedAndCommandsToItFailAtOnce()
        {
            Rig rig = new Rig();
            Assert.Equal(1, rig.Count($"tcp {rig.Ip} True"));
            rig.T.Disconnect();
            Rig.Until(() => rig.Count($"tcp {rig.Ip} False") == 1);
            String serial = null;
            // After the disconnect, the test expects NoConnection straight away rather than a
            // timeout.
            Assert.Equal(ResultCode.NoConnection, rig.CC.GetSerialNumber(rig.Ip, rig.Port + 2, true, Rig.Wait, 0, ref serial));
        }
    }
}
