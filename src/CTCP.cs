using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace VelteVia
{
    /// <summary>
    /// The TCP side: terminals connect to it, and each connection is kept by the terminal's IP.
    /// Every frame read from a connection goes to UDPReceiverObject, as a UDP datagram does.
    /// </summary>
    public class CTCP
    {
        public delegate void TcpEventHandler(String DeviceIP, bool Connected);

        /// <summary>
        /// True while a command runs against that IP (see CCommands.SetDeviceLock).
        /// </summary>
        public static ConcurrentDictionary<String, bool> locks_dic = new ConcurrentDictionary<String, bool>();
        private static readonly ConcurrentDictionary<String, NetworkStream> Connections = new ConcurrentDictionary<String, NetworkStream>();

        public bool tcp_is_initialized = false;
        public UDPReceiver UDPReceiverObject;
        private readonly TcpEventHandler TCPH;

        /// <summary>
        /// Starts listening on Port. tcp_is_initialized stays false when the port cannot be had.
        /// </summary>
        public CTCP(int Port, TcpEventHandler TCPH)
        {
            this.TCPH = TCPH;
            TcpListener listener = new TcpListener(IPAddress.Any, Port);
            try
            {
                listener.Start();
            }
            catch (SocketException)
            {
                return;
            }
            tcp_is_initialized = true;
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }
        private void Serve(TcpClient client)
        {
            String ip = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
            NetworkStream stream = client.GetStream();
            Connections[ip] = stream;
            locks_dic[ip] = false;
            ThreadPool.QueueUserWorkItem(_ => TCPH?.Invoke(ip, true));
            try
            {
                while (true)
                    UDPReceiverObject?.Receive(CUDP.ReadFrame(stream), ip);
            }
            catch (Exception) { }   // the terminal went away, or sent what is not a frame
            client.Close();
            Connections.TryRemove(new KeyValuePair<String, NetworkStream>(ip, stream));
            ThreadPool.QueueUserWorkItem(_ => TCPH?.Invoke(ip, false));
        }
        /// <summary>
        /// Writes a frame on the connection of that IP. False when there is none.
        /// </summary>
        internal static bool Send(String DeviceIP, byte[] frame)
        {
            if (DeviceIP == null || !Connections.TryGetValue(DeviceIP, out NetworkStream stream))
                return false;
            try
            {
                lock (stream)
                    stream.Write(frame);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
