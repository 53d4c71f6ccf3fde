/*
 * Loads binary config tables from text assets and serves typed rows by long id. Callers register a
 * type against an asset path, then either load all pending paths at once, synchronously or
 * asynchronously, or let the first query for a type load it lazily through EnsureLoaded. Each
 * asset's bytes pass through two masking steps, a fixed byte mask in RemoveXorLayer and a keyed
 * mask inside ConfigTable, before the table indexes each row's offset. Rows are constructed
 * through the type's constructor that takes a BinaryBuffer, only when first requested, and are
 * then cached.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using VContainerFramework.Core;

namespace VContainerFramework.Framework
{
    public class VConfigSystem : IVConfigSystem
    {
        private readonly IVAssetSystem _assetSystem;
        /// <summary>
        /// One table per config type; a later load of the same type replaces the earlier table.
        /// </summary>
        private readonly Dictionary<Type, ConfigTable> _tables = new Dictionary<Type, ConfigTable>();
        /// <summary>
        /// Keyed by path, so registering a path again replaces its type and resets Loaded, while
        /// two paths with the same type both stay registered.
        /// </summary>
        private readonly Dictionary<string, ConfigLoadInfo> _loadInfos = new Dictionary<string, ConfigLoadInfo>();
        /// <summary>
        /// The constant RemoveXorLayer applies to even byte positions.
        /// </summary>
        private const byte XOR_KEY = 0xDC;

        public VConfigSystem(IVAssetSystem assetSystem)
        {
            _assetSystem = assetSystem;
        }

        /// <summary>
        /// 配置模块异步初始化：加载所有已注册的配置文件
        /// </summary>
        public async Task InitializeAsync()
        {
            await LoadAllConfigsAsync();
            Debug.Log("VConfigSystem initialized");
        }

        public void RegisterConfig<T>(string path)
        {
            RegisterConfig(typeof(T), path);
        }

        /// <summary>
        /// An empty path is logged and ignored; nothing is loaded here, because registration only
        /// queues the path for LoadAllConfigs or for a lazy load on first query.
        /// </summary>
        public void RegisterConfig(Type configType, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                Debug.LogError("VConfigSystem: config path is null, type: " + configType.Name);
                return;
            }

            _loadInfos[path] = new ConfigLoadInfo
            {
                ConfigType = configType,
                Path = path,
                Loaded = false
            };
        }

        /// <summary>
        /// Starts every pending load before awaiting any of them, so loads can overlap; each
        /// LoadConfigAsync logs its own failure instead of throwing, so one bad path does not fault
        /// WhenAll.
        /// </summary>
        public async Task LoadAllConfigsAsync()
        {
            List<Task> tasks = new List<Task>();
            foreach (var kv in _loadInfos)
            {
                if (kv.Value.Loaded) continue;
                tasks.Add(LoadConfigAsync(kv.Value.Path, kv.Value.ConfigType));
            }
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Synchronous counterpart; paths already marked Loaded are skipped, so calling it twice
        /// loads each path once unless it was cleared in between.
        /// </summary>
        public void LoadAllConfigs()
        {
            foreach (var kv in _loadInfos)
            {
                if (kv.Value.Loaded) continue;
                LoadConfig(kv.Value.Path, kv.Value.ConfigType);
            }
        }

        public async Task LoadConfigAsync<T>(string path)
        {
            await LoadConfigAsync(path, typeof(T));
        }

        public async Task LoadConfigAsync(string path, Type configType)
        {
            try
            {
                // A missing asset is logged and the path stays unmarked, so a later query for the
                // type retries it through EnsureLoaded.
                var info = await _assetSystem.LoadAsync<TextAsset>(path);
                if (info?.Asset == null)
                {
                    Debug.LogError("VConfigSystem: load config failed, path: " + path);
                    return;
                }

                LoadAndRelease(path, configType, info);
            }
            catch (Exception e)
            {
                // Any exception from loading or decoding is logged with its message only, and the
                // path stays pending.
                Debug.LogError($"VConfigSystem: async load config exception, path: {path}, error: {e.Message}");
            }
        }

        public void LoadConfig<T>(string path)
        {
            LoadConfig(path, typeof(T));
        }

        public void LoadConfig(string path, Type configType)
        {
            try
            {
                // Blocking load, used by LoadAllConfigs and by the lazy path in EnsureLoaded.
                var info = _assetSystem.Load<TextAsset>(path);
                if (info?.Asset == null)
                {
                    Debug.LogError("VConfigSystem: load config failed, path: " + path);
                    return;
                }

                LoadAndRelease(path, configType, info);
            }
            catch (Exception e)
            {
                Debug.LogError($"VConfigSystem: sync load config exception, path: {path}, error: {e.Message}");
            }
        }

        /// <summary>
        /// A registered but not yet loaded type is loaded synchronously first; a type with no table
        /// returns default.
        /// </summary>
        public T GetConfigById<T>(long id)
        {
            EnsureLoaded<T>();
            if (!_tables.TryGetValue(typeof(T), out var table)) return default;
            return (T)table.Get(id);
        }

        /// <summary>
        /// Builds a new typed array on each call, constructing and caching any rows not yet read;
        /// returns null rather than an empty array when the type has no table.
        /// </summary>
        public T[] GetAllConfigs<T>()
        {
            EnsureLoaded<T>();
            if (!_tables.TryGetValue(typeof(T), out var table)) return null;

            var list = table.GetAll();
            T[] result = new T[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                result[i] = (T)list[i];
            }
            return result;
        }

        public bool ContainsConfig<T>(long id)
        {
            EnsureLoaded<T>();
            return _tables.TryGetValue(typeof(T), out var table) && table.Contains(id);
        }

        /// <summary>
        /// Drops every table and marks every registered path pending again, so the next query or
        /// LoadAllConfigs reloads from assets; registrations are kept.
        /// </summary>
        public void ClearAllConfigs()
        {
            foreach (var kv in _tables) kv.Value.Clear();
            _tables.Clear();
            foreach (var kv in _loadInfos) kv.Value.Loaded = false;
        }

        /// <summary>
        /// Resets only the paths registered for T; returns true even when no table existed.
        /// </summary>
        public bool ClearConfig<T>()
        {
            var type = typeof(T);
            if (_tables.TryGetValue(type, out var table))
            {
                table.Clear();
                _tables.Remove(type);
            }
            foreach (var kv in _loadInfos)
            {
                if (kv.Value.ConfigType == type) kv.Value.Loaded = false;
            }
            return true;
        }

        /// <summary>
        /// Forces every row of T to be constructed and cached now, so later lookups skip
        /// construction.
        /// </summary>
        public void PreloadAll<T>()
        {
            GetAllConfigs<T>();
        }

        /// <summary>
        /// True once a table exists, even if parsing stopped early on corrupt data.
        /// </summary>
        public bool IsConfigLoaded<T>()
        {
            return _tables.ContainsKey(typeof(T));
        }

        /// <summary>
        /// Loads at most one path, the first pending path it finds for the type, and only when no
        /// table exists yet; any other path registered for the same type is not loaded here.
        /// </summary>
        private void EnsureLoaded<T>()
        {
            Type type = typeof(T);
            if (_tables.ContainsKey(type)) return;
            foreach (var kv in _loadInfos)
            {
                if (kv.Value.ConfigType == type && !kv.Value.Loaded)
                {
                    LoadConfig(kv.Value.Path, type);
                    return;
                }
            }
        }

        /// <summary>Decodes the table and releases its asset whether or not decoding succeeds.</summary>
        private void LoadAndRelease(string path, Type configType, VAssetSystem.AssetLoadInfo info)
        {
            try
            {
                DoLoad(configType, ((TextAsset)info.Asset).bytes);
                // Marked only after the table is built, so a decode failure leaves the path
                // pending and open to a retry.
                MarkLoaded(path);
            }
            finally
            {
                info.Release(true);
            }
        }

        private void DoLoad(Type configType, byte[] raw)
        {
            // The mask is removed on a copy, so the array passed in is not altered; ConfigTable
            // then decodes that copy in place.
            byte[] data = RemoveXorLayer(raw);
            ConfigTable table = new ConfigTable(configType, data);
            _tables[configType] = table;
        }

        private void MarkLoaded(string path)
        {
            if (_loadInfos.TryGetValue(path, out var info)) info.Loaded = true;
        }


        private static byte[] RemoveXorLayer(byte[] raw)
        {
            byte[] data = new byte[raw.Length];
            Buffer.BlockCopy(raw, 0, data, 0, raw.Length);
            for (int i = 0; i < data.Length; i++)
            {
                // Only even positions change: of bytes at positions 0 to 3, positions 0 and 2 are
                // XORed with XOR_KEY and positions 1 and 3 are copied as they are.
                if (i % 2 == 0) data[i] ^= XOR_KEY;
            }
            return data;
        }

        /// <summary>
        /// Used by ConfigTable.Get to put a fresh BinaryBuffer at the start of a row.
        /// </summary>
        private static BinaryBuffer CreateBinaryBuffer(byte[] data) => new BinaryBuffer(data);
        private static void SetBinaryBufferPosition(BinaryBuffer bf, int pos) => bf.Position = pos;

        // ==========================================================
        // 内部类：配置数据表 + 加载信息
        // ==========================================================
        private class ConfigTable
        {
            /// <summary>
            /// _posMap maps each row id to the offset where that row's id begins, just after its
            /// length prefix, and _cache holds the rows already constructed.
            /// </summary>
            private readonly Type _configType;
            private readonly byte[] _rawData;
            private readonly Dictionary<long, int> _posMap;
            private readonly Dictionary<long, object> _cache;

            public ConfigTable(Type configType, byte[] data)
            {
                _configType = configType;
                _cache = new Dictionary<long, object>();
                
                // A key is read first with ReadByteArray; everything after it is masked with that
                // key and holds a ushort row count followed by rows, each with a ushort length
                // that includes its 8-byte id.
                var reader = new VByteReader(data);
                var keyBytes = reader.ReadByteArray();
                int start = reader.Position;
                
                // Decodes in place, starting where the key ends: with a 3-byte key, body bytes
                // start, start+1, start+2 and start+3 use key bytes 0, 1, 2 and 0.
                for (int i = start; i < data.Length; i++)
                    data[i] ^= keyBytes[(i - start) % keyBytes.Length];
                
                var count = reader.ReadUInt16();
                _posMap = new(count);
                int length = data.Length;
                
                // Rows after a truncated or corrupt entry are dropped while those already indexed
                // are kept; a duplicate id keeps the later row's offset.
                for (int i=0; i<count; i++)
                {
                    if (reader.Position + 2 > length) break;
                    var dataLength = reader.ReadUInt16();
                    // A row shorter than 8 bytes cannot hold its id, and a row running past the
                    // end of the data would be read outside it.
                    if (dataLength < 8 || reader.Position + dataLength > length)
                    {
                        Debug.LogError($"VConfigSystem: config file corrupted, type={_configType.Name}, len={dataLength}");
                        break;
                    }
                    var mark = reader.Position;
                    var id = reader.ReadInt64();
                    // Skips the rest of the row unparsed: with dataLength 20, the id takes 8 bytes
                    // and the remaining 12 are skipped.
                    reader.Position += dataLength - 8;
                    _posMap[id] = mark;
                }
                // The decoded array is kept so that rows can be built from it later, on demand.
                _rawData = data;
            }

            public object Get(long id)
            {
                if (_cache.TryGetValue(id, out var obj)) return obj;
                if (!_posMap.TryGetValue(id, out int pos)) return null;

                // Each row gets its own buffer over the shared data, so rows are read
                // independently; the config type needs a constructor that takes a BinaryBuffer.
                var bf = CreateBinaryBuffer(_rawData);
                SetBinaryBufferPosition(bf, pos);
                obj = Activator.CreateInstance(_configType, bf);
                _cache[id] = obj;
                return obj;
            }

            public bool Contains(long id) => _posMap.ContainsKey(id);

            /// <summary>
            /// Follows _posMap key order, and Get caches each row, so after GetAll every row of the
            /// table is held in memory.
            /// </summary>
            public List<object> GetAll()
            {
                var list = new List<object>(_posMap.Count);
                foreach (var key in _posMap.Keys)
                {
                    var obj = Get(key);
                    if (obj != null) list.Add(obj);
                }
                return list;
            }

            /// <summary>
            /// Empties both maps but keeps _rawData; the owning system drops the table right after
            /// this.
            /// </summary>
            public void Clear()
            {
                _cache.Clear();
                _posMap.Clear();
            }
        }

        /// <summary>
        /// Mutable per-path load record; Loaded becomes true only after a successful decode and
        /// goes back to false when the path is cleared.
        /// </summary>
        private class ConfigLoadInfo
        {
            public Type ConfigType;
            public string Path;
            public bool Loaded;
        }
    }
}
