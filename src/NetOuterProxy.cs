/*
 * A NetworkProxy with no behaviour of its own.
 */
namespace VContainerFramework.Framework
{
    public class NetOuterProxy : NetworkProxy
    {
        public NetOuterProxy(AService service) : base(service)
        {
        }
    }
}
