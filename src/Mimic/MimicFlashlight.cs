using System.Collections.Generic;
using UnityEngine;

namespace evderix.Mimic
{
    /// <summary>
    /// The flashlight, copied from the source (so its mesh and glow are the source's), placed on the source's follow target. Small-scoped: no physics, sounds or scripts.
    ///
    /// Aiming is a slerp toward what the look transform sees, clamped to a cone. The tilt transform is kept level
    /// with its parent's forward, and the hide and click transforms are reset to identity.
    /// </summary>
    internal sealed class MimicFlashlight : MonoBehaviour
    {
        /// <summary>
        /// Searched by name only when the sibling-path mapping fails.
        /// </summary>
        private const string TargetName = "Flashlight Target Client"; // the follow target's name, as fallback
        private const float AimLimit = 45f; // clamp, in degrees
        private const float AimSpeed = 10f; // the slerp
        /// <summary>
        /// Maximum raycast distance for the aim.
        /// </summary>
        private const float AimDistance = 100f; // the raycast
        private const float HeadFollowSpeed = 20f;
        private const float ArmPoseSpeed = 8f;
        /// <summary>
        /// Multiplies the base intensity, so a base of 2 becomes 7.
        /// </summary>
        private const float AllExtractionsBoost = 3.5f; // once all extraction points are completed
        private Transform _target;
        private Transform _leftArm;
        private Vector3 _flashlightPose;
        private Vector3 _basePose;
        private Vector3 _armPose;
        private float _headRotation;
        private MeshRenderer _mesh;
        private MeshRenderer _meshShadows;
        private Light _spotlight;
        private Behaviour _halo;
        private Transform _tilt;
        private FlashlightController _source;
        private bool _sourceDead;
        private bool _on;
        private float _intensity = 1f;
        private float _normalIntensity = 1f;
        private readonly List<Material> _ownMaterials = new List<Material>();

        /// <summary>The game's gates: in the main state, not the lobby, not the menu; and in the shop only when the
        /// environment allows the flashlight there.</summary>
        private static bool GameRuleOn()
        {
            GameDirector director = GameDirector.instance;
            // Any state before Main counts as off.
            if (director == null || director.currentState < GameDirector.gameState.Main)
            {
                return false;
            }
            if (SemiFunc.RunIsLobby() || SemiFunc.MenuLevel())
            {
                return false;
            }
            if (SemiFunc.RunIsShop())
            {
                // The shop is dark unless the environment explicitly allows flashlights there.
                if (EnvironmentDirector.Instance == null || !EnvironmentDirector.Instance.AmbientLightOverrideShopFlashlight)
                {
                    return false;
                }
            }
            return true;
        }

        public bool On
        {
            get { return _on; }
        }

