/*
 * Reads the local player's key presses and turns them into leash requests through LeashNet: attach
 * to the player in view, release, change rope length, and apply colour and maximum length from a
 * small menu. It also clears LeashState after the network stops, and on a server rebroadcasts the
 * current links every five seconds. In LateUpdate it mirrors every LeashState link into a
 * RopeVisual keyed by the target's net id, creating renderers when first needed and disposing
 * those whose key is no longer in use. It samples each player's standing collar-to-head-bone
 * offset, which RopeVisual uses to place the collar. The static members reach this component
 * through the instance set in Awake.
 */
using UnityEngine;
using Mirror;
using HarmonyLib;
using BepInEx;
using System;
using System.Collections.Generic;

namespace BigWalkLeash;

/// <summary>
/// Draws the rope between each leash holder and leashed player, plus the collar on the leashed one.
/// Handles the leash controls and pulls the leashed local player back when the rope is stretched.
/// </summary>
public sealed class LeashController : MonoBehaviour
{
    /// <summary>
    /// Key for the self-preview rope in visuals, stored alongside real target net ids;
    /// UpdateVisuals adds it to activeTargets while a preview is on, so the pruning pass keeps that
    /// renderer.
    /// </summary>
    private const uint DebugPreviewId = uint.MaxValue;
    /// <summary>
    /// Set in Awake and cleared in OnDestroy. While it is null, the static helpers that need it
    /// return early or return false.
    /// </summary>
    private static LeashController? instance;

    /// <summary>
    /// One rope-and-collar renderer per leashed player's net id, plus the preview key.
    /// UpdateVisuals creates entries when first needed and disposes them once their key is missing
    /// from activeTargets.
    /// </summary>
    private readonly Dictionary<uint, RopeVisual> visuals = new();
    /// <summary>
    /// Standing calibrations per player net id. UpdateStandingCalibrations fills them, and
    /// TryGetStandingCalibration hands one out only after its Time reaches 1.
    /// </summary>
    private readonly Dictionary<uint, StandingCalibration> standingCalibrations = new();
    private readonly HashSet<uint> activeTargets = new();  // link targets drawn this frame, for pruning
    /// <summary>
    /// Reused scratch list: keys are gathered here first because the dictionary cannot be changed
    /// while it is being enumerated.
    /// </summary>
    private readonly List<uint> removeVisuals = new();
    /// <summary>
    /// Unscaled time at which the server next rebroadcasts links.
    /// </summary>
    private float nextStateBroadcast;
    /// <summary>
    /// Unscaled time of the next calibration sample, 0.05s after the previous one.
    /// </summary>
    private float nextStandingCalibrationSample;
    /// <summary>
    /// The two preview flags exclude each other: HandleControls switches one off whenever it
    /// switches the other on.
    /// </summary>
    private bool debugPreview;
    private bool firstPersonPreview;
    private bool showColourMenu;
    /// <summary>
    /// The slider values below are copied from config each time the menu key is pressed. They are
    /// written back only by Apply colour.
    /// </summary>
    private float colourRed;
    private float colourGreen;
    private float colourBlue;
    private float leashLimit;
    /// <summary>
    /// Remembers that a client or server was running, so Update clears LeashState once, on the
    /// first frame after both stop.
    /// </summary>
    private bool wasNetworkActive;

    public LeashController(IntPtr pointer) : base(pointer) { }

    /// <summary>
    /// The most recently awakened controller becomes the one the static helpers use.
    /// </summary>
    private void Awake() => instance = this;

    private void OnDestroy()
    {
        // Clears the field only if it still points at this component, so destroying an older copy
        // leaves a newer one registered.
        if (instance == this) instance = null;
    }

    private void Update()
    {
        HandleControls();
        if (NetworkClient.active || NetworkServer.active) wasNetworkActive = true;
        else if (wasNetworkActive) { LeashState.Clear(); wasNetworkActive = false; }  // disconnected: drop stale ropes
        // Unscaled time keeps the five-second interval independent of Time.timeScale.
        if (NetworkServer.active && Time.unscaledTime >= nextStateBroadcast)
        {
            nextStateBroadcast = Time.unscaledTime + 5f;
            LeashNet.RebroadcastCurrentLinks();
        }
    }

    /// <summary>
    /// LateUpdate runs after every Update, so ropes are placed at the positions players reached
    /// this frame.
    /// </summary>
    private void LateUpdate() => UpdateVisuals();

