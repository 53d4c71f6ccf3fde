/*
 * Last-in-first-out history of scene ids, each with the data it was entered with; TryPop returns
 * the newest pair, or false with both outputs null when empty.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace VContainerFramework.Framework
{
    [SuppressMessage("ReSharper", "CheckNamespace")]
    public class VSceneStack
    {
        /// <summary>
        /// Stored as a tuple so an id and its data always pop together.
        /// </summary>
        private readonly Stack<(string sceneId, VSceneData data)> _stack
            = new Stack<(string sceneId, VSceneData data)>();

        public void Push(string sceneId, VSceneData data)
        {
            _stack.Push((sceneId, data));
        }

        public bool TryPop(out string sceneId, out VSceneData data)
        {
            if (_stack.Count > 0)
            {
                (sceneId, data) = _stack.Pop();
                return true;
            }
            sceneId = null;
            data = null;
            return false;
        }

        public void Clear() => _stack.Clear();

        public int Count => _stack.Count;
    }
}
