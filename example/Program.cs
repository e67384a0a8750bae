// What a caller of the library writes: open a link to a camera, send bytes and print the bytes
// that come back, or list the serial ports and baud rates where a camera answers a ping.
//   dotnet run --project example -- rs232 PORT BAUD HEX...
//   dotnet run --project example -- tcp HOST PORT HEX...
//   dotnet run --project example -- detect HEX...
using System;
using System.Linq;
using System.Net;
using ValleZa.Communication;

if (args[0] == "detect")
{
    foreach (var device in CommunicationRS232.DetectConnectedDevices(Hex(1), 500))
    {
        Console.WriteLine($"{device.ComPort} {(int)device.BaudRate}");
    }

    return 0;
}

// Any mode word but tcp opens RS232.
var type = args[0] == "tcp" ? CommunicationType.TCPIP : CommunicationType.RS232;
ICommunication link = type == CommunicationType.RS232
    ? new CommunicationRS232(new CommunicationRS232.RS232Comm(args[1], CommunicationRS232.ConvertBaudRateFromIntToInt(int.Parse(args[2]))))
    : new CommunicationTCPIP(new CommunicationTCPIP.TCPIPConfig(IPAddress.Parse(args[1]), int.Parse(args[2])));
if (!link.Open())
{
    Console.Error.WriteLine($"cannot open the {type} link");
    return 1;
}

link.ReadTimeOut = 1000;
// Arguments 0 to 2 are the mode and two link settings, so the bytes to send start at index 3.
link.Send(Hex(3));
// One byte per call until Receive gives null; over TCP that comes after a second of silence or
// when the camera closes.
for (var answer = link.Receive(0, 1); answer != null; answer = link.Receive(0, 1))
{
    Console.Write($"{answer[0]:X2} ");
}

Console.WriteLine();
link.Close();
return 0;

byte[] Hex(int first) => args.Skip(first).Select(hex => Convert.ToByte(hex, 16)).ToArray();