    // moves the rope's start to the holder's current hand
    internal static void RefreshHandAnchor(PlayerArms? arms)
    {
        // Every visual receives the player; each one redraws only if that player is its current
        // holder.
        if (instance == null || arms == null || arms.playerCharacter == null) return;
        foreach (var visual in instance.visuals.Values)
            visual.RefreshHandAnchor(arms.playerCharacter);
    }

    private void OnGUI()
    {
        if (!showColourMenu) return;

        // Scaling GUI.matrix enlarges the whole window, including its position. At scale 2 the
        // 20,20 rect with size 290x270 draws at 40,40 with size 580x540. The previous matrix is
        // restored at the end so other GUI drawing is unaffected.
        var previousMatrix = GUI.matrix;
        GUI.matrix = Matrix4x4.Scale(Vector3.one * LeashConfig.ColourMenuScale.Value);
        GUILayout.BeginArea(new Rect(20f, 20f, 290f, 270f), "Big Walk Leash — Colour", GUI.skin.window);
        GUILayout.Label("Red");
        colourRed = GUILayout.HorizontalSlider(colourRed, 0f, 1f);
        GUILayout.Label("Green");
        colourGreen = GUILayout.HorizontalSlider(colourGreen, 0f, 1f);
        GUILayout.Label("Blue");
        colourBlue = GUILayout.HorizontalSlider(colourBlue, 0f, 1f);
        GUILayout.Space(6f);
        GUILayout.Label($"Max leash length: {leashLimit:0.0}m");
        // The slider limits the maximum length to between 1.5m and 20m.
        leashLimit = GUILayout.HorizontalSlider(leashLimit, 1.5f, 20f);
        GUILayout.Space(8f);
        if (GUILayout.Button("Apply colour"))
        {
            // Config is written first. The network requests follow only when the local player has
            // a net id, so offline only the config changes.
            LeashConfig.SetLeashColour(colourRed, colourGreen, colourBlue);
            LeashConfig.LeashLength.Value = leashLimit;
            if (TryGetLocalNetId(out var netId))
            {
                LeashNet.RequestColourUpdate(netId);
                LeashNet.RequestLengthUpdate(netId, leashLimit);
            }
        }
        // Closing without Apply discards the slider edits; they are reloaded from config the next
        // time the key opens the menu.
        if (GUILayout.Button("Close")) showColourMenu = false;
        GUILayout.EndArea();
        GUI.matrix = previousMatrix;
    }

    private void HandleControls()
    {
        // Without a local player that has a nonzero net id, no control works, including the colour
        // menu key.
        if (!TryFindLocalPlayer(out var local) || !TryGetNetId(local, out var localNetId)) return;
        // The checks run in a fixed order (menu, debug keys, emergency release, leashed block,
        // holder controls, attach), and each one returns, so a frame acts on at most one of them.
        if (Input.GetKeyDown(LeashConfig.ColourMenuKey.Value))
        {
            // Reloads the file so the sliders show edits made on disk; the same key both opens and
            // closes the menu.
            LeashConfig.ReloadFromDisk();
            showColourMenu = !showColourMenu;
            colourRed = LeashConfig.LeashColourRed.Value;
            colourGreen = LeashConfig.LeashColourGreen.Value;
            colourBlue = LeashConfig.LeashColourBlue.Value;
            leashLimit = LeashConfig.LeashLength.Value;
            return;
        }

        // The debug previews respond only while EnableDebugKeys is set.
        if (LeashConfig.EnableDebugKeys.Value && Input.GetKeyDown(LeashConfig.DebugPreviewKey.Value))
        {
            LeashConfig.ReloadFromDisk();
            debugPreview = !debugPreview;
            if (debugPreview) firstPersonPreview = false;
            Plugin.Log.LogInfo(debugPreview ? "Self-preview leash enabled." : "Self-preview leash disabled.");
            return;
        }

        if (LeashConfig.EnableDebugKeys.Value && Input.GetKeyDown(LeashConfig.DebugFirstPersonPreviewKey.Value))
        {
            LeashConfig.ReloadFromDisk();
            firstPersonPreview = !firstPersonPreview;
            if (firstPersonPreview) debugPreview = false;
            Plugin.Log.LogInfo(firstPersonPreview ? "First-person preview leash enabled." : "First-person preview leash disabled.");
            return;
        }

        // the emergency key ends the player's own leash
        if (Input.GetKeyDown(LeashConfig.EmergencyReleaseKey.Value) &&
            LeashState.TryGetForTarget(localNetId, out var ownLead))
        {
            LeashNet.RequestRelease(ownLead.HolderId, ownLead.TargetId);
            return;
        }

        // a leashed player cannot start holding one
        if (LeashState.TryGetForTarget(localNetId, out _))
        {
            if (Input.GetKeyDown(LeashConfig.ToggleKey.Value))
                Plugin.Log.LogInfo("Leashed players cannot hold a leash.");
            return;
        }

        // holder: scroll to reel the rope in or let it out
        if (LeashState.TryGetForHolder(localNetId, out var held))
        {
            // Scrolling is ignored while the colour menu is shown.
            if (!showColourMenu)
            {
                var scroll = Input.mouseScrollDelta.y;
                if (Mathf.Abs(scroll) > 0.001f)
                {
                    // 0.5m per notch, bounded above by the configured maximum
                    float newLength = Mathf.Clamp(held.Length + scroll * 0.5f, 1.5f, LeashConfig.LeashLength.Value);
                    LeashNet.RequestLengthUpdate(localNetId, newLength);
                }
            }

            if (Input.GetKeyDown(LeashConfig.ToggleKey.Value))
                LeashNet.RequestRelease(held.HolderId, held.TargetId);
            return;
        }

        // Attaching happens only when the local player is neither leashed nor holding a rope.
        if (!Input.GetKeyDown(LeashConfig.ToggleKey.Value)) return;
        LeashConfig.ReloadFromDisk();

        // Config is reloaded just before this, so the current AttachRange applies to the search.
        var target = FindPlayerYouAreLookingAt(local);
        if (target == null || !TryGetNetId(target, out var targetNetId))
        {
            Plugin.Log.LogInfo("No nearby player in view to leash.");
            return;
        }

        LeashNet.RequestAttach(localNetId, targetNetId);
    }

