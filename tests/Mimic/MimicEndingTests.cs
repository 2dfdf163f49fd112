using System;
using System.Text.RegularExpressions;
using evderix.Example;
using evderix.Mimic;
using evderix.Tests.Support;
using Unity.AI.Navigation;
using UnityEngine;
using Xunit;
using static evderix.Tests.Mimic.MimicRig;

namespace evderix.Tests.Mimic
{
    // How a mimic ends besides the strike, and what comes after it.
    public class MimicEndingTests
    {
        static int Laughs(string log) => Regex.Matches(log, Regex.Escape(MimicWorld.LaughName)).Count;

        static Vector3 Chest(MimicBrain brain) => brain.transform.position + Vector3.up * 0.9f;

        // The local player stays 3 m from it, facing it, until its warning starts.
        static void StayCloseUntilWarned(MimicBrain brain)
        {
            var body = brain.GetComponentInChildren<MimicBody>();
            Assert.True(RunUntil(() =>
            {
                Me.transform.position = brain.transform.position + Away(brain) * 3f;
                Face(Me.transform, brain.transform.position);
                return body.Face.Angry;
            }, 12f));
        }

        static Vector3 Away(MimicBrain brain)
        {
            var away = Me.transform.position - brain.transform.position;
            away.y = 0f;
            return away.normalized;
        }

        // The local player steps back that far, to a spot with a clear view of it, and faces it.
        static void StandInView(MimicBrain brain, float distance)
        {
            var away = Away(brain);
            for (int turn = 0; turn < 360; turn += 15)
            {
                var at = brain.transform.position + Quaternion.Euler(0f, turn, 0f) * away * distance;
                if (Physics.Linecast(at + Vector3.up * 1.6f, Chest(brain), MimicBrain.SeeMask, QueryTriggerInteraction.Ignore))
                    continue;
                Me.transform.position = at;
                Face(Me.transform, brain.transform.position);
                return;
            }
            Assert.Fail("no spot in view");
        }

        [Fact]
        public void OutOfReachItLeavesAndALungeThatFallsShortMisses()
        {
            JoinQuick();
            // 7 m off when the warning ends: no strike; it waits while in sight, then leaves unheard.
            var brain = Spawned();
            string log = TestWorld.Output(() =>
            {
                StayCloseUntilWarned(brain);
                // The angry face re-levels the eyelid holders' roll only; their pitch and yaw stay.
                var lids = Array.Find(brain.GetComponentsInChildren<Transform>(), t => t.name == "Eyelids Left");
                lids.localRotation = Quaternion.Euler(10f, 20f, 0f);
                Program.Run(Program.Frame);
                Assert.Equal(10f, lids.localEulerAngles.x, 0.01f);
                Assert.Equal(20f, lids.localEulerAngles.y, 0.01f);
                StandInView(brain, 7f);
                Program.Run(1.5f);
                Assert.True(brain != null);
                Me.transform.rotation = Quaternion.Euler(0f, Me.transform.eulerAngles.y + 180f, 0f);
                Assert.Equal(VanishReason.Crowd, Gone(brain, 1f));
            });
            Assert.Equal(0, Laughs(log));

            // Within reach when it ends, but the player keeps 4 m ahead of the lunge: a miss, with the laugh.
            Place(Me, 24f, 0f, 90f);
            brain = Spawned();
            log = TestWorld.Output(() =>
            {
                StayCloseUntilWarned(brain);
                Assert.True(RunUntil(() =>
                {
                    if (brain == null) return true;
                    Me.transform.position = brain.transform.position + Away(brain) * 4f;
                    return false;
                }, 3f));
            });
            Assert.Equal(VanishReason.Attacked, Reason);
            Assert.Equal(1, Laughs(log));
            Assert.DoesNotContain("[Hurt]", log);
        }

