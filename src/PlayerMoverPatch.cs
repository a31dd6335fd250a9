using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace BigWalkLeash;

/// <summary>
/// Runs after the vanilla movement update and applies the leash constraint.
/// </summary>
[HarmonyPatch(typeof(PlayerMover), nameof(PlayerMover.FixedUpdate))]
internal static class PlayerMoverPatch
{
    /// <summary>
    /// As a postfix it runs after vanilla movement, so the leash constraint wins each physics step.
    /// </summary>
    [HarmonyPostfix]
    private static void AfterMovement(PlayerMover __instance) => LeashController.EnforceDistance(__instance);
}
