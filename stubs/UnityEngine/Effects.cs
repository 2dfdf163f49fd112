// Stand-in for UnityEngine.Light and ParticleSystem: a light's switch and strength, a particle system's play state.
namespace UnityEngine
{
    public partial class Light : Behaviour
    {
        public float intensity = 1f;
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting,
    }

    public partial class ParticleSystem : Component
    {
        bool _playOnAwake = true;
        bool _emissionEnabled = true;
        bool _playing;
        int _particleCount;

        // A view on the system's settings: writing through it changes the system.
        public struct MainModule
        {
            readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system) => _system = system;

            public bool playOnAwake
            {
                get => _system._playOnAwake;
                set => _system._playOnAwake = value;
            }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem _system;

            internal EmissionModule(ParticleSystem system) => _system = system;

            public bool enabled
            {
                get => _system._emissionEnabled;
                set => _system._emissionEnabled = value;
            }
        }

        public MainModule main => new MainModule(this);

        public EmissionModule emission => new EmissionModule(this);

        public bool isPlaying => _playing;

        public int particleCount => _particleCount;

        // Stand-in only: the host starts a system, which then holds one particle per emitting frame.
        public void Play()
        {
            _playing = true;
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var system in Systems(withChildren))
            {
                system._playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) system._particleCount = 0;
            }
        }

        public void Clear(bool withChildren)
        {
            foreach (var system in Systems(withChildren)) system._particleCount = 0;
        }

        ParticleSystem[] Systems(bool withChildren) =>
            withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        internal override void HostTick(float deltaTime)
        {
            if (_playing && _emissionEnabled) _particleCount++;
        }
    }
}
