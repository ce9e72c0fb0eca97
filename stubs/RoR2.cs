// Stand-in for the game (namespaces RoR2, RoR2.Items, RoR2.Projectile), written from the plug-in's
// calls alone: the types it reads and hooks, and just enough of the game's side to call them (the
// haunt timer, the haunted trigger, stage travel and vehicle seats).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RoR2
{
    public enum SceneType
    {
        Menu,
        Stage
    }

    public class SceneDef : ScriptableObject
    {
        public string cachedName;
        public SceneType sceneType;

        public string baseSceneName
        {
            // Always cachedName here; the game's SceneDef gives baseSceneNameOverride instead when
            // that is set.
            get { return cachedName; }
        }
    }

    public static class SceneCatalog
    {
        static readonly List<SceneDef> sceneDefs = new List<SceneDef>();

        public static void SetSceneDefs(params SceneDef[] defs)
        {
            sceneDefs.Clear();
            sceneDefs.AddRange(defs);
        }

        // Null for a name the catalog lacks.
        public static SceneDef FindSceneDef(string name)
        {
            return sceneDefs.FirstOrDefault(def => def.cachedName == name);
        }

        public static SceneDef GetSceneDefForCurrentScene()
        {
            return FindSceneDef(SceneManager.GetActiveScene().name);
        }
    }

    public class PreGameController : MonoBehaviour
    {
        public static PreGameController instance { get; private set; }

        void Awake()
        {
            instance = this;
        }
    }

    /// <summary>
    /// Each scene the run loads begins a stage.
    /// </summary>
    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public int stageClearCount;

        void Awake()
        {
            instance = this;
            SceneManager.sceneLoaded += BeginStage;
        }

        void OnDestroy()
        {
            SceneManager.sceneLoaded -= BeginStage;
        }

        void BeginStage(Scene scene)
        {
            new GameObject("Stage").AddComponent<Stage>();
        }

        public void AdvanceStage(SceneDef nextScene)
        {
            stageClearCount++;
            SceneManager.LoadScene(nextScene.cachedName);
        }
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onServerStageBegin;

        void Awake()
        {
            instance = this;
            if (NetworkServer.active && onServerStageBegin != null) onServerStageBegin(this);
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public static readonly List<PlayerCharacterMasterController> instances =
            new List<PlayerCharacterMasterController>();

        public CharacterMaster master
        {
            get { return GetComponent<CharacterMaster>(); }
        }

        void Awake()
        {
            instances.Add(this);
        }

        void OnDestroy()
        {
            instances.Remove(this);
        }
    }

    public enum DeployableSlot
    {
        EngiMine,
        DLC4Ghost
    }

    public class CharacterMaster : MonoBehaviour
    {
        readonly Dictionary<DeployableSlot, int> deployables =
            new Dictionary<DeployableSlot, int>();

        public CharacterBody GetBody()
        {
            // Searches the scene's active bodies for one naming this master, whereas the game's
            // CharacterMaster returns the body instance it spawned and tracks.
            return FindObjectsOfType<CharacterBody>(false)
                .FirstOrDefault(body => body.master == this);
        }

        public int GetDeployableSameSlotLimit(DeployableSlot slot)
        {
            return slot == DeployableSlot.DLC4Ghost ? 1 : 4;
        }

        public int GetDeployableCount(DeployableSlot slot)
        {
            deployables.TryGetValue(slot, out int count);
            return count;
        }

        internal void AddDeployable(DeployableSlot slot)
        {
            deployables[slot] = GetDeployableCount(slot) + 1;
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        public CharacterMaster master;

        public Inventory inventory
        {
            get { return master ? master.GetComponent<Inventory>() : null; }
        }
    }

    public class ItemDef : ScriptableObject
    {
    }

    public static class DLC4Content
    {
        public static class Items
        {
            public static readonly ItemDef HexHaunting = new ItemDef { name = "HexHaunting" };
        }
    }

    public class Inventory : MonoBehaviour
    {
        readonly Dictionary<ItemDef, int> counts = new Dictionary<ItemDef, int>();

        public void GiveItem(ItemDef item, int count)
        {
            counts[item] = GetItemCountEffective(item) + count;
        }

        public int GetItemCountEffective(ItemDef item)
        {
            counts.TryGetValue(item, out int count);
            return count;
        }
    }

    public class DLC4ProgressionController : MonoBehaviour
    {
        public static DLC4ProgressionController instance { get; private set; }

        void Awake()
        {
            instance = this;
        }

        public bool SceneAllowsSpawningForPoltergeistOrMimics()
        {
            SceneDef scene = SceneCatalog.GetSceneDefForCurrentScene();
            return !scene || scene.baseSceneName != "moon" && scene.baseSceneName != "moon2";
        }
    }

    /// <summary>
    /// A haunted object's trigger: a body with Hex Haunting staying in it calls one more ghost
    /// while its master has fewer than the limit. The haunt lasts until expiresAt.
    /// </summary>
    public class HauntedInteractable : MonoBehaviour
    {
        public float expiresAt;

        void Update()
        {
            if (Time.unscaledTime >= expiresAt) Destroy(this);
        }

        void OnTriggerStay(Collider other)
        {
            CharacterBody body = other.GetComponent<CharacterBody>();
            if (!body || !body.inventory) return;
            int stacks = body.inventory.GetItemCountEffective(DLC4Content.Items.HexHaunting);
            if (stacks > 0 && body.master.GetDeployableCount(DeployableSlot.DLC4Ghost) <
                body.master.GetDeployableSameSlotLimit(DeployableSlot.DLC4Ghost))
                body.master.AddDeployable(DeployableSlot.DLC4Ghost);
        }
    }

    public class SpecialObjectAttributes : MonoBehaviour
    {
        public bool grabbable, locked;
        public int maxDurability;
        public string bestName;
        public List<Renderer> renderersToDisable;
        public List<GameObject> collisionToDisable;
        public List<MonoBehaviour> behavioursToDisable;

        // The game's rule: only a purchasable interactable that isn't locked can be haunted.
        public bool isTargetable
        {
            get { return !locked && GetComponent<PurchaseInteraction>(); }
        }

        void OnEnable()
        {
        }
    }

    public enum Interactability
    {
        Disabled,
        ConditionsNotMet,
        Available
    }

    public class Interactor : MonoBehaviour
    {
    }

    public interface IInteractable
    {
        string GetContextString(Interactor activator);
        Interactability GetInteractability(Interactor activator);
        void OnInteractionBegin(Interactor activator);
        bool ShouldIgnoreSpherecastForInteractibility(Interactor activator);
        bool ShouldShowOnScanner();
        bool ShouldProximityHighlight();
        int GetInteractablePriority(Interactor activator);
        bool ShouldSpawnLesserInteractionRewards(Interactor activator);
    }

    public class PurchaseInteraction : MonoBehaviour, IInteractable
    {
        void OnEnable()
        {
        }

        public string GetContextString(Interactor activator) { return "Purchase"; }
        /// <summary>
        /// Always Available here; the game's PurchaseInteraction reports Disabled once it is no
        /// longer available and ConditionsNotMet when the activator can't pay.
        /// </summary>
        public Interactability GetInteractability(Interactor activator)
        { return Interactability.Available; }
        public void OnInteractionBegin(Interactor activator) { }
        public bool ShouldIgnoreSpherecastForInteractibility(Interactor activator)
        { return false; }
        public bool ShouldShowOnScanner() { return true; }
        public bool ShouldProximityHighlight() { return true; }
        public int GetInteractablePriority(Interactor activator) { return 0; }
        public bool ShouldSpawnLesserInteractionRewards(Interactor activator) { return true; }
    }

    public class HoldoutZoneController : MonoBehaviour
    {
    }

    public class JumpVolume : MonoBehaviour
    {
    }

    public class SceneExitController : MonoBehaviour
    {
    }

    public class EscapeSequenceExtractionZone : MonoBehaviour
    {
    }

    /// <summary>
    /// SetPassenger swaps the passenger and raises exit for the old one, then enter for the new.
    /// </summary>
    public class VehicleSeat : NetworkBehaviour
    {
        public static event Action<VehicleSeat, GameObject> onPassengerEnterGlobal,
            onPassengerExitGlobal;

        public Transform currentPassengerTransform { get; private set; }

        public void SetPassenger(GameObject passenger)
        {
            Transform previous = currentPassengerTransform;
            currentPassengerTransform = passenger ? passenger.transform : null;
            if (previous && onPassengerExitGlobal != null)
                onPassengerExitGlobal(this, previous.gameObject);
            if (passenger && onPassengerEnterGlobal != null)
                onPassengerEnterGlobal(this, passenger);
        }
    }
}

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
    }
}

