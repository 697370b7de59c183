// Stand-in for the Unity engine: the components that src/Scripts use.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }
    }

    // Positions are world positions: a child keeps its own when parented and moves with its parent.
    public class Transform : Component
    {
        Vector3 worldPosition;
        Transform parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localScale = new Vector3(1f, 1f, 1f);

        public Vector3 position
        {
            get { return worldPosition; }
            set
            {
                var delta = value - worldPosition;
                worldPosition = value;
                foreach (var child in children)
                {
                    child.position += delta;
                }
            }
        }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            parent?.children.Add(this);
        }

        public Transform Find(string childName)
        {
            // A path with slashes finds nothing in this stub, unlike Unity, where Find follows it
            // down the hierarchy.
            return children.Find(child => child.gameObject.name == childName);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    // An axis-aligned box the size of its object's scale around its position.
    public class Collider2D : Component
    {
        public bool IsTouching(Collider2D other)
        {
            Vector3 a = transform.position, b = other.transform.position;
            Vector3 sizeA = transform.localScale, sizeB = other.transform.localScale;
            return System.Math.Abs(a.x - b.x) * 2f < sizeA.x + sizeB.x && System.Math.Abs(a.y - b.y) * 2f < sizeA.y + sizeB.y;
        }
    }

    public class SpriteRenderer : Component
    {
        public Color color = new Color(1f, 1f, 1f);
    }

    public class Camera : Behaviour
    {
    }
}
