/*
 * Runs requests against devices addressed by IP and port, with one public method per request and
 * one CUDP object doing the work for each call. Constructing a CCommands fills the shared CUDP
 * array, starts a UDPReceiver on the given port, and creates a CTCP on the next port that is
 * linked to that receiver. Every command method follows the same order. It waits for and takes the
 * IP's flag in CTCP.locks_dic, draws the next slot index from a locked static counter, and puts a
 * fresh CUDP carrying the caller's settings into that slot. It then calls one CUDP method and
 * clears the flag before returning that method's ResultCode. The array, the counter and its lock
 * are static, so every instance shares one slot numbering.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace VelteVia
{
    public class CCommands
    {
        /// <summary>
        /// This sets both the highest slot index and the wrap point of the counter. The array is
        /// declared one larger, so it has 10001 slots, indexed 0 through 10000. Both the array size
        /// and GetNewCommandCounter read this constant, so changing it keeps them in step.
        /// </summary>
        private const int MaxConcurentTasks = 10000;
        /// <summary>
        /// This is static, like the array it indexes and the CCLock that guards it, so two
        /// CCommands objects never hand out the same slot index.
        /// </summary>
        public static int CC = 0;
        /// <summary>
        /// Each command copies this static into its new CUDP while setting it up. A change made
        /// here affects commands set up afterwards in every instance, but not a command already
        /// running. GetUserList is the one method that passes 0 instead.
        /// </summary>
        public static int FP_Operation_Delay = 2;
        public static CUDP.ProtocolType Protocol = CUDP.ProtocolType.TCP;
        /// <summary>
        /// This is static, so one lock serialises counter updates across all instances.
        /// </summary>
        private static Object CCLock = new Object();

        /// <summary>
        /// The index comes from GetNewCommandCounter. Each command's CUDP also stores its own index
        /// in CommandCounter, so the value held by the object equals its position in this array.
        /// </summary>
        public static CUDP[] UDPCommandArray = new CUDP[MaxConcurentTasks+1];     //this is static syrilin data

        /// <summary>
        /// Unlike the array, each instance has its own receiver. The constructor starts listening
        /// on it and hands the same object to the CTCP it creates.
        /// </summary>
        private UDPReceiver UDPReceiver1 = new UDPReceiver();

        /// <summary>
        /// The constructor stores UDPListen's return value here and carries on whatever that value
        /// is, so callers have to read this flag themselves.
        /// </summary>
        public bool udp_is_initialized = false;
        /// <summary>
        /// This is copied from the CTCP object once its constructor has returned. Because bool is a
        /// value type, later changes to that object's flag do not show up here.
        /// </summary>
        public bool tcp_is_initialized = false;

        /// <summary>
        /// The constructor runs three steps in order: it fills the array, starts UDP on Port, then
        /// starts TCP on Port+1. For example, Port 4000 gives UDP on 4000 and TCP on 4001. OEH and
        /// SMEH go to the UDP listener, and TCPH goes to CTCP.
        /// </summary>
        public CCommands(int Port, UDPReceiver.OnlineEventHandler OEH, UDPReceiver.ServerModeEventHandler SMEH, VelteVia.CTCP.TcpEventHandler TCPH)
        {
            // This runs on every construction. Because the array is static, it fills only empty
            // slots, so a second CCommands leaves the commands of an earlier instance their slots.
            InitializeUDPCommandArray();
            // The online and server-mode handlers are passed through unchanged. The receiver's
            // success or failure comes back only as this bool.
            udp_is_initialized = UDPReceiver1.UDPListen(Port, OEH, SMEH);

            // The TCP port is always one above the UDP port. The addition is unchecked, so a Port
            // of int.MaxValue wraps around to int.MinValue.
            CTCP tcp = new CTCP(Port+1, TCPH);

            // This is assigned only after CTCP's constructor has finished, so code inside that
            // constructor does not yet see the receiver.
            tcp.UDPReceiverObject = UDPReceiver1;

            // The CTCP object lives only in this local variable. Its init flag is the one thing
            // this class keeps from it.
            tcp_is_initialized = tcp.tcp_is_initialized;
        }
        /// <summary>
        /// This fills every empty slot, 0 through MaxConcurentTasks inclusive, so no slot is ever
        /// null. The command methods still replace their slot with a new CUDP before use.
        /// </summary>
        private void InitializeUDPCommandArray()
        {
            // The bound MaxConcurentTasks + 1 makes the last index, 10000, part of the loop.
            for (int i = 0; i < MaxConcurentTasks + 1; i++)
            {
                // The null-coalescing assignment writes only into slots that are still null. A
                // slot that already holds a CUDP keeps it.
                UDPCommandArray[i] ??= new CUDP();
            }
        }
        /// <summary>
        /// Returns the next slot index. The value is incremented before it is read, so the first
        /// call after startup returns 1. The sequence runs 1, 2, ... 10000, then 0, 1 and so on.
        /// Increment, wrap and read all happen under CCLock, so within one pass two threads cannot
        /// receive the same number.
        /// </summary>
        private int GetNewCommandCounter()
        {
            lock (CCLock)
            {
                CC++;
                // This is the wrap step. When CC reaches 10001 it is set to 0, so the returned
                // index always lies inside the array.
                if (CC > MaxConcurentTasks)
                    CC = 0;
                return CC;
            }
        }
        /// <summary>
        /// This waits until the device's entry in CTCP.locks_dic is false and marks it true in the
        /// same step, so that only one command at a time runs against that IP. The entry must
        /// already exist.
        /// If DeviceIP has no key, the dictionary lookup throws, the empty catch swallows it, and
        /// the command goes ahead without waiting or marking anything.
        /// </summary>
        private void SetDeviceLock(String DeviceIP)
        {
            try
            {
                // The loop re-reads the flag continuously until it can turn it from false to true
                // in one step, so two callers cannot both take it. It does not sleep or yield
                // between reads.
                while (CTCP.locks_dic[DeviceIP] || !CTCP.locks_dic.TryUpdate(DeviceIP, true, false))
                    ;
            }
            catch { }
        }
        /// <summary>
        /// Returns res unchanged, which lets each command wrap its CUDP call in one return
        /// expression. C# evaluates that call as the argument first, so the device flag stays held
        /// for the whole CUDP call and is cleared only after it returns.
        /// </summary>
        private CUDP.ResultCode ReleaseDeviceLock(String DeviceIP, CUDP.ResultCode res)
        {
            try
            {
                // This writes false whether or not this caller set the flag. On a
                // ConcurrentDictionary, which the three-argument TryUpdate in SetDeviceLock points
                // to, indexer assignment also adds a missing key. A command for an IP that had no
                // entry therefore creates one, and later commands for that IP then wait on it.
                CTCP.locks_dic[DeviceIP] = false;
            }
            catch { }
            // A null DeviceIP makes the assignment throw. The empty catch swallows that, so the
            // caller still receives the CUDP result.
            return res;
        }
        /// <summary>
        /// Every command has this shape: take the device flag, take a slot, build and configure a
        /// CUDP, call one method on it, then release the flag. The methods below differ only in
        /// their parameters and in which CUDP method they call. Here Hour, Min and Sec are passed
        /// to CUDP.GetTime by ref.
        /// </summary>
        public CUDP.ResultCode GetTime(String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount, ref int Hour, ref int Min, ref int Sec)
        {
            // The flag is taken before a slot is drawn. A command waiting on a busy IP therefore
            // does not use up a counter value until the device is free.
            SetDeviceLock(DeviceIP);
            // This index names the slot for this call only. After 10001 more commands the counter
            // returns to it.
            int CommandCounter = GetNewCommandCounter();
            // A new CUDP replaces whatever the slot held, whether that came from
            // InitializeUDPCommandArray or from an earlier command. The array keeps no reference
            // to the previous object.
            UDPCommandArray[CommandCounter] = new CUDP();
            // The object is given its own slot number, matching the index used to store it.
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            // BlockingTimeout, like the retry count below, is copied without any check. A zero or
            // negative value reaches CUDP exactly as the caller gave it.
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            // The static is read at this moment. The new CUDP holds its own int copy, so changing
            // the static later does not affect this command.
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            // Because Hour, Min and Sec are ref parameters, whatever CUDP.GetTime writes reaches
            // the caller's variables. Any of them that the method does not assign keep the values
            // the caller passed in.
            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].GetTime(ref Hour, ref Min, ref Sec));
        }
        /// <summary>
        /// Same sequence as GetTime. Version is a ref string handed straight to
        /// CUDP.GetSoftwareVersion, so the caller's string changes only if that method assigns it.
        /// </summary>
        public CUDP.ResultCode GetSoftwareVersion(String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount, ref String Version)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].GetSoftwareVersion(ref Version));
        }
        /// <summary>
        /// This forwards to CUDP.GetFingerprintSensorVersion with the same ref handling. It uses
        /// the same per-IP flag as every other command, so it cannot overlap with
        /// GetSoftwareVersion or any other command for the same DeviceIP.
        /// </summary>
        public CUDP.ResultCode GetFingerprintSensorVersion(String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount, ref String Version)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].GetFingerprintSensorVersion(ref Version));
        }
        /// <summary>
        /// Serial is passed by ref to CUDP.GetSerialNumber. This wrapper adds no processing or
        /// validation of its own.
        /// </summary>
        public CUDP.ResultCode GetSerialNumber(String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount, ref String Serial)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].GetSerialNumber(ref Serial));
        }
        /// <summary>
        /// The data array is passed to CUDP.SendSerialNo by reference without being copied. A
        /// change made to it by another thread during the call is visible to CUDP. A null array is
        /// not checked here.
        /// </summary>
        public CUDP.ResultCode SendSerialNo(byte[] data, String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].SendSerialNo(data));
        }
        /// <summary>
        /// Only the connection settings reach CUDP. CUDP.InvalidateFirmware is called with no
        /// arguments.
        /// </summary>
        public CUDP.ResultCode InvalidateFirmware(String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].InvalidateFirmware());
        }
        /// <summary>
        /// Each call takes the device flag and a slot of its own and releases the flag on return. A
        /// caller sending many pieces therefore uses one counter value per piece, and another
        /// command for the same IP can run between two pieces. Data and offset are forwarded
        /// unchanged.
        /// </summary>
        public CUDP.ResultCode FirmwareUpdate(byte[] data, long offset, String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].FirmwareUpdate(data, offset));
        }
        /// <summary>
        /// CRC and LastFlashAddress are forwarded as given. Nothing in this class computes or
        /// checks the CRC, so the caller has to supply the value CUDP.SendFirmwareValidation
        /// expects.
        /// </summary>
        public CUDP.ResultCode SendFirmwareValidation(byte CRC, long LastFlashAddress, String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].SendFirmwareValidation(CRC, LastFlashAddress));
        }
        /// <summary>
        /// This is a parameterless CUDP call. Like every other command, it returns whatever
        /// ResultCode CUDP.ResetHardware produced.
        /// </summary>
        public CUDP.ResultCode ResetHardware(String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].ResetHardware());
        }
        /// <summary>
        /// AutoSense is a byte forwarded without a range check, so any value from 0 to 255 reaches
        /// CUDP.SetFingerPrintSensorAutoSense.
        /// </summary>
        public CUDP.ResultCode SetFingerPrintSensorAutoSense(byte AutoSense, String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].SetFingerPrintSensorAutoSense(AutoSense));
        }
        /// <summary>
        /// Data is an out parameter. C# requires CUDP.GetFingerPrintList to assign it before it
        /// returns normally, so the caller receives exactly the list, or null, that the method
        /// assigned.
        /// </summary>
        public CUDP.ResultCode GetFingerPrintList(String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount, out List<String> data)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].GetFingerPrintList(out data));
        }
        /// <summary>
        /// The public name differs from the callee: this calls CUDP.GetOneFingerPrint. CardID comes
        /// first and FP_Data is passed by ref, so the callee can replace the caller's array
        /// reference.
        /// </summary>
        public CUDP.ResultCode GetFingerPrintData(long CardID, String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount, ref byte[] FP_Data)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].GetOneFingerPrint(CardID, ref FP_Data));
        }
        /// <summary>
        /// This calls CUDP.GetUserInfo. UserData is passed by ref, so the callee can swap the
        /// caller's clsUserInfo reference for another object as well as fill in the existing one.
        /// </summary>
        public CUDP.ResultCode GetUserData(long CardID, String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount, ref clsUserInfo UserData)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].GetUserInfo(CardID, ref UserData));
        }
        /// <summary>
        /// This calls CUDP.ProtocolDeleteAllUserMessages with a fixed argument of 1. Callers cannot
        /// choose that value.
        /// </summary>
        public CUDP.ResultCode DeleteAllUserMessages(String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            // The literal 1 is also used by AddUserMessage, SetRegisteredTo and AddGroupMessage
            // when they call their Protocol methods.
            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].ProtocolDeleteAllUserMessages(1));
        }
        /// <summary>
        /// This forwards CardID to CUDP.DeleteUserInfo. Here CardID is a long, as in the other
        /// per-card commands.
        /// </summary>
        public CUDP.ResultCode DeleteUserData(long CardID, String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].DeleteUserInfo(CardID));
        }
        /// <summary>
        /// Data is an out byte array assigned by CUDP.GetMinutiae. This wrapper neither copies nor
        /// inspects it.
        /// </summary>
        public CUDP.ResultCode GetMinutiae(String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount, out byte[] Data)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].GetMinutiae(out Data));
        }
        /// <summary>
        /// This matches GetMinutiae except that it calls CUDP.GetImage. The out array is whatever
        /// that method assigned.
        /// </summary>
        public CUDP.ResultCode GetImage(String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount, out byte[] Data)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].GetImage(out Data));
        }
        /// <summary>
        /// Unlike the methods that take CardID as a long, this method returns CardID as an out
        /// string from CUDP.GetCardID.
        /// </summary>
        public CUDP.ResultCode GetCardID(String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount, out String CardID)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].GetCardID(out CardID));
        }


        /// <summary>
        /// This calls CUDP.DeleteAllUsersInfo. DeleteAllFingerPrints and DeleteAllUserMessages call
        /// different CUDP methods, so these three deletions are separate requests.
        /// </summary>
        public CUDP.ResultCode DeleteAllUsersData(String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].DeleteAllUsersInfo());
        }
        /// <summary>
        /// CardID, RecordDateTime, EntryType and ReaderType are passed in the same order to
        /// CUDP.MarkRecord. Any conversion of the DateTime happens inside CUDP, not here.
        /// </summary>
        public CUDP.ResultCode MarkRecord(long CardID, DateTime RecordDateTime, byte EntryType, byte ReaderType,
                                         String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].MarkRecord(CardID, RecordDateTime, EntryType, ReaderType));
        }
        /// <summary>
        /// Nothing here checks that FromDate is not later than ToDate. OnlyUnmarked and both dates
        /// go unchanged to CUDP.GetRecordsCount, which writes RecordsCount by ref.
        /// </summary>
        public CUDP.ResultCode GetRecordsCount(bool OnlyUnmarked, DateTime FromDate, DateTime ToDate, 
                                               String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount, ref long RecordsCount)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].GetRecordsCount(OnlyUnmarked, FromDate, ToDate, ref RecordsCount));
        }
        /// <summary>
        /// The public signature puts msg last, but CUDP.ProtocolAddUserMessage takes it second and
        /// the fixed 1 third. Keep that mapping in mind when editing either side.
        /// </summary>
        public CUDP.ResultCode AddUserMessage(long CardID, String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount, String msg)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].ProtocolAddUserMessage(CardID, msg, 1));
        }
        /// <summary>
        /// This forwards msg to CUDP.ProtocolSetRegisteredTo with the same fixed 1 used by the
        /// other Protocol calls.
        /// </summary>
        public CUDP.ResultCode SetRegisteredTo(String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount, String msg)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].ProtocolSetRegisteredTo(msg, 1));
        }
        /// <summary>
        /// The clsGroupMessage reference is passed to CUDP.ProtocolAddGroupMessage along with the
        /// fixed 1. The object is not copied.
        /// </summary>
        public CUDP.ResultCode AddGroupMessage(String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount, clsGroupMessage Gmsg)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].ProtocolAddGroupMessage(Gmsg, 1));
        }
        /// <summary>
        /// This calls CUDP.AddUserInfo. UserData is passed as a plain reference, not by ref as in
        /// GetUserData, so the callee can change the object but cannot swap the caller's reference.
        /// </summary>
        public CUDP.ResultCode AddUserData(String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount, clsUserInfo UserData)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].AddUserInfo(UserData));
        }
        /// <summary>
        /// Command, authorized and UserData are forwarded to CUDP.ServerModeSendResultToDevice.
        /// This method takes the same per-IP flag as every other command, so it waits while another
        /// command for that DeviceIP holds it.
        /// </summary>
        public CUDP.ResultCode ServerModeSendResultToDevice(String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount,
                                                           CUDP.ServerModeCommand command, bool authorized, clsUserInfo UserData)
        {
                                SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].ServerModeSendResultToDevice(command, authorized, UserData));
        }
        /// <summary>
        /// This forwards CardID to CUDP.DeleteOneFingerPrint. DeleteAllFingerPrints below is the
        /// version that does not take a card.
        /// </summary>
        public CUDP.ResultCode DeleteFingerPrint(long CardID, String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].DeleteOneFingerPrint(CardID));
        }
        /// <summary>
        /// This is a parameterless CUDP.DeleteAllFingerPrints call under the usual flag and slot
        /// handling.
        /// </summary>
        public CUDP.ResultCode DeleteAllFingerPrints(String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].DeleteAllFingerPrints());
        }
        /// <summary>
        /// Hour, Min and Sec are ints forwarded without a range check. For example, Hour 25 reaches
        /// CUDP.SetTime unchanged.
        /// </summary>
        public CUDP.ResultCode SetTime(int Hour, int Min, int Sec, String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].SetTime(Hour, Min, Sec));
        }
        /// <summary>
        /// WeekDay is supplied by the caller separately. Nothing here derives it from Year, Month
        /// and Day, so keeping them consistent is up to the caller or to CUDP.
        /// </summary>
        public CUDP.ResultCode SetDate(int Year, int Month, int Day, int WeekDay, String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].SetDate(Year, Month, Day, WeekDay));
        }
        /// <summary>
        /// Year, Month and Day are written back by ref. Unlike SetDate, no WeekDay is returned.
        /// </summary>
        public CUDP.ResultCode GetDate(String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount, ref int Year, ref int Month, ref int Day)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].GetDate(ref Year, ref Month, ref Day));
        }
        /// <summary>
        /// This is a parameterless call to CUDP.FactoryDefault, wrapped in the same flag and slot
        /// handling as the other commands.
        /// </summary>
        public CUDP.ResultCode FactoryDefault(String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].FactoryDefault());
        }
        /// <summary>
        /// UsersCount is an int passed by ref to CUDP.GetUsersCount. It keeps the caller's value if
        /// that method does not assign it.
        /// </summary>
        public CUDP.ResultCode GetUsersCount(String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount, ref int UsersCount)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].GetUsersCount(ref UsersCount));

        }
        /// <summary>
        /// RelayID and Value are bytes forwarded in order to CUDP.SetRelay. No range is checked
        /// here.
        /// </summary>
        public CUDP.ResultCode SetRelay(byte RelayID, byte Value, String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].SetRelay(RelayID, Value));

        }
        /// <summary>
        /// Timeout here is an argument to CUDP.ShowMessage. It is separate from BlockingTimeout,
        /// which is stored on the CUDP object before the call.
        /// </summary>
        public CUDP.ResultCode ShowMessage(String Message, int timeout, String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].ShowMessage(Message, timeout));
        }
        /// <summary>
        /// This timeout is a byte, so it is capped at 255, unlike the int timeout in ShowMessage.
        /// It goes straight to CUDP.ShowDatabaseIcon.
        /// </summary>
        public CUDP.ResultCode ShowDatabaseIcon(byte timeout, String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].ShowDatabaseIcon(timeout));
        }
        /// <summary>
        /// Pass is forwarded unchanged to CUDP.SetMenuPassword. Null or empty strings are not
        /// checked here.
        /// </summary>
        public CUDP.ResultCode SetMenuPassword(string Pass, String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].SetMenuPassword(Pass));
        }
        /// <summary>
        /// DateType is a byte. GetDateType below reads the same kind of value back by ref.
        /// </summary>
        public CUDP.ResultCode SetDateType(byte DateType, String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].SetDateType(DateType));
        }
        /// <summary>
        /// Culture is an int forwarded to CUDP.SetCulture. GetCulture returns an int in the same
        /// form.
        /// </summary>
        public CUDP.ResultCode SetCulture(int Culture, String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].SetCulture(Culture));
        }
        /// <summary>
        /// SystemVariable selects the setting and Data carries its bytes. The array reference goes
        /// to CUDP.SetSetting without being copied, and its length is not checked here.
        /// </summary>
        public CUDP.ResultCode SetSetting(CUDP.SystemVariable SystemVariable, byte[] Data, String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].SetSetting(SystemVariable, Data));
        }
        /// <summary>
        /// This is the read counterpart of SetSetting. CUDP.GetSetting must assign data before it
        /// returns normally, because data is an out parameter.
        /// </summary>
        public CUDP.ResultCode GetSetting(CUDP.SystemVariable SystemVariable, String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount, out byte[] data)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].GetSetting(SystemVariable, out data));
        }
        /// <summary>
        /// Value is a byte, so it ranges from 0 to 255. GetRejectDuplicateCardIDTimeout returns the
        /// same type by ref.
        /// </summary>
        public CUDP.ResultCode SetRejectDuplicateCardIDTimeout(byte Value, String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].SetRejectDuplicateCardIDTimeout(Value));
        }
        /// <summary>
        /// DateType is written by ref from CUDP.GetDateType and keeps the caller's value if the
        /// method does not assign it.
        /// </summary>
        public CUDP.ResultCode GetDateType(String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount, ref byte DateType)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].GetDateType(ref DateType));
        }
        /// <summary>
        /// Culture is returned by ref as an int, the same type SetCulture sends.
        /// </summary>
        public CUDP.ResultCode GetCulture(String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount, ref int Culture)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].GetCulture(ref Culture));
        }
        /// <summary>
        /// This is the read counterpart of SetRejectDuplicateCardIDTimeout. The byte is written by
        /// ref.
        /// </summary>
        public CUDP.ResultCode GetRejectDuplicateCardIDTimeout(String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount, ref byte RejectDuplicateCardIDTimeout)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].GetRejectDuplicateCardIDTimeout(ref RejectDuplicateCardIDTimeout));
        }
        /// <summary>
        /// This calls CUDP.SendFingerprintNew with data plus a fixed true and 3.
        /// SendFingerPrintDataNewDB and SendFingerPrintData pass the same two literals to their own
        /// CUDP methods.
        /// </summary>
        public CUDP.ResultCode SendFingerPrintDataNew(byte[] data, String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            // The array is passed without being copied. The true and 3 are fixed here, so callers
            // cannot change them.
            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].SendFingerprintNew(data, true, 3));
        }
      
        /// <summary>
        /// This has the same setup and the same fixed true and 3 as SendFingerPrintDataNew, but
        /// calls CUDP.SendFingerprintNewDB instead.
        /// </summary>
        public CUDP.ResultCode SendFingerPrintDataNewDB(byte[] data, String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].SendFingerprintNewDB(data, true, 3));
        }

        /// <summary>
        /// This calls CUDP.SendFingerprint with the same fixed arguments as the two methods above.
        /// The blank line after SetDeviceLock does not change the order of steps.
        /// </summary>
        public CUDP.ResultCode SendFingerPrintData(byte[] data, String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount)
        {
            SetDeviceLock(DeviceIP);

            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].SendFingerprint(data, true, 3));
        }
        /// <summary>
        /// This calls CUDP.GetAllInOutData, whose name differs from this method's. StartFromBlock
        /// goes in and LastDownloadedBlock comes back from the same call, with no arithmetic on
        /// either here, so any relation between the two is defined by CUDP. Data is an out list.
        /// </summary>
        public CUDP.ResultCode GetLogData(bool OnlyUnMarked, DateTime FromDate, DateTime ToDate, String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount, out List<String> data, int StartFromBlock, out int LastDownloadedBlock)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            // Both out parameters are assigned by the CUDP call before the flag is released.
            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].GetAllInOutData(OnlyUnMarked, FromDate, ToDate, out data, StartFromBlock, out LastDownloadedBlock));
        }
        /// <summary>
        /// This forwards to CUDP.GetUserList and returns the list through out data.
        /// </summary>
        public CUDP.ResultCode GetUserList(String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount, out List<String> data)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            // Every other command in this class copies the static FP_Operation_Delay. This one
            // sets 0, so changing the static has no effect here.
            UDPCommandArray[CommandCounter].FP_Operation_Delay = 0;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].GetUserList(out data));
        }
        /// <summary>
        /// SearchDevice takes the flag for DeviceIP like any other command, so it waits if another
        /// command for that IP is running. Results come back as an out list.
        /// </summary>
        public CUDP.ResultCode SearchDevice(String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount, out List<String> data)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].SearchDevice(out data));
        }
        /// <summary>
        /// Data is the last parameter here, unlike the other senders, which take it first. It is
        /// forwarded to CUDP.SendVariables without being copied or checked.
        /// </summary>
        public CUDP.ResultCode SendVariables(String DeviceIP, int DevicePort, bool IsBlocking, int BlockingTimeout, int RetryCount, byte[] data)
        {
            SetDeviceLock(DeviceIP);
            int CommandCounter = GetNewCommandCounter();
            UDPCommandArray[CommandCounter] = new CUDP();
            UDPCommandArray[CommandCounter].CommandCounter = CommandCounter;
            UDPCommandArray[CommandCounter].IsBlocking = IsBlocking;
            UDPCommandArray[CommandCounter].BlockingTimeout = BlockingTimeout;
            UDPCommandArray[CommandCounter].DeviceIP = DeviceIP;
            UDPCommandArray[CommandCounter].DevicePort = DevicePort;
            UDPCommandArray[CommandCounter].FP_Operation_Delay = FP_Operation_Delay;
            UDPCommandArray[CommandCounter].GlobalRetryCount = RetryCount;

            return ReleaseDeviceLock(DeviceIP, UDPCommandArray[CommandCounter].SendVariables(data));
        }


    }


}
