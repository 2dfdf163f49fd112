using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using evderix.Mimic.Logic;

namespace evderix.Mimic
{
    // decides when a mimic appears and when it vanishes. the rule itself lives in
    // Logic.LonelinessRule; this script feeds it player snapshots, tracks level
    // changes, picks a spawn point and applies the vanish rules.
    internal sealed class MimicDirector : MonoBehaviour
    {
        private MimicSettings _settings;
        private LonelinessRule _rule;

        // the cadence.
        private const float CycleSeconds = 0.5f;
        private const float SpawnRetrySeconds = 5f;

        // passed to the game's behind-the-player point search
        private const float BehindDot = 0f;
        private const float EyeHeight = 0f;
        // how far off the floor a spawn is allowed to sample
        private const float SpawnSampleRadius = 2f;
        // the longest walking path allowed, as a multiple of the max spawn distance.
        private const float PathLengthFactor = 2f;
        private const float SummaryInterval = 10f;

        private readonly System.Random _random = new System.Random();

        // per-level state, reset on every level change.
        private LevelGenerator _level;
        private bool _levelGenerated;
        private bool _wasMainMenu;

        private float _cycleTimer;
        private float _elapsed;
        private float _spawnRetry;

        private bool _levelSeenRunning;
        private bool _activeForced;
        private bool _vanishRequested;

        private bool _imitatedDeadAtSpawn;
        private bool _noColleagueLogged;
        private bool _couldSpawn;
        private float _summaryTimer;

        public static MimicDirector Instance { get; private set; }
        public MimicBrain Active { get; private set; }

        public static void Create(GameObject host, Harmony harmony)
        {
            host.AddComponent<MimicDirector>();
            // the patches are only installed when the extras are on.
            if (MimicSettings.Current.Enabled) MimicBrain.InstallPatches(harmony);
        }

        private void Awake()
        {
            Instance = this;
            // settings are read once at start, not every tick
            _settings = MimicSettings.Current;
            _rule = NewRule();
            // The delegate is cached so MimicGuard.Run does not allocate a new one each frame.
            _tick = Tick;
        }

        private LonelinessRule NewRule()
        {
            return new LonelinessRule(_settings, _settings.DebugImitateSelf);
        }

        private Action _tick;

        private void Update()
        {
            // voice capture runs even when the extras are off.
            VoiceCapture.Pump();
            // The guard is never consulted while the extras are off.
            if (!_settings.Enabled) return;
            if (MimicGuard.Disabled)
            {
                // once the guard has tripped, it is reset only from the main menu.
                ResetGuardInMenu();
                return;
            }
            MimicGuard.Run("director", _tick);
        }

        private void ResetGuardInMenu()
        {
            try
            {
                if (RunManager.instance != null && SemiFunc.IsMainMenu()) MimicGuard.Reset();
            }
            catch (Exception)
            {
            }
        }

        private void Tick()
        {
            float dt = Time.deltaTime;

            // entering the main menu ends the match.
            bool inMenu = RunManager.instance != null && SemiFunc.IsMainMenu();
            // Only the edge into the menu counts, so OnMatchLeft runs once per visit rather than
            // every frame spent there.
            if (inMenu && !_wasMainMenu) OnMatchLeft();
            _wasMainMenu = inMenu;

            DetectLevelChange();

            // Unity overloads == so a destroyed brain compares equal to null while the reference
            // is still set; ReferenceEquals tells the two apart and clears the stale reference.
            if (!ReferenceEquals(Active, null) && Active == null) Active = null; // a destroyed brain is forgotten

            _elapsed += dt;
            _cycleTimer -= dt;
            // The timer counts down per frame. Cycle gets the real time accumulated since the last
            // cycle, not the fixed 0.5 seconds, so a slow frame is not lost.
            if (_cycleTimer > 0f) return;
            _cycleTimer = CycleSeconds;

            float step = _elapsed;
            _elapsed = 0f;
            Cycle(step);
        }

        // ---- leaving a match, ending a level ----

        private void OnMatchLeft()
        {
            if (Active != null) Active.Vanish(VanishReason.LevelEnd);
            Active = null;
            // A fresh rule drops all loneliness and cooldown state carried over from the match.
            _rule = NewRule();
            _level = null;
            _levelGenerated = false;
            _levelSeenRunning = false;
            _spawnRetry = 0f;
        }

        private void DetectLevelChange()
        {
            var found = LevelGenerator.Instance;
            bool generated = found != null && found.Generated;

            if (generated)
            {
                // a different instance counts as a new level too.
                if (found != _level || !_levelGenerated)
                {
                    _level = found;
                    if (Active != null) Active.Vanish(VanishReason.LevelEnd);
                    _rule.ResetLevel();
                    _levelSeenRunning = false;
                    _spawnRetry = 0f;
                    _summaryTimer = 0f;
                    if (RunManager.instance != null && RunManager.instance.levelCurrent != null)
                    {
                        var name = RunManager.instance.levelCurrent.name;
                    }
                }
            }

            // Updated every tick, including while nothing is generated, so the next generated
            // state is seen as a change.
            _levelGenerated = generated;
        }

