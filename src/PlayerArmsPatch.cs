/*
 * After every PlayerArms LateUpdate, passes that instance to LeashController.RefreshHandAnchor.
 */
using HarmonyLib;

namespace BigWalkLeash;

[HarmonyPatch(typeof(PlayerArms), "LateUpdate")]
internal static class PlayerArmsPatch
{
    [HarmonyPostfix]
    private static void AfterArms(PlayerArms __instance) => LeashController.RefreshHandAnchor(__instance);
}
