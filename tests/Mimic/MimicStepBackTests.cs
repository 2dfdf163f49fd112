using System.Reflection;
using evderix.Mimic;
using UnityEngine;
using Xunit;

namespace evderix.Tests.Mimic
{
    public class MimicStepBackTests
    {
        // A step back turned toward the victim must not bring the mimic closer than it stands, even outside keepMin.
        [Fact]
        public void AStepBackNeverComesCloserToTheVictim()
        {
            MimicRig.JoinQuick();
            var brain = MimicRig.Spawned();
            var pick = typeof(MimicBrain).GetMethod("TryPickStepBack", BindingFlags.Instance | BindingFlags.NonPublic)!;
            var victim = new Vector3(24f, 0f, 0f);
            var at = new Vector3(32f, 0f, 0f);
            // Facing away from the victim, so behind it lies toward the victim.
            brain.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, 90f, 0f));
            float now = Vector3.Distance(at, victim);

            for (int i = 0; i < 50; i++)
            {
                var args = new object[] { at, true, victim, now, null };
                if ((bool)pick.Invoke(brain, args)!)
                    Assert.True(Vector3.Distance((Vector3)args[4], victim) >= now);
            }
        }
    }
}