namespace RoR2.Items
{
    public class BaseItemBodyBehavior : MonoBehaviour
    {
        public CharacterBody body;
        public int stack;

        // Makes, updates or removes the body's behaviour of that type for the stack count.
        static void SetItemStack(CharacterBody body, ref BaseItemBodyBehavior behavior,
            Type behaviorType, int stack)
        {
            if (stack <= 0)
            {
                if (behavior) Destroy(behavior);
                behavior = null;
                return;
            }
            if (!behavior)
            {
                behavior = (BaseItemBodyBehavior)body.gameObject.AddComponent(behaviorType);
                behavior.body = body;
            }
            behavior.stack = stack;
        }

        static void UpdateBodyItemBehaviorStacks(CharacterBody body)
        {
            // Only HexHauntingBehaviour is handled here; the game sets up a behaviour for each
            // item type tied to an item through ItemDefAssociation attributes.
            BaseItemBodyBehavior behavior = body.GetComponent<HexHauntingBehaviour>();
            SetItemStack(body, ref behavior, typeof(HexHauntingBehaviour), body.inventory ?
                body.inventory.GetItemCountEffective(DLC4Content.Items.HexHaunting) : 0);
        }
    }

    /// <summary>
    /// On the server, each time the timer is due it tries to haunt the first targetable object it
    /// hasn't haunted, then re-arms the timer by the cooldown. Haunted objects are forgotten a
    /// cooldown after the last haunt.
    /// </summary>
    public class HexHauntingBehaviour : BaseItemBodyBehavior
    {
        public static GameObject hauntInteractableTriggerPrefab { get; set; }
        public static GameObject poltergeistMasterPrefab { get; set; }
        public float baseHauntCooldown = 30f;
        public float nextHauntTime;
        float clearMemoryTime;
        readonly List<GameObject> hauntMemory = new List<GameObject>();

