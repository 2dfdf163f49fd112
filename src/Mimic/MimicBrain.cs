/*
 * Runs one monster on the local machine that wears an imitated player's body, name tag, flashlight
 * and voice, and moves around a chosen victim on the level's nav mesh. Spawn builds a
 * NavMeshAgent-driven object, then each frame Update runs Tick: contact and attack checks, a mode
 * state machine (Pause, Walk, StepBack, BusyWalk, BusyPause, Warning, Lunge), body steering, gaze,
 * animator, footsteps, the seen-check, speech and a deferred vanish. LateUpdate then poses the
 * head, jaw, face and flashlight over the animated pose. Vanish is the single exit: it drops the
 * instance from the static Live list that a Harmony bullet prefix scans, detaches the voice,
 * destroys the object and raises Vanished once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using evderix.Mimic.Logic;

namespace evderix.Mimic;

/// <summary>
/// Монстр-имитатор: копирует внешность, голос и имя одного из игроков, бродит
/// рядом с жертвой, произносит записанные фразы и со временем атакует.
/// Существует только локально.
/// </summary>
internal sealed class MimicBrain : MonoBehaviour
{
	// ------------------------------------------------------------------ тайминги

	/// <summary>nav-меш ищется не в самой точке спавна, а в этом шаре вокруг неё.</summary>
	private const float SpawnSampleRadius = 2f;
	/// <summary>капсула монстра, только если корпус игрока найти не удалось.</summary>
	private const float FallbackRadius = 0.7f;
	/// <summary>
	/// Also what StandingHeight returns while the prefab capsule cannot be measured.
	/// </summary>
	private const float FallbackHeight = 2f;
	/// <summary>скорость ходьбы монстра, если скорость игрока найти не удалось.</summary>
	private const float FallbackWalkSpeed = 2.5f;
	/// <summary>
	/// Normal agent acceleration; EnterLunge swaps in LungeAcceleration, and only the abort branch
	/// of TickLunge puts this value back.
	/// </summary>
	private const float Acceleration = 6f;
	/// <summary>
	/// Used for agent.angularSpeed and as the MoveTowardsAngle rate in SteerBody, so a 90 degree
	/// turn takes 0.6 s.
	/// </summary>
	private const float BodyTurnSpeed = 150f;            // градусов в секунду
	/// <summary>
	/// Base head speeds for LateTick when neither snapping nor reacting; StartReaction never picks
	/// a slower speed than these.
	/// </summary>
	private const float HeadYawSpeed = 160f;
	private const float HeadPitchSpeed = 60f;
	/// <summary>
	/// LateTick clamps the head target to this many degrees either side of _bodyYaw, so a gaze 120
	/// degrees off leaves the head at 80.
	/// </summary>
	private const float HeadYawLimit = 80f;              // предел поворота головы от тела
	/// <summary>
	/// Compared with _speed, the flat agent velocity, by the animator, footsteps and the stare
	/// check.
	/// </summary>
	private const float MovingSpeed = 0.1f;              // выше — анимация ходьбы
	/// <summary>
	/// Also reused as an angle in EnterPause: a body within 30 degrees of the victim's direction
	/// counts as facing them.
	/// </summary>
	private const float TurningRate = 30f;               // градусов в секунду, выше — разворот
	/// <summary>
	/// UpdateAnimator reloads _turnHold with this whenever the body turns fast while standing, so
	/// short turns still show the turning animation.
	/// </summary>
	private const float TurningHold = 0.2f;              // как долго держится анимация разворота
	/// <summary>
	/// _stareTime grows while standing with the head within 25 degrees of the victim and shrinks
	/// otherwise; past this limit UpdateGaze looks away.
	/// </summary>
	private const float StareLimit = 1.2f;               // дольше — отвернуться, чтобы не пялиться
	/// <summary>
	/// Loaded into _victimGlanceTimer after a glance, a look-away or a voice reaction; PickGaze
	/// offers no new glance at the victim until it runs out.
	/// </summary>
	private const float VictimGlanceCooldown = 5f;
	/// <summary>
	/// Walk modes compare _modeTime with this and give up on the target after 8 s.
	/// </summary>
	private const float WalkTimeout = 8f;                // дольше — пункт недостижим

	// --- видимость и исчезновение
	private const float SeenCheckInterval = 0.25f;
	/// <summary>
	/// DoorBetween lifts both ends of its line by this, so low clutter on the floor does not count
	/// as a door.
	/// </summary>
	private const float DoorCheckHeight = 1f;            // луч для закрытой двери — на высоте пояса
	/// <summary>
	/// DoorAhead casts at most four times per second while walking.
	/// </summary>
	private const float DoorCheckInterval = 0.25f;
	/// <summary>
	/// PathOk only advances _doorLogAt by this interval.
	/// </summary>
	private const float DoorLogInterval = 5f;

	// --- пол
	private const float FloorSnapLimit = 0.30f;          // больше — тело не тянется к полу (0.3 м)
	/// <summary>
	/// LateTick moves the body offset at this rate, so a full 0.3 m change takes 0.2 s.
	/// </summary>
	private const float FloorSnapSpeed = 1.5f;

	// --- речь и рот
	private const float FirstPhraseRetry = 0.5f;         // повтор, если фраз ещё нет
	/// <summary>пауза перед первой фразой после того, как жертва увидела монстра.</summary>
	private const float SeenFirstPhraseMin = 1f;
	/// <summary>
	/// With SeenFirstPhraseMin the first phrase after being seen comes 1 to 3 s later.
	/// </summary>
	private const float SeenFirstPhraseMax = 3f;
	/// <summary>
	/// Loudness times VolumeMultiplier below this leaves the jaw closed.
	/// </summary>
	private const float MouthThreshold = 0.005f;         // ниже — рот закрыт
	/// <summary>
	/// Scales volume into 0..1 of the jaw angle: a volume of 0.25 or more opens the jaw fully.
	/// </summary>
	private const float MouthLoudnessScale = 4f;
	/// <summary>
	/// Used as the Slerp fraction MouthSpeed*dt; Quaternion.Slerp clamps it to 1, so below 100
	/// frames per second the jaw reaches its target in one frame.
	/// </summary>
	private const float MouthSpeed = 100f;

	// --- реакция на голос
	/// <summary>градусов в секунду — скорость головы при предупреждении и ударе.</summary>
	private const float SnapHeadSpeed = 900f;

	// --- удар
	/// <summary>м/с — скорость рывка.</summary>
	private const float LungeSpeed = 9f;
	/// <summary>
	/// High enough that the lunge reaches LungeSpeed within about 0.15 s.
	/// </summary>
	private const float LungeAcceleration = 60f;
	/// <summary>рывок длится не дольше этого.</summary>
	private const float LungeMaxTime = 0.7f;
	/// <summary>на этом расстоянии рывок заканчивается.</summary>
	private const float LungeHitDistance = 1.2f;
	/// <summary>
	/// Body yaw rate during the lunge, so the body keeps facing a victim who sidesteps.
	/// </summary>
	private const float LungeTurnSpeed = 720f;
	/// <summary>м — дальше этого удар считается промахом.</summary>
	private const float StrikeReach = 2f;
	/// <summary>
	/// Magnitude of the tumble velocity handed to the victim in Strike.
	/// </summary>
	private const float TumbleForce = 45f;
	/// <summary>
	/// Lerp fraction from the flat away direction toward straight up: away (1,0,0) gives
	/// (0.4,0.6,0) times 45, that is (18,27,0).
	/// </summary>
	private const float TumbleUpBlend = 0.6f;

	// --- контакт
	private const float TouchSpeed = 2f;
	/// <summary>
	/// OverlapTouch widens the capsule radius by this, so objects count shortly before they reach
	/// the body.
	/// </summary>
	private const float ContactMargin = 0.25f;
	/// <summary>
	/// Extra radius for bullet segments; also reused as a small tolerance in Arrived and as the
	/// standstill speed in Stuck.
	/// </summary>
	private const float BulletMargin = 0.05f;
	/// <summary>
	/// Grab ray length when the victim has no grabber or its range is zero.
	/// </summary>
	private const float FallbackGrabRange = 4f;
	/// <summary>секунд — догорание голоса после исчезновения, без щелчка.</summary>
	private const float VoiceTailSeconds = 0.2f;

	// ------------------------------------------------------------------ жизнь

	/// <summary>Все живые экземпляры: пуля проверяется по всем сразу.</summary>
	private static readonly List<MimicBrain> Live = new List<MimicBrain>();

	// -1 — ещё не вычислено.
	private static int _visionMask = -1;
	/// <summary>
	/// Same -1 sentinel as _visionMask; these masks are static and shared by every instance.
	/// </summary>
	private static int _seeMask = -1;
	private static int _doorMask = -1;

	/// <summary>высота стоящего игрока, м: вычисляется однажды с префаба и кэшируется.</summary>
	private static float _standingHeight = -1f;
	/// <summary>
	/// Only a successful measurement is cached; while the prefab or its capsule is missing each
	/// read retries and returns FallbackHeight.
	/// </summary>
	internal static float StandingHeight
	{
		get
		{
			// Any positive value means it was measured before.
			if (_standingHeight > 0f) return _standingHeight;
			var prefab = Resources.Load<GameObject>("PlayerAvatar");
			var col = prefab != null
				? prefab.transform.Find("Player Avatar Controller/Collision")
				: null;
			// FromCapsule requires a Y-axis capsule with radius over 0.05 m and height over 0.5 m,
			// otherwise the fallback wins.
			return FromCapsule(col != null ? col.GetComponent<CapsuleCollider>() : null,
				out var _, out var height) ? _standingHeight = height : FallbackHeight;
		}
	}

	/// <summary>
	/// Hashed once; ReadAnimatorParameters compares them to the controller's Bool parameters before
	/// any SetBool.
	/// </summary>
	private static readonly int MovingHash = Animator.StringToHash("Moving");
	private static readonly int TurningHash = Animator.StringToHash("Turning");
	private static readonly int SprintingHash = Animator.StringToHash("Sprinting");

	/// <summary>
	/// Snapshot of MimicSettings.Current taken in Spawn; later changes to Current do not reach this
	/// instance.
	/// </summary>
	private MimicSettings _settings;
	private MimicBody _body;
	private NavMeshAgent _agent;
	private CapsuleCollider _capsule;
	/// <summary>
	/// Created in BuildParts and ticked from Tick with the moving flag and speed.
	/// </summary>
	private MimicFootsteps _footsteps;
	private MimicFlashlight _flashlight;
	private MimicNameTag _nameTag;
	private MimicVoice _voice;
	/// <summary>
	/// Agent type of the level's NavMeshSurface with all areas; every SamplePosition and
	/// CalculatePath here uses it.
	/// </summary>
	private NavMeshQueryFilter _filter;
	/// <summary>
	/// One path object reused by every PathOk call, so each call overwrites the last result.
	/// </summary>
	private NavMeshPath _path;
	private readonly System.Random _random = new System.Random();
	/// <summary>
	/// Buffer for OverlapCapsuleNonAlloc; at most 64 colliders are seen per frame.
	/// </summary>
	private readonly Collider[] _overlap = new Collider[64];
	/// <summary>
	/// Cached delegates so MimicGuard.Run does not get a new delegate allocated from a method group
	/// every frame.
	/// </summary>
	private Action _tick, _lateTick;

	/// <summary>реакция тела на речь жертвы.</summary>
	private readonly VoiceReaction _reaction = new VoiceReaction();

	/// <summary>
	/// Set by Vanish, by OnDestroy and when MimicGuard is disabled; every tick and Vanish itself
	/// stop once it is true.
	/// </summary>
	private bool _vanished;
	/// <summary>
	/// True when Build or BuildParts failed; Start then vanishes the instance with reason LevelEnd.
	/// </summary>
	private bool _spawnFailed;
	/// <summary>
	/// Seconds of ticks while on the nav mesh; PathOk compares it with _doorLogAt.
	/// </summary>
	private float _age;

	/// <summary>
	/// Player walking speed from WalkSpeed; SteerBody multiplies it by the mode's speed factor.
	/// </summary>
	private float _walkSpeed;

	// --- границы допустимого расстояния до жертвы, метров
	private float _keepMin;						// ближе — отходить
	/// <summary>
	/// Build keeps this at least 2 m above _keepMin.
	/// </summary>
	private float _keepMax;						// дальше — приближаться
	/// <summary>
	/// PlayerOnlyCollision layer, or 0 when that layer is not defined; the masks below strip it so
	/// the monster's own capsule never blocks its rays.
	/// </summary>
	private int _ownLayer;

	// --- видимость и исчезновение
	private int _floorMask;                      // слои ближайшего пола
	/// <summary>
	/// Used by ClearLineToVictim.
	/// </summary>
	private int _sightMask;   // виденье минус собственный слой
	/// <summary>
	/// Used by Visible.
	/// </summary>
	private int _seenMask;    // без переносимых предметов
	/// <summary>
	/// Countdown to the next DoorAhead raycast.
	/// </summary>
	private float _doorCheck;
	private float _doorLogAt;
	/// <summary>
	/// Current movement mode; changed only through SetMode.
	/// </summary>
	private Mode _mode;
	/// <summary>
	/// Reset by SetMode; Tick adds dt before UpdateAttack, so a mode entered there starts from
	/// zero.
	/// </summary>
	private float _modeTime;						// сколько в текущем режиме
	/// <summary>
	/// Checked only by Pause and BusyPause; walk modes end on their own conditions.
	/// </summary>
	private float _modeDuration;					// лимит режима, секунд
	/// <summary>
	/// Share of _walkSpeed the agent may use: 1 for Walk, 0.45 for StepBack, 0.7 for BusyWalk, 0
	/// while standing.
	/// </summary>
	private float _speedFactor;
	/// <summary>
	/// Decides the phase from time, measured distance and whether the victim lives; UpdateAttack
	/// reacts only to phase changes.
	/// </summary>
	private AttackClock _attackClock;
	private float _warningDistance;   // расстояние до жертвы в момент предупреждения
	/// <summary>
	/// Non-null once a vanish is requested; attack, speech and the voice reaction stand down until
	/// UpdatePendingVanish carries it out.
	/// </summary>
	private VanishReason? _pendingVanish;           // уйти, когда больше не на виду
	/// <summary>
	/// Time since the request; at VanishWaitMax the vanish happens even while visible.
	/// </summary>
	private float _pendingTime;				  // сколько ждём, секунд
	/// <summary>
	/// Countdown between visibility checks while waiting.
	/// </summary>
	private float _pendingCheck;          // до следующей проверки, секунд

	private float _stuckTime;					   // сколько уже топчется на месте
	/// <summary>
	/// Only counts while the agent is off the mesh; more than 2 s of it vanishes the monster.
	/// </summary>
	private float _offMeshTime;					 // сколько вне NavMesh

	// --- размещение
	private int _busyCount;
	/// <summary>
	/// Authoritative body yaw in degrees; transform.rotation is rewritten from it each frame and
	/// the agent never rotates the object.
	/// </summary>
	private float _bodyYaw;
	/// <summary>
	/// Yaw for the body to turn to while standing; cleared on arrival within 1 degree and whenever
	/// a walk or warning starts.
	/// </summary>
	private float? _bodyYawTarget;
	/// <summary>
	/// Absolute yaw change of the last frame in degrees per second.
	/// </summary>
	private float _yawRate;
	/// <summary>
	/// Seconds the turning animation still holds after the turn slowed.
	/// </summary>
	private float _turnHold;
	/// <summary>
	/// Flat speed of the agent in m/s.
	/// </summary>
	private float _speed;
	/// <summary>
	/// Vertical offset of the body relative to the root so feet follow the floor within
	/// FloorSnapLimit.
	/// </summary>
	private float _bodyYOffset;
	/// <summary>
	/// Gaze is the wanted world yaw and pitch; _headYaw and _headPitch are the current head offset
	/// from the body, eased toward the gaze in LateTick.
	/// </summary>
	private float _gazeYaw;
	private float _gazePitch;
	/// <summary>
	/// While true the gaze yaw follows the body each frame.
	/// </summary>
	private bool _gazeAhead;
	/// <summary>
	/// While true the gaze yaw keeps following the victim's head.
	/// </summary>
	private bool _gazeAtVictim;
	/// <summary>
	/// Countdown until PickGaze chooses a new target.
	/// </summary>
	private float _gazeTimer;
	private float _headYaw;
	private float _headPitch;

	// --- взгляд и преследование
	private float _stareTime;
	/// <summary>
	/// While positive PickGaze offers no short glance at the victim.
	/// </summary>
	private float _victimGlanceTimer;
	/// <summary>
	/// Countdown between seen-checks.
	/// </summary>
	private float _seenTimer;
	/// <summary>
	/// Head speeds during a voice reaction, computed in StartReaction.
	/// </summary>
	private float _reactYawSpeed;
	private float _reactPitchSpeed;

	// --- голос имитируемого игрока
	/// <summary>актёр голоса, ModPresence.ActorOf.</summary>
	private int _voiceActor;

	// --- голос и речь
	private float _phraseTimer;
	/// <summary>
	/// Before the first phrase, a missing phrase is retried quickly instead of waiting a full
	/// interval.
	/// </summary>
	private bool _firstPhraseDone;
	/// <summary>
	/// Ensures the after-seen delay for the first phrase is set only once.
	/// </summary>
	private bool _firstPhraseDelaySet;
	/// <summary>
	/// True while the last started phrase may still play; its end starts the next interval.
	/// </summary>
	private bool _wasSpeaking;
	private bool _silentLogged;
	private int _phrasesSpoken;             // всего произнесено реплик за жизнь монстра

	// --- аниматор: какие параметры вообще есть, о них спрашивают один раз при сборке
	private bool _hasMoving;
	/// <summary>
	/// Unset flags skip SetBool for parameters the controller lacks.
	/// </summary>
	private bool _hasTurning;
	private bool _hasSprinting;

	/// <summary>
	/// Lazily built once from the game's vision obstruction mask without the Player layer; -1 means
	/// not computed yet.
	/// </summary>
	internal static int VisionMask
	{
		get
		{
			if (_visionMask == -1)
			{
				// маска слоёв, которые загораживают обзор, без игроков.
				_visionMask = SemiFunc.LayerMaskGetVisionObstruct().value
					& ~LayerMask.GetMask("Player");
			}
			return _visionMask;
		}
	}

	/// <summary>то же без переносимых предметов и тележек.</summary>
	internal static int SeeMask
	{
		// Vision mask without carried objects and carts, so they neither hide the monster nor
		// count as blocking.
		get
		{
			if (_seeMask == -1)
				_seeMask = VisionMask & ~LayerMask.GetMask("PhysGrabObject", "PhysGrabObjectCart");
			return _seeMask;
		}
	}

	/// <summary>
	/// Hinge layer, which PathOk, DoorAhead and DoorBetween treat as doors; zero when the layer is
	/// not defined.
	/// </summary>
	internal static int DoorMask
	{
		get
		{
			if (_doorMask == -1) _doorMask = LayerMask.GetMask("PhysGrabObjectHinge");  // двери
			return _doorMask;
		}
	}

	/// <summary>
	/// The player the monster stalks; a null victim makes Tick wander without attacking.
	/// </summary>
	public PlayerAvatar Victim { get; private set; }
	/// <summary>
	/// The player whose body, name and voice are copied.
	/// </summary>
	public PlayerAvatar Imitated { get; private set; }
	/// <summary>
	/// Latches true the first time the local victim's camera sees the monster and never resets.
	/// </summary>
	public bool SeenByVictim { get; private set; }
	public bool SpawnFailed => _spawnFailed;
	public float Age => _age;

	/// <summary>
	/// Raised once per instance, from Vanish or from OnDestroy with LevelEnd.
	/// </summary>
	public event Action<MimicBrain, VanishReason> Vanished;

	// ------------------------------------------------------------------ жизнь

	/// <summary>
	/// Создаёт неактивный объект, собирает монстра и включает объект.
	/// </summary>
	public static MimicBrain Spawn(PlayerAvatar victim, PlayerAvatar imitated, Vector3 position)
	{
		// The object stays inactive during Build, so Awake and the agent's registration wait until
		// SetActive(true).
		var go = new GameObject("Bot");
		go.SetActive(false);
		var brain = go.AddComponent<MimicBrain>();
		brain.Victim = victim;
		brain.Imitated = imitated;
		brain._settings = MimicSettings.Current;
		brain._attackClock = new AttackClock(brain._settings);
		// The finally block activates the object even if Build throws, so Unity's lifecycle still
		// runs for it.
		try { brain._spawnFailed = !brain.Build(position); }
		finally { go.SetActive(true); }
		// Части монстра собираются после Build.
		if (!brain._spawnFailed) brain._spawnFailed = !brain.BuildParts();
		// A failed instance is never added to Live, so bullets ignore it, and Start removes it.
		if (!brain._spawnFailed) Live.Add(brain);
		return brain;
	}

	public void Vanish(VanishReason reason)
	{
		// Repeated calls do nothing, so Touch, Miss and Strike may race in one frame without
		// raising the event twice.
		if (_vanished) return;
		_vanished = true;
		// Removed first so the bullet prefix stops reaching this instance at once.
		Live.Remove(this);
		// Voice goes before DestroyParts so a playing clip is detached before the object and its
		// children are destroyed.
		ReleaseVoice();
		DestroyParts();
		// Raised last; OnDestroy later finds _vanished set and does not raise it again.
		Vanished?.Invoke(this, reason);
	}

	/// <summary>Исчезнуть, когда монстр больше не на виду.</summary>
	public void RequestVanish(VanishReason reason)
	{
		// Ignored during a lunge, which ends in its own strike or miss, and when a request is
		// already pending.
		if (_vanished || _pendingVanish.HasValue || _mode == Mode.Lunge) return;
		_pendingVanish = reason;
		_pendingTime = 0f;
		_pendingCheck = 0f;
		if (_voice != null) _voice.StopSpeaking();
		// A warning in progress turns into a 1 to 2 s pause, and the pause resets the speed factor
		// to zero.
		if (_mode == Mode.Warning) EnterPause(Range(1f, 2f));
	}

	private void Touch(string what)
	{
		// The guard avoids a second laugh when several contacts land in one frame.
		if (_vanished) return;
		ClownLaugh.PlayAt(LaughPoint());
		Vanish(VanishReason.Touched);
	}

	/// <summary>Откуда звучит смех: голова, а без тела — точка над корнем.</summary>
	private Vector3 LaughPoint()
	{
		// The fallback point is 1.5 m above the root.
		return _body != null
			? _body.Head.position
			: transform.position + Vector3.up * 1.5f;
	}

	/// <summary>Голос отцепляется от монстра и доигрывает недолго отдельно,
	/// чтобы не оборваться щелчком.</summary>
	private void ReleaseVoice()
	{
		// _voice is cleared first so UpdateSpeech and the jaw code stop using it even when nothing
		// is playing.
		var voice = _voice;
		_voice = null;
		// A silent voice stays a child and is destroyed together with the monster.
		if (voice == null || !voice.IsPlaying) return;

		voice.StopSpeaking();
		// Detached keeping its world position, so the tail still sounds from the head's last place
		// for VoiceTailSeconds.
		voice.transform.SetParent(null, true);
		Destroy(voice.gameObject, VoiceTailSeconds);
	}

	// ------------------------------------------------------------------ сборка

	private bool Build(Vector3 asked)
	{
		// Every check runs before a component is added, so a false return leaves only the bare
		// object for Start to remove.
		if (Victim == null || Imitated == null || Imitated.playerAvatarVisuals == null) return false;

		var level = LevelGenerator.Instance;
		if (level == null || !level.Generated || level.NavMeshSurface == null) return false;
		// Without a ready mesh SamplePosition and the agent cannot work.
		if (!level.NavMeshReady) return false;

		var agentType = level.NavMeshSurface.agentTypeID;
		_filter = new NavMeshQueryFilter { agentTypeID = agentType, areaMask = NavMesh.AllAreas };
		// The requested point only needs to be within 2 m of the mesh; the monster stands on the
		// sampled point.
		if (!NavMesh.SamplePosition(asked, out var hit, SpawnSampleRadius, _filter)) return false;

		// Example: settings 0.5 and 2 give _keepMin 1 and _keepMax max(3, 2) = 3.
		_keepMin = Mathf.Max(1f, _settings.KeepMinDistance);
		_keepMax = Mathf.Max(_keepMin + 2f, _settings.KeepMaxDistance);

			var position = hit.position;
			// Initial yaw keeps the victim 60 to 120 degrees to one side.
			_bodyYaw = InitialYaw(position);
			_gazeYaw = _bodyYaw;
			transform.SetPositionAndRotation(position, Quaternion.Euler(0f, _bodyYaw, 0f));

		// Agent and capsule share the player's measured size, so the monster fits where players
		// fit.
		MeasurePlayer(out var radius, out var height);
		_walkSpeed = WalkSpeed(out var _);

		// Layer 0 stands in when PlayerOnlyCollision does not exist.
		_ownLayer = LayerMask.NameToLayer("PlayerOnlyCollision");
		if (_ownLayer < 0) _ownLayer = 0;
		gameObject.layer = _ownLayer;

		// Vertical capsule whose centre is at half height, so its bottom sits on the root at the
		// feet.
		_capsule = gameObject.AddComponent<CapsuleCollider>();
		_capsule.direction = 1;
		_capsule.radius = radius;
		_capsule.height = height;
		_capsule.center = new Vector3(0f, height * 0.5f, 0f);

		// Kinematic body without gravity: the agent, not physics, moves the object.
		var rigidbody = gameObject.AddComponent<Rigidbody>();
		rigidbody.isKinematic = true;                            // двигает агент
		rigidbody.useGravity = false;

		_agent = gameObject.AddComponent<NavMeshAgent>();
		_agent.agentTypeID = agentType;
		_agent.radius = radius;
		_agent.height = height;
		_agent.baseOffset = 0f;
		// Zero until SteerBody sets speed from the mode's speed factor each frame.
		_agent.speed = 0f;                                      // на месте — до первого пункта
		_agent.acceleration = Acceleration;
		_agent.angularSpeed = BodyTurnSpeed;
		_agent.updateRotation = false; // поворотом занимается сам
		// Also the value restored after an aborted lunge; Arrived adds BulletMargin to it.
		_agent.stoppingDistance = 0.2f;
		_agent.autoBraking = true;
		// Lowest importance in Unity's 0..99 avoidance scale; with avoidance off the monster
		// itself steers around nothing.
		_agent.avoidancePriority = 99;
		_agent.obstacleAvoidanceType = ObstacleAvoidanceType.NoObstacleAvoidance;

		// Removing the own layer keeps the monster's capsule out of its sight and visibility rays.
		_sightMask = VisionMask & ~(1 << _ownLayer);
		_seenMask = SeeMask & ~(1 << _ownLayer);
		// Read once to fill the static door mask cache before the first path check.
		_ = DoorMask;
		return true;
	}

	/// <summary>Тело и всё, что к нему крепится: шаги, фонарь, табличка с именем, голос.</summary>
	private bool BuildParts()
	{
		// Warp is a second attempt to put the agent on the mesh; if it still is not, the spawn
		// fails.
		if (!_agent.isOnNavMesh) _agent.Warp(transform.position);
		if (!_agent.isOnNavMesh) return false;

		// The body is created at the root pose, then parented with zero local offset so it moves
		// with the agent.
		_body = MimicBody.Create(Imitated, transform.position, transform.rotation);
		var trans = _body.transform;
		trans.SetParent(transform, false);
		trans.localPosition = Vector3.zero;
		trans.localRotation = Quaternion.identity;

		if (_body.Animator != null)
		{
			// Root motion off so animations never move the root the agent controls.
			_body.Animator.applyRootMotion = false;
			// Read once here; UpdateAnimator relies on these flags every frame.
			ReadAnimatorParameters(_body.Animator);
		}

		// Тело подтягивается к ближайшему полу в пределах FloorSnapLimit.
		var floor = Materials.Instance != null
			? Materials.Instance.LayerMask.value
			: LayerMask.GetMask("Default");
		// Floor rays use the game's material layers, or Default, without the monster's own layer.
		_floorMask = floor & ~(1 << _ownLayer);
		var floorOffset = FloorOffset();
		// The first offset is applied at once rather than eased, so the body does not slide into
		// place at spawn.
		_bodyYOffset = floorOffset.HasValue
			? Mathf.Clamp(floorOffset.Value, -FloorSnapLimit, FloorSnapLimit)
			: 0f;
		trans.localPosition = new Vector3(0f, _bodyYOffset, 0f);

		_footsteps = MimicFootsteps.Create(transform, _ownLayer);
		var animationEvents = trans.GetComponentInChildren<MimicAnimationEvents>(true);
		// Animation events on the body forward footstep timing to the footsteps part.
		if (animationEvents != null) animationEvents.Footsteps = _footsteps;

		_flashlight = MimicFlashlight.Create(Imitated, _body, transform);

		_nameTag = MimicNameTag.Create(this, Imitated.playerName, _body.Head, trans, _capsule);

		var voice = VoiceOf(Imitated);
		// The voice actor comes from the voice chat's photonView when there is one, otherwise from
		// the imitated player's.
		_voiceActor = ModPresence.ActorOf(voice != null ? voice.photonView : Imitated.photonView);
		// Without a voice chat there is no MimicVoice, and UpdateSpeech and the jaw stay idle.
		if (voice != null) _voice = MimicVoice.Create(_body.Head, voice);

		// Starts in a 1 to 2 s pause, which also sets the first glance timers.
		EnterPause(Range(1f, 2f));
		return true;
	}

	// ------------------------------------------------------------------ цикл

	private void Awake()
	{
		// Allocated once; Tick and LateTick are then handed to MimicGuard.Run each frame.
		_tick = Tick;
		_lateTick = LateTick;
		_path = new NavMeshPath();
	}

	private void Start()
	{
		MimicGuard.Run("brain start", () =>
		{
			// A failed spawn is removed on its first Start; reason LevelEnd.
			if (_spawnFailed) Vanish(VanishReason.LevelEnd);
		});
	}

	private void Update()
	{
		// When the guard is disabled the monster is torn down without Vanish, so Vanished is not
		// raised here; OnDestroy also skips it since _vanished is already true.
		if (MimicGuard.Disabled)
		{
			if (!_vanished)
			{
				_vanished = true;
				DestroyParts();
			}
			return;
		}
		// Exceptions in Tick are handled by MimicGuard.Run rather than reaching Unity.
		MimicGuard.Run("brain", _tick);
	}

	private void LateUpdate()
	{
		if (MimicGuard.Disabled) return;
		// Runs after the animator evaluated, so the bone rotations set here override the
		// animation.
		MimicGuard.Run("brain look", _lateTick);
	}

	private void OnDestroy()
	{
		// Covers destruction that bypassed Vanish, so Live never holds a destroyed instance.
		Live.Remove(this);
		if (_nameTag != null) Destroy(_nameTag.gameObject);
		_nameTag = null;
		// Объект уничтожен не через Vanish() — например, вместе с уровнем.
		if (!_vanished)
		{
			_vanished = true;
			// Listeners still get exactly one Vanished, with reason LevelEnd.
			MimicGuard.Run("brain destroyed",
				() => Vanished?.Invoke(this, VanishReason.LevelEnd));
		}
	}

	private void DestroyParts()
	{
		// Destroyed explicitly here as in OnDestroy, then the whole monster object.
		if (_nameTag != null) Destroy(_nameTag.gameObject);
		_nameTag = null;
		Destroy(gameObject);
	}

	// ------------------------------------------------------------------ кадр

	private void Tick()
	{
		// Nothing runs until both the agent and the body exist.
		if (_vanished || _spawnFailed || _agent == null || _body == null) return;

		float dt = Time.deltaTime;
		// A zero delta, for example while the game is paused, skips the whole frame.
		if (dt <= 0f) return;
		_age += dt;

		if (!_agent.isOnNavMesh)
		{
			// Two seconds of grace off the mesh, then the monster leaves.
			_offMeshTime += dt;
			if (_offMeshTime > 2f) Vanish(VanishReason.LevelEnd);
			return;
		}
		_offMeshTime = 0f;

		var position = transform.position;
		bool hasVictim = false;
		Vector3 victimPosition = position;
		float distance = float.PositiveInfinity;
		if (Victim != null)
		{
			hasVictim = true;
			victimPosition = Victim.transform.position;
			distance = Vector3.Distance(position, victimPosition);
		}
		// Closer than _keepMin counts as near and starts the busy avoidance.
		bool near = hasVictim && distance < _keepMin;

		// A touch vanishes the monster, so the rest of the frame is skipped.
		if (hasVictim && CheckContact()) return;

		// Added before UpdateAttack, so EnterWarning and EnterLunge reset it to zero within this
		// frame.
		_modeTime += dt;
		UpdateAttack(dt, hasVictim, distance);
		// UpdateAttack can vanish through RequestVanish only later, but a lunge abort or any
		// Vanish called from it ends the frame here.
		if (_vanished) return;
		if (_mode == Mode.Lunge) { TickLunge(victimPosition, distance); if (_vanished) return; }
		else if (_mode != Mode.Warning)
		{
			// Near the victim any non-busy mode switches to walking away or a busy pause.
			if (near && _mode != Mode.BusyWalk && _mode != Mode.BusyPause)
				EnterBusy(position, victimPosition, distance);

			switch (_mode)
			{
				case Mode.Pause:
					if (_modeTime >= _modeDuration) AfterPause(position, hasVictim, victimPosition, distance);
					break;

				case Mode.Walk:
				case Mode.StepBack:
				case Mode.BusyWalk:
					// DoorAhead runs first and so every frame, keeping its countdown going; Stuck
					// only accumulates while the other conditions are false.
					if (DoorAhead(dt) || Arrived() || _modeTime > WalkTimeout || Stuck(dt))
					{
						if (_mode == Mode.BusyWalk) EnterBusyPause(hasVictim, victimPosition);
						else EnterPause(Range(1f, 4f));
					}
					break;

				case Mode.BusyPause:
					// A busy pause repeats the busy choice while the victim is still near,
					// otherwise becomes a normal pause.
					if (_modeTime >= _modeDuration) { if (near) EnterBusy(position, victimPosition, distance); else EnterPause(Range(1f, 2.5f)); }
					break;
			}
		}

		// Reaction runs before gaze so the gaze sees this frame's reaction state, and steering
		// runs before the animator so _speed and _yawRate are fresh.
		UpdateReaction(dt, hasVictim, distance);
		SteerBody(dt);
		UpdateGaze(dt, hasVictim, near);
		UpdateAnimator(dt);

		if (_footsteps != null) _footsteps.Tick(_speed > MovingSpeed, _speed, dt);

		// Checked before speech, so the first-phrase delay can start in the same frame the monster
		// is first seen.
		CheckSeen(dt, hasVictim);
		UpdateSpeech(dt, distance);
		UpdatePendingVanish(dt);
	}

	// ------------------------------------------------------------------ атака

	/// <summary>Часы атаки: переходы фаз запускают предупреждение, рывок или уход.</summary>
	private void UpdateAttack(float deltaTime, bool hasVictim, float distance)
	{
		// The clock is frozen while a vanish is pending or during a lunge.
		if (!hasVictim || _pendingVanish.HasValue || _mode == Mode.Lunge) return;

		// Вблизи, но за препятствием жертва считается недосягаемой.
		var measured = distance;
		// Example: NearRadius 3, AttackReach 2, victim 2.5 m away behind a wall: the clock sees
		// infinity and treats the victim as out of reach.
		if (distance < Mathf.Max(_settings.NearRadius, _settings.AttackReach) && !ClearLineToVictim())
			measured = float.PositiveInfinity;

		var before = _attackClock.Phase;
		bool victimAlive = VictimAlive();
		var phase = _attackClock.Tick(deltaTime, measured, victimAlive);
		// Only a phase change triggers an action; a steady phase does nothing here.
		if (phase == before) return;

		switch (phase)
		{
			case AttackPhase.Warning:
				EnterWarning(distance);
				break;
			case AttackPhase.Strike:
				EnterLunge(distance);
				break;
			case AttackPhase.Escaped:
				// Escape becomes a deferred vanish; the reason tells a dead or disabled victim
				// apart from other escapes.
				if (!victimAlive) RequestVanish(VanishReason.VictimGone);
				else RequestVanish(VanishReason.Crowd);
				break;
		}
	}

	/// <summary>Луч на половине роста монстра от него к жертве.</summary>
	private bool ClearLineToVictim()
	{
		// Both ends rise by half the capsule height, or 1 m without a capsule; players and the own
		// layer are not in _sightMask, so only walls and objects block.
		var lift = Vector3.up * (_capsule != null ? _capsule.height * 0.5f : 1f);
		return !Physics.Linecast(transform.position + lift, Victim.transform.position + lift, _sightMask, QueryTriggerInteraction.Ignore);
	}

	/// <summary>Предупреждение: голос смолкает, монстр встаёт, поворачивается к
	/// жертве и злится.</summary>
	private void EnterWarning(float distance)
	{
		// Stored for the warning; the mode lasts until the attack clock moves on.
		_warningDistance = distance;
		if (_voice != null) _voice.StopSpeaking();
		StopAgent();
		// Velocity is zeroed as well, so the agent stops at once instead of braking.
		if (_agent != null && _agent.isOnNavMesh) _agent.velocity = Vector3.zero;

		SetMode(Mode.Warning, _settings.WarningSeconds, 0f);
		_bodyYawTarget = null;
		_stareTime = 0f;
		// If the victim's head is more than 70 degrees off, the body jumps so the head sits
		// exactly 70 degrees to that side. Example: body 0, victim at 150 gives body 80 and a head
		// offset of 70.
		var toItNow = YawTo(VictimHead());
		var offsetNow = Mathf.DeltaAngle(_bodyYaw, toItNow);
		const float EntryTurn = 70f;   // больше — тело доворачивается рывком
		if (Mathf.Abs(offsetNow) > EntryTurn)
		{
			_bodyYaw = toItNow - Mathf.Sign(offsetNow) * EntryTurn;
			transform.rotation = Quaternion.Euler(0f, _bodyYaw, 0f);
			offsetNow = Mathf.Sign(offsetNow) * EntryTurn;
		}

		_gazeAhead = false;
		_gazeAtVictim = true;
		_gazeYaw = toItNow;
		_gazePitch = PitchTo(VictimHead());
		// The head offset is set directly instead of eased, so the head faces the victim this very
		// frame.
		_headYaw = offsetNow;                    // тело докрутит остаток
		// Same pitch limits LateTick applies.
		_headPitch = Mathf.Clamp(_gazePitch, -20f, 25f);

		var face = _body != null ? _body.Face : null;
		if (face != null) face.BeginAngry();
	}

	/// <summary>Рывок к текущей позиции жертвы.</summary>
	private void EnterLunge(float distance)
	{
		// Auto braking off and zero stopping distance let the agent run at full speed into the
		// victim's position; strike and miss both end in Vanish, so only the abort path restores
		// these values.
		var agent = _agent;
		SetMode(Mode.Lunge, LungeMaxTime, 1f);
		agent.acceleration = LungeAcceleration;
		agent.autoBraking = false;
		agent.stoppingDistance = 0f;
		if (Victim != null) agent.SetDestination(Victim.transform.position);
	}

	/// <summary>Бежит, пока не добежал или не вышло время; потом бьёт или промахивается.</summary>
	private void TickLunge(Vector3 victimPosition, float distance)
	{
		// A victim inside the truck, dead, disabled or outside the Main game state aborts the
		// lunge.
		bool locked = Victim != null && Victim.RoomVolumeCheck != null && Victim.RoomVolumeCheck.inTruck;
		bool here = VictimAlive() && InMainState() && !locked;
		if (!here)
		{
			var agent = _agent;
			agent.acceleration = Acceleration;
			agent.autoBraking = true;
			agent.stoppingDistance = 0.2f;
			// The abort restores normal movement, pauses and then asks for a deferred vanish with
			// reason VictimGone.
			EnterPause(Range(1f, 2f));
			RequestVanish(VanishReason.VictimGone);
			return;
		}

		// The destination follows the victim each frame until within 1.2 m or until 0.7 s have
		// passed.
		if (distance > LungeHitDistance && _modeTime < LungeMaxTime) { _agent.SetDestination(victimPosition); return; }

		// Example: the lunge times out at 1.8 m with a clear line and strikes; at 2.5 m it misses.
		if (distance > StrikeReach) { Miss(distance, ""); return; }
		if (!ClearLineToVictim())
		{
			Miss(distance, ""); return;
		}
		Strike(distance);
	}

	/// <summary>Промах: смех и исчезновение.</summary>
	private void Miss(float distance, string why)
	{
		// A miss vanishes with the same Attacked reason as a strike.
		ClownLaugh.PlayAt(LaughPoint());
		Vanish(VanishReason.Attacked);
	}

	/// <summary>Удар: урон и кувырок жертвы — только на стороне самой жертвы.</summary>
	private void Strike(float distance)
	{
		// Damage and tumble are applied only on the victim's own machine; on any other machine the
		// strike plays as a miss.
		var victim = Victim;
		if (!victim.isLocal) { Miss(distance, ""); return; }
		var health = victim.playerHealth;

		// Кувырок от монстра, с подбросом вверх.
		var away = Flat(victim.transform.position - transform.position);
		// A victim standing on the root has no flat direction, so the monster's forward is used.
		if (away.sqrMagnitude < 1e-4f) away = transform.forward;
		away.Normalize();
		var velocity = Vector3.Lerp(away, Vector3.up, TumbleUpBlend) * TumbleForce;

		if (health != null) health.Hurt(_settings.AttackDamage, false, -1, false);
		// A dead victim gets the damage but no tumble.
		if (!victim.deadSet && victim.tumble != null)
		{
			victim.tumble.TumbleRequest(true, false);
			victim.tumble.TumbleForce(velocity);
		}

		ClownLaugh.PlayAt(LaughPoint());

		Vanish(VanishReason.Attacked);
	}

	/// <summary>
	/// Requires a victim that is neither marked dead nor disabled.
	/// </summary>
	private bool VictimAlive()
	{
		return Victim != null && !Victim.deadSet && !Victim.isDisabled;
	}

	/// <summary>
	/// False when no GameDirector exists.
	/// </summary>
	private static bool InMainState()
	{
		return GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Main;
	}

	/// <summary>Отложенный уход: как только монстр не на виду или ожидание истекло.</summary>
	private void UpdatePendingVanish(float deltaTime)
	{
		// Checks visibility every 0.25 s; with VanishWaitMax 10 the monster leaves as soon as the
		// camera loses it, and after 10 s even in plain sight.
		if (!_pendingVanish.HasValue || _vanished) return;

		_pendingTime += deltaTime;
		_pendingCheck -= deltaTime;
		bool forced = _pendingTime >= _settings.VanishWaitMax;
		if (!forced && _pendingCheck > 0f) return;
		// Reset even when forced, so the check rate stays fixed.
		_pendingCheck = SeenCheckInterval;

		if (VisibleNow() && !forced) return;
		Vanish(_pendingVanish.Value);
	}

	/// <summary>
	/// No main camera, body or capsule counts as not visible, which lets a pending vanish happen at
	/// once.
	/// </summary>
	private bool VisibleNow()
	{
		var camera = Camera.main;
		if (camera == null || _body == null || _capsule == null) return false;
		return VisibleTo(camera);
	}

	// ------------------------------------------------------------------ касание

	/// <summary>Касание: жертва целится в монстра хватом или задевает его предметом.</summary>
	private bool CheckContact()
	{
		// Grab input and overlaps are only judged on the victim's own machine.
		if (!Victim.isLocal || _capsule == null) return false;

		if (GrabAimedAtMe(out var aimed))
		{
			Touch(aimed);
			return true;
		}
		if (!OverlapTouch(out var overlapped)) return false;
		Touch(overlapped);
		return true;
	}

	/// <summary>Жертва жмёт хват, и луч из камеры попадает в монстра.</summary>
	private bool GrabAimedAtMe(out string what)
	{
		what = "";
		// Pressing or holding grab both count.
		if (!(SemiFunc.InputHold(InputKey.Grab) || SemiFunc.InputDown(InputKey.Grab))) return false;
		var camera = Victim.localCamera != null ? Victim.localCamera.GetOverrideTransform() : null;
		if (camera == null && Camera.main != null) camera = Camera.main.transform;
		if (camera == null) return false;

		var grabber = Victim.physGrabber;
		// A victim already holding an object does not touch the monster by aiming.
		if (grabber != null && grabber.grabbed) return false;
		float range = grabber != null && grabber.grabRange > 0f ? grabber.grabRange : FallbackGrabRange;
		// The own layer is added so the ray can hit the capsule; anything nearer along the ray
		// blocks it.
		int mask = (grabber != null ? grabber.mask.value : VisionMask) | (1 << _ownLayer);
		return Physics.Raycast(camera.position, camera.forward, out var hit, range, mask, QueryTriggerInteraction.Ignore)
			&& hit.collider == _capsule;
	}

	private bool OverlapTouch(out string what)
	{
		what = "";
		var probe = _capsule;
		var axis = transform.up;
		var center = transform.TransformPoint(probe.center);
		// Distance from the centre to the capsule's end spheres: height 2 and radius 0.35 give
		// 0.65.
		float half = Mathf.Max(0f, probe.height * 0.5f - probe.radius);
		int count = Physics.OverlapCapsuleNonAlloc(
			center - axis * half, center + axis * half,
			probe.radius + ContactMargin, _overlap, ~(1 << _ownLayer), QueryTriggerInteraction.Collide);
		for (int i = 0; i < count; i++)
		{
			var other = _overlap[i];
			// Slots are cleared as they are read, so the buffer keeps no references to old
			// colliders.
			_overlap[i] = null;
			if (other == null) continue;

			// A hurt collider decides on its own and never falls through to the rigidbody test.
			if (other.TryGetComponent<HurtCollider>(out var hurt))
			{
				if (hurt.isActiveAndEnabled && !hurt.detectionOnly && !hurt.deathPit
					&& HurtFromVictim(hurt, out var by)) return true;
				continue;
			}

			var rigidbody = other.attachedRigidbody;
			if (rigidbody == null) continue;
			var grab = rigidbody.GetComponent<PhysGrabObject>();
			if (grab == null) grab = rigidbody.GetComponentInParent<PhysGrabObject>();
			// Player and enemy objects never count as a touch.
			if (grab == null || grab.isPlayer || grab.isEnemy) continue;
			// Kinematic bodies report zero here, so the object's own rbVelocity can still count.
			float speed = Mathf.Max(rigidbody.isKinematic ? 0f : rigidbody.linearVelocity.magnitude,
				grab.rbVelocity.magnitude);
			// Any object held by the local player touches on contact; a loose object must move
			// faster than TouchSpeed.
			if (grab.grabbedLocal) return true;
			if (speed > TouchSpeed) return true;
		}
		return false;
	}

	/// <summary>Хурт вызван именно жертвой, а не врагом.</summary>
	private bool HurtFromVictim(HurtCollider hurt, out string by)
	{
		by = "";
		// Hurt colliders of enemies never count.
		if (hurt.enemyHost != null || hurt.GetComponentInParent<Enemy>() != null) return false;

		var player = Victim;
		if (hurt.playerCausingHurt == player || hurt.playerCausingHurtOverride == player) return true;

		var grabObject = hurt.parentPhysGrabObject;
		// A hurt collider on a grabbed object counts when the local player holds it or the victim
		// grabbed it last.
		if (grabObject != null && (grabObject.grabbedLocal || grabObject.lastPlayerGrabbing == player))
			return true;

		return false;
	}

	/// <summary>Пуля задела тело: отрезок выстрела проходит ближе радиуса капсулы.</summary>
	private void CheckBullet(Vector3 from, Vector3 to)
	{
		// Counts as a hit when the shot segment passes within radius plus BulletMargin of the
		// capsule's core segment.
		if (_vanished || _capsule == null) return;
		var probe = _capsule;
		var axis = transform.up;
		var center = transform.TransformPoint(probe.center);
		float half = Mathf.Max(0f, probe.height * 0.5f - probe.radius);
		if (SegmentDistance(center - axis * half, center + axis * half, from, to)
			> probe.radius + BulletMargin) return;
		Touch("");
	}

	/// <summary>
	/// ActivateAll with no parameters is found by reflection and BulletPrefix runs before each
	/// call; if lookup or patching throws, bullets simply leave monsters untouched.
	/// </summary>
	internal static void InstallPatches(Harmony harmony)
	{
		try
		{
			var activateAll = typeof(ItemGunBullet).GetMethod("ActivateAll",
				BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null)
				?? throw new MissingMethodException("ItemGunBullet", "ActivateAll");
			harmony.Patch(activateAll,
				new HarmonyMethod(typeof(MimicBrain).GetMethod("BulletPrefix", BindingFlags.NonPublic | BindingFlags.Static)));
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// __instance is Harmony's name for the patched object; nothing is done when no monster is
	/// alive.
	/// </summary>
	private static void BulletPrefix(ItemGunBullet __instance)
	{
		if (Live.Count == 0 || MimicGuard.Disabled || __instance == null) return;
		MimicGuard.Run("bullet", () =>
		{
			var from = __instance.transform.position;
			var to = __instance.hitPosition;
			// Iterates a copy because a hit calls Vanish, which removes the monster from Live
			// mid-loop.
			foreach (var brain in Live.ToArray())
			{
				if (brain != null) brain.CheckBullet(from, to);
			}
		});
	}

	/// <summary>Кратчайшее расстояние между отрезками.</summary>
	private static float SegmentDistance(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2)
	{
		// Finds the closest points as p1 + dir1*t1 and p2 + dir2*t2 with both parameters in 0..1,
		// handling point-like segments first.
		var dir1 = q1 - p1;
		var dir2 = q2 - p2;
		var offset = p1 - p2;
		float len1 = Vector3.Dot(dir1, dir1);
		float len2 = Vector3.Dot(dir2, dir2);
		float f = Vector3.Dot(dir2, offset);
		if (len1 <= 1e-8f && len2 <= 1e-8f) return Vector3.Distance(p1, p2);
		float t1, t2;
		if (len1 <= 1e-8f) { t1 = 0f; t2 = Mathf.Clamp01(f / len2); }
		else
		{
			float c = Vector3.Dot(dir1, offset);
			if (len2 <= 1e-8f) { t2 = 0f; t1 = Mathf.Clamp01(-c / len1); }
			else
			{
				float b = Vector3.Dot(dir1, dir2);
				float denom = len1 * len2 - b * b;
				// Nearly parallel segments have a vanishing denominator and start from t1 = 0.
				t1 = denom > 1e-8f ? Mathf.Clamp01((b * f - c * len2) / denom) : 0f;
				t2 = (b * t1 + f) / len2;
				// When t2 falls outside 0..1 it is clamped and t1 recomputed for that end.
				// Example: (0,0,0)-(0,2,0) against (1,1,-1)-(1,1,1) gives t1 = t2 = 0.5 and
				// distance 1.
				if (t2 < 0f) { t2 = 0f; t1 = Mathf.Clamp01(-c / len1); }
				else if (t2 > 1f) { t2 = 1f; t1 = Mathf.Clamp01((b - c) / len1); }
			}
		}
		return Vector3.Distance(p1 + dir1 * t1, p2 + dir2 * t2);
	}

	/// <summary>Расстояние от точки до отрезка.</summary>
	private static float PointSegmentDistance(Vector3 point, Vector3 a, Vector3 b)
	{
		// A zero-length segment falls back to the distance to a.
		var direction = b - a;
		var length = direction.sqrMagnitude;
		if (length <= 1e-8f) return Vector3.Distance(point, a);
		// Example: point (0,0,3), a (0,0,0), b (0,0,2): the parameter 1.5 is clamped to 1 and the
		// distance is 1.
		float parameter = Mathf.Clamp01(Vector3.Dot(point - a, direction) / length);
		return Vector3.Distance(point, a + direction * parameter);
	}

	/// <summary>После анимации: пол, поворот головы и корпуса, лицо, челюсть, фонарь.</summary>
	private void LateTick()
	{
		// Runs every frame after animation; without a floor hit the last offset is kept.
		if (_vanished || _spawnFailed || _body == null) return;
		float dt = Time.deltaTime;

		var newOffset = FloorOffset();
		if (newOffset.HasValue)
		{
			float target = Mathf.Clamp(newOffset.Value, -FloorSnapLimit, FloorSnapLimit);
			_bodyYOffset = Mathf.MoveTowards(_bodyYOffset, target, FloorSnapSpeed * dt);
		}
		var trans = _body.transform;
		trans.localPosition = new Vector3(0f, _bodyYOffset, 0f);
		// The body's local rotation is reset each frame so all turning comes from the root and the
		// bones below.
		trans.localRotation = Quaternion.identity;

		// Предупреждение и рывок: голова на жертву без задержки.
		bool snap = _mode == Mode.Warning || _mode == Mode.Lunge;
		bool reacting = !snap && _reaction.Active;
		// Warning and lunge turn the head at 900 degrees per second, a reaction at its computed
		// speed, otherwise at the base speed.
		float yawSpeed = snap ? SnapHeadSpeed : reacting ? _reactYawSpeed : HeadYawSpeed;
		float pitchSpeed = snap ? SnapHeadSpeed : reacting ? _reactPitchSpeed : HeadPitchSpeed;

		// Example: body 0 and gaze 120 clamp the head target to 80.
		float deltaYaw = Mathf.Clamp(Mathf.DeltaAngle(_bodyYaw, _gazeYaw), -HeadYawLimit, HeadYawLimit);
		_headYaw = Mathf.MoveTowards(_headYaw, deltaYaw, yawSpeed * dt);

		_headPitch = Mathf.MoveTowards(_headPitch, Mathf.Clamp(_gazePitch, -20f, 25f), pitchSpeed * dt);

		var face = _body.Face;
		if (face != null) face.Step(dt);
		float faceHead = face != null ? face.HeadPitchOffset : 0f;
		float bodyRecoil = face != null ? face.BodyPitchOffset : 0f;

		// Поворот делится по цепочке: две трети — голове, треть — корпусу.
		if (_body.HeadSide != null) _body.HeadSide.localRotation = Quaternion.Euler(0f, _headYaw * 2f / 3f, 0f);
		if (_body.BodyTopSide != null) _body.BodyTopSide.localRotation = Quaternion.Euler(0f, _headYaw / 3f, 0f);
		if (_body.HeadUp != null) _body.HeadUp.localRotation = Quaternion.Euler(_headPitch * 2f / 3f + faceHead, 0f, 0f);
		if (_body.BodyTopUp != null) _body.BodyTopUp.localRotation = Quaternion.Euler(_headPitch / 3f + bodyRecoil, 0f, 0f);
		// When Head is its own bone it is finally set in world space to body yaw plus head yaw and
		// the head pitch.
		if (_body.Head != trans) _body.Head.rotation = Quaternion.Euler(_headPitch, _bodyYaw + _headYaw, 0f);

		// Челюсть открывается по громкости голоса.
		if (_body.Jaw != null)
		{
			float volume = _voice != null ? _voice.Loudness * _voice.VolumeMultiplier : 0f;
			// Example: volume 0.1 is scaled to 0.4, giving 40 percent of JawMaxAngle, opened
			// toward negative X.
			float angle = volume > MouthThreshold
				? Mathf.Lerp(0f, -_body.JawMaxAngle, Mathf.Clamp01(volume * MouthLoudnessScale))
				: 0f;
			_body.Jaw.localRotation = Quaternion.Slerp(
				_body.Jaw.localRotation, Quaternion.Euler(angle, 0f, 0f), MouthSpeed * Time.deltaTime);
		}

		if (face != null) face.Apply(trans);

		// The flashlight follows the posed head and its pitch.
		if (_flashlight != null) _flashlight.Tick(_body.Head, _headPitch, dt);
	}

	// ------------------------------------------------------------------ режимы движения

	/// <summary>Пауза на месте; если смотрит прямо на жертву — отвернуться.</summary>
	private void EnterPause(float duration)
	{
		// Entering a pause also resets the busy counter, so the next near encounter first tries
		// walking away.
		StopAgent();
		SetMode(Mode.Pause, duration, 0f);
		_busyCount = 0;
		_gazeTimer = 0f;
		// If the body faces the victim within 30 degrees it turns 50 to 100 degrees to a random
		// side.
		if (Victim != null && Mathf.Abs(Mathf.DeltaAngle(_bodyYaw, YawTo(Victim.transform.position))) < TurningRate)
			_bodyYawTarget = YawTo(Victim.transform.position) + Side() * Range(50f, 100f);
	}

	private void AfterPause(Vector3 position, bool hasVictim, Vector3 victimPoint, float distance)
	{
		// With the victim absent or within _keepMax there is a 20 percent chance of a short step
		// back before normal walking is tried.
		if ((!hasVictim || distance <= _keepMax) && Chance(0.2f) && TryPickStepBack(position, hasVictim, victimPoint, distance, out var backTarget))
		{
			EnterWalk(backTarget, Mode.StepBack, 0.45f);
			return;
		}

		if (TryPickWalkTarget(position, hasVictim, victimPoint, distance, out var target))
		{
			EnterWalk(target, Mode.Walk, 1f);
			return;
		}

		// With no target found the monster pauses again and retries later.
		EnterPause(Range(1f, 2f));
	}

	private void EnterWalk(Vector3 target, Mode mode, float speedFactor)
	{
		// A destination the agent rejects turns into a 1 to 2 s pause.
		if (!_agent.SetDestination(target)) { EnterPause(Range(1f, 2f)); return; }
		// Duration zero: walks end on arrival, door, timeout or stuck, never by time limit.
		SetMode(mode, 0f, speedFactor);
		_stuckTime = 0f;
		_bodyYawTarget = null;
		_gazeTimer = 0f;
		// The first door ray comes 0.25 s after the walk starts, once the path exists.
		_doorCheck = DoorCheckInterval;
	}

	private void EnterBusy(Vector3 position, Vector3 victimPosition, float distance)
	{
		// The first near encounter always tries to walk away; later ones go straight to a busy
		// pause 40 percent of the time.
		_busyCount++;
		if (_busyCount <= 1 || !Chance(0.4f))
		{
			if (TryPickBusyTarget(position, victimPosition, distance, out var target))
			{
				EnterWalk(target, Mode.BusyWalk, 0.7f);
				return;
			}
		}

		EnterBusyPause(true, victimPosition);
	}

	/// <summary>Пауза рядом с жертвой; если смотрит на неё — отвернуться.</summary>
	private void EnterBusyPause(bool hasVictim, Vector3 victimPosition)
	{
		// Busy pauses last 1.5 to 3 s; a body within 60 degrees of the victim turns 80 to 120
		// degrees away.
		StopAgent();
		SetMode(Mode.BusyPause, Range(1.5f, 3f), 0f);
		_gazeTimer = 0f;
		if (hasVictim)
		{
			float toVictim = YawTo(victimPosition);
			if (Mathf.Abs(Mathf.DeltaAngle(_bodyYaw, toVictim)) < 60f)
				_bodyYawTarget = toVictim + Side() * Range(80f, 120f);
		}
	}

	/// <summary>
	/// Every mode change resets the mode clock and the speed factor together.
	/// </summary>
	private void SetMode(Mode mode, float duration, float speedFactor)
	{
		_mode = mode;

		_modeTime = 0f;
		_modeDuration = duration;
		_speedFactor = speedFactor;
	}

	private void StopAgent()
	{
		// ResetPath is only called while on the mesh, where the agent accepts it.
		if (_agent != null && _agent.isOnNavMesh) _agent.ResetPath();
	}

	private bool Arrived()
	{
		// Пока путь строится, hasPath ещё false.
		var agent = _agent;
		// A pending path is never treated as arrival.
		if (agent.pathPending) return false;
		// No path at all counts as arrival, so a lost or finished path ends the walk.
		return !agent.hasPath ||
			   agent.remainingDistance <= agent.stoppingDistance + BulletMargin;
	}

	private bool Stuck(float deltaTime)
	{
		// Не движется и не поворачивается дольше двух секунд.
		if (_speed < BulletMargin && _yawRate < 5f && _modeTime > 1f) _stuckTime += deltaTime;
		else _stuckTime = 0f;
		return _stuckTime > 2f;
	}

	// ------------------------------------------------------------------ поиск пути

	private bool TryPickWalkTarget(Vector3 position, bool hasVictim, Vector3 victimPoint, float distance, out Vector3 target)
	{
		// Pulling means the victim is farther than _keepMax and the target should bring the
		// monster back toward them.
		bool pulling = hasVictim && distance > _keepMax;

		for (int attempt = 0; attempt < 12; attempt++)
		{
			Vector3 guess;
			if (pulling)
			{
				var away = Flat(position - victimPoint).normalized;
				float headFor = Range(_keepMax - 4f, _keepMax - 1.5f);
				// Example: _keepMin 2 and _keepMax 8 give a radius of 4 to 6.5 m, at least 3, from
				// the victim toward the monster's side within 35 degrees.
				guess = victimPoint + Quaternion.Euler(0f, Range(-35f, 35f), 0f) * away * Mathf.Max(headFor, _keepMin + 1f);
			}
			else guess = position + Quaternion.Euler(0f, Range(-180f, 180f), 0f) * Vector3.forward * Range(2f, 6f);

			// Up to 12 random guesses, each snapped to the mesh within 1.5 m.
			if (!NavMesh.SamplePosition(guess, out var hit, 1.5f, _filter)) continue;

			var hitPosition = hit.position;
			// Rejects targets on another floor or too close to the current spot.
			if (Mathf.Abs(hitPosition.y - position.y) > 2.5f) continue;
			if (Vector3.Distance(hitPosition, position) < 1.2f) continue;

			if (hasVictim)
			{
				float toVictim = Vector3.Distance(hitPosition, victimPoint);
				if (toVictim < _keepMin + 1f) continue;
				// While pulling a target must not be farther from the victim than now; otherwise
				// it must stay within _keepMax minus 0.5.
				if (pulling ? toVictim > distance : toVictim > _keepMax - 0.5f) continue;
			}

			// Маршрут не должен проходить вплотную к жертве.
			float straight = Vector3.Distance(position, hitPosition);
			// Example: straight 5 m allows 20 m when pulling and 10 m otherwise; straight 1.5 m
			// allows max(3, 5.5) = 5.5 m.
			float maxLength = pulling ? straight * 2f + 10f : Mathf.Max(straight * 2f, straight + 4f);
			if (PathOk(position, hitPosition, maxLength, hasVictim ? victimPoint : null))
			{
				target = hitPosition;
				return true;
			}
		}

		target = default;
		return false;
	}

	private bool TryPickStepBack(Vector3 position, bool hasVictim, Vector3 victimPoint, float distance, out Vector3 target)
	{
		// A step back goes behind the current facing, so the body keeps its heading while moving
		// backward.
		var backward = -transform.forward;

		for (int attempt = 0; attempt < 4; attempt++)
		{
			var guess = position + Quaternion.Euler(0f, Range(-20f, 20f), 0f) * backward * Range(0.6f, 1.2f);
			if (!NavMesh.SamplePosition(guess, out var hit, 0.5f, _filter)) continue;

			var hitPosition = hit.position;
			if (Vector3.Distance(hitPosition, position) < 0.4f) continue;
			if (Mathf.Abs(hitPosition.y - position.y) > 0.5f) continue;
			// A step back never ends closer to the victim than now or than _keepMin.
			if (hasVictim && Vector3.Distance(hitPosition, victimPoint) < Mathf.Max(distance, _keepMin)) continue;

			if (PathOk(position, hitPosition, 2f, null))
			{
				target = hitPosition;
				return true;
			}
		}

		target = default;
		return false;
	}

	private bool TryPickBusyTarget(Vector3 position, Vector3 victimPoint, float distance, out Vector3 target)
	{
		// Прочь от жертвы.
		var away = Flat(position - victimPoint);
		// A victim on the same spot uses the backward direction instead.
		if (away.sqrMagnitude < 0.01f) away = -transform.forward;
		away.Normalize();

		for (int attempt = 0; attempt < 10; attempt++)
		{
			float side = Side();
			// Away from the victim, turned 45 to 120 degrees to a random side, 1 to 2 m.
			var guess = position + Quaternion.Euler(0f, side * Range(45f, 120f), 0f) * away * Range(1f, 2f);
			if (!NavMesh.SamplePosition(guess, out var hit, 0.8f, _filter)) continue;

			var hitPosition = hit.position;
			if (Vector3.Distance(hitPosition, position) < 0.6f) continue;
			if (Mathf.Abs(hitPosition.y - position.y) > 1f) continue;
			// The target may be at most 0.3 m closer to the victim than now.
			if (Vector3.Distance(hitPosition, victimPoint) < distance - 0.3f) continue;

			if (PathOk(position, hitPosition, 4f, null))
			{
				target = hitPosition;
				return true;
			}
		}

		target = default;
		return false;
	}

	/// <summary>
	/// Путь достроен полностью, не длиннее maxLength, не проходит ближе _keepMin
	/// к точке avoid и не пересекает закрытых дверей.
	/// </summary>
	private bool PathOk(Vector3 from, Vector3 to, float maxLength, Vector3? avoid)
	{
		// Only complete paths count; the result lands in the shared _path.
		if (!NavMesh.CalculatePath(from, to, _filter, _path) || _path.status != NavMeshPathStatus.PathComplete) return false;

		var corners = _path.corners;
		float length = 0f;
		for (int i = 1; i < corners.Length; i++)
		{
			length += Vector3.Distance(corners[i - 1], corners[i]);
			// Each path segment must keep at least _keepMin from the victim.
			if (avoid.HasValue && PointSegmentDistance(avoid.Value, corners[i - 1], corners[i]) < _keepMin) return false;
		}
		// Length is the sum of the corner-to-corner distances.
		if (length > maxLength) return false;

		// Закрытая дверь на пути.
		for (int i = 1; i < corners.Length; i++)
		{
			// Any hinge-layer collider on a segment rejects the path.
			if (!DoorBetween(corners[i - 1], corners[i])) continue;
			if (_age >= _doorLogAt) _doorLogAt = _age + DoorLogInterval;
			return false;
		}
		return true;
	}

	/// <summary>Закрытая дверь между монстром и ближайшей точкой пути.</summary>
	private bool DoorAhead(float deltaTime)
	{
		// Only casts every DoorCheckInterval; between casts it reports no door.
		_doorCheck -= deltaTime;
		if (_doorCheck > 0f) return false;
		_doorCheck = DoorCheckInterval;

		var agent = _agent;
		if (agent.pathPending || !agent.hasPath) return false;
		// The steering target is the next path corner, so only the stretch just ahead is checked.
		var aheadPoint = agent.steeringTarget;
		if (!DoorBetween(transform.position, aheadPoint)) return false;
		return true;
	}

	/// <summary>
	/// Any collider on the hinge layer at waist height between the points counts; a missing layer
	/// means no doors.
	/// </summary>
	private static bool DoorBetween(Vector3 from, Vector3 to)
	{
		int mask = DoorMask;
		if (mask == 0) return false;

		var sight = Vector3.up * DoorCheckHeight;
		return Physics.Linecast(from + sight, to + sight, mask, QueryTriggerInteraction.Ignore);
	}

	// ------------------------------------------------------------------ речь

	/// <summary>Реплики с паузами; первая — вскоре после того, как жертва увидела монстра.</summary>
	private void UpdateSpeech(float deltaTime, float distance)
	{
		var voice = _voice;
		if (voice == null) return;

		// During warning, lunge or a pending vanish the voice is silenced and no phrase starts.
		if (_mode == Mode.Warning || _mode == Mode.Lunge || _pendingVanish.HasValue) { if (voice.IsPlaying) voice.StopSpeaking(); return; }

		// While a phrase plays nothing else runs; the frame it stops, the timer is set to a fresh
		// interval.
		if (voice.IsPlaying) { _wasSpeaking = true; return; }
		// Реплика закончилась — отсчёт паузы до следующей.
		if (_wasSpeaking) { _wasSpeaking = false; _phraseTimer = NextPhraseInterval(); return; }

		// The timer starts at zero, so a phrase may be tried at once; the first time the victim
		// sees the monster before any phrase, the next try is set 1 to 3 s ahead.
		if (!_firstPhraseDone && SeenByVictim && !_firstPhraseDelaySet)
		{
			_firstPhraseDelaySet = true;
			_phraseTimer = Range(SeenFirstPhraseMin, SeenFirstPhraseMax);
		}

		_phraseTimer -= deltaTime;
		if (_phraseTimer > 0f) return;

		var result = TrySpeak(voice, distance);
		if (result == SpeakResult.Spoke) { _firstPhraseDone = true; _wasSpeaking = true; return; }
		// No phrase before the first one and before being seen retries after 0.5 s; a failed play
		// or any later miss waits a normal interval.
		_phraseTimer = result == SpeakResult.NoPhrase && !_firstPhraseDone && !SeenByVictim
			? FirstPhraseRetry
			: NextPhraseInterval();
	}

	private SpeakResult TrySpeak(MimicVoice voice, float distance)
	{
		// Phrases are chosen from the bank by the imitated player's voice actor.
		var phrase = VoiceCapture.Bank.Pick(_voiceActor, _random);
		if (phrase == null)
		{
			if (!_silentLogged) { _silentLogged = true; }
			return SpeakResult.NoPhrase;
		}
		_silentLogged = false;

		// A play that fails is not counted as spoken.
		if (!voice.Play(phrase)) return SpeakResult.Failed;
		_phrasesSpoken++;
		return SpeakResult.Spoke;
	}

	private float NextPhraseInterval()
	{
		// Negative settings become zero and a max below min is raised to it: min 8 and max 5
		// always give 8.
		float min = Mathf.Max(0f, _settings.PhraseIntervalMin);
		float max = Mathf.Max(min, _settings.PhraseIntervalMax);
		return Range(min, max);
	}

	/// <summary>Голосовой чат игрока; у локального — общий экземпляр.</summary>
	private static PlayerVoiceChat VoiceOf(PlayerAvatar player)
	{
		// The player's own voice chat first; for the local player the shared instance.
		if (player.voiceChat != null) return player.voiceChat;
		if (player.isLocal && PlayerVoiceChat.instance != null) return PlayerVoiceChat.instance;
		return null;
	}

	// ------------------------------------------------------------------ поворот тела

	private void SteerBody(float deltaTime)
	{
		// Every path writes transform.rotation from _bodyYaw and measures _speed from the flat
		// agent velocity.
		var agent = _agent;
		float old = _bodyYaw;

		// Рывок: тело быстро доворачивается к жертве.
		if (_mode == Mode.Lunge)
		{
			// During a lunge the body turns toward the victim's root at 720 degrees per second and
			// the speed is fixed at LungeSpeed.
			if (Victim != null) _bodyYaw = Mathf.MoveTowardsAngle(_bodyYaw, YawTo(Victim.transform.position), LungeTurnSpeed * deltaTime);
			_yawRate = Mathf.Abs(Mathf.DeltaAngle(old, _bodyYaw)) / deltaTime;
			transform.rotation = Quaternion.Euler(0f, _bodyYaw, 0f);
			agent.speed = LungeSpeed;
			Vector3 flatVelocity = agent.velocity; flatVelocity.y = 0f; _speed = flatVelocity.magnitude;
			return;
		}

		// StepBack is not walking, so it gets no course target and keeps its facing while moving
		// backward.
		bool walking = _mode == Mode.Walk || _mode == Mode.BusyWalk;

		float? courseTarget = null;
		if (walking && agent.hasPath)
		{
			var to = Flat(agent.steeringTarget - transform.position);
			// Closer than 5 cm to the steering point keeps the previous heading to avoid jitter.
			if (to.sqrMagnitude > 0.0025f) courseTarget = Yaw(to);
		}
		else if (!walking && _mode != Mode.StepBack && _bodyYawTarget.HasValue)
			courseTarget = _bodyYawTarget;

		if (courseTarget.HasValue)
		{
			_bodyYaw = Mathf.MoveTowardsAngle(_bodyYaw, courseTarget.Value, BodyTurnSpeed * deltaTime);
			// Доехал до целевого курса — он больше не нужен.
			if (!walking && _bodyYawTarget.HasValue
				&& Mathf.Abs(Mathf.DeltaAngle(_bodyYaw, _bodyYawTarget.Value)) < 1f) _bodyYawTarget = null;
		}
		_yawRate = Mathf.Abs(Mathf.DeltaAngle(old, _bodyYaw)) / deltaTime;
		transform.rotation = Quaternion.Euler(0f, _bodyYaw, 0f);

		// При большом расхождении с курсом ходьба замедляется.
		float speedFactor = _speedFactor;
		if (walking)
		{
			// Holds the agent still while its path is computed.
			if (agent.pathPending) speedFactor = 0f;
			else if (courseTarget.HasValue)
				speedFactor *= Mathf.Clamp01(1f - (Mathf.Abs(Mathf.DeltaAngle(_bodyYaw, courseTarget.Value)) - 25f) / 45f);
		}
		agent.speed = _walkSpeed * speedFactor;

		var velocity = agent.velocity;
		velocity.y = 0f;
		_speed = velocity.magnitude;
	}

	// ------------------------------------------------------------------ взгляд

	/// <summary>Куда смотреть: на жертву, по ходу или по сторонам.</summary>
	private void UpdateGaze(float deltaTime, bool hasVictim, bool near)
	{
		// Предупреждение и рывок — взгляд на жертву.
		if ((_mode == Mode.Warning || _mode == Mode.Lunge) && hasVictim) { _gazeAhead = false; _gazeAtVictim = true; _gazeYaw = YawTo(VictimHead()); _gazePitch = PitchTo(VictimHead()); _stareTime = 0f; return; }
		// Жертва говорит — смотреть на неё.
		if (_reaction.Active && hasVictim)
		{
			// While the victim talks the gaze stays on their head and the body may turn in a pause
			// to keep them within head reach.
			_gazeAhead = false;
			_gazeAtVictim = true;
			_gazeYaw = YawTo(VictimHead());
			_gazePitch = PitchTo(VictimHead());
			_stareTime = 0f;
			KeepVictimInHeadReach();
			return;
		}
		// Counted here, not in the early returns above, so warnings and reactions do not wear the
		// glance cooldown down.
		_victimGlanceTimer -= deltaTime;
		float victimYaw = hasVictim ? YawTo(VictimHead()) : 0f;

		// Ahead gaze is pinned to the body's yaw.
		if (_gazeAhead) _gazeYaw = _bodyYaw;                        // вперёд — всегда по носу
		else if (_gazeAtVictim && hasVictim) _gazeYaw = victimYaw;

		_gazeTimer -= deltaTime;
		// PickGaze may set _gazeAhead or _gazeAtVictim again for the next period.
		if (_gazeTimer <= 0f) PickGaze(hasVictim, near, victimYaw);
		// Стоит и таращится на жертву — отвернуться.
		if (hasVictim && _speed <= MovingSpeed && Mathf.Abs(Mathf.DeltaAngle(_bodyYaw + _headYaw, victimYaw)) < 25f)
			_stareTime += deltaTime;
		else _stareTime = Mathf.Max(0f, _stareTime - deltaTime);
		if (_stareTime > StareLimit)
		{
			_stareTime = 0f;
			_victimGlanceTimer = VictimGlanceCooldown;
			_gazeAhead = false;
			_gazeAtVictim = false;
			// Looking away puts the gaze 45 to 100 degrees off the victim for 1 to 2 s.
			_gazeYaw = victimYaw + Side() * Range(45f, 100f);
			_gazePitch = Range(-5f, 10f);
			_gazeTimer = Range(1f, 2f);
			TurnBodyIfHeadTooFar();
		}
	}

	private void PickGaze(bool hasVictim, bool near, float victimYaw)
	{
		// Both flags clear first; only the branches that need them set one again.
		_gazeAhead = false;
		_gazeAtVictim = false;

		switch (_mode)
		{
			case Mode.Walk:
			case Mode.StepBack:
			case Mode.BusyWalk:
				// Walking looks ahead 65 percent of the time; otherwise it looks 25 to 65 degrees
				// to a side for a shorter time.
				if (Chance(0.65f))
				{
					_gazeAhead = true;
					_gazeYaw = _bodyYaw;
					_gazePitch = Range(0f, 8f);
					_gazeTimer = Range(1.5f, 3f);
					return;
				}
				_gazeYaw = _bodyYaw + Side() * Range(25f, 65f);
				_gazePitch = Range(-5f, 10f);
				_gazeTimer = Range(0.6f, 1.2f);
				// Уходя от жертвы, в её сторону не смотрит.
				if (_mode == Mode.BusyWalk && hasVictim) _gazeYaw = AwayFrom(_gazeYaw, victimYaw);
				return;

			case Mode.BusyPause:
				// A busy pause looks 70 to 130 degrees off the victim, or 30 to 80 degrees off the
				// body without one.
				_gazeYaw = hasVictim
					? victimYaw + Side() * Range(70f, 130f)
					: _bodyYaw + Side() * Range(30f, 80f);
				_gazePitch = Range(-5f, 15f);
				_gazeTimer = Range(1f, 2f);
				break;

			default:
				// Mostly the Pause mode: a 20 percent chance of a short glance at a victim not
				// near and not on cooldown.
				if (hasVictim && !near && _victimGlanceTimer <= 0f && Chance(0.2f))
				{
					// Редкий короткий взгляд на жертву.
					_gazeAtVictim = true;
					_gazeYaw = victimYaw;
					_gazePitch = PitchTo(VictimHead());
					_gazeTimer = Range(0.5f, 1f);
					_victimGlanceTimer = VictimGlanceCooldown;
					return;
				}
				_gazeYaw = _bodyYaw + Range(-100f, 100f);
				_gazePitch = Range(-8f, 12f);
				_gazeTimer = Range(0.7f, 1.8f);
				// Random looks that would land within 35 degrees of the victim are pushed aside.
				if (hasVictim) _gazeYaw = AwayFrom(_gazeYaw, victimYaw);
				break;
		}

		// In pauses the body turns if the new gaze is out of head reach.
		TurnBodyIfHeadTooFar();
	}

	// ------------------------------------------------------------------ реакция на голос

	/// <summary>
	/// Реакция на речь жертвы: пока жертва говорит, монстр смотрит на неё.
	/// </summary>
	private void UpdateReaction(float deltaTime, bool hasVictim, float distance)
	{
		// A reaction is only possible on the local victim's machine, outside warning, lunge and
		// pending vanish.
		bool candidate = hasVictim && Victim.isLocal && _mode != Mode.Warning && _mode != Mode.Lunge && !_pendingVanish.HasValue;
		bool talking = candidate && VictimTalking();
		// VoiceReaction decides start and end from talking time and distance; an ended and a
		// cancelled reaction are handled alike.
		switch (_reaction.Tick(deltaTime, talking, distance, candidate))
		{
			case VoiceReactionChange.Started: StartReaction(distance); break;
			case VoiceReactionChange.Ended: EndReaction(""); break;
			case VoiceReactionChange.Cancelled: EndReaction(""); break;
		}
	}

	private bool VictimTalking()
	{
		// A victim without a voice chat never counts as talking.
		var voiceChat = VoiceOf(Victim);
		return voiceChat != null && voiceChat.isTalking;
	}

	/// <summary>Начало реакции: взгляд на жертву, голова доворачивается за 0.3 с.</summary>
	private void StartReaction(float distance)
	{
		float toYaw = YawTo(VictimHead());
		float toPitch = PitchTo(VictimHead());

		_gazeAhead = false;
		_gazeAtVictim = true;
		_gazeYaw = toYaw;
		_gazePitch = toPitch;
		_stareTime = 0f;

		KeepVictimInHeadReach();

		// Gaps are measured to the clamped head target so the head covers them in 0.3 s.
		float yawGap = Mathf.Abs(Mathf.Clamp(Mathf.DeltaAngle(_bodyYaw, toYaw), -HeadYawLimit, HeadYawLimit) - _headYaw);
		float pitchGap = Mathf.Abs(Mathf.Clamp(toPitch, -20f, 25f) - _headPitch);
		// Example: a yaw gap of 90 degrees gives 300 degrees per second; small gaps keep the base
		// 160.
		_reactYawSpeed = Mathf.Max(HeadYawSpeed, yawGap / 0.3f);
		_reactPitchSpeed = Mathf.Max(HeadPitchSpeed, pitchGap / 0.3f);
	}

	/// <summary>Конец реакции: обычный выбор взгляда, жертву какое-то время не разглядывать.</summary>
	private void EndReaction(string why)
	{
		// The zero timer makes UpdateGaze pick a new look on the next frame, while the cooldown
		// keeps it off the victim.
		_gazeTimer = 0f;
		_gazeAtVictim = false;
		_stareTime = 0f;
		_victimGlanceTimer = VictimGlanceCooldown;
	}

	/// <summary>На паузе доворачивает тело, если голова не достаёт до цели взгляда.</summary>
	private bool KeepVictimInHeadReach()
	{
		// Only in pauses; measured against a pending body target if there is one, so an already
		// sufficient turn is not replaced.
		if (_mode != Mode.Pause && _mode != Mode.BusyPause) return false;
		float delta = Mathf.DeltaAngle(_bodyYawTarget ?? _bodyYaw, _gazeYaw);
		if (Mathf.Abs(delta) <= 70f) return false;
		// Example: gaze 100 degrees from the body gives a target 20 to 40 degrees short of the
		// gaze, leaving the victim within the 80 degree head limit.
		_bodyYawTarget = _gazeYaw - Mathf.Sign(delta) * Range(20f, 40f);
		return true;
	}

	private void TurnBodyIfHeadTooFar()
	{
		// Same turn as above, but measured from the current body yaw.
		if (_mode != Mode.Pause && _mode != Mode.BusyPause) return;

		float delta = Mathf.DeltaAngle(_bodyYaw, _gazeYaw);
		if (Mathf.Abs(delta) > 70f) _bodyYawTarget = _gazeYaw - Mathf.Sign(delta) * Range(20f, 40f);
	}

	// ------------------------------------------------------------------ аниматор

	private void UpdateAnimator(float deltaTime)
	{
		// Turn hold is computed even without an animator, so the timers stay consistent.
		var animator = _body.Animator;
		bool moving = _speed > MovingSpeed;

		if (!moving && _yawRate > TurningRate) _turnHold = TurningHold;
		else _turnHold -= deltaTime;
		bool turning = !moving && _turnHold > 0f;

		if (animator == null) return;
		if (_hasMoving) animator.SetBool(MovingHash, moving);
		if (_hasTurning) animator.SetBool(TurningHash, turning);
		if (_hasSprinting) animator.SetBool(SprintingHash, _mode == Mode.Lunge && moving);

		// Playback follows speed: 1.5 m/s at a 2.5 m/s walk gives 0.6; the 9 m/s lunge is capped
		// at 1.1.
		animator.speed = moving ? Mathf.Clamp(_speed / _walkSpeed, 0.5f, 1.1f) : 1f;
	}

	private void ReadAnimatorParameters(Animator animator)
	{
		// Only Bool parameters with the matching hashes set the flags.
		foreach (var parameter in animator.parameters)
		{
			if (parameter.type != AnimatorControllerParameterType.Bool) continue;
			if (parameter.nameHash == MovingHash) _hasMoving = true;
			else if (parameter.nameHash == TurningHash) _hasTurning = true;
			else if (parameter.nameHash == SprintingHash) _hasSprinting = true;
		}
	}

	// ------------------------------------------------------------------ видимость жертвой

	private void CheckSeen(float deltaTime, bool hasVictim)
	{
		// Only the local victim's view counts, and once seen the check stops for good.
		if (SeenByVictim || !hasVictim || !Victim.isLocal) return;

		_seenTimer -= deltaTime;
		if (_seenTimer > 0f) return;
		// One visibility test every 0.25 s.
		_seenTimer = SeenCheckInterval;

		var camera = Camera.main;
		if (camera == null) return;
		if (!VisibleTo(camera)) return;

		SeenByVictim = true;
	}

	private bool VisibleTo(Camera camera)
	{
		var position = transform.position;
		float height = _capsule.height;
		// Seen if the head, the capsule middle or the capsule top is in view and not blocked.
		return Visible(camera, _body.Head.position) ||
			   Visible(camera, position + Vector3.up * (height * 0.5f)) ||
			   Visible(camera, position + Vector3.up * height);
	}

	private bool Visible(Camera camera, Vector3 point)
	{
		var viewport = camera.WorldToViewportPoint(point);
		// z at or below zero is behind the camera; points outside 0..1 are off screen.
		if (viewport.z <= 0f || viewport.x < 0f || viewport.x > 1f || viewport.y < 0f || viewport.y > 1f)
			return false;

		var from = camera.transform.position;
		var toward = point - from;
		// Carried objects, carts and the own capsule are not in _seenMask, so they do not hide the
		// monster.
		return !Physics.Raycast(from, toward, toward.magnitude, _seenMask, QueryTriggerInteraction.Ignore);
	}

	// ------------------------------------------------------------------ пол под монстром

	/// <summary>Высота пола под монстром относительно корня, если пол найден.</summary>
	private float? FloorOffset()
	{
		// The ray starts 0.5 m above the root and reaches 0.6 m below it; a floor 0.2 m down
		// returns -0.2.
		if (Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out var floor, 1.1f,
			_floorMask, QueryTriggerInteraction.Ignore))
			return floor.point.y - transform.position.y;

		return null;
	}

	// ------------------------------------------------------------------ размер и скорость

	/// <summary>
	/// Капсула игрока в мировых метрах: с префаба, с имитируемого игрока или с
	/// контроллера. Если корпус не найден — капсула 0.7×2.0.
	/// </summary>
	private string MeasurePlayer(out float radius, out float height)
	{
		// Sources are tried in order: the avatar prefab, the imitated player's Collision child,
		// then the local PlayerController's collider.
		string source = "";

		var prefab = Resources.Load<GameObject>("PlayerAvatar");
		var col = prefab != null ? prefab.transform.Find("Player Avatar Controller/Collision") : null;
		if (FromCapsule(col != null ? col.GetComponent<CapsuleCollider>() : null, out radius, out height))
			return source;

		var t = Imitated.transform.Find("Collision");
		if (FromCapsule(t != null ? t.GetComponent<CapsuleCollider>() : null, out radius, out height))
			return source;

		var controller = PlayerController.instance;
		if (controller != null && FromCapsule(controller.col as CapsuleCollider, out radius, out height))
			return source;

		radius = FallbackRadius;
		height = FallbackHeight;
		return source;
	}

	private static bool FromCapsule(CapsuleCollider capsule, out float radius, out float height)
	{
		radius = 0f; height = 0f;
		// Only capsules along the Y axis are used.
		if (capsule == null || capsule.direction != 1) return false;

		var scale = capsule.transform.lossyScale;   // радиус — по самой широкой оси
		radius = capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
		// Example: radius 0.3 with scale (2,1,1) and height 1 gives radius 0.6 and height max(1,
		// 1.2) = 1.2.
		height = Mathf.Max(capsule.height * Mathf.Abs(scale.y), radius * 2f);
		return radius > 0.05f && height > 0.5f;
	}

	/// <summary>
	/// Скорость ходьбы игрока, м/с; если она не найдена или неправдоподобна — запасная.
	/// </summary>
	private static float WalkSpeed(out string source)
	{
		// The controller's original speed is preferred, then the current one; only values between
		// 0.5 and 10 m/s are accepted.
		source = "";

		var controller = PlayerController.instance;
		if (controller != null)
		{
			float original = controller.playerOriginalMoveSpeed > 0f
				? controller.playerOriginalMoveSpeed
				: controller.MoveSpeed;
			if (original > 0.5f && original < 10f) return original;
		}

		return FallbackWalkSpeed;
	}

	// ------------------------------------------------------------------ геометрия

	private float InitialYaw(Vector3 position)
	{
		// Without a victim the yaw is random.
		if (Victim == null) return Range(-180f, 180f);
		var away = Flat(position - Victim.transform.position);
		// Faces away from the victim turned 60 to 120 degrees to a side, which leaves the victim
		// 60 to 120 degrees off the body's heading.
		float baseYaw = away.sqrMagnitude > 0.01f ? Yaw(away) : Range(-180f, 180f);
		return baseYaw + Side() * Range(60f, 120f);
	}

	/// <summary>Точка головы жертвы.</summary>
	private Vector3 VictimHead()
	{
		// Without a look-at transform the point is 1.5 m above the victim's root.
		var visuals = Victim.playerAvatarVisuals;
		if (visuals != null && visuals.headLookAtTransform != null)
			return visuals.headLookAtTransform.position;
		return Victim.transform.position + Vector3.up * 1.5f;
	}

	/// <summary>
	/// Flat yaw from the root, in the same degrees as _bodyYaw.
	/// </summary>
	private float YawTo(Vector3 point)
	{
		return Yaw(Flat(point - transform.position));
	}

	/// <summary>Наклон взгляда от головы монстра к точке.</summary>
	private float PitchTo(Vector3 point)
	{
		// Positive X rotation in Unity tilts down, so a point above gives a negative pitch: 1 m up
		// at 1 m flat gives -45.
		var eye = _body != null ? _body.Head.position : transform.position + Vector3.up * 1.5f;
		var toVictim = point - eye;
		float flat = Flat(toVictim).magnitude;
		return -Mathf.Atan2(toVictim.y, Mathf.Max(flat, 0.01f)) * Mathf.Rad2Deg;
	}

	/// <summary>
	/// A yaw within 35 degrees of the victim is moved 40 to 80 degrees to its own side: victim 0
	/// and yaw 10 give 40 to 80.
	/// </summary>
	private float AwayFrom(float yaw, float victimYaw)
	{
		float delta = Mathf.DeltaAngle(victimYaw, yaw);
		return Mathf.Abs(delta) < 35f ? victimYaw + (delta >= 0f ? 1f : -1f) * Range(40f, 80f) : yaw;
	}

	/// <summary>
	/// atan2(x, z): 0 is world +Z and 90 is +X, matching Unity's Y euler angle.
	/// </summary>
	private static float Yaw(Vector3 direction) => Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;

	/// <summary>
	/// Drops the vertical part so distances and yaws ignore height.
	/// </summary>
	private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

	/// <summary>
	/// Uniform in [min, max) from the instance's own generator.
	/// </summary>
	private float Range(float min, float max) => min + (float)_random.NextDouble() * (max - min);

	private bool Chance(float probability) => _random.NextDouble() < probability;

	/// <summary>
	/// Returns -1 or 1 with equal chance.
	/// </summary>
	private float Side() => _random.Next(2) == 0 ? -1f : 1f;

	/// <summary>
	/// Pause, Walk and StepBack are free roaming, BusyWalk and BusyPause keep away from a near
	/// victim, Warning and Lunge are driven by the attack clock.
	/// </summary>
	private enum Mode
	{
		Pause = 0,
		Walk = 1,
		StepBack = 2,
		BusyWalk = 3,
		BusyPause = 4,
		Warning = 5,
		Lunge = 6,
	}

	/// <summary>
	/// Result of TrySpeak; only NoPhrase before the first phrase gets the quick retry.
	/// </summary>
	private enum SpeakResult
	{
		Spoke = 0,
		NoPhrase = 1,
		Failed = 2,
	}
}
