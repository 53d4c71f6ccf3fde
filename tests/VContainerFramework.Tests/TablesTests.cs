/*
 * Checks config tables and language strings against byte layouts built here. StageRow and Str
 * write a row the way StageConfig is expected to read it, and ConfigTable wraps rows in the keyed,
 * masked table layout. The first test stores these tables in bundles and reads them through
 * VConfigSystem. The second test feeds VLanguageService text and binary data and checks which
 * source answers each key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using VContainerFramework.Framework;
using Xunit;

namespace VContainerFramework.Tests
{
    public class TablesTests
    {
        /// <summary>
        /// A length-prefixed UTF-8 string: a 4-byte byte count in host order, then the bytes, so
        /// "x" takes 5 bytes in all.
        /// </summary>
        private static byte[] Str(string s) => BitConverter.GetBytes(Encoding.UTF8.GetByteCount(s)).Concat(Encoding.UTF8.GetBytes(s)).ToArray();

        /// <summary>
        /// Row: an 8-byte id, the path, the panelClass, a 4-byte layer, a 4-byte alreadyOpen, then
        /// one byte each for usePool and showLoading; row 15 with "x" and "y" is 8+5+5+4+4+2 = 28
        /// bytes.
        /// </summary>
        internal static byte[] StageRow(long id, string path, string panelClass, int layer, int alreadyOpen = 2, bool usePool = true, bool showLoading = false) =>
            BitConverter.GetBytes(id).Concat(Str(path)).Concat(Str(panelClass)).Concat(BitConverter.GetBytes(layer))
                .Concat(BitConverter.GetBytes(alreadyOpen)).Concat(new byte[] { (byte)(usePool ? 1 : 0), (byte)(showLoading ? 1 : 0) }).ToArray();

        /// <summary>The table layout VConfigSystem reads: key array, key-layered rows, 0xDC on even bytes.</summary>
        internal static byte[] ConfigTable(params byte[][] rows)
        {
            byte[] key = { 0x11, 0x22, 0x33 };
            // Payload: a 2-byte row count, then each row behind its own 2-byte length.
            var payload = BitConverter.GetBytes((ushort)rows.Length)
                .Concat(rows.SelectMany(r => BitConverter.GetBytes((ushort)r.Length).Concat(r))).ToArray();
            // Payload byte i is XORed with key[i % 3], so the key starts over every three bytes.
            for (int i = 0; i < payload.Length; i++) payload[i] ^= key[i % key.Length];
            var data = BitConverter.GetBytes(key.Length).Concat(key).Concat(payload).ToArray();
            // The even-indexed bytes of the whole table, key length and key included, are then
            // XORed with 0xDC.
            for (int i = 0; i < data.Length; i += 2) data[i] ^= 0xDC;
            return data;
        }

        [Fact]
        public void ConfigTablesLoadFromBundlesAndAnswerById()
        {
            var rows = new[] { StageRow(13, "Assets/UI/Login.prefab", "LoginPanel", 100), StageRow(14, "Assets/UI/Battle.prefab", "BattlePanel", 200), StageRow(15, "x", "y", 0) };
            var full = ConfigTable(rows);
            // Cutting off 5 bytes breaks only the last row, so the truncated table is expected to
            // give rows 13 and 14.
            var cut = full.Take(full.Length - 5).ToArray();
            var files = new TestBundles()
                .Add("config.ab", null, TestBundles.Text("Assets/Config/Stage.bytes", full), TestBundles.Text("Assets/Config/StageCut.bytes", cut),
                    TestBundles.Text("Assets/Config/StageBad.bytes", new byte[] { 1, 2, 3 }))
                .Write();
            var assets = files.CreateAssetSystem();
            Player.Run(assets.InitializeAsync);

            var configs = new VConfigSystem(assets);
            configs.RegisterConfig<StageConfig>("Assets/Config/Stage.bytes");
            Player.Run(configs.LoadAllConfigsAsync);
            Assert.True(configs.IsConfigLoaded<StageConfig>());
            var login = configs.GetConfigById<StageConfig>(13);
            Assert.Equal(("Assets/UI/Login.prefab", "LoginPanel", 100, 2, true, false), (login.path, login.panelClass, login.layer, login.alreadyOpen, login.usePool, login.showLoading));
            // Repeated lookups return the same cached object.
            Assert.Same(login, configs.GetConfigById<StageConfig>(13));
            Assert.Equal(new long[] { 13, 14, 15 }, configs.GetAllConfigs<StageConfig>().Select(c => c.id).OrderBy(i => i));
            Assert.True(configs.ContainsConfig<StageConfig>(14));
            Assert.False(configs.ContainsConfig<StageConfig>(99));
            Assert.Null(configs.GetConfigById<StageConfig>(99));
            // Loading the tables leaves no asset referenced.
            Assert.Empty(assets.GetAssetDebugInfo());

            Assert.True(configs.ClearConfig<StageConfig>());
            Assert.False(configs.IsConfigLoaded<StageConfig>());
            // After ClearConfig a lookup still answers, so the test expects the table to load
            // again when it is needed.
            Assert.Equal("BattlePanel", configs.GetConfigById<StageConfig>(14).panelClass);

            var truncated = new VConfigSystem(assets);
            truncated.RegisterConfig<StageConfig>("Assets/Config/StageCut.bytes");
            // GetAllConfigs on a table that was never loaded reads the table itself.
            Assert.Equal(new long[] { 13, 14 }, truncated.GetAllConfigs<StageConfig>().Select(c => c.id).OrderBy(i => i));

            var missing = new VConfigSystem(assets);
            missing.RegisterConfig<StageConfig>("Assets/Config/None.bytes");
            // A path with no asset gives null rather than an empty list.
            Assert.Null(missing.GetAllConfigs<StageConfig>());

            // A table that fails to decode still gives its asset back, sync and async.
            var bad = new VConfigSystem(assets);
            bad.RegisterConfig<StageConfig>("Assets/Config/StageBad.bytes");
            Assert.Null(bad.GetAllConfigs<StageConfig>());
            Player.Run(bad.LoadAllConfigsAsync);
            // A failed decode leaves the table marked as not loaded.
            Assert.False(bad.IsConfigLoaded<StageConfig>());
            Assert.Empty(assets.GetAssetDebugInfo());
        }

        [Fact]
        public void LanguageFallsBackFromLanguageToPackageToPlaceholder()
        {
            var language = new VLanguageService();
            // Text rules under test: lines starting with // and blank lines are skipped, \n in a
            // value becomes a newline, the first greet wins over a later one, and the broken line
            // without = causes no failure.
            language.Init("// comment\r\n\r\ngreet=Hello {0}\nmulti=a\\nb\ngreet=ignored\nbroken line\n");
            language.InitPackage("only_pkg=From package\ngreet=package greet\n");
            // Arguments fill {0}, and without arguments the placeholder is left as it is.
            Assert.Equal("Hello Ann", language.GetLang("greet", "Ann"));
            Assert.Equal("Hello {0}", language.GetLang("greet"));
            Assert.Equal("a\nb", language.GetLang("multi"));
            Assert.Equal("From package", language.GetLang("only_pkg"));
            // A key found in neither table gives the placeholder text containing the key.
            Assert.Equal("(cannot find: nothing)", language.GetLang("nothing"));
            Assert.True(language.ContainsKey("only_pkg"));

            byte[] key = { 7, 9 };
            var entries = new[] { ("k1", "v1"), ("k2", "value {0}"), ("k1", "v1 again") };
            // Binary layout: a 4-byte entry count, then the key and value strings, XORed with the
            // key in a cycle and placed behind the key length and the key.
            var payload = BitConverter.GetBytes(entries.Length).Concat(entries.SelectMany(e => Str(e.Item1).Concat(Str(e.Item2)))).ToArray();
            for (int i = 0; i < payload.Length; i++) payload[i] ^= key[i % key.Length];
            language.InitFromBinary(BitConverter.GetBytes(key.Length).Concat(key).Concat(payload).ToArray());
            // In binary data the later k1 wins.
            Assert.Equal("v1 again", language.GetLang("k1"));
            Assert.Equal("value 5", language.GetLang("k2", 5));
            // The binary load replaced the text entries, so greet now falls back to the package.
            Assert.Equal("package greet", language.GetLang("greet"));

            // After Clear, k1 is no longer found.
            language.Clear();
            Assert.Equal("(cannot find: k1)", language.GetLang("k1"));
        }
    }
}
