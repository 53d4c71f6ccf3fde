/*
 * Plain scene-load settings: path, id, additive flag, loading-screen flag (on by default), and
 * fade-in/out values of 0.3 and 0.2.
 */
using System.Diagnostics.CodeAnalysis;

namespace VContainerFramework.Framework
{
    [SuppressMessage("ReSharper", "CheckNamespace")]
    public class VSceneConfig
    {
        public string Path;
        public string SceneId;
        public bool Additive;
        public bool ShowLoading = true;
        public float FadeIn = 0.3f;
        public float FadeOut = 0.2f;
    }
}
