using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace VelteVia
{
    /// <summary>
    /// One command to one terminal. CCommands fills the public fields and calls one method; the
    /// method packs its arguments into one frame and hands it to Transact, the only place that
    /// sends, waits and retries. A frame is [counter u16][command byte][result byte][length i32]
    /// [payload]: integers little-endian, text as BinaryWriter writes it (UTF-8 behind a 7-bit
    /// length), byte arrays behind an i32 length.
    /// </summary>
    public class CUDP
    {
        /// <summary>
        /// Success and Failed come from the terminal. Timeout: no answer after 1 + GlobalRetryCount
        /// sends. NotWaited: sent once with IsBlocking false. NoConnection: nothing to send on.
        /// </summary>
        public enum ResultCode : byte { Success, Failed, Timeout, NotWaited, NoConnection }
        public enum ProtocolType { UDP, TCP }
        public enum SystemVariable : byte { DateType = 1, Culture, RejectDuplicateCardIDTimeout, FingerPrintSensorAutoSense, MenuPassword }
        /// <summary>
        /// What a terminal in server mode asks the host about a card: may it enter, or leave.
        /// </summary>
        public enum ServerModeCommand : byte { Entry = 1, Exit }
        /// <summary>
        /// The command byte of a frame. Online and ServerModeRequest are the terminal's own calls.
        /// </summary>
        public enum Command : byte
        {
            GetTime = 1, SetTime, GetDate, SetDate, GetSoftwareVersion, GetSensorVersion, GetSerialNumber,
            SetSerialNumber, Search, InvalidateFirmware, FirmwareUpdate, FirmwareValidation, ResetHardware,
            FactoryDefault, SetSetting, GetSetting, SendVariables, SetRelay, ShowMessage, ShowDatabaseIcon,
            AddUser, GetUser, DeleteUser, DeleteAllUsers, GetUsersCount, GetUserList, SendFingerprint,
            SendFingerprintNew, SendFingerprintNewDB, GetFingerprint, GetFingerprintList, DeleteFingerprint,
            DeleteAllFingerprints, GetMinutiae, GetImage, GetCardID, AddUserMessage, AddGroupMessage,
            DeleteAllUserMessages, SetRegisteredTo, GetRecords, GetRecordsCount, MarkRecord, ServerModeResult,
            Online, ServerModeRequest
        }

        public int CommandCounter;
        public bool IsBlocking;
        public int BlockingTimeout;
        public String DeviceIP;
        public int DevicePort;
        public int FP_Operation_Delay;
        public int GlobalRetryCount;

        private static readonly byte[] NoData = new byte[0];
        private readonly Object ReplyLock = new Object();
        private readonly ManualResetEventSlim ReplyArrived = new ManualResetEventSlim(false);
        private Command? WaitingFor;
        private readonly List<(String Ip, ResultCode Result, byte[] Payload)> Replies = new List<(String, ResultCode, byte[])>();

        public static byte[] Pack(Action<BinaryWriter> write)
        {
            MemoryStream stream = new MemoryStream();
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
                write(writer);
            return stream.ToArray();
        }
        public static BinaryReader Read(byte[] payload)
        {
            return new BinaryReader(new MemoryStream(payload), Encoding.UTF8);
        }
        public static byte[] Frame(int counter, Command command, ResultCode result, byte[] payload)
        {
            return Pack(w => { w.Write((ushort)counter); w.Write((byte)command); w.Write((byte)result); w.Write(payload.Length); w.Write(payload); });
        }
        /// <summary>
        /// False when the bytes are not one whole frame.
        /// </summary>
        public static bool ParseFrame(byte[] frame, out int counter, out Command command, out ResultCode result, out byte[] payload)
        {
            counter = 0; command = 0; result = 0; payload = null;
            if (frame.Length < 8 || BinaryPrimitives.ReadInt32LittleEndian(frame.AsSpan(4)) != frame.Length - 8)
                return false;
            counter = BinaryPrimitives.ReadUInt16LittleEndian(frame);
            command = (Command)frame[2];
            result = (ResultCode)frame[3];
            payload = frame[8..];
            return true;
        }
        /// <summary>
        /// Reads one whole frame from a TCP stream; throws when the stream ends.
        /// </summary>
        public static byte[] ReadFrame(Stream stream)
        {
            byte[] header = new byte[8];
            stream.ReadExactly(header);
            byte[] frame = new byte[8 + BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
            header.CopyTo(frame, 0);
            stream.ReadExactly(frame, 8, frame.Length - 8);
            return frame;
        }

        /// <summary>
        /// UDPReceiver hands over a reply whose counter is this slot's. It is kept only while the
        /// slot waits for that command from DeviceIP (a search takes answers from any IP).
        /// </summary>
        internal void Deliver(String ip, Command command, ResultCode result, byte[] payload)
        {
            lock (ReplyLock)
            {
                if (WaitingFor != command || (ip != DeviceIP && command != Command.Search))
                    return;
                Replies.Add((ip, result, payload));
                ReplyArrived.Set();
            }
        }
        /// <summary>
        /// Sends the frame by CCommands.Protocol, then waits up to BlockingTimeout for the answer,
        /// sending again up to GlobalRetryCount times. A search waits the whole BlockingTimeout to
        /// hear every terminal. reply reads the answer's payload.
        /// </summary>
        private ResultCode Transact(Command command, byte[] payload, out BinaryReader reply)
        {
            reply = null;
            byte[] frame = Frame(CommandCounter, command, ResultCode.Success, payload);
            for (int send = 0; send <= GlobalRetryCount; send++)
            {
                lock (ReplyLock)
                {
                    WaitingFor = IsBlocking ? command : null;
                    Replies.Clear();
                    ReplyArrived.Reset();
                }
                if (!Send(frame))
                    return ResultCode.NoConnection;
                if (!IsBlocking)
                    return ResultCode.NotWaited;
                if (command == Command.Search)
                    Thread.Sleep(BlockingTimeout);
                else
                    ReplyArrived.Wait(BlockingTimeout);
                lock (ReplyLock)
                {
                    if (Replies.Count > 0)
                    {
                        WaitingFor = null;
                        reply = Read(Replies[0].Payload);
                        return Replies[0].Result;
                    }
                }
            }
            return ResultCode.Timeout;
        }
        private ResultCode Transact(Command command, byte[] payload)
        {
            return Transact(command, payload, out _);
        }
        private bool Send(byte[] frame)
        {
            if (CCommands.Protocol == ProtocolType.TCP)
                return CTCP.Send(DeviceIP, frame);
            if (UDPReceiver.Socket == null)
                return false;
            try
            {
                UDPReceiver.Socket.Send(frame, frame.Length, DeviceIP, DevicePort);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// A list that comes in numbered blocks: asks for block after block from StartFromBlock,
        /// pausing FP_Operation_Delay ms before each further request, until the terminal says no
        /// more follow. NextBlock is the block to ask for to go on from here.
        /// </summary>
        private ResultCode GetBlocks(Command command, byte[] filter, List<String> data, int StartFromBlock, out int NextBlock, Func<BinaryReader, String> record)
        {
            for (NextBlock = StartFromBlock; ; NextBlock++)
            {
                if (NextBlock > StartFromBlock)
                    Thread.Sleep(FP_Operation_Delay);
                int block = NextBlock;
                ResultCode res = Transact(command, Pack(w => { w.Write(filter); w.Write(block); }), out BinaryReader r);
                if (res != ResultCode.Success)
                    return res;
                bool more = r.ReadBoolean();
                for (int n = r.ReadInt32(); n > 0; n--)
                    data.Add(record(r));
                if (!more)
                {
                    NextBlock++;
                    return res;
                }
            }
        }
        private static void WriteUser(BinaryWriter w, clsUserInfo UserData)
        {
            w.Write(UserData.CardID);
            w.Write(UserData.Name);
        }
        /// <summary>
        /// A command whose answer is one byte array; Data stays null unless it succeeds.
        /// </summary>
        private ResultCode GetBytes(Command command, byte[] payload, out byte[] Data)
        {
            Data = null;
            ResultCode res = Transact(command, payload, out BinaryReader r);
            if (res == ResultCode.Success)
                Data = r.ReadBytes(r.ReadInt32());
            return res;
        }

        public ResultCode GetTime(ref int Hour, ref int Min, ref int Sec)
        {
            ResultCode res = Transact(Command.GetTime, NoData, out BinaryReader r);
            if (res == ResultCode.Success)
            {
                Hour = r.ReadInt32();
                Min = r.ReadInt32();
                Sec = r.ReadInt32();
            }
            return res;
        }
        public ResultCode SetTime(int Hour, int Min, int Sec)
        {
            return Transact(Command.SetTime, Pack(w => { w.Write(Hour); w.Write(Min); w.Write(Sec); }));
        }
        public ResultCode GetDate(ref int Year, ref int Month, ref int Day)
        {
            ResultCode res = Transact(Command.GetDate, NoData, out BinaryReader r);
            if (res == ResultCode.Success)
            {
                Year = r.ReadInt32();
                Month = r.ReadInt32();
                Day = r.ReadInt32();
            }
            return res;
        }
        public ResultCode SetDate(int Year, int Month, int Day, int WeekDay)
        {
            return Transact(Command.SetDate, Pack(w => { w.Write(Year); w.Write(Month); w.Write(Day); w.Write(WeekDay); }));
        }
        public ResultCode GetDateType(ref byte DateType)
        {
            ResultCode res = GetSetting(SystemVariable.DateType, out byte[] data);
            if (res == ResultCode.Success)
                DateType = data[0];
            return res;
        }
        public ResultCode SetDateType(byte DateType)
        {
            return SetSetting(SystemVariable.DateType, new byte[] { DateType });
        }
        public ResultCode GetCulture(ref int Culture)
        {
            ResultCode res = GetSetting(SystemVariable.Culture, out byte[] data);
            if (res == ResultCode.Success)
                Culture = BinaryPrimitives.ReadInt32LittleEndian(data);
            return res;
        }
        public ResultCode SetCulture(int Culture)
        {
            return SetSetting(SystemVariable.Culture, Pack(w => w.Write(Culture)));
        }

        private ResultCode GetText(Command command, ref String Text)
        {
            ResultCode res = Transact(command, NoData, out BinaryReader r);
            if (res == ResultCode.Success)
                Text = r.ReadString();
            return res;
        }
        public ResultCode GetSoftwareVersion(ref String Version)
        {
            return GetText(Command.GetSoftwareVersion, ref Version);
        }
        public ResultCode GetFingerprintSensorVersion(ref String Version)
        {
            return GetText(Command.GetSensorVersion, ref Version);
        }
        public ResultCode GetSerialNumber(ref String Serial)
        {
            return GetText(Command.GetSerialNumber, ref Serial);
        }
        /// <summary>
        /// data is the serial number's text in UTF-8, all of it, with no length or terminator.
        /// </summary>
        public ResultCode SendSerialNo(byte[] data)
        {
            return Transact(Command.SetSerialNumber, data);
        }
        /// <summary>
        /// One entry "IP,serial number" for each terminal that answered at DeviceIP:DevicePort
        /// (a broadcast address reaches several) within BlockingTimeout.
        /// </summary>
        public ResultCode SearchDevice(out List<String> data)
        {
            data = new List<String>();
            ResultCode res = Transact(Command.Search, NoData);
            lock (ReplyLock)
                foreach (var reply in Replies)
                    data.Add(reply.Ip + "," + Read(reply.Payload).ReadString());
            return res;
        }

        public ResultCode InvalidateFirmware()
        {
            return Transact(Command.InvalidateFirmware, NoData);
        }
        public ResultCode FirmwareUpdate(byte[] data, long offset)
        {
            return Transact(Command.FirmwareUpdate, Pack(w => { w.Write(offset); w.Write(data.Length); w.Write(data); }));
        }
        /// <summary>
        /// CRC is the image's CRC-8 up to and including LastFlashAddress, the offset of its last
        /// byte; the README says how to compute it. The terminal checks it.
        /// </summary>
        public ResultCode SendFirmwareValidation(byte CRC, long LastFlashAddress)
        {
            return Transact(Command.FirmwareValidation, Pack(w => { w.Write(CRC); w.Write(LastFlashAddress); }));
        }
        public ResultCode ResetHardware()
        {
            return Transact(Command.ResetHardware, NoData);
        }
        public ResultCode FactoryDefault()
        {
            return Transact(Command.FactoryDefault, NoData);
        }

        public ResultCode SetSetting(SystemVariable SystemVariable, byte[] Data)
        {
            return Transact(Command.SetSetting, Pack(w => { w.Write((byte)SystemVariable); w.Write(Data.Length); w.Write(Data); }));
        }
        public ResultCode GetSetting(SystemVariable SystemVariable, out byte[] data)
        {
            return GetBytes(Command.GetSetting, new byte[] { (byte)SystemVariable }, out data);
        }
        /// <summary>
        /// data holds several variables one after another, each as [SystemVariable byte]
        /// [length byte][that many bytes of value]. The terminal keeps all of them or none.
        /// </summary>
        public ResultCode SendVariables(byte[] data)
        {
            return Transact(Command.SendVariables, data);
        }
        public ResultCode SetRejectDuplicateCardIDTimeout(byte Value)
        {
            return SetSetting(SystemVariable.RejectDuplicateCardIDTimeout, new byte[] { Value });
        }
        public ResultCode GetRejectDuplicateCardIDTimeout(ref byte RejectDuplicateCardIDTimeout)
        {
            ResultCode res = GetSetting(SystemVariable.RejectDuplicateCardIDTimeout, out byte[] data);
            if (res == ResultCode.Success)
                RejectDuplicateCardIDTimeout = data[0];
            return res;
        }
        public ResultCode SetFingerPrintSensorAutoSense(byte AutoSense)
        {
            return SetSetting(SystemVariable.FingerPrintSensorAutoSense, new byte[] { AutoSense });
        }
        public ResultCode SetMenuPassword(string Pass)
        {
            return SetSetting(SystemVariable.MenuPassword, Encoding.UTF8.GetBytes(Pass));
        }
        public ResultCode SetRelay(byte RelayID, byte Value)
        {
            return Transact(Command.SetRelay, new byte[] { RelayID, Value });
        }
        /// <summary>
        /// timeout is how many seconds the terminal shows the text.
        /// </summary>
        public ResultCode ShowMessage(String Message, int timeout)
        {
            return Transact(Command.ShowMessage, Pack(w => { w.Write(timeout); w.Write(Message); }));
        }
        public ResultCode ShowDatabaseIcon(byte timeout)
        {
            return Transact(Command.ShowDatabaseIcon, new byte[] { timeout });
        }

        public ResultCode AddUserInfo(clsUserInfo UserData)
        {
            return Transact(Command.AddUser, Pack(w => WriteUser(w, UserData)));
        }
        public ResultCode GetUserInfo(long CardID, ref clsUserInfo UserData)
        {
            ResultCode res = Transact(Command.GetUser, Pack(w => w.Write(CardID)), out BinaryReader r);
            if (res == ResultCode.Success)
                UserData = new clsUserInfo { CardID = r.ReadInt64(), Name = r.ReadString() };
            return res;
        }
        public ResultCode DeleteUserInfo(long CardID)
        {
            return Transact(Command.DeleteUser, Pack(w => w.Write(CardID)));
        }
        public ResultCode DeleteAllUsersInfo()
        {
            return Transact(Command.DeleteAllUsers, NoData);
        }
        public ResultCode GetUsersCount(ref int UsersCount)
        {
            ResultCode res = Transact(Command.GetUsersCount, NoData, out BinaryReader r);
            if (res == ResultCode.Success)
                UsersCount = r.ReadInt32();
            return res;
        }
        /// <summary>
        /// One entry "CardID,Name" for each user.
        /// </summary>
        public ResultCode GetUserList(out List<String> data)
        {
            data = new List<String>();
            return GetBlocks(Command.GetUserList, NoData, data, 0, out _, r => r.ReadInt64() + "," + r.ReadString());
        }

        /// <summary>
        /// data is [card ID i64][template]. It goes in Parts frames, which the terminal joins;
        /// Overwrite lets it replace a template that the terminal already holds for that card,
        /// which it refuses otherwise.
        /// </summary>
        public ResultCode SendFingerprint(byte[] data, bool Overwrite, int Parts)
        {
            return SendTemplate(Command.SendFingerprint, data, Overwrite, Parts);
        }
        public ResultCode SendFingerprintNew(byte[] data, bool Overwrite, int Parts)
        {
            return SendTemplate(Command.SendFingerprintNew, data, Overwrite, Parts);
        }
        public ResultCode SendFingerprintNewDB(byte[] data, bool Overwrite, int Parts)
        {
            return SendTemplate(Command.SendFingerprintNewDB, data, Overwrite, Parts);
        }
        private ResultCode SendTemplate(Command command, byte[] data, bool Overwrite, int Parts)
        {
            int size = (data.Length + Parts - 1) / Parts;
            ResultCode res = ResultCode.Success;
            for (int part = 0; part < Parts && res == ResultCode.Success; part++)
            {
                if (part > 0)
                    Thread.Sleep(FP_Operation_Delay);
                int from = Math.Min(part * size, data.Length);
                int count = Math.Min(size, data.Length - from);
                res = Transact(command, Pack(w => { w.Write(Overwrite); w.Write((byte)part); w.Write((byte)Parts); w.Write(count); w.Write(data, from, count); }));
            }
            return res;
        }
        public ResultCode GetOneFingerPrint(long CardID, ref byte[] FP_Data)
        {
            ResultCode res = GetBytes(Command.GetFingerprint, Pack(w => w.Write(CardID)), out byte[] data);
            if (res == ResultCode.Success)
                FP_Data = data;
            return res;
        }
        /// <summary>
        /// One entry, the card ID, for each card that has a template.
        /// </summary>
        public ResultCode GetFingerPrintList(out List<String> data)
        {
            data = new List<String>();
            return GetBlocks(Command.GetFingerprintList, NoData, data, 0, out _, r => r.ReadInt64().ToString());
        }
        public ResultCode DeleteOneFingerPrint(long CardID)
        {
            return Transact(Command.DeleteFingerprint, Pack(w => w.Write(CardID)));
        }
        public ResultCode DeleteAllFingerPrints()
        {
            return Transact(Command.DeleteAllFingerprints, NoData);
        }
        public ResultCode GetMinutiae(out byte[] Data)
        {
            return GetBytes(Command.GetMinutiae, NoData, out Data);
        }
        public ResultCode GetImage(out byte[] Data)
        {
            return GetBytes(Command.GetImage, NoData, out Data);
        }
        public ResultCode GetCardID(out String CardID)
        {
            CardID = null;
            ResultCode res = Transact(Command.GetCardID, NoData, out BinaryReader r);
            if (res == ResultCode.Success)
                CardID = r.ReadInt64().ToString();
            return res;
        }

        /// <summary>
        /// ProtocolVersion is the layout of the message frame, sent as its first byte; the
        /// terminal refuses a version it does not read. CCommands speaks version 1.
        /// </summary>
        public ResultCode ProtocolAddUserMessage(long CardID, String msg, int ProtocolVersion)
        {
            return Transact(Command.AddUserMessage, Pack(w => { w.Write((byte)ProtocolVersion); w.Write(CardID); w.Write(msg); }));
        }
        public ResultCode ProtocolAddGroupMessage(clsGroupMessage Gmsg, int ProtocolVersion)
        {
            return Transact(Command.AddGroupMessage, Pack(w =>
            {
                w.Write((byte)ProtocolVersion);
                w.Write(Gmsg.Message);
                w.Write(Gmsg.CardIDs.Count);
                foreach (long CardID in Gmsg.CardIDs)
                    w.Write(CardID);
            }));
        }
        public ResultCode ProtocolDeleteAllUserMessages(int ProtocolVersion)
        {
            return Transact(Command.DeleteAllUserMessages, new byte[] { (byte)ProtocolVersion });
        }
        public ResultCode ProtocolSetRegisteredTo(String msg, int ProtocolVersion)
        {
            return Transact(Command.SetRegisteredTo, Pack(w => { w.Write((byte)ProtocolVersion); w.Write(msg); }));
        }

        private static byte[] LogFilter(bool OnlyUnMarked, DateTime FromDate, DateTime ToDate)
        {
            return Pack(w => { w.Write(OnlyUnMarked); w.Write(FromDate.Ticks); w.Write(ToDate.Ticks); });
        }
        /// <summary>
        /// One entry "CardID,yyyy-MM-dd HH:mm:ss,EntryType,ReaderType,Marked (0 or 1)" for each
        /// record from FromDate to ToDate, both included.
        /// </summary>
        public ResultCode GetAllInOutData(bool OnlyUnMarked, DateTime FromDate, DateTime ToDate, out List<String> data, int StartFromBlock, out int LastDownloadedBlock)
        {
            data = new List<String>();
            return GetBlocks(Command.GetRecords, LogFilter(OnlyUnMarked, FromDate, ToDate), data, StartFromBlock, out LastDownloadedBlock,
                r => String.Format(CultureInfo.InvariantCulture, "{0},{1:yyyy-MM-dd HH:mm:ss},{2},{3},{4}",
                                   r.ReadInt64(), new DateTime(r.ReadInt64()), r.ReadByte(), r.ReadByte(), r.ReadBoolean() ? 1 : 0));
        }
        public ResultCode GetRecordsCount(bool OnlyUnmarked, DateTime FromDate, DateTime ToDate, ref long RecordsCount)
        {
            ResultCode res = Transact(Command.GetRecordsCount, LogFilter(OnlyUnmarked, FromDate, ToDate), out BinaryReader r);
            if (res == ResultCode.Success)
                RecordsCount = r.ReadInt64();
            return res;
        }
        public ResultCode MarkRecord(long CardID, DateTime RecordDateTime, byte EntryType, byte ReaderType)
        {
            return Transact(Command.MarkRecord, Pack(w => { w.Write(CardID); w.Write(RecordDateTime.Ticks); w.Write(EntryType); w.Write(ReaderType); }));
        }

        /// <summary>
        /// The host's answer to a terminal's server-mode request: the terminal shows the decision
        /// and the user's name.
        /// </summary>
        public ResultCode ServerModeSendResultToDevice(ServerModeCommand command, bool authorized, clsUserInfo UserData)
        {
            return Transact(Command.ServerModeResult, Pack(w => { w.Write((byte)command); w.Write(authorized); WriteUser(w, UserData); }));
        }
    }
}
