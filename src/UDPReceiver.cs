using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace VelteVia
{
    /// <summary>
    /// Takes every frame the terminals send, over UDP here and over TCP through CTCP: a reply wakes
    /// the slot of CCommands.UDPCommandArray that its counter names; an online announcement or a
    /// server-mode request raises its handler on a pool thread, so a handler may send a command
    /// and wait for its reply.
    /// </summary>
    public class UDPReceiver
    {
        public delegate void OnlineEventHandler(String DeviceIP, String SerialNumber);
        public delegate void ServerModeEventHandler(String DeviceIP, CUDP.ServerModeCommand Command, long CardID);

        /// <summary>
        /// The socket that UDPListen bound. CUDP sends UDP commands from it, so the terminals
        /// answer to Port.
        /// </summary>
        internal static UdpClient Socket;
        private OnlineEventHandler OEH;
        private ServerModeEventHandler SMEH;

        /// <summary>
        /// Binds UDP Port and receives on a thread of its own. False when the port cannot be had.
        /// </summary>
        public bool UDPListen(int Port, OnlineEventHandler OEH, ServerModeEventHandler SMEH)
        {
            this.OEH = OEH;
            this.SMEH = SMEH;
            UdpClient udp;
            try
            {
                udp = new UdpClient(Port) { EnableBroadcast = true };
            }
            catch (SocketException)
            {
                return false;
            }
            Socket = udp;
            new Thread(() =>
            {
                while (true)
                {
                    IPEndPoint from = null;
                    try
                    {
                        Receive(udp.Receive(ref from), from.Address.ToString());
                    }
                    catch (SocketException) { }
                    catch (EndOfStreamException) { }   // a payload shorter than its command's
                }
            }) { IsBackground = true }.Start();
            return true;
        }
        internal void Receive(byte[] frame, String ip)
        {
            if (!CUDP.ParseFrame(frame, out int counter, out CUDP.Command command, out CUDP.ResultCode result, out byte[] payload))
                return;
            BinaryReader r = CUDP.Read(payload);
            if (command == CUDP.Command.Online)
            {
                String serial = r.ReadString();
                ThreadPool.QueueUserWorkItem(_ => OEH?.Invoke(ip, serial));
            }
            else if (command == CUDP.Command.ServerModeRequest)
            {
                CUDP.ServerModeCommand request = (CUDP.ServerModeCommand)r.ReadByte();
                long CardID = r.ReadInt64();
                ThreadPool.QueueUserWorkItem(_ => SMEH?.Invoke(ip, request, CardID));
            }
            else if (counter < CCommands.UDPCommandArray.Length)
                CCommands.UDPCommandArray[counter].Deliver(ip, command, result, payload);
        }
    }
}
