using System.Net.Sockets;

namespace ValleZa.Communication
{
    /// <summary>Interface for the communication between the mad and pc</summary>
    public interface ICommunication
    {
        #region Properties
        /// <summary>The time in millisecond to wait for data to be read</summary>
        int ReadTimeOut { get; set; }

        /// <summary>amount of bytes available</summary>
        int BytesToRead { get; }
        #endregion

        /// <summary>Serial port input</summary>
        byte HandShake { get; set; }

        /// <summary>Data recieved event</summary>
        event DataReceivedEventHandler DataRecieved;

        #region Methods
        /// <summary>Close communication</summary>
        /// <returns>success status</returns>
        bool Close();

        /// <summary>Returns whether or not the communication is opened</summary>
        /// <returns></returns>
        bool IsOpened();

        /// <summary>Open communication</summary>
        /// <returns>Return a value indicating whether the connection is successful</returns>
        bool Open();

        /// <summary>
        /// functions to handle communication
        /// </summary>
        /// <param name="length"></param>
        /// <returns></returns>
        byte[] Receive(int offset, int length);

        /// <summary>
        /// functions to handle communication
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        bool Send(byte[] data);
        /// <summary>
        /// handshake must hold at least one byte on entry. The timeout is in milliseconds, and in
        /// the RS232 version 0 waits until HandShake arrives or a receive fails.
        /// </summary>
        void WaitForHandShake(ref byte[] handshake, int timeout = 0);
        #endregion
    }
}
