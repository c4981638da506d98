// Stand-in for the Unity engine's layers, physics queries and navigation: LayerMask, Physics.Linecast
// against BoxColliders (the stand-in's one collider), and UnityEngine.AI.NavMeshAgent walking its
// transform straight toward its destination.
using System;

namespace UnityEngine
{
    public static class LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Room", "Colliders", "MapRadar" };

        /// <summary>The layer's number, or -1 for a name the table does not hold.</summary>
        public static int NameToLayer(string layerName) => layerName == "" ? -1 : Array.IndexOf(Names, layerName);
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    /// <summary>A box of its size around its transform's position, turned with the transform.</summary>
    public class BoxCollider : Component
    {
        public Vector3 size = Vector3.one;
        public bool isTrigger;
    }

    public static class Physics
    {
        /// <summary>True when the segment crosses a box collider on a layer in the mask.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (BoxCollider box in Engine.All<BoxCollider>())
            {
                if ((layerMask & (1 << box.gameObject.layer)) == 0) continue;
                if (box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (Crosses(box, start, end)) return true;
            }
            return false;
        }

        // Slab test in the box's own frame.
        private static bool Crosses(BoxCollider box, Vector3 start, Vector3 end)
        {
            Quaternion inverse = Quaternion.Inverse(box.transform.rotation);
            Vector3 a = inverse * (start - box.transform.position);
            Vector3 d = inverse * (end - box.transform.position) - a;
            float enter = 0f, exit = 1f;
            for (int i = 0; i < 3; i++)
            {
                float half = box.size[i] * 0.5f;
                if (Math.Abs(d[i]) < 1e-6f)
                {
                    if (Math.Abs(a[i]) > half) return false;
                    continue;
                }
                float t1 = (-half - a[i]) / d[i], t2 = (half - a[i]) / d[i];
                enter = Math.Max(enter, Math.Min(t1, t2));
                exit = Math.Min(exit, Math.Max(t1, t2));
                if (enter > exit) return false;
            }
            return true;
        }
    }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        private Vector3 target;
        private bool hasPath;

        public float speed = 3.5f;

        public Vector3 destination
        {
            get => hasPath ? target : transform.position;
            set
            {
                target = value;
                hasPath = true;
            }
        }

        // Called by Engine once a frame: straight toward the destination on the ground, facing where it goes.
        internal void Move(float deltaTime)
        {
            if (!enabled || !hasPath) return;
            Vector3 to = target - transform.position;
            to.y = 0f;
            float step = speed * deltaTime;
            if (to.magnitude <= step)
            {
                transform.position += to;
                return;
            }
            transform.position += to.normalized * step;
            transform.rotation = Quaternion.LookRotation(to, Vector3.up);
        }
    }
}
