/*
 * Declares enums for network event kinds, the two states of a packet parser (size and body), and
 * the TCP or WEB transport protocol.
 */
using VContainerFramework.Core;

namespace VContainerFramework.Framework
{
    public enum NetEventDef
    {
        Connect = 0,
        ReadWrite = 1,
        Close = 2
    }

    // 定义Socket的状态
    enum ParserState
    {
        PacketSize,
        PacketBody
    }

    //定义Socket的协议
    public enum NetworkProtocol
    {
        TCP,                      // TCP协议
        WEB                       // WEB协议
    }
}
