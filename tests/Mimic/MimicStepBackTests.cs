using System.Reflection;
using evderix.Mimic;
using UnityEngine;
using Xunit;

namespace evderix.Tests.Mimic
{
    public class MimicStepBackTests
    {
        // A step back is found where one is possible, and it brings the mimic neither closer to the
        // victim than it stands nor inside keepMin.
        [Theory]
        [InlineData(32f, 0f)]     // 8 m off, the victim to the side: steps turned toward it come closer
        [InlineData(28f, -90f)]   // 4 m off, inside keepMin 5, backing straight away
        public void AStepBackNeitherComesCloserNorStaysInsideKeepMin(float x, float yaw)
        {
            MimicRig.JoinQuick();
            var brain = MimicRig.Spawned();
            var pick = typeof(MimicBrain).GetMethod("TryPickStepBack", BindingFlags.Instance | BindingFlags.NonPublic)!;
            var victim = new Vector3(24f, 0f, 0f);
            var at = new Vector3(x, 0f, 0f);
            brain.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
            float now = Vector3.Distance(at, victim);
            float least = Mathf.Max(now, MimicRig.Settings.KeepMinDistance);

            int picked = 0;
            for (int i = 0; i < 50; i++)
            {
                var args = new object[] { at, true, victim, now, null };
                if (!(bool)pick.Invoke(brain, args)!) continue;
                picked++;
                Assert.True(Vector3.Distance((Vector3)args[4], victim) >= least);
            }
            Assert.True(picked > 0);
        }
    }
}
