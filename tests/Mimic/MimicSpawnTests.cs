using evderix.Example;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using static evderix.Tests.Mimic.MimicRig;

namespace evderix.Tests.Mimic
{
    // Why a lonely local player may still get no mimic: each fault holds it back until it is lifted.
    public class MimicSpawnTests
    {
        static bool Comes(float seconds) => RunUntil(() => Active != null, seconds);

        // The level's only spot for a mimic is the one given.
        static void OnlySpot(float x, float z)
        {
            foreach (var point in LevelGenerator.Instance.LevelPathPoints) point.gameObject.SetActive(false);
            LevelWorld.Point(LevelGenerator.Instance.LevelParent.transform, new Vector3(x, 0f, z), false);
        }

        [Fact]
        public void NotFromASpotInSightOrFarAroundWalls()
        {
            // The spot 12 m ahead, seen through the doorways; turned round, it is behind.
            JoinQuick();
            OnlySpot(36f, 0f);
            Assert.False(Comes(7f));
            Place(Me, 24f, 0f, -90f);
            Assert.True(Comes(6f));
            Assert.Equal(36f, Active.transform.position.x, 2);

            // The spot 6 m away behind a wall that leaves a gap 9 m off: over the 16 m walk allowed for 8 m.
            JoinQuick();
            Settings.SpawnMinDistance = 5f;
            Settings.SpawnMaxDistance = 8f;
            var level = LevelGenerator.Instance.LevelParent.transform;
            var wall = LevelWorld.Wall(level, new Vector3(23f, 1.5f, 0f), new Vector3(10f, 3f, 0.2f));
            LevelWorld.Wall(level, new Vector3(18f, 1.5f, 0f), new Vector3(0.2f, 3f, 2f));
            LevelWorld.Wall(level, new Vector3(30f, 1.5f, 0f), new Vector3(0.2f, 3f, 2f));
            OnlySpot(19f, 3f);
            Place(Me, 19f, -3f, 90f);
            var path = new NavMeshPath();
            Assert.True(NavMesh.CalculatePath(new Vector3(19f, 0f, 3f), Me.transform.position, new NavMeshQueryFilter { areaMask = -1 }, path));
            Assert.Equal(NavMeshPathStatus.PathComplete, path.status);
            float walk = 0f;
            for (int i = 1; i < path.corners.Length; i++) walk += Vector3.Distance(path.corners[i - 1], path.corners[i]);
            Assert.True(walk > 16f, $"a {walk} m walk");
            Assert.False(Comes(7f));
            Object.DestroyImmediate(wall);
            Assert.True(Comes(6f));
            Assert.Equal(3f, Active.transform.position.z, 2);
        }

        [Fact]
        public void NotWithoutAFarTeammateWithVisualsToCopy()
        {
            // The teammate 17.5 m off: the local player is alone (15 m), but nobody is far enough (20 m) to copy.
            JoinQuick();
            var mate = MimicWorld.Teammate;
            Place(mate, 41f, -4f, -90f);
            Assert.False(Comes(7f));
            Place(mate, 51f, -4f, -90f);
            Assert.True(Comes(2f));
            Assert.Same(mate, Active.Imitated);

            // A teammate far enough whose visuals are missing cannot be copied.
            JoinQuick();
            mate = MimicWorld.Teammate;
            var visuals = mate.playerAvatarVisuals;
            mate.playerAvatarVisuals = null;
            Assert.False(Comes(7f));
            mate.playerAvatarVisuals = visuals;
            Assert.True(Comes(6f));
        }
    }
}
