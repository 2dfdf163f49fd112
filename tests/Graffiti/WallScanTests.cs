/*
 * Builds a small test level, runs GraffitiWalls.Scan over it from one path point and checks where
 * spots land and how each rejected ray is counted in WallScanStats. Build must run before Scan,
 * since Scan reads the level root that Build stores; each Build starts from a fresh TestWorld, so
 * a fault added in one case does not leak into the next.
 */
using System.Collections.Generic;
using evderix.Example;
using evderix.Graffiti;
using evderix.Graffiti.Logic;
using evderix.Tests.Support;
using UnityEngine;
using Xunit;

namespace evderix.Tests.Graffiti
{
    // One path point at the origin and one wall 3 m along +x, its face at x = 2.9; the graffiti
    // area is 1.64 x 0.71 m around 1.5 m up, and only the +x ray of the eight reaches the wall.
    public class WallScanTests
    {
        /// <summary>
        /// Root of the current level; Scan hands it to WallLookup.
        /// </summary>
        Transform _level;
        /// <summary>
        /// Kept so each case can retag, tilt, hide or add components to the wall after Build.
        /// </summary>
        GameObject _wall;

        /// <summary>
        /// The wall is 0.2 m thick, so its face is at wallX - 0.1, which is 2.9 by default; the
        /// floor's top is at y = 0.
        /// </summary>
        void Build(float wallX = 3f)
        {
            TestWorld.Fresh();
            _level = new GameObject("Level").transform;
            LevelWorld.Box(_level, "Floor", new Vector3(0f, -0.1f, 0f), new Vector3(20f, 0.2f, 20f));
            _wall = LevelWorld.Wall(_level, new Vector3(wallX, 1.5f, 0f), new Vector3(0.2f, 3f, 3f));
        }

        (List<GraffitiCandidate> walls, List<GraffitiCandidate> others, WallScanStats stats) Scan()
        {
            var walls = new List<GraffitiCandidate>();
            var others = new List<GraffitiCandidate>();
            var stats = new WallScanStats();
            // The path point sits 0.2 m above the floor; the three lists are filled by Scan rather
            // than returned.
            GraffitiWalls.Scan(new WallLookup(_level), new List<Vector3> { new Vector3(0f, 0.2f, 0f) },
                WallProbe.GraffitiArea(), walls, others, stats);
            return (walls, others, stats);
        }

        [Fact]
        public void A_flat_visible_fixed_wall_is_a_spot_and_its_tag_sorts_it()
        {
            Build();
            // A loose object in front does not block the spot.
            LevelWorld.Box(_level, "Bottle", new Vector3(2.65f, 1.5f, 0.6f), new Vector3(0.1f, 0.1f, 0.1f))
                .AddComponent<Rigidbody>();
            // The bottle has a Rigidbody, so it counts as loose.
            var (walls, others, stats) = Scan();

            Assert.Empty(others);
            var spot = Assert.Single(walls);
            // The spot lies on the wall's face at the area's height, straight out from the path
            // point.
            Assert.True(System.Numerics.Vector3.Distance(new(2.9f, 1.5f, 0f), spot.Position) < 1e-4f);
            Assert.True(System.Numerics.Vector3.Distance(-System.Numerics.Vector3.UnitX, spot.Normal) < 1e-4f);
            // Eight rays are cast and seven find nothing, so only the +x ray reaches the wall.
            Assert.Equal(8, stats.Rays);
            Assert.Equal(7, stats.NoHit);

            // Without its tag the same wall still passes every check, but it is sorted into others
            // instead of walls.
            _wall.tag = "Untagged";
            (walls, others, _) = Scan();
            Assert.Empty(walls);
            Assert.Single(others);
        }

        [Theory]
        [InlineData("too close")]
        [InlineData("not upright")]
        [InlineData("moving")]
        [InlineData("excluded")]
        [InlineData("not flat")]
        [InlineData("hidden")]
        [InlineData("blocked")]
        public void A_wall_that_fails_a_check_is_no_spot_and_is_counted_under_it(string fault)
        {
            // At 0.8 the face is at 0.7 m from the path point, within the too-close range.
            Build(fault == "too close" ? 0.8f : 3f);
            switch (fault)
            {
                // A 30 degree roll about z leans the face away from vertical.
                case "not upright": _wall.transform.rotation = Quaternion.Euler(0f, 0f, 30f); break;
                case "moving": _wall.AddComponent<Rigidbody>(); break;
                case "excluded": _wall.AddComponent<Trap>(); break;
                // A shelf 10 cm proud of the wall under one corner of the area.
                case "not flat":
                    // The shelf spans x 2.8 to 2.9, so its front face stands 0.1 m off the wall.
                    LevelWorld.Box(_level, "Shelf", new Vector3(2.85f, 1.15f, 0.8f), new Vector3(0.1f, 0.3f, 0.3f));
                    break;
                case "hidden": _wall.GetComponent<MeshRenderer>().enabled = false; break;
                // A fixed box in front of the area, between the sample rays.
                case "blocked":
                    // Same place and size as the bottle, but with no Rigidbody it is fixed and so
                    // blocks.
                    LevelWorld.Box(_level, "Pipe", new Vector3(2.65f, 1.5f, 0.6f), new Vector3(0.1f, 0.1f, 0.1f));
                    break;
            }
            var (walls, others, stats) = Scan();

            Assert.Empty(walls);
            Assert.Empty(others);
            int counted = fault switch
            {
                "too close" => stats.TooClose,
                "not upright" => stats.NotUpright,
                "moving" => stats.NotFixed,
                "excluded" => stats.Excluded,
                "not flat" => stats.NotFlat,
                "hidden" => stats.NotVisible,
                _ => stats.Blocked,
            };
            // Every ray that hit something was counted under this one fault, so no other check
            // rejected it first.
            Assert.True(counted >= 1);
            Assert.Equal(stats.Rays - stats.NoHit, counted);
        }
    }
}
