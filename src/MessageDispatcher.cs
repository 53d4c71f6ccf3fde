using VContainerFramework.Core;

namespace VContainerFramework.Framework
{
    /// <summary>
    /// 消息解码器接口（用于解码消息数据）
    /// </summary>

    public interface IMessagePacker
    {
        /// <summary>
        /// Builds a message object of the given type from count bytes of bytes starting at index.
        /// </summary>
        object DeserializeFrom(ushort type, byte[] bytes, int index, int count);
    }

    /// <summary>
    /// Routes a received packet from a session to its handler.
    /// </summary>
    public interface IMessageDispatcher
    {
        /// <summary>Dispatches a received packet to the registered handler.</summary>
        void Dispatch(Session session, Packet packet);
    }
}
