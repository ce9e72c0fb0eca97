// The start: does the mod loader's part (adds the plug-in to a game object) and the game's part
// (scenes, a host lobby with a local client, a run with one player, the moon's fixtures) over the
// stand-ins in stubs/, and prints what the game sees beside the plug-in's own log.
using System;
using System.Linq;
using MoonsHaunted;
using RoR2;
using RoR2.Items;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Example
{
    static class Program
    {
        /// <summary>
        /// Length of one Engine.Frame step. Play turns seconds into a count of these steps, so
        /// Play(6f) runs Math.Round(6 / 0.1) = 60 frames.
        /// </summary>
        const float FrameSeconds = 0.1f;
        static CharacterMaster master;
        /// <summary>
        /// Null until SpawnStage runs for moon2, which is the condition that ends the wait loop
        /// after stage1 loads.
        /// </summary>
        static VehicleSeat seat;
        static GameObject jumpVolume;

        static void Main()
        {
            SceneCatalog.SetSceneDefs(Scene("lobby", SceneType.Menu),
                Scene("stage1", SceneType.Stage), Scene("moon2", SceneType.Stage));
            // Subscribed before any scene loads. Stage.Awake raises this only while
            // NetworkServer.active is true, and a Stage is made only once Run.Awake has hooked
            // sceneLoaded, so the lobby load gets no stage.
            Stage.onServerStageBegin += SpawnStage;
            SceneManager.LoadScene("lobby");
            Engine.Frame(FrameSeconds);
            NetworkServer.active = true;
            NetworkClient client = new NetworkClient();

            // The mod loader's part.
            GameObject manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            Plugin plugin = manager.AddComponent<Plugin>();

            new GameObject("PreGameController").AddComponent<PreGameController>();
            Engine.Frame(FrameSeconds);
            Console.WriteLine("[Game] lobby controls: " + string.Join(" | ", GUI.controls));
            GUI.Click(" Start on Moon (testing)");
            Engine.Frame(FrameSeconds);

            GameObject runObject = new GameObject("Run");
            UnityEngine.Object.DontDestroyOnLoad(runObject);
            // Run.Awake subscribes to sceneLoaded as the component is added, so stage1 and each
            // scene after it create a Stage, and with it a call to SpawnStage.
            runObject.AddComponent<Run>();
            GameObject masterObject = new GameObject("PlayerMaster");
            UnityEngine.Object.DontDestroyOnLoad(masterObject);
            master = masterObject.AddComponent<CharacterMaster>();
            masterObject.AddComponent<Inventory>();
            masterObject.AddComponent<PlayerCharacterMasterController>();
            Console.WriteLine("[Game] run started on stage1; the player has no Hex Haunting.");
            SceneManager.LoadScene("stage1");
            // Steps up to 100 frames (10 s) and stops as soon as SpawnStage has made the moon's
            // seat; Unity's bool conversion makes !seat true while it is null.
            for (int frame = 0; frame < 100 && !seat; frame++) Engine.Frame(FrameSeconds);

            // The first moon frame registered the plug-in's handler on the local client.
            NetworkMessageDelegate handler = client.handlers[28713];
            // The wrapper is registered under the same id, so each message is first decoded by
            // Describe and then passed to the saved handler.
            client.RegisterHandler(28713, message =>
            {
                Console.WriteLine("[Game] local client received message 28713: " +
                    Describe(message.bytes));
                handler(message);
            });
            Play(2f);
            Console.WriteLine("[Game] the jump volume enters the vehicle seat.");
            seat.SetPassenger(jumpVolume);
            Play(6f);
            Console.WriteLine("[Game] the plug-in is destroyed.");
            UnityEngine.Object.Destroy(plugin);
            Play(4f);
        }

        static SceneDef Scene(string name, SceneType type)
        {
            return new SceneDef { cachedName = name, sceneType = type };
        }

        // Each stage spawns the player's body; the moon also gets its fixtures.
        static void SpawnStage(Stage stage)
        {
            GameObject body = new GameObject("PlayerBody");
            body.AddComponent<Collider>();
            body.AddComponent<CharacterBody>().master = master;
            if (stage.gameObject.scene.name != "moon2") return;
            Console.WriteLine("[Game] moon2 loaded: fixtures and the player's body spawn.");
            // For moon2 its SceneAllowsSpawningForPoltergeistOrMimics gives false, so
            // TryHauntNearbyInteractable returns before looking for targets.
            new GameObject("DLC4ProgressionController").AddComponent<DLC4ProgressionController>();
            jumpVolume = new GameObject("JumpVolume");
            jumpVolume.AddComponent<JumpVolume>();
            new GameObject("HoldoutZone").AddComponent<HoldoutZoneController>();
            new GameObject("SceneExit").AddComponent<SceneExitController>();
            // Only a PurchaseInteraction is added. HexHauntingBehaviour looks only at objects with
            // SpecialObjectAttributes, whose isTargetable also needs this component and locked
            // left false.
            new GameObject("Shrine").AddComponent<PurchaseInteraction>();
            GameObject seatObject = new GameObject("VehicleSeat");
            seatObject.AddComponent<NetworkIdentity>().netId = new NetworkInstanceId(7);
            seat = seatObject.AddComponent<VehicleSeat>();
        }

        // Steps frames with the player's body kept in every haunted trigger, and prints what the
        // game sees once a second.
        static void Play(float seconds)
        {
            // frame starts at 1, so frame % 10 is 0 on every tenth step, which gives one print per
            // second. Math.Round keeps a float quotient just off a whole number from adding or
            // losing a step.
            for (int frame = 1; frame <= Math.Round(seconds / FrameSeconds); frame++)
            {
                CharacterBody body = master.GetBody();
                // Each active HauntedInteractable gets a trigger stay with the body's collider.
                // HauntedInteractable.OnTriggerStay adds a ghost only while the body holds Hex
                // Haunting and the master is under the ghost limit of 1.
                foreach (HauntedInteractable haunted in
                    UnityEngine.Object.FindObjectsOfType<HauntedInteractable>(false))
                    Engine.TriggerStay(haunted, body.GetComponent<Collider>());
                Engine.Frame(FrameSeconds);
                if (frame % 10 != 0) continue;
                // Null while the body has no HexHauntingBehaviour; the line then shows 0 stacks
                // and "-" for the next haunt.
                HexHauntingBehaviour behaviour = body.GetComponent<HexHauntingBehaviour>();
                // The next haunt is nextHauntTime minus now: a haunt at t=5.0 with the 30 s
                // cooldown re-arms the timer to 35.0, which prints at t=6.0 as 29.0.
                Console.WriteLine("[Game] t=" + Time.unscaledTime.ToString("0.0") +
                    " s: Hex Haunting stacks=" + (behaviour ? behaviour.stack : 0) +
                    ", next haunt in " + (behaviour ?
                    (behaviour.nextHauntTime - Time.unscaledTime).ToString("0.0") : "-") +
                    " s, ghosts=" + master.GetDeployableCount(DeployableSlot.DLC4Ghost) + " of " +
                    master.GetDeployableSameSlotLimit(DeployableSlot.DLC4Ghost) +
                    ", seat passenger=" + (seat.currentPassengerTransform ?
                    seat.currentPassengerTransform.name : "none"));
            }
        }

        /// <summary>
        /// Reads the fields in the order they are laid out: the scene name, a UInt16 count, then
        /// that many pairs of a network id and a string. A count of 0 gives just the scene part.
        /// </summary>
        static string Describe(byte[] bytes)
        {
            NetworkReader reader = new NetworkReader(bytes);
            string text = "scene=" + reader.ReadString();
            for (int count = reader.ReadUInt16(); count > 0; count--)
                text += ", seat " + reader.ReadNetworkId().Value + " holds " + reader.ReadString();
            return text;
        }
    }
}
