namespace ASCOM.TitanTCS
{
    /// <summary>
    /// Message type of a pipe packet : one byte in PacketHdr.
    /// </summary>
    public enum msgType : byte
    {
        PortAssign = 1,         // client => server : port to open
        PortAssignAck,          // server => client : port name, or an error text
        AuthCode,               // server => client : first message after connection
        Echo,
        EchoReply,
        Disconnect,
        Command,                // client => server : mount command, no reply
        CommandWithResponse,    // client => server : mount command, Response follows
        Response,
        ResponseNotGood,
    }
}
