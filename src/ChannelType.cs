/*
 * Two-value enum that tells Connect channels apart from Accept channels.
 */
using System.Collections.Concurrent;

namespace VContainerFramework.Framework
{
    public enum ChannelType
    {
        Connect,
        Accept
    }
}
