// Stand-in for the Unity engine: Object and GameObject, with only the members that src/Scripts call.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            return ReferenceEquals(a, b) || (IsNull(a) && IsNull(b));
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.destroyed;
        }

        public static T Instantiate<T>(T original) where T : Component
        {
            return Instantiate(original, original.transform.position, Quaternion.identity);
        }

        // The copy carries the original's field values, comes into the scene and wakes at once.
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Component
        {
            var source = original.gameObject;
            var copy = new GameObject(source.name);
            copy.SetActive(source.activeSelf);
            copy.transform.position = position;
            copy.transform.localScale = source.transform.localScale;
            foreach (var component in source.components.Skip(1))
            {
                copy.Add((Component)component.MemberwiseClone());
            }
            Player.Enter(copy);
            return (T)copy.components[source.components.IndexOf(original)];
        }

        // Destroys a GameObject and its children at once: they get no further message.
        public static void Destroy(Object obj)
        {
            // Given a component, this stub throws an invalid cast where Unity removes just that
            // component; it also destroys at once, where Unity waits for the frame's end.
            var gameObject = (GameObject)obj;
            gameObject.destroyed = true;
            foreach (var component in gameObject.components)
            {
                component.destroyed = true;
            }
            foreach (var child in gameObject.transform.children.ToArray())
            {
                Destroy(child.gameObject);
            }
            Player.objects.Remove(gameObject);
        }

        public static void DestroyObject(Object obj)
        {
            Destroy(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            ((GameObject)target).keptOnLoad = true;
        }
    }

    public sealed class GameObject : Object
    {
        public string name;
        internal readonly List<Component> components = new List<Component>();
        internal bool keptOnLoad;

        // Made while the player builds a scene, it belongs to that scene; made elsewhere, it is a prefab.
        public GameObject(string name)
        {
            this.name = name;
            Add(new Transform());
            Player.Made(this);
        }

        public bool activeSelf { get; private set; } = true;

        public Transform transform
        {
            get { return (Transform)components[0]; }
        }

        public T AddComponent<T>() where T : Component, new()
        {
            return (T)Add(new T());
        }

        internal Component Add(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T GetComponent<T>() where T : Component
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public static GameObject Find(string name)
        {
            return Player.objects.FirstOrDefault(o => o.activeSelf && o.name == name);
        }
    }
}
