using System.Collections.Generic;
using System.Linq;
using evderix.Example;
using evderix.Mimic;
using evderix.Mimic.Logic;
using evderix.Tests.Mimic;
using evderix.Tests.Support;
using TMPro;
using UnityEngine;
using Xunit;

namespace evderix.Tests.Jobs
{
    public class MimicJobTests
    {
        [Fact]
        public void AppearsBehindTheLoneLocalPlayerAsTheFarTeammateAndSpeaksTheirPhrase()
        {
            MimicRig.Join(whole: true);
            // The example's 300 s of level, cut to 20 s; the teammate's phrases are in the bank by then.
            MimicRig.Settings.LevelSecondsBeforeSpawn = 20f;
            Assert.False(MimicRig.RunUntil(() => MimicRig.Active != null, 19.9f));
            var brain = MimicRig.Spawned(1f);
            var me = MimicWorld.LocalPlayer;
            var mate = MimicWorld.Teammate;

            Assert.Equal("Bot", brain.name);
            Assert.InRange(Vector3.Distance(brain.transform.position, me.transform.position), 10f, 18f);
            Assert.True(Camera.main.WorldToViewportPoint(brain.transform.position).z < 0f);

            // A stripped copy of the teammate's visuals: no behaviours of theirs, no colliders, own materials and head.
            var body = brain.GetComponentInChildren<MimicBody>();
            Assert.Same(mate, body.Source);
            Assert.Empty(body.GetComponentsInChildren<Collider>(true));
            Assert.All(body.GetComponentsInChildren<MonoBehaviour>(true),
                b => Assert.True(b is MimicBody || b is MimicAnimationEvents || b.TryGetComponent<MimicVoice>(out _), b.GetType().Name));
            var theirs = mate.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).ToList();
            var ours = body.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).ToList();
            Assert.NotEmpty(ours);
            Assert.DoesNotContain(ours, theirs.Contains);
            Assert.Equal("Head", body.Head.name);
            Assert.True(body.Head.IsChildOf(body.transform));

            // The teammate's name tag, flashlight and footsteps.
            var tag = WorldSpaceUIParent.instance.GetComponentInChildren<MimicNameTag>();
            Assert.Equal(MimicWorld.TeammateName, tag.GetComponentInChildren<TextMeshProUGUI>().text);
            Assert.NotNull(brain.GetComponentInChildren<MimicFlashlight>());
            Assert.NotNull(brain.GetComponent<MimicFootsteps>().transform.Find("Steps"));

            // At once one of the teammate's recorded phrases, through its own source, the jaw opening with it.
            MimicWorld.WalkUp = false;
            var voice = brain.GetComponentInChildren<MimicVoice>();
            Assert.True(MimicRig.RunUntil(() => voice.IsPlaying, 0.1f));
            var clip = voice.GetComponent<AudioSource>().clip;
            var data = new float[clip.samples];
            clip.GetData(data, 0);
            var phrases = new HashSet<Phrase>(Enumerable.Range(0, 64)
                .Select(seed => VoiceCapture.Bank.Pick(mate.photonView.Owner.ActorNumber, new System.Random(seed))));
            Assert.Contains(phrases, p => p.Samples.Length == data.Length && p.Samples[data.Length / 2] == data[data.Length / 2]);
            Program.Run(0.6f);
            Assert.True(Mathf.DeltaAngle(0f, body.Jaw.localEulerAngles.x) < -5f);

            // The next phrase 8 to 15 s after this one ends; in between it keeps its distance, mouth shut.
            Assert.True(MimicRig.RunUntil(() => !voice.IsPlaying, 3f));
            float ended = Time.time;
            float nearest = float.MaxValue;
            Vector3 from = brain.transform.position;
            float moved = 0f;
            Assert.True(MimicRig.RunUntil(() =>
            {
                nearest = Mathf.Min(nearest, Vector3.Distance(brain.transform.position, me.transform.position));
                moved = Mathf.Max(moved, Vector3.Distance(brain.transform.position, from));
                return voice.IsPlaying;
            }, 16f));
            Assert.InRange(Time.time - ended, 8f, 15.1f);
            Assert.True(nearest >= 5f, $"came to {nearest} m");
            Assert.True(moved > 1f, "never walked");
        }

        [Fact]
        public void StrikesTheLocalPlayerWhoStaysCloseThenLaughsAndGoes()
        {
            MimicRig.Join(whole: true);
            MimicRig.Settings.LevelSecondsBeforeSpawn = 20f;
            var brain = MimicRig.Spawned(21f);
            var body = brain.GetComponentInChildren<MimicBody>();
            var me = MimicWorld.LocalPlayer;
            float nearAt = -1f, angryAt = -1f, hurtAt = -1f;
            Vector3 stoppedAt = default;
            float facing = 180f, drift = 0f;

            // The example's local player walks up once it has spoken, and stays within 4 m.
            string log = TestWorld.Output(() => MimicRig.RunUntil(() =>
            {
                float t = Time.time;
                if (hurtAt < 0f && me.playerHealth.health < 100) hurtAt = t;
                if (brain == null) return true;
                if (nearAt < 0f && Vector3.Distance(brain.transform.position, me.transform.position) < 4f) nearAt = t;
                if (angryAt < 0f && body.Face.Angry)
                {
                    angryAt = t;
                    stoppedAt = brain.transform.position;
                    var toMe = me.transform.position - brain.transform.position;
                    facing = Vector3.Angle(Vector3.Scale(body.Head.forward, new Vector3(1f, 0f, 1f)), new Vector3(toMe.x, 0f, toMe.z));
                }
                if (angryAt > 0f && t < angryAt + 0.9f) drift = Mathf.Max(drift, Vector3.Distance(brain.transform.position, stoppedAt));
                return false;
            }, 40f));

            // Six seconds close with a clear line start the warning: it stops, faces the player, turns angry.
            Assert.True(nearAt > 0f && angryAt > 0f && hurtAt > 0f, log);
            Assert.True(angryAt - nearAt >= 6f - 0.06f, $"warned {angryAt - nearAt} s after coming close");
            Assert.True(facing < 5f, $"head {facing} deg off");
            Assert.True(drift < 0.01f);
            // A second later, still within reach, it lunges and strikes: 60 damage, a tumble up and away, the laugh.
            Assert.InRange(hurtAt - angryAt, 1f, 1.8f);
            Assert.Equal(40, me.playerHealth.health);
            Assert.True(me.tumble.isTumbling);
            Assert.Contains($"[Hurt] {MimicWorld.LocalName} takes 60 damage, health 40", log);
            Assert.Matches(@"\[Tumble\] Ana tumbles, pushed \(-?[\d.]+, 27\.00, -?[\d.]+\)", log);
            Assert.Contains($"[Sound] {MimicWorld.LaughName} at", log);
            Assert.Equal(VanishReason.Attacked, MimicRig.Reason);
            Assert.Null(MimicDirector.Instance.Active);
        }
    }
}
