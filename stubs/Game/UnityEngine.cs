// Stand-in for the Unity engine, which can't run here: only the members that the plug-in, Bragi's
// stand-in and the host use. The host sets a component's fields, calls its private Awake and, each
// frame, its Update by reflection, as the engine does.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the few Unity engine types in use as plain C# objects: no engine runs, so the host
    /// sets the pressed keys and the time.
    /// </summary>
    public class Object
    {
        public string name { get; set; }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // This is a shallow copy, unlike Unity's Instantiate, which also clones the object's
            // components. A copied GameObject here shares its component list with the original,
            // and the rotation is ignored.
            T copy = (T)original.MemberwiseClone();
            if (copy is GameObject spawned)
            {
                spawned.transform = new Transform { position = position };
                GameObject.Spawned.Add(spawned);
            }
            return copy;
        }
    }

    public class GameObject : Object
    {
        /// <summary>The objects spawned into the scene by Instantiate, in spawn order.</summary>
        public static readonly List<GameObject> Spawned = new List<GameObject>();
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public Transform transform { get; internal set; } = new Transform();

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            _components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return (T)_components.Find(c => c is T);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            return new T();
        }
    }

    public class Sprite : Object { }

    public class Transform
    {
        public Vector3 position { get; set; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public static readonly Vector3 up = new Vector3(0f, 1f, 0f);

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public override string ToString()
        {
            return $"({x}, {y}, {z})";
        }
    }

    public struct Quaternion
    {
        public static readonly Quaternion identity = new Quaternion();
    }

    public enum KeyCode { None, B }

    public enum AudioType { UNKNOWN, OGGVORBIS }

    public static class Time
    {
        /// <summary>Seconds since the game started; the host advances it.</summary>
        public static float time { get; set; }
    }

    public static class Mathf
    {
        public static int FloorToInt(float f)
        {
            return (int)Math.Floor(f);
        }
    }

    public static class Debug
    {
        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public static class Input
    {
        /// <summary>The keys pressed in the current frame; the host sets them.</summary>
        public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key)
        {
            return KeysDown.Contains(key);
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest
    {
        public string url { get; set; }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            // Only the address is kept, and nothing is fetched or loaded, unlike Unity, where the
            // request downloads the clip when sent.
            return new UnityWebRequest { url = uri };
        }
    }
}
