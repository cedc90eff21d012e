// Starts a stand-in terminal (stubs/Terminal) on loopback, commands it through CCommands and
// prints what came back. Usage: dotnet run --project examples/Example [port]
using System;
using System.Collections.Generic;
using System.Threading;
using VelteVia;
using VelteVia.Stubs;

int port = args.Length > 0 ? int.Parse(args[0]) : 5600;
const String ip = "127.0.0.2";
const int devicePort = 5700;
using ManualResetEventSlim online = new ManualResetEventSlim();

CCommands commands = new CCommands(port,
    (deviceIP, serial) => { Console.WriteLine($"online: {deviceIP} serial {serial}"); online.Set(); },
    (deviceIP, command, cardID) => Console.WriteLine($"server mode: {deviceIP} {command} card {cardID}"),
    (deviceIP, connected) => Console.WriteLine($"tcp: {deviceIP} {(connected ? "connected" : "gone")}"));
// Each flag stays false when its port cannot be bound.
Console.WriteLine($"listening: udp {commands.udp_is_initialized}, tcp {commands.tcp_is_initialized}");

Terminal terminal = new Terminal { Serial = "EX-1001", SoftwareVersion = "2.4", SensorVersion = "S-7" };
terminal.Start(ip, devicePort, "127.0.0.1", port);
// Wait gives up after 2000 ms and the commands below run anyway.
online.Wait(2000);

CUDP.ResultCode res = commands.SetDate(2026, 3, 21, 6, ip, devicePort, true, 1000, 1);
Console.WriteLine($"SetDate 2026-03-21: {res}");
res = commands.SetTime(8, 30, 0, ip, devicePort, true, 1000, 1);
Console.WriteLine($"SetTime 08:30:00: {res}");
// These stay 0 unless a reply succeeds, so a failed GetDate prints 0-00-00.
int year = 0, month = 0, day = 0, hour = 0, min = 0, sec = 0;
res = commands.GetDate(ip, devicePort, true, 1000, 1, ref year, ref month, ref day);
Console.WriteLine($"GetDate: {res} {year}-{month:00}-{day:00}");
res = commands.GetTime(ip, devicePort, true, 1000, 1, ref hour, ref min, ref sec);
Console.WriteLine($"GetTime: {res} {hour:00}:{min:00}:{sec:00}");
// There is no 30 February, so this shows what the terminal answers for an impossible date.
res = commands.SetDate(2026, 2, 30, 1, ip, devicePort, true, 1000, 1);
Console.WriteLine($"SetDate 2026-02-30: {res}");

res = commands.AddUserData(ip, devicePort, true, 1000, 1, new clsUserInfo { CardID = 4711, Name = "Sara Ahmadi" });
Console.WriteLine($"AddUserData 4711: {res}");
// user is filled only on success, hence the null-conditional Name below.
clsUserInfo user = null;
res = commands.GetUserData(4711, ip, devicePort, true, 1000, 1, ref user);
Console.WriteLine($"GetUserData 4711: {res} {user?.Name}");
res = commands.GetUserData(9999, ip, devicePort, true, 1000, 1, ref user);
Console.WriteLine($"GetUserData 9999: {res}");

terminal.ClockIn(4711, new DateTime(2026, 3, 21, 8, 31, 5), 0, 1);
terminal.ClockIn(4711, new DateTime(2026, 3, 21, 17, 2, 40), 1, 1);
// Both clock-ins fall inside 21 to 22 March; next is the block to ask for to go on from here.
res = commands.GetLogData(false, new DateTime(2026, 3, 21), new DateTime(2026, 3, 22), ip, devicePort, true, 1000, 1,
                          out List<String> log, 0, out int next);
Console.WriteLine($"GetLogData: {res}, next block {next}");
foreach (String record in log)
    Console.WriteLine("  " + record);

CCommands.Protocol = CUDP.ProtocolType.UDP;
String version = null;
res = commands.GetSoftwareVersion(ip, devicePort, true, 1000, 1, ref version);
Console.WriteLine($"GetSoftwareVersion over UDP: {res} {version}");
