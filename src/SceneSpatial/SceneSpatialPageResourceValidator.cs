/*
 * Cross-checks one page's data and its loaded resource bindings against the world manifest.
 * Validate first rejects nulls. It then requires exactly one manifest descriptor whose hash, array
 * counts and bounds match the page, and requires RequiredResourceIds and bindings to line up index
 * by index in strictly ascending order. Next it walks each cluster's prototype LOD parts through
 * render keys to resource ids, which the page must declare. It compares each binding's mesh,
 * material and hash with its manifest resource, and finally rejects declared ids that no part
 * uses. The first failed check sets error and returns false; on success error is null.
 */
using System;
using UnityEngine;

namespace VContainerFramework.Framework.SceneSpatial
{
    /// <summary>
    /// Built-content equality used by runtime loading. It compares names, bounds and hashes
    /// rather than Unity instance IDs, and verifies the page resource relationship against
    /// the manifest.
    /// </summary>
    public static class SceneSpatialPageResourceValidator
    {
        /// <summary>
        /// Tolerance applied in Approximately to the Euclidean difference between centers and
        /// between extents.
        /// </summary>
        private const float BoundsEpsilon = 0.001f;

        public static bool Validate(
            SceneSpatialPageData page,
            SceneSpatialPageResourceBinding[] bindings,
            SceneSpatialWorldManifest manifest,
            out string error)
        {
            if (page == null || bindings == null || manifest == null)
            {
                error = "Page, resource bindings, and manifest are required.";
                return false;
            }
            // Checked up front so every later loop can index these arrays without null tests.
            if (page.Chunks == null
                || page.BvhNodes == null
                || page.Clusters == null
                || page.Instances == null
                || page.RequiredResourceIds == null
                || manifest.Pages == null
                || manifest.Resources == null
                || manifest.RenderKeys == null
                || manifest.Prototypes == null)
            {
                error = "Page or manifest arrays are null.";
                return false;
            }

            if (!ValidatePageDescriptor(page, manifest.Pages, out error))
                return false;
            var pageResources = page.RequiredResourceIds;
            if (bindings.Length != pageResources.Length)
            {
                error = "Page resource binding count does not match RequiredResourceIds.";
                return false;
            }

            // Starting below zero makes the strict-increase test also reject negative ids.
            // Example: ids {0, 2, 2} fail at index 2, and {1, 3} with bindings {1, 4} fail the
            // alignment test. This ascending order is what lets Array.BinarySearch work on
            // pageResources further down.
            var previousResource = -1;
            for (var i = 0; i < pageResources.Length; i++)
            {
                var resourceId = pageResources[i];
                if (resourceId <= previousResource
                    || resourceId < 0
                    || resourceId >= manifest.Resources.Length
                    || bindings[i].ResourceId != resourceId)
                {
                    error = "RequiredResourceIds and bindings must be sorted, unique, in range, and aligned.";
                    return false;
                }
                previousResource = resourceId;
            }

            // Every resource reachable from a cluster must be declared by the page: cluster →
            // prototype → each LOD → each part → render key → resource id.
            for (var cluster = 0; cluster < page.Clusters.Length; cluster++)
            {
                var prototypeId = page.Clusters[cluster].PrototypeId;
                if (prototypeId < 0 || prototypeId >= manifest.Prototypes.Length)
                {
                    error = $"Cluster {cluster} has invalid PrototypeId {prototypeId}.";
                    return false;
                }
                var lods = manifest.Prototypes[prototypeId].Lods;
                if (lods == null)
                {
                    error = $"Prototype {prototypeId} LODs are null.";
                    return false;
                }
                for (var lod = 0; lod < lods.Length; lod++)
                {
                    var parts = lods[lod].Parts;
                    if (parts == null)
                    {
                        error = $"Prototype {prototypeId} LOD {lod} parts are null.";
                        return false;
                    }
                    for (var part = 0; part < parts.Length; part++)
                    {
                        var renderKeyId = parts[part].RenderKeyId;
                        if (renderKeyId < 0 || renderKeyId >= manifest.RenderKeys.Length)
                        {
                            error = $"Prototype {prototypeId} part {part} has invalid RenderKeyId.";
                            return false;
                        }
                        var resourceId = manifest.RenderKeys[renderKeyId].ResourceId;
                        if (resourceId < 0 || resourceId >= manifest.Resources.Length)
                        {
                            error = $"RenderKey {renderKeyId} has invalid ResourceId.";
                            return false;
                        }
                        // BinarySearch returns a negative value when the id is absent, and it
                        // depends on the ascending order checked above.
                        if (Array.BinarySearch(pageResources, resourceId) < 0)
                        {
                            error = $"Page is missing required ResourceId {resourceId}.";
                            return false;
                        }
                    }
                }
            }

            // This pass compares each binding's mesh, material and hash with manifest.Resources at
            // that binding's id.
            previousResource = -1;
            for (var i = 0; i < bindings.Length; i++)
            {
                var binding = bindings[i];
                if (binding.ResourceId <= previousResource
                    || binding.ResourceId < 0
                    || binding.ResourceId >= manifest.Resources.Length)
                {
                    error = "Page resource bindings are not sorted, unique, or in range.";
                    return false;
                }
                previousResource = binding.ResourceId;

                if (binding.Mesh == null || binding.Material == null)
                {
                    error = $"Page resource binding {binding.ResourceId} is incomplete.";
                    return false;
                }
                var resource = manifest.Resources[binding.ResourceId];
                // Ordinal, case-sensitive comparison. A blank binding hash is rejected even when
                // the manifest hash is equal to it.
                if (!string.Equals(binding.ContentHash, resource.ContentHash, StringComparison.Ordinal)
                    || string.IsNullOrWhiteSpace(binding.ContentHash))
                {
                    error = $"Page resource binding {binding.ResourceId} hash does not match manifest.";
                    return false;
                }
                // A mesh is identified by its object name plus bounds within BoundsEpsilon, not by
                // Unity instance IDs.
                if (!string.Equals(binding.Mesh.name, resource.MeshName, StringComparison.Ordinal)
                    || !Approximately(binding.Mesh.bounds, resource.MeshBounds))
                {
                    error = $"Page resource binding {binding.ResourceId} mesh does not match manifest.";
                    return false;
                }
                if (!string.Equals(
                    binding.Material.name,
                    resource.MaterialName,
                    StringComparison.Ordinal))
                {
                    error = $"Page resource binding {binding.ResourceId} material does not match manifest.";
                    return false;
                }
            }

            // This is the reverse of the cluster walk: a declared id that no part reaches is
            // rejected, so the declared set must equal the used set exactly.
            for (var i = 0; i < pageResources.Length; i++)
            {
                if (!IsResourceUsed(page, manifest, pageResources[i]))
                {
                    error = $"Page declares unused ResourceId {pageResources[i]}.";
                    return false;
                }
            }

            error = null;
            return true;
        }

