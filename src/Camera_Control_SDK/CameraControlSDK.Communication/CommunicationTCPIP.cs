/*
 * Holds the IP address and port for a TCP connection and reports whether the client socket is
 * connected. The constructor only stores the settings object and opens nothing. ReadTimeOut is a
 * plain stored value that touches no socket.
 */
using System.Net;
using System.Net.Sockets;

namespace ValleZa.Communication
{
    /// <summary>TCPIP communication</summary>
    public partial class CommunicationTCPIP : ICommunication
    {
        #region Members
        /// <summary>Client socket</summary>
        private TcpClient clientSocket;
        #endregion

        #region Properties
        /// <summary>
        /// TCPIP connection settings
        /// </summary>
        public TCPIPConfig _TCPIPConfig { get; set; }

        #region ICommunication Members
        /// <inheritdoc cref="ICommunication.ReadTimeOut" />
        public int ReadTimeOut
        { get; set; }
        #endregion
        #endregion

        #region Constructors
        /// <summary>Constructor</summary>
        public CommunicationTCPIP(TCPIPConfig tcpipConfig)
        {
            // A null config returns early, leaving _TCPIPConfig null rather than throwing as the
            // serial constructor does.
            if (tcpipConfig == null)
            {
                return;
            }

            this._TCPIPConfig = tcpipConfig;
        }
        #endregion

        #region Methods
        /// <summary>Class for the TCP settings</summary>
        public class TCPIPConfig
        {
            #region Properties
            /// <summary>IP address</summary>
            public IPAddress IpAddress { get; set; }

            /// <summary>Port</summary>
            public int Port { get; set; }
            #endregion

            #region Constructors
            /// <summary>Constructor</summary>
            public TCPIPConfig(IPAddress ipAddress, int port)
            {
                this.IpAddress = ipAddress;
                this.Port = port;
            }
            #endregion
        }
        #endregion

        #region ICommunication Methods
        /// <inheritdoc cref="ICommunication.IsOpened" />
        public bool IsOpened()
        {
            // False while clientSocket is null; otherwise mirrors TcpClient.Connected, which
            // reflects the state as of the last socket operation.
            return this.clientSocket != null && this.clientSocket.Connected;
        }
        #endregion
        #region Implementation of ICommunication

        public event DataReceivedEventHandler DataRecieved;

        #endregion
    }
}
