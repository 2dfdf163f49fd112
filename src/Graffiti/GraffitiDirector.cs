using System;
using System.Collections.Generic;
using System.IO;
using evderix.Graffiti.Logic;
using UnityEngine;
using Vec3 = System.Numerics.Vector3;

namespace evderix.Graffiti;

// puts photo frames and graffiti on the walls of each newly generated level. the spots come
// from the level's own walls and the choice from a seed of its path points, so every player
// of the same level gets the same pieces without anything being sent.
internal sealed class GraffitiDirector : MonoBehaviour
{
    private const string FrameShader = "Standard";
    // the phrases are transparent pictures, drawn with the sprite shader that keeps alpha.
    private const string PhraseShader = "Sprites/Default";
    private const string Glossiness = "_Glossiness";

    private LevelGenerator _level;
    private bool _levelGenerated;

    // the art is read from the assembly once and shared by every level.
    private List<Texture2D> _photos;
    private List<Texture2D> _phrases;
    private readonly List<Material> _photoMaterials = new List<Material>();
    private readonly List<Mesh> _frameMeshes = new List<Mesh>();
    private readonly List<Material> _phraseMaterials = new List<Material>();
    private Mesh _quad;

    private void Update()
    {
        var found = LevelGenerator.Instance;
        bool generated = found != null && found.Generated;
        // as in MimicDirector: a different instance, or Generated going true, is a new level.
        bool fresh = generated && (found != _level || !_levelGenerated);
        _levelGenerated = generated;
        if (!fresh) return;
        _level = found;

        if (RunManager.instance == null || !SemiFunc.RunIsLevel()) return;

        try
        {
            Place(found);
        }
        catch (Exception e)
        {
            // Place runs once per level, so a failure is logged once and the level keeps
            // whatever was placed before it.
            Plugin.Logger.LogError($"Graffiti: placing stopped for this level: {e.GetType().Name}: {e.Message}");
        }
    }

    private void Place(LevelGenerator level)
    {
        var points = new List<Vector3>();
        foreach (var point in level.LevelPathPoints)
            if (point != null) points.Add(point.transform.position);
        if (points.Count == 0) return;

        LoadArt();
        var parent = level.LevelParent.transform;
        var lookup = new WallLookup(parent);
        var seeds = new List<Vec3>(points.Count);
        foreach (var p in points) seeds.Add(ToNumerics(p));
        ulong seed = GraffitiPlanner.SeedFrom(seeds);
        var stats = new WallScanStats();

        // frames first, so the graffiti can keep away from them.
        var frames = GraffitiPlanner.PickFrames(Candidates(lookup, points, WallProbe.FrameArea(), stats),
            seed, _photos.Count);
        var framePositions = new List<Vec3>(frames.Count);
        foreach (var frame in frames)
        {
            framePositions.Add(frame.Position);
            Piece("evderix Photo Frame", parent, frame.Position, frame.Normal, frame.TiltDegrees,
                FrameMesh(frame.Photo), _photoMaterials[frame.Photo]);
        }

        var graffiti = GraffitiPlanner.Pick(Candidates(lookup, points, WallProbe.GraffitiArea(), stats),
            seed, _phrases.Count, framePositions);
        foreach (var piece in graffiti)
            Piece("evderix Graffiti", parent, piece.Position, piece.Normal, piece.TiltDegrees,
                QuadMesh(), _phraseMaterials[piece.Phrase]);
    }

    // the tagged walls when there are any, else the other surfaces that passed.
    private static List<GraffitiCandidate> Candidates(WallLookup lookup, List<Vector3> points, in WallArea area,
        WallScanStats stats)
    {
        var walls = new List<GraffitiCandidate>();
        var others = new List<GraffitiCandidate>();
        GraffitiWalls.Scan(lookup, points, area, walls, others, stats);
        return walls.Count > 0 ? walls : others;
    }

