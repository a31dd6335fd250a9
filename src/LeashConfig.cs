/*
 * Declares the mod's user settings through BepInEx and exposes them as shared static entries that
 * the rest of the code reads directly. Bind must run once with the plugin's ConfigFile before any
 * entry, LeashColour, SetLeashColour or ReloadFromDisk is used, because until then every field
 * here is null. Bind registers each setting under a section and key, taking the stored value when
 * the file has one and the default otherwise. The colour helpers combine three float entries into
 * one Unity Color and write them back after clamping.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace BigWalkLeash
{
    internal static class LeashConfig
    {
        /// <summary>
        /// Kept only so ReloadFromDisk can reach the same ConfigFile that Bind was given; it stays
        /// null until Bind runs.
        /// </summary>
        private static ConfigFile file;

        /// <summary>
        /// Key entries hold a Unity KeyCode, so a player can change a binding by editing the config
        /// file without any code change.
        /// </summary>
        internal static ConfigEntry<KeyCode> ToggleKey;
        internal static ConfigEntry<KeyCode> EmergencyReleaseKey;
        internal static ConfigEntry<KeyCode> DebugPreviewKey;
        internal static ConfigEntry<KeyCode> DebugFirstPersonPreviewKey;
        internal static ConfigEntry<bool> EnableDebugKeys;
        internal static ConfigEntry<KeyCode> ColourMenuKey;
        /// <summary>
        /// Float entries that carry an AcceptableValueRange are clamped by BepInEx to that range,
        /// so readers can rely on those bounds rather than checking them again.
        /// </summary>
        internal static ConfigEntry<float> LeashLength;
        internal static ConfigEntry<float> AttachRange;
        internal static ConfigEntry<float> PullStrength;
        internal static ConfigEntry<float> RopeWidth;
        internal static ConfigEntry<bool> ShowCollar;
        internal static ConfigEntry<float> CollarRadius;
        internal static ConfigEntry<float> CollarHeightOffset;
        internal static ConfigEntry<float> CollarDepthOffset;
        internal static ConfigEntry<float> CollarDepthFineTune;
        internal static ConfigEntry<float> CrouchHorizontalFollow;
        internal static ConfigEntry<float> JumpHorizontalFollow;
        internal static ConfigEntry<float> CrouchTiltDegrees;
        internal static ConfigEntry<float> CollarTiltFollow;
        /// <summary>
        /// The three colour components are kept as separate 0 to 1 floats because a config entry
        /// holds a single value; LeashColour and SetLeashColour treat them as one colour.
        /// </summary>
        internal static ConfigEntry<float> LeashColourRed;
        internal static ConfigEntry<float> LeashColourGreen;
        internal static ConfigEntry<float> LeashColourBlue;
        internal static ConfigEntry<float> LocalFirstPersonCollarScale;
        internal static ConfigEntry<float> ColourMenuScale;
        internal static ConfigEntry<float> LocalFirstPersonAnchorHeight;
        internal static ConfigEntry<float> LocalFirstPersonAnchorBehind;

        /// <summary>
        /// Each Bind call defines its entry by section and key, so renaming either makes BepInEx
        /// treat it as a new setting and fall back to the default.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            file = config;
            ToggleKey = config.Bind("Controls", "AttachOrRelease", KeyCode.L,
                "Look at a nearby friend and press this key to attach a leash. Press it again to release your leash.");
            EmergencyReleaseKey = config.Bind("Controls", "EmergencyRelease", KeyCode.Backspace,
                "The leashed player can always press this key to immediately remove their leash.");
            DebugPreviewKey = config.Bind("Debug", "ToggleSelfPreview", KeyCode.F8,
                "Toggles a local-only preview rope between your right hand and your own neck. It does not affect movement or other players.");
            DebugFirstPersonPreviewKey = config.Bind("Debug", "ToggleFirstPersonPreview", KeyCode.F9,
                "Toggles a local-only preview using the same hidden first-person rope endpoint.");
            EnableDebugKeys = config.Bind("Debug", "EnableDebugKeys", true,
                "Enables the F8 and F9 preview keys.");
            ColourMenuKey = config.Bind("Controls", "OpenColourMenu", KeyCode.F7,
                "Opens the in-game leash colour panel.");
            // As an example of the clamping, a stored value of 25 becomes 20 and a stored value of
            // 1 becomes 1.5, while the default of 5 is left as it is.
            LeashLength = config.Bind("Host settings", "LeashLengthMetres", 5.0f,
                new ConfigDescription("Maximum separation. The host's value is used for the whole walk.", new AcceptableValueRange<float>(1.5f, 20f)));
            AttachRange = config.Bind("Host settings", "AttachRangeMetres", 4.0f,
                new ConfigDescription("How close a player must be before a leash can be attached.", new AcceptableValueRange<float>(1f, 8f)));
            PullStrength = config.Bind("Host settings", "PullBackStrength", 18.0f,
                new ConfigDescription("How quickly the leashed player is corrected when reaching the end.", new AcceptableValueRange<float>(1f, 60f)));
            RopeWidth = config.Bind("Visuals", "RopeWidth", 0.045f,
                new ConfigDescription("Thickness of the visible rope.", new AcceptableValueRange<float>(0.01f, 0.2f)));
            ShowCollar = config.Bind("Visuals", "ShowCollar", true,
                "Show a soft orange collar on the leashed player.");
            CollarRadius = config.Bind("Visuals", "CollarRadius", 0.11f,
                new ConfigDescription("Radius of the visible neck collar.", new AcceptableValueRange<float>(0.06f, 0.35f)));
            CollarHeightOffset = config.Bind("Visuals", "CollarHeightOffset", -0.005f,
                new ConfigDescription("Fine-tunes the collar height. Zero is the tested neck position.", new AcceptableValueRange<float>(-0.5f, 1.5f)));
            CollarDepthOffset = config.Bind("Visuals", "CollarDepthOffset", 0.02f,
                new ConfigDescription("Moves the collar forward (positive) or backward (negative).", new AcceptableValueRange<float>(-0.5f, 0.5f)));
            // The range here is much wider than the one on CollarDepthOffset; these numbers are
            // not metres like the other offsets.
            CollarDepthFineTune = config.Bind("Visuals", "CollarDepthFineTune", 0.0f,
                new ConfigDescription("Extra depth adjustment in tiny 0.001-unit steps. Keep the main depth value as your working baseline.", new AcceptableValueRange<float>(-50f, 50f)));
            CrouchHorizontalFollow = config.Bind("Visuals", "CrouchHorizontalFollow", 0.5f,
                new ConfigDescription("How much the collar follows the head's forward/back movement while crouching. 0 locks it to the neck; 1 fully follows the head.", new AcceptableValueRange<float>(0f, 1f)));
            JumpHorizontalFollow = config.Bind("Visuals", "JumpHorizontalFollow", 0.5f,
                new ConfigDescription("How much the collar follows the head's forward/back movement while jumping. 0 locks it to the neck; 1 fully follows the head.", new AcceptableValueRange<float>(0f, 1f)));
            CrouchTiltDegrees = config.Bind("Visuals", "CrouchTiltDegrees", 12f,
                new ConfigDescription("Extra forward tilt applied at a full crouch, because the crouch pose does not rotate the head bone.", new AcceptableValueRange<float>(-45f, 45f)));
            CollarTiltFollow = config.Bind("Visuals", "CollarTiltFollow", 0.5f,
                new ConfigDescription("How much the collar tilts with the head. 0 stays level; 1 fully follows the head tilt.", new AcceptableValueRange<float>(0f, 1f)));
            // With the defaults, LeashColour comes out as (0.95, 0.45, 0.08, 1).
            LeashColourRed = config.Bind("Colour", "Red", 0.95f, new ConfigDescription("Leash colour red component.", new AcceptableValueRange<float>(0f, 1f)));
            LeashColourGreen = config.Bind("Colour", "Green", 0.45f, new ConfigDescription("Leash colour green component.", new AcceptableValueRange<float>(0f, 1f)));
            LeashColourBlue = config.Bind("Colour", "Blue", 0.08f, new ConfigDescription("Leash colour blue component.", new AcceptableValueRange<float>(0f, 1f)));
            LocalFirstPersonCollarScale = config.Bind("Visuals", "LocalFirstPersonCollarScale", 0.5f,
                new ConfigDescription("Scale of your own collar in first-person view. Other players always see the normal size.", new AcceptableValueRange<float>(0.1f, 1f)));
            ColourMenuScale = config.Bind("Colour", "MenuScale", 1.6f,
                new ConfigDescription("Scale of the in-game F7 colour panel.", new AcceptableValueRange<float>(0.75f, 3f)));
            LocalFirstPersonAnchorHeight = config.Bind("Visuals", "LocalFirstPersonAnchorHeight", -0.3f,
                new ConfigDescription("Moves only your own first-person rope endpoint up or down from the camera.", new AcceptableValueRange<float>(-1f, 1f)));
            LocalFirstPersonAnchorBehind = config.Bind("Visuals", "LocalFirstPersonAnchorBehind", 1.2f,
                new ConfigDescription("Moves only your own first-person rope endpoint behind the camera.", new AcceptableValueRange<float>(0f, 1.5f)));
        }

        /// <summary>
        /// Rereads the file that Bind received, so values edited outside the game are picked up by
        /// the same entry objects other code already holds; it fails if Bind has not run.
        /// </summary>
        internal static void ReloadFromDisk()
        {
            file.Reload();
        }

        /// <summary>
        /// Builds a new Color on every read from the current entry values, so changes made by
        /// SetLeashColour or ReloadFromDisk show up the next time it is read; alpha is always 1.
        /// </summary>
        internal static Color LeashColour
        {
            get { return new Color(LeashColourRed.Value, LeashColourGreen.Value, LeashColourBlue.Value, 1f); }
        }

        /// <summary>
        /// Clamps before assigning, so a value of 1.3 is stored as 1 and -0.2 as 0, even though the
        /// entry ranges would limit them anyway.
        /// </summary>
        internal static void SetLeashColour(float red, float green, float blue)
        {
            // The components are assigned one after another, so any handler that reacts to a
            // single channel changing may briefly see the old green and blue alongside the new
            // red.
            LeashColourRed.Value = Mathf.Clamp01(red);
            LeashColourGreen.Value = Mathf.Clamp01(green);
            LeashColourBlue.Value = Mathf.Clamp01(blue);
        }
    }
}
