/*
 * Registers the leash mod's BepInEx settings and exposes them as static entries that the rest of
 * the mod reads directly. Bind must run once with the plugin's ConfigFile before any entry is
 * read, because every field starts as null. Other code reads the entries live each frame, so
 * values reloaded from disk or changed through SetLeashColour take effect on the next read.
 * LeashColour and SetLeashColour turn the three colour entries into a single Unity Color and back.
 */
using BepInEx.Configuration;
using UnityEngine;
namespace BigWalkLeash;

internal static class LeashConfig {
    /// <summary>
    /// Kept only so that ReloadFromDisk can reach the same ConfigFile. Calling ReloadFromDisk
    /// before Bind would dereference null.
    /// </summary>
    static ConfigFile file = null!;
    /// <summary>
    /// The key entries are KeyCode values that the controller passes to Input.GetKeyDown every
    /// frame, so after an edit and a reload, the new key works on its next press.
    /// </summary>
    internal static ConfigEntry<KeyCode> ToggleKey = null!;
    internal static ConfigEntry<KeyCode> EmergencyReleaseKey = null!;
    internal static ConfigEntry<KeyCode> DebugPreviewKey = null!;
    internal static ConfigEntry<KeyCode> ColourMenuKey = null!;
    internal static ConfigEntry<float> LeashLength = null!;
    internal static ConfigEntry<float> AttachRange = null!;
    internal static ConfigEntry<float> PullStrength = null!;
    internal static ConfigEntry<float> RopeWidth = null!;
    internal static ConfigEntry<bool> ShowCollar = null!;
    internal static ConfigEntry<float> CollarRadius = null!;
    internal static ConfigEntry<float> CollarHeightOffset = null!;
    internal static ConfigEntry<float> CollarDepthOffset = null!;
    internal static ConfigEntry<float> CollarDepthFineTune = null!;
    internal static ConfigEntry<float> CrouchHorizontalFollow = null!;
    internal static ConfigEntry<float> JumpHorizontalFollow = null!;
    internal static ConfigEntry<float> CrouchTiltDegrees = null!;
    internal static ConfigEntry<float> CollarTiltFollow = null!;
    internal static ConfigEntry<float> LeashColourRed = null!;
    internal static ConfigEntry<float> LeashColourGreen = null!;
    internal static ConfigEntry<float> LeashColourBlue = null!;
    internal static ConfigEntry<float> LocalFirstPersonCollarScale = null!;
    internal static ConfigEntry<float> ColourMenuScale = null!;
    internal static ConfigEntry<float> LocalFirstPersonAnchorHeight = null!;
    internal static ConfigEntry<float> LocalFirstPersonAnchorBehind = null!;
    /// <summary>
    /// Each config.Bind call finds or creates an entry by section and key. A value already stored
    /// in the file is used instead of the default shown here.
    /// </summary>
    internal static void Bind(ConfigFile config) {
        file = config;
        ToggleKey = config.Bind("Controls","AttachOrRelease",KeyCode.L,"Look at a nearby friend and press this key to attach a leash. Press it again to release your leash.");
        EmergencyReleaseKey = config.Bind("Controls","EmergencyRelease",KeyCode.Backspace,"The leashed player can always press this key to immediately remove their leash.");
        DebugPreviewKey = config.Bind("Debug","ToggleSelfPreview",KeyCode.F8,"Toggles a local-only preview rope between your right hand and your own neck. It does not affect movement or other players.");
        ColourMenuKey = config.Bind("Controls","OpenColourMenu",KeyCode.F7,"Opens the in-game leash colour panel.");
        // AcceptableValueRange makes BepInEx clamp values into the range. For example, a
        // LeashLengthMetres of 30 in the file reads back as 20.
        LeashLength=config.Bind("Host settings","LeashLengthMetres",5f,new ConfigDescription("Maximum separation. The host's value is used for the whole walk.",new AcceptableValueRange<float>(1,20)));
        AttachRange=config.Bind("Host settings","AttachRangeMetres",4f,new ConfigDescription("How close a player must be before a leash can be attached.",new AcceptableValueRange<float>(1,8)));
        PullStrength=config.Bind("Host settings","PullBackStrength",18f,new ConfigDescription("How quickly the leashed player is corrected when reaching the end.",new AcceptableValueRange<float>(1,60)));
        RopeWidth=config.Bind("Visuals","RopeWidth",0.045f,new ConfigDescription("Thickness of the visible rope.",new AcceptableValueRange<float>(0.01f,0.2f)));
        ShowCollar=config.Bind("Visuals","ShowCollar",true,"Show a soft orange collar on the leashed player.");
        CollarRadius=config.Bind("Visuals","CollarRadius",0.11f,new ConfigDescription("Radius of the visible neck collar.",new AcceptableValueRange<float>(0.06f,0.35f)));
        CollarHeightOffset=config.Bind("Visuals","CollarHeightOffset",-0.005f,new ConfigDescription("Fine-tunes the collar height. Zero is the tested neck position.",new AcceptableValueRange<float>(-0.5f,1.5f)));
        CollarDepthOffset=config.Bind("Visuals","CollarDepthOffset",0.02f,new ConfigDescription("Moves the collar forward (positive) or backward (negative).",new AcceptableValueRange<float>(-0.5f,0.5f)));
        // The controller multiplies this by 0.001 and adds it to CollarDepthOffset, so the full
        // range moves the collar by at most 0.05 units. For example, 20 adds 0.02.
        CollarDepthFineTune=config.Bind("Visuals","CollarDepthFineTune",0f,new ConfigDescription("Extra depth adjustment in tiny 0.001-unit steps. Keep the main depth value as your working baseline.",new AcceptableValueRange<float>(-50f,50f)));
        CrouchHorizontalFollow=config.Bind("Visuals","CrouchHorizontalFollow",0.5f,new ConfigDescription("How much the collar follows the head's forward/back movement while crouching. 0 locks it to the neck; 1 fully follows the head.",new AcceptableValueRange<float>(0,1)));
        JumpHorizontalFollow=config.Bind("Visuals","JumpHorizontalFollow",0.5f,new ConfigDescription("How much the collar follows the head's forward/back movement while jumping. 0 locks it to the neck; 1 fully follows the head.",new AcceptableValueRange<float>(0,1)));
        // Draw scales this by the target's smoothed crouch amount, so the default of 12 gives 6
        // degrees at half crouch.
        CrouchTiltDegrees=config.Bind("Visuals","CrouchTiltDegrees",12f,new ConfigDescription("Extra forward tilt applied at a full crouch, because the crouch pose does not rotate the head bone.",new AcceptableValueRange<float>(-45f,45f)));
        CollarTiltFollow=config.Bind("Visuals","CollarTiltFollow",0.5f,new ConfigDescription("How much the collar tilts with the head. 0 stays level; 1 fully follows the head tilt.",new AcceptableValueRange<float>(0,1)));
        LeashColourRed=config.Bind("Colour","Red",0.95f,new ConfigDescription("Leash colour red component.",new AcceptableValueRange<float>(0,1)));
        LeashColourGreen=config.Bind("Colour","Green",0.45f,new ConfigDescription("Leash colour green component.",new AcceptableValueRange<float>(0,1)));
        LeashColourBlue=config.Bind("Colour","Blue",0.08f,new ConfigDescription("Leash colour blue component.",new AcceptableValueRange<float>(0,1)));
        // Only used when Draw decides the target is the local player in first person. It scales
        // the collar radius and width there.
        LocalFirstPersonCollarScale=config.Bind("Visuals","LocalFirstPersonCollarScale",0.5f,new ConfigDescription("Scale of your own collar in first-person view. Other players always see the normal size.",new AcceptableValueRange<float>(0.1f,1)));
        ColourMenuScale=config.Bind("Colour","MenuScale",1.6f,new ConfigDescription("Scale of the in-game F7 colour panel.",new AcceptableValueRange<float>(0.75f,3f)));
        // Both anchor values replace the collar position entirely in local first person. The rope
        // end is placed relative to the camera instead of the neck.
        LocalFirstPersonAnchorHeight=config.Bind("Visuals","LocalFirstPersonAnchorHeight",-0.3f,new ConfigDescription("Moves only your own first-person rope endpoint up or down from the camera.",new AcceptableValueRange<float>(-1,1)));
        LocalFirstPersonAnchorBehind=config.Bind("Visuals","LocalFirstPersonAnchorBehind",1.2f,new ConfigDescription("Moves only your own first-person rope endpoint behind the camera.",new AcceptableValueRange<float>(0,1.5f)));
    }
    /// <summary>
    /// Rereads the file and overwrites the in-memory values. The controller calls this before
    /// toggling the colour panel or the self-preview, so hand edits to the file show up.
    /// </summary>
    internal static void ReloadFromDisk() => file.Reload();
    /// <summary>
    /// Alpha is fixed at 1, and a new Color is built on each read, so it always reflects the
    /// current entries.
    /// </summary>
    internal static Color LeashColour => new(LeashColourRed.Value,LeashColourGreen.Value,LeashColourBlue.Value,1);
    internal static void SetLeashColour(float red,float green,float blue) {
        // Clamp01 keeps each component in 0..1 before storing it. For example, 1.3 is stored as 1
        // and -0.2 as 0.
        LeashColourRed.Value=Mathf.Clamp01(red); LeashColourGreen.Value=Mathf.Clamp01(green); LeashColourBlue.Value=Mathf.Clamp01(blue);
    }
}
