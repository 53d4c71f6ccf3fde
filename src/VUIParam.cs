/*
 * Holds named values of any type for opening a screen. Set stores or overwrites a key and returns
 * the same instance for chaining. Get casts the stored object back to the requested type, or
 * returns the default when the key is absent.
 */
using System.Collections.Generic;

namespace VContainerFramework.Framework
{
    public class VUIParam
    {
        private readonly Dictionary<string, object> _data = new Dictionary<string, object>();

        public VUIParam Set<T>(string key, T value)
        {
            _data[key] = value;
            return this;
        }

        public T Get<T>(string key, T defaultValue = default)
        {
            if (_data.TryGetValue(key, out object value))
            {
                // A stored value of another type makes this cast throw rather than fall back to
                // defaultValue.
                return (T)value;
            }
            return defaultValue;
        }

        public bool Has(string key)
        {
            return _data.ContainsKey(key);
        }

        public void Clear()
        {
            _data.Clear();
        }

        public static VUIParam Create()
        {
            return new VUIParam();
        }
    }
}
