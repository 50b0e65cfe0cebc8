// Stand-in for the Unity engine (UnityEngine, UnityEngine.Animations), which no registry serves.
// Only the members that FingerPen, its tests and its example call. The math is real (System.Numerics):
// a transform hierarchy of local position, rotation and scale, TRS matrices, bounds.
// Not the engine: nothing renders, no constraint moves its transform, BakeMesh copies the shared mesh's
// vertices and bone weights as they stand (no skinning), and SetParent keeps the local values (worldPositionStays is not stood in for).
using System;
using System.Collections.Generic;
using System.Globalization;
using N = System.Numerics;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => default;
        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public static implicit operator N.Vector3(Vector3 v) => new N.Vector3(v.x, v.y, v.z);
        public static implicit operator Vector3(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);

        public override string ToString() => ToString("F2");
        public string ToString(string format) =>
            string.Format(CultureInfo.InvariantCulture, "({0:" + format + "}, {1:" + format + "}, {2:" + format + "})", x, y, z);
    }

    public struct Quaternion
    {
        internal N.Quaternion q;

        public static Quaternion identity => new Quaternion { q = N.Quaternion.Identity };

        // Unity's order: z, then x, then y degrees, which is System.Numerics' roll, pitch, yaw.
        public static Quaternion Euler(float x, float y, float z) =>
            new Quaternion { q = N.Quaternion.CreateFromYawPitchRoll(y * MathF.PI / 180f, x * MathF.PI / 180f, z * MathF.PI / 180f) };

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion { q = a.q * b.q };
    }

    // Unity's matrices act on column vectors; System.Numerics' on row vectors, so n holds the transpose.
    public struct Matrix4x4
    {
        internal N.Matrix4x4 n;

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) =>
            new Matrix4x4 { n = N.Matrix4x4.CreateScale(s) * N.Matrix4x4.CreateFromQuaternion(q.q) * N.Matrix4x4.CreateTranslation(pos) };

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4 { n = b.n * a.n };

        public Vector3 MultiplyPoint3x4(Vector3 p) => N.Vector3.Transform(p, n);

        internal Matrix4x4 inverse { get { N.Matrix4x4.Invert(n, out N.Matrix4x4 inv); return new Matrix4x4 { n = inv }; } }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }

        public void Encapsulate(Vector3 point)
        {
            Vector3 min = Vector3.Min(center - extents, point), max = Vector3.Max(center + extents, point);
            center = (min + max) * 0.5f;
            extents = (max - min) * 0.5f;
        }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
    }

    public static class Time
    {
        // Set by the host before each frame.
        public static float deltaTime { get; set; }
    }

    public static class SystemInfo
    {
        public static int processorCount => Environment.ProcessorCount;
    }

    public class Object
    {
        private bool m_Destroyed;

        public virtual string name { get; set; }

        public static void Destroy(Object obj)
        {
            // This marks only this object, and at once. Here a destroyed GameObject's components
            // and children still compare unequal to null. Unity destroys them along with it, and
            // only after the current Update loop.
            if (obj != null) obj.m_Destroyed = true;
        }

        // Like Unity's: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_Destroyed, bNull = b is null || b.m_Destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object obj) => obj != null;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new() => Attach(new T());

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            m_Components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        // Classes and interfaces alike, this object and every one below it, depth first.
        public void GetComponentsInChildren<T>(List<T> results)
        {
            results.Clear();
            AddComponentsInChildren(transform, results);
        }

        private static void AddComponentsInChildren<T>(Transform t, List<T> results)
        {
            foreach (Component c in t.gameObject.m_Components)
                if (c is T found) results.Add(found);
            foreach (Transform child in t.m_Children)
                AddComponentsInChildren(child, results);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_Children = new List<Transform>();

        internal Transform() { }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
        public Transform parent { get; private set; }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.m_Children.Remove(this);
            this.parent = parent;
            parent?.m_Children.Add(this);
        }

        public Transform root => parent == null ? this : parent.root;
        public Quaternion rotation => parent == null ? localRotation : parent.rotation * localRotation;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 position => TransformPoint(Vector3.zero);

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent == null ? local : parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    }

    public class Renderer : Component
    {
        /// <summary>
        /// Only the value set here: a MeshRenderer has no mesh in this stub, so it starts as
        /// zero-size bounds at the origin, unlike Unity, where these come from the renderer's mesh.
        /// </summary>
        public Bounds localBounds { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; }
        public Transform rootBone { get; set; }

        public void BakeMesh(Mesh mesh)
        {
            mesh.vertices = (Vector3[])sharedMesh.vertices.Clone();
            mesh.boneWeights = (BoneWeight[])sharedMesh.m_BoneWeights.Clone();
        }
    }

    public class Mesh : Object
    {
        public bool isReadable { get; private set; } = true;
        /// <summary>
        /// This stores and returns the very array given, while Unity copies on both get and set. So
        /// changing an array after assigning it changes this mesh here.
        /// </summary>
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        internal BoneWeight[] m_BoneWeights = Array.Empty<BoneWeight>();

        // As in Unity, a mesh that isn't readable gives script an empty array of bone weights.
        public BoneWeight[] boneWeights { get => isReadable ? m_BoneWeights : Array.Empty<BoneWeight>(); set => m_BoneWeights = value; }

        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) isReadable = false;
        }

        // As in Unity, the vertices of a mesh that isn't readable can't be read from script.
        public static MeshDataArray AcquireReadOnlyMeshData(Mesh mesh) =>
            mesh.isReadable ? new MeshDataArray(mesh) : throw new InvalidOperationException("Not allowed to access vertices on mesh '" + mesh.name + "'");

        public struct MeshDataArray : IDisposable
        {
            private readonly Mesh m_Mesh;
            internal MeshDataArray(Mesh mesh) { m_Mesh = mesh; }
            /// <summary>
            /// The index is ignored, and any index gives this one mesh, whereas Unity's array holds
            /// one entry per acquired mesh.
            /// </summary>
            public MeshData this[int index] => new MeshData(m_Mesh);
            /// <summary>
            /// Releases nothing, unlike Unity's, which frees the acquired data.
            /// </summary>
            public void Dispose() { }
        }

        public struct MeshData
        {
            private readonly Mesh m_Mesh;
            internal MeshData(Mesh mesh) { m_Mesh = mesh; }
            public int vertexCount => m_Mesh.vertices.Length;
            public void GetVertices(Unity.Collections.NativeArray<Vector3> outVertices) => outVertices.CopyFrom(m_Mesh.vertices);
        }
    }
}

namespace UnityEngine.Animations
{
    public struct ConstraintSource
    {
        public Transform sourceTransform;
        public float weight;
    }

    public interface IConstraint
    {
        int sourceCount { get; }
        ConstraintSource GetSource(int index);
        int AddSource(ConstraintSource source);
    }

    public class ParentConstraint : Component, IConstraint
    {
        private readonly List<ConstraintSource> m_Sources = new List<ConstraintSource>();

        public int sourceCount => m_Sources.Count;
        public ConstraintSource GetSource(int index) => m_Sources[index];
        public int AddSource(ConstraintSource source) { m_Sources.Add(source); return m_Sources.Count - 1; }
    }
}
