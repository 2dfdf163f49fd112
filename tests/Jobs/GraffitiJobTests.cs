/*
 * Runs the whole plugin on a generated level and checks the photo frames and graffiti it places:
 * their count, spacing, fit against the walls, the frame heights and materials, and repeats across
 * replays. Start rebuilds the world, loads the plugin, builds the run and level, applies an
 * optional change and steps the host for a quarter second, returning what it logged. Pieces and
 * Placed read the placed objects back by name from every live MeshFilter.
 */
using System.Collections.Generic;
using System.Linq;
using evderix.Example;
using evderix.Graffiti.Logic;
using evderix.Tests.Support;
using UnityEngine;
using Xunit;

namespace evderix.Tests.Jobs
{
    public class GraffitiJobTests
    {
        /// <summary>
        /// Names the planner gives its pieces; Pieces finds them by these names.
        /// </summary>
        const string Frame = "evderix Photo Frame";
        const string Graffiti = "evderix Graffiti";

        static MeshFilter[] Pieces(string name) =>
            Resources.FindObjectsOfTypeAll<MeshFilter>().Where(f => f.name == name).ToArray();

        // What each piece shows and where, to compare two runs.
        static string[] Placed() => Pieces(Frame).Concat(Pieces(Graffiti))
            .Select(f => $"{f.name} {f.transform.position} {f.GetComponent<MeshRenderer>().sharedMaterial.mainTexture.name}")
            .OrderBy(s => s).ToArray();

        /// <summary>
        /// The change runs after the level exists but before any frame, so it can alter what the
        /// planner sees.
        /// </summary>
        static string Start(System.Action<RunManager> change = null)
        {
            TestWorld.Fresh();
            Chainloader.LoadPlugin();
            var run = RunWorld.Build();
            LevelWorld.Build(run);
            change?.Invoke(run);
            return TestWorld.Output(() => Host.Run(0.25f));
        }

        /// <summary>
        /// Skips a piece paired with itself, so the same list can be passed twice.
        /// </summary>
        static void AssertApart(IEnumerable<MeshFilter> a, IEnumerable<MeshFilter> b)
        {
            foreach (var x in a)
                foreach (var y in b)
                    if (x != y) Assert.True(Vector3.Distance(x.transform.position, y.transform.position) >= 12f);
        }

        [Fact]
        public void Frames_then_graffiti_go_on_the_level_s_walls_apart_once_per_level_and_alike_on_a_replay()
        {
            Start();
            var level = LevelGenerator.Instance;
            var frames = Pieces(Frame);
            var graffiti = Pieces(Graffiti);

            // This layout has room for the most the planner places.
            Assert.Equal(2, frames.Length);
            Assert.Equal(4, graffiti.Length);
            AssertApart(frames, frames);
            AssertApart(graffiti, graffiti);
            AssertApart(graffiti, frames);

            foreach (var piece in frames.Concat(graffiti))
            {
                var t = piece.transform;
                Assert.True(t.IsChildOf(level.LevelParent.transform));
                // Its back a few centimetres off a wall of the level, its face (-z) along the wall's normal.
                Assert.True(Physics.Raycast(t.position, t.forward, out var hit, 1f));
                Assert.True(hit.collider.CompareTag("Wall"));
                Assert.True(hit.collider.transform.IsChildOf(level.LevelParent.transform));
                // Between 1 mm and 5 cm: off the wall, but close to it.
                Assert.InRange(hit.distance, 0.001f, 0.05f);
                Assert.True(Vector3.Dot(hit.normal, -t.forward) > 0.999f);
                Assert.True(Vector3.Dot(t.up, Vector3.up) > 0.99f);
                Assert.Null(hit.collider.GetComponentInParent<StartRoom>());
                // The room is in front of it: floor under a point 1 m out.
                Assert.True(Physics.Raycast(t.position - t.forward - Vector3.up, Vector3.down, out var floor, 2f));
                Assert.Equal("Floor", floor.collider.name);
            }
            // A frame is as tall as its photo's aspect allows, each photo its own height.
            foreach (var frame in frames)
            {
                var photo = frame.GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
                // Four decimals; the height depends only on the photo's width and height.
                Assert.Equal(FrameBox.HeightFor(photo.width, photo.height), frame.sharedMesh.bounds.size.y, 4);
                Assert.Equal(FrameSettings.Glossiness, frame.GetComponent<MeshRenderer>().sharedMaterial.GetFloat("_Glossiness"));
            }
            // The two photos differ in aspect, so the frames differ to three decimals.
            Assert.NotEqual(frames[0].sharedMesh.bounds.size.y, frames[1].sharedMesh.bounds.size.y, 3);

            // The same level is placed once.
            Host.Run(1f);
            Assert.Equal(6, Pieces(Frame).Length + Pieces(Graffiti).Length);

            // The pieces go with the level; the next level gets its own.
            Object.Destroy(level.LevelParent);
            // One frame lets the destroyed level and its pieces go.
            Host.Step(Program.Frame);
            Assert.Empty(Placed());
            LevelWorld.Generate(LevelWorld.Rooms, Vector3.zero);
            Host.Step(Program.Frame);
            Assert.Equal(6, Placed().Length);

            // Another game of the same layout gets the same pieces; another layout other spots.
            var first = Placed();
            Start();
            Assert.Equal(first, Placed());
            Start(run =>
            {
                // Replaces the level with one of fewer rooms, so the spots change.
                Object.DestroyImmediate(LevelGenerator.Instance.LevelParent);
                LevelWorld.Generate(LevelWorld.Rooms - 1, Vector3.zero);
            });
            Assert.NotEmpty(Placed());
            Assert.NotEqual(first, Placed());
        }

        [Theory]
        [InlineData("no walls")]
        [InlineData("shop")]
        [InlineData("no shader")]
        public void Nothing_is_placed_off_a_level_or_without_walls_and_a_failure_is_logged_once(string where)
        {
            string log = Start(run =>
            {
                switch (where)
                {
                    case "no walls":
                        foreach (var wall in LevelGenerator.Instance.LevelParent.GetComponentsInChildren<BoxCollider>())
                            if (wall.CompareTag("Wall")) Object.DestroyImmediate(wall.gameObject);
                        break;
                    case "shop": run.levelCurrent = run.levelShop; break;
                    case "no shader": Object.DestroyImmediate(Shader.Find("Standard")); break;
                }
            });

            Assert.Empty(Placed());
            // Only a missing Standard shader is an error, and it is logged once; the other cases
            // place nothing silently.
            Assert.Equal(where == "no shader" ? 1 : 0, log.Split('\n').Count(l => l.StartsWith("[Error")));
        }
    }
}
