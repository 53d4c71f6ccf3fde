namespace VContainerFramework.Framework
{
}
