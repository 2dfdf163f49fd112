// Stand-in for the game's player avatar and its parts: visuals and bones, face, health, tumble, controller, grabber, camera.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public partial class PlayerAvatar : MonoBehaviour
{
    public bool isLocal;
    public bool isDisabled;
    public bool deadSet;
    public string playerName;
    public PhotonView photonView;
    public RoomVolumeCheck RoomVolumeCheck;
    public PlayerVisionTarget PlayerVisionTarget;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public PlayerVoiceChat voiceChat;
    public FlashlightController flashlightController;
    public PlayerLocalCamera localCamera;
    public PhysGrabber physGrabber;
}

// The point others look at when they check whether this player is in view.
public partial class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

// The player's drawn body: the bones the head and torso turn with.
public partial class PlayerAvatarVisuals : MonoBehaviour
{
    public Transform headLookAtTransform;
    public Transform headSideTransform;
    public Transform headUpTransform;
    public Transform bodyTopSideTransform;
    public Transform bodyTopUpTransform;
    public SpringFloat lookUpSpring;
}

[Serializable]
public partial class SpringFloat
{
    public float damping;
    public float speed;
}

public partial class PlayerAvatarLeftArm : MonoBehaviour
{
    public Transform leftArmTransform;
    public Vector3 flashlightPose;
    public Vector3 basePose;
}

public partial class PlayerAvatarRightArm : MonoBehaviour
{
    public Transform grabberTransform;
    public Transform grabberClawParent;
    public Transform grabberOrb;
    public List<GameObject> grabberOrbSpheres = new();
    public Light grabberLight;
}

// Moves the jaw while the player talks.
public partial class PlayerAvatarTalkAnimation : MonoBehaviour
{
    public GameObject objectToRotate;
    public float rotationMaxAngle;
}

// The eyelid holder of one eye.
public partial class PlayerAvatarEyelids : MonoBehaviour
{
}

public partial class PlayerExpression : MonoBehaviour
{
    public List<ExpressionSettings> expressions = new();
    public GameObject eyelidLeft;
    public GameObject eyelidRight;
    public Transform eyelidLeftScale;
    public Transform eyelidRightScale;
    public Transform leftUpperEyelidRotationX;
    public Transform leftUpperEyeLidRotationZ;
    public Transform leftLowerEyelidRotationX;
    public Transform leftLowerEyelidRotationZ;
    public Transform rightUpperEyelidRotationX;
    public Transform rightUpperEyelidRotationZ;
    public Transform rightLowerEyelidRotationX;
    public Transform rightLowerEyelidRotationZ;
}

[Serializable]
public partial class ExpressionSettings
{
    public string expressionName;
    public float headTiltAmount;
    public EyeSettings leftEye;
    public EyeSettings rightEye;
}

[Serializable]
public partial class EyeSettings
{
    public float upperLidClosedPercent;
    public float lowerLidClosedPercent;
    public float upperLidAngle;
    public float lowerLidAngle;
    public float pupilSize = 1f;
}

public partial class PlayerEyes : MonoBehaviour
{
    public Transform pupilLeft;
    public Transform pupilRight;
}

// A worn cosmetic; its lights stay on while it is shown.
public partial class Cosmetic : MonoBehaviour
{
}

public partial class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public Material healthMaterial;
    public Gradient healthMaterialColor;

    public void Hurt(int damage, bool savingGrace, int enemyIndex, bool hurtByPlayer)
    {
        if (damage <= 0) return;
        health = Math.Max(0, health - damage);
        var player = GetComponentInParent<PlayerAvatar>();
        string who = player != null ? player.playerName : name;
        Console.WriteLine($"[Hurt] {who} takes {damage} damage, health {health}");
        if (health == 0 && player != null) player.deadSet = true;
    }
}

public partial class PlayerTumble : MonoBehaviour
{
    public bool isTumbling;

    public void TumbleRequest(bool isTumbling, bool playerInput)
    {
        this.isTumbling = isTumbling;
    }

    public void TumbleForce(Vector3 force)
    {
        if (!isTumbling) return;
        var player = GetComponentInParent<PlayerAvatar>();
        string who = player != null ? player.playerName : name;
        Console.WriteLine($"[Tumble] {who} tumbles, pushed {force}");
    }
}

// The local player's movement.
public partial class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    public Collider col;
    public float playerOriginalMoveSpeed;
    public float MoveSpeed;

    void Awake()
    {
        instance = this;
    }
}

// The local player's grab beam.
public partial class PhysGrabber : MonoBehaviour
{
    public bool grabbed;
    public float grabRange;
    public LayerMask mask;
}

// The local player's camera rig; its transform is where the view is aimed from.
public partial class PlayerLocalCamera : MonoBehaviour
{
    public Transform GetOverrideTransform() => transform;
}
