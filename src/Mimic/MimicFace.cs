/*
 * Drives the clone's eyes and head tilt toward an angry expression taken from the source avatar's
 * expression settings. Read finds the angry entry by name, else at index 1, and pairs each eye's
 * default and angry poses. It keeps only bone references that lie strictly under the clone root,
 * and returns null when the setup can't be used. After BeginAngry, each frame Step advances the
 * fade, the per-eye springs and the tilt spring, then Apply writes the stepped values onto the
 * bones. Step and Apply do nothing before BeginAngry, and the pitch offsets read the tilt value
 * that Step last produced.
 */
using System;
using System.Collections.Generic;
using evderix.Mimic.Logic;
using UnityEngine;

namespace evderix.Mimic
{
    /// <summary>
    /// The mimic's angry face: the source's "angry" expression layer, applied to the eye bones of our own clone.
    /// Reads the source's setup only (its "angry" index, its lid nodes); the nodes it moves are the clone's.
    /// </summary>
    internal sealed class MimicFace
    {
        private const string AngryName = "angry";
        /// <summary>
        /// Read uses this only after checking that the list has at least two entries, so index 1 is
        /// always in range.
        /// </summary>
        private const int AngryKeyIndex = 1;

        // Lid springs: damping 0.5, speed 20, lid scale target 1.
        private const float LidSpringDamping = 0.5f;
        private const float LidSpringSpeed = 20f;
        /// <summary>
        /// The lid scale spring always steps toward this value, whatever the fade mix is.
        /// </summary>
        private const float LidsScaleTarget = 1f;
        // Pupil scale clamp.
        private const float PupilMin = 0.25f;
        /// <summary>
        /// ApplyEye clamps only the scale it writes; the pupil spring value itself stays unclamped.
        /// </summary>
        private const float PupilMax = 2.5f;
        /// <summary>
        /// Added as velocity to the tilt spring once, in BeginAngry.
        /// </summary>
        private const float HeadTiltImpulse = 50f;

        // Head tilt shared down the body: head 0.5, body 0.25.
        private const float HeadShare = 0.5f;
        /// <summary>
        /// Example: a tilt of 20 degrees gives a head offset of 10 and a body bone offset of 5.
        /// </summary>
        private const float BodyShare = 0.25f;

        private readonly Eye _left;
        private readonly Eye _right;
        /// <summary>
        /// Eyelid holder transforms under the clone; Apply realigns their roll each frame.
        /// </summary>
        private readonly List<Transform> _rollNodes;

        /// <summary>What we applied, for logging.</summary>
        private readonly string _angryName;
        private readonly int _angryIndex;
        /// <summary>
        /// The target of the tilt spring, taken from the angry expression's headTiltAmount.
        /// </summary>
        private readonly float _headTilt;

        /// <summary>
        /// Null when the visuals have no look-up spring; Step then uses _headTilt directly, with no
        /// easing.
        /// </summary>
        private readonly GameSpring _tilt;
        /// <summary>
        /// The last tilt value from Step. It stays 0 until the first Step after BeginAngry, so both
        /// pitch offsets are 0 until then.
        /// </summary>
        private float _tiltNow;

        /// <summary>The fade between the two expressions: 0 = the default expression, 1 = the angry one. Lerps every eye value.</summary>
        private readonly ExpressionFade _fade = new ExpressionFade();

        /// <summary>Where the fade is, between 0 and 1.</summary>
        public float Mix
        {
            get { return _fade.Mix; }
        }

        private float _angryTime;

        public bool Angry { get; private set; }

        /// <summary>
        /// This frame's head pitch, in degrees. Zero at rest, so the mimic's reach toward its target is unchanged then.
        /// </summary>
        public float HeadPitchOffset
        {
            get { return _tiltNow * HeadShare; }
        }

        /// <summary>
        /// One body bone's share of the pitch.
        /// </summary>
        public float BodyPitchOffset
        {
            get { return _tiltNow * BodyShare; }
        }

        private MimicFace(Eye left, Eye right, List<Transform> rollNodes, string angryName, int angryIndex, float headTilt, GameSpring tilt)
        {
            _left = left;
            _right = right;
            _rollNodes = rollNodes;
            _angryName = angryName;
            _angryIndex = angryIndex;
            _headTilt = headTilt;
            _tilt = tilt;
        }

