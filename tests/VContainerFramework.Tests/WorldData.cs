using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using VContainerFramework.Framework.SceneSpatial;

namespace VContainerFramework.Tests
{
    /// <summary>Builds small paged worlds the way the bake does: clusters, a BVH4, descriptors.</summary>
    internal static class WorldData
    {
        /// <summary>
        /// With one chunk per page, page (x, y) covers world x from 10x to 10x+10 and z from 10y to
        /// 10y+10.
        /// </summary>
        public const float ChunkSize = 10f;
        public const string ManifestPath = "Assets/GameRes/SceneSpatial/World.asset";

        public static string PagePath(Vector2Int coord) => $"Assets/GameRes/SceneSpatial/Page_{coord.x}_{coord.y}.asset";

        public static Mesh RockMesh() => new Mesh
        {
            name = "RockMesh",
            bounds = new Bounds(Vector3.zero, Vector3.one),
            subMeshes = new[] { new SubMeshRange { indexCount = 36 }, new SubMeshRange { indexStart = 36, indexCount = 12, baseVertex = 8 } },
        };

        public static Material RockMaterial(string shaderName = "Universal Render Pipeline/Lit", string name = "RockMat")
        {
            var material = new Material(new Shader { name = shaderName }) { name = name };
            material.SetFloat("_Surface", 0f);
            return material;
        }

        /// <summary>
        /// One resource per material; prototype p has LOD0 on key 2p (sub-mesh 0) and LOD1 on key
        /// 2p+1 (sub-mesh 1), each key on layer p.
        /// </summary>
        public static SceneSpatialWorldManifest Manifest(params string[] materialNames)
        {
            var manifest = ScriptableObject.CreateInstance<SceneSpatialWorldManifest>();
            manifest.ChunkSize = ChunkSize;
            manifest.ChunksPerPage = 1;
            manifest.Resources = materialNames.Select((m, i) => new SceneSpatialRenderResourceDescriptor(
                i, "Rock" + i, null, null, "RockMesh", 0, null, null, m, 0, "hash" + i, new Bounds(Vector3.zero, Vector3.one))).ToArray();
            // The LOD0 part is offset one unit up and LOD1 sits at the root; the LODs switch at
            // screen sizes 0.1 and 0.01.
            manifest.Prototypes = materialNames.Select((m, p) => new SceneSpatialObjectPrototypeDescriptor(
                p, "Rock" + p, new Bounds(Vector3.zero, Vector3.one), 0f, Vector3.zero, LODFadeMode.None, false, new[]
                {
                    new SceneSpatialLodDescriptor(0, 0.1f, 0f, new[] { new SceneSpatialRenderPartDescriptor(0, 2 * p, Matrix4x4.Translate(Vector3.up), new Bounds(Vector3.zero, Vector3.one)) }),
                    new SceneSpatialLodDescriptor(1, 0.01f, 0f, new[] { new SceneSpatialRenderPartDescriptor(1, 2 * p + 1, Matrix4x4.identity, new Bounds(Vector3.zero, Vector3.one)) }),
                })).ToArray();
            // Both keys of prototype p use resource p and layer p, so each material draws on its
            // own layer.
            manifest.RenderKeys = materialNames.SelectMany((m, p) => new[]
            {
                new SceneSpatialRenderKeyDescriptor(2 * p, p, 0) { Layer = p },
                new SceneSpatialRenderKeyDescriptor(2 * p + 1, p, 1) { Layer = p },
            }).ToArray();
            return manifest;
        }