    // the piece's back stands WallGap off the wall, its -z facing out along the normal, turned
    // by its tilt about its own z.
    private static void Piece(string name, Transform parent, Vec3 position, Vec3 normal, float tilt,
        Mesh mesh, Material material)
    {
        var n = new Vector3(normal.X, normal.Y, normal.Z);
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.SetPositionAndRotation(
            new Vector3(position.X, position.Y, position.Z) + n * FrameSettings.WallGap,
            Quaternion.LookRotation(-n, Vector3.up) * Quaternion.AngleAxis(tilt, Vector3.forward));
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
    }

    private void LoadArt()
    {
        if (_photos != null) return;
        var photos = Textures("photo.");
        var phrases = Textures("graffiti.");
        var frameShader = FindShader(FrameShader);
        var phraseShader = FindShader(PhraseShader);

        foreach (var photo in photos)
        {
            var material = new Material(frameShader) { name = "evderix " + photo.name, mainTexture = photo };
            material.SetFloat(Glossiness, FrameSettings.Glossiness);
            _photoMaterials.Add(material);
        }
        foreach (var phrase in phrases)
            _phraseMaterials.Add(new Material(phraseShader) { name = "evderix " + phrase.name, mainTexture = phrase });
        _photos = photos;
        _phrases = phrases;
    }

    private static Shader FindShader(string name)
    {
        return Shader.Find(name) ?? throw new InvalidOperationException($"shader '{name}' not found");
    }

    // the embedded PNGs whose names start with the prefix, in name order.
    private static List<Texture2D> Textures(string prefix)
    {
        var assembly = typeof(GraffitiDirector).Assembly;
        var names = new List<string>();
        foreach (var name in assembly.GetManifestResourceNames())
            if (name.StartsWith(prefix, StringComparison.Ordinal) && name.EndsWith(".png", StringComparison.Ordinal))
                names.Add(name);
        names.Sort(StringComparer.Ordinal);

        var textures = new List<Texture2D>(names.Count);
        foreach (var name in names)
        {
            using var stream = assembly.GetManifestResourceStream(name);
            using var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            var texture = new Texture2D(2, 2) { name = Path.GetFileNameWithoutExtension(name) };
            if (!texture.LoadImage(bytes.ToArray()))
                throw new InvalidDataException($"'{name}' is not a readable image");
            textures.Add(texture);
        }
        return textures;
    }

    // a frame's height follows its photo's aspect, so each photo has its own box.
    private Mesh FrameMesh(int photo)
    {
        while (_frameMeshes.Count < _photos.Count) _frameMeshes.Add(null);
        if (_frameMeshes[photo] != null) return _frameMeshes[photo];

        float height = FrameBox.HeightFor(_photos[photo].width, _photos[photo].height);
        return _frameMeshes[photo] = NewMesh("evderix Photo Frame",
            FrameBox.Vertices(FrameSettings.Width, height), FrameBox.Normals(),
            FrameBox.Uvs(FrameSettings.Width, height), FrameBox.Triangles);
    }

    private Mesh QuadMesh()
    {
        if (_quad != null) return _quad;
        var vertices = GraffitiQuad.Vertices();
        var normals = new Vec3[vertices.Length];
        for (int i = 0; i < normals.Length; i++) normals[i] = GraffitiQuad.Normal;
        return _quad = NewMesh("evderix Graffiti", vertices, normals, GraffitiQuad.Uvs(), GraffitiQuad.Triangles);
    }

    private static Mesh NewMesh(string name, Vec3[] vertices, Vec3[] normals, System.Numerics.Vector2[] uvs,
        int[] triangles)
    {
        var mesh = new Mesh
        {
            name = name,
            vertices = Array.ConvertAll(vertices, v => new Vector3(v.X, v.Y, v.Z)),
            normals = Array.ConvertAll(normals, v => new Vector3(v.X, v.Y, v.Z)),
            uv = Array.ConvertAll(uvs, v => new Vector2(v.X, v.Y)),
            triangles = triangles,
        };
        mesh.RecalculateBounds();
        return mesh;
    }

    private static Vec3 ToNumerics(Vector3 v)
    {
        return new Vec3(v.x, v.y, v.z);
    }
}
