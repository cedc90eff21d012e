// Stand-in for a fingerprint terminal, for the tests and the example: not a terminal, and no copy
// of one. It keeps in memory what the host sends and answers from it, over whichever way (UDP or
// TCP) a request came; what a person would do at a terminal (present a card, put a finger on the
// sensor, clock in, ask the host in server mode) is done through its public members. It uses
// CUDP's frame helpers and enums, and nothing of the host side.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VelteVia;
using Result = VelteVia.CUDP.ResultCode;
using Cmd = VelteVia.CUDP.Command;

namespace VelteVia.Stubs
{
    public class Terminal
    {
        public class Record
        {
            public long CardID;
            public DateTime Time;
            public byte EntryType, ReaderType;
            public bool Marked;
        }

        public String Serial, SoftwareVersion, SensorVersion;
        /// <summary>The way the terminal makes its own calls: online announcement, server mode.</summary>
        public CUDP.ProtocolType Protocol = CUDP.ProtocolType.TCP;
        /// <summary>Records (or users, or cards) in one block of a list.</summary>
        public int BlockSize = 10;
        /// <summary>How many more requests it answers; at 0 it is silent, as if unplugged.</summary>
        public int RepliesLeft = int.MaxValue;

        public readonly Dictionary<CUDP.SystemVariable, byte[]> Settings = new Dictionary<CUDP.SystemVariable, byte[]>();
        public readonly Dictionary<long, String> Users = new Dictionary<long, String>();
        public readonly Dictionary<long, byte[]> Templates = new Dictionary<long, byte[]>();
        public readonly Dictionary<long, String> Messages = new Dictionary<long, String>();
        public readonly Dictionary<byte, byte> Relays = new Dictionary<byte, byte>();
        public readonly List<Record> Log = new List<Record>();
        public String RegisteredTo;
        public byte[] FingerImage, FingerMinutiae;
        public long? CardOnReader;

        private TimeSpan ClockOffset;
        private String DisplayText = "";
        private DateTime DisplayUntil, IconUntil;
        private MemoryStream Firmware = new MemoryStream();
        private MemoryStream PendingTemplate;
        private TaskCompletionSource<String> HostAnswer;
        private IPEndPoint Own, Host;
        private UdpClient Udp;
        private TcpClient Tcp;
        private NetworkStream TcpStream;

        public DateTime Now
        {
            get { return DateTime.Now + ClockOffset; }
        }
        /// <summary>The text on the display, empty once its time is up.</summary>
        public String Display
        {
            get { return DateTime.Now < DisplayUntil ? DisplayText : ""; }
        }
        public bool DatabaseIconShown
        {
            get { return DateTime.Now < IconUntil; }
        }
        public byte[] FirmwareImage
        {
            get { return Firmware.ToArray(); }
        }

