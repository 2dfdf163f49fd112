/*
 * Sets up what the mimic acts on and then drives the local player each frame. RegisterResources
 * builds the player prefab under an inactive holder before the plug-in loads. Build then makes the
 * directors and their audio, footstep and name-tag prefabs, adds navigation to the level
 * LevelWorld made, and clones two players from the prefab, using the Photon players and voice
 * objects from VoiceWorld. It also gives the local player a controller and a camera, and hooks
 * Approach onto Program.EachFrame. Approach looks for an active object named Bot and waits for it
 * to play a sound, then turns and walks the local player towards it along the nav mesh.
 */
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;

namespace evderix.Example
{
    // What the mimic runs on: the game's directors with the level in its Main state, the local player
    // (camera on their head) in the middle room facing on along the level, a teammate who runs the mod in
    // the far room out of sight, the avatar prefab both are made from, the audio and name-tag prefabs and
    // the laugh clip. Once the mimic has spoken, the local player walks up to it and stays close.
    public static class MimicWorld
    {
        // The mimic needs 300 s of a running level, then a little while to speak and strike.
        public const float Seconds = 330f;

        /// <summary>
        /// These names become both the avatars' object names and their playerName values.
        /// </summary>
        public const string LocalName = "Ana";
        public const string TeammateName = "Bruno";
        public const string LaughName = "enemy bomb thrower - head laughing loop";

        // Where the players stand: the local player in the third room facing +x, the teammate in the fifth.
        public static readonly Vector3 LocalAt = new Vector3(24f, 0f, 0f);
        /// <summary>
        /// Room i is centred at x = 12·i, so x = 24 is the centre of the third room. x = 51 lies 3
        /// m past the fifth room's centre at 48, inside its span from 42 to 54.
        /// </summary>
        public static readonly Vector3 TeammateAt = new Vector3(51f, 0f, -4f);

        /// <summary>
        /// At Program.Frame = 0.05 s this gives 0.175 m of path per frame.
        /// </summary>
        const float WalkSpeed = 3.5f;
        /// <summary>
        /// This is a flat (xz) distance to the mimic, in metres; inside it the player only turns.
        /// </summary>
        const float KeepWithin = 2.5f;

        /// <summary>
        /// Build sets all three properties. Approach does nothing while LocalPlayer is null.
        /// </summary>
        public static PlayerAvatar LocalPlayer { get; private set; }
        public static PlayerAvatar Teammate { get; private set; }
        public static GameDirector Director { get; private set; }

        // Whether the local player walks up to the mimic once it has spoken (tests of other endings turn it off).
        public static bool WalkUp = true;

        /// <summary>
        /// RegisterResources fills this, and NewPlayer clones it, so RegisterResources has to run
        /// before Build.
        /// </summary>
        static GameObject _avatarPrefab;
        /// <summary>
        /// This caches the Bot that was found. A destroyed Bot compares equal to null.
        /// </summary>
        static GameObject _mimic;
        /// <summary>
        /// This latches true the first time any Bot audio source plays a clip. Only Build clears
        /// it.
        /// </summary>
        static bool _spoken;

        // The game's prefabs and clips, there before anything loads.
        public static void RegisterResources()
        {
            // The holder is inactive, so the avatar under it is not active in the hierarchy and
            // stays a template.
            var prefabs = new GameObject("Player Prefabs");
            prefabs.SetActive(false);
            _avatarPrefab = Avatar(prefabs.transform);
            Resources.Register("PlayerAvatar", _avatarPrefab);
            // This creates the laugh clip: 2 s at 44100 Hz, which is 88200 samples, in one
            // channel.
            Clip(LaughName, 2f);
        }