        // A loose object at its chest, thrown at the speed given, or held by the local player.
        static GameObject Thrown(MimicBrain brain, float speed, bool held = false)
        {
            var thing = new GameObject("Crate", typeof(BoxCollider), typeof(Rigidbody), typeof(PhysGrabObject));
            thing.transform.position = Chest(brain);
            thing.GetComponent<Rigidbody>().linearVelocity = new Vector3(speed, 0f, 0f);
            thing.GetComponent<PhysGrabObject>().grabbedLocal = held;
            return thing;
        }

        static GameObject Hurting(MimicBrain brain, Enemy enemy, PlayerAvatar player)
        {
            var hurt = new GameObject("Hurt", typeof(BoxCollider), typeof(HurtCollider));
            hurt.GetComponent<BoxCollider>().isTrigger = true;
            hurt.transform.position = Chest(brain);
            hurt.GetComponent<HurtCollider>().enemyHost = enemy;
            hurt.GetComponent<HurtCollider>().playerCausingHurt = player;
            return hurt;
        }

        static void Shoot(Vector3 to)
        {
            var bullet = new GameObject("Bullet").AddComponent<ItemGunBullet>();
            bullet.transform.position = Camera.main.transform.position;
            bullet.hitPosition = to;
            bullet.ActivateAll();
        }

        // Each touch: one that does not count leaves it be; the one that counts ends it at once, with the laugh.
        [Fact]
        public void ATouchOrAShotEndsItWithALaugh()
        {
            JoinQuick();
            var enemy = new GameObject("Enemy").AddComponent<Enemy>();
            var touches = new (Func<MimicBrain, Action> Miss, Func<MimicBrain, Action> Hit)[]
            {
                (b => Undo(Thrown(b, 1.5f)), b => Undo(Thrown(b, 3f))),
                (b => Undo(Thrown(b, 0f)), b => Undo(Thrown(b, 0f, held: true))),
                (b => Undo(Hurting(b, enemy, Me)), b => Undo(Hurting(b, null, Me))),
                (b => Aim(b, false), b => Aim(b, true)),
                (b => { Shoot(Chest(b) + Vector3.forward * 1.5f + (Chest(b) - Camera.main.transform.position)); return () => { }; },
                 b => { Shoot(Chest(b) + (Chest(b) - Camera.main.transform.position)); return () => { }; }),
            };
            foreach (var (miss, hit) in touches)
            {
                var brain = Spawned();
                string log = TestWorld.Output(() =>
                {
                    var undo = miss(brain);
                    Program.Run(0.2f);
                    undo();
                    Assert.True(brain != null);
                    undo = hit(brain);
                    Assert.Equal(VanishReason.Touched, Gone(brain, 0.2f));
                    undo();
                });
                Assert.Equal(1, Laughs(log));
                Place(Me, 24f, 0f, 90f);
            }
        }

        static Action Undo(GameObject thing) => () => UnityEngine.Object.DestroyImmediate(thing);

        // The local player 3 m from it, looking at it, pressing grab or not.
        static Action Aim(MimicBrain brain, bool grab)
        {
            Me.transform.position = brain.transform.position + Away(brain) * 3f;
            Face(Me.transform, brain.transform.position);
            SemiFunc.HoldKey(InputKey.Grab, grab);
            return () => SemiFunc.HoldKey(InputKey.Grab, false);
        }