        // a level is running only while it is being played, not in the shop or the lobby.
        private static bool LevelRunning()
        {
            return RunManager.instance != null
                   && SemiFunc.RunIsLevel()
                   && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated
                   && GameDirector.instance != null
                   && GameDirector.instance.currentState == GameDirector.gameState.Main;
        }

        // ---- the cadence: gather, step the brain, maybe spawn ----

        private void Cycle(float step)
        {
            bool levelRunning = LevelRunning();
            BuildSnapshots();

            _rule.Tick(step, levelRunning, _snapshots);
            // Resolve runs once per level, on the first cycle that finds the level running.
            if (levelRunning && !_levelSeenRunning)
            {
                _levelSeenRunning = true;
                ClownLaugh.Resolve();
            }
            LogSummary(step, levelRunning);

            if (Active != null)
            {
                CheckVanishRules(levelRunning);
                return;
            }
            if (!levelRunning) return;
            // The retry delay only counts down while the level runs and no mimic is active.
            if (_spawnRetry > 0f) _spawnRetry -= step;

            // While the rule refuses to spawn, the no-colleague flag is cleared so the next lack
            // of a colleague is noticed again.
            if (!_rule.CanSpawn) { _noColleagueLogged = false; return; }
            if (_spawnRetry > 0f) return;

            TrySpawn();
        }

        private void BuildSnapshots()
        {
            _snapshots.Clear();
            _avatars.Clear();
            var dir = GameDirector.instance;
            var list = dir != null ? dir.PlayerList : null;
            if (list == null) return;

            var camera = Camera.main;
            foreach (var player in list)
            {
                if (player == null) continue;
                var view = player.photonView;
                var owner = view != null ? view.Owner : null;
                int actor = ModPresence.ActorOf(view);
                var volume = player.RoomVolumeCheck;
                Vector3 p = player.transform.position;
                _snapshots.Add(new PlayerSnapshot
                {
                    Actor = actor,
                    IsLocal = player.isLocal,
                    Alive = !player.isDisabled && !player.deadSet,
                    HasMod = player.isLocal || (owner != null && ModPresence.Has(owner)),
                    Position = new System.Numerics.Vector3(p.x, p.y, p.z),
                    InTruckOrExtraction = volume != null && (volume.inTruck || volume.inExtractionPoint),
                    VisibleToLocal = !player.isLocal && SeenByLocal(camera, PlayerPoint(player)),
                    BankSeconds = VoiceCapture.Bank.SecondsFor(actor),
                });
                _avatars.Add(player);
            }
        }

        private static Vector3 PlayerPoint(PlayerAvatar player)
        {
            var target = player.PlayerVisionTarget;
            if (target != null && target.VisionTransform != null)
                return target.VisionTransform.position;
            // Without a vision target, a point 1.2 units above the feet stands in for the body.
            return player.transform.position + Vector3.up * 1.2f;
        }

        // what the local player can see: inside the camera frustum and with a clear ray.
        private static bool SeenByLocal(Camera camera, Vector3 point)
        {
            if (camera == null) return false;
            if (!SemiFunc.InPlayerCameraLocalFrustum(camera, point, camera.farClipPlane)) return false;
            Vector3 from = camera.transform.position;
            Vector3 dir = point - from;
            // Any hit on SeeMask between the camera and the point blocks the view; trigger
            // colliders never block it.
            return !Physics.Raycast(from, dir, dir.magnitude, MimicBrain.SeeMask,
                                    QueryTriggerInteraction.Ignore);
        }

        // ---- the spawn ----
        private readonly List<PlayerSnapshot> _snapshots = new List<PlayerSnapshot>();
        private readonly List<PlayerAvatar> _avatars = new List<PlayerAvatar>();

