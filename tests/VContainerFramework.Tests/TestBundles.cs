/*
 * Builds a temporary bundle folder for the asset tests. Bundles are collected together with their
 * dependencies and assets, and Write then serializes each one as JSON behind Offset zero bytes,
 * along with a manifest bundle and the list file that names it. The constructor adds the shader
 * bundle, so every instance has it, and Add records each asset path against its bundle for the
 * manifest. CreateAssetSystem configures a VAssetSystem on the same root and offset, so its reads
 * line up with the written prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using VContainerFramework.Framework;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VContainerFramework.Tests
{
    /// <summary>Writes bundles in the stand-in engine's JSON format, with the asset system's manifest.</summary>
    public sealed class TestBundles
    {
        /// <summary>
        /// A new GUID folder under the temp path for each instance keeps every test's files apart.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "vcf-tests", Guid.NewGuid().ToString("N"));
        public readonly int Offset;
        private readonly Dictionary<string, List<object>> bundles = new();
        private readonly Dictionary<string, string[]> deps = new();
        private readonly Dictionary<string, string> assetToBundle = new();

        public TestBundles(int offset = 0)
        {
            Offset = offset;
            Directory.CreateDirectory(Folder);
            Add("shaders.ab", null, new { name = "Blank/Unlit", type = "Shader" }, new { name = "Variants", type = "ShaderVariantCollection" });
        }

        public string Folder => Path.Combine(Root, "StreamingResources");

        public static object Text(string path, byte[] bytes) => new { name = Path.GetFileNameWithoutExtension(path), path, type = "TextAsset", bytes = Convert.ToBase64String(bytes) };

        public static object Prefab(string path, params object[] components) => new { name = Path.GetFileNameWithoutExtension(path), path, type = "GameObject", components };

        public static object Component(Type type, object fields = null) => fields == null ? new { type = type.AssemblyQualifiedName } : new { type = type.AssemblyQualifiedName, fields };

        /// <summary>Adds a bundle; every object with a path is registered in the manifest.</summary>
        public TestBundles Add(string bundle, string[] dependencies, params object[] objects)
        {
            // Adding a bundle name again replaces its objects and dependencies, but the path
            // registrations made earlier stay.
            bundles[bundle] = objects.ToList();
            deps[bundle] = dependencies ?? Array.Empty<string>();
            foreach (var o in objects)
            {
                // The path comes from a dictionary entry or from an anonymous object's path
                // property; shader objects have no path and aren't registered.
                var path = o is IDictionary<string, object> d ? d["path"] as string : o.GetType().GetProperty("path")?.GetValue(o) as string;
                // A path added again points at the last bundle that added it.
                if (path != null) assetToBundle[path] = bundle;
            }

            return this;
        }

        /// <summary>Writes list_manifest.json, the manifest bundle and each bundle, behind Offset bytes.</summary>
        public TestBundles Write()
        {
            // Path and AssetBundlePathList are read from the same unmodified dictionary, so they
            // stay in matching order; key and value likewise pair each asset path with its bundle.
            var manifest = new
            {
                name = "AssetBundleData",
                type = typeof(VManiFest).AssemblyQualifiedName,
                fields = new
                {
                    Path = deps.Keys.ToArray(),
                    AssetBundlePathList = deps.Values.Select(d => new { Data = d }).ToArray(),
                    key = assetToBundle.Keys.ToArray(),
                    value = assetToBundle.Values.ToArray(),
                    ShaderBundleName = "shaders.ab",
                },
            };
            // The list file names the manifest bundle on a single line.
            File.WriteAllText(Path.Combine(Folder, "list_manifest.json"), "manifest.ab\n");
            WriteBundle("manifest.ab", new object[] { manifest });
            foreach (var pair in bundles) WriteBundle(pair.Key, pair.Value);
            return this;
        }

        private void WriteBundle(string name, IEnumerable<object> objects)
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(new { objects });
            // Offset zero bytes go before the JSON, so with offset 16 the JSON starts at byte 16.
            File.WriteAllBytes(Path.Combine(Folder, name), new byte[Offset].Concat(json).ToArray());
        }

        /// <summary>An asset system set up as the launcher sets it up, over these files.</summary>
        public VAssetSystem CreateAssetSystem(bool webgl = false, string cdnBaseUrl = null)
        {
            var assets = new VAssetSystem();
            // The offset is passed as a ulong, and the folder argument matches Folder.
            assets.Configure(null, Root, (ulong)Offset, webgl, cdnBaseUrl, "StreamingResources/", true);
            return assets;
        }
    }
}
