/*
 * A string-keyed bag of boxed values handed to a scene on entry. Set overwrites any existing key
 * and returns the instance so calls can chain, and Get falls back to a default for missing keys.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace VContainerFramework.Framework
{
    [SuppressMessage("ReSharper", "CheckNamespace")]
    public class VSceneData
    {
        private readonly Dictionary<string, object> _data = new Dictionary<string, object>();

        /// <summary>
        /// 传参数（跳转时）
        /// </summary>
        public VSceneData Set<T>(string key, T value)
        {
            _data[key] = value;
            return this;
        }

        /// <summary>
        /// 取参数（Scene.OnEnterAsync 中）
        /// </summary>
        public T Get<T>(string key, T defaultValue = default)
        {
            // If the key exists but holds a different type, the cast below throws instead of
            // returning the default.
            if (_data.TryGetValue(key, out var value))
                return (T)value;
            return defaultValue;
        }

        public bool Has(string key) => _data.ContainsKey(key);

        public void Clear() => _data.Clear();

        /// <summary>
        /// 快捷构造
        /// </summary>
        public static VSceneData Create() => new VSceneData();
    }
}
