/*
 * Checks whether REPOLib's Harmony patching completed, using a REPOLib-owned prefix on
 * Resources.Load(string, Type) as the marker. If that prefix is missing, it applies a fixed list
 * of REPOLib patch classes through the caller's Harmony instance. Each class is resolved by name,
 * and a missing class or a failing patch is logged and skipped so the remaining classes still run.
 */
using System.Linq;
using HarmonyLib;

namespace evderix.Fixes;

internal static class RepoLibPatchFix
{
    private const string RepoLibHarmonyId = "REPOLib";

    private static readonly string[] SkippedPatchClasses =
    [
        "REPOLib.Patches.PlayerControllerPatch",
        "REPOLib.Patches.DebugCommandHandlerPatch",
        "REPOLib.Patches.ResourcesPatch",
        "REPOLib.Patches.SplashScreenPatch",
        "REPOLib.Patches.MetaManagerPatch",
        "REPOLib.Patches.PlayerCosmeticsPatch",
    ];

    public static void Apply(Harmony harmony)
    {
        var resourceLoad = Harmony.GetPatchInfo(AccessTools.Method(typeof(UnityEngine.Resources), "Load", [typeof(string), typeof(System.Type)]));

        // Null patch info means nothing has patched that overload at all, which also counts as not
        // applied.
        var alreadyApplied = resourceLoad != null && resourceLoad.Prefixes.Any(p => p.owner == RepoLibHarmonyId);

        if (alreadyApplied) return;

        Plugin.Logger.LogWarning("REPOLib did not finish patching the game. Applying its remaining patches.");

        foreach (var className in SkippedPatchClasses)
        {
            var type = AccessTools.TypeByName(className);

            if (type == null)
            {
                Plugin.Logger.LogWarning($"  {className}: not found in this REPOLib version");
                continue;
            }

            try
            {
                harmony.CreateClassProcessor(type).Patch();
                Plugin.Logger.LogInfo($"  {className}: applied");
            }
            catch (System.Exception e)
            {
                Plugin.Logger.LogWarning($"  {className}: failed ({e.InnerException?.Message ?? e.Message})");
            }
        }
    }
}
