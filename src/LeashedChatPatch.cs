/*
 * Harmony prefix on PlayerTexter.CompleteInput: a leashed sender's chat message is replaced before
 * sending.
 */
using HarmonyLib;

namespace BigWalkLeash;

[HarmonyPatch(typeof(PlayerTexter), nameof(PlayerTexter.CompleteInput))]
internal static class LeashedChatPatch
{
    /// <summary>
    /// Shared by every sender on this machine; each replaced message flips it, so the words
    /// alternate.
    /// </summary>
    private static bool barkNext;

    [HarmonyPrefix]
    private static void BeforeSend(PlayerTexter __instance, ref string message)
    {
        if (__instance.playerCharacter == null || !LeashController.IsLeashed(__instance.playerCharacter)) return;
        message = barkNext ? "bark" : "woof";
        barkNext = !barkNext;
    }
}
