/*
 * Names transition styles: a fade, or a slide in from one of four edges.
 */
namespace VContainerFramework.Framework
{
    public enum AnimationType
    {
        Fade = 0,
        SlideFromLeft = 1,
        SlideFromRight = 2,
        SlideFromTop = 3,
        SlideFromBottom = 4
    }
}
