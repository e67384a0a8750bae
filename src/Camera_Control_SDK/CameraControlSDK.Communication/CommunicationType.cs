namespace ValleZa.Communication
{
    /// <summary>Class for the communication type</summary>
    public enum CommunicationType
    {
        /// <summary>
        /// One value per transport, matching CommunicationRS232 and CommunicationTCPIP.
        /// </summary>
        RS232,
        TCPIP
    }
}