        /// <returns>Null when there is no source flashlight.</returns>
        public static MimicFlashlight Create(PlayerAvatar source, MimicBody body, Transform parent)
        {
            FlashlightController flashlight = source.flashlightController;
            if (flashlight == null)
            {
                return null;
            }
            string why;
            // Without a place to hold the light there is no flashlight at all.
            Transform target = FindTarget(source, flashlight, body, out why);
            if (target == null)
            {
                return null;
            }

            // A copy of the source's flashlight, made under an inactive holder so nothing on it runs while it is stripped.
            GameObject holder = new GameObject("TorchHolder");
            // Because the holder is inactive, the copied scripts get no Awake or OnEnable before
            // they are destroyed.
            holder.SetActive(false);
            GameObject clone = Instantiate(flashlight.gameObject, holder.transform);
            clone.name = "Torch";
            FlashlightController sourceCopy = clone.GetComponent<FlashlightController>();
            // Own is only called with references taken from the copy's controller, so this must
            // happen before the scripts are destroyed below.
            MeshRenderer mesh = sourceCopy != null ? Own(sourceCopy.mesh, clone.transform) : null;
            MeshRenderer meshShadows = sourceCopy != null ? Own(sourceCopy.meshShadows, clone.transform) : null;
            Light spotlightCopy = sourceCopy != null ? Own(sourceCopy.spotlight, clone.transform) : null;
            Behaviour halo = sourceCopy != null ? Own(sourceCopy.halo, clone.transform) : null;
            Transform hideTransform = sourceCopy != null ? Own(sourceCopy.hideTransform, clone.transform) : null;
            Transform clickTransform = sourceCopy != null ? Own(sourceCopy.clickTransform, clone.transform) : null;
            FlashlightTilt flashlightTilt = clone.GetComponentInChildren<FlashlightTilt>(true);
            Transform tilt = flashlightTilt != null ? flashlightTilt.transform : null;

            // Scripts and colliders removed, sounds off.
            foreach (MonoBehaviour m in clone.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Destroyed at once rather than deferred, so the controller is really gone before
                // the copy is reparented and activated.
                Object.DestroyImmediate(m);
            }
            foreach (Collider cl in clone.GetComponentsInChildren<Collider>(true))
            {
                Object.DestroyImmediate(cl);
            }
            foreach (AudioSource audio in clone.GetComponentsInChildren<AudioSource>(true))
            {
                audio.enabled = false; // (the click noise would play from this object)
            }
            // "Triggers" may not exist: then "Default".
            int layer = LayerMask.NameToLayer("Triggers");
            if (layer < 0)
            {
                // Layer 0 is Default.
                layer = 0;
            }
            foreach (Transform t in clone.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = layer;
            }

            // The copy may be posed as the source left it: back to the prefab's base pose.
            ResetToPrefab(clone.transform);
            // The hide and click transforms back to identity, whatever state the source left them in.
            if (hideTransform != null)
            {
                hideTransform.localPosition = Vector3.zero;
                hideTransform.localRotation = Quaternion.identity;
            }
            if (clickTransform != null)
            {
                clickTransform.localRotation = Quaternion.identity;
            }

            MimicFlashlight copy = clone.AddComponent<MimicFlashlight>();
            // The copied renderers would otherwise share the source's materials, so any change to
            // them would show on the player's light too.
            foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = renderer.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null)
                    {
                        continue;
                    }
                    mats[i] = new Material(mats[i]); // never the source's shared materials
                    // Tracked so OnDestroy frees these copies, which would otherwise outlive the
                    // object.
                    copy._ownMaterials.Add(mats[i]);
                }
                renderer.sharedMaterials = mats;
            }
            copy._target = target;
            copy._leftArm = body.LeftArm;
            copy._flashlightPose = body.LeftArmFlashlightPose;
            copy._basePose = body.LeftArmBasePose;
            copy._mesh = mesh;
            copy._meshShadows = meshShadows;
            copy._spotlight = spotlightCopy;
            copy._halo = halo;
            copy._tilt = tilt;
            copy._source = flashlight;
            // Decided once at creation and never updated afterward.
            copy._sourceDead = source.deadSet || source.isDisabled;
            // The NormalIntensity call assigns how; StartIntensity takes the same variable by
            // reference.
            copy._normalIntensity = NormalIntensity(flashlight, spotlightCopy, out string how);
            copy._intensity = StartIntensity(flashlight, copy._sourceDead, copy._normalIntensity, ref how);
            // Setting the parent activates the copy under a live parent; the holder is no longer
            // needed after that.
            clone.transform.SetParent(parent, false);
            Object.Destroy(holder);
            copy._on = GameRuleOn();
            // The arm starts in its final pose, so there is no ease-in on the first frame.
            copy._armPose = copy._on ? copy._flashlightPose : copy._basePose;
            copy.Apply(copy._on);
            copy.Follow();
            return copy;
        }

        private static T Own<T>(T part, Transform cloneRoot) where T : Component
        {
            if (part == null)
            {
                return null;
            }
            // A part outside the copy is dropped, so this object never disables the source's
            // renderers or light.
            return part.transform.IsChildOf(cloneRoot) ? part : null;
        }

        public void Tick(Transform look, float headPitch, float deltaTime)
        {
            if (_target == null)
            {
                return;
            }

            // The game rule, every frame.
            bool on = GameRuleOn();
            if (on != _on)
            {
                _on = on;
                // Apply runs only when the rule changes, not on every frame.
                Apply(on);
            }

            // The left arm eases toward its flashlight or base pose, and turns with half the head pitch.
            if (_leftArm != null)
            {
                // The lerp factor grows with deltaTime; a step of 1/20 second or longer snaps the
                // value straight to the target.
                _headRotation = Mathf.Lerp(_headRotation, headPitch * 0.5f, HeadFollowSpeed * deltaTime);
                _armPose = Vector3.Lerp(_armPose, on ? _flashlightPose : _basePose, ArmPoseSpeed * deltaTime);
                // Subtracting from the y angle turns the arm against half the head pitch.
                _leftArm.localEulerAngles = new Vector3(_armPose.x, _armPose.y - _headRotation, _armPose.z);
            }

            Follow();

            // Aim, at the source's intensity.
            if (_spotlight != null)
            {
                Aim(look, deltaTime);
                UpdateIntensity();
                _spotlight.intensity = _intensity;
            }
        }

        /// <summary>Our duplicated materials are destroyed with us.</summary>
        private void OnDestroy()
        {
            foreach (Material material in _ownMaterials)
            {
                if (material != null)
                {
                    Destroy(material);
                }
            }
            _ownMaterials.Clear();
        }

        /// <summary>Mesh, shadow mesh, spotlight, halo: all on or all off.</summary>
        private void Apply(bool on)
        {
            if (_mesh != null)
            {
                _mesh.enabled = on;
            }
            if (_meshShadows != null)
            {
                _meshShadows.enabled = on;
            }
            if (_spotlight != null)
            {
                _spotlight.enabled = on;
            }
            if (_halo != null)
            {
                _halo.enabled = on;
            }
        }

        private void Follow()
        {
            Transform tf = transform;
            tf.SetPositionAndRotation(_target.position, _target.rotation);
            // A scale of zero hides the light even if a renderer stays enabled.
            tf.localScale = _target.localScale * (_on ? 1f : 0f); // shrunk away when off
            if (_meshShadows != null)
            {
                Transform shadows = _meshShadows.transform;
                shadows.SetPositionAndRotation(_target.position, _target.rotation);
                if (_mesh != null)
                {
                    // The shadow mesh is kept at the visible mesh's scale, so the two never differ
                    // in size.
                    shadows.localScale = _mesh.transform.localScale;
                }
            }

            if (_tilt != null && _tilt.parent != null)
            {
                // Keeps the tilt node level with the parent's forward, whatever the parent's roll.
                _tilt.rotation = Quaternion.LookRotation(_tilt.parent.forward, Vector3.up);
            }
        }

        private void Aim(Transform look, float deltaTime)
        {
            Transform light = _spotlight.transform;
            // Current aim is the parent's forward, falling back to this object's forward.
            Vector3 current = light.parent != null ? light.parent.forward : transform.forward;
            Vector3 from = look.position;
            Vector3 desired = (Physics.Raycast(from, look.forward, out RaycastHit hit, AimDistance, MimicBrain.VisionMask, QueryTriggerInteraction.Ignore)
                ? hit.point
                : from + look.forward * AimDistance) - light.position;
            // A near-zero vector would make LookRotation invalid, so the current forward is kept
            // instead.
            if (desired.sqrMagnitude < 0.0001f)
            {
                desired = current;
            }
            if (Vector3.Angle(current, desired) > AimLimit)
            {
                // Limits the turn to a 45 degree cone around the current aim. For example, a
                // target 80 degrees off is aimed at 45.
                desired = Vector3.RotateTowards(current, desired, AimLimit * Mathf.Deg2Rad, 0f);
            }
            // The slerp factor is 10 times deltaTime, which reaches 1 at a step of a tenth of a
            // second.
            light.rotation = Quaternion.Slerp(light.rotation, Quaternion.LookRotation(desired), deltaTime * AimSpeed);
        }

        /// <summary>
        /// One step of the intensity: the source's live spotlight value while it is on; a dead source holds the base level,
        /// boosted once all extraction points are completed.
        /// </summary>
        private void UpdateIntensity()
        {
            if (_sourceDead)
            {
                // This runs on every tick, so a boost earned later in the round also reaches a
                // dead source.
                _intensity = Boosted(_normalIntensity); // dead: the base level
                return;
            }
            FlashlightController light = _source;
            if (light == null || !light.LightActive || light.currentState != FlashlightController.State.ON)
            {
                // While the source is off or missing, the level is left as it was.
                return; // only while the source is on: otherwise the last level is held
            }
            Light sourceLight = light.spotlight;
            if (sourceLight != null && sourceLight.enabled)
            {
                _intensity = sourceLight.intensity;
            }
        }

        /// <summary>The first level: a live, lit source's current value, otherwise the boosted base.</summary>
        private static float StartIntensity(FlashlightController source, bool sourceDead, float normal, ref string how)
        {
            if (!sourceDead && source.LightActive && source.currentState == FlashlightController.State.ON
                && source.spotlight != null && source.spotlight.enabled)
            {
                return source.spotlight.intensity;
            }
            return Boosted(normal);
        }

        /// <summary>The light-on curve's value at one, else the copied spotlight's intensity, else 1: the base, never zero.</summary>
        private static float NormalIntensity(FlashlightController source, Light copy, out string how)
        {
            how = "";
            AnimationCurve curve = source.lightOnCurve;
            if (curve != null && curve.length > 0)
            {
                float atOne = curve.Evaluate(1f);
                // Zero or a negative value falls through to the copy's intensity.
                if (atOne > 0f)
                {
                    return atOne;
                }
            }
            return copy != null && copy.intensity > 0f ? copy.intensity : 1f;
        }

        private static float Boosted(float intensity)
        {
            return RoundDirector.instance != null && RoundDirector.instance.allExtractionPointsCompleted
                ? intensity * AllExtractionsBoost
                : intensity;
        }

        /// <summary>The source's follow target mirrored under our root by sibling path; "Flashlight Target Client" by name as fallback.</summary>
        private static Transform FindTarget(PlayerAvatar source, FlashlightController controller, MimicBody body, out string how)
        {
            how = "";
            Transform mapped = controller.FollowTransformClient;
            if (mapped != null && source.playerAvatarVisuals != null)
            {
                Transform stockRoot = source.playerAvatarVisuals.transform;
                List<int> path = new List<int>();
                Transform t = mapped;
                // Sibling indices are recorded from the target up to the visuals root, leaf first.
                for (; t != null && t != stockRoot; t = t.parent)
                {
                    path.Add(t.GetSiblingIndex());
                }
                // If the walk ran out before reaching the root, the target is not under the
                // visuals and the path is unusable.
                if (t == stockRoot)
                {
                    Transform w = body.transform;
                    for (int i = path.Count - 1; i >= 0 && w != null; i--)
                    {
                        // Walking from the root down; any index past the child count ends the walk
                        // with null.
                        w = path[i] < w.childCount ? w.GetChild(path[i]) : null;
                    }
                    // Requiring the same name guards against a hierarchy where the sibling order
                    // differs.
                    if (w != null && w.name == mapped.name)
                    {
                        return w;
                    }
                }
            }
            return FindDeep(body.transform, TargetName);
        }

        private static Transform FindDeep(Transform root, string name)
        {
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            {
                if (child.name == name)
                {
                    return child;
                }
            }
            return null;
        }

        /// <summary>Every node's local position, rotation and scale, from the same named child of the avatar prefab's "Flashlight"; returns how many nodes were reset.</summary>
        private static int ResetToPrefab(Transform cloneRoot)
        {
            GameObject prefab = Resources.Load<GameObject>("PlayerAvatar");
            // Without the prefab or its "Flashlight" child, nothing is reset and 0 is returned.
            Transform reference = prefab != null ? prefab.transform.Find("Flashlight") : null;
            return reference != null ? ResetNode(cloneRoot, reference) : 0;
        }

        private static int ResetNode(Transform node, Transform reference)
        {
            node.localPosition = reference.localPosition;
            node.localRotation = reference.localRotation;
            node.localScale = reference.localScale;
            int checkedCount = 1;
            foreach (Transform child in node)
            {
                // A child with no same-named match in the prefab keeps its current pose, and
                // neither it nor its children are reset or counted.
                Transform match = reference.Find(child.name);
                if (match != null)
                {
                    checkedCount += ResetNode(child, match);
                }
            }
            return checkedCount;
        }
    }
}
