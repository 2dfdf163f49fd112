// Stand-in for the game's flashlight: the controller's parts and light state, and the tilt node of its model.
using UnityEngine;

public partial class FlashlightController : MonoBehaviour
{
    public enum State
    {
        Hidden,
        ON,
    }

    public MeshRenderer mesh;
    public MeshRenderer meshShadows;
    public Light spotlight;
    // The glow around the lamp.
    public Behaviour halo;
    public Transform hideTransform;
    public Transform clickTransform;
    // The point on the player's hand the flashlight is held at.
    public Transform FollowTransformClient;
    // The intensity over the switch-on time; its value at 1 is the lamp's full strength.
    public AnimationCurve lightOnCurve;
    public bool LightActive;
    public State currentState = State.Hidden;
}

// Keeps the flashlight model level; only its transform is used.
public partial class FlashlightTilt : MonoBehaviour
{
}