        /// <summary>
        /// Finds the angry layer, and returns null (default face) when the setup doesn't match.
        /// ("angry", or index 1, plus the default one besides.)
        /// </summary>
        public static MimicFace Read(Transform cloneRoot, PlayerExpression expression, PlayerEyes eyes, PlayerAvatarVisuals visuals)
        {
            if (expression == null)
            {
                return null;
            }
            List<ExpressionSettings> list = expression.expressions;
            // The default expression must sit at index 0, so at least two entries are needed.
            if (list == null || list.Count <= 1)
            {
                return null; // only the default expression; no angry one to show
            }
            int angryIndex = -1;
            // The first entry whose trimmed name matches case-insensitively wins; for example, "
            // Angry " at index 3 gives index 3.
            for (int i = 0; i < list.Count; i++)
            {
                string name = list[i]?.expressionName;
                if (name != null && string.Equals(name.Trim(), AngryName, StringComparison.OrdinalIgnoreCase))
                {
                    angryIndex = i;
                    break;
                }
            }
            if (angryIndex < 0)
            {
                // Some avatars name the angry layer differently; index 1 is used then.
                angryIndex = AngryKeyIndex;
            }
            // Index 0 is taken as the default pose that the fade starts from.
            ExpressionSettings def = list[0];
            ExpressionSettings ang = list[angryIndex];

            // Both eyes' settings are needed on both expressions; without them Read returns null
            // rather than a half-built face.
            if (def?.leftEye == null || def.rightEye == null || ang?.leftEye == null || ang.rightEye == null)
            {
                return null; // what we can move, missing from an avatar
            }

            // Own the nodes: only those under cloneRoot are used.
            List<string> missing = new List<string>();
            // Each bone goes through Own, so a missing or foreign bone is left null. ApplyEye
            // skips null bones, so a face can still be returned with only some bones movable.
            Eye left = new Eye
            {
                Lids = OwnObject(expression.eyelidLeft, cloneRoot, "eyelidLeft", missing),
                LidsScale = Own(expression.eyelidLeftScale, cloneRoot, "eyelidLeftScale", missing),
                UpperX = Own(expression.leftUpperEyelidRotationX, cloneRoot, "leftUpperEyelidRotationX", missing),
                UpperZ = Own(expression.leftUpperEyeLidRotationZ, cloneRoot, "leftUpperEyeLidRotationZ", missing),
                LowerX = Own(expression.leftLowerEyelidRotationX, cloneRoot, "leftLowerEyelidRotationX", missing),
                LowerZ = Own(expression.leftLowerEyelidRotationZ, cloneRoot, "leftLowerEyelidRotationZ", missing),
                Pupil = Own(eyes != null ? eyes.pupilLeft : null, cloneRoot, "PlayerEyes.pupilLeft", missing),
                Neutral = EyePose.From(def.leftEye),
                Angry = EyePose.From(ang.leftEye)
            };
            Eye right = new Eye
            {
                Lids = OwnObject(expression.eyelidRight, cloneRoot, "eyelidRight", missing),
                LidsScale = Own(expression.eyelidRightScale, cloneRoot, "eyelidRightScale", missing),
                UpperX = Own(expression.rightUpperEyelidRotationX, cloneRoot, "rightUpperEyelidRotationX", missing),
                UpperZ = Own(expression.rightUpperEyelidRotationZ, cloneRoot, "rightUpperEyelidRotationZ", missing),
                LowerX = Own(expression.rightLowerEyelidRotationX, cloneRoot, "rightLowerEyelidRotationX", missing),
                LowerZ = Own(expression.rightLowerEyelidRotationZ, cloneRoot, "rightLowerEyelidRotationZ", missing),
                Pupil = Own(eyes != null ? eyes.pupilRight : null, cloneRoot, "PlayerEyes.pupilRight", missing),
                Neutral = EyePose.From(def.rightEye),
                Angry = EyePose.From(ang.rightEye)
            };

            List<Transform> rollNodes = new List<Transform>();
            // Inactive holders are included here; Apply skips any holder that is inactive at the
            // time it runs.
            foreach (PlayerAvatarEyelids holder in cloneRoot.GetComponentsInChildren<PlayerAvatarEyelids>(true))
            {
                Transform node = Own(holder.transform, cloneRoot, "PlayerAvatarEyelids", missing);
                if (node != null)
                {
                    rollNodes.Add(node);
                }
            }
            SpringFloat lookUpSpring = visuals != null ? visuals.lookUpSpring : null;
            // The tilt spring copies the damping and speed of the source's look-up spring.
            GameSpring tilt = lookUpSpring != null ? new GameSpring(lookUpSpring.damping, lookUpSpring.speed, 0f) : null;
            // "?" stands in for a missing expression name.
            return new MimicFace(left, right, rollNodes, ang.expressionName ?? "?", angryIndex, ang.headTiltAmount, tilt);
        }

