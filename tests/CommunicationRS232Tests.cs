/*
 * Exercises CommunicationRS232 against a pair of linked virtual serial ports: the link under test
 * holds /dev/ttyV0 and the test plays the camera through a SerialPort on /dev/ttyV1. Each test
 * opens its own link and, where bytes must flow, its own camera end, then checks sending,
 * receiving with offsets and time-outs, the handshake wait, device detection and the DataRecieved
 * event. Parallel runs are switched off because every test uses the same two ports. DataRecievedOf
 * is also used by the TCP tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Xunit;

// The camera's serial line is one, so no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValleZa.Communication.Tests
{
    /// <summary>Run inside stubs/virtual-serial-port: the link is /dev/ttyV0, the camera plays on /dev/ttyV1</summary>
    public class CommunicationRS232Tests
    {
        private const string Port = "/dev/ttyV0";

        private static SerialPort OpenCamera()
        {
            var camera = new SerialPort("/dev/ttyV1") { ReadTimeout = 2000 };
            camera.Open();
            // Dropping bytes left by an earlier test means the camera reads only what this test
            // sends.
            camera.DiscardInBuffer();
            return camera;
        }

        private static CommunicationRS232 OpenLink()
        {
            // Building the link is enough to open it, as the first test checks.
            return new CommunicationRS232(new CommunicationRS232.RS232Comm(Port, BaudRate.BR9600));
        }

        /// <summary>Subscribes to DataRecieved, runs send, and gives the bytes that the events brought</summary>
        internal static byte[] DataRecievedOf(ICommunication link, int count, Action send)
        {
            var got = new List<byte>();
            // The event fires on the link's reader thread while the test thread counts, so both
            // sides lock the list.
            link.DataRecieved += (sender, e, data) => { lock (got) { got.AddRange(data); } };
            send();
            // The wait gives up after 2000 ms and its result is ignored, so a time-out shows up as
            // a short array in the caller's assertion.
            SpinWait.SpinUntil(() => { lock (got) { return got.Count >= count; } }, 2000);
            lock (got)
            {
                return got.ToArray();
            }
        }

        [Fact]
        public void ConstructorOpensTheLinkThatClosesAndOpensAgain()
        {
            var link = OpenLink();
            Assert.True(link.IsOpened());
            Assert.True(link.Close());
            Assert.False(link.IsOpened());
            Assert.True(link.Open());
            Assert.True(link.IsOpened());
            link.Close();
        }

        [Fact]
        public void SendReachesTheCameraAndReceiveGivesItsBytesOrNullPastTheTimeOut()
        {
            using var camera = OpenCamera();
            var link = OpenLink();
            // A short time-out keeps the final Receive, which gets no bytes, from slowing the
            // test.
            link.ReadTimeOut = 300;
            Assert.True(link.Send(new byte[] { 1, 2 }));
            var sent = new byte[2];
            camera.BaseStream.ReadExactly(sent);
            Assert.Equal(new byte[] { 1, 2 }, sent);

            camera.Write(new byte[] { 3, 4, 5 }, 0, 3);
            // Bytes reach the link asynchronously, so the test waits for all three before reading
            // them.
            Assert.True(SpinWait.SpinUntil(() => link.BytesToRead == 3, 2000));
            Assert.Equal(new byte[] { 3, 4, 5 }, link.Receive(0, 3));
            camera.Write(new byte[] { 7 }, 0, 1);
            // With offset 1 the single byte 7 lands at index 1 and index 0 stays zero.
            Assert.Equal(new byte[] { 0, 7 }, link.Receive(1, 1));
            // Nothing more is sent, so this read runs past the 300 ms time-out and gives null.
            Assert.Null(link.Receive(0, 1));
            link.Close();
        }

        [Fact]
        public void WaitForHandShakeReturnsWithTheHandShakeAfterOtherBytes()
        {
            using var camera = OpenCamera();
            var link = OpenLink();
            link.HandShake = 6;
            // The handshake byte 6 comes after two other bytes, and the wait must pass over them.
            camera.Write(new byte[] { 1, 2, 6 }, 0, 3);
            var handshake = new byte[] { 0 };
            link.WaitForHandShake(ref handshake, 2000);
            Assert.Equal(new byte[] { 6 }, handshake);
            link.Close();
        }

        [Theory]
        [InlineData(168, true)]
        [InlineData(7, false)]
        public void DetectConnectedDevicesListsThePortWhereTheCameraAnswersTheAck(byte answer, bool found)
        {
            using var camera = OpenCamera();
            // The answering thread must block until each ping arrives instead of timing out.
            camera.ReadTimeout = SerialPort.InfiniteTimeout;
            new Thread(() =>
            {
                try
                {
                    // Every byte read is answered with one answer byte. An exception, such as one
                    // thrown when the port is disposed, ends the loop quietly.
                    while (true)
                    {
                        camera.ReadByte();
                        camera.Write(new[] { answer }, 0, 1);
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();

            var devices = CommunicationRS232.DetectConnectedDevices(new byte[] { 1 }, 500);
            // A virtual line has no line speed: the camera answers at every baud rate.
            Assert.Equal(found ? Enum.GetValues(typeof(BaudRate)).Length : 0, devices.Count);
            Assert.All(devices, device => Assert.Equal(Port, device.ComPort));
            // The conversion maps a plain number to the matching BaudRate member.
            Assert.Equal(BaudRate.BR19200, CommunicationRS232.ConvertBaudRateFromIntToInt(19200));
            Assert.Equal(BaudRate.BR115200, CommunicationRS232.ConvertBaudRateFromIntToInt(115200));
        }

        [Fact]
        public void MissingPortLeavesTheLinkClosedAndLogsTheError()
        {
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            // The listener is attached only while the constructor runs, so the log holds what the
            // failed open of the missing port traced.
            Trace.Listeners.Add(listener);
            Assert.False(CommunicationRS232.IsComPortExists("/dev/ttyV9"));
            var link = new CommunicationRS232(new CommunicationRS232.RS232Comm("/dev/ttyV9", BaudRate.BR9600));
            Trace.Listeners.Remove(listener);
            Assert.False(link.IsOpened());
            Assert.False(link.Open());
            // Logger.Log writes the exception through Trace, and its text includes the exception
            // type name.
            Assert.Contains("Exception", log.ToString());
        }

        [Fact]
        public void DataRecievedGivesTheCamerasBytes()
        {
            using var camera = OpenCamera();
            var link = new CommunicationRS232(new CommunicationRS232.RS232Comm(Port, BaudRate.BR9600), true);
            Assert.Equal(new byte[] { 7, 8, 9 }, DataRecievedOf(link, 3, () => camera.Write(new byte[] { 7, 8, 9 }, 0, 3)));
            link.Close();
        }
    }
}
