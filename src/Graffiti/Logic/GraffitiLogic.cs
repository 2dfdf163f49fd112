/*
 * Engine-free geometry and placement logic built on System.Numerics types. FrameBox and
 * GraffitiQuad produce mesh data for a framed photo and a flat graffiti quad. WallArea and
 * WallProbe describe the region a wall scan must test and its sample grid, and FrameSettings holds
 * the frame constants. GraffitiPlanner turns scan candidates into picks: it derives a seed from
 * rounded scan points, scores each candidate by a hash, sorts them, and greedily keeps spots at
 * least 12 apart, then assigns shuffled phrase or photo indices and small tilts. The same inputs
 * always produce the same picks.
 */
namespace evderix.Graffiti.Logic;

/// <summary>
/// A frame is five quads of four vertices each (the photo face and four edges), with the photo face
/// at z = -Depth and the edges running back to z = 0; there is no back face.
/// </summary>
public static class FrameBox
{
    const int Faces = 5;
    const int CornersPerFace = 4;

    // Keeps the photo's aspect at full width, capped at the maximum height
    public static float HeightFor(int pixelWidth, int pixelHeight)
    {
        // For example, a 1920×1080 photo gives 1.25 × 1080 / 1920 ≈ 0.70, while a 1080×1920 photo
        // gives about 2.22 and is capped at 1.115.
        return System.MathF.Min(FrameSettings.Width * pixelHeight / pixelWidth,
            FrameSettings.MaxHeight);
    }

    public static System.Numerics.Vector3[] Vertices(float width, float height)
    {
        var halfW = width / 2;
        var halfH = height / 2;
        var depth = FrameSettings.Depth;

        return
        [
            // Photo face
            new(-halfW, -halfH, -depth), new(halfW, -halfH, -depth),
            new(-halfW, halfH, -depth), new(halfW, halfH, -depth),

            // Top and bottom
            new(-halfW, halfH, -depth), new(halfW, halfH, -depth),
            new(-halfW, halfH, 0), new(halfW, halfH, 0),

            new(-halfW, -halfH, 0), new(halfW, -halfH, 0),
            new(-halfW, -halfH, -depth), new(halfW, -halfH, -depth),

            // Sides
            new(halfW, -halfH, -depth), new(halfW, -halfH, 0),
            new(halfW, halfH, -depth), new(halfW, halfH, 0),

            new(-halfW, -halfH, 0), new(-halfW, -halfH, -depth),
            new(-halfW, halfH, 0), new(-halfW, halfH, -depth)
        ];
    }

    /// <summary>
    /// Face order matches Vertices: photo face, top, bottom, right side, left side.
    /// </summary>
    public static System.Numerics.Vector3[] Normals()
    {
        var nz = new System.Numerics.Vector3(0, 0, -1);
        var px = new System.Numerics.Vector3(1, 0, 0);
        var py = new System.Numerics.Vector3(0, 1, 0);
        var faces = new[] { nz, py, -py, px, -px };

        var normals = new System.Numerics.Vector3[Faces * CornersPerFace];
        for (var i = 0; i < normals.Length; i++)
            normals[i] = faces[i / CornersPerFace];
        return normals;
    }

    // The edge faces sample a thin strip along the photo's matching border
    public static System.Numerics.Vector2[] Uvs(float width, float height)
    {
        // These are the frame depth as a fraction of the photo size; for example, Depth 0.04 on a
        // width of 1.25 gives u = 0.032.
        var u = FrameSettings.Depth / width;
        var v = FrameSettings.Depth / height;

        return
        [
            // Photo face
            new(0, 0), new(1, 0), new(0, 1), new(1, 1),
            // Top and bottom
            new(0, 1), new(1, 1), new(0, 1 - v), new(1, 1 - v),
            new(0, v), new(1, v), new(0, 0), new(1, 0),
            // Sides
            new(1, 0), new(1 - u, 0), new(1, 1), new(1 - u, 1),
            new(u, 0), new(0, 0), new(u, 1), new(0, 1)
        ];
    }

    // Clockwise when looked at from outside, so Unity renders the faces
    static int[] BuildTriangles()
    {
        var triangles = new int[Faces * 6];

        for (var face = 0; face < Faces; face++)
        {
            // b is the first vertex of the face and t its first slot in the index array, with six
            // indices (two triangles) per face.
            var b = face * CornersPerFace;
            var t = face * 6;

            // Corners are stored bottom-left, bottom-right, top-left, top-right, so (0,2,3) and
            // (0,3,1) split each quad along its diagonal.
            triangles[t] = b;
            triangles[t + 1] = b + 2;
            triangles[t + 2] = b + 3;

            triangles[t + 3] = b;
            triangles[t + 4] = b + 3;
            triangles[t + 5] = b + 1;
        }

        return triangles;
    }