        public static void Build()
        {
            // This second inactive holder keeps the audio and name-tag prefabs out of the live
            // scene.
            var prefabs = new GameObject("Game Prefabs");
            prefabs.SetActive(false);

            var game = new GameObject("Game Director");
            Director = game.AddComponent<GameDirector>();
            // The director starts directly in Main, with no loading states before it.
            Director.currentState = GameDirector.gameState.Main;
            game.AddComponent<GameplayManager>();
            var audio = game.AddComponent<AudioManager>();
            audio.AudioDefault = SoundSource(prefabs.transform, "Audio Default");
            audio.AudioFootstep = SoundSource(prefabs.transform, "Audio Footstep");
            var materials = game.AddComponent<Materials>();
            // Footsteps resolve against the Default layer only, which is where LevelWorld's floor
            // and walls sit. The single Normal preset has three step sounds, each a 0.3 s clip at
            // volume 0.4.
            materials.LayerMask = LayerMask.GetMask("Default");
            var normal = ScriptableObject.CreateInstance<MaterialPreset>();
            normal.Type = Materials.Type.Normal;
            normal.FootstepLight = Steps("footstep light");
            normal.FootstepMedium = Steps("footstep medium");
            normal.FootstepHeavy = Steps("footstep heavy");
            materials.MaterialList.Add(normal);

            // The name-tag prefab is a RectTransform with a TextMeshProUGUI child, wired as its
            // text.
            var ui = new GameObject("World Space UI", typeof(RectTransform)).AddComponent<WorldSpaceUIParent>();
            var tag = new GameObject("Player Name", typeof(RectTransform));
            tag.transform.SetParent(prefabs.transform, false);
            var text = new GameObject("Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            text.transform.SetParent(tag.transform, false);
            tag.AddComponent<WorldSpaceUIPlayerName>().text = text;
            ui.playerNamePrefab = tag;

            // The level the graffiti world generated, with its navigation baked.
            var level = LevelGenerator.Instance;
            // This needs LevelGenerator.Instance to exist already, so Program.Main runs
            // LevelWorld.Build before this method.
            level.NavMeshSurface = level.gameObject.AddComponent<NavMeshSurface>();
            level.NavMeshReady = true;

            // The avatar view ids 1000 and 2000 stay apart from the voice views 1001 and 2001. A
            // yaw of 90° turns forward (+z) to +x, along the level. The teammate's −90° faces back
            // along −x.
            LocalPlayer = NewPlayer(VoiceWorld.Local, LocalName, 1000, VoiceWorld.LocalVoice, LocalAt, 90f);
            Teammate = NewPlayer(VoiceWorld.Teammate, TeammateName, 2000, VoiceWorld.TeammateVoice, TeammateAt, -90f);
            // Only the local player is marked local; the teammate stays a remote avatar.
            LocalPlayer.isLocal = true;

            // The path must match the nodes Avatar builds. If it does not, Find returns null and
            // GetComponent throws.
            var controller = LocalPlayer.gameObject.AddComponent<PlayerController>();
            controller.col = LocalPlayer.transform.Find("Player Avatar Controller/Collision").GetComponent<CapsuleCollider>();
            controller.playerOriginalMoveSpeed = 2.5f;
            controller.MoveSpeed = 2.5f;

            // The view from the local player's eyes.
            var eyes = new GameObject("Local Camera", typeof(Camera), typeof(PlayerLocalCamera));
            // The camera sits 1.6 m up, the same height as the head's rest position in Avatar (0.8
            // + 0.5 + 0.3).
            eyes.tag = "MainCamera";
            eyes.transform.SetParent(LocalPlayer.transform, false);
            eyes.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            LocalPlayer.localCamera = eyes.GetComponent<PlayerLocalCamera>();

            // Build clears the per-run state, so a second Build starts over. Removing the handler
            // before adding it keeps exactly one Approach subscription.
            _mimic = null;
            _spoken = false;
            WalkUp = true;
            Program.EachFrame -= Approach;
            Program.EachFrame += Approach;
        }

        // A player made from the avatar prefab, owned by the room's player, with their voice object.
        static PlayerAvatar NewPlayer(Player owner, string name, int viewId, PlayerVoiceChat voice, Vector3 at, float yaw)
        {
            // The prefab root is itself active; only its holder is not. A clone made with no
            // parent therefore lands live at the scene root.
            var avatar = Object.Instantiate(_avatarPrefab).GetComponent<PlayerAvatar>();
            avatar.name = "Player " + name;
            avatar.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
            avatar.playerName = name;
            // The owner and view id come from the caller. PlayerList gets the local player first,
            // then the teammate.
            avatar.photonView.ViewID = viewId;
            avatar.photonView.Owner = owner;
            avatar.voiceChat = voice;
            // With worldPositionStays false, the voice object keeps its local offset and moves
            // with the avatar.
            voice.transform.SetParent(avatar.transform, false);
            Director.PlayerList.Add(avatar);
            return avatar;
        }

        // After the mimic's first phrase, the local player walks to it along the floor and stays close.
        static void Approach()
        {
            // Setting WalkUp to false, or having no local player, turns the whole behaviour off.
            if (!WalkUp || LocalPlayer == null) return;
            if (_mimic == null)
            {
                // Once the Bot has spoken and is then destroyed, the search does not start again
                // and the player stays put.
                if (_spoken) return;
                // FindObjectsOfTypeAll also returns inactive objects and assets, hence the
                // activeInHierarchy check. If several match, the last one wins.
                foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
                    if (go.name == "Bot" && go.activeInHierarchy) _mimic = go;
                if (_mimic == null) return;
            }
            if (!_spoken)
            {
                // Any playing source with a clip counts as speech, whatever the clip is.
                foreach (var source in _mimic.GetComponentsInChildren<AudioSource>())
                    if (source.clip != null && source.isPlaying) _spoken = true;
                if (!_spoken) return;
            }

            var me = LocalPlayer.transform;
            var target = _mimic.transform.position;
            // Dropping y makes the player only yaw. The 1e-4 check (1 cm) keeps LookRotation away
            // from a zero vector.
            var look = target - me.position;
            look.y = 0f;
            if (look.sqrMagnitude > 1e-4f) me.rotation = Quaternion.LookRotation(look);
            // Once within 2.5 m flat, the player turns to face the Bot but does not move.
            if (look.magnitude <= KeepWithin) return;

            var path = new NavMeshPath();
            var filter = new NavMeshQueryFilter { agentTypeID = 0, areaMask = NavMesh.AllAreas };
            // If no path is found, the player stands still this frame and tries again on the next.
            if (!NavMesh.CalculatePath(me.position, target, filter, path)) return;
            var corners = path.corners;
            // corners[0] is the start point, so the walk begins at index 1. It spends the 0.175 m
            // budget leg by leg. For example, a first leg of 0.1 m is taken whole and leaves 0.075
            // m, then the next, longer leg is entered by 0.075 m. If the budget outlasts the path,
            // the player stops on the last corner.
            float step = WalkSpeed * Program.Frame;
            var at = me.position;
            for (int i = 1; i < corners.Length && step > 0f; i++)
            {
                float leg = Vector3.Distance(at, corners[i]);
                if (leg > step)
                {
                    // leg > step > 0 here, so the division is by a positive length. The move is
                    // the unit direction times the remaining step.
                    at += (corners[i] - at) / leg * step;
                    break;
                }
                at = corners[i];
                step -= leg;
            }
            // The transform is set directly; PlayerController's MoveSpeed plays no part in this
            // walk.
            me.position = at;
        }

        // The player prefab: the avatar with its body capsule, health, tumble and grabber; the visuals
        // (bones, jaw, eyes and lids, arms, grabber, a head collider) and the flashlight held at the left hand.
        static GameObject Avatar(Transform holder)
        {
            // One skin material, from the found or newly made Player Body shader, is shared by the
            // body, the head and the flashlight mesh.
            var shader = Shader.Find("Player Body") ?? new Shader("Player Body", "_Color", "_ColorOverlayAmount");
            var skin = new Material(shader) { name = "Player Body" };

            // Each component is added here and then read back into the avatar's fields below.
            var root = new GameObject("PlayerAvatar", typeof(PlayerAvatar), typeof(PhotonView), typeof(PlayerHealth),
                typeof(PlayerTumble), typeof(RoomVolumeCheck), typeof(PlayerVisionTarget), typeof(PhysGrabber));
            root.transform.SetParent(holder, false);
            var avatar = root.GetComponent<PlayerAvatar>();
            avatar.photonView = root.GetComponent<PhotonView>();
            avatar.playerHealth = root.GetComponent<PlayerHealth>();
            avatar.tumble = root.GetComponent<PlayerTumble>();
            avatar.RoomVolumeCheck = root.GetComponent<RoomVolumeCheck>();
            avatar.PlayerVisionTarget = root.GetComponent<PlayerVisionTarget>();
            // The vision point sits 1.2 m above the avatar's feet.
            avatar.PlayerVisionTarget.VisionTransform = Node(root.transform, "Vision", 0f, 1.2f, 0f);
            avatar.physGrabber = root.GetComponent<PhysGrabber>();
            avatar.physGrabber.grabRange = 4f;
            // The grabber reaches 4 m, and its mask covers Default plus the three grab-object
            // layers.
            avatar.physGrabber.mask = LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge");

            // The capsule is 1.8 m tall and centred at 0.9 m, so it spans from the feet to 1.8 m.
            // It sits on the Player layer.
            var collision = Node(Node(root.transform, "Player Avatar Controller", 0f, 0f, 0f), "Collision", 0f, 0f, 0f);
            collision.gameObject.layer = LayerMask.NameToLayer("Player");
            var capsule = collision.gameObject.AddComponent<CapsuleCollider>();
            capsule.radius = 0.4f;
            capsule.height = 1.8f;
            capsule.center = new Vector3(0f, 0.9f, 0f);

            var visuals = Node(root.transform, "Player Visuals", 0f, 0f, 0f).gameObject.AddComponent<PlayerAvatarVisuals>();
            avatar.playerAvatarVisuals = visuals;
            // The animator gets three bool parameters and no controller.
            var animator = visuals.gameObject.AddComponent<Animator>();
            animator.AddParameter("Moving", AnimatorControllerParameterType.Bool);
            animator.AddParameter("Turning", AnimatorControllerParameterType.Bool);
            animator.AddParameter("Sprinting", AnimatorControllerParameterType.Bool);
            Mesh(Node(visuals.transform, "Body", 0f, 0.6f, 0f), skin);
            // The spine chain runs top side, top up, head side, head up, head. The side/up pairs
            // split the two rotation axes, and the head comes to rest at 0.8 + 0.5 + 0.3 = 1.6 m.
            visuals.bodyTopSideTransform = Node(visuals.transform, "Body Top Side", 0f, 0.8f, 0f);
            visuals.bodyTopUpTransform = Node(visuals.bodyTopSideTransform, "Body Top Up", 0f, 0f, 0f);
            visuals.headSideTransform = Node(visuals.bodyTopUpTransform, "Head Side", 0f, 0.5f, 0f);
            visuals.headUpTransform = Node(visuals.headSideTransform, "Head Up", 0f, 0f, 0f);
            var head = Node(visuals.headUpTransform, "Head", 0f, 0.3f, 0f);
            visuals.headLookAtTransform = head;
            visuals.lookUpSpring = new SpringFloat { damping = 0.5f, speed = 20f };
            Mesh(head, skin);
            head.gameObject.layer = LayerMask.NameToLayer("Player");
            // The head gets its own 0.4 m box collider on the Player layer.
            head.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.4f, 0.4f);

            var talk = visuals.gameObject.AddComponent<PlayerAvatarTalkAnimation>();
            // The jaw hangs 0.1 m below the head and 0.1 m in front of it, and turns up to 30°.
            talk.objectToRotate = Node(head, "Jaw", 0f, -0.1f, 0.1f).gameObject;
            talk.rotationMaxAngle = 30f;

            var expression = visuals.gameObject.AddComponent<PlayerExpression>();
            // Angry closes the upper lids 20%, angles them 40° (mirrored per eye), shrinks the
            // pupils to 0.7 and tilts the head 15.
            expression.expressions.Add(Expression("Neutral", 0f, 0f, 1f, 0f));
            expression.expressions.Add(Expression("Angry", 20f, 40f, 0.7f, 15f));
            var eyes = visuals.gameObject.AddComponent<PlayerEyes>();
            // The lids sit at x = ∓0.1, the same offsets as the pupils below. The out parameters
            // fill the expression's scale and upper-lid transforms.
            expression.eyelidLeft = Eyelids(head, "Left", -0.1f, out expression.eyelidLeftScale, out expression.leftUpperEyelidRotationX, out expression.leftUpperEyeLidRotationZ);
            expression.eyelidRight = Eyelids(head, "Right", 0.1f, out expression.eyelidRightScale, out expression.rightUpperEyelidRotationX, out expression.rightUpperEyelidRotationZ);
            eyes.pupilLeft = Node(head, "Pupil Left", -0.1f, 0.05f, 0.2f);
            eyes.pupilRight = Node(head, "Pupil Right", 0.1f, 0.05f, 0.2f);

            var leftArm = visuals.gameObject.AddComponent<PlayerAvatarLeftArm>();
            // The left arm hangs 0.3 m left of the upper body. Its hand target sits 0.4 m down and
            // 0.3 m forward, and the flashlight follows it.
            leftArm.leftArmTransform = Node(visuals.bodyTopSideTransform, "Arm Left", -0.3f, 0.2f, 0f);
            leftArm.flashlightPose = new Vector3(-60f, 0f, 0f);
            leftArm.basePose = Vector3.zero;
            var hand = Node(leftArm.leftArmTransform, "Flashlight Target Client", 0f, -0.4f, 0.3f);
            var rightArm = visuals.gameObject.AddComponent<PlayerAvatarRightArm>();
            // The right arm mirrors the left at +0.3 m, and a light sits on its grabber.
            rightArm.grabberTransform = Node(Node(visuals.bodyTopSideTransform, "Arm Right", 0.3f, 0.2f, 0f), "Grabber", 0f, -0.4f, 0.3f);
            rightArm.grabberLight = rightArm.grabberTransform.gameObject.AddComponent<Light>();

            // The flashlight hangs directly under the root rather than under the hand. It reaches
            // the hand through FollowTransformClient and starts switched on.
            var flashlight = Node(root.transform, "Flashlight", 0f, 0f, 0f);
            var torch = flashlight.gameObject.AddComponent<FlashlightController>();
            var tilt = Node(flashlight, "Tilt", 0f, 0f, 0f);
            tilt.gameObject.AddComponent<FlashlightTilt>();
            torch.mesh = Mesh(Node(tilt, "Mesh", 0f, 0f, 0f), skin);
            torch.spotlight = Node(tilt, "Spotlight", 0f, 0f, 0.2f).gameObject.AddComponent<Light>();
            torch.spotlight.intensity = 2f;
            torch.FollowTransformClient = hand;
            torch.LightActive = true;
            torch.currentState = FlashlightController.State.ON;
            avatar.flashlightController = torch;
            return root;
        }

