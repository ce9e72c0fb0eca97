/*
 * Gives player characters extra hidden haunting power on the moon scenes, and only the server
 * applies it. Awake installs method detours and IL patches in the game's code. Three of them add
 * five to the player's haunting count, the trigger count and the ghost limit. Haunt sets a
 * thread-static flag while a moon player's haunt attempt runs, and Targetable and AllowScene read
 * that flag. IL patches divide the native haunt cooldowns by a config value. Update keeps the
 * hidden stacks in sync, drives MoonTargets, and resets the log-once state on scene changes. A
 * lobby toggle can send a new run straight to moon2.
 */
using BepInEx;
using RoR2;
using System;
using System.Collections.Generic;
using System.Reflection;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Mono.Cecil.Cil;
using UnityEngine;
using RoR2.Items;
using UnityEngine.Networking;
using BepInEx.Logging;
using BepInEx.Configuration;

namespace MoonsHaunted
{
    [BepInPlugin("com.moonishaunted", "Moon's Haunted", "1.0.5")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Private static game method, found by reflection. Invoking it with a body asks the game
        /// to rebuild that body's item behaviors; Update and StageBegin call it with a one-element
        /// argument array.
        /// </summary>
        static readonly MethodInfo RefreshStacks = typeof(BaseItemBodyBehavior)
            .GetMethod("UpdateBodyItemBehaviorStacks", BindingFlags.Static |
                BindingFlags.NonPublic);
        /// <summary>
        /// Instance IDs of bodies whose activation or first success has been logged, so each
        /// message appears once per body until Update clears the sets on a scene or role change.
        /// </summary>
        static readonly HashSet<int> activated = new HashSet<int>(), succeeded = new HashSet<int>();
        /// <summary>
        /// Per-body unscaled time before which another failed-haunt report is suppressed.
        /// </summary>
        static readonly Dictionary<int, float> nextReport = new Dictionary<int, float>();
        /// <summary>
        /// Matches the native SetItemStack signature, including the ref behavior slot, which the
        /// original may create or replace.
        /// </summary>
        delegate void OrigSetStack(CharacterBody body,
            ref BaseItemBodyBehavior behavior, Type behaviorType, int count);
        delegate void SetStackHook(OrigSetStack original, CharacterBody body,
            ref BaseItemBodyBehavior behavior, Type behaviorType, int count);
        /// <summary>
        /// Kept so DisposeHooks can undo every detour; each stays null if Awake failed before
        /// creating it.
        /// </summary>
        Hook stackHook, hauntHook, sceneHook, targetHook, limitHook,
            attributesEnableHook, purchaseEnableHook;
        ILHook triggerHook, scheduleHook, memoryHook, expiryHook;
        static ManualLogSource log;
        /// <summary>
        /// True only while Haunt is running the native attempt for a moon player. ThreadStatic
        /// keeps the flag from leaking to other threads, and Haunt saves and restores it.
        /// </summary>
        [ThreadStatic] static bool moonPlayerHaunting;
        float nextCheck;
        string lastScene;
        bool lastServer;
        ConfigEntry<bool> startOnMoon;
        /// <summary>
        /// Static because ScaleCooldown reads it from patched game code. The 1–100 range set in
        /// Awake keeps the divisor at 1 or more.
        /// </summary>
        static ConfigEntry<float> hauntFrequency;
        float nextSync;
        bool hauntingReady;
        Run observedRun;
        /// <summary>
        /// startOnMoonThisRun snapshots the toggle when a run starts, so changing it mid-run has no
        /// effect. testWarpSent makes the warp fire at most once per run.
        /// </summary>
        bool startOnMoonThisRun, testWarpSent;
        /// <summary>
        /// Zero means the settle delay has not started yet; any other value is the unscaled time
        /// when the warp may go.
        /// </summary>
        float firstStageReadyAt;

        /// <summary>
        /// Checks both the base names "moon2" and "moon". It also needs an active run, so the lobby
        /// and menus never count as moon.
        /// </summary>
        static bool OnMoon()
        {
            SceneDef scene = SceneCatalog.GetSceneDefForCurrentScene();
            return Run.instance && scene && (scene.baseSceneName == "moon2" ||
                scene.baseSceneName == "moon");
        }

        /// <summary>
        /// Unity objects convert to bool, so this is false for a destroyed body, a missing master
        /// or a non-player master.
        /// </summary>
        static bool IsPlayer(CharacterBody body)
        {
            return body && body.master &&
                body.master.GetComponent<PlayerCharacterMasterController>();
        }

        void Awake()
        {
            log = Logger;
            startOnMoon = Config.Bind("Testing", "StartOnMoon", false,
                "Host lobby toggle: skip the first stage and travel immediately to " +
                "Commencement for testing.");
            hauntFrequency = Config.Bind("Haunting", "FrequencyMultiplier", 10f,
                new ConfigDescription("Divide the moon haunting cooldown by this " +
                "number. 10 means ten times as many opportunities to haunt. Keeps " +
                "native animation and simultaneous-haunt cap.",
                new AcceptableValueRange<float>(1f, 100f)));
            // MoonTargets is set up before any hooks, so that Shutdown in the catch has something
            // to undo.
            MoonTargets.Initialize();
            // All hooks are created together. If any lookup returns null or any IL patch throws,
            // the catch disposes the hooks already made and turns the mod off instead of running
            // half patched.
            try
            {
                const BindingFlags instance = BindingFlags.Instance |
                    BindingFlags.Public | BindingFlags.NonPublic;
                stackHook = new Hook(typeof(BaseItemBodyBehavior)
                    .GetMethod("SetItemStack", BindingFlags.Static |
                    BindingFlags.NonPublic), (SetStackHook)SetStack);
                hauntHook = new Hook(typeof(HexHauntingBehaviour)
                    .GetMethod("TryHauntNearbyInteractable", instance),
                    new Func<Func<HexHauntingBehaviour, bool>, HexHauntingBehaviour,
                    bool>(Haunt));
                sceneHook = new Hook(typeof(DLC4ProgressionController)
                    .GetMethod("SceneAllowsSpawningForPoltergeistOrMimics"),
                    new Func<Func<DLC4ProgressionController, bool>,
                    DLC4ProgressionController, bool>(AllowScene));
                targetHook = new Hook(typeof(SpecialObjectAttributes)
                    .GetProperty("isTargetable").GetGetMethod(),
                    new Func<Func<SpecialObjectAttributes, bool>,
                    SpecialObjectAttributes, bool>(Targetable));
                limitHook = new Hook(typeof(CharacterMaster)
                    .GetMethod("GetDeployableSameSlotLimit"),
                    new Func<Func<CharacterMaster, DeployableSlot, int>,
                    CharacterMaster, DeployableSlot, int>(DeployableLimit));
                triggerHook = new ILHook(typeof(HauntedInteractable)
                    .GetMethod("OnTriggerStay", BindingFlags.Instance |
                    BindingFlags.NonPublic), PatchTrigger);
                // The same cooldown patch is applied to three native methods. Each one must
                // contain at least one matching read, or Awake fails.
                scheduleHook = new ILHook(typeof(HexHauntingBehaviour)
                    .GetMethod("StepHauntNextInteractable",
                    BindingFlags.Instance | BindingFlags.NonPublic), PatchCooldownCalls);
                expiryHook = new ILHook(typeof(HexHauntingBehaviour)
                    .GetMethod("TryHauntNearbyInteractable",
                    BindingFlags.Instance | BindingFlags.NonPublic), PatchCooldownCalls);
                memoryHook = new ILHook(typeof(HexHauntingBehaviour)
                    .GetMethod("ScheduleNextClearHauntMemory",
                    BindingFlags.Instance | BindingFlags.NonPublic), PatchCooldownCalls);
                attributesEnableHook = new Hook(typeof(SpecialObjectAttributes)
                    .GetMethod("OnEnable", BindingFlags.Instance |
                    BindingFlags.NonPublic),
                    new Action<Action<SpecialObjectAttributes>,
                    SpecialObjectAttributes>(AttributesEnabled));
                purchaseEnableHook = new Hook(typeof(PurchaseInteraction)
                    .GetMethod("OnEnable", instance),
                    new Action<Action<PurchaseInteraction>, PurchaseInteraction>(
                    PurchaseEnabled));
                // Rebuilds every player's stacks at each server stage start, so arriving on the
                // moon applies the bonus without waiting for Update.
                Stage.onServerStageBegin += StageBegin;
                hauntingReady = true;
                Logger.LogInfo("Moon's Haunted 1.0.5 loaded. Server activates five " +
                    "hidden haunting stacks per moon player.");
            }
            catch (Exception ex)
            {
                DisposeHooks();
                Logger.LogError(ex);
                MoonTargets.Shutdown();
                hauntingReady = false;
            }
        }

        static void SetStack(OrigSetStack original, CharacterBody body,
            ref BaseItemBodyBehavior behavior, Type behaviorType, int count)
        {
            // The bonus applies only to HexHaunting behaviors of player bodies, on the server, on
            // the moon. Example: native count 0 becomes 5, and count 2 becomes 7.
            bool activateMoon = behaviorType == typeof(HexHauntingBehaviour) &&
                NetworkServer.active && OnMoon() && IsPlayer(body);
            original(body, ref behavior, behaviorType, activateMoon ? count + 5 : count);
            // A falsy behavior after the original call means no behavior exists, so nothing is
            // logged. Add returns false for a body already logged.
            if (activateMoon && behavior && activated.Add(body.GetInstanceID()))
            {
                log.LogInfo("Activated hidden haunting for " + body.name +
                    ": native stacks=" + count + ", bonus=5, behavior stacks=" +
                    behavior.stack);
            }
        }

        static bool Haunt(Func<HexHauntingBehaviour, bool> original,
            HexHauntingBehaviour behavior)
        {
            // The old value is saved so a nested or failing call cannot leave the flag stuck. The
            // finally block restores it whatever the original does.
            bool previous = moonPlayerHaunting;
            moonPlayerHaunting = NetworkServer.active && OnMoon() &&
                IsPlayer(behavior.body);
            try
            {
                bool result = original(behavior);
                if (moonPlayerHaunting)
                {
                    int id = behavior.body.GetInstanceID();
                    if (result && succeeded.Add(id))
                        log.LogInfo("Haunting succeeded for " + behavior.body.name +
                            "; an interactable is now haunted.");
                    // Failures are throttled to one report every 30 seconds per body. The first
                    // failure reports at once because no entry exists yet.
                    if (!result)
                    {
                        float report;
                        if (!nextReport.TryGetValue(id, out report) ||
                            Time.unscaledTime >= report)
                        {
                            nextReport[id] = Time.unscaledTime + 30f;
                            log.LogInfo("Haunting attempt unsuccessful for " +
                                behavior.body.name + "; stacks=" + behavior.stack +
                                ", DLC controller=" + (bool)DLC4ProgressionController.instance +
                                ", trigger prefab=" +
                                ReadHauntPrefab("hauntInteractableTriggerPrefab") +
                                ", ghost prefab=" +
                                ReadHauntPrefab("poltergeistMasterPrefab") +
                                ". Native haunting needs an eligible interactable within " +
                                "120m; this message repeats at most every 30s per body.");
                        }
                    }
                }
                return result;
            }
            finally
            {
                moonPlayerHaunting = previous;
            }
        }
        /// <summary>
        /// Runs after the native OnEnable so the object is fully set up before MoonTargets queues
        /// it as a possible moon target.
        /// </summary>
        static void AttributesEnabled(Action<SpecialObjectAttributes> original,
            SpecialObjectAttributes attributes)
        {
            original(attributes);
            if (OnMoon()) MoonTargets.QueueTarget(attributes.gameObject);
        }

        static void PurchaseEnabled(Action<PurchaseInteraction> original,
            PurchaseInteraction purchase)
        {
            original(purchase);
            if (OnMoon()) MoonTargets.QueueTarget(purchase.gameObject);
        }

        /// <summary>
        /// After each matching cooldown read, pushes this and routes the float through
        /// ScaleCooldown, so the value the native code uses is already scaled. Throwing when
        /// nothing matched makes Awake fail loudly instead of skipping the change.
        /// </summary>
        static void PatchCooldownCalls(ILContext context)
        {
            ILCursor cursor = new ILCursor(context);
            int patched = 0;
            while (cursor.TryGotoNext(MoveType.After, HauntTiming.IsCooldownRead))
            {
                cursor.Emit(OpCodes.Ldarg_0);
                cursor.EmitDelegate<Func<float, HexHauntingBehaviour, float>>(ScaleCooldown);
                patched++;
            }
            if (patched == 0)
                throw new InvalidOperationException("Native haunt scheduling changed; no cooldown call was found in " + context.Method.Name);
        }

        /// <summary>
        /// Example: a 60-second native cooldown with multiplier 10 becomes 6 seconds for a moon
        /// player, while other bodies and scenes keep 60.
        /// </summary>
        static float ScaleCooldown(float seconds, HexHauntingBehaviour behavior)
        {
            bool eligible = NetworkServer.active && OnMoon() && IsPlayer(behavior.body);
            if (!eligible) return seconds;
            return seconds / hauntFrequency.Value;
        }

        /// <summary>
        /// Returns false when the static property is missing or its value is null or a destroyed
        /// Unity object. It is used only in failure logs.
        /// </summary>
        static bool ReadHauntPrefab(string name)
        {
            PropertyInfo property = typeof(HexHauntingBehaviour).GetProperty(name,
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            return property != null && property.GetValue(null, null) as UnityEngine.Object;
        }

        /// <summary>
        /// Patches the point just after OnTriggerStay reads an inventory's effective item count.
        /// Argument 1 is the collider, and the delegate replaces the count with count plus five
        /// when the collider belongs to a moon player on the server. This matches the +5 from
        /// SetStack.
        /// </summary>
        static void PatchTrigger(ILContext context)
        {
            ILCursor cursor = new ILCursor(context);
            if (!cursor.TryGotoNext(MoveType.After, x =>
                x.Operand is Mono.Cecil.MethodReference m &&
                m.DeclaringType.FullName == "RoR2.Inventory" &&
                m.Name == "GetItemCountEffective"))
                throw new InvalidOperationException("HauntedInteractable inventory check changed; refusing to silently skip the trigger patch.");
            cursor.Emit(OpCodes.Ldarg_1); // other collider
            cursor.EmitDelegate<Func<int, Collider, int>>((count, collider) =>
            {
                CharacterBody body = collider ?
                    collider.GetComponent<CharacterBody>() : null;
                return NetworkServer.active && OnMoon() && IsPlayer(body) ?
                    count + 5 : count;
            });
        }

        static bool Targetable(Func<SpecialObjectAttributes, bool> original,
            SpecialObjectAttributes attributes)
        {
            // && binds tighter than ||: a MoonHauntTarget marker counts as targetable only during
            // a moon player's haunt. In every other case the native rule decides, and it is not
            // called when the marker case already succeeds.
            return moonPlayerHaunting &&
                attributes.GetComponent<MoonHauntTarget>() || original(attributes);
        }

        static int DeployableLimit(Func<CharacterMaster, DeployableSlot, int> original,
            CharacterMaster master, DeployableSlot slot)
        {
            int baseLimit = original(master, slot);
            // Raises only the DLC4Ghost slot, by five, for player masters on the moon server.
            // Every other slot and every other master keeps the native limit.
            return slot == DeployableSlot.DLC4Ghost && NetworkServer.active && OnMoon() &&
                master && master.GetComponent<PlayerCharacterMasterController>() ?
                baseLimit + 5 : baseLimit;
        }

        static bool AllowScene(Func<DLC4ProgressionController, bool> original,
            DLC4ProgressionController controller)
        {
            // Lets the moon pass the native scene check only while Haunt's flag is set. Other
            // callers still get the native answer.
            return moonPlayerHaunting || original(controller);
        }

        void OnGUI()
        {
            // Draws only on the host, in the pregame lobby, before a run exists.
            if (!enabled || !NetworkServer.active || !PreGameController.instance ||
                Run.instance)
                return;
            float width = Mathf.Min(360f, Screen.width - 24f);
            GUI.Box(new Rect(12f, 12f, width, 108f), "Moon's Haunted - Test Settings");
            bool current = GUI.Toggle(new Rect(24f, 42f, width - 24f, 26f),
                startOnMoon.Value, " Start on Moon (testing)");
            if (current != startOnMoon.Value)
            {
                startOnMoon.Value = current;
                Logger.LogInfo("Host lobby Start on Moon changed to " + current);
            }
            GUI.Label(new Rect(24f, 72f, width - 24f, 38f),
                "Next run skips directly to Commencement.\n" +
                "Normal difficulty selection still applies.");
        }

        /// <summary>
        /// Runs every frame. A new Run instance resets the per-run warp state before any of the
        /// checks below.
        /// </summary>
        void CheckTestTravel()
        {
            Run run = Run.instance;
            if (run != observedRun)
            {
                observedRun = run;
                startOnMoonThisRun = startOnMoon.Value;
                testWarpSent = false;
                firstStageReadyAt = 0f;
            }
            // The warp is considered only on the first stage of a run, with no stage cleared yet,
            // not on the moon, and with a live Stage.
            if (!run || !NetworkServer.active || !startOnMoonThisRun || testWarpSent ||
                OnMoon() || run.stageClearCount != 0 || !Stage.instance)
                return;
            SceneDef current = SceneCatalog.GetSceneDefForCurrentScene();
            if (!current || current.sceneType != SceneType.Stage) return;
            bool connected = false;
            foreach (PlayerCharacterMasterController player in
                PlayerCharacterMasterController.instances)
                if (player && player.master && player.master.GetBody()) connected = true;
            if (!connected) return;
            // The first frame with a spawned player body starts a 3-second wait. This frame only
            // records the deadline.
            if (firstStageReadyAt == 0f)
            {
                firstStageReadyAt = Time.unscaledTime + 3f;
                return;
            }
            if (Time.unscaledTime < firstStageReadyAt) return;
            SceneDef moon = SceneCatalog.FindSceneDef("moon2");
            // Set before the scene lookup, so a missing moon2 is logged once and is not retried
            // every frame.
            testWarpSent = true;
            if (!moon)
            {
                Logger.LogError("Testing travel failed: moon2 scene is unavailable.");
                return;
            }
            Logger.LogInfo("Start on Moon testing enabled: host is advancing all players to moon2.");
            run.AdvanceStage(moon);
        }

        void Update()
        {
            CheckTestTravel();
            // MoonTargets prepares targets every frame and synchronizes at most every 0.2 seconds
            // while on the moon. Anywhere else, or after the mod has turned itself off, its
            // targets are cleared.
            if (hauntingReady && OnMoon())
            {
                int added = MoonTargets.Prepare();
                if (added > 0) Logger.LogDebug("Prepared " + added +
                    " more moon targets.");
                if (Time.unscaledTime >= nextSync)
                {
                    nextSync = Time.unscaledTime + 0.2f;
                    MoonTargets.Synchronize();
                }
            }
            else MoonTargets.Clear();
            // The scene and stack checks below run at most once per second.
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 1f;
            SceneDef scene = SceneCatalog.GetSceneDefForCurrentScene();
            string name = scene ? scene.baseSceneName : "<none>";
            // A change of scene or network role resets the log-once sets, so messages show again
            // for the new context.
            if (name != lastScene || NetworkServer.active != lastServer)
            {
                lastScene = name;
                lastServer = NetworkServer.active;
                activated.Clear();
                succeeded.Clear();
                nextReport.Clear();
                Logger.LogInfo("Scene=" + name + "; role=" +
                    (lastServer ? "server/host" : "client") + "; moon bonus=" +
                    (OnMoon() && lastServer));
            }
            if (!hauntingReady || !OnMoon() || !NetworkServer.active) return;
            foreach (PlayerCharacterMasterController player in
                PlayerCharacterMasterController.instances)
            {
                if (!player || !player.master) continue;
                CharacterBody body = player.master.GetBody();
                if (!body || !body.inventory || !DLC4Content.Items.HexHaunting) continue;
                HexHauntingBehaviour behavior =
                    body.GetComponent<HexHauntingBehaviour>();
                // Expected stacks are the effective item count plus the hidden five. Example: a
                // player holding no HexHaunting items should have a behavior with stack 5. A
                // missing behavior or any other stack triggers a rebuild.
                int expected = body.inventory.GetItemCountEffective(
                    DLC4Content.Items.HexHaunting) + 5;
                if (!behavior || behavior.stack != expected)
                {
                    // A failed reflection call turns off the whole feature, hooks and targets
                    // included, instead of failing again every second.
                    try { RefreshStacks.Invoke(null, new object[] { body }); }
                    catch (Exception ex) {
                        Logger.LogError(ex);
                        hauntingReady = false;
                        DisposeHooks();
                        MoonTargets.Shutdown();
                        return;
                    }
                }
            }
        }

        static void StageBegin(Stage stage)
        {
            foreach (PlayerCharacterMasterController player in
                PlayerCharacterMasterController.instances)
            {
                if (!player || !player.master) continue;
                CharacterBody body = player.master.GetBody();
                // Refreshes each player's body without checking the scene. SetStack itself decides
                // whether the moon bonus applies.
                if (body) RefreshStacks.Invoke(null, new object[] { body });
            }
        }
        /// <summary>
        /// The null checks allow it to run after Awake failed partway through. Hooks are disposed
        /// roughly in the reverse order of creation.
        /// </summary>
        void DisposeHooks()
        {
            if (expiryHook != null) expiryHook.Dispose();
            if (scheduleHook != null) scheduleHook.Dispose();
            if (memoryHook != null) memoryHook.Dispose();
            if (attributesEnableHook != null) attributesEnableHook.Dispose();
            if (purchaseEnableHook != null) purchaseEnableHook.Dispose();
            if (triggerHook != null) triggerHook.Dispose();
            if (targetHook != null) targetHook.Dispose();
            if (limitHook != null) limitHook.Dispose();
            if (sceneHook != null) sceneHook.Dispose();
            if (hauntHook != null) hauntHook.Dispose();
            if (stackHook != null) stackHook.Dispose();
        }

        /// <summary>
        /// Unsubscribes and disposes everything Awake set up, and empties the static sets, which
        /// would otherwise outlive this instance.
        /// </summary>
        void OnDestroy()
        {
            Stage.onServerStageBegin -= StageBegin;
            MoonTargets.Shutdown();
            DisposeHooks();
            activated.Clear();
            succeeded.Clear();
            nextReport.Clear();
        }
    }

    /// <summary>
    /// Marker component that Targetable looks for. As an interactable it is always disabled, hidden
    /// from the scanner and from highlights, and skipped by the interaction spherecast, so players
    /// cannot use it directly.
    /// </summary>
    public sealed class MoonHauntTarget : MonoBehaviour, IInteractable
    {
        public string key;
        public string GetContextString(Interactor interactor) { return "Haunted moon object"; }
        public Interactability GetInteractability(Interactor interactor)
        { return Interactability.Disabled; }
        public void OnInteractionBegin(Interactor interactor) { }
        public bool ShouldIgnoreSpherecastForInteractibility(Interactor interactor)
        { return true; }
        public bool ShouldShowOnScanner() { return false; }
        public bool ShouldProximityHighlight() { return false; }
        public int GetInteractablePriority(Interactor interactor) { return 0; }
        public bool ShouldSpawnLesserInteractionRewards(Interactor interactor)
        { return false; }
    }
}
