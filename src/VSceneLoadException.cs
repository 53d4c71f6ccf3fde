/*
 * Exception for a failed scene load that carries the scene id; both constructors turn a null id
 * into an empty string, so SceneId is never null.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace VContainerFramework.Framework
{
    [SuppressMessage("ReSharper", "CheckNamespace")]
    public sealed class VSceneLoadException : Exception
    {
        public string SceneId { get; }

        public VSceneLoadException(string sceneId, string message)
            : base(message)
        {
            SceneId = sceneId ?? string.Empty;
        }

        public VSceneLoadException(string sceneId, string message, Exception innerException)
            : base(message, innerException)
        {
            SceneId = sceneId ?? string.Empty;
        }
    }
}