        /// <summary>
        /// worldPositionStays false makes the given x, y, z offsets relative to the parent.
        /// </summary>
        static Transform Node(Transform parent, string name, float x, float y, float z)
        {
            var node = new GameObject(name).transform;
            node.SetParent(parent, false);
            node.localPosition = new Vector3(x, y, z);
            return node;
        }

        /// <summary>
        /// Each call adds a filter and a renderer; the renderer shares the passed material.
        /// </summary>
        static MeshRenderer Mesh(Transform node, Material material)
        {
            node.gameObject.AddComponent<MeshFilter>();
            var renderer = node.gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            return renderer;
        }

        // One eye's lids: the holder, the lid object (shown only for an expression), its scale and upper lid.
        static GameObject Eyelids(Transform head, string side, float x, out Transform scale, out Transform upperX, out Transform upperZ)
        {
            // The holder sits 0.2 m in front of the head at eye height. The Lids object starts
            // inactive.
            var holder = Node(head, "Eyelids " + side, x, 0.05f, 0.2f);
            holder.gameObject.AddComponent<PlayerAvatarEyelids>();
            var lids = Node(holder, "Lids", 0f, 0f, 0f);
            lids.gameObject.SetActive(false);
            scale = Node(lids, "Scale", 0f, 0f, 0f);
            // Upper X nests under Upper Z, so the X turn applies inside the Z turn.
            upperZ = Node(scale, "Upper Z", 0f, 0f, 0f);
            upperX = Node(upperZ, "Upper X", 0f, 0f, 0f);
            return lids.gameObject;
        }