    /// <summary>
    /// Computed once when the type initialises and shared by every caller.
    /// </summary>
    public static readonly int[] Triangles = BuildTriangles();
}

/// <summary>
/// A wall spot accepted by the scan: the point to place at and the wall's outward normal.
/// </summary>
public readonly struct GraffitiCandidate
{
    public readonly System.Numerics.Vector3 Position;
    public readonly System.Numerics.Vector3 Normal;

    public GraffitiCandidate(System.Numerics.Vector3 position, System.Numerics.Vector3 normal)
    {
        Position = position;
        Normal = normal;
    }
}

/// <summary>
/// Phrase is an index below the phraseCount given to Pick; TiltDegrees lies in [-4, 4).
/// </summary>
public readonly struct GraffitiPick
{
    public readonly System.Numerics.Vector3 Position;
    public readonly System.Numerics.Vector3 Normal;
    public readonly int Phrase;
    public readonly float TiltDegrees;

    public GraffitiPick(System.Numerics.Vector3 position, System.Numerics.Vector3 normal, int phrase, float tiltDegrees)
    {
        Position = position;
        Normal = normal;
        Phrase = phrase;
        TiltDegrees = tiltDegrees;
    }
}

/// <summary>
/// Photo is an index below the photoCount given to PickFrames; TiltDegrees lies within
/// ±MaxTiltDegrees.
/// </summary>
public readonly struct FramePick
{
    public readonly System.Numerics.Vector3 Position;
    public readonly System.Numerics.Vector3 Normal;
    public readonly int Photo;
    public readonly float TiltDegrees;

    public FramePick(System.Numerics.Vector3 position, System.Numerics.Vector3 normal, int photo, float tiltDegrees)
    {
        Position = position;
        Normal = normal;
        Photo = photo;
        TiltDegrees = tiltDegrees;
    }
}

public static class GraffitiPlanner
{
    /// <summary>
    /// Fnv below XORs each byte in and then multiplies, using the 64-bit FNV-1a offset basis and
    /// prime.
    /// </summary>
    const ulong FnvOffset = 14695981039346656037UL;
    const ulong FnvPrime = 1099511628211UL;

    // Separate streams, so graffiti and frames draw independent numbers from the same seed
    const ulong DrawStream = 11562461410679940143UL;
    const ulong FrameScoreStream = 16646288086500911323UL;
    const ulong FrameDrawStream = 10285213230658275043UL;

    /// <summary>
    /// A counter generator: each call advances the state by a fixed constant and scrambles it with
    /// Mix. It is passed by ref, so every draw shifts all later ones, and reordering calls changes
    /// the picks.
    /// </summary>
    struct Draw(ulong seed)
    {
        ulong _state = seed;

        ulong Next()
        {
            _state += 11400714819323198485UL;
            return Mix(_state);
        }

        /// <summary>
        /// count must be positive, since it is used as a modulus.
        /// </summary>
        public int Below(int count) => (int)(Next() % (ulong)count);

        /// <summary>
        /// Keeps the top 24 bits and divides by 2^24, giving a value in [0, 1); the largest result
        /// is 16777215 / 16777216.
        /// </summary>
        public float Unit() => (Next() >> 40) / (float)(1 << 24);
    }

    /// <summary>
    /// Sorting makes the seed independent of point order. Duplicates are kept and change the hash,
    /// and the point count is mixed in at the end, so an empty list still yields a fixed seed.
    /// </summary>
    public static ulong SeedFrom(System.Collections.Generic.IEnumerable<System.Numerics.Vector3> points)
    {
        // Rounded to a meter so rays that skim a corner don't nudge the seed
        var snapped = new System.Collections.Generic.List<(int X, int Y, int Z)>();
        foreach (var p in points)
            snapped.Add(Rounded(p, 1f));
        snapped.Sort();

        var hash = FnvOffset;
        foreach (var (x, y, z) in snapped)
        {
            hash = Fnv(hash, x);
            hash = Fnv(hash, y);
            hash = Fnv(hash, z);
        }
        return Mix(hash ^ (ulong)snapped.Count);
    }

    public static System.Collections.Generic.List<GraffitiPick> Pick(
        System.Collections.Generic.IReadOnlyList<GraffitiCandidate> candidates,
        ulong seed,
        int phraseCount)
    {
        return Pick(candidates, seed, phraseCount, System.Array.Empty<System.Numerics.Vector3>());
    }

