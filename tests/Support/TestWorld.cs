using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using evderix.Mimic;
using UnityEngine;
using Xunit;

// The plug-in and the stand-ins keep state in statics, as in a game process; the job tests share one.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace evderix.Tests.Support
{
    // Starts each job test from an empty world, with the plug-in not loaded yet.
    internal static class TestWorld
    {
        public static readonly string ConfigPath = Path.Combine("BepInEx", "config", "examplemaker.evderix.cfg");

        public static void Fresh()
        {
            new Harmony("evderix.tests").UnpatchAll();
            Host.Reset();
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);

            // What a new game process would start with.
            Set(typeof(VoiceCapture), "_installed", false);
            Set(typeof(VoiceCapture), "_callbacksRegistered", false);
            Set(typeof(VoiceCapture), "_wasMainMenu", false);
            Set(typeof(VoiceCapture), "_offThreadError", null);
            var streams = typeof(VoiceCapture).GetField("Streams", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null);
            streams!.GetType().GetMethod("Clear")!.Invoke(streams, null);
            VoiceCapture.Clear();
            MimicGuard.Reset();
            typeof(evderix.Valuables.TrophyValuable).GetProperty("Prefab", BindingFlags.Static | BindingFlags.NonPublic)!
                .SetValue(null, null);
        }

        static void Set(Type type, string field, object value) =>
            type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, value);

        // Captures what the plug-in and the stand-ins print while the action runs.
        public static string Output(Action action)
        {
            var before = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(before);
            }
            return writer.ToString();
        }
    }
}
