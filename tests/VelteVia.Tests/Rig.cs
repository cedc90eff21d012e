/*
 * Builds the fixture for one test: a CCommands host on its own ports, and a stub terminal on its
 * own loopback address. The terminal listens for UDP at Port + 2 and connects over TCP to the
 * host's Port + 1. The host's callbacks push "online" and "tcp" strings into Events for tests to
 * poll with Count and Until. Server-mode requests go to OnServerMode, which a test must set before
 * the terminal asks. Rig writes CCommands' static Protocol and FP_Operation_Delay, so test
 * parallelization is switched off.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using VelteVia;
using VelteVia.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelteVia.Tests
{
    /// <summary>
    /// A host (CCommands on ports of its own) and one stand-in terminal on an address of its own,
    /// started and joined as a program would join them.
    /// </summary>
    public class Rig
    {
        public const int Wait = 1000;
        /// <summary>
        /// Each Rig takes three ports above a base spread by process id, for example process 4321
        /// gives 23210, so its first Rig gets 23213.
        /// </summary>
        private static int NextPort = 20000 + Environment.ProcessId % 2000 * 10, NextHost = 10;

        public readonly CCommands CC;
        public readonly Terminal T = new Terminal { Serial = "SN-100", SoftwareVersion = "3.1.4", SensorVersion = "FS-9" };
        public readonly String Ip = "127.0.0." + Interlocked.Increment(ref NextHost);
        public readonly int Port = Interlocked.Add(ref NextPort, 3);
        public readonly ConcurrentQueue<String> Events = new ConcurrentQueue<String>();
        public UDPReceiver.ServerModeEventHandler OnServerMode;

        public Rig(CUDP.ProtocolType protocol = CUDP.ProtocolType.TCP)
        {
            CCommands.Protocol = protocol;
            CCommands.FP_Operation_Delay = 2;
            CC = new CCommands(Port, (ip, serial) => Events.Enqueue($"online {ip} {serial}"),
                               (ip, command, card) => OnServerMode(ip, command, card),
                               (ip, connected) => Events.Enqueue($"tcp {ip} {connected}"));
            T.Protocol = protocol;
            T.Start(Ip, Port + 2, "127.0.0.1", Port);
            // Blocks until the terminal's announcement has reached the host exactly once, or fails
            // after 3 s.
            Until(() => Count($"online {Ip} SN-100") == 1);
        }
        public int Count(String e)
        {
            return Events.Count(x => x == e);
        }
        public static void Until(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 3000, "waited in vain");
                Thread.Sleep(10);
            }
        }
    }
}