    public static System.Collections.Generic.List<GraffitiPick> Pick(
        System.Collections.Generic.IReadOnlyList<GraffitiCandidate> candidates,
        ulong seed,
        int phraseCount,
        System.Collections.Generic.IReadOnlyList<System.Numerics.Vector3> keepAway)
    {
        var picks = new System.Collections.Generic.List<GraffitiPick>();
        // With no candidates or no phrases, an empty list is returned and no random numbers are
        // drawn.
        if (candidates.Count == 0 || phraseCount <= 0) return picks;

        // At most four graffiti per call, with no two within 12 of each other or of any keepAway
        // point.
        var chosen = Choose(candidates, seed, 4, keepAway);

        var draw = new Draw(seed ^ DrawStream);
        var shuffled = ShuffledIndices(phraseCount, ref draw);

        for (var i = 0; i < chosen.Count; i++)
        {
            // The first phraseCount picks get distinct phrases from the shuffle; any further picks
            // draw phrases that may repeat.
            var phrase = i < shuffled.Length ? shuffled[i] : draw.Below(phraseCount);
            // Scales Unit's [0, 1) to [-4, 4) degrees, the same 4° that GraffitiArea sizes its
            // test area for.
            var tilt = (draw.Unit() * 2f - 1f) * 4f;
            picks.Add(new GraffitiPick(chosen[i].Position, chosen[i].Normal, phrase, tilt));
        }

        return picks;
    }

    public static System.Collections.Generic.List<FramePick> PickFrames(
        System.Collections.Generic.IReadOnlyList<GraffitiCandidate> candidates,
        ulong seed,
        int photoCount)
    {
        var picks = new System.Collections.Generic.List<FramePick>();
        if (candidates.Count == 0 || photoCount <= 0) return picks;

        // take never exceeds photoCount, so shuffled has at least as many entries as chosen and
        // every frame gets a distinct photo.
        var take = System.Math.Min(FrameSettings.FramesPerLevel, photoCount);
        var chosen = Choose(candidates, seed ^ FrameScoreStream, take, System.Array.Empty<System.Numerics.Vector3>());

        var draw = new Draw(seed ^ FrameDrawStream);
        var shuffled = ShuffledIndices(photoCount, ref draw);

        for (var i = 0; i < chosen.Count; i++)
        {
            var tilt = (draw.Unit() * 2f - 1f) * FrameSettings.MaxTiltDegrees;
            picks.Add(new FramePick(chosen[i].Position, chosen[i].Normal, shuffled[i], tilt));
        }

        return picks;
    }

    static System.Collections.Generic.List<GraffitiCandidate> Choose(
        System.Collections.Generic.IReadOnlyList<GraffitiCandidate> candidates,
        ulong scoreSeed,
        int count,
        System.Collections.Generic.IReadOnlyList<System.Numerics.Vector3> keepAway)
    {
        // One pseudorandom key per spot to get a spread out set of winners
        var ranked = new System.Collections.Generic.List<Ranked>(candidates.Count);
        // Each score depends only on the seed and the candidate's rounded position and normal, not
        // on its place in the list.
        for (var i = 0; i < candidates.Count; i++)
            ranked.Add(new Ranked(candidates[i], Mix(scoreSeed ^ KeyOf(candidates[i]))));
        ranked.Sort(Ranked.Compare);

        var chosen = new System.Collections.Generic.List<GraffitiCandidate>(count);
        foreach (var item in ranked)
        {
            // Selection is greedy in score order and may return fewer than count once the spacing
            // rule rejects the rest.
            if (chosen.Count == count) break;
            if (FarFromAll(item.Candidate, chosen) && FarFromPoints(item.Candidate, keepAway))
                chosen.Add(item.Candidate);
        }
        return chosen;
    }

    static bool FarFromAll(GraffitiCandidate candidate, System.Collections.Generic.List<GraffitiCandidate> chosen)
    {
        foreach (var previous in chosen)
        {
            if (System.Numerics.Vector3.Distance(candidate.Position, previous.Position) < 12f)
                return false;
        }
        return true;
    }

    static bool FarFromPoints(GraffitiCandidate candidate, System.Collections.Generic.IReadOnlyList<System.Numerics.Vector3> points)
    {
        for (var i = 0; i < points.Count; i++)
        {
            if (System.Numerics.Vector3.Distance(candidate.Position, points[i]) < 12f)
                return false;
        }
        return true;
    }

    /// <summary>
    /// A Fisher–Yates shuffle of 0..count-1; count 0 or 1 returns the array without drawing
    /// anything.
    /// </summary>
    static int[] ShuffledIndices(int count, ref Draw draw)
    {
        var indices = new int[count];
        for (var i = 0; i < count; i++) indices[i] = i;
        for (var i = count - 1; i > 0; i--)
        {
            var j = draw.Below(i + 1);
            (indices[i], indices[j]) = (indices[j], indices[i]);
        }
        return indices;
    }

