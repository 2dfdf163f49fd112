// Stand-in for UnityEngine.Light and ParticleSystem: a light's strength, a particle system's settings (nothing here emits particles).
namespace UnityEngine
{
    public partial class Light : Behaviour
    {
        public float intensity = 1f;
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
    }

    public partial class ParticleSystem : Component
    {
        bool _playOnAwake = true;
        bool _emissionEnabled = true;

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

        // No system plays here, so stopping and clearing change nothing.
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
        }

        public void Clear(bool withChildren)
        {
        }
    }
}
