using System;
using evderix.Example;
using evderix.Mimic;
using evderix.Mimic.Logic;
using evderix.Tests.Support;
using UnityEngine;
using Xunit;

namespace evderix.Tests.Mimic
{
    // The example's worlds joined as Program.Main joins them, and the steps the mimic tests repeat.
    internal static class MimicRig
    {
        public static MimicSettings Settings => MimicSettings.Current;
        public static MimicBrain Active => MimicDirector.Instance.Active;
        public static PlayerAvatar Me => MimicWorld.LocalPlayer;
        public static VanishReason? Reason;

        public static void Join(bool whole = false)
        {
            TestWorld.Fresh();
            if (whole) TrophyWorld.RegisterTemplate();
            MimicWorld.RegisterResources();
            Chainloader.LoadPlugin();
            var run = RunWorld.Build();
            LevelWorld.Build(run);
            if (whole) TruckWorld.Build();
            VoiceWorld.Build();
            MimicWorld.Build();
        }

        // The waits cut so that a mimic comes about a second in, and the local player staying where they are.
        public static void JoinQuick()
        {
            Join();
            Settings.LevelSecondsBeforeSpawn = 0f;
            Settings.AloneSeconds = 0.5f;
            Settings.Cooldown = 0.5f;
            MimicWorld.WalkUp = false;
        }

        public static bool RunUntil(Func<bool> done, float seconds)
        {
            float end = Time.time + seconds;
            while (Time.time < end - 1e-4f)
            {
                Program.Run(Program.Frame);
                if (done()) return true;
            }
            return false;
        }

        // The next mimic, with the reason it goes recorded in Reason.
        public static MimicBrain Spawned(float seconds = 8f)
        {
            Assert.True(RunUntil(() => Active != null, seconds), "no mimic came");
            var brain = Active;
            Reason = null;
            brain.Vanished += (_, reason) => Reason = reason;
            return brain;
        }

        // Runs until the mimic is gone; the reason it went, or null if it stayed.
        public static VanishReason? Gone(MimicBrain brain, float seconds)
        {
            RunUntil(() => brain == null, seconds);
            return brain == null ? Reason : null;
        }

        public static void Face(Transform player, Vector3 point)
        {
            var look = point - player.position;
            look.y = 0f;
            player.rotation = Quaternion.LookRotation(look);
        }

        public static void Place(PlayerAvatar player, float x, float z, float yaw)
        {
            player.transform.SetPositionAndRotation(new Vector3(x, 0f, z), Quaternion.Euler(0f, yaw, 0f));
        }
    }
}