        float GetCooldownValue()
        {
            return baseHauntCooldown;
        }

        void Update()
        {
            if (!NetworkServer.active) return;
            if (Time.unscaledTime >= clearMemoryTime) hauntMemory.Clear();
            if (Time.unscaledTime >= nextHauntTime) StepHauntNextInteractable();
        }

        void StepHauntNextInteractable()
        {
            TryHauntNearbyInteractable();
            nextHauntTime = Time.unscaledTime + GetCooldownValue();
        }

        bool TryHauntNearbyInteractable()
        {
            DLC4ProgressionController controller = DLC4ProgressionController.instance;
            if (!controller || !controller.SceneAllowsSpawningForPoltergeistOrMimics())
                return false;
            foreach (SpecialObjectAttributes attributes in
                FindObjectsOfType<SpecialObjectAttributes>(false))
            {
                if (!attributes.isTargetable || hauntMemory.Contains(attributes.gameObject))
                    continue;
                hauntMemory.Add(attributes.gameObject);
                attributes.gameObject.AddComponent<HauntedInteractable>().expiresAt =
                    Time.unscaledTime + GetCooldownValue();
                ScheduleNextClearHauntMemory();
                return true;
            }
            return false;
        }

        void ScheduleNextClearHauntMemory()
        {
            clearMemoryTime = Time.unscaledTime + baseHauntCooldown;
        }
    }
}
