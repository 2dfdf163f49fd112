// Stand-in for UnityEngine.AI.NavMeshAgent: walks its transform along a path on the stand-in's NavMesh each frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum ObstacleAvoidanceType
    {
        NoObstacleAvoidance,
        HighQualityObstacleAvoidance,
    }

    public partial class NavMeshAgent : Behaviour
    {
        // How far from the surface the agent may be and still stand on it; Warp looks farther.
        const float OnMeshTolerance = 0.5f;
        const float WarpTolerance = 1f;
        const float DestinationTolerance = 2f;

        public int agentTypeID;
        /// <summary>
        /// radius, height, avoidancePriority and obstacleAvoidanceType are only stored by this
        /// stub, and nothing in it reads them, so agents pass through each other. Unity's
        /// NavMeshAgent uses them to steer around other agents and obstacles.
        /// </summary>
        public float radius = 0.5f;
        public float height = 2f;
        public float baseOffset;
        public float speed = 3.5f;
        public float acceleration = 8f;
        public float angularSpeed = 120f;
        public float stoppingDistance;
        public bool autoBraking = true;
        public bool updateRotation = true;
        public int avoidancePriority = 50;
        public ObstacleAvoidanceType obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;

        [NonSerialized] List<Vector3> _corners = new();
        // Index of the corner the agent is heading for.
        [NonSerialized] int _next;
        [NonSerialized] Vector3 _velocity;

        public Vector3 velocity
        {
            get => _velocity;
            set => _velocity = value;
        }

        // Paths are computed at once, so none is ever waiting.
        public bool pathPending => false;

        public bool hasPath => _corners.Count > 0;

        public Vector3 steeringTarget => hasPath ? _corners[_next] : Feet;

        // Along the rest of the path: to the next corner, then corner to corner.
        public float remainingDistance
        {
            get
            {
                if (!hasPath) return 0f;
                float left = Vector3.Distance(Feet, _corners[_next]);
                for (int i = _next + 1; i < _corners.Count; i++) left += Vector3.Distance(_corners[i - 1], _corners[i]);
                return left;
            }
        }

        public bool isOnNavMesh
        {
            get
            {
                if (!isActiveAndEnabled) return false;
                var scene = NavScene.Take(agentTypeID, NavMesh.AllAreas);
                return scene != null && scene.Floor(Feet, OnMeshTolerance, OnMeshTolerance, out _);
            }
        }

        Vector3 Feet => transform.position - Vector3.up * baseOffset;

        public bool SetDestination(Vector3 target)
        {
            if (!isActiveAndEnabled) return false;
            var scene = NavScene.Take(agentTypeID, NavMesh.AllAreas);
            if (scene == null
                || !scene.Floor(Feet, OnMeshTolerance, OnMeshTolerance, out var from)
                || !scene.Floor(target, DestinationTolerance, DestinationTolerance, out var to))
                return false;
            var corners = new List<Vector3>();
            scene.Route(from, to, corners);
            _corners = corners;
            _next = _corners.Count > 1 ? 1 : 0;
            return true;
        }

        public void ResetPath()
        {
            _corners.Clear();
            _next = 0;
        }

        // Puts the agent on the surface at (or just under or over) the position, without a path.
        public bool Warp(Vector3 newPosition)
        {
            var scene = NavScene.Take(agentTypeID, NavMesh.AllAreas);
            if (scene == null || !scene.Floor(newPosition, WarpTolerance, WarpTolerance, out var floor)) return false;
            ResetPath();
            _velocity = Vector3.zero;
            transform.position = floor + Vector3.up * baseOffset;
            return true;
        }

        internal override void HostTick(float deltaTime)
        {
            if (!isActiveAndEnabled || deltaTime <= 0f) return;
            var start = Feet;
            float current = _velocity.magnitude;

            if (!hasPath)
            {
                // Without a path it brakes where it stands.
                _velocity = current > 0f ? _velocity * (Mathf.MoveTowards(current, 0f, acceleration * deltaTime) / current) : Vector3.zero;
                if (_velocity.sqrMagnitude > 0f)
                {
                    var scene = NavScene.Take(agentTypeID, NavMesh.AllAreas);
                    if (scene != null && scene.Floor(start + _velocity * deltaTime, OnMeshTolerance, OnMeshTolerance, out var floor))
                        transform.position = floor + Vector3.up * baseOffset;
                    else _velocity = Vector3.zero;
                }
                Turn(deltaTime);
                return;
            }

            float left = remainingDistance;
            float wanted = left <= stoppingDistance ? 0f : speed;
            // Braking so as to come to rest at the stopping distance.
            if (autoBraking && _next == _corners.Count - 1)
                wanted = Math.Min(wanted, MathF.Sqrt(2f * acceleration * Math.Max(0f, left - stoppingDistance)));
            float moveSpeed = Mathf.MoveTowards(current, wanted, acceleration * deltaTime);
            float step = Math.Min(moveSpeed * deltaTime, Math.Max(0f, left - stoppingDistance));

            var at = start;
            while (step > 0f && _next < _corners.Count)
            {
                var corner = _corners[_next];
                float toCorner = Vector3.Distance(at, corner);
                if (toCorner > step)
                {
                    at += (corner - at) / toCorner * step;
                    break;
                }
                at = corner;
                step -= toCorner;
                if (_next < _corners.Count - 1) _next++;
                else break;
            }

            _velocity = (at - start) / deltaTime;
            transform.position = at + Vector3.up * baseOffset;
            Turn(deltaTime);
        }

        void Turn(float deltaTime)
        {
            if (!updateRotation) return;
            var flat = _velocity;
            flat.y = 0f;
            if (flat.sqrMagnitude < 1e-6f) return;
            // Turns about the vertical toward where it moves, at most angularSpeed degrees a second.
            float yaw = Mathf.MoveTowardsAngle(transform.eulerAngles.y, Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg, angularSpeed * deltaTime);
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        }
    }
}
