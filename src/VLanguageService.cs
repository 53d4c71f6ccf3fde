/*
 * Holds two string tables, a language table and a package table, each filled from key=value text
 * or from keyed binary data, and formats values with string.Format arguments. GetLang checks the
 * language table and falls back to Get, which checks only the package table and returns a visible
 * "(cannot find: key)" marker instead of throwing. Each Init call replaces its table rather than
 * merging into it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static VContainerFramework.Framework.VAssetSystem;
using VContainerFramework.Core;

namespace VContainerFramework.Framework
{
    public class VLanguageService : IVLanguageService
    {
        private Dictionary<string, string> _langDic;
        private Dictionary<string, string> _pkgDic;

        // ==================== 解析基础方法（别去乱动）====================

        public void Init(string content)
        {
            _langDic = new();
            ParseContent(content, _langDic);
            Debug.Log($"[VLanguageService] Language loaded: {_langDic.Count} entries");
        }

        public void InitPackage(string content)
        {
            _pkgDic = new();
            ParseContent(content, _pkgDic);
            Debug.Log($"[VLanguageService] LanguagePackage loaded: {_pkgDic.Count} entries");
        }

        /// <summary>
        /// Before any Init both tables are null, so lookups return the missing-key marker instead
        /// of failing.
        /// </summary>
        public string Get(string key, params object[] args)
        {
            if (_pkgDic != null && _pkgDic.TryGetValue(key, out var v))
                return FormatValue(v, args);
            return "(cannot find: " + key + ")";
        }

        public string GetLang(string key, params object[] args)
        {
            if (_langDic != null && _langDic.TryGetValue(key, out var v))
                return FormatValue(v, args);
            return Get(key, args);
        }

        public bool ContainsKey(string key)
        {
            return (_pkgDic != null && _pkgDic.ContainsKey(key)) ||
                   (_langDic != null && _langDic.ContainsKey(key));
        }
        /// <summary>
        /// 从 AB/资源包加载的二进制字节 加载语言数据（XOR解密）
        /// </summary>
        public void InitFromBinary(byte[] bytes)
        {
            // Assigns a new dictionary, so entries from an earlier text or binary load are
            // discarded.
            _langDic = ParseBinary(bytes);
            Debug.Log($"[VLanguageService] Language loaded from binary: {_langDic.Count} entries");
        }

        public void InitPackageFromBinary(byte[] bytes)
        {
            _pkgDic = ParseBinary(bytes);
            Debug.Log($"[VLanguageService] LanguagePackage loaded from binary: {_pkgDic.Count} entries");
        }

        // ==================== 🔥 通用：清理缓存（切换语言必用）===================
        public void Clear()
        {
            // Empties the tables without nulling them, so lookups return the missing-key marker
            // until the next Init.
            _langDic?.Clear();
            _pkgDic?.Clear();
        }

        // ==================== 解析核心（解析 key=value）====================
        private static Dictionary<string, string> ParseBinary(byte[] bytes)
        {
            // A key is read first, then the rest of the buffer is XORed in place with that key
            // repeating, and holds an int count followed by count key and value string pairs.
            var buf = new BinaryBuffer(bytes);

            buf.Read(out byte[] key);
            int start = buf.Position;
            
            for (int i = start; i < buf.Buffer.Length; i++)
                buf.Buffer[i] ^= key[(i - start) % key.Length];
            
            int count = buf.ReadInt32();
            
            // 防止文件损坏导致崩溃
            if (count < 0 || count > 100000)
            {
                Debug.LogError($"[VLanguageService] Invalid binary count: {count}, bytes corrupted");
                return new Dictionary<string, string>(); 
            }
            // Here a later duplicate overwrites the earlier entry, unlike ParseContent, which
            // keeps the first.
            var dic = new Dictionary<string, string>(count);
            for (int i = 0; i < count; i++)
            {
                string k = buf.ReadString();
                string v = buf.ReadString();
                dic[k] = v;
            }

            return dic;
        }
        private static void ParseContent(string content, Dictionary<string, string> dic)
        {
            dic.Clear();
            // Splits on \n only; a trailing \r is removed by the Trim below, so CRLF text parses
            // the same way.
            string[] lines = content.Split('\n');

            foreach (var raw in lines)
            {
                string line = raw.Trim();

                // 跳过空行 & 注释
                if (string.IsNullOrEmpty(line) || line.StartsWith("//"))
                    continue;

                // 分割一次 = 号，格式：key=value
                string[] split = line.Split(new[] { '=' }, 2);
                if (split.Length < 2)
                {
                    Debug.LogWarning("[VLanguageService] Invalid line: " + line);
                    continue;
                }

                // Keys are trimmed but values keep their leading spaces: the line " a = b " gives
                // key "a" and value " b", since the line Trim already removed the trailing space.
                string key = split[0].Trim();
                string value = split[1].Replace("\\n", "\n"); // 处理换行

                // The first occurrence wins; later duplicates are logged as warnings and ignored.
                if (dic.ContainsKey(key))
                {
                    Debug.LogWarning("[VLanguageService] Duplicate key: " + key);
                    continue;
                }

                dic[key] = value;
            }
        }

        private static string FormatValue(string value, object[] args)
        {
            // Without arguments the value is returned raw, so braces stay literal; with arguments,
            // string.Format throws FormatException on a malformed placeholder such as an unmatched
            // brace.
            if (args == null || args.Length == 0) return value;
            return string.Format(value, args);
        }
    }
}