        /// <summary>
        /// Binds UDP on ip:udpPort, connects from ip to the host's Port + 1 and announces itself.
        /// </summary>
        public void Start(String ip, int udpPort, String hostIp, int hostPort)
        {
            Own = new IPEndPoint(IPAddress.Parse(ip), udpPort);
            Host = new IPEndPoint(IPAddress.Parse(hostIp), hostPort);
            Udp = new UdpClient(Own);
            new Thread(() =>
            {
                while (true)
                {
                    IPEndPoint from = null;
                    byte[] frame = Udp.Receive(ref from);
                    byte[] reply = Answer(frame, out bool restart);
                    if (reply != null)
                        Udp.Send(reply, reply.Length, from);
                    if (restart)
                        Restart();
                }
            }) { IsBackground = true }.Start();
            Connect();
        }
        private void Connect()
        {
            Tcp = new TcpClient(new IPEndPoint(Own.Address, 0));
            Tcp.Connect(Host.Address, Host.Port + 1);
            NetworkStream stream = TcpStream = Tcp.GetStream();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        byte[] reply = Answer(CUDP.ReadFrame(stream), out bool restart);
                        if (reply != null)
                            lock (stream)
                                stream.Write(reply);
                        if (restart)
                            Restart();
                    }
                }
                catch (Exception) { }   // the connection closed
            }) { IsBackground = true }.Start();
            Call(Cmd.Online, CUDP.Pack(w => w.Write(Serial)));
        }
        /// <summary>Goes away from the host: closes its TCP connection.</summary>
        public void Disconnect()
        {
            Tcp.Close();
        }
        private void Restart()
        {
            Disconnect();
            Connect();
        }
        private void Call(Cmd command, byte[] payload)
        {
            byte[] frame = CUDP.Frame(0, command, Result.Success, payload);
            if (Protocol == CUDP.ProtocolType.UDP)
                Udp.Send(frame, frame.Length, Host);
            else
                lock (TcpStream)
                    TcpStream.Write(frame);
        }

        /// <summary>A person clocks in (or out) with a card at the given time.</summary>
        public void ClockIn(long CardID, DateTime at, byte EntryType, byte ReaderType)
        {
            lock (this)
                Log.Add(new Record { CardID = CardID, Time = at.AddTicks(-(at.Ticks % TimeSpan.TicksPerSecond)), EntryType = EntryType, ReaderType = ReaderType });
        }
        /// <summary>
        /// Server mode: asks the host about a card and waits for its answer; returns what the
        /// display then shows, or null when the host did not answer within timeout ms.
        /// </summary>
        public String AskHost(CUDP.ServerModeCommand command, long CardID, int timeout)
        {
            HostAnswer = new TaskCompletionSource<String>();
            Call(Cmd.ServerModeRequest, CUDP.Pack(w => { w.Write((byte)command); w.Write(CardID); }));
            return HostAnswer.Task.Wait(timeout) ? HostAnswer.Task.Result : null;
        }

        private byte[] Answer(byte[] frame, out bool restart)
        {
            restart = false;
            if (!CUDP.ParseFrame(frame, out int counter, out Cmd command, out Result _, out byte[] payload)
                || Interlocked.Decrement(ref RepliesLeft) < 0)
                return null;
            MemoryStream reply = new MemoryStream();
            Result result;
            lock (this)
            {
                try
                {
                    result = Execute(command, payload, CUDP.Read(payload), new BinaryWriter(reply, Encoding.UTF8));
                }
                catch (Exception)   // a value it cannot take (30 February) or a payload cut short
                {
                    result = Result.Failed;
                }
            }
            restart = command == Cmd.ResetHardware;
            return CUDP.Frame(counter, command, result, result == Result.Success ? reply.ToArray() : new byte[0]);
        }
        private void Show(String text, int seconds)
        {
            DisplayText = text;
            DisplayUntil = DateTime.Now.AddSeconds(seconds);
        }
        private static void WriteBytes(BinaryWriter w, byte[] data)
        {
            w.Write(data.Length);
            w.Write(data);
        }
        private Result WriteBlock<T>(BinaryWriter w, BinaryReader r, IEnumerable<T> items, Action<T> write)
        {
            int block = r.ReadInt32();
            List<T> all = items.ToList();
            List<T> page = all.Skip(block * BlockSize).Take(BlockSize).ToList();
            w.Write(all.Count > (block + 1) * BlockSize);
            w.Write(page.Count);
            page.ForEach(write);
            return Result.Success;
        }
        private IEnumerable<Record> Records(BinaryReader r)
        {
            bool onlyUnmarked = r.ReadBoolean();
            DateTime from = new DateTime(r.ReadInt64()), to = new DateTime(r.ReadInt64());
            return Log.Where(x => x.Time >= from && x.Time <= to && !(onlyUnmarked && x.Marked)).OrderBy(x => x.Time).ToList();
        }
        private static Result Found(bool found)
        {
            return found ? Result.Success : Result.Failed;
        }
        /// <summary>Message frames are read in layout version 1 only.</summary>
        private static bool Version1(BinaryReader r)
        {
            return r.ReadByte() == 1;
        }

        private Result Execute(Cmd command, byte[] payload, BinaryReader r, BinaryWriter w)
        {
            switch (command)
            {
                case Cmd.GetTime:
                    DateTime now = Now;
                    w.Write(now.Hour); w.Write(now.Minute); w.Write(now.Second);
                    return Result.Success;
                case Cmd.SetTime:
                    DateTime time = new DateTime(1, 1, 1, r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
                    ClockOffset = Now.Date + time.TimeOfDay - DateTime.Now;
                    return Result.Success;
                case Cmd.GetDate:
                    w.Write(Now.Year); w.Write(Now.Month); w.Write(Now.Day);
                    return Result.Success;
                case Cmd.SetDate:
                    DateTime date = new DateTime(r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
                    ClockOffset = date + Now.TimeOfDay - DateTime.Now;
                    return Result.Success;

                case Cmd.GetSoftwareVersion:
                    w.Write(SoftwareVersion);
                    return Result.Success;
                case Cmd.GetSensorVersion:
                    w.Write(SensorVersion);
                    return Result.Success;
                case Cmd.GetSerialNumber:
                case Cmd.Search:
                    w.Write(Serial);
                    return Result.Success;
                case Cmd.SetSerialNumber:
                    Serial = Encoding.UTF8.GetString(payload);
                    return Result.Success;

                case Cmd.InvalidateFirmware:
                    Firmware = new MemoryStream();
                    return Result.Success;
                case Cmd.FirmwareUpdate:
                    Firmware.Position = r.ReadInt64();
                    Firmware.Write(r.ReadBytes(r.ReadInt32()));
                    return Result.Success;
                case Cmd.FirmwareValidation:
                    byte crc = r.ReadByte();
                    byte[] image = FirmwareImage[..(int)(r.ReadInt64() + 1)];
                    return Found(Crc8(image) == crc);
                case Cmd.ResetHardware:
                    return Result.Success;
                case Cmd.FactoryDefault:
                    Settings.Clear();
                    return Result.Success;

                case Cmd.SetSetting:
                    Settings[(CUDP.SystemVariable)r.ReadByte()] = r.ReadBytes(r.ReadInt32());
                    return Result.Success;
                case Cmd.GetSetting:
                    bool set = Settings.TryGetValue((CUDP.SystemVariable)r.ReadByte(), out byte[] value);
                    if (set)
                        WriteBytes(w, value);
                    return Found(set);
                case Cmd.SendVariables:
                    var variables = new List<(CUDP.SystemVariable, byte[])>();
                    while (r.BaseStream.Position < payload.Length)
                    {
                        CUDP.SystemVariable variable = (CUDP.SystemVariable)r.ReadByte();
                        int length = r.ReadByte();
                        byte[] bytes = r.ReadBytes(length);
                        if (bytes.Length != length)
                            return Result.Failed;
                        variables.Add((variable, bytes));
                    }
                    foreach (var (variable, bytes) in variables)
                        Settings[variable] = bytes;
                    return Result.Success;
                case Cmd.SetRelay:
                    Relays[payload[0]] = payload[1];
                    return Result.Success;
                case Cmd.ShowMessage:
                    int seconds = r.ReadInt32();
                    Show(r.ReadString(), seconds);
                    return Result.Success;
                case Cmd.ShowDatabaseIcon:
                    IconUntil = DateTime.Now.AddSeconds(payload[0]);
                    return Result.Success;

                case Cmd.AddUser:
                    Users[r.ReadInt64()] = r.ReadString();
                    return Result.Success;
                case Cmd.GetUser:
                    long card = r.ReadInt64();
                    bool known = Users.TryGetValue(card, out String name);
                    if (known)
                    {
                        w.Write(card); w.Write(name);
                    }
                    return Found(known);
                case Cmd.DeleteUser:
                    return Found(Users.Remove(r.ReadInt64()));
                case Cmd.DeleteAllUsers:
                    Users.Clear();
                    return Result.Success;
                case Cmd.GetUsersCount:
                    w.Write(Users.Count);
                    return Result.Success;
                case Cmd.GetUserList:
                    return WriteBlock(w, r, Users.OrderBy(u => u.Key), u => { w.Write(u.Key); w.Write(u.Value); });

                case Cmd.SendFingerprint:
                case Cmd.SendFingerprintNew:
                case Cmd.SendFingerprintNewDB:
                    bool overwrite = r.ReadBoolean();
                    byte part = r.ReadByte(), parts = r.ReadByte();
                    if (part == 0)
                        PendingTemplate = new MemoryStream();
                    PendingTemplate.Write(r.ReadBytes(r.ReadInt32()));
                    if (part < parts - 1)
                        return Result.Success;
                    byte[] template = PendingTemplate.ToArray();
                    long owner = CUDP.Read(template).ReadInt64();
                    if (!overwrite && Templates.ContainsKey(owner))
                        return Result.Failed;
                    Templates[owner] = template;
                    return Result.Success;
                case Cmd.GetFingerprint:
                    bool has = Templates.TryGetValue(r.ReadInt64(), out byte[] stored);
                    if (has)
                        WriteBytes(w, stored);
                    return Found(has);
                case Cmd.GetFingerprintList:
                    return WriteBlock(w, r, Templates.Keys.OrderBy(k => k), w.Write);
                case Cmd.DeleteFingerprint:
                    return Found(Templates.Remove(r.ReadInt64()));
                case Cmd.DeleteAllFingerprints:
                    Templates.Clear();
                    return Result.Success;
                case Cmd.GetMinutiae:
                    if (FingerMinutiae != null)
                        WriteBytes(w, FingerMinutiae);
                    return Found(FingerMinutiae != null);
                case Cmd.GetImage:
                    if (FingerImage != null)
                        WriteBytes(w, FingerImage);
                    return Found(FingerImage != null);
                case Cmd.GetCardID:
                    if (CardOnReader != null)
                        w.Write(CardOnReader.Value);
                    return Found(CardOnReader != null);

                case Cmd.AddUserMessage:
                    if (!Version1(r))
                        return Result.Failed;
                    Messages[r.ReadInt64()] = r.ReadString();
                    return Result.Success;
                case Cmd.AddGroupMessage:
                    if (!Version1(r))
                        return Result.Failed;
                    String text = r.ReadString();
                    for (int n = r.ReadInt32(); n > 0; n--)
                        Messages[r.ReadInt64()] = text;
                    return Result.Success;
                case Cmd.DeleteAllUserMessages:
                    if (!Version1(r))
                        return Result.Failed;
                    Messages.Clear();
                    return Result.Success;
                case Cmd.SetRegisteredTo:
                    if (!Version1(r))
                        return Result.Failed;
                    RegisteredTo = r.ReadString();
                    return Result.Success;

                case Cmd.GetRecords:
                    return WriteBlock(w, r, Records(r), x =>
                    {
                        w.Write(x.CardID); w.Write(x.Time.Ticks); w.Write(x.EntryType); w.Write(x.ReaderType); w.Write(x.Marked);
                    });
                case Cmd.GetRecordsCount:
                    w.Write((long)Records(r).Count());
                    return Result.Success;
                case Cmd.MarkRecord:
                    long who = r.ReadInt64();
                    DateTime when = new DateTime(r.ReadInt64());
                    byte entry = r.ReadByte(), reader = r.ReadByte();
                    Record record = Log.FirstOrDefault(x => x.CardID == who && x.Time == when && x.EntryType == entry && x.ReaderType == reader);
                    if (record != null)
                        record.Marked = true;
                    return Found(record != null);

                case Cmd.ServerModeResult:
                    r.ReadByte();
                    bool authorized = r.ReadBoolean();
                    r.ReadInt64();
                    Show((authorized ? "Access granted: " : "Access denied: ") + r.ReadString(), 5);
                    HostAnswer?.TrySetResult(Display);
                    return Result.Success;
            }
            return Result.Failed;
        }
        /// <summary>CRC-8, polynomial 0x07, starting at 0, as the README gives it.</summary>
        public static byte Crc8(byte[] data)
        {
            byte crc = 0;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (byte)((crc & 0x80) != 0 ? (crc << 1) ^ 0x07 : crc << 1);
            }
            return crc;
        }
    }
}