    // Best player roughly ahead of the camera: within range, cos(angle) past the cutoff, most centred wins.
    private static PlayerCharacter? FindPlayerYouAreLookingAt(PlayerCharacter local)
    {
        if (local.cameraTransform == null || local.kernal == null || PlayerCharacter.allPlayerCharacters == null) return null;

        var eye = local.cameraTransform.position;
        var aim = local.cameraTransform.forward;
        // 0.8 is about 36.9 degrees off the view direction.
        const float minDot = 0.8f;  // cos of the maximum angle off the view direction
        // Because best starts at the cutoff, only dots above 0.8 qualify, and each accepted player
        // raises the bar. With dots 0.85 then 0.95, the second wins. On an exact tie the earlier
        // player stays.
        float best = minDot;
        PlayerCharacter? found = null;
        foreach (var other in PlayerCharacter.allPlayerCharacters)
        {
            // Skips the local player and anyone without a kernal, which is the point aimed at.
            if (!IsAlive(other) || other == local || other.kernal == null) continue;
            var to = other.kernal.position - eye;
            float distance = to.magnitude;
            // Distance runs from the camera to the other player's kernal. Players closer than 0.01
            // are skipped, which also keeps the division below away from zero.
            if (distance > LeashConfig.AttachRange.Value || distance < 0.01f) continue;
            float dot = Vector3.Dot(aim, to / distance);
            if (dot <= best) continue;
            best = dot;
            found = other;
        }
        return found;
    }

    private void UpdateVisuals()
    {
        // Calibrations are updated first, so a calibration that completes this frame can already
        // be used by Draw.
        UpdateStandingCalibrations();
        activeTargets.Clear();
        foreach (var link in LeashState.All)
        {
            // The target is marked active before the players are looked up. If a player can't be
            // found this frame, the rope is not drawn but its renderer is kept.
            activeTargets.Add(link.TargetId);
            if (!TryFindPlayer(link.HolderId, out var holder) || !TryFindPlayer(link.TargetId, out var target)) continue;
            if (!visuals.TryGetValue(link.TargetId, out var visual))
            {
                visual = new RopeVisual();
                visuals.Add(link.TargetId, visual);
            }
            // Passing true lets a leashed local player in first person get the camera-relative
            // anchor; false means that anchor is not forced.
            visual.Draw(holder, target, link.Colour, true, false);
        }

        // The self-preview uses the local player as both holder and target, and always draws the
        // normal collar.
        if (debugPreview && TryFindLocalPlayer(out var local))
        {
            activeTargets.Add(DebugPreviewId);
            if (!visuals.TryGetValue(DebugPreviewId, out var visual))
            {
                visual = new RopeVisual();
                visuals.Add(DebugPreviewId, visual);
            }
            visual.Draw(local, local, LeashConfig.LeashColour, false, false);
        }
        else if (firstPersonPreview && TryFindLocalPlayer(out var localPlayer))
        {
            activeTargets.Add(DebugPreviewId);
            if (!visuals.TryGetValue(DebugPreviewId, out var visual))
            {
                visual = new RopeVisual();
                visuals.Add(DebugPreviewId, visual);
            }
            visual.Draw(localPlayer, localPlayer, LeashConfig.LeashColour, true, true);
        }

        // drop renderers for players who left or links that ended
        removeVisuals.Clear();
        // Any renderer whose key was not marked this frame belongs to an ended link or a left
        // player; it is disposed here and removed below.
        foreach (var pair in visuals)
        {
            if (activeTargets.Contains(pair.Key)) continue;
            pair.Value.Dispose();
            removeVisuals.Add(pair.Key);
        }
        foreach (var key in removeVisuals) visuals.Remove(key);
    }

