/*
 * Starts the mod: it binds the configuration, creates a persistent object that carries
 * LeashController, and applies both the attribute-based Harmony patches and LeashNet's manual
 * ones.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace BigWalkLeash;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class Plugin : BasePlugin
{
    public const string PluginGuid = "com.belnetix.bigwalk.leash";
    public const string PluginName = "Big Walk Leash";
    public const string PluginVersion = "1.0.8";

    internal static ManualLogSource Log;

    public override void Load()
    {
        Log = base.Log;
        LeashConfig.Bind(Config);
        // The injected type must be registered with Il2Cpp before AddComponent can create it.
        ClassInjector.RegisterTypeInIl2Cpp<LeashController>();
        GameObject holder = new("BigWalkLeash_Controller");
        // Keeps the controller alive across scene loads.
        UnityEngine.Object.DontDestroyOnLoad(holder);
        holder.AddComponent<LeashController>();

        Harmony harmony = new(PluginGuid);
        // PatchAll picks up attribute patches such as the PlayerMover postfix, while LeashNet's
        // prefixes are patched by hand in Install.
        harmony.PatchAll();
        LeashNet.Install(harmony);
        Log.LogInfo("Big Walk Leash loaded. Everyone in the walk needs this mod for a shared leash.");
    }
}