    // Rounds to 10 cm before hashing, so both games agree on the same spot
    static ulong KeyOf(GraffitiCandidate candidate)
    {
        var p = Rounded(candidate.Position, 0.1f);
        var n = Rounded(candidate.Normal, 0.1f);
        var hash = FnvOffset;
        hash = Fnv(hash, p.X); hash = Fnv(hash, p.Y); hash = Fnv(hash, p.Z);
        hash = Fnv(hash, n.X); hash = Fnv(hash, n.Y); hash = Fnv(hash, n.Z);
        return hash;
    }

    static (int X, int Y, int Z) Rounded(System.Numerics.Vector3 v, float grid)
    {
        return (Snap(v.X, grid), Snap(v.Y, grid), Snap(v.Z, grid));
    }

    // Floor with a little drag, so the games agree right at a cell boundary
    static int Snap(float value, float grid)
    {
        // The floor is taken after subtracting 0.37 cells: with a grid of 1, 1.5 maps to 1 and 1.2
        // maps to 0.
        return (int)System.MathF.Floor(value / grid - 0.37f);
    }

    static ulong Fnv(ulong hash, int value)
    {
        // Feeds the value's four bytes, lowest first; negative ints hash through their
        // two's-complement bits.
        var bits = (uint)value;
        for (var shift = 0; shift < 32; shift += 8)
        {
            hash ^= (bits >> shift) & 0xFFu;
            hash *= FnvPrime;
        }
        return hash;
    }

    static ulong Mix(ulong z)
    {
        // Alternating xor-shifts and multiplies spread every input bit across the output, relying
        // on 64-bit wraparound.
        z = (z ^ (z >> 30)) * 13787848793156543929UL;
        z = (z ^ (z >> 27)) * 10723151780598845931UL;
        return z ^ (z >> 31);
    }

    readonly struct Ranked
    {
        public readonly GraffitiCandidate Candidate;
        readonly ulong _score;

        public Ranked(GraffitiCandidate candidate, ulong score)
        {
            Candidate = candidate;
            _score = score;
        }

        /// <summary>
        /// Orders by score, then breaks ties on raw position and normal components, so the order
        /// never depends on the input order of distinct candidates.
        /// </summary>
        public static int Compare(Ranked a, Ranked b)
        {
            var result = a._score.CompareTo(b._score);
            if (result != 0) return result;
            result = a.Candidate.Position.X.CompareTo(b.Candidate.Position.X);
            if (result != 0) return result;
            result = a.Candidate.Position.Y.CompareTo(b.Candidate.Position.Y);
            if (result != 0) return result;
            result = a.Candidate.Position.Z.CompareTo(b.Candidate.Position.Z);
            if (result != 0) return result;
            result = a.Candidate.Normal.X.CompareTo(b.Candidate.Normal.X);
            if (result != 0) return result;
            result = a.Candidate.Normal.Y.CompareTo(b.Candidate.Normal.Y);
            if (result != 0) return result;
            return a.Candidate.Normal.Z.CompareTo(b.Candidate.Normal.Z);
        }
    }
}

public static class GraffitiQuad
{
    /// <summary>
    /// A 1.6 × 0.6 quad centred on the origin in the z = 0 plane, with the same corner order and
    /// winding as the FrameBox faces.
    /// </summary>
    public static System.Numerics.Vector3[] Vertices()
    {
        const float halfWidth = 0.8f;
        const float halfHeight = 0.3f;

        return
        [
            new(-halfWidth, -halfHeight, 0),
            new(halfWidth, -halfHeight, 0),
            new(-halfWidth, halfHeight, 0),
            new(halfWidth, halfHeight, 0)
        ];
    }

    public static System.Numerics.Vector2[] Uvs()
    {
        return
        [
            new(0, 0), new(1, 0), new(0, 1), new(1, 1)
        ];
    }

    public static readonly int[] Triangles = [0, 2, 3, 0, 3, 1];

    // Facing the player, who is on the wall's -Z side
    public static readonly System.Numerics.Vector3 Normal = new(0, 0, -1);
}

/// <summary>
/// Half extents of the wall region to test, the height of its centre above the floor, and the
/// number of sample columns and rows across it.
/// </summary>
public readonly struct WallArea
{
    public readonly float HalfWidth;
    public readonly float HalfHeight;
    public readonly float CenterHeight;
    public readonly int Columns;
    public readonly int Rows;

    public WallArea(float halfWidth, float halfHeight, float centerHeight, int columns, int rows)
    {
        HalfWidth = halfWidth;
        HalfHeight = halfHeight;
        CenterHeight = centerHeight;
        Columns = columns;
        Rows = rows;
    }
}

