/*
 * Builds the game side of a test around the plug-in and tears it down again. The constructor
 * redirects the console so the plug-in's log can be read back, may write a settings file, turns
 * the server on and registers three scene definitions. Moon chains AddPlugin, StartRun and Load,
 * and adds stage objects only while that load runs. Static helpers build bodies, seats and a
 * purchasable, step frames through Engine, and wrap the client's handler to record messages. Tests
 * run one at a time because the console, the server flag and the settings path are shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using MoonsHaunted;
using RoR2;
using RoR2.Items;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MoonsHaunted.Tests
{
    /// <summary>
    /// The game's side for one test: a host with one local client, the plug-in's log, and on
    /// Dispose every object destroyed (the plug-in with it, so its hooks are undone).
    /// </summary>
    internal sealed class World : IDisposable
    {
        /// <summary>
        /// Relative to the working directory; the constructor may write it and Dispose deletes it.
        /// </summary>
        const string SettingsFile = "BepInEx/config/com.moonishaunted.cfg";
        /// <summary>
        /// Read at construction, before the redirect below, so that Dispose can put back the real
        /// console.
        /// </summary>
        readonly TextWriter console = Console.Out;
        readonly StringWriter output = new StringWriter();
        internal readonly NetworkClient Client;
        internal Plugin Plugin;

        internal World(string settings = null)
        {
            // This must happen before AddPlugin, so that everything the plug-in writes lands in
            // output and shows up in Log.
            Console.SetOut(output);
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            // With null, no file is written and whatever is already on that path stays in place.
            if (settings != null) File.WriteAllText(SettingsFile, settings);
            NetworkServer.active = true;
            Client = new NetworkClient();
            SceneCatalog.SetSceneDefs(Scene("lobby", SceneType.Menu), Scene("stage1", SceneType.Stage),
                Scene("moon2", SceneType.Stage));
        }

        // A host on moon2 in a run with the plug-in loaded; fill adds the stage's objects.
        internal static World Moon(Action fill = null, string settings = null)
        {
            World world = new World(settings);
            world.AddPlugin();
            world.StartRun();
            // Subscribed only around Load, so a later Load in the same test adds no second
            // controller and does not run fill again.
            Action<Stage> begin = stage =>
            {
                new GameObject("DLC4ProgressionController").AddComponent<DLC4ProgressionController>();
                if (fill != null) fill();
            };
            Stage.onServerStageBegin += begin;
            world.Load("moon2");
            Stage.onServerStageBegin -= begin;
            return world;
        }

        internal string Log
        {
            get { return output.ToString(); }
        }

        internal int Count(string text)
        {
            // Escape makes the text literal, and matches don't overlap: "aa" in a log of "aaa"
            // counts 1.
            return Regex.Matches(Log, Regex.Escape(text)).Count;
        }

        internal static SceneDef Scene(string name, SceneType type)
        {
            return new SceneDef { cachedName = name, sceneType = type };
        }

        internal static GameObject Persistent(string name)
        {
            GameObject gameObject = new GameObject(name);
            // Survives the SceneManager.LoadScene calls in Load; Dispose still destroys it,
            // because it walks every root.
            Object.DontDestroyOnLoad(gameObject);
            return gameObject;
        }

        internal void AddPlugin()
        {
            Plugin = Persistent("Manager").AddComponent<Plugin>();
        }

        internal void StartRun()
        {
            Persistent("Run").AddComponent<Run>();
        }

        internal void Load(string scene)
        {
            SceneManager.LoadScene(scene);
            Engine.Frame(0.1f);
        }

        internal static void Frames(float seconds)
        {
            // The frame count is seconds times 10, rounded to even: 1 gives 10 frames, and 0.25
            // gives 2.5, which rounds to 2.
            for (int frame = 0; frame < Math.Round(seconds * 10); frame++) Engine.Frame(0.1f);
        }

        internal static CharacterBody Body(bool player, int hexHaunting = 0)
        {
            GameObject master = Persistent("Master");
            master.AddComponent<Inventory>().GiveItem(DLC4Content.Items.HexHaunting, hexHaunting);
            if (player) master.AddComponent<PlayerCharacterMasterController>();
            GameObject body = new GameObject(player ? "PlayerBody" : "MonsterBody");
            body.AddComponent<Collider>();
            CharacterBody characterBody = body.AddComponent<CharacterBody>();
            // The master sits on a persistent object but the body does not, so a scene load drops
            // the body and keeps the master.
            characterBody.master = master.AddComponent<CharacterMaster>();
            return characterBody;
        }

        internal static VehicleSeat Seat(string name, uint netId)
        {
            GameObject seat = new GameObject(name);
            seat.AddComponent<NetworkIdentity>().netId = new NetworkInstanceId(netId);
            return seat.AddComponent<VehicleSeat>();
        }

        // A networked purchasable, net id 12.
        internal static GameObject Relic()
        {
            GameObject relic = new GameObject("Relic");
            relic.AddComponent<NetworkIdentity>().netId = new NetworkInstanceId(12);
            relic.AddComponent<PurchaseInteraction>();
            return relic;
        }

        // What the game does when a body's items change.
        internal static void Refresh(CharacterBody body)
        {
            typeof(BaseItemBodyBehavior).GetMethod("UpdateBodyItemBehaviorStacks",
                BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { body });
        }

        // Makes the haunt timer due now and returns how far ahead it re-arms.
        internal static float NextHaunt(HexHauntingBehaviour behaviour)
        {
            behaviour.nextHauntTime = 0f;
            Engine.Frame(0.1f);
            // Measured against unscaledTime after the frame, so the result is the re-arm interval
            // alone.
            return behaviour.nextHauntTime - Time.unscaledTime;
        }

        // Keeps the bytes of each message 28713 that the local client receives.
        internal List<byte[]> Capture()
        {
            List<byte[]> sent = new List<byte[]>();
            // Read when Capture is called, so a handler for 28713 must already be registered; the
            // wrapper forwards to it, and the client still processes each message.
            NetworkMessageDelegate handler = Client.handlers[28713];
            Client.RegisterHandler(28713, message =>
            {
                sent.Add(message.bytes);
                handler(message);
            });
            return sent;
        }

        internal static MoonTargets.Snapshot Read(byte[] bytes)
        {
            // Turns bytes recorded by Capture back into the snapshot that was sent.
            return new NetworkMessage(bytes).ReadMessage<MoonTargets.Snapshot>();
        }

        public void Dispose()
        {
            foreach (Transform transform in Object.FindObjectsOfType<Transform>(true))
            {
                // Only roots are destroyed, because children go with their parent; the search
                // includes inactive objects.
                if (!transform.parent) Object.Destroy(transform.gameObject);
            }
            // Emptied so the next World starts without this client.
            NetworkClient.allClients.Clear();
            File.Delete(SettingsFile);
            Console.SetOut(console);
        }
    }
}
