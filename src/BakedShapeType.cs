/*
 * Integer codes for baked shape kinds, kept as constants rather than an enum.
 */
namespace VContainerFramework.Framework
{
    public static class BakedShapeType
    {
        public const int Box = 0;
        public const int Capsule = 1;
        public const int Mesh = 2;
        public const int CompoundBox = 3;
    }
}