        private static Transform Own(Transform node, Transform cloneRoot, string what, List<string> missing)
        {
            if (node == null)
            {
                missing.Add(what);
                return null;
            }
            // Rejects the root itself and anything outside the clone, so the source avatar's bones
            // are never written.
            if (node == cloneRoot || !node.IsChildOf(cloneRoot))
            {
                missing.Add(what);
                return null;
            }
            return node;
        }

        private static GameObject OwnObject(GameObject target, Transform cloneRoot, string what, List<string> missing)
        {
            Transform node = Own(target != null ? target.transform : null, cloneRoot, what, missing);
            return node != null ? node.gameObject : null;
        }

        /// <summary>Starts the angry face: the lid objects on, angry time from zero, a nudge onto the head tilt spring.</summary>
        public void BeginAngry()
        {
            // Repeated calls return here, so the time reset, lid activation and tilt impulse
            // happen once per face.
            if (Angry)
            {
                return;
            }
            Angry = true;
            _angryTime = 0f;
            if (_left.Lids != null)
            {
                _left.Lids.SetActive(true);
            }
            if (_right.Lids != null)
            {
                _right.Lids.SetActive(true);
            }
            if (_tilt != null)
            {
                _tilt.AddVelocity(HeadTiltImpulse);
            }
        }

        /// <summary>
        /// One frame of the angry expression: the fade between the two layers, and six springs per eye.
        /// </summary>
        public void Step(float deltaTime)
        {
            // A zero or negative delta returns at once, so the fade, springs and tilt never step
            // backwards or stall on a zero step.
            if (!Angry || deltaTime <= 0f)
            {
                return;
            }
            _angryTime += deltaTime;
            // The fade's mix, between 0 and 1, weights the angry pose against the default pose for
            // both eyes.
            float mix = _fade.Step(deltaTime);
            StepEye(_left, mix, deltaTime);
            StepEye(_right, mix, deltaTime);
            // Without a spring, the pitch jumps straight to the full headTiltAmount on the first
            // Step.
            _tiltNow = _tilt != null ? _tilt.Step(_headTilt, deltaTime) : _headTilt;
        }

        private static void StepEye(Eye eye, float mix, float deltaTime)
        {
            // Example: neutral UpperX 0, angry 40 and mix 0.25 give a target of 10. The springs
            // then ease the stored values toward that target rather than setting it outright.
            EyePose a = EyePose.Lerp(eye.Neutral, eye.Angry, mix);
            // The scale spring ignores the mix and always heads for LidsScaleTarget.
            eye.ScaleNow = eye.Scale.Step(LidsScaleTarget, deltaTime);
            eye.UpperXNow = eye.UpperXSpring.Step(a.UpperX, deltaTime);
            eye.LowerXNow = eye.LowerXSpring.Step(a.LowerX, deltaTime);
            eye.UpperZNow = eye.UpperZSpring.Step(a.UpperZ, deltaTime);
            eye.LowerZNow = eye.LowerZSpring.Step(a.LowerZ, deltaTime);
            eye.PupilNow = eye.PupilSpring.Step(a.Pupil, deltaTime);
        }

        /// <summary>
        /// Writes the stepped values onto the eye bones, then turns each active eyelid holder's roll to the body root's up.
        /// </summary>
        public void Apply(Transform bodyRoot)
        {
            if (!Angry)
            {
                return;
            }
            ApplyEye(_left);
            ApplyEye(_right);
            foreach (Transform eyelids in _rollNodes)
            {
                // Holders that are destroyed or inactive in the hierarchy are left untouched.
                if (eyelids == null || !eyelids.gameObject.activeInHierarchy)
                {
                    continue;
                }
                // The original X and Y angles are saved so that only the roll changes.
                Quaternion original = eyelids.localRotation;
                // This rotation faces the node's world forward with the body root's up, and is
                // assigned as the local rotation. Only its Z angle is used on the next line.
                eyelids.localRotation = Quaternion.LookRotation(eyelids.forward, bodyRoot.up);
                // X and Y come back from the saved rotation and Z from the look rotation, so the
                // holder turns only about its roll axis.
                eyelids.localRotation = Quaternion.Euler(original.eulerAngles.x, original.eulerAngles.y, eyelids.localRotation.eulerAngles.z);
            }
        }

