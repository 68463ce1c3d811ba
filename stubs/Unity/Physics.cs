// Stand-in for the Unity engine (UnityEngine): layers, box colliders, ray casts and cameras. A box
// collider is an axis-aligned box at its object's position; a ray starting inside a box does not hit it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class LayerMask
    {
        private static readonly string[] Names =
            { "Default", "UI", "character", "character_net", "piece", "static_solid", "Default_small", "terrain", "vehicle" };

        /// <summary>
        /// The layer table is fixed here, while in Unity it comes from the project's settings; an
        /// unknown name gives -1 in both.
        /// </summary>
        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(NameToLayer).Where(layer => layer >= 0).Aggregate(0, (mask, layer) => mask | 1 << layer);
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> All = new();
        protected Collider() { All.Add(this); }
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal abstract bool Raycast(Ray ray, out float distance, out Vector3 normal);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Raycast(Ray ray, out float distance, out Vector3 normal)
        {
            Vector3 middle = transform.position + center;
            float[] origin = { ray.origin.x - middle.x, ray.origin.y - middle.y, ray.origin.z - middle.z };
            float[] direction = { ray.direction.x, ray.direction.y, ray.direction.z };
            float[] half = { size.x / 2f, size.y / 2f, size.z / 2f };
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            normal = Vector3.zero;
            distance = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(direction[i]) < 1e-9f)
                {
                    if (Math.Abs(origin[i]) > half[i]) return false;
                    continue;
                }
                float near = (-Math.Sign(direction[i]) * half[i] - origin[i]) / direction[i];
                float far = (Math.Sign(direction[i]) * half[i] - origin[i]) / direction[i];
                if (near > enter) { enter = near; axis = i; }
                exit = Math.Min(exit, far);
            }
            if (axis < 0 || enter > exit || enter < 0f) return false;
            distance = enter;
            float[] face = new float[3];
            face[axis] = -Math.Sign(direction[axis]);
            normal = new Vector3(face[0], face[1], face[2]);
            return true;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>Every active, enabled collider on the mask's layers that the ray enters within maxDistance.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            Collider.All.RemoveAll(collider => collider == null);
            var ray = new Ray(origin, direction);
            var hits = new List<RaycastHit>();
            foreach (Collider collider in Collider.All)
            {
                if (!collider.enabled || !collider.gameObject.activeInHierarchy || (layerMask & 1 << collider.gameObject.layer) == 0 ||
                    collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (collider.Raycast(ray, out float distance, out Vector3 normal) && distance <= maxDistance)
                    hits.Add(new RaycastHit { collider = collider, point = ray.GetPoint(distance), normal = normal, distance = distance });
            }
            return hits.ToArray();
        }
    }

    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> All = new();
        /// <summary>
        /// Every camera made is listed here, and main picks the first live, enabled one with no tag
        /// check, where Unity requires the MainCamera tag.
        /// </summary>
        private Camera() { All.Add(this); }
        public float fieldOfView { get; set; } = 60f;
        public float aspect { get; set; } = 16f / 9f;

        /// <summary>The first live, enabled camera, or null while there is none.</summary>
        public static Camera main => All.FirstOrDefault(camera => camera != null && camera.isActiveAndEnabled);

        public Ray ViewportPointToRay(Vector3 position)
        {
            float height = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f) * 2f;
            var local = new Vector3((position.x - 0.5f) * height * aspect, (position.y - 0.5f) * height, 1f);
            // The ray starts at the camera's position and ignores the point's z, whereas Unity
            // starts it on the near clip plane.
            return new Ray(transform.position, transform.rotation * local);
        }
    }
}