        /// <summary>
        /// Repeats the cluster → LOD → part → render key walk and returns true on the first part
        /// whose render key points at resourceId. It indexes without range or null checks because
        /// Validate has already checked every prototype, LOD, part and render key id before calling
        /// it. The cost grows with clusters × parts for each declared id.
        /// </summary>
        private static bool IsResourceUsed(
            SceneSpatialPageData page,
            SceneSpatialWorldManifest manifest,
            int resourceId)
        {
            for (var cluster = 0; cluster < page.Clusters.Length; cluster++)
            {
                var lods = manifest.Prototypes[page.Clusters[cluster].PrototypeId].Lods;
                for (var lod = 0; lod < lods.Length; lod++)
                {
                    var parts = lods[lod].Parts;
                    for (var part = 0; part < parts.Length; part++)
                    {
                        var renderKeyId = parts[part].RenderKeyId;
                        if (manifest.RenderKeys[renderKeyId].ResourceId == resourceId)
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Counts every descriptor with the page's coordinate instead of stopping at the first, so
        /// that a missing descriptor and a duplicated one are reported separately. Only a single
        /// match is then compared: hash ordinally, the chunk, BVH node, cluster and instance counts
        /// exactly, and bounds within BoundsEpsilon.
        /// </summary>
        private static bool ValidatePageDescriptor(
            SceneSpatialPageData page,
            SceneSpatialPageDescriptor[] descriptors,
            out string error)
        {
            var matches = 0;
            var descriptorIndex = -1;
            for (var i = 0; i < descriptors.Length; i++)
            {
                if (descriptors[i].PageCoord != page.PageCoord)
                    continue;
                if (matches == 0)
                    descriptorIndex = i;
                matches++;
            }
            if (matches != 1)
            {
                error = matches == 0
                    ? $"Manifest does not contain page {page.PageCoord}."
                    : $"Manifest has duplicate page descriptor {page.PageCoord}.";
                return false;
            }

            var descriptor = descriptors[descriptorIndex];
            // A blank page hash fails even against an equal descriptor hash.
            if (string.IsNullOrWhiteSpace(page.ContentHash)
                || !string.Equals(descriptor.ContentHash, page.ContentHash, StringComparison.Ordinal)
                || descriptor.ChunkCount != page.Chunks.Length
                || descriptor.BvhNodeCount != page.BvhNodes.Length
                || descriptor.ClusterCount != page.Clusters.Length
                || descriptor.InstanceCount != page.Instances.Length
                || !Approximately(descriptor.Bounds, page.Bounds))
            {
                error = $"Manifest descriptor does not match page {page.PageCoord}.";
                return false;
            }

            error = null;
            return true;
        }

        /// <summary>
        /// Compares center and extents rather than min and max, using squared lengths to avoid a
        /// square root. Example: a difference of 0.0005 on each axis gives 3 × 0.00000025 =
        /// 0.00000075, which is within 0.000001, so the bounds match.
        /// </summary>
        private static bool Approximately(Bounds left, Bounds right)
        {
            return (left.center - right.center).sqrMagnitude <= BoundsEpsilon * BoundsEpsilon
                && (left.extents - right.extents).sqrMagnitude <= BoundsEpsilon * BoundsEpsilon;
        }
    }
}