public static class WallProbe
{
    public static WallArea GraffitiArea()
    {
        // Half extents of the 0.8 x 0.3 half-size quad rotated by 4 degrees
        const float angle = 4f * (System.MathF.PI / 180f);
        var cos = System.MathF.Cos(angle);
        var sin = System.MathF.Sin(angle);
        const float width = 0.8f;
        const float height = 0.3f;
        return new WallArea(
            halfWidth: width * cos + height * sin,
            halfHeight: width * sin + height * cos,
            centerHeight: 1.5f,
            columns: 5,
            rows: 3);
    }

    public static WallArea FrameArea()
    {
        return new WallArea(
            halfWidth: FrameSettings.AreaWidth / 2,
            halfHeight: FrameSettings.AreaHeight / 2,
            centerHeight: FrameSettings.CenterHeight,
            columns: FrameSettings.SampleColumns,
            rows: FrameSettings.SampleRows);
    }

    // Corners and centre first, so a bad spot fails early
    public static System.Collections.Generic.List<System.Numerics.Vector2> Samples(in WallArea area)
    {
        var halfWidth = area.HalfWidth;
        var halfHeight = area.HalfHeight;
        var columns = area.Columns;
        var rows = area.Rows;

        var samples = new System.Collections.Generic.List<System.Numerics.Vector2>(columns * rows)
        {
            new(-halfWidth, -halfHeight),
            new(halfWidth, -halfHeight),
            new(-halfWidth, halfHeight),
            new(halfWidth, halfHeight),
            new(0, 0)
        };

        // The grid needs at least two columns and two rows, or the spacing divides by zero. A 5×3
        // grid yields 15 samples; a 5×4 grid yields 21, because its centre isn't a grid point and
        // isn't skipped.
        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                // Skips the four grid corners, which are already in the list.
                var ring = (row == 0 || row == rows - 1) && (column == 0 || column == columns - 1);
                // True only for the middle cell when both counts are odd, since its position
                // equals the centre already added.
                var once = row * 2 == rows - 1 && column * 2 == columns - 1;
                if (ring || once) continue;

                samples.Add(new System.Numerics.Vector2(
                    -halfWidth + column * (2 * halfWidth / (columns - 1)),
                    -halfHeight + row * (2 * halfHeight / (rows - 1))));
            }
        }

        return samples;
    }

    // Within 3 cm of the hit plane; a sample with no hit (NaN) fails
    public static bool DepthOk(float depth) => System.MathF.Abs(depth) <= 0.03f;

    // How far the most forward sample sits in front of the hit point
    public static float Protrusion(System.Collections.Generic.IReadOnlyList<float> depths)
    {
        var worst = 0f;
        // Only negative depths (in front of the plane) count: depths {0.01, -0.02} give 0.02, and
        // an all-behind set gives 0.
        for (var i = 0; i < depths.Count; i++)
            worst = System.MathF.Max(worst, -depths[i]);

        return worst;
    }

    // Inside the box, with a little slack so thin boxes still count
    public static bool InBox(System.Numerics.Vector3 point,
        System.Numerics.Vector3 center, System.Numerics.Vector3 extents)
    {
        // Adds 0.1 on each axis, so a point 5 cm off a 1 cm thick panel's bounds still counts as
        // inside.
        const float thinSlack = 0.1f;
        return System.MathF.Abs(point.X - center.X) <= extents.X + thinSlack &&
               System.MathF.Abs(point.Y - center.Y) <= extents.Y + thinSlack &&
               System.MathF.Abs(point.Z - center.Z) <= extents.Z + thinSlack;
    }

    // Straight or angled panel
    public static bool IsUpright(System.Numerics.Vector3 normal) => System.MathF.Abs(normal.Y) <= 0.1f;
}

public static class FrameSettings
{
    public const int FramesPerLevel = 2;

    public const float Width = 1.25f;
    public const float MaxHeight = 1.115f;
    public const float Depth = 0.04f;
    public const float WallGap = 0.005f;

    public const float AreaWidth = 1.3f;
    public const float AreaHeight = 1.15f;
    public const float CenterHeight = 1.65f;
    public const int SampleColumns = 5;
    public const int SampleRows = 4;
    public const float MaxTiltDegrees = 1.5f;

    public const float Glossiness = 0.25f;

    public const float BorderFraction = 0.072265625f;
}
