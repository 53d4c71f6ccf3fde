/*
 * Stores serialized asset-bundle data as parallel arrays and answers two lookups from them: asset
 * path to bundle name, and bundle name to dependency list. Each lookup dictionary is built lazily
 * on first query under a shared lock and published by assigning its field. It is discarded when
 * its arrays are replaced or the object is deserialized, so the next query rebuilds it. Readers
 * use a published dictionary without locking and take the lock only to build one.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VContainerFramework.Core;

namespace VContainerFramework.Framework
{
    public class VManiFest : ScriptableObject, ISerializationCallbackReceiver
    {
        /// <summary>
        /// Path[i] pairs with AssetBundlePathList[i], and key[i] with value[i]; the extra tail of
        /// the longer array in a pair is ignored.
        /// </summary>
        public string[] Path;
        public VListData[] AssetBundlePathList;
        public string[] key;
        public string[] value;
        public string ShaderBundleName;

        [NonSerialized]
        private Dictionary<string, List<string>> _dependencyLookup;

        [NonSerialized]
        private Dictionary<string, string> _assetBundleLookup;

        /// <summary>
        /// GetLookupLock recreates this object whenever it is null.
        /// </summary>
        [NonSerialized]
        private object _lookupLock = new object();

        public void InitAssetBundleData(string[] paths, VListData[] deps)
        {
            Path = paths;
            AssetBundlePathList = deps;
            // Nulling under the lock waits for any build in progress to finish, so the next query
            // builds from the new arrays.
            lock (GetLookupLock())
            {
                _dependencyLookup = null;
            }
        }

        public List<string> GetDependencies(string abName)
        {
            if (string.IsNullOrEmpty(abName)) return null;

            // An empty name, an unknown name and a name stored with null dependencies all return
            // null; a found name returns the same list instance on every call until the lookup is
            // rebuilt.
            return EnsureDependencyLookup().TryGetValue(abName, out List<string> deps) ? deps : null;
        }

        public string GetABnameByAssetPath(string assetPath)
        {
            if (string.IsNullOrEmpty(assetPath)) return null;

            return EnsureAssetBundleLookup().TryGetValue(assetPath, out string abName) ? abName : null;
        }

        public void InitMainFestData(string[] keys, string[] values)
        {
            key = keys;
            value = values;
            lock (GetLookupLock())
            {
                _assetBundleLookup = null;
            }
        }

        public void OnBeforeSerialize()
        {
        }

        /// <summary>
        /// Dropping both lookups after the arrays are filled from serialized data forces the next
        /// query to rebuild from them.
        /// </summary>
        public void OnAfterDeserialize()
        {
            _dependencyLookup = null;
            _assetBundleLookup = null;
        }

        private object GetLookupLock()
        {
            if (_lookupLock == null)
            {
                _lookupLock = new object();
            }
            return _lookupLock;
        }

        /// <summary>
        /// Returns the lookup it found or built, which a concurrent reinit cannot null under the
        /// caller.
        /// </summary>
        private Dictionary<string, List<string>> EnsureDependencyLookup()
        {
            // The field is read once into a local, so a concurrent reset to null cannot change the
            // dictionary returned.
            var published = _dependencyLookup;
            if (published != null) return published;
            
            lock (GetLookupLock())
            {
                // Second check inside the lock, so two callers that both missed the fast path do
                // not both build.
                if (_dependencyLookup != null) return _dependencyLookup;
                
                var lookup = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                // Uses the shorter length: with 5 paths and 3 dependency entries, only the first 3
                // paths are indexed.
                int count = Math.Min(Path?.Length ?? 0, AssetBundlePathList?.Length ?? 0);

                for (int i = 0; i < count; i++)
                {
                    var path = Path[i];
                    // Empty paths are skipped and the first entry wins for a duplicate path; a
                    // null dependency entry is stored as null.
                    if (!string.IsNullOrEmpty(path) && !lookup.ContainsKey(path))
                    {
                        lookup.Add(path, AssetBundlePathList[i]?.Data);
                    }
                }

                _dependencyLookup = lookup;
                return lookup;
            }
        }

        private Dictionary<string, string> EnsureAssetBundleLookup()
        {
            var published = _assetBundleLookup;
            if (published != null) return published;
            
            lock (GetLookupLock())
            {
                if (_assetBundleLookup != null) return _assetBundleLookup;
                
                var lookup = new Dictionary<string, string>(StringComparer.Ordinal);
                int count = Math.Min(key?.Length ?? 0, value?.Length ?? 0);

                for (int i = 0; i < count; i++)
                {
                    var k = key[i];
                    // Same rules as the dependency lookup: empty keys are skipped and the first
                    // duplicate wins.
                    if (!string.IsNullOrEmpty(k) && !lookup.ContainsKey(k))
                    {
                        lookup.Add(k, value[i]);
                    }
                }

                _assetBundleLookup = lookup;
                return lookup;
            }
        }
    }
}
