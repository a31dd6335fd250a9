using HarmonyLib;

namespace BigWalkLeash;

/// <summary>
/// Runs after each PlayerArms.LateUpdate, once this frame's arm pose is set.
/// </summary>
[HarmonyPatch(typeof(PlayerArms), "LateUpdate")]
internal static class PlayerArmsPatch
{
    [HarmonyPostfix]
    private static void AfterArms(PlayerArms __instance) => LeashController.RefreshHandAnchor(__instance);
}

/// <summary>
/// Runs after each PlayerMover.FixedUpdate, after the game's own movement step.
/// </summary>
[HarmonyPatch(typeof(PlayerMover), "FixedUpdate")]
internal static class PlayerMoverPatch
{
    [HarmonyPostfix]
    private static void AfterMovement(PlayerMover __instance) => LeashController.EnforceDistance(__instance);
}