    private void UpdateStandingCalibrations()
    {
        // Sampling runs at most every 0.05s of unscaled time. Each accepted sample adds 0.05 to
        // Time, so a calibration completes after roughly twenty samples.
        if (Time.unscaledTime < nextStandingCalibrationSample) return;
        nextStandingCalibrationSample = Time.unscaledTime + 0.05f;
        if (PlayerCharacter.allPlayerCharacters == null) return;

        foreach (var player in PlayerCharacter.allPlayerCharacters)
        {
            if (!TryGetNetId(player, out var netId)) continue;
            // A completed calibration is skipped before any measuring, so it is never updated
            // again.
            if (standingCalibrations.TryGetValue(netId, out var calibration) && calibration.Time >= 1f) continue;
            // Only grounded, upright frames produce a sample. Crouching or airborne frames add
            // nothing, so a calibration needs about a second of standing rather than a second of
            // wall time.
            if (!RopeVisual.TryGetStandingData(player, out var offset, out var bonePosition)) continue;

            if (!standingCalibrations.TryGetValue(netId, out calibration))
            {
                calibration = new StandingCalibration();
                standingCalibrations.Add(netId, calibration);
            }
            if (calibration.Time >= 1f) continue;
            calibration.OffsetTotal += offset;
            calibration.Samples++;
            // Running mean. For example, offset y values of -0.20 and -0.22 give a mean of -0.21.
            calibration.Offset = calibration.OffsetTotal / calibration.Samples;
            // Unlike the offset, the bone position is simply the latest sample.
            calibration.BoneLocalPosition = bonePosition;
            calibration.Time += 0.05f;
        }
    }

    /// <summary>
    /// Returns false until a player's calibration has reached a full second, so RopeVisual relies
    /// on its own sampling until then.
    /// </summary>
    private static bool TryGetStandingCalibration(PlayerCharacter player, out Vector3 offset, out Vector3 boneLocalPosition)
    {
        offset = Vector3.zero;
        boneLocalPosition = Vector3.zero;
        if (instance == null || !TryGetNetId(player, out var netId) ||
            !instance.standingCalibrations.TryGetValue(netId, out var calibration) || calibration.Time < 1f) return false;
        offset = calibration.Offset;
        boneLocalPosition = calibration.BoneLocalPosition;
        return true;
    }

    // Runs only for the local leashed player: past the rope length, outward motion is removed
    // and a capped pull back toward the holder is applied.
    internal static void EnforceDistance(PlayerMover mover)
    {
        var player = mover.pc;
        // Only the local player's own rigidbody is changed.
        if (!IsAlive(player) || !player.isLocalPlayer || !TryGetNetId(player, out var netId)) return;
        if (!LeashState.TryGetForTarget(netId, out var link) || !TryFindPlayer(link.HolderId, out var holder)) return;
        if (player.kernal == null || holder.kernal == null || player.rb == null) return;

        // The rope is measured from the holder's kernal, not from the hand the rope is drawn from.
        var anchor = holder.kernal.position;
        var offset = player.kernal.position - anchor;
        float current = offset.magnitude;
        // Nothing happens within the rope length. A near-zero distance is skipped, which also
        // guards the division below.
        if (current <= link.Length || current < 0.001f) return;

        var direction = offset / current;
        var velocity = player.rb.linearVelocity;
        // Positive means moving away from the holder. Only that part is removed; sideways and
        // inward motion stay.
        float outward = Vector3.Dot(velocity, direction);
        if (outward > 0f) velocity -= direction * outward;  // drop outward motion

        // The pull grows with the overshoot and is capped at PullStrength. With strength 10 and a
        // 3m rope, 3.05m gives 0.5, 3.5m gives 5, and anything from 4m on gives 10.
        float pull = Mathf.Min((current - link.Length) * LeashConfig.PullStrength.Value, LeashConfig.PullStrength.Value);
        // The pull is subtracted along the outward direction, so the body is sped back toward the
        // holder.
        player.rb.linearVelocity = velocity - direction * pull;
    }

