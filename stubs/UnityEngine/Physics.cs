// Stand-in for the rest of Unity's core the plugins call: physics queries answered from the colliders in
// the scene by plain box tests (a collider is its axis-aligned bounds; a capsule is taken as the box around
// it), renderers that hold their bounds, render textures that hold pixels, and sorting layers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>The world box the queries test; a point at the object's position unless the collider has a size.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(transform.lossyScale, size));
    }

    public class MeshCollider : Collider { }

    public static class Physics
    {
        private static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            var pair = (Math.Min(layer1, layer2), Math.Max(layer1, layer2));
            if (ignore) ignored.Add(pair); else ignored.Remove(pair);
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => ignored.Contains((Math.Min(layer1, layer2), Math.Max(layer1, layer2)));

        public static void SyncTransforms() { }

        /// <summary>The enabled colliders of active objects on the mask's layers; triggers only when asked for.</summary>
        internal static List<Collider> Live(int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var list = new List<Collider>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
                if (c.enabled && (layerMask & 1 << c.gameObject.layer) != 0 && !(c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                    list.Add(c);
            return list;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            RaycastAll(Live(layerMask, queryTriggerInteraction), origin, direction, maxDistance);

        /// <summary>The hits along the ray, nearest first.</summary>
        internal static RaycastHit[] RaycastAll(List<Collider> among, Vector3 origin, Vector3 direction, float maxDistance) =>
            Cast(among, origin, direction.normalized, maxDistance, Vector3.zero);

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            CapsuleCastAll(point1, point2, radius, direction, maxDistance, layerMask, queryTriggerInteraction).Length > 0;

        /// <summary>A collider the capsule already overlaps is hit at distance 0, as Unity reports it.</summary>
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Cast(Live(layerMask, queryTriggerInteraction), (point1 + point2) / 2f, direction.normalized, maxDistance, Half(point1, point2, radius));

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            OverlapCapsule(Live(layerMask, queryTriggerInteraction), point0, point1, radius);

        internal static Collider[] OverlapCapsule(List<Collider> among, Vector3 point0, Vector3 point1, float radius)
        {
            Vector3 half = Half(point0, point1, radius);
            var found = new List<Collider>();
            foreach (Collider c in among)
            {
                Bounds b = c.bounds;
                b.size += half * 2f;
                if (b.Contains((point0 + point1) / 2f)) found.Add(c);
            }
            return found.ToArray();
        }

        // Half the size of the box around a capsule.
        private static Vector3 Half(Vector3 a, Vector3 b, float radius) =>
            new Vector3(Math.Abs(a.x - b.x) / 2f + radius, Math.Abs(a.y - b.y) / 2f + radius, Math.Abs(a.z - b.z) / 2f + radius);

        // A box of half size `half` moved from origin along the direction: each collider's bounds grown by it, hit by a ray.
        private static RaycastHit[] Cast(List<Collider> among, Vector3 origin, Vector3 direction, float maxDistance, Vector3 half)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in among)
            {
                Bounds b = c.bounds;
                b.size += half * 2f;
                if (Ray(origin, direction, b, maxDistance, out float t))
                    hits.Add(new RaycastHit { collider = c, distance = t, point = t > 0f ? origin + direction * t : origin });
            }
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits.ToArray();
        }

        // Slab test: the entry distance of a ray into a box, 0 when it starts inside.
        private static bool Ray(Vector3 o, Vector3 d, Bounds b, float max, out float t)
        {
            float near = 0f, far = max;
            t = 0f;
            Vector3 lo = b.min, hi = b.max;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
                if (near > far) return false;
            }
            t = near;
            return true;
        }
    }

    public class Renderer : Component
    {
        private Bounds? worldBounds;

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>World bounds as set, else a point at the object's position.</summary>
        public Bounds bounds { get => worldBounds ?? new Bounds(transform.position, Vector3.zero); set => worldBounds = value; }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public struct RectInt
    {
        public int x, y, width, height;
        public RectInt(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    /// <summary>A render target that holds pixels (bottom row first); Texture2D.ReadPixels reads the active one.</summary>
    public class RenderTexture : Texture
    {
        internal Color32[] pixels;

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture { width = width, height = height, pixels = new Color32[width * height] };

        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        /// <summary>Copies a texture's pixels onto a target of the same size (no scaling, no shader).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source is Texture2D t && t.width == dest.width && t.height == dest.height) dest.pixels = t.GetPixels32();
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data) => tex.LoadImage(data);
    }

    public struct SortingLayer
    {
        /// <summary>The layers in drawing order (a layer's value is its place here); a run may add its own.</summary>
        public static readonly List<(int id, string name)> Layers = new List<(int, string)> { (0, "Default") };

        public static int GetLayerValueFromID(int id) => Math.Max(0, Layers.FindIndex(l => l.id == id));
        public static string IDToName(int id) => Layers.Find(l => l.id == id).name ?? "<unknown layer>";
    }
}