        private void TrySpawn()
        {
            // the victim is the local player.
            int victimIndex = -1;
            // If more than one snapshot is local, the last one is used; with none there is no
            // victim and nothing spawns.
            for (int i = 0; i < _snapshots.Count; i++) if (_snapshots[i].IsLocal) victimIndex = i;
            if (victimIndex < 0) return;

            PlayerAvatar victim = _avatars[victimIndex];

            // the colleague is picked by the rule, then resolved back to its avatar.
            int? colleagueActor = _rule.PickColleague(_snapshots, _random);
            if (colleagueActor == null)
            {
                if (!_noColleagueLogged) _noColleagueLogged = true;
                return;
            }
            _noColleagueLogged = false;

            PlayerAvatar colleague = null;
            for (int i = 0; i < _snapshots.Count; i++)
                if (_snapshots[i].Actor == colleagueActor.Value) { colleague = _avatars[i]; }
            // A colleague without visuals cannot be copied, so it is handled like a failed spawn
            // point and waits out the retry delay.
            if (colleague == null || colleague.playerAvatarVisuals == null)
            {
                _spawnRetry = SpawnRetrySeconds;
                return;
            }

            if (!TryPickSpawnPoint(victim, out var spawn, out var how))
            {
                _spawnRetry = SpawnRetrySeconds;
                return;
            }

            var brain = MimicBrain.Spawn(victim, colleague, spawn);
            if (brain.SpawnFailed)
            {
                _spawnRetry = SpawnRetrySeconds;
                return;
            }
            Register(brain, forced: false);
        }

        private string ColleagueSummary()
        {
            return "";
        }

        private bool TryPickSpawnPoint(PlayerAvatar victim, out Vector3 point, out string how)
        {
            point = default;
            how = "";

            var level = LevelGenerator.Instance;
            if (level == null || level.NavMeshSurface == null || !level.NavMeshReady)
            {
                return false;
            }

            var filter = new UnityEngine.AI.NavMeshQueryFilter
            {
                agentTypeID = level.NavMeshSurface.agentTypeID,
                areaMask = UnityEngine.AI.NavMesh.AllAreas,
            };
            Vector3 victimPosition = victim.transform.position;
            // The victim's own position is snapped to the navmesh first; without that, no
            // candidate path has a valid end.
            if (!UnityEngine.AI.NavMesh.SamplePosition(
                    victimPosition, out var victimOnMesh, SpawnSampleRadius, filter))
                return false;

            var camera = Camera.main;
            var path = new UnityEngine.AI.NavMeshPath();
            // Counters for each rejection reason; both calls to PickFrom add into the same array.
            var stats = new int[6]; // truck, range, notSampled, seen, pathInvalid, pathTooFar
            float top = MimicBrain.StandingHeight;
            // A SpawnMaxDistance of 20 allows walking paths up to 40, so points close in a
            // straight line but far around walls are rejected.
            float maxPath = PathLengthFactor * _settings.SpawnMaxDistance;

            // first choice: the game's own level points behind the victim.
            var native = SemiFunc.LevelPointsGetVisiblePointsBehindPlayers(
                BehindDot, _settings.SpawnMaxDistance, EyeHeight, victim);
            if (PickFrom(native, victimPosition, victimOnMesh.position, filter, camera,
                         path, stats, top, maxPath,
                         out point, out _))
                return true;

            // fallback: any level point within the spawn range.
            var within = SemiFunc.LevelPointGetWithinDistance(
                victimPosition, _settings.SpawnMinDistance, _settings.SpawnMaxDistance);
            if (PickFrom(within, victimPosition, victimOnMesh.position, filter, camera,
                         path, stats, top, maxPath,
                         out point, out _))
                return true;

            return false;
        }

        // the first candidate that is outside the truck, in range, on the navmesh,
        // out of sight, and close enough to the victim along its walking path.
        private bool PickFrom(
            List<LevelPoint> points, Vector3 victimPosition, Vector3 victimOnMesh,
            UnityEngine.AI.NavMeshQueryFilter filter, Camera camera,
            UnityEngine.AI.NavMeshPath path, int[] stats, float top, float maxPath,
            out Vector3 point, out float pathLength)
        {
            point = default;
            pathLength = 0f;
            if (points == null || points.Count == 0) return false;

            // start at a random candidate so the choice varies.
            int start = _random.Next(points.Count);
            for (int step = 0; step < points.Count; step++)
            {
                var candidate = points[(start + step) % points.Count];
                if (candidate == null) continue;

                // never from inside the truck.
                if (candidate.Truck) { stats[0]++; continue; }

                Vector3 candidatePosition = candidate.transform.position;
                float distance = Vector3.Distance(candidatePosition, victimPosition);
                // The native behind-player search is bounded only by the max distance, so the min
                // distance is enforced again here.
                if (distance < _settings.SpawnMinDistance || distance > _settings.SpawnMaxDistance)
                { stats[1]++; continue; }

                // a point off the navmesh is not a spot.
                if (!UnityEngine.AI.NavMesh.SamplePosition(
                        candidatePosition, out var onMesh, SpawnSampleRadius, filter))
                { stats[2]++; continue; }
                Vector3 on = onMesh.position;

                // "seen" means any part of him: torso, head or top.
                bool seen =
                    SeenByLocal(camera, on + Vector3.up * 0.9f)
                    || SeenByLocal(camera, on + Vector3.up * 1.6f)
                    || SeenByLocal(camera, on + Vector3.up * top);
                if (seen) { stats[3]++; continue; }

                // the victim must be reachable by a complete, short enough path.
                if (!UnityEngine.AI.NavMesh.CalculatePath(on, victimOnMesh, filter, path)
                    || path.status != UnityEngine.AI.NavMeshPathStatus.PathComplete)
                { stats[4]++; continue; }
                float walked = PathLength(path);
                if (walked > maxPath) { stats[5]++; continue; }

                point = on;
                pathLength = walked;
                return true;
            }
            return false;
        }

