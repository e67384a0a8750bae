/*
 * Implements the TCP side of the camera link over one TcpClient, which Open replaces on each call.
 * Open connects, then starts a background thread that pushes any arriving bytes to DataRecieved
 * subscribers. Send, Receive and BytesToRead work on the same client directly. Failures are
 * reported as false or null rather than thrown; the one exception thrown is ArgumentNullException
 * from Send. Waiting for the handshake reuses the serial link's logic, so both links behave alike.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using Logging;

namespace ValleZa.Communication
{
    /// <summary>TCPIP communication: the link and the exchange</summary>
    public partial class CommunicationTCPIP
    {
        #region Properties
        /// <inheritdoc cref="ICommunication.BytesToRead" />
        public int BytesToRead
        {
            get
            {
                if (!this.IsOpened())
                {
                    return 0;
                }

                // Available counts bytes received but not yet read. While nobody subscribes to
                // DataRecieved, the reader thread leaves them alone, so this count and Receive see
                // every byte.
                return this.clientSocket.Available;
            }
        }

        /// <inheritdoc cref="ICommunication.HandShake" />
        public byte HandShake { get; set; }
        #endregion

        #region ICommunication Methods
        /// <inheritdoc cref="ICommunication.Close" />
        public bool Close()
        {
            try
            {
                // Close before any Open has no socket to close, so it reports false.
                if (this.clientSocket == null)
                {
                    return false;
                }

                this.clientSocket.Close();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <inheritdoc cref="ICommunication.Open" />
        public bool Open()
        {
            // Closing first ends the earlier client, and with it that client's reader thread,
            // before a new one is made.
            this.Close();

            try
            {
                this.clientSocket = new TcpClient();
                this.clientSocket.Connect(this._TCPIPConfig.IpAddress, this._TCPIPConfig.Port);
            }
            catch (Exception ex)
            {
                // Any failure (refused connection, bad address, or a null config reached through
                // _TCPIPConfig) goes to Trace through Logger.Log and leaves Open returning false.
                Logger.Log(ex);
                return false;
            }

            // The thread gets this client rather than reading the field, so a later Open that
            // swaps in a new client cannot redirect or revive the old thread.
            var client = this.clientSocket;
            new Thread(() => this.RaiseDataRecieved(client)) { IsBackground = true }.Start();
            return true;
        }

        /// <inheritdoc cref="ICommunication.Receive" />
        public byte[] Receive(int offset, int length)
        {
            try
            {
                // A read that outlasts ReadTimeOut throws, and the catch below turns that into
                // null.
                this.clientSocket.ReceiveTimeout = this.ReadTimeOut;
                var stream = this.clientSocket.GetStream();
                // The data lands after offset, and the first offset bytes stay zero: Receive(1, 1)
                // with 7 arriving gives {0, 7}.
                var buffer = new byte[offset + length];
                int totalBytesRead = 0;
                do
                {
                    int bytesRead = stream.Read(buffer, offset + totalBytesRead, length - totalBytesRead);
                    // Zero bytes from Read means the peer closed the connection, so a partial
                    // message is dropped and null is returned.
                    if (bytesRead == 0)
                    {
                        return null;
                    }

                    totalBytesRead += bytesRead;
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
                // The null check comes before the open check, so a null array throws even on a
                // closed link.
                throw new ArgumentNullException("data");
            }

            if (this.IsOpened())
            {
                try
                {
                    this.clientSocket.GetStream().Write(data, 0, data.Length);
                }
                catch (Exception)
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        /// <inheritdoc cref="ICommunication.WaitForHandShake" />
        public void WaitForHandShake(ref byte[] handshake, int timeout = 0)
        {
            // Here this TCP link is passed in as the ICommunication.
            CommunicationRS232.WaitForHandShake(this, ref handshake, timeout);
        }
        #endregion

        #region Helper Methods
        /// <summary>Raises DataRecieved with the bytes that come, while the link is open and someone is subscribed</summary>
        /// <param name="client">The link to read</param>
        private void RaiseDataRecieved(TcpClient client)
        {
            try
            {
                while (client.Connected)
                {
                    // Copying the event to a local means a subscriber leaving between the check
                    // and the call cannot cause a null call.
                    var handler = this.DataRecieved;
                    if (handler == null || client.Available == 0)
                    {
                        Thread.Sleep(10);
                        continue;
                    }

                    var data = new byte[client.Available];
                    // Read may return fewer bytes than Available reported, so the array is cut to
                    // the number actually read.
                    Array.Resize(ref data, client.GetStream().Read(data, 0, data.Length));
                    handler(this, EventArgs.Empty, data);
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}
