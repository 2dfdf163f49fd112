// Stand-in for the game's SemiFunc helpers the mimic calls: camera frustum, level points, vision mask, canvas position, held keys.
using System.Collections.Generic;
using UnityEngine;

public enum InputKey
{
    Grab,
}

public static partial class SemiFunc
{
    // A point on the floor stands on its collider's surface; a sight line ending this short of it
    // is not blocked by that surface.
    const float PointSightTolerance = 0.05f;

    // Whether the point lies in the camera's view, no farther than the distance in front of it.
    public static bool InPlayerCameraLocalFrustum(Camera camera, Vector3 point, float distance)
    {
        if (camera == null) return false;
        var viewport = camera.WorldToViewportPoint(point);
        return viewport.z > 0f && viewport.z <= distance
            && viewport.x >= 0f && viewport.x <= 1f && viewport.y >= 0f && viewport.y <= 1f;
    }

    // The level's points behind the player (the flat direction to the point makes a dot with the
    // player's facing no greater than dot), within the distance, that the player could see from
    // where they stand if they turned.
    public static List<LevelPoint> LevelPointsGetVisiblePointsBehindPlayers(float dot, float maxDistance, float height, PlayerAvatar player)
    {
        var found = new List<LevelPoint>();
        if (player == null) return found;
        Vector3 feet = player.transform.position;
        Vector3 facing = player.transform.forward;
        facing.y = 0f;
        facing = facing.normalized;
        Vector3 eye = player.PlayerVisionTarget != null && player.PlayerVisionTarget.VisionTransform != null
            ? player.PlayerVisionTarget.VisionTransform.position
            : feet;
        int obstruct = LayerMaskGetVisionObstruct().value;
        foreach (var point in LiveLevelPoints())
        {
            Vector3 at = point.transform.position;
            if (Vector3.Distance(at, feet) > maxDistance) continue;
            Vector3 toward = at - feet;
            toward.y = 0f;
            if (toward.sqrMagnitude > 1e-6f && Vector3.Dot(facing, toward.normalized) > dot) continue;
            Vector3 target = at + Vector3.up * height;
            Vector3 line = target - eye;
            float length = line.magnitude - PointSightTolerance;
            if (length > 0f && Physics.Raycast(eye, line, length, obstruct, QueryTriggerInteraction.Ignore)) continue;
            found.Add(point);
        }
        return found;
    }

    public static List<LevelPoint> LevelPointGetWithinDistance(Vector3 position, float minDistance, float maxDistance)
    {
        var found = new List<LevelPoint>();
        foreach (var point in LiveLevelPoints())
        {
            float distance = Vector3.Distance(point.transform.position, position);
            if (distance >= minDistance && distance <= maxDistance) found.Add(point);
        }
        return found;
    }

    static IEnumerable<LevelPoint> LiveLevelPoints()
    {
        foreach (var point in Object.LiveOf<LevelPoint>())
            if (point.gameObject.activeInHierarchy) yield return point;
    }

    public static LayerMask LayerMaskGetVisionObstruct()
    {
        return LayerMask.GetMask("Default", "Player", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge");
    }

    // Where a world point shows on the screen-sized canvas, from its bottom-left corner.
    public static Vector2 UIWorldToCanvasPosition(Vector3 worldPosition)
    {
        var camera = Camera.main;
        if (camera == null) return new Vector2(0f, 0f);
        var viewport = camera.WorldToViewportPoint(worldPosition);
        return new Vector2(viewport.x * camera.pixelWidth, viewport.y * camera.pixelHeight);
    }

    public static bool InputHold(InputKey key) => HeldKeys.Held.Contains(key);

    // True on the first frame that reads the key after it was pressed.
    public static bool InputDown(InputKey key)
    {
        if (!HeldKeys.Held.Contains(key) || !HeldKeys.PressedAt.TryGetValue(key, out float pressed)) return false;
        if (!HeldKeys.DownFrame.TryGetValue(key, out float frame))
        {
            if (Time.time <= pressed) return false;
            HeldKeys.DownFrame[key] = frame = Time.time;
        }
        return frame == Time.time;
    }

    // Stand-in only: the host presses or releases a key between frames.
    public static void HoldKey(InputKey key, bool held)
    {
        if (held && HeldKeys.Held.Add(key))
        {
            HeldKeys.PressedAt[key] = Time.time;
            HeldKeys.DownFrame.Remove(key);
        }
        else if (!held)
        {
            HeldKeys.Held.Remove(key);
            HeldKeys.PressedAt.Remove(key);
            HeldKeys.DownFrame.Remove(key);
        }
    }

    // The keys the host holds down, when each was pressed and the frame that first read it.
    static class HeldKeys
    {
        internal static readonly HashSet<InputKey> Held = new();
        internal static readonly Dictionary<InputKey, float> PressedAt = new();
        internal static readonly Dictionary<InputKey, float> DownFrame = new();

        static HeldKeys()
        {
            Host.WorldReset += () =>
            {
                Held.Clear();
                PressedAt.Clear();
                DownFrame.Clear();
            };
        }
    }
}