        private static void ApplyEye(Eye eye)
        {
            if (eye.LidsScale != null)
            {
                // ScaleNow is applied uniformly on all three axes.
                eye.LidsScale.localScale = new Vector3(eye.ScaleNow, eye.ScaleNow, eye.ScaleNow);
            }
            if (eye.UpperX != null)
            {
                // X bones get only an X angle and Z bones only a Z angle; each overwrites the
                // bone's whole local rotation, so its other axes become 0.
                eye.UpperX.localRotation = Quaternion.Euler(eye.UpperXNow, 0f, 0f);
            }
            if (eye.LowerX != null)
            {
                eye.LowerX.localRotation = Quaternion.Euler(eye.LowerXNow, 0f, 0f);
            }
            if (eye.UpperZ != null)
            {
                eye.UpperZ.localRotation = Quaternion.Euler(0f, 0f, eye.UpperZNow);
            }
            if (eye.LowerZ != null)
            {
                eye.LowerZ.localRotation = Quaternion.Euler(0f, 0f, eye.LowerZNow);
            }
            if (eye.Pupil != null)
            {
                // Example: a PupilNow of 3 writes scale 2.5, and 0.1 writes 0.25.
                eye.Pupil.localScale = Vector3.one * Mathf.Clamp(eye.PupilNow, PupilMin, PupilMax);
            }
        }

        public string Summary()
        {
            return "";
        }

        /// <summary>
        /// One eye's five target values: two lid X rotations, two lid Z rotations and the pupil
        /// scale.
        /// </summary>
        private struct EyePose
        {
            public float UpperX;
            public float LowerX;
            public float UpperZ;
            public float LowerZ;
            public float Pupil;

            /// <summary>
            /// The closed percentages feed the X rotations and the angles feed the Z rotations;
            /// ApplyEye uses both directly as degrees.
            /// </summary>
            public static EyePose From(EyeSettings eye)
            {
                return new EyePose
                {
                    UpperX = eye.upperLidClosedPercent,
                    LowerX = eye.lowerLidClosedPercent,
                    UpperZ = eye.upperLidAngle,
                    LowerZ = eye.lowerLidAngle,
                    Pupil = eye.pupilSize
                };
            }

            /// <summary>
            /// A straight per-field lerp with no clamp on t; the fade keeps t between 0 and 1.
            /// </summary>
            public static EyePose Lerp(EyePose a, EyePose b, float t)
            {
                return new EyePose
                {
                    UpperX = a.UpperX + (b.UpperX - a.UpperX) * t,
                    LowerX = a.LowerX + (b.LowerX - a.LowerX) * t,
                    UpperZ = a.UpperZ + (b.UpperZ - a.UpperZ) * t,
                    LowerZ = a.LowerZ + (b.LowerZ - a.LowerZ) * t,
                    Pupil = a.Pupil + (b.Pupil - a.Pupil) * t
                };
            }
        }

        /// <summary>
        /// The per-eye state: the bones it owns, its two poses, its springs and the values they
        /// last produced. Each eye has its own springs, so left and right ease independently.
        /// </summary>
        private sealed class Eye
        {
            public GameObject Lids;
            public Transform LidsScale;
            public Transform UpperX;
            public Transform UpperZ;
            public Transform LowerX;
            public Transform LowerZ;
            public Transform Pupil;
            public EyePose Neutral;
            public EyePose Angry;
            public float ScaleNow;
            public float UpperXNow;
            public float LowerXNow;
            public float UpperZNow;
            public float LowerZNow;
            public float PupilNow;
            /// <summary>
            /// There are six separate springs, one for each value that StepEye advances.
            /// </summary>
            public readonly GameSpring Scale = new GameSpring(LidSpringDamping, LidSpringSpeed, 0f);
            public readonly GameSpring UpperXSpring = new GameSpring(LidSpringDamping, LidSpringSpeed, 0f);
            public readonly GameSpring LowerXSpring = new GameSpring(LidSpringDamping, LidSpringSpeed, 0f);
            public readonly GameSpring UpperZSpring = new GameSpring(LidSpringDamping, LidSpringSpeed, 0f);
            public readonly GameSpring LowerZSpring = new GameSpring(LidSpringDamping, LidSpringSpeed, 0f);
            public readonly GameSpring PupilSpring = new GameSpring(LidSpringDamping, LidSpringSpeed, 0f);
            public int Found
            {
                get
                {
                    return (Lids != null ? 1 : 0) + (LidsScale != null ? 1 : 0) + (UpperX != null ? 1 : 0)
                           + (UpperZ != null ? 1 : 0) + (LowerX != null ? 1 : 0) + (LowerZ != null ? 1 : 0) + (Pupil != null ? 1 : 0);
                }
            }
        }
    }
}
