// Stand-in for the game's valuables and grabbable objects: their data, presets, room check and prefab references.
using System.Collections.Generic;
using UnityEngine;

public partial class ValuableObject : MonoBehaviour
{
    public ValuableVolume.Type volumeType;
    public PhysAttribute physAttributePreset;
    public Value valuePreset;
}

public partial class ValuableVolume : MonoBehaviour
{
    // The size classes of valuables, smallest first.
    public enum Type
    {
        Big,
        VeryTall,
    }
}

public partial class PhysAttribute : ScriptableObject
{
    public float mass;
}

public partial class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;
}

// Where the object checks which room it is in: a box at CheckPosition (in the object's space) of currentSize.
public partial class RoomVolumeCheck : MonoBehaviour
{
    public Vector3 CheckPosition;
    public Vector3 currentSize;
    public bool inTruck;
    public bool inExtractionPoint;
}

public partial class PhysGrabObject : MonoBehaviour
{
    // The solid colliders the grab works with.
    public List<Collider> colliders = new();
    public bool grabbedLocal;
    public Vector3 rbVelocity;
    public PlayerAvatar lastPlayerGrabbing;
    public bool isPlayer;
    public bool isEnemy;
}

// Marks the box collider a grabbable object is held by.
public partial class PhysGrabObjectBoxCollider : MonoBehaviour
{
}

// A prefab known by its resource path, or held in an asset bundle.
public partial class PrefabRef
{
    public string ResourcePath;
    public Object Bundle;
}
