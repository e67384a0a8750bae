/*
 * Wraps a System.IO.Ports serial port behind ICommunication for sending, receiving and
 * event-driven reads. The constructor builds the port from an RS232Comm settings object, sets a
 * 2000 ms read timeout and opens it. Failures are logged and can leave serialPort null, which the
 * instance members check for or catch. Incoming bytes reach callers either through blocking
 * Receive calls or through the DataRecieved event, raised from the port's own receive
 * notification. Static helpers read the system's port names and probe each port at every BaudRate
 * with a ping, keeping those that answer with the expected acknowledgement byte.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Logging;

namespace ValleZa.Communication
{
    /// <summary>
    /// RS232 communication
    /// </summary>
    public class CommunicationRS232 : ICommunication
    {

        #region Members
        /// <summary>Serial port object</summary>
        private readonly SerialPort serialPort;

        private RS232Comm rS232Comm;
        private bool p;
        #endregion

        #region Properties
        /// <summary>Setting </summary>
        public RS232Comm _RS232Comm
        {
            // Set by the constructor from its argument; changing it later neither rebuilds nor
            // reopens serialPort.
            get;
            set;
        }

        public int BytesToRead
        {
            get
            {
                // Reports 0 instead of throwing when construction failed and no port exists.
                if (this.serialPort == null)
                {
                    return 0;
                }

                return this.serialPort.BytesToRead;
            }
        }

        /// <summary>Serial port input</summary>
        public byte HandShake { get; set; }

        /// <inheritdoc cref="ICommunication.ReadTimeOut" />
        public int ReadTimeOut
        {
            get
            {
                // Without a port the getter reports 0 and the setter below drops the value
                // silently.
                if (this.serialPort == null)
                {
                    return 0;
                }

                return this.serialPort.ReadTimeout;
            }

            set
            {
                if (this.serialPort == null)
                {
                    return;
                }

                this.serialPort.ReadTimeout = value;
            }
        }

        /// <summary>Data recieved event</summary>
        public event DataReceivedEventHandler DataRecieved;
        #endregion

        #region Constructors
        /// <summary>Constructor</summary>
        public CommunicationRS232(RS232Comm rs232Config)
        {
            // A null config is rejected before the try, so this exception reaches the caller; any
            // later failure is only logged.
            if (rs232Config == null)
            {
                throw new ArgumentNullException("rs232Config");
            }
            try
            {
                this._RS232Comm = rs232Config;
                // The readonly field is assigned only if SerialPort construction succeeds; on
                // failure serialPort stays null, yet the object is still created.
                this.serialPort = new SerialPort(this._RS232Comm.ComPort, (int)this._RS232Comm.BaudRate);
                // Subscribing before opening means bytes that arrive right after Open already
                // raise DataRecieved.
                this.serialPort.DataReceived += this.SerialPortDataReceived;

                this.ReadTimeOut = 2000;
                // The result of Open is not checked here, so callers learn the outcome through
                // IsOpened.
                this.Open();
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
            }
        }

        /// <summary>Class for the RS232 settings</summary>
        public class RS232Comm
        {
            public BaudRate BaudRate { get; set; }
            /// <summary>COM port name</summary>
            public string ComPort { get; set; }

            #region Constructors
            /// <summary>Constructor</summary>
            public RS232Comm(string comPort, BaudRate baudRate)
            {
                try
                {
                    // A missing port throws here, but the empty catch swallows it, so the object
                    // is built with ComPort null and BaudRate 0, which matches no BaudRate member.
                    if (!IsComPortExists(comPort))
                    {
                        throw new ArgumentException("Provided COM port does not exist in the system", "comPort");
                    }
                    this.BaudRate = baudRate;
                    ComPort = comPort;
                }
                catch (Exception)
                {
                }
            }

            #endregion
        }

        /// <summary>
        /// Runs the main constructor first, so the port is already opened, then keeps both
        /// arguments in the fields above.
        /// </summary>
        public CommunicationRS232(RS232Comm rS232Comm, bool p)
            : this(rS232Comm)
        {
            this.rS232Comm = rS232Comm;
            this.p = p;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Conversion from Int to Int Type for BaudRate
        /// </summary>
        /// <param name="baudRate"></param>
        /// <returns></returns>
        public static BaudRate ConvertBaudRateFromIntToInt(int baudRate)
        {
            // Maps a bits-per-second number to its BaudRate member; any unlisted value, for
            // example 14400, falls back to BR57600.
            switch (baudRate)
            {
                case 2400:
                    return BaudRate.BR2400;
                case 4800:
                    return BaudRate.BR4800;
                case 9600:
                    return BaudRate.BR9600;
                case 19200:
                    return BaudRate.BR19200;
                case 38400:
                    return BaudRate.BR38400;
                case 57600:
                    return BaudRate.BR57600;
                case 115200:
                    return BaudRate.BR115200;
                default:
                    return BaudRate.BR57600;
            }
        }
        #endregion
        #region Implementation of ICommunication
        public bool Close()
        {
            try
            {
                // Returns false when no port exists or SerialPort.Close throws; otherwise true.
                if (this.serialPort == null)
                {
                    return false;
                }

                this.serialPort.Close();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        public static List<RS232Comm> DetectConnectedDevices(byte[] pingMessage, int readTimeout)
        {
            // Probes every port name at every BaudRate, so 3 ports give 7 × 3 = 21 probes, each
            // opening and closing its own SerialPort; a device that answers at several rates is
            // listed once per rate.
            var devices = new List<CommunicationRS232.RS232Comm>();
            foreach (BaudRate baudRate in Enum.GetValues(typeof(BaudRate)))
            {
                foreach (var portName in System.IO.Ports.SerialPort.GetPortNames())
                {
                    // The constructor checks the port list again; if the port has vanished since
                    // GetPortNames, ComPort stays null and the probe returns false.
                    var comm = new RS232Comm(portName, baudRate);
                    try
                    {
                        if (CheckConnectivity(comm, pingMessage, readTimeout))
                        {
                            devices.Add(comm);
                        }
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
            }

            return devices;
        }

        public static bool IsComPortExists(string comPort)
        {
            try
            {
                // Exact, case-sensitive match against the names the system reports.
                return System.IO.Ports.SerialPort.GetPortNames().Contains(comPort);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool IsOpened()
        {
            return this.serialPort != null && this.serialPort.IsOpen;
        }

        /// <inheritdoc cref="ICommunication.Open" />
        public bool Open()
        {
            if (this.serialPort == null)
            {
                return false;
            }

            try
            {
                // Closing first makes Open reopen a port that is already open, rather than leaving
                // it as it is.
                this.serialPort.Close();
            }
            catch (Exception)
            { }

            if (!this.serialPort.IsOpen)
            {
                try
                {
                    this.serialPort.Open();
                }
                catch (Exception ex)
                {
                    Logger.Log(ex);
                    // Opening failures, such as a port held by another process, are logged and
                    // reported as false.
                    return false;
                }
            }

            return true;
        }

        #endregion
        #region ICommunication Methods
        /// <inheritdoc cref="ICommunication.Receive" />
        public byte[] Receive(int offset, int length)
        {
            try
            {
                // The buffer holds offset leading bytes left at zero, followed by length received
                // bytes: offset 2 and length 3 give a 5-byte array with data in indices 2 to 4.
                var buffer = new byte[offset + length];
                int totalBytesRead = 0;
                do
                {
                    // Read may return fewer bytes than asked, so the loop requests the remainder;
                    // each call blocks up to ReadTimeOut, and a timeout throws, so the whole call
                    // returns null and the partial data is lost.
                    totalBytesRead += this.serialPort.Read(buffer, offset + totalBytesRead, length - totalBytesRead);
                } while (totalBytesRead < length);

                return buffer;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <inheritdoc cref="ICommunication.Send" />
        public bool Send(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            if (this.serialPort != null && this.serialPort.IsOpen)
            {
                try
                {
                    // Dropping unread input first means a following Receive sees only bytes that
                    // arrive after this write, not leftovers from earlier traffic.
                    this.serialPort.DiscardInBuffer();
                    this.serialPort.Write(data, 0, data.Length);
                }
                catch (Exception)
                {
                    return false;
                }

                return true;
            }

            // Reached when the port is missing or closed; null data, by contrast, throws even
            // then.
            return false;
        }

        public void WaitForHandShake(ref byte[] handshake, int timeout = 0)
        {
            WaitForHandShake(this, ref handshake, timeout);
        }

        /// <summary>Receives from a communication until its HandShake byte comes or the timeout passes</summary>
        internal static void WaitForHandShake(ICommunication communication, ref byte[] handshake, int timeout)
        {
            try
            {
                Stopwatch st = null;
                // A timeout of 0 creates no stopwatch, so the loop runs until the handshake byte
                // arrives, with no time limit of its own.
                if (timeout != 0)
                {
                    st = new Stopwatch();
                    st.Start();
                }

                // The caller's array is tested first, so if handshake[0] already equals HandShake
                // nothing is read. Each pass reads one byte into a new array; when Receive times
                // out it returns null, the next handshake[0] throws, and the catch ends the wait
                // with handshake left null.
                while (handshake[0] != communication.HandShake)
                {
                    handshake = communication.Receive(0, 1);
                    Thread.Sleep(5);
                    // Checked only after a read and the 5 ms pause, so the wait can exceed timeout
                    // by up to one read timeout plus 5 ms.
                    if (st != null && st.ElapsedMilliseconds > timeout)
                    {
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion
        #region Helper Methods
        /// <summary>Raises DataRecieved with the bytes that came, when someone is subscribed</summary>
        private void SerialPortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                var handler = this.DataRecieved;
                // With no subscriber the bytes stay in the port, where Receive can still read
                // them.
                if (handler == null || this.serialPort.BytesToRead == 0)
                {
                    return;
                }

                var data = new byte[this.serialPort.BytesToRead];
                // Read can return fewer bytes than were reported, so the array is shrunk to the
                // count actually read before it is handed on.
                Array.Resize(ref data, this.serialPort.Read(data, 0, data.Length));
                handler(this, e, data);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Function to check RS232 communication </summary>
        /// <param name="rs232Config"></param>
        /// <param name="pingMessage"></param>
        /// <returns></returns>
        static bool CheckConnectivity(RS232Comm rs232Config, byte[] pingMessage, int readTimeout)
        {
            // A separate temporary port is used, so probing touches no CommunicationRS232
            // instance; the finally block closes it on every path.
            var serialPort = new SerialPort();

            try
            {
                serialPort.BaudRate = (int)rs232Config.BaudRate;
                serialPort.PortName = rs232Config.ComPort;
                serialPort.ReadTimeout = readTimeout;
                serialPort.Open();
                var dataArr = new byte[1];

                // try several times before fails
                int tryNum = 4;
                // Up to 4 rounds: send the ping, wait 10 ms, then poll up to twice more at 10 ms
                // each for a first reply byte.
                for (; tryNum > 0; tryNum--)
                {
                    serialPort.Write(pingMessage, 0, pingMessage.Length);
                    Thread.Sleep(10);

                    // try several times before fail
                    int count = 2;
                    // Stops as soon as a byte is waiting; if the byte arrives only during the
                    // second sleep, count is already 0, the round counts as failed and the ping is
                    // sent again.
                    while (serialPort.BytesToRead < 1 && count > 0)
                    {
                        Thread.Sleep(10);
                        count--;
                    }

                    // exit loop when num of bytes to read is indeed bigger than zero
                    if (count > 0)
                    {
                        break;
                    }
                }

                // The break skips the tryNum decrement, so tryNum reaches 0 only when all 4 rounds
                // saw no reply.
                if (tryNum <= 0)
                {
                    throw new Exception();
                }

                // Only the first reply byte is read and compared; any further bytes are not read.
                serialPort.Read(dataArr, 0, 1);
                // The device counts as connected only if that byte equals this fixed value.
                byte ackByte = 168;

                if (dataArr[0] != ackByte)
                {
                    throw new Exception();
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                serialPort.Close();
            }

            return true;
        }

        private bool IsPortExists(string comPort)
        {
            try
            {
                // Same check as IsComPortExists, as an instance method.
                return System.IO.Ports.SerialPort.GetPortNames().Contains(comPort);
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion
    }
}
