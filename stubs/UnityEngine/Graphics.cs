// Stand-in for the Unity engine's graphics side: Camera, Shader, Material, Mesh, ComputeShader,
// GraphicsBuffer, MaterialPropertyBlock and Graphics hold what is set on them, and each draw and
// dispatch is recorded with a copy of its arguments taken at the call, so a run can see what was
// submitted. Nothing is rasterized. SystemInfo, QualitySettings and GeometryUtility live here too.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LODFadeMode
    {
        None,
        CrossFade,
        SpeedTree
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        RealtimeEmissive = 1,
        BakedEmissive = 2,
        EmissiveIsBlack = 4,
        AnyEmissive = 3
    }

    public enum ShadowQuality
    {
        Disable,
        HardOnly,
        All
    }

    /// <summary>
    /// Unlike Unity, where SystemInfo is read-only and reports the actual device, these values are
    /// settable and start at fixed defaults.
    /// </summary>
    public static class SystemInfo
    {
        public static bool supportsInstancing { get; set; } = true;
        public static bool supportsComputeShaders { get; set; }
        public static bool supportsIndirectArgumentsBuffer { get; set; }
        public static bool supportsShadows { get; set; } = true;
        public static int graphicsShaderLevel { get; set; } = 35;
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Null;
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static float shadowDistance { get; set; } = 150f;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public bool orthographic;
        public float orthographicSize = 5f;
        public int cullingMask = -1;

        /// <summary>
        /// Computed from Screen on every read, so it cannot be set as Unity's Camera.aspect can,
        /// and it ignores any target texture or viewport rect.
        /// </summary>
        public float aspect => (float)Screen.width / Screen.height;

        /// <summary>OpenGL-style projection, as the engine's Camera.projectionMatrix.</summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (!orthographic) return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
                var m = Matrix4x4.identity;
                m.m00 = 1f / (orthographicSize * aspect);
                m.m11 = 1f / orthographicSize;
                m.m22 = -2f / (farClipPlane - nearClipPlane);
                m.m23 = -(farClipPlane + nearClipPlane) / (farClipPlane - nearClipPlane);
                return m;
            }
        }

        /// <summary>World to camera space, with the camera looking down -z.</summary>
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;

        public static Camera main
        {
            get
            {
                lock (Live)
                {
                    return Live.OfType<Camera>().FirstOrDefault(c => !c.destroyed && c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera"));
                }
            }
        }
    }

    public static class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            var planes = new Plane[6];
            CalculateFrustumPlanes(camera, planes);
            return planes;
        }

        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes) =>
            CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix, planes);

        /// <summary>Left, right, bottom, top, near, far; normals point inside.</summary>
        public static void CalculateFrustumPlanes(Matrix4x4 m, Plane[] planes)
        {
            if (planes == null || planes.Length < 6) throw new ArgumentException("Planes array must be of length 6.", nameof(planes));
            Vector4 r0 = m.GetRow(0), r1 = m.GetRow(1), r2 = m.GetRow(2), r3 = m.GetRow(3);
            Vector4[] p = { r3 + r0, r3 - r0, r3 + r1, r3 - r1, r3 + r2, r3 - r2 };
            for (int i = 0; i < 6; i++)
            {
                var normal = new Vector3(p[i].x, p[i].y, p[i].z);
                float length = normal.magnitude;
                planes[i] = new Plane { normal = normal / length, distance = p[i].w / length };
            }
        }

        /// <summary>True unless the box lies wholly behind one of the planes.</summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            for (int i = 0; i < planes.Length; i++)
            {
                var n = planes[i].normal;
                var e = bounds.extents;
                float r = e.x * Mathf.Abs(n.x) + e.y * Mathf.Abs(n.y) + e.z * Mathf.Abs(n.z);
                if (planes[i].GetDistanceToPoint(bounds.center) + r < 0f) return false;
            }

            return true;
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

        /// <summary>Stand-in: property defaults that `new Material(shader)` takes.</summary>
        public Dictionary<string, float> floatDefaults = new Dictionary<string, float>();

        /// <summary>Stand-in: the shader's pass names, in order.</summary>
        public string[] passNames = Array.Empty<string>();

        public bool isSupported = true;
        public int renderQueue = 2000;

        public int passCount => passNames.Length;

        /// <summary>
        /// Ids are 1, 2, 3 and so on, given in the order names are first looked up, so they will
        /// not match the ids Unity hands out.
        /// </summary>
        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
                return id;
            }
        }

        internal static string NameOf(int id)
        {
            lock (s_ids) { return s_ids.FirstOrDefault(p => p.Value == id).Key; }
        }

        public static Shader Find(string shaderName)
        {
            lock (Live) { return Live.OfType<Shader>().FirstOrDefault(s => !s.destroyed && s.name == shaderName); }
        }
    }

    public class Material : Object
    {
        [SerializeField] private Shader m_Shader;
        [SerializeField] private Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        [SerializeField] private List<string> m_Keywords = new List<string>();
        [SerializeField] private HashSet<string> m_DisabledPasses = new HashSet<string>();
        [SerializeField] private int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            m_Shader = source.m_Shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
            m_DisabledPasses = new HashSet<string>(source.m_DisabledPasses);
            enableInstancing = source.enableInstancing;
        }

        private Material()
        {
        }

        public Shader shader
        {
            get => m_Shader;
            set
            {
                m_Shader = value;
                if (value == null) return;
                foreach (var pair in value.floatDefaults)
                {
                    if (!m_Floats.ContainsKey(pair.Key)) m_Floats[pair.Key] = pair.Value;
                }
            }
        }

        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public int renderQueue { get => m_RenderQueue >= 0 ? m_RenderQueue : m_Shader?.renderQueue ?? 2000; set => m_RenderQueue = value; }
        public int passCount => m_Shader?.passCount ?? 0;

        public string[] shaderKeywords
        {
            get => m_Keywords.ToArray();
            set => m_Keywords = new List<string>(value ?? Array.Empty<string>());
        }

        /// <summary>
        /// True only for float properties that were set or copied from the shader's floatDefaults,
        /// whereas Unity answers true for any property the shader declares.
        /// </summary>
        public bool HasProperty(string name) => m_Floats.ContainsKey(name);
        public bool HasProperty(int id) => HasProperty(Shader.NameOf(id) ?? string.Empty);
        public float GetFloat(string name) => m_Floats.TryGetValue(name, out float v) ? v : 0f;
        public float GetFloat(int id) => GetFloat(Shader.NameOf(id) ?? string.Empty);
        public void SetFloat(string name, float value) => m_Floats[name] = value;
        public void SetFloat(int id, float value) => SetFloat(Shader.NameOf(id), value);
        public void EnableKeyword(string keyword) { if (!m_Keywords.Contains(keyword)) m_Keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
        public void SetShaderPassEnabled(string passName, bool enabled) { if (enabled) m_DisabledPasses.Remove(passName); else m_DisabledPasses.Add(passName); }
        public int FindPass(string passName) => m_Shader == null ? -1 : Array.IndexOf(m_Shader.passNames, passName);

        public void CopyPropertiesFromMaterial(Material source)
        {
            m_Floats = new Dictionary<string, float>(source.m_Floats);
            m_Keywords = new List<string>(source.m_Keywords);
            m_RenderQueue = source.m_RenderQueue;
        }
    }

    [Serializable]
    public struct SubMeshRange
    {
        public int indexStart;
        public int indexCount;
        public int baseVertex;
    }

    public class Mesh : Object
    {
        /// <summary>Stand-in: the index range of each sub-mesh.</summary>
        public SubMeshRange[] subMeshes = { new SubMeshRange() };

        public Bounds bounds;

        public int subMeshCount => subMeshes.Length;
        public uint GetIndexCount(int submesh) => (uint)subMeshes[submesh].indexCount;
        public uint GetIndexStart(int submesh) => (uint)subMeshes[submesh].indexStart;
        public uint GetBaseVertex(int submesh) => (uint)subMeshes[submesh].baseVertex;
    }

    public class ComputeShader : Object
    {
        /// <summary>Stand-in: the kernel names and each one's thread group size in x.</summary>
        public string[] kernels = Array.Empty<string>();
        public uint threadGroupSizeX = 64;

        /// <summary>Stand-in: what was set on the shader, by property name.</summary>
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public bool HasKernel(string name) => kernels.Contains(name);

        public int FindKernel(string name)
        {
            int index = Array.IndexOf(kernels, name);
            if (index < 0) throw new ArgumentException("Kernel '" + name + "' not found.");
            return index;
        }

        /// <summary>
        /// The kernel index is ignored and y and z are always 1, whereas Unity reports the kernel's
        /// own numthreads sizes and throws for an index that is out of range.
        /// </summary>
        public void GetKernelThreadGroupSizes(int kernelIndex, out uint x, out uint y, out uint z)
        {
            x = threadGroupSizeX;
            y = 1;
            z = 1;
        }

        public void SetInt(int id, int value) => Values[Shader.NameOf(id)] = value;
        public void SetInt(string name, int value) => Values[name] = value;
        public void SetFloat(int id, float value) => Values[Shader.NameOf(id)] = value;
        public void SetFloat(string name, float value) => Values[name] = value;
        public void SetVector(int id, Vector4 value) => Values[Shader.NameOf(id)] = value;
        public void SetVector(string name, Vector4 value) => Values[name] = value;
        public void SetVectorArray(int id, Vector4[] values) => Values[Shader.NameOf(id)] = values.ToArray();
        public void SetVectorArray(string name, Vector4[] values) => Values[name] = values.ToArray();
        /// <summary>
        /// The kernel index is ignored, so every kernel shares one value table, whereas Unity binds
        /// the buffer to that kernel only.
        /// </summary>
        public void SetBuffer(int kernelIndex, int id, GraphicsBuffer buffer) => Values[Shader.NameOf(id)] = buffer;
        public void SetBuffer(int kernelIndex, string name, GraphicsBuffer buffer) => Values[name] = buffer;

        /// <summary>
        /// No kernel runs. The record takes a copy of the values table at the call, but buffers in
        /// it are still held by reference.
        /// </summary>
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) =>
            Graphics.Record(new Graphics.Submission("Dispatch", this, kernelIndex, new Dictionary<string, object>(Values), threadGroupsX, threadGroupsY, threadGroupsZ));
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target
        {
            Vertex = 1,
            Index = 2,
            CopySource = 4,
            CopyDestination = 8,
            Structured = 16,
            Raw = 32,
            Append = 64,
            Counter = 128,
            IndirectArguments = 256,
            Constant = 512
        }

        private Array data;

        public GraphicsBuffer(Target target, int count, int stride)
        {
            if (count <= 0) throw new ArgumentException("Attempting to create a zero length graphics buffer", nameof(count));
            if (stride <= 0) throw new ArgumentException("Stride must be positive", nameof(stride));
            this.target = target;
            this.count = count;
            this.stride = stride;
        }

        public Target target { get; }
        public int count { get; }
        public int stride { get; }
        public bool IsValid() => !released;
        public uint CounterValue { get; private set; }
        private bool released;

        public void SetData(Array source) => SetData(source, 0, 0, source.Length);

        public void SetData<T>(List<T> source) where T : struct => SetData(source.ToArray(), 0, 0, source.Count);

        /// <summary>Sizes are checked in bytes, as the engine checks them.</summary>
        public void SetData(Array source, int managedBufferStartIndex, int graphicsBufferStartIndex, int count)
        {
            if (released) throw new InvalidOperationException("The graphics buffer has been released.");
            var element = source.GetType().GetElementType();
            int elementSize = Marshal.SizeOf(element);
            if (graphicsBufferStartIndex < 0 || count < 0 || (long)(graphicsBufferStartIndex + count) * elementSize > (long)this.count * stride)
            {
                throw new ArgumentOutOfRangeException(nameof(count), "Bad indices/count arguments.");
            }

            if (data == null || data.GetType().GetElementType() != element) data = Array.CreateInstance(element, this.count * stride / elementSize);
            Array.Copy(source, managedBufferStartIndex, data, graphicsBufferStartIndex, count);
        }

        public void SetData<T>(List<T> source, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct =>
            SetData(source.ToArray(), managedBufferStartIndex, graphicsBufferStartIndex, count);

        /// <summary>Stand-in: a copy of what was last set.</summary>
        public Array Contents => data == null ? null : (Array)data.Clone();

        public void SetCounterValue(uint counterValue) => CounterValue = counterValue;

        /// <summary>
        /// Unity writes the counter into dst; this stub only records the call and leaves dst's
        /// Contents and both CounterValue properties unchanged.
        /// </summary>
        public static void CopyCount(GraphicsBuffer src, GraphicsBuffer dst, int dstOffsetBytes) =>
            Graphics.Record(new Graphics.Submission("CopyCount", src, dstOffsetBytes, null, 0, 0, 0) { Target = dst });

        public void Release() => released = true;
        public void Dispose() => Release();
    }

    public sealed class MaterialPropertyBlock
    {
        /// <summary>Stand-in: what was set on the block, by property name.</summary>
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public void SetBuffer(int id, GraphicsBuffer value) => Values[Shader.NameOf(id)] = value;
        public void SetBuffer(string name, GraphicsBuffer value) => Values[name] = value;
        public void SetFloat(int id, float value) => Values[Shader.NameOf(id)] = value;
        public void SetInt(int id, int value) => Values[Shader.NameOf(id)] = value;
        public void SetVector(int id, Vector4 value) => Values[Shader.NameOf(id)] = value;
        public void Clear() => Values.Clear();
    }

    public struct RenderParams
    {
        public RenderParams(Material mat)
        {
            material = mat;
            camera = null;
            layer = 0;
            renderingLayerMask = 0xFFFFFFFF;
            shadowCastingMode = ShadowCastingMode.On;
            receiveShadows = true;
            lightProbeUsage = LightProbeUsage.Off;
            reflectionProbeUsage = ReflectionProbeUsage.Off;
            worldBounds = new Bounds(Vector3.zero, Vector3.zero);
            matProps = null;
        }

        public Material material { get; set; }
        public Camera camera { get; set; }
        public int layer { get; set; }
        public uint renderingLayerMask { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public Bounds worldBounds { get; set; }
        public MaterialPropertyBlock matProps { get; set; }
    }

    public static class Graphics
    {
        /// <summary>Stand-in: one recorded draw or dispatch, its arguments copied at the call.</summary>
        public sealed class Submission
        {
            public Submission(string kind, object target, int index, Dictionary<string, object> values, int x, int y, int z)
            {
                Kind = kind;
                Source = target;
                Index = index;
                Values = values;
                X = x;
                Y = y;
                Z = z;
            }

            public string Kind { get; }
            public object Source { get; }
            public int Index { get; }
            public Dictionary<string, object> Values { get; }
            public int X { get; }
            public int Y { get; }
            public int Z { get; }
            public object Target { get; set; }
            public RenderParams Params { get; set; }
            public Mesh Mesh { get; set; }
            public Matrix4x4[] Matrices { get; set; }
            public GraphicsBuffer Arguments { get; set; }
        }

        private static readonly List<Submission> s_submissions = new List<Submission>();

        /// <summary>Stand-in: everything submitted since the last call, which empties the record.</summary>
        public static List<Submission> TakeSubmissions()
        {
            lock (s_submissions)
            {
                var taken = s_submissions.ToList();
                s_submissions.Clear();
                return taken;
            }
        }

        internal static void Record(Submission submission)
        {
            lock (s_submissions) { s_submissions.Add(submission); }
        }

        public static void RenderMeshInstanced(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4[] instanceData, int instanceCount = -1, int startInstance = 0)
        {
            int count = instanceCount < 0 ? instanceData.Length : instanceCount;
            if (count > 1023) throw new ArgumentOutOfRangeException(nameof(instanceCount), "At most 1023 instances can be drawn in one call.");
            Record(new Submission("RenderMeshInstanced", null, submeshIndex, null, count, 0, 0)
            {
                Params = rparams,
                Mesh = mesh,
                Matrices = instanceData.Skip(startInstance).Take(count).ToArray(),
            });
        }

        /// <summary>
        /// Nothing is drawn. matProps values are copied at the call, but the command buffer is kept
        /// by reference, so its Contents show whatever was set on it later.
        /// </summary>
        public static void RenderMeshIndirect(in RenderParams rparams, Mesh mesh, GraphicsBuffer commandBuffer, int commandCount = 1, int startCommand = 0)
        {
            Record(new Submission("RenderMeshIndirect", null, startCommand, rparams.matProps == null ? null : new Dictionary<string, object>(rparams.matProps.Values), commandCount, 0, 0)
            {
                Params = rparams,
                Mesh = mesh,
                Arguments = commandBuffer,
            });
        }
    }
}
