/*
 * Exercises each plug-in job end to end through the World helper: loading and settings, the host
 * lobby toggle, travel to moon2, status logging, hidden haunting stacks, haunt timing, fixture
 * targets, extra ghost slots, seat snapshots and teardown. Each test builds its world in a using
 * statement, advances time with frames, and asserts on log text, on components the plug-in adds
 * and on game values. Setting NetworkServer.active switches the role in place: true plays the host
 * and false plays a client. Several numbers come from one rule: the base haunt cooldown of 30
 * seconds is divided by the moon frequency multiplier, so moon players haunt every 3 seconds by
 * default, or every 6 with a multiplier of 5.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Items;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace MoonsHaunted.Tests
{
    /// <summary>
    /// One test for each job of the plug-in, run as the mod loader and the game join it.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Settings arrive as INI text. With FrequencyMultiplier 5, the player's next haunt falls
        /// 30 / 5 = 6 seconds out, against 3 with the default, and the load line carries the
        /// plug-in's name and version.
        /// </summary>
        [Fact]
        public void LoadBindsTheSettingsInstallsTheHooksAndLogs()
        {
            using World world = World.Moon(settings: "[Haunting]\nFrequencyMultiplier = 5\n");
            CharacterBody player = World.Body(true);
            World.Frames(1.2f);
            Assert.Contains("[Info   :Moon's Haunted] Moon's Haunted 1.0.5 loaded. ", world.Log);
            Assert.Equal(6f, World.NextHaunt(player.GetComponent<HexHauntingBehaviour>()), 3);
        }

        /// <summary>
        /// The lobby window draws a box and then a toggle, and clicking the toggle's text flips it
        /// and logs the change. The window belongs to the host alone: with NetworkServer inactive,
        /// or once a run has started, no controls are drawn.
        /// </summary>
        [Fact]
        public void HostLobbyToggleSetsStartOnMoonAndIsTheHostsAlone()
        {
            using World world = new World();
            world.Load("lobby");
            world.AddPlugin();
            new GameObject("PreGameController").AddComponent<PreGameController>();
            Engine.Frame(0.1f);
            Assert.Equal(new[] { "Box: Moon's Haunted - Test Settings",
                "Toggle: [ ] Start on Moon (testing)" }, GUI.controls.GetRange(0, 2));
            // The leading space is part of the toggle's text, which is drawn right after its box,
            // so the click text must match it exactly.
            GUI.Click(" Start on Moon (testing)");
            Engine.Frame(0.1f);
            Assert.Contains("Host lobby Start on Moon changed to True", world.Log);
            Assert.Contains("Toggle: [x] Start on Moon (testing)", GUI.controls);
            NetworkServer.active = false;
            Engine.Frame(0.1f);
            Assert.Empty(GUI.controls);
            NetworkServer.active = true;
            world.StartRun();
            Engine.Frame(0.1f);
            Assert.Empty(GUI.controls);
        }

        /// <summary>
        /// The Testing section turns on StartOnMoon. The second of frames before the body shows
        /// that the three-second delay counts from the first body, not from the stage load: after 3
        /// s the scene is still stage1, and by 3.3 s it is moon2.
        /// </summary>
        [Fact]
        public void StartOnMoonTravelsThreeSecondsAfterTheFirstBody()
        {
            using World world = new World("[Testing]\nStartOnMoon = true\n");
            world.AddPlugin();
            world.StartRun();
            world.Load("stage1");
            World.Frames(1f);
            World.Body(true);
            World.Frames(3f);
            Assert.Equal("stage1", SceneManager.GetActiveScene().name);
            World.Frames(0.3f);
            Assert.Equal("moon2", SceneManager.GetActiveScene().name);
            Assert.Contains("host is advancing all players to moon2.", world.Log);
        }

        /// <summary>
        /// Two seconds on moon2 log the host status exactly once, so an unchanged status is not
        /// repeated. Switching to a client logs the new role with the moon bonus off.
        /// </summary>
        [Fact]
        public void StatusLogFollowsSceneAndRole()
        {
            using World world = World.Moon();
            World.Frames(2f);
            Assert.Equal(1, world.Count("Scene=moon2; role=server/host; moon bonus=True"));
            NetworkServer.active = false;
            World.Frames(1f);
            Assert.Contains("Scene=moon2; role=client; moon bonus=False", world.Log);
        }

        /// <summary>
        /// On moon2, a player with no HexHaunting items still gets a behaviour with 5 stacks.
        /// Giving 2 real items makes 2 + 5 = 7, and the activation line stays logged only once.
        /// </summary>
        [Fact]
        public void MoonPlayersHoldFiveHiddenStacks()
        {
            using World world = World.Moon();
            CharacterBody player = World.Body(true);
            World.Frames(1.2f);
            HexHauntingBehaviour behaviour = player.GetComponent<HexHauntingBehaviour>();
            Assert.Equal(5, behaviour.stack);
            player.inventory.GiveItem(DLC4Content.Items.HexHaunting, 2);
            World.Frames(1f);
            Assert.Equal(7, behaviour.stack);
            Assert.Equal(1, world.Count("Activated hidden haunting for PlayerBody: native " +
                "stacks=0, bonus=5, behavior stacks=5"));
        }

        /// <summary>
        /// The shrine is created in the scene setup passed to World.Moon. The player's next haunt
        /// is 3 s out and the monster's 30 s, which is the tenfold ratio in the test's name.
        /// </summary>
        [Fact]
        public void MoonPlayersHauntTenTimesAsOften()
        {
            GameObject shrine = null;
            using World world = World.Moon(() =>
                (shrine = new GameObject("Shrine")).AddComponent<PurchaseInteraction>());
            CharacterBody player = World.Body(true), monster = World.Body(false, 1);
            World.Refresh(monster);
            World.Frames(7f);
            // The lone shrine is forgotten a scaled cooldown after each haunt, so no attempt fails.
            Assert.Equal(0, world.Count("Haunting attempt unsuccessful"));
            HexHauntingBehaviour behaviour = player.GetComponent<HexHauntingBehaviour>();
            // The shrine's haunt mark expires exactly when the player's next haunt is due.
            Assert.Equal(behaviour.nextHauntTime, shrine.GetComponent<HauntedInteractable>().expiresAt);
            Assert.Equal(3f, World.NextHaunt(behaviour), 3);
            Assert.Equal(30f, World.NextHaunt(monster.GetComponent<HexHauntingBehaviour>()), 3);
        }

        /// <summary>
        /// A holdout zone becomes a target keyed by its scene path with ordinal 0. Its
        /// special-object attributes make it grabbable and unlocked, and they list the child's
        /// renderer, the child's collider object and the zone's own controller as things to switch
        /// off. The Beacon child is not a target of its own, so the log reports one prepared
        /// target.
        /// </summary>
        [Fact]
        public void MoonFixturesBecomeGrabbableTargets()
        {
            GameObject zone = null;
            Renderer beacon = null;
            using World world = World.Moon(() =>
            {
                zone = new GameObject("Zone");
                zone.AddComponent<HoldoutZoneController>();
                GameObject child = new GameObject("Beacon");
                child.transform.parent = zone.transform;
                beacon = child.AddComponent<Renderer>();
                child.AddComponent<Collider>();
            });
            Assert.Contains("[Debug  :Moon's Haunted] Prepared 1 more moon targets.", world.Log);
            Assert.Equal("scene:moon2/Zone#0", zone.GetComponent<MoonHauntTarget>().key);
            SpecialObjectAttributes attributes = zone.GetComponent<SpecialObjectAttributes>();
            Assert.True(attributes.grabbable && !attributes.locked);
            Assert.Equal(new[] { beacon }, attributes.renderersToDisable);
            Assert.Equal(new[] { beacon.gameObject }, attributes.collisionToDisable);
            Assert.Equal(new MonoBehaviour[] { zone.GetComponent<HoldoutZoneController>() },
                attributes.behavioursToDisable);
        }

        /// <summary>
        /// A monster alone leaves the jump volume unhaunted. Once a player exists, a haunt within
        /// 4.5 s adds a HauntedInteractable and logs success once.
        /// </summary>
        [Fact]
        public void MoonPlayersHauntMarkedFixtures()
        {
            GameObject jump = null;
            using World world = World.Moon(() =>
                (jump = new GameObject("Jump")).AddComponent<JumpVolume>());
            World.Refresh(World.Body(false, 1));
            World.Frames(1.2f);
            Assert.False(jump.GetComponent<HauntedInteractable>());
            World.Body(true);
            World.Frames(4.5f);
            Assert.True(jump.GetComponent<HauntedInteractable>());
            Assert.Equal(1, world.Count("Haunting succeeded for PlayerBody;"));
            // Outside a haunt attempt the game's rules stand.
            Assert.False(jump.GetComponent<SpecialObjectAttributes>().isTargetable);
            Assert.False(DLC4ProgressionController.instance.SceneAllowsSpawningForPoltergeistOrMimics());
        }

        /// <summary>
        /// Moon players on the host get 1 + 5 = 6 ghost slots. Other slots (4 engineer mines),
        /// monsters, clients and other stages keep the game's own limit.
        /// </summary>
        [Fact]
        public void MoonPlayersGetFiveMoreGhosts()
        {
            using World world = World.Moon();
            CharacterMaster player = World.Body(true).master, monster = World.Body(false).master;
            Assert.Equal(6, player.GetDeployableSameSlotLimit(DeployableSlot.DLC4Ghost));
            Assert.Equal(4, player.GetDeployableSameSlotLimit(DeployableSlot.EngiMine));
            Assert.Equal(1, monster.GetDeployableSameSlotLimit(DeployableSlot.DLC4Ghost));
            NetworkServer.active = false;
            Assert.Equal(1, player.GetDeployableSameSlotLimit(DeployableSlot.DLC4Ghost));
            NetworkServer.active = true;
            world.Load("stage1");
            Assert.Equal(1, player.GetDeployableSameSlotLimit(DeployableSlot.DLC4Ghost));
        }

        /// <summary>
        /// A monster touching a live haunted trigger gets no ghost, while a moon player gets one
        /// because the hidden stacks are counted. On a client, touching the trigger adds nothing.
        /// </summary>
        [Fact]
        public void HauntedTriggerCountsFiveMoreStacksForMoonPlayers()
        {
            using World world = World.Moon();
            CharacterBody player = World.Body(true), monster = World.Body(false);
            HauntedInteractable trigger = new GameObject("Haunted").AddComponent<HauntedInteractable>();
            // float.MaxValue keeps the trigger from expiring while the test runs.
            trigger.expiresAt = float.MaxValue;
            Engine.TriggerStay(trigger, monster.GetComponent<Collider>());
            Engine.TriggerStay(trigger, player.GetComponent<Collider>());
            Assert.Equal(0, monster.master.GetDeployableCount(DeployableSlot.DLC4Ghost));
            Assert.Equal(1, player.master.GetDeployableCount(DeployableSlot.DLC4Ghost));
            NetworkServer.active = false;
            Engine.TriggerStay(trigger, player.GetComponent<Collider>());
            Assert.Equal(1, player.master.GetDeployableCount(DeployableSlot.DLC4Ghost));
        }

        /// <summary>
        /// Capture collects each message the host sends. Seating the jump volume in seat 7 sends,
        /// within 0.3 s, a snapshot naming moon2, the seat's net id 7 and the passenger's key;
        /// emptying the seat sends a snapshot with no seats.
        /// </summary>
        [Fact]
        public void HostSendsSeatOccupancyToClients()
        {
            GameObject jump = null;
            VehicleSeat seat = null;
            using World world = World.Moon(() =>
            {
                (jump = new GameObject("Jump")).AddComponent<JumpVolume>();
                seat = World.Seat("Seat", 7);
            });
            List<byte[]> sent = world.Capture();
            seat.SetPassenger(jump);
            World.Frames(0.3f);
            MoonTargets.Snapshot snapshot = World.Read(Assert.Single(sent));
            Assert.Equal("moon2", snapshot.scene);
            Assert.Equal(7u, Assert.Single(snapshot.seats).Value);
            Assert.Equal("scene:moon2/Jump#0", Assert.Single(snapshot.keys));
            seat.SetPassenger(null);
            World.Frames(0.3f);
            Assert.Empty(World.Read(sent[1]).seats);
        }

        /// <summary>
        /// The host's two snapshots, first seated and then empty, are replayed by hand on a client.
        /// </summary>
        [Fact]
        public void ClientPutsSnapshotPassengersIntoTheirSeats()
        {
            GameObject relic = null;
            VehicleSeat seat = null;
            using World world = World.Moon(() =>
            {
                relic = World.Relic();
                seat = World.Seat("Seat", 7);
            });
            List<byte[]> sent = world.Capture();
            seat.SetPassenger(relic);
            World.Frames(0.3f);
            seat.SetPassenger(null);
            World.Frames(0.3f);
            // The client: the relic hasn't spawned there yet when the snapshot arrives.
            NetworkServer.active = false;
            Object.Destroy(relic);
            // 28713 is the message type under which the plug-in registers its snapshot handler on
            // the client.
            NetworkMessageDelegate handler = world.Client.handlers[28713];
            handler(new NetworkMessage(sent[0]));
            World.Frames(0.3f);
            // The passenger is not present yet, so the seat stays empty. After the relic spawns,
            // the following frames seat it, and the empty snapshot unseats it again.
            Assert.False(seat.currentPassengerTransform);
            GameObject spawned = World.Relic();
            World.Frames(0.3f);
            Assert.Same(spawned.transform, seat.currentPassengerTransform);
            handler(new NetworkMessage(sent[1]));
            World.Frames(0.3f);
            Assert.False(seat.currentPassengerTransform);
        }

        /// <summary>
        /// Destroying the plug-in component removes the snapshot handler, drops the hidden stacks
        /// back to the body's own 1, and restores the 30 s haunt cooldown and the ghost limit of 1.
        /// </summary>
        [Fact]
        public void DestroyingThePluginUndoesItsHooksAndState()
        {
            using World world = World.Moon();
            CharacterBody player = World.Body(true, 1);
            World.Frames(1.2f);
            Object.Destroy(world.Plugin);
            Assert.False(world.Client.handlers.ContainsKey(28713));
            World.Refresh(player);
            HexHauntingBehaviour behaviour = player.GetComponent<HexHauntingBehaviour>();
            Assert.Equal(1, behaviour.stack);
            Assert.Equal(30f, World.NextHaunt(behaviour), 3);
            Assert.Equal(1, player.master.GetDeployableSameSlotLimit(DeployableSlot.DLC4Ghost));
        }
    }
}
