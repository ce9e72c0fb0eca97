/*
 * Checks the rules beneath the jobs: the guard that refuses to run when the game's haunt code no
 * longer matches, a missing moon scene, which bodies and objects qualify, how target keys are
 * built, per-frame and per-interval limits, and what counts as a cooldown read in IL. Tests share
 * the World helper and role switch with the job tests. The first test patches the plug-in's
 * HauntTiming with Harmony and removes the patch in finally, so later tests see the real method.
 */
using System.Collections.Generic;
using HarmonyLib;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MoonsHaunted;
using RoR2;
using RoR2.Items;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Xunit;

namespace MoonsHaunted.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// As a Harmony prefix, setting __result and returning false skips the original method, so
        /// IsCooldownRead reports no match for any instruction.
        /// </summary>
        static bool NeverMatches(ref bool __result)
        {
            __result = false;
            return false;
        }

        /// <summary>
        /// With no cooldown read found, the plug-in logs the error instead of the load line and
        /// turns every effect off: the ghost limit stays at the default, and there is no haunting
        /// behaviour and no fixture target.
        /// </summary>
        [Fact]
        public void AHookThatCannotBeMadeUndoesEveryHookAndLeavesHauntingOff()
        {
            // A game whose haunt methods no longer read the cooldown.
            Harmony harmony = new Harmony("tests");
            harmony.Patch(AccessTools.Method(typeof(HauntTiming), "IsCooldownRead"),
                prefix: new HarmonyMethod(typeof(RuleTests), nameof(NeverMatches)));
            try
            {
                GameObject jump = null;
                using World world = World.Moon(() =>
                    (jump = new GameObject("Jump")).AddComponent<JumpVolume>());
                CharacterBody player = World.Body(true);
                World.Frames(1.2f);
                Assert.Contains("[Error  :Moon's Haunted] System.InvalidOperationException: " +
                    "Native haunt scheduling changed", world.Log);
                Assert.DoesNotContain("loaded.", world.Log);
                Assert.Equal(1, player.master.GetDeployableSameSlotLimit(DeployableSlot.DLC4Ghost));
                Assert.False(player.GetComponent<HexHauntingBehaviour>());
                Assert.False(jump.GetComponent<MoonHauntTarget>());
            }
            finally
            {
                // Removes only the patches made under the tests ID.
                harmony.UnpatchAll("tests");
            }
        }

        /// <summary>
        /// The catalog holds only stage1, so travel to moon2 fails. Five seconds of frames log the
        /// error exactly once, and no stage is cleared.
        /// </summary>
        [Fact]
        public void MissingMoon2LogsOneError()
        {
            using World world = new World("[Testing]\nStartOnMoon = true\n");
            SceneCatalog.SetSceneDefs(World.Scene("stage1", SceneType.Stage));
            world.AddPlugin();
            world.StartRun();
            world.Load("stage1");
            World.Body(true);
            World.Frames(5f);
            Assert.Equal(1, world.Count("[Error  :Moon's Haunted] Testing travel failed: moon2 " +
                "scene is unavailable."));
            Assert.Equal(0, Run.instance.stageClearCount);
        }

        /// <summary>
        /// Bodies are spawned from the server stage-begin event, so they already exist when each
        /// stage starts.
        /// </summary>
        [Fact]
        public void HiddenStacksOnlyForMoonPlayersOnTheServerFromStageStart()
        {
            CharacterBody player = null, monster = null;
            System.Action<Stage> spawn = stage =>
            {
                player = World.Body(true);
                monster = World.Body(false, 1);
            };
            Stage.onServerStageBegin += spawn;
            using World world = new World();
            world.AddPlugin();
            world.StartRun();
            world.Load("stage1");
            Assert.False(player.GetComponent<HexHauntingBehaviour>());
            // Within the second of the last status check, only StageBegin applies the stacks.
            world.Load("moon2");
            // The event is static, so the handler is removed before later stages or tests could
            // spawn more bodies.
            Stage.onServerStageBegin -= spawn;
            // Right after the moon load, with no frame run yet, the player has 5 stacks. A monster
            // refreshed there keeps its own single stack, and on a client a refresh removes the
            // player's behaviour.
            Assert.Equal(5, player.GetComponent<HexHauntingBehaviour>().stack);
            World.Refresh(monster);
            Assert.Equal(1, monster.GetComponent<HexHauntingBehaviour>().stack);
            NetworkServer.active = false;
            World.Refresh(player);
            Assert.False(player.GetComponent<HexHauntingBehaviour>());
        }

        /// <summary>
        /// Ten fixtures qualify: nine jump volumes and an extraction-zone seat. The body, its
        /// child, the projectile and the plain seat are skipped even though each has a
        /// PurchaseInteraction. At most eight are prepared per frame: 8 during setup, then the last
        /// 2 on the next frame.
        /// </summary>
        [Fact]
        public void PrepareSkipsBodiesProjectilesAndPlainSeatsAndMarksEightAFrame()
        {
            List<GameObject> skipped = new List<GameObject>(), marked = new List<GameObject>();
            using World world = World.Moon(() =>
            {
                for (int i = 0; i < 9; i++)
                {
                    marked.Add(new GameObject("Jump"));
                    marked[i].AddComponent<JumpVolume>();
                }
                GameObject body = new GameObject("Body");
                body.AddComponent<CharacterBody>();
                GameObject arm = new GameObject("Arm");
                arm.transform.parent = body.transform;
                GameObject shot = new GameObject("Shot");
                shot.AddComponent<ProjectileController>();
                GameObject seat = World.Seat("Seat", 0).gameObject;
                skipped.AddRange(new[] { body, arm, shot, seat });
                GameObject extraction = World.Seat("Extraction", 0).gameObject;
                extraction.AddComponent<EscapeSequenceExtractionZone>();
                marked.Add(extraction);
                foreach (GameObject fixture in skipped) fixture.AddComponent<PurchaseInteraction>();
            });
            Assert.Contains("Prepared 8 more moon targets.", world.Log);
            Engine.Frame(0.1f);
            Assert.Contains("Prepared 2 more moon targets.", world.Log);
            Assert.All(marked, fixture => Assert.True(fixture.GetComponent<MoonHauntTarget>()));
            Assert.All(skipped, fixture => Assert.False(fixture.GetComponent<MoonHauntTarget>()));
        }

        /// <summary>
        /// A key uses the net id when one is assigned; otherwise it uses the scene path with each
        /// segment's ordinal among same-named siblings. So the second Door under Root is Door#1,
        /// and the second root Twin is Twin#1 even though Root precedes both. '/' and '#' in names
        /// are percent-escaped. A net id of 0 counts as unassigned, and a later seat change
        /// rebuilds Late's key as net:9.
        /// </summary>
        [Fact]
        public void KeysUseNetIdsOrEscapedScenePathsWithSiblingOrdinals()
        {
            GameObject door = null, twin = null, odd = null, networked = null, late = null;
            VehicleSeat seat = null;
            using World world = World.Moon(() =>
            {
                GameObject root = new GameObject("Root");
                new GameObject("Door").transform.parent = root.transform;
                (door = new GameObject("Door")).transform.parent = root.transform;
                new GameObject("Twin");
                (twin = new GameObject("Twin")).AddComponent<JumpVolume>();
                door.AddComponent<JumpVolume>();
                (odd = new GameObject("a/b#c")).AddComponent<JumpVolume>();
                networked = new GameObject("Net");
                networked.AddComponent<NetworkIdentity>().netId = new NetworkInstanceId(5);
                networked.AddComponent<JumpVolume>();
                late = new GameObject("Late");
                late.AddComponent<NetworkIdentity>();
                late.AddComponent<JumpVolume>();
                seat = World.Seat("Seat", 7);
            });
            Assert.Equal("scene:moon2/Root#0/Door#1", door.GetComponent<MoonHauntTarget>().key);
            Assert.Equal("scene:moon2/Twin#1", twin.GetComponent<MoonHauntTarget>().key);
            Assert.Equal("scene:moon2/a%2Fb%23c#0", odd.GetComponent<MoonHauntTarget>().key);
            Assert.Equal("net:5", networked.GetComponent<MoonHauntTarget>().key);
            Assert.Equal("scene:moon2/Late#0", late.GetComponent<MoonHauntTarget>().key);
            late.GetComponent<NetworkIdentity>().netId = new NetworkInstanceId(9);
            seat.SetPassenger(late);
            Assert.Equal("net:9", late.GetComponent<MoonHauntTarget>().key);
        }

        /// <summary>
        /// Fixtures added after the moon setup are prepared on the next frame. The snapshot handler
        /// exists while on the moon and is gone once stage1 loads.
        /// </summary>
        [Fact]
        public void ObjectsEnabledLaterAreQueuedAndLeavingTheMoonClearsAll()
        {
            using World world = World.Moon();
            GameObject shrine = new GameObject("Shrine"), relic = new GameObject("Relic");
            shrine.AddComponent<PurchaseInteraction>();
            relic.AddComponent<SpecialObjectAttributes>();
            Engine.Frame(0.1f);
            Assert.True(shrine.GetComponent<MoonHauntTarget>() && relic.GetComponent<MoonHauntTarget>());
            Assert.True(world.Client.handlers.ContainsKey(28713));
            world.Load("stage1");
            Assert.False(world.Client.handlers.ContainsKey(28713));
        }

        /// <summary>
        /// Attempts repeat every 3 s, yet failures are logged at most once per 30 s for a body: one
        /// line by 30.2 s, and the second by 33.2 s.
        /// </summary>
        [Fact]
        public void FailedHauntsLogAtMostOnceInThirtySecondsABody()
        {
            using World world = World.Moon();
            World.Body(true);
            World.Frames(1.2f);
            World.Frames(29f);
            Assert.Equal(1, world.Count("Haunting attempt unsuccessful for PlayerBody"));
            World.Frames(3f);
            Assert.Equal(2, world.Count("Haunting attempt unsuccessful for PlayerBody"));
        }

        /// <summary>
        /// After 4.5 s, exactly one more snapshot goes out in the next second and none in the
        /// following four, so the repeat period is five seconds.
        /// </summary>
        [Fact]
        public void HostRepeatsTheSnapshotEveryFiveSeconds()
        {
            using World world = World.Moon();
            List<byte[]> sent = world.Capture();
            World.Frames(4.5f);
            int before = sent.Count;
            World.Frames(1f);
            Assert.Equal(before + 1, sent.Count);
            World.Frames(4f);
            Assert.Equal(before + 1, sent.Count);
        }

        /// <summary>
        /// IsCooldownRead matches a call to GetCooldownValue or a load of HexHauntingBehaviour's
        /// baseHauntCooldown field, and nothing else. Another method, another field, a field of
        /// another type and a constant 30 are all rejected.
        /// </summary>
        [Fact]
        public void CooldownReadsAreTheGetterAndTheFieldAlone()
        {
            ModuleDefinition module = ModuleDefinition.CreateModule("Reads", ModuleKind.Dll);
            System.Type type = typeof(HexHauntingBehaviour);
            // Each instruction is built in a throwaway module so that its operand is an imported
            // reference, the form Cecil gives when reading IL.
            System.Func<string, bool> call = name => HauntTiming.IsCooldownRead(Instruction.Create(
                OpCodes.Call, module.ImportReference(AccessTools.Method(type, name))));
            System.Func<System.Type, string, bool> load = (owner, name) => HauntTiming.IsCooldownRead(
                Instruction.Create(OpCodes.Ldfld, module.ImportReference(owner.GetField(name))));
            Assert.True(call("GetCooldownValue") && load(type, "baseHauntCooldown"));
            Assert.False(call("StepHauntNextInteractable") || load(type, "nextHauntTime") ||
                load(typeof(CharacterBody), "master"));
            Assert.False(HauntTiming.IsCooldownRead(Instruction.Create(OpCodes.Ldc_R4, 30f)));
        }
    }
}
