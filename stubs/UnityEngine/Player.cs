// Stand-in for the Unity engine: the player that runs a scene's scripts frame by frame, with Debug, Application and SceneManager.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Player
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static int activeScene;
        internal static int sceneToLoad = -1;
        internal static bool quitting;
        static List<GameObject> building;
        static Action[] scenes;
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        // Builds scene 0 and runs frames until Application.Quit; then every object is destroyed, as at exit.
        public static void Run(params Action[] buildScenes)
        {
            scenes = buildScenes;
            quitting = false;
            Load(0);
            while (!quitting)
            {
                Frame();
            }
            foreach (var gameObject in objects.ToArray())
            {
                Object.Destroy(gameObject);
            }
        }

        internal static void Made(GameObject gameObject)
        {
            building?.Add(gameObject);
        }

        internal static void Enter(GameObject gameObject)
        {
            objects.Add(gameObject);
            Send(gameObject, "Awake");
        }

        // Destroys what DontDestroyOnLoad did not keep, builds the scene, then wakes its objects in the order they were made.
        static void Load(int index)
        {
            sceneToLoad = -1;
            activeScene = index;
            foreach (var gameObject in objects.ToArray())
            {
                if (!gameObject.keptOnLoad)
                {
                    Object.Destroy(gameObject);
                }
            }
            building = new List<GameObject>();
            scenes[index]();
            var made = building;
            building = null;
            objects.AddRange(made);
            foreach (var gameObject in made)
            {
                Send(gameObject, "Awake");
            }
        }

        static void Frame()
        {
            var current = objects.ToArray();
            foreach (var behaviour in current.SelectMany(o => o.components.OfType<MonoBehaviour>()).ToArray())
            {
                if (!behaviour.started && Live(behaviour))
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
            }
            var colliders = current.Where(o => o.activeSelf).Select(o => o.GetComponent<Collider2D>()).Where(c => c != null).ToArray();
            for (int i = 0; i < colliders.Length; i++)
            {
                for (int j = i + 1; j < colliders.Length; j++)
                {
                    // Any two overlapping active colliders get OnTriggerStay2D here; Unity also
                    // needs a trigger collider and a Rigidbody2D on one side.
                    if (colliders[i].IsTouching(colliders[j]))
                    {
                        Send(colliders[i].gameObject, "OnTriggerStay2D", colliders[j]);
                        Send(colliders[j].gameObject, "OnTriggerStay2D", colliders[i]);
                    }
                }
            }
            foreach (var gameObject in current)
            {
                Send(gameObject, "Update");
            }
            if (sceneToLoad >= 0)
            {
                Load(sceneToLoad);
            }
        }

        static bool Live(MonoBehaviour behaviour)
        {
            return !behaviour.destroyed && behaviour.gameObject.activeSelf && behaviour.enabled;
        }

        // Only Awake reaches a behaviour before its Start.
        static void Send(GameObject gameObject, string message, params object[] args)
        {
            foreach (var behaviour in gameObject.components.OfType<MonoBehaviour>().ToArray())
            {
                // A disabled behaviour on an active object gets no Awake here, unlike Unity, which
                // wakes it anyway.
                if (Live(behaviour) && (behaviour.started || message == "Awake"))
                {
                    Call(behaviour, message, args);
                }
            }
        }

        // Messages are called by name, private ones too; an exception is logged and the frame goes on.
        static void Call(MonoBehaviour behaviour, string message, params object[] args)
        {
            var key = (behaviour.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                method = messages[key] = key.Item1.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }
            try
            {
                method?.Invoke(behaviour, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public static class Application
    {
        public static void Quit()
        {
            Player.quitting = true;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int buildIndex { get; internal set; }
    }

    // LoadScene takes effect at the end of the frame.
    public static class SceneManager
    {
        public static Scene GetActiveScene()
        {
            return new Scene { buildIndex = Player.activeScene };
        }

        public static void LoadScene(int sceneBuildIndex)
        {
            Player.sceneToLoad = sceneBuildIndex;
        }
    }
}
