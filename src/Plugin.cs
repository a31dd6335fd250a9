/*
 * Entry point run at load. It stores the logger, binds settings, registers LeashController with
 * Il2Cpp and attaches it to a GameObject kept across scene loads, then applies attribute patches
 * and LeashNet's manual ones.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace BigWalkLeash;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class Plugin : BasePlugin
{
    public const string PluginGuid = "com.belnetix.bigwalk.leash";
    public const string PluginName = "Big Walk Leash";
    public const string PluginVersion = "1.1.25";

    internal static BepInEx.Logging.ManualLogSource Log;

    public override void Load()
    {
        Log = base.Log;
        LeashConfig.Bind(Config);

        // Registration must come before AddComponent, or Il2Cpp cannot create the injected type.
        ClassInjector.RegisterTypeInIl2Cpp<LeashController>();
        var controllerObject = new GameObject("BigWalkLeash_Controller");
        Object.DontDestroyOnLoad(controllerObject);
        controllerObject.AddComponent<LeashController>();

        var harmony = new HarmonyLib.Harmony(PluginGuid);
        harmony.PatchAll();
        LeashNet.Install(harmony);

        Log.LogInfo("Big Walk Leash loaded. Everyone in the walk needs this mod for a shared leash.");
    }
}
