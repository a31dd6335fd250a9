// Stands in for the game's own player types (the game can't be had here), with the members the
// plug-in and the stand-in game use. The parts a player is made of get plain names of their own.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class PlayerCharacter
{
    public const float EyeHeight = 1.6f;

    public static readonly List<PlayerCharacter> allPlayerCharacters = new();

    public readonly bool isLocalPlayer;
    /// <summary>The body, standing on the ground at its position.</summary>
    public readonly Transform kernal;
    public readonly Transform cameraTransform;
    public readonly PlayerHead head;
    public readonly PlayerCroucher croucher = new();
    public readonly PlayerRegistry registry;
    public readonly PlayerGround ground = new();
    public readonly Rigidbody rb;
    public readonly PlayerArms arms;
    public readonly PlayerMover mover;
    public readonly PlayerTexter texter;
    public readonly PlayerNetworking playerNetworking;

    public PlayerCharacter(uint netId, bool isLocalPlayer)
    {
        this.isLocalPlayer = isLocalPlayer;
        playerNetworking = new PlayerNetworking { netId = netId };
        var body = new GameObject($"Player {netId}");
        kernal = body.transform;
        rb = body.AddComponent<Rigidbody>();
        cameraTransform = new GameObject("Camera").transform;
        head = new PlayerHead { cameraUprighter = new GameObject("Camera Uprighter").transform };
        registry = new PlayerRegistry { headBone = new GameObject("Head Bone").transform };
        arms = new PlayerArms(this);
        mover = new PlayerMover { pc = this };
        texter = new PlayerTexter { playerCharacter = this };
    }

    /// <summary>
    /// Stands the body at the position, turned level toward the view, and places the head and
    /// camera: a crouch lowers the camera and the head bone, not the camera uprighter.
    /// </summary>
    public void Place(Vector3 position, Vector3 look, float crouch, bool grounded)
    {
        Vector3 level = Vector3.ProjectOnPlane(look, Vector3.up);
        Quaternion facing = level.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(level, Vector3.up) : kernal.rotation;
        kernal.SetPositionAndRotation(position, facing);
        croucher.smoothedCrouchness = Mathf.Clamp01(crouch);
        ground.isGrounded = grounded;
        float drop = croucher.crouchCameraOffset * croucher.smoothedCrouchness;
        head.cameraUprighter!.SetPositionAndRotation(position + Vector3.up * EyeHeight, facing);
        cameraTransform.SetPositionAndRotation(position + Vector3.up * (EyeHeight - drop), Quaternion.LookRotation(look, Vector3.up));
        registry.headBone!.SetPositionAndRotation(position + Vector3.up * (1.5f - drop), facing);
    }

    /// <summary>Takes the player out of the walk and its objects out of the scene.</summary>
    public void Remove()
    {
        allPlayerCharacters.Remove(this);
        foreach (Transform part in new[] { kernal, cameraTransform, head.cameraUprighter!, registry.headBone!, arms.rightHand!, arms.localRightHand! })
            UnityEngine.Object.Destroy(part.gameObject);
    }
}

public sealed class PlayerHead
{
    public Transform? cameraUprighter;
}

public sealed class PlayerCroucher
{
    public float smoothedCrouchness;
    /// <summary>How far a full crouch lowers the camera, in metres.</summary>
    public float crouchCameraOffset = 0.5f;
}

public sealed class PlayerRegistry
{
    public Transform? headBone;
}

public sealed class PlayerGround
{
    public bool isGrounded = true;
}

public sealed class PlayerNetworking
{
    public uint netId;
}

public sealed class ArmSpline
{
    public Transform? endTransform;
}

public sealed class PlayerArms
{
    public readonly PlayerCharacter playerCharacter;
    /// <summary>The hand others see, by the body.</summary>
    public Transform? rightHand = new GameObject("Right Hand").transform;
    /// <summary>The hand the player sees in first person, in front of the camera.</summary>
    public Transform? localRightHand = new GameObject("Local Right Hand").transform;
    public ArmSpline? rightArmLimbSpline;
    public ArmSpline? localRightArmSpline;

    public PlayerArms(PlayerCharacter playerCharacter) => this.playerCharacter = playerCharacter;

    /// <summary>Places the hands by the body and the camera.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        Transform body = playerCharacter.kernal;
        Transform view = playerCharacter.cameraTransform;
        rightHand!.SetPositionAndRotation(body.position + body.rotation * new Vector3(0.25f, 1f, 0.3f), body.rotation);
        localRightHand!.SetPositionAndRotation(view.position + view.rotation * new Vector3(0.25f, -0.3f, 0.4f), view.rotation);
    }
}

public sealed class PlayerMover
{
    public PlayerCharacter pc = null!;
    /// <summary>The velocity the local player walks at, from their input.</summary>
    public Vector3 walkVelocity;

    /// <summary>The game's own movement step: the local player's walking velocity into the body.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (pc.isLocalPlayer) pc.rb.linearVelocity = walkVelocity;
    }
}

public sealed class PlayerTexter
{
    /// <summary>Sends a chat line from a player to every player; the stand-in game sets it.</summary>
    public static Action<PlayerCharacter, string>? send;

    public PlayerCharacter playerCharacter = null!;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CompleteInput(string message) => send?.Invoke(playerCharacter, message);
}