        // Each rule ends the mimic once it is out of sight (here, behind the local player) with its reason.
        [Fact]
        public void VanishRulesEndItOnceOutOfSightOrAfterTheWait()
        {
            JoinQuick();
            var mate = MimicWorld.Teammate;
            var rules = new (Action Set, Action Unset, VanishReason Reason)[]
            {
                (() => Me.deadSet = true, () => Me.deadSet = false, VanishReason.VictimGone),
                (() => Me.RoomVolumeCheck.inTruck = true, () => Me.RoomVolumeCheck.inTruck = false, VanishReason.VictimGone),
                (() => MimicWorld.Director.currentState = GameDirector.gameState.Outro,
                 () => MimicWorld.Director.currentState = GameDirector.gameState.Main, VanishReason.VictimGone),
                (() => mate.deadSet = true, () => mate.deadSet = false, VanishReason.ImitatedGone),
                (() => Place(mate, 41f, 0f, -90f), () => Place(mate, 51f, -4f, -90f), VanishReason.ImitatedGone),
                (() => Place(mate, 12f, -4f, 90f), () => Place(mate, 51f, -4f, -90f), VanishReason.Crowd),
                (() => Settings.MaxLifetime = 1f, () => Settings.MaxLifetime = 180f, VanishReason.Lifetime),
            };
            foreach (var (set, unset, reason) in rules)
            {
                var brain = Spawned();
                set();
                Assert.Equal(reason, Gone(brain, 2f));
                unset();
            }

            // In sight it waits: until it is out of sight, or at most the wait (10 s, cut to 3 s here).
            Settings.VanishWaitMax = 3f;
            for (int turn = 0; turn < 2; turn++)
            {
                var brain = Spawned();
                Place(Me, brain.transform.position.x + 5.5f, brain.transform.position.z, -90f);
                Settings.MaxLifetime = 0f;
                Assert.False(RunUntil(() =>
                {
                    if (brain != null) Face(Me.transform, brain.transform.position);
                    return brain == null;
                }, 2.5f));
                if (turn == 0) Me.transform.rotation = Quaternion.Euler(0f, Me.transform.eulerAngles.y + 180f, 0f);
                Assert.Equal(VanishReason.Lifetime, Gone(brain, turn == 0 ? 0.4f : 1f));
                Settings.MaxLifetime = 180f;
                Place(Me, 24f, 0f, 90f);
            }
        }

        // After a mimic the rule spawned, none for the cooldown (240 s); a new level ends it and starts its
        // clock again; the main menu ends it and clears the cooldown.
        [Fact]
        public void CooldownLevelAndMenu()
        {
            JoinQuick();
            Settings.Cooldown = 240f;
            var brain = Spawned();
            Settings.MaxLifetime = 0f;
            Assert.Equal(VanishReason.Lifetime, Gone(brain, 1f));
            Settings.MaxLifetime = 180f;
            Assert.False(RunUntil(() => Active != null, 239f));
            brain = Spawned(3f);

            Settings.LevelSecondsBeforeSpawn = 5f;
            Settings.Cooldown = 0f;
            var parent = LevelGenerator.Instance.LevelParent;
            var next = new GameObject("Level Generator").AddComponent<LevelGenerator>();
            next.LevelParent = parent;
            next.NavMeshSurface = next.gameObject.AddComponent<NavMeshSurface>();
            next.NavMeshReady = true;
            next.Generated = true;
            Program.Run(Program.Frame);
            Assert.True(brain == null);
            Assert.Equal(VanishReason.LevelEnd, Reason);
            Assert.False(RunUntil(() => Active != null, 4.8f));
            brain = Spawned(1f);

            Settings.Cooldown = 1000f;
            var run = RunManager.instance;
            var level = run.levelCurrent;
            run.levelCurrent = run.levelMainMenu;
            Program.Run(0.1f);
            Assert.True(brain == null);
            run.levelCurrent = level;
            Assert.False(RunUntil(() => Active != null, 4.8f));
            Spawned(1f);
        }

        // A mimic part that throws stops the mimic: the half-made one goes, silently, and none comes until
        // the main menu has been seen.
        [Fact]
        public void AFailingPartStopsTheMimicUntilTheMainMenu()
        {
            JoinQuick();
            var audio = AudioManager.instance;
            var list = audio.lowPassComponents;
            audio.lowPassComponents = null;
            Program.Run(2f);
            Assert.True(MimicGuard.Disabled);
            Assert.Null(Active);
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), go => go.name == "Bot");
            audio.lowPassComponents = list;
            Assert.False(RunUntil(() => Active != null, 5f));

            var run = RunManager.instance;
            var level = run.levelCurrent;
            run.levelCurrent = run.levelMainMenu;
            Program.Run(0.1f);
            run.levelCurrent = level;
            Spawned(3f);
            Assert.False(MimicGuard.Disabled);
        }
    }
}