        // the length of a computed path along its corners.
        private static float PathLength(UnityEngine.AI.NavMeshPath path)
        {
            var corners = path.corners;
            float length = 0f;
            // The sum of straight segments between corners; with fewer than two corners the length
            // is 0.
            for (int i = 1; i < corners.Length; i++)
                length += Vector3.Distance(corners[i - 1], corners[i]);
            return length;
        }

        // ---- vanish rules, in priority order ----

        private void Register(MimicBrain brain, bool forced)
        {
            Active = brain;
            _activeForced = forced;
            _vanishRequested = false;
            // remember whether the imitated colleague was already dead at spawn.
            _imitatedDeadAtSpawn = brain.Imitated != null
                                   && (brain.Imitated.deadSet || brain.Imitated.isDisabled);
            // OnVanished unsubscribes itself, so each brain holds at most one handler.
            brain.Vanished += OnVanished;
        }

        private void OnVanished(MimicBrain brain, VanishReason reason)
        {
            brain.Vanished -= OnVanished;
            // A brain that vanishes after being replaced must not clear the current Active or
            // start the cooldown on its behalf.
            if (!ReferenceEquals(brain, Active)) return;
            Active = null;
            // Only spawns made by the rule begin the rule's cooldown.
            if (_activeForced) return; // a forced mimic never starts the cooldown
            _rule.OnMimicGone();
        }

        private void CheckVanishRules(bool levelRunning)
        {
            var brain = Active;
            // one request per spawn.
            if (_vanishRequested) return;

            var victim = brain.Victim;
            var imitated = brain.Imitated;
            VanishReason? reason = null;
            string detail = "";

            // Order matters: a dead or missing victim ends even a forced mimic, and every later
            // rule applies only to a mimic that was not forced.
            if (victim == null || victim.deadSet || victim.isDisabled)
                reason = VanishReason.VictimGone;
            else if (!_activeForced && !levelRunning)
                reason = VanishReason.VictimGone;
            else if (!_activeForced && victim.RoomVolumeCheck != null && victim.RoomVolumeCheck.inTruck)
                reason = VanishReason.VictimGone;
            else if (!_activeForced && ImitatedGone(victim, imitated, out detail))
                reason = VanishReason.ImitatedGone;
            else if (!_activeForced && Crowd(victim, out detail))
                reason = VanishReason.Crowd;
            else if (!_activeForced && brain.Age >= _settings.MaxLifetime)
                reason = VanishReason.Lifetime;

            if (!reason.HasValue) return;

            _vanishRequested = true;
            brain.RequestVanish(reason.Value);
        }

        // is the imitated colleague out of the picture: gone, or dead or seen after a
        // spawn on a living colleague, or alive again after a spawn on a dead one.
        private bool ImitatedGone(PlayerAvatar victim, PlayerAvatar imitated, out string detail)
        {
            detail = "";
            // _avatars and _snapshots are filled in step in BuildSnapshots, so the avatar index
            // also selects that player's snapshot.
            int i = _avatars.IndexOf(imitated);
            if (imitated == null || i < 0) return true;
            bool gone;
            if (_imitatedDeadAtSpawn)
                gone = !imitated.deadSet && !imitated.isDisabled; // dead in, alive again = different
            else
                gone = imitated.deadSet || imitated.isDisabled || _snapshots[i].VisibleToLocal;
            return gone;
        }

        // is someone else close enough to the victim to break the solo requirement.
        private bool Crowd(PlayerAvatar victim, out string detail)
        {
            detail = "";
            for (int i = 0; i < _avatars.Count; i++)
            {
                var player = _avatars[i];
                var snapshot = _snapshots[i];
                // Dead or disabled players never count as company.
                if (player == victim || !snapshot.Alive) continue;
                if (Vector3.Distance(player.transform.position, victim.transform.position) <= _settings.AloneRadius)
                {
                    return true;
                }
            }
            return false;
        }

        private void LogSummary(float step, bool levelRunning)
        {
            bool couldSpawn = _rule.CanSpawn;
            var changed = _couldSpawn != couldSpawn && levelRunning;
            _couldSpawn = couldSpawn;

            if (!levelRunning) return;

            _summaryTimer -= step;
            if (_summaryTimer > 0f) return;
            _summaryTimer = SummaryInterval;
        }
    }
}
