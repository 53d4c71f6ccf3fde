/*
 * Lists four code types with fixed values zero through three.
 */
namespace VContainerFramework.Framework
{
    public enum VCodeType
    {
        huatuo = 0,
        abHotFix = 1,
        injectFix = 2,
        xlua = 3
    }
}
