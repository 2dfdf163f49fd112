// Stand-in for the game's hurt colliders, enemies and gun bullets.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

// Hurts what its collider touches; it remembers who caused it.
public partial class HurtCollider : MonoBehaviour
{
    public bool detectionOnly;
    public bool deathPit;
    public Enemy enemyHost;
    public PlayerAvatar playerCausingHurt;
    public PlayerAvatar playerCausingHurtOverride;
    public PhysGrabObject parentPhysGrabObject;
}

public partial class Enemy : MonoBehaviour
{
}

// A fired bullet: from where it is to where it hit.
public partial class ItemGunBullet : MonoBehaviour
{
    public Vector3 hitPosition;

    // Patched by the plug-in, so never inlined.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateAll()
    {
        Console.WriteLine($"[Shot] bullet from {transform.position} to {hitPosition}");
    }
}