    /// <summary>
    /// Linear scan that returns the first player whose net id matches. On failure, player is null.
    /// </summary>
    internal static bool TryFindPlayer(uint netId, out PlayerCharacter player)
    {
        player = null!;
        var players = PlayerCharacter.allPlayerCharacters;
        if (players == null) return false;
        for (int i = 0; i < players.Count; i++)
        {
            var candidate = players[i];
            if (IsAlive(candidate) && TryGetNetId(candidate, out var id) && id == netId)
            {
                player = candidate;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the first player flagged as the local player.
    /// </summary>
    private static bool TryFindLocalPlayer(out PlayerCharacter player)
    {
        player = null!;
        var players = PlayerCharacter.allPlayerCharacters;
        if (players == null) return false;
        for (int i = 0; i < players.Count; i++)
        {
            var candidate = players[i];
            if (!IsAlive(candidate) || !candidate.isLocalPlayer) continue;
            player = candidate;
            return true;
        }
        return false;
    }

    internal static bool TryGetLocalNetId(out uint netId)
    {
        // netId stays 0 when no local player is found.
        netId = 0;
        return TryFindLocalPlayer(out var player) && TryGetNetId(player, out netId);
    }

    // consulted by the chat patch, which replaces a leashed player's messages with barks
    internal static bool IsLeashed(PlayerCharacter player) =>
        TryGetNetId(player, out var netId) && LeashState.TryGetForTarget(netId, out _);

    /// <summary>
    /// Zero is rejected, so every id this class stores or compares is nonzero.
    /// </summary>
    private static bool TryGetNetId(PlayerCharacter player, out uint netId)
    {
        netId = 0;
        if (!IsAlive(player) || player.playerNetworking == null) return false;
        netId = player.playerNetworking.netId;
        return netId != 0;
    }

    private static bool IsAlive(PlayerCharacter player) => player != null;

    /// <summary>
    /// Calibration data for one player. Offset is the mean of OffsetTotal over Samples, in the
    /// body's yaw-only frame; BoneLocalPosition is the head bone in kernal-local space; Time counts
    /// sampled seconds in 0.05 steps.
    /// </summary>
    private sealed class StandingCalibration
    {
        internal Vector3 OffsetTotal;
        internal int Samples;
        internal float Time;
        internal Vector3 Offset;
        internal Vector3 BoneLocalPosition;
    }

    /// <summary>
    /// Owns a rope renderer and a collar renderer, each with its own material. Draw places both,
    /// RefreshHandAnchor redraws only the rope, and Dispose destroys all four objects, which
    /// DontDestroyOnLoad would otherwise keep across scene loads.
    /// </summary>
    private sealed class RopeVisual
    {
        private const float NeckHeightBaseline = -0.19f;  // collar height relative to the head's camera uprighter
        private readonly GameObject ropeObject, collarObject;
        private readonly LineRenderer rope, collar;
        private readonly Material ropeMaterial, collarMaterial;
        private Transform? collarBone;
        private PlayerCharacter holder = null!;  // set by the first Draw call
        /// <summary>
        /// end is the collar-side rope point from the latest Draw; RefreshHandAnchor reuses it.
        /// </summary>
        private Vector3 end, collarOffsetFromBone;
        /// <summary>
        /// This visual's own standing calibration. It is reset when the neck bone changes and can
        /// be replaced by the shared one from the controller.
        /// </summary>
        private bool hasStandingBonePosition;
        private Vector3 standingBoneLocalPosition;
        private float standingCalibrationTime;
        private Vector3 standingOffsetTotal;
        private int standingOffsetSamples;

        internal RopeVisual()
        {
            ropeObject = new GameObject("Big Walk Leash Rope");
            UnityEngine.Object.DontDestroyOnLoad(ropeObject);
            rope = ropeObject.AddComponent<LineRenderer>();
            // 20 points give the rope's sag curve.
            rope.positionCount = 20;
            rope.numCapVertices = 3;
            rope.widthMultiplier = LeashConfig.RopeWidth.Value;
            // Sprites/Default draws vertex colours, so the start and end colours set in Draw show
            // on the lines.
            ropeMaterial = new Material(Shader.Find("Sprites/Default"));
            rope.material = ropeMaterial;

            collarObject = new GameObject("Big Walk Leash Collar");
            UnityEngine.Object.DontDestroyOnLoad(collarObject);
            collar = collarObject.AddComponent<LineRenderer>();
            collar.positionCount = 20;
            collar.loop = true;
            // Collar points are in local space: the circle is set around the origin, and Draw
            // moves and turns collarObject to place it.
            collar.useWorldSpace = false;
            collar.numCapVertices = 3;
            collar.widthMultiplier = 0.035f;
            collarMaterial = new Material(Shader.Find("Sprites/Default"));
            collar.material = collarMaterial;
        }

        internal void Draw(PlayerCharacter holder, PlayerCharacter target, Color colour, bool useFirstPersonAnchor, bool forceFirstPersonAnchor)
        {
            // Remembered so RefreshHandAnchor can tell which player holds this rope.
            this.holder = holder;
            // The camera anchor is used when a preview forces it, or when the target is the local
            // player and the camera is near their neck.
            bool drawFirstPersonAnchor = forceFirstPersonAnchor || (useFirstPersonAnchor && IsLocalFirstPerson(target));
            var hand = GetHand(holder);
            // Without a hand transform, the rope starts 0.8m above the holder's kernal.
            var handPosition = hand ? hand.position : holder.kernal.position + Vector3.up * 0.8f;
            var targetUprighter = target.head == null ? null : target.head.cameraUprighter;
            float crouch = target.croucher == null ? 0f : target.croucher.smoothedCrouchness;
            // For example, a crouchCameraOffset of 0.5 at crouch 0.4 lowers the collar by 0.2.
            float crouchHeadDrop = target.croucher == null ? 0f : target.croucher.crouchCameraOffset * crouch;
            float collarHeight = NeckHeightBaseline + LeashConfig.CollarHeightOffset.Value - crouchHeadDrop;
            // With no camera uprighter the collar sits 1.7m above the kernal, minus the crouch
            // drop.
            var collarPosition = targetUprighter == null
                ? target.kernal.position + Vector3.up * (1.7f - crouchHeadDrop)
                : targetUprighter.position + Vector3.up * collarHeight;
            var neckBone = target.registry == null ? null : target.registry.headBone;
            var fixedCollarPosition = collarPosition;
            if (neckBone != null)
            {
                // calibrate the collar's offset from the neck bone in the upright pose
                if (collarBone != neckBone)
                {
                    hasStandingBonePosition = false;
                    standingCalibrationTime = 0f;
                    standingOffsetTotal = Vector3.zero;
                    standingOffsetSamples = 0;
                }
                // Kept in kernal space so drift from the standing pose can be measured below.
                var currentBonePosition = target.kernal.InverseTransformPoint(neckBone.position);
                bool grounded = target.ground != null && target.ground.isGrounded;
                // use a finished standing calibration when one exists
                if (!hasStandingBonePosition && LeashController.TryGetStandingCalibration(target, out var initialOffset, out var initialBonePosition))
                {
                    collarBone = neckBone;
                    collarOffsetFromBone = initialOffset;
                    standingBoneLocalPosition = initialBonePosition;
                    hasStandingBonePosition = true;
                    // Time is set to 1 so the local averaging step below does not change the
                    // shared result.
                    standingCalibrationTime = 1f;
                }
                if (!hasStandingBonePosition && crouch < 0.01f && grounded)
                {
                    collarBone = neckBone;
                    // Stored in the yaw-only frame, so the offset turns with the body's heading
                    // but ignores its pitch and roll.
                    collarOffsetFromBone = Quaternion.Inverse(LevelRotation(target.kernal)) * (collarPosition - neckBone.position);
                    standingBoneLocalPosition = currentBonePosition;
                    hasStandingBonePosition = true;
                }
                // average grounded standing frames for the first second
                if (hasStandingBonePosition && crouch < 0.01f && grounded && standingCalibrationTime < 1f)
                {
                    var sample = Quaternion.Inverse(LevelRotation(target.kernal)) * (collarPosition - neckBone.position);
                    standingOffsetTotal += sample;
                    standingOffsetSamples++;
                    collarOffsetFromBone = standingOffsetTotal / standingOffsetSamples;
                    // Advances by frame time; only grounded, upright frames count toward the first
                    // second.
                    standingCalibrationTime += Time.deltaTime;
                }
                // without a calibration, a crouch blends towards the bone-aligned height
                float boneHeight = NeckHeightBaseline + LeashConfig.CollarHeightOffset.Value;
                var boneAlignedHeight = neckBone.position + Vector3.up * boneHeight;
                var blendedHeight = boneAlignedHeight;
                // Height goes 75% of the way to the bone-aligned point, and x and z come from that
                // point. For example, a y of 1.2 toward 1.4 gives 1.35.
                blendedHeight.y = Mathf.Lerp(collarPosition.y, boneAlignedHeight.y, 0.75f);
                // With a calibration, the collar is the bone plus the rotated offset. Otherwise a
                // crouch uses the blend and standing uses the uprighter-based position.
                fixedCollarPosition = collarBone == neckBone && hasStandingBonePosition
                    ? neckBone.position + LevelRotation(target.kernal) * collarOffsetFromBone
                    : crouch > 0.01f ? blendedHeight : collarPosition;
                if (hasStandingBonePosition && !(crouch < 0.01f && grounded))
                {
                    // crouched or airborne: follow the bone's horizontal movement only partly
                    var movedBonePosition = currentBonePosition - standingBoneLocalPosition;
                    movedBonePosition.y = 0f;
                    float horizontalFollow = crouch >= 0.01f ? LeashConfig.CrouchHorizontalFollow.Value : grounded ? 1f : LeashConfig.JumpHorizontalFollow.Value;
                    // The result follows the bone by the factor. For example, with a follow of
                    // 0.25 and a 0.2m bone shift, 0.15 is taken back, so the collar moves 0.05.
                    fixedCollarPosition -= LevelRotation(target.kernal) * movedBonePosition * (1f - horizontalFollow);
                }
            }
            var bodyRotation = LevelRotation(target.kernal);
            // CollarTiltFollow blends from the yaw-only body rotation (0) to the neck bone's full
            // rotation (1).
            var collarRotation = neckBone == null
                ? bodyRotation
                : Quaternion.Slerp(bodyRotation, neckBone.rotation, LeashConfig.CollarTiltFollow.Value);
            if (crouch > 0.01f)
                collarRotation = Quaternion.AngleAxis(LeashConfig.CrouchTiltDegrees.Value * crouch, bodyRotation * Vector3.right) * collarRotation;
            if (drawFirstPersonAnchor)
            {
                // The camera anchor sits above the view point and behind it along the body's
                // heading.
                collarPosition = ViewTransform(target)!.position + Vector3.up * LeashConfig.LocalFirstPersonAnchorHeight.Value -
                                 LevelRotation(target.kernal) * Vector3.forward * LeashConfig.LocalFirstPersonAnchorBehind.Value;
            }
            else
            {
                // The fine-tune value is in thousandths: 5 adds 0.005 to the depth.
                float depth = LeashConfig.CollarDepthOffset.Value + LeashConfig.CollarDepthFineTune.Value * 0.001f;
                collarPosition = fixedCollarPosition + collarRotation * Vector3.forward * depth;
            }
            var collarNormal = -(collarRotation * Vector3.forward);
            float localFirstPersonCollarScale = drawFirstPersonAnchor ? LeashConfig.LocalFirstPersonCollarScale.Value : 1f;
            float collarRadius = LeashConfig.CollarRadius.Value * localFirstPersonCollarScale;
            // -forward times the radius is a point on the collar ring (angle 3π/2 in the loop
            // below), so the rope ends on the back of the collar. In camera-anchor mode it ends at
            // the anchor itself.
            end = drawFirstPersonAnchor ? collarPosition : collarPosition + collarNormal * collarRadius;
            rope.widthMultiplier = LeashConfig.RopeWidth.Value;
            rope.startColor = colour;
            rope.endColor = colour;
            collar.startColor = colour;
            collar.endColor = colour;
            DrawRope(handPosition);

            // The collar is hidden whenever the camera anchor is used, and also when ShowCollar is
            // off.
            bool showCollarForObserver = LeashConfig.ShowCollar.Value && !drawFirstPersonAnchor;
            collarObject.SetActive(showCollarForObserver);
            if (!showCollarForObserver) return;
            collarObject.transform.SetPositionAndRotation(collarPosition, collarRotation);
            collar.widthMultiplier = 0.035f * localFirstPersonCollarScale;
            for (int i = 0; i < collar.positionCount; i++)
            {
                // The circle lies in the local XZ plane in 18-degree steps, and loop joins the
                // last point to the first.
                float angle = (float)i / collar.positionCount * Mathf.PI * 2f;
                collar.SetPosition(i, new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * collarRadius);
            }
        }

        internal void RefreshHandAnchor(PlayerCharacter player)
        {
            // Only the rope moves; the collar and end keep their values from the last Draw.
            if (holder != player) return;
            var hand = GetHand(holder);
            if (hand != null) DrawRope(hand.position);
        }

        internal void Dispose()
        {
            UnityEngine.Object.Destroy(ropeMaterial);
            UnityEngine.Object.Destroy(collarMaterial);
            UnityEngine.Object.Destroy(ropeObject);
            UnityEngine.Object.Destroy(collarObject);
        }

        private void DrawRope(Vector3 start)
        {
            for (int i = 0; i < rope.positionCount; i++)
            {
                float time = (float)i / (rope.positionCount - 1);          // 0 hand, 1 collar
                // For example, point 5 has time 5/19 ≈ 0.263 and sags about 0.13 × 0.736 ≈ 0.096.
                float droop = Mathf.Sin(time * Mathf.PI) * 0.13f;          // sine sag, zero at both ends
                rope.SetPosition(i, Vector3.Lerp(start, end, time) + Vector3.down * droop);
            }
        }

        // the body's yaw alone, ignoring pitch and roll
        private static Quaternion LevelRotation(Transform body)
        {
            var flat = Vector3.ProjectOnPlane(body.forward, Vector3.up);
            // When the body faces straight up or down there is no heading, so identity is
            // returned.
            return flat.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(flat, Vector3.up) : Quaternion.identity;
        }

        // measured from the player's grounded, upright pose
        internal static bool TryGetStandingData(PlayerCharacter target, out Vector3 offset, out Vector3 boneLocalPosition)
        {
            offset = Vector3.zero;
            boneLocalPosition = Vector3.zero;
            // Succeeds only with every part present, the player grounded and crouch below 0.01,
            // the same pose Draw requires for its own sampling.
            if (target == null || target.kernal == null || target.head == null || target.head.cameraUprighter == null ||
                target.registry == null || target.registry.headBone == null || target.ground == null ||
                !target.ground.isGrounded || target.croucher == null || target.croucher.smoothedCrouchness >= 0.01f) return false;
            float collarHeight = NeckHeightBaseline + LeashConfig.CollarHeightOffset.Value;
            var collarPosition = target.head.cameraUprighter.position + Vector3.up * collarHeight;
            // Measured in the same yaw-only frame as in Draw, so the shared offset and a visual's
            // own offset can replace each other.
            offset = Quaternion.Inverse(LevelRotation(target.kernal)) * (collarPosition - target.registry.headBone.position);
            boneLocalPosition = target.kernal.InverseTransformPoint(target.registry.headBone.position);
            return true;
        }

        private static bool IsLocalFirstPerson(PlayerCharacter target)
        {
            if (!target.isLocalPlayer) return false;
            var viewTransform = ViewTransform(target);
            if (viewTransform == null) return false;
            var neckBone = target.registry == null ? null : target.registry.headBone;
            var neckPosition = neckBone == null ? target.kernal.position + Vector3.up * 1.5f : neckBone.position;
            // The player counts as first person when the view point is within 1.1m of the neck
            // bone, or of 1.5m above the kernal if there is no bone.
            return Vector3.Distance(viewTransform.position, neckPosition) < 1.1f;
        }

        private static Transform? ViewTransform(PlayerCharacter target)
        {
            // Camera.main is preferred; the player's own camera transform is used only when there
            // is no main camera.
            return Camera.main != null ? Camera.main.transform : target.cameraTransform;
        }

        private static Transform? GetHand(PlayerCharacter holder)
        {
            // prefer the end of the right arm's spline, then the hand transforms
            return holder.arms == null ? null
                : holder.isLocalPlayer
                    ? (holder.arms.localRightArmSpline?.endTransform ?? holder.arms.localRightHand ?? holder.arms.rightHand)
                    : (holder.arms.rightArmLimbSpline?.endTransform ?? holder.arms.rightHand ?? holder.arms.localRightHand);
        }
    }
}
