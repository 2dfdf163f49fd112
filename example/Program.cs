using System;
using UnityEngine;

namespace evderix.Example
{
    // Plays the host: what the game and BepInEx would do around the plug-in, then frames.
    public static class Program
    {
        public const float Frame = 0.05f;

        public static void Main(string[] args)
        {
            // The game's resources are there before anything loads.
            TrophyWorld.RegisterTemplate();
            MimicWorld.RegisterResources();

            Chainloader.LoadPlugin();

            // The game starts its run after the plug-ins have loaded.
            var run = RunWorld.Build();
            LevelWorld.Build(run);
            TruckWorld.Build();
            VoiceWorld.Build();
            MimicWorld.Build();

            Run(Frame);
            LevelWorld.Show();
            Run(MimicWorld.Seconds - Frame);
        }

        // Steps frames, giving each world its scripted part after every frame.
        public static void Run(float seconds)
        {
            float end = Time.time + seconds;
            while (Time.time < end - 1e-4f)
            {
                Host.Step(Frame);
                EachFrame?.Invoke();
            }
        }

        // What the scripted players and voices do between frames.
        public static event Action EachFrame;
    }
}
