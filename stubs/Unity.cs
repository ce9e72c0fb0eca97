// Stand-in for the Unity engine and its UNET networking (UnityEngine, UnityEngine.SceneManagement,
// UnityEngine.Networking): a plain world of game objects, scenes, frames and messages that lets the
// plug-in and the game's stand-in run outside the engine. No physics and no rendering.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        bool destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID()
        {
            return id;
        }

        public static implicit operator bool(Object target)
        {
            return !ReferenceEquals(target, null) && !target.destroyed;
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            return GameObject.all.SelectMany(g => g.components).OfType<T>()
                .Where(c => includeInactive || !(c is Behaviour behaviour) || behaviour.enabled)
                .ToArray();
        }

        /// <summary>
        /// Unity defers destruction to the end of the frame and calls OnDisable before OnDestroy.
        /// This stub destroys at once, tearing down children first and then components, and it
        /// never calls OnDisable.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (!target) return;
            target.destroyed = true;
            if (target is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToList())
                    Destroy(child.gameObject);
                gameObject.transform.parent = null;
                foreach (Component component in gameObject.components.ToList())
                    Destroy(component);
                GameObject.all.Remove(gameObject);
            }
            else if (target is Component component)
            {
                component.gameObject.components.Remove(component);
                Engine.Call(component, "OnDestroy");
            }
        }

        // Moves the object's root into the scene that no scene load unloads.
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject gameObject = target as GameObject ?? ((Component)target).gameObject;
            gameObject.transform.root.gameObject.rootScene = SceneManager.persistent;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal Scene rootScene = SceneManager.GetActiveScene();

        public GameObject(string name)
        {
            this.name = name;
            all.Add(this);
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public Scene scene
        {
            get { return transform.parent ? transform.parent.gameObject.scene : rootScene; }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            Engine.Call(component, "Awake");
            if (component is Behaviour behaviour && behaviour.enabled)
                Engine.Call(component, "OnEnable");
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>()
        {
            return components.OfType<T>().ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; current; current = current.parent)
            {
                T found = current.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        /// <summary>
        /// includeInactive is ignored here. In Unity it decides whether components on inactive game
        /// objects are returned, and this stub has no inactive game objects.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return GetComponents<T>().Concat(transform.children
                .SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled here only stores the flag, whereas Unity also calls OnEnable or
        /// OnDisable when the value changes.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Collider : Component
    {
    }

    public class Renderer : Component
    {
    }

    public class ScriptableObject : Object
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        public Transform parent
        {
            get { return parentTransform; }
            set
            {
                if (parentTransform) parentTransform.children.Remove(this);
                parentTransform = value;
                if (value) value.children.Add(this);
            }
        }

        internal Transform root
        {
            get { return parentTransform ? parentTransform.root : this; }
        }

        public int GetSiblingIndex()
        {
            // A root transform has no parent here, so this throws; Unity instead returns the
            // root's index among the scene's root objects.
            return parentTransform.children.IndexOf(this);
        }

        public Transform GetChild(int index)
        {
            return children[index];
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }

        internal static void Advance(float seconds)
        {
            unscaledTime += seconds;
        }
    }

    /// <summary>
    /// The engine's loop: a frame finishes a requested scene load, advances the time, then calls
    /// Update and OnGUI on each enabled behaviour.
    /// </summary>
    public static class Engine
    {
        /// <summary>
        /// Unity also calls Start before a behaviour's first Update and runs FixedUpdate and
        /// LateUpdate, but this frame calls none of them.
        /// </summary>
        public static void Frame(float seconds)
        {
            SceneManager.FinishLoad();
            Time.Advance(seconds);
            GUI.controls.Clear();
            foreach (string message in new[] { "Update", "OnGUI" })
            {
                foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>(false))
                {
                    if (behaviour && behaviour.enabled) Call(behaviour, message);
                }
            }
        }

        // No physics: the caller says that a collider stays in the trigger's object.
        public static void TriggerStay(Component trigger, Collider other)
        {
            foreach (MonoBehaviour behaviour in trigger.gameObject.GetComponents<MonoBehaviour>())
                Call(behaviour, "OnTriggerStay", other);
        }

        internal static void Call(object target, string message, params object[] arguments)
        {
            MethodInfo method = target.GetType().GetMethod(message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null)
                method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, arguments, null);
        }
    }

    public struct Rect
    {
        /// <summary>
        /// The arguments are dropped, unlike Unity's Rect, which keeps the position and size.
        /// </summary>
        public Rect(float x, float y, float width, float height)
        {
        }
    }

    /// <summary>
    /// Keeps the controls drawn this frame as text. A click on a toggle's text makes that toggle
    /// return the other value once.
    /// </summary>
    public static class GUI
    {
        public static readonly List<string> controls = new List<string>();
        static string clicked;

        public static void Click(string text)
        {
            clicked = text;
        }

        public static void Box(Rect position, string text)
        {
            controls.Add("Box: " + text);
        }

        public static bool Toggle(Rect position, bool value, string text)
        {
            if (clicked == text)
            {
                clicked = null;
                value = !value;
            }
            controls.Add("Toggle: [" + (value ? "x" : " ") + "]" + text);
            return value;
        }

        public static void Label(Rect position, string text)
        {
            controls.Add("Label: " + text);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// This is a fixed value, whereas Unity reports the current screen width in pixels.
        /// </summary>
        public static int width = 1280;
    }

    public static class Mathf
    {
        public static float Min(float a, float b)
        {
            return Math.Min(a, b);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public sealed class Scene
    {
        internal Scene(string name)
        {
            this.name = name;
        }

        public string name { get; }

        public GameObject[] GetRootGameObjects()
        {
            return GameObject.all.Where(g => !g.transform.parent && g.scene == this).ToArray();
        }
    }

    public static class SceneManager
    {
        internal static readonly Scene persistent = new Scene("DontDestroyOnLoad");
        static Scene active = new Scene("");
        static string requested;

        /// <summary>
        /// Handlers here receive only the scene; Unity's sceneLoaded also passes the LoadSceneMode.
        /// </summary>
        public static event Action<Scene> sceneLoaded;

        public static Scene GetActiveScene()
        {
            return active;
        }

        // As in the engine, the load completes at the start of the next frame.
        public static void LoadScene(string name)
        {
            requested = name;
        }

        internal static void FinishLoad()
        {
            if (requested == null) return;
            foreach (GameObject root in active.GetRootGameObjects())
                Object.Destroy(root);
            active = new Scene(requested);
            requested = null;
            if (sceneLoaded != null) sceneLoaded(active);
        }
    }
}

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId
    {
        public NetworkInstanceId(uint value)
        {
            Value = value;
        }

        public uint Value { get; }
    }

    public class NetworkIdentity : MonoBehaviour
    {
        // Zero: not assigned yet.
        public NetworkInstanceId netId { get; set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkInstanceId netId
        {
            get
            {
                NetworkIdentity identity = GetComponent<NetworkIdentity>();
                return identity ? identity.netId : default(NetworkInstanceId);
            }
        }
    }

    public static class ClientScene
    {
        public static GameObject FindLocalObject(NetworkInstanceId netId)
        {
            return Object.FindObjectsOfType<NetworkIdentity>(true)
                .Where(identity => identity.netId.Value == netId.Value)
                .Select(identity => identity.gameObject).FirstOrDefault();
        }
    }

    public static class NetworkServer
    {
        public static bool active { get; set; }

        // Serializes the message once; each client that registered the type reads those bytes.
        public static void SendToAll(short msgType, MessageBase message)
        {
            // Delivery here is synchronous, inside this call, to in-process clients, while Unity
            // sends over each client connection.
            NetworkWriter writer = new NetworkWriter();
            message.Serialize(writer);
            byte[] bytes = writer.ToArray();
            foreach (NetworkClient client in NetworkClient.allClients.ToList())
            {
                if (client.handlers.TryGetValue(msgType, out NetworkMessageDelegate handler))
                    handler(new NetworkMessage(bytes));
            }
        }
    }

    public delegate void NetworkMessageDelegate(NetworkMessage message);

    public class NetworkClient
    {
        public static readonly List<NetworkClient> allClients = new List<NetworkClient>();
        public readonly Dictionary<short, NetworkMessageDelegate> handlers =
            new Dictionary<short, NetworkMessageDelegate>();

        public NetworkClient()
        {
            allClients.Add(this);
        }

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler)
        {
            handlers[msgType] = handler;
        }

        public void UnregisterHandler(short msgType)
        {
            handlers.Remove(msgType);
        }
    }

    public class NetworkMessage
    {
        public readonly byte[] bytes;

        public NetworkMessage(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
        {
            TMsg message = new TMsg();
            message.Deserialize(new NetworkReader(bytes));
            return message;
        }
    }

    public abstract class MessageBase
    {
        public abstract void Serialize(NetworkWriter writer);

        public abstract void Deserialize(NetworkReader reader);
    }

    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter writer;

        public NetworkWriter()
        {
            writer = new BinaryWriter(stream);
        }

        public void Write(string value)
        {
            writer.Write(value);
        }

        public void Write(ushort value)
        {
            writer.Write(value);
        }

        public void Write(NetworkInstanceId value)
        {
            writer.Write(value.Value);
        }

        public byte[] ToArray()
        {
            return stream.ToArray();
        }
    }

    public class NetworkReader
    {
        readonly BinaryReader reader;

        public NetworkReader(byte[] bytes)
        {
            reader = new BinaryReader(new MemoryStream(bytes));
        }

        public string ReadString()
        {
            return reader.ReadString();
        }

        public ushort ReadUInt16()
        {
            return reader.ReadUInt16();
        }

        public NetworkInstanceId ReadNetworkId()
        {
            return new NetworkInstanceId(reader.ReadUInt32());
        }
    }
}