        static ExpressionSettings Expression(string name, float closed, float angle, float pupil, float tilt)
        {
            // The sign mirrors the lid angle, so Angry gives the left eye +40° and the right eye
            // −40°.
            EyeSettings Eye(float sign) => new EyeSettings { upperLidClosedPercent = closed, upperLidAngle = angle * sign, pupilSize = pupil };
            return new ExpressionSettings { expressionName = name, headTiltAmount = tilt, leftEye = Eye(1f), rightEye = Eye(-1f) };
        }

        // An audio prefab: a source with its low-pass filter and logic.
        static GameObject SoundSource(Transform holder, string name)
        {
            // playOnAwake is off, so instances of these prefabs stay silent until something plays
            // them.
            var go = new GameObject(name, typeof(AudioSource), typeof(AudioLowPassFilter), typeof(AudioLowPassLogic));
            go.transform.SetParent(holder, false);
            go.GetComponent<AudioSource>().playOnAwake = false;
            return go;
        }

        /// <summary>
        /// Each step sound is one 0.3 s silent clip, 13230 samples at 44100 Hz, played at volume
        /// 0.4.
        /// </summary>
        static Sound Steps(string name) => new Sound { Sounds = new[] { Clip(name, 0.3f) }, Volume = 0.4f };

        // A loaded clip of silence.
        static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(44100 * seconds), 1, 44100, false);
    }
}