        /// <summary>Adds a page of the given instances, one cluster per prototype, to the manifest.</summary>
        public static SceneSpatialPageAsset Page(SceneSpatialWorldManifest manifest, Vector2Int coord, params (int prototype, Vector3 position)[] instances)
        {
            var origin = new Vector3(coord.x * ChunkSize, 0f, coord.y * ChunkSize);
            // Pages are 200 units tall around y = 0; coord (5, 0) gives center (55, 0, 5).
            var pageBounds = new Bounds(origin + new Vector3(ChunkSize / 2, 0f, ChunkSize / 2), new Vector3(ChunkSize, 200f, ChunkSize));
            // Sorting by prototype makes each cluster a contiguous run of instances starting at
            // the first index of its prototype.
            var ordered = instances.OrderBy(i => i.prototype).ToArray();
            var clusters = ordered.GroupBy(i => i.prototype).Select(g =>
            {
                int start = Array.FindIndex(ordered, i => i.prototype == g.Key);
                // Each instance counts as a 4-unit cube in its cluster's bounds.
                var bounds = new Bounds(g.First().position, Vector3.one * 4f);
                foreach (var i in g) bounds.Encapsulate(new Bounds(i.position, Vector3.one * 4f));
                return new SceneSpatialRenderCluster(bounds, g.Key, start, g.Count());
            }).ToArray();
            var bvh = SceneSpatialBvh4Builder.Build(clusters);
            var data = new SceneSpatialPageData
            {
                PageCoord = coord,
                Bounds = pageBounds,
                ContentHash = $"page{coord.x}_{coord.y}",
                Chunks = new[] { new SceneSpatialChunkHeader(coord, pageBounds, bvh.RootIndex, 0, bvh.Nodes.Length, 0, clusters.Length) },
                BvhNodes = bvh.Nodes,
                Clusters = bvh.OrderedClusterIndices.Select(i => clusters[i]).ToArray(),
                Instances = ordered.Select(i => new SceneSpatialInstance(i.position, Quaternion.Euler(0, 90, 0), new Vector3(1, 2, 1))).ToArray(),
                RequiredResourceIds = ordered.Select(i => manifest.RenderKeys[2 * i.prototype].ResourceId).Distinct().OrderBy(r => r).ToArray(),
            };
            var asset = ScriptableObject.CreateInstance<SceneSpatialPageAsset>();
            asset.name = $"Page_{coord.x}_{coord.y}";
            asset.Data = data;
            asset.Resources = data.RequiredResourceIds.Select(r => new SceneSpatialPageResourceBinding(
                r, RockMesh(), RockMaterial(name: manifest.Resources[r].MaterialName), manifest.Resources[r].ContentHash)).ToArray();
            var descriptor = new SceneSpatialPageDescriptor(coord, pageBounds, PagePath(coord), data.ContentHash,
                1, data.BvhNodes.Length, data.Clusters.Length, data.Instances.Length, 4096);
            // The descriptor copies the page's hash now; changing the page's ContentHash
            // afterwards makes the two disagree.
            manifest.Pages = manifest.Pages.Append(descriptor).ToArray();
            return asset;
        }

        /// <summary>An object in the stand-in bundle format: engine objects inline, fields by name.</summary>
        public static object Asset(string path, UnityEngine.Object asset) => new Dictionary<string, object>
        {
            ["name"] = asset.name,
            ["path"] = path,
            ["type"] = asset.GetType().AssemblyQualifiedName,
            ["fields"] = Fields(asset),
        };

        private static Dictionary<string, object> Fields(object target)
        {
            var fields = new Dictionary<string, object>();
            // Walks up base types so private fields of each level are included once, stopping
            // before UnityEngine.Object, object and ValueType.
            for (var t = target.GetType(); t != null && t != typeof(UnityEngine.Object) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Same field rules as Unity's serializer: public or [SerializeField], not
                    // readonly, not [NonSerialized], not a delegate.
                    if (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute), false) || typeof(Delegate).IsAssignableFrom(field.FieldType) ||
                        !(field.IsPublic || field.IsDefined(typeof(SerializeField)))) continue;
                    fields[field.Name] = Describe(field.GetValue(target));
                }
            }

            return fields;
        }

        /// <summary>
        /// Order matters: engine objects, strings and dictionaries must match before the
        /// IEnumerable case, which would otherwise take them.
        /// </summary>
        private static object Describe(object value) => value switch
        {
            null => null,
            UnityEngine.Object o => new Dictionary<string, object> { ["name"] = o.name, ["type"] = o.GetType().AssemblyQualifiedName, ["fields"] = Fields(o) },
            string or bool or int or uint or long or float or double or IDictionary => value,
            Enum e => e.ToString(),
            IEnumerable items => items.Cast<object>().Select(Describe).ToList(),
            _ => Fields(value),
        };
    }
}
