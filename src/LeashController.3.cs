/*
 * Runs the leash client-side each frame: it reads key presses and sends attach, release and colour
 * requests through LeashNet, then draws a rope and collar for every link in LeashState. Update
 * handles controls first. It then clears LeashState once when networking stops, and, on the
 * server, rebroadcasts links every five unscaled seconds. LateUpdate keeps one RopeVisual per
 * target net id, plus an optional self-preview, and disposes visuals whose ids no longer appear.
 * EnforceDistance is a static hook given a PlayerMover; it reshapes the local leashed player's
 * rigidbody velocity once they pass the link length. Players are always found by scanning
 * PlayerCharacter.allPlayerCharacters for a matching non-zero net id.
 */
using Mirror;
using UnityEngine;
using Il2CppInterop.Runtime.Injection;
namespace BigWalkLeash;

public sealed class LeashController(System.IntPtr pointer) : MonoBehaviour(pointer) {
    /// <summary>
    /// Dictionary key for the self-preview rope in visuals, stored alongside the target net ids
    /// used by real links.
    /// </summary>
    const uint DebugPreviewId = uint.MaxValue;
    /// <summary>
    /// Starts at 0, so the first frame with an active server broadcasts immediately.
    /// </summary>
    float nextStateBroadcast;
    bool debugPreview;
    bool showColourMenu;
    /// <summary>
    /// The panel's slider values. They are copied from config when the panel key is pressed and
    /// written back only by Apply.
    /// </summary>
    float colourRed;
    float colourGreen;
    float colourBlue;
    /// <summary>
    /// Lets Update clear LeashState exactly once, on the first frame in which neither client nor
    /// server is active.
    /// </summary>
    bool wasNetworkActive;
    /// <summary>
    /// Keyed by target net id, so two links with the same target would draw into one visual in
    /// turn.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<uint,RopeVisual> visuals = [];

    /// <summary>
    /// Owns a 20-point world-space rope and a 20-point looped ring that forms the collar. It also
    /// remembers the target's head bone pose from the last standing, grounded frame.
    /// </summary>
    sealed class RopeVisual {
        /// <summary>
        /// Collar height below cameraUprighter, before CollarHeightOffset and crouch drop. With
        /// defaults and no crouch, this gives -0.190 + -0.005 = -0.195.
        /// </summary>
        const float NeckHeightBaseline = -0.190f;
        readonly GameObject ropeObject;
        readonly LineRenderer rope;
        readonly GameObject collarObject;
        readonly LineRenderer collar;
        /// <summary>
        /// Set only while the target stands grounded. Together with collarOffsetFromBone, it lets
        /// the collar keep following the head bone while crouching or in the air.
        /// </summary>
        Transform? collarBone;
        Vector3 collarOffsetFromBone;
        bool hasStandingBonePosition;
        Vector3 standingBoneLocalPosition;
        internal RopeVisual() {
            ropeObject=new GameObject("Big Walk Leash Rope");
            // DontDestroyOnLoad keeps both objects across scene loads, so only Dispose removes
            // them.
            Object.DontDestroyOnLoad(ropeObject);
            rope=ropeObject.AddComponent<LineRenderer>();
            rope.positionCount=20;
            rope.numCapVertices=3;
            rope.widthMultiplier=LeashConfig.RopeWidth.Value;
            rope.material=new Material(Shader.Find("Sprites/Default"));
            collarObject=new GameObject("Big Walk Leash Collar");
            Object.DontDestroyOnLoad(collarObject);
            collar=collarObject.AddComponent<LineRenderer>();
            // Local-space points let Draw place and turn the whole ring just by setting
            // collarObject's transform. The loop setting closes the circle.
            collar.positionCount=20;collar.loop=true;collar.useWorldSpace=false;collar.numCapVertices=3;
            collar.widthMultiplier=0.035f;
            collar.material=new Material(Shader.Find("Sprites/Default"));
        }
        /// <summary>
        /// The rope starts at the holder's right hand, or 0.8 above the kernal if there is none.
        /// The collar point is computed on the target, and the rope is drawn to the collar's back
        /// edge.
        /// </summary>
        internal void Draw(PlayerCharacter holder,PlayerCharacter target,Color colour) {
            Transform? rightHand=holder.arms==null?null:holder.arms.rightHand;
            Vector3 start=rightHand==null?holder.kernal.position+Vector3.up*0.8f:rightHand.position;
            // Vanilla crouch only moves the camera anchor; the head bone does not drop when crouching.
            // Account for that so the collar doesn't end up under the chin.
            Transform? uprighter=target.head==null?null:target.head.cameraUprighter;
            // For example, half crouch with a camera offset of 0.6 gives a drop of 0.3, so sink
            // becomes -0.495 with defaults.
            float crouchDrop=target.croucher==null?0f:target.croucher.smoothedCrouchness*target.croucher.crouchCameraOffset;
            float crouchness=target.croucher==null?0f:target.croucher.smoothedCrouchness;
            float sink=NeckHeightBaseline+LeashConfig.CollarHeightOffset.Value-crouchDrop;
            Vector3 end=uprighter==null?target.kernal.position+Vector3.up*(1.7f-crouchDrop):uprighter.position+Vector3.up*sink;
            Transform? headBone=target.registry==null?null:target.registry.headBone;
            // When a head bone exists, each standing grounded frame stores the yaw-only offset
            // from bone to neck point; after that, the collar is placed at bone plus that offset.
            // While crouching or airborne, the bone's horizontal drift since standing is partly
            // undone, scaled by 1 minus the follow value. For example, a follow of 0.5 and a 0.1
            // forward drift pull the collar back by 0.05. Switching to a different bone discards
            // the stored data.
            Vector3 collarPoint=end;
            // Anchor the collar to the head bone so head pose changes are visible.
            // Reapply the grounded offset translated and level, leaving only the bone pitch.
            if (headBone!=null){if(collarBone!=headBone)hasStandingBonePosition=false;Vector3 boneLocalPosition=target.kernal.InverseTransformPoint(headBone.position);bool targetGrounded=target.ground!=null&&target.ground.isGrounded;if(crouchness<0.01f&&targetGrounded){collarBone=headBone;collarOffsetFromBone=Quaternion.Inverse(LevelRotation(target.kernal))*(end-headBone.position);standingBoneLocalPosition=boneLocalPosition;hasStandingBonePosition=true;}collarPoint=collarBone==headBone&&hasStandingBonePosition?headBone.position+LevelRotation(target.kernal)*collarOffsetFromBone:end;if(hasStandingBonePosition&&!(crouchness<0.01f&&targetGrounded)){Vector3 boneHorizontalMovement=boneLocalPosition-standingBoneLocalPosition;boneHorizontalMovement.y=0f;float horizontalFollow=crouchness>=0.01f?LeashConfig.CrouchHorizontalFollow.Value:targetGrounded?1f:LeashConfig.JumpHorizontalFollow.Value;collarPoint-=LevelRotation(target.kernal)*boneHorizontalMovement*(1f-horizontalFollow);}}
            Quaternion levelForward=LevelRotation(target.kernal);
            // CollarTiltFollow blends the yaw-only rotation toward the full head rotation. At 0.5,
            // the collar carries half the head's tilt.
            Quaternion collarRotation=headBone==null?levelForward:Quaternion.Slerp(levelForward,headBone.rotation,LeashConfig.CollarTiltFollow.Value);
            // Tilts forward about the body's level right axis, scaled by crouch amount.
            if(crouchness>0.01f){collarRotation=Quaternion.AngleAxis(LeashConfig.CrouchTiltDegrees.Value*crouchness,levelForward*Vector3.right)*collarRotation;}
            bool localFirstPerson=IsLocalFirstPerson(target);
            if(localFirstPerson) {
                // Always anchor the rope behind the local camera, independently of crouch/pitch.
                collarPoint=target.cameraTransform.position+Vector3.up*LeashConfig.LocalFirstPersonAnchorHeight.Value-LevelRotation(target.kernal)*Vector3.forward*LeashConfig.LocalFirstPersonAnchorBehind.Value;
            }
            else {
                // Positive pushes forward, negative pulls backward, from the collar's own direction.
                float collarDepth=LeashConfig.CollarDepthOffset.Value+LeashConfig.CollarDepthFineTune.Value*0.001f;
                // Moves the collar along its own forward axis. For example, 0.02 + 10 × 0.001 =
                // 0.03 forward.
                collarPoint+=collarRotation*Vector3.forward*collarDepth;
            }
            Vector3 collarForward=collarRotation*Vector3.forward;
            // The rope meets the ring on its back side, opposite the collar's forward direction.
            Vector3 ropeToCollar=-collarForward;
            float visibleScale=localFirstPerson?LeashConfig.LocalFirstPersonCollarScale.Value:1f;
            float scaledCollarRadius=LeashConfig.CollarRadius.Value*visibleScale;
            // Keep the connector on the collar ring so it still meets the smaller collar.
            Vector3 finish=localFirstPerson?collarPoint:collarPoint+ropeToCollar*scaledCollarRadius;
            // Width and colours are reapplied every frame, so config and link colour changes show
            // immediately.
            rope.widthMultiplier=LeashConfig.RopeWidth.Value;
            rope.startColor=colour;rope.endColor=colour;collar.startColor=colour;collar.endColor=colour;
            // The sag is sin(πt) × 0.13: zero at both ends, so the rope touches hand and collar
            // exactly, and deepest near the middle points.
            for(int i=0;i<rope.positionCount;i++){float t=i/(float)(rope.positionCount-1);float height=Mathf.Sin(t*Mathf.PI)*0.130f;rope.SetPosition(i,Vector3.Lerp(start,finish,t)+Vector3.down*height);}
            bool showCollarForViewer=LeashConfig.ShowCollar.Value&&!localFirstPerson;
            // The rope is still drawn when the collar is hidden, either in local first person or
            // with ShowCollar off.
            collarObject.SetActive(showCollarForViewer);
            if(showCollarForViewer){collarObject.transform.SetPositionAndRotation(collarPoint,collarRotation);collar.widthMultiplier=0.035f*visibleScale;
            // The angle divides by the point count rather than count minus one, because the loop
            // already joins the last point to the first. This gives 20 points 18 degrees apart in
            // the ring's local XZ plane.
            for(int i=0;i<collar.positionCount;i++){float angle=(i/(float)collar.positionCount)*Mathf.PI*2f;collar.SetPosition(i,new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle))*scaledCollarRadius);}}
        }
        /// <summary>
        /// Destroys the two materials made in the constructor along with both objects. Because of
        /// DontDestroyOnLoad, the objects otherwise stay.
        /// </summary>
        internal void Dispose() { Object.Destroy(rope.sharedMaterial); Object.Destroy(collar.sharedMaterial); Object.Destroy(ropeObject); Object.Destroy(collarObject); }
        static Quaternion LevelRotation(Transform body) {
            // Keeps only the body's yaw. If the body faces almost straight up or down, the
            // flattened vector is near zero and identity is used.
            Vector3 flatForward=Vector3.ProjectOnPlane(body.forward,Vector3.up);
            return flatForward.sqrMagnitude>0.0001f?Quaternion.LookRotation(flatForward,Vector3.up):Quaternion.identity;
        }
        static bool IsLocalFirstPerson(PlayerCharacter target) {
            // Counts as first person only when the local player's camera is within 1.1 of the head
            // bone, or of the kernal plus 1.5 if there is no bone.
            if(!target.isLocalPlayer||target.cameraTransform==null)return false;
            Transform? head=target.registry==null?null:target.registry.headBone;
            Vector3 neckPoint=head==null?target.kernal.position+Vector3.up*1.5f:head.position;
            return Vector3.Distance(target.cameraTransform.position,neckPoint)<1.1f;
        }
    }

    void Update() {
        HandleControls();
        if(NetworkClient.active||NetworkServer.active){wasNetworkActive=true;}
        else if(wasNetworkActive){LeashState.Clear();wasNetworkActive=false;}
        // Unscaled time keeps the five-second interval independent of Time.timeScale.
        if(NetworkServer.active&&Time.unscaledTime>=nextStateBroadcast){nextStateBroadcast=Time.unscaledTime+5f;LeashNet.RebroadcastCurrentLinks();}
    }
    /// <summary>
    /// Drawing in LateUpdate uses positions after this frame's Update calls and animation.
    /// </summary>
    void LateUpdate() => UpdateVisuals();
    void OnGUI() {
        if(!showColourMenu)return;
        Matrix4x4 previousMatrix=GUI.matrix;
        // The area rectangle is in scaled units. For example, 290×220 at a scale of 1.6 covers
        // 464×352 pixels, and the matrix is restored at the end.
        GUI.matrix=Matrix4x4.Scale(Vector3.one*LeashConfig.ColourMenuScale.Value);
        GUILayout.BeginArea(new Rect(20,20,290,220),"Big Walk Leash — Colour",GUI.skin.window);
        GUILayout.Label("Red");colourRed=GUILayout.HorizontalSlider(colourRed,0,1);
        GUILayout.Label("Green");colourGreen=GUILayout.HorizontalSlider(colourGreen,0,1);
        GUILayout.Label("Blue");colourBlue=GUILayout.HorizontalSlider(colourBlue,0,1);
        GUILayout.Space(8);
        // Stores the clamped colour in config, then asks LeashNet to update it for the local net
        // id. The request is skipped if there is none.
        if(GUILayout.Button("Apply colour")){LeashConfig.SetLeashColour(colourRed,colourGreen,colourBlue);if(TryGetLocalNetId(out uint localNetId))LeashNet.RequestColourUpdate(localNetId);}
        if(GUILayout.Button("Close"))showColourMenu=false;
        GUILayout.EndArea();
        GUI.matrix=previousMatrix;
    }

    void HandleControls() {
        // Nothing works until the local player has a non-zero net id. Each handled key returns, so
        // at most one action happens per frame, in this order.
        if(!TryFindLocalPlayer(out PlayerCharacter localPlayer)||!TryGetNetId(localPlayer,out uint localNetId))return;
        // Reloading first makes the sliders start from the file's current colour.
        if(Input.GetKeyDown(LeashConfig.ColourMenuKey.Value)){LeashConfig.ReloadFromDisk();showColourMenu=!showColourMenu;colourRed=LeashConfig.LeashColourRed.Value;colourGreen=LeashConfig.LeashColourGreen.Value;colourBlue=LeashConfig.LeashColourBlue.Value;return;}
        if(Input.GetKeyDown(LeashConfig.DebugPreviewKey.Value)){LeashConfig.ReloadFromDisk();debugPreview=!debugPreview;Plugin.Log.LogInfo(debugPreview?"Self-preview leash enabled.":"Self-preview leash disabled.");return;}
        // Only acts when the local player is someone's target. Otherwise it falls through to the
        // toggle key check.
        if(Input.GetKeyDown(LeashConfig.EmergencyReleaseKey.Value)&&LeashState.TryGetForTarget(localNetId,out LeashLink targetingLink)){LeashNet.RequestRelease(targetingLink.HolderId,targetingLink.TargetId);return;}
        if(!Input.GetKeyDown(LeashConfig.ToggleKey.Value))return;
        // A player who already holds a leash releases it instead of attaching a second one.
        if(LeashState.TryGetForHolder(localNetId,out LeashLink holderLink)){LeashNet.RequestRelease(holderLink.HolderId,holderLink.TargetId);return;}
        PlayerCharacter? nearby=FindPlayerYouAreLookingAt(localPlayer);
        if(nearby==null||!TryGetNetId(nearby,out uint nearbyNetId)){Plugin.Log.LogInfo("No nearby player in view to leash.");return;}
        LeashNet.RequestAttach(localNetId,nearbyNetId);
    }

    /// <summary>
    /// Picks, among players within AttachRange of the camera, the one whose direction best matches
    /// the look direction. The dot product must exceed 0.8, which is roughly within 37 degrees.
    /// </summary>
    static PlayerCharacter? FindPlayerYouAreLookingAt(PlayerCharacter local) {
        if(local.cameraTransform==null||local.kernal==null||PlayerCharacter.allPlayerCharacters==null)return null;
        Vector3 cameraPosition=local.cameraTransform.position;
        Vector3 lookDirection=local.cameraTransform.forward;
        float bestAlignment=0.8f;
        PlayerCharacter? nearbyPlayer=null;
        var others=PlayerCharacter.allPlayerCharacters;
        for(int i=0;i<others.Count;i++){
            PlayerCharacter candidate=others[i];
            if(!IsAlive(candidate)||candidate==local||candidate.kernal==null)continue;
            Vector3 toCandidate=candidate.kernal.position-cameraPosition;
            float distance=toCandidate.magnitude;
            // The 0.01 floor avoids dividing by a near-zero distance when normalising.
            if(distance>LeashConfig.AttachRange.Value||distance<0.01f)continue;
            float alignment=Vector3.Dot(lookDirection,toCandidate/distance);
            if(alignment<=bestAlignment)continue;
            nearbyPlayer=candidate;
            bestAlignment=alignment;
        }
        return nearbyPlayer;
    }

    void UpdateVisuals() {
        var active=new System.Collections.Generic.HashSet<uint>();
        foreach(LeashLink link in LeashState.All) {
            // The id is marked active before the players are looked up, so a visual survives,
            // undrawn, while either player is missing.
            active.Add(link.TargetId);
            if(!TryFindPlayer(link.HolderId,out PlayerCharacter holder)||!TryFindPlayer(link.TargetId,out PlayerCharacter target))continue;
            if(!visuals.TryGetValue(link.TargetId,out RopeVisual? visual)){visual=new RopeVisual();visuals.Add(link.TargetId,visual);}
            visual.Draw(holder,target,link.Colour);
        }
        if(debugPreview&&TryFindLocalPlayer(out PlayerCharacter localPlayer)){
            active.Add(DebugPreviewId);
            if(!visuals.TryGetValue(DebugPreviewId,out RopeVisual? visual)){visual=new RopeVisual();visuals.Add(DebugPreviewId,visual);}
            // Holder and target are both the local player, so the rope runs from their own hand to
            // their own neck.
            visual.Draw(localPlayer,localPlayer,LeashConfig.LeashColour);
        }
        var obsolete=new System.Collections.Generic.List<uint>();
        // Keys are collected and removed afterwards because the dictionary cannot change while
        // being enumerated.
        foreach(var pair in visuals) if(!active.Contains(pair.Key)){pair.Value.Dispose();obsolete.Add(pair.Key);}
        foreach(uint id in obsolete)visuals.Remove(id);
    }

    /// <summary>
    /// Acts only for the local player when they are a link target. For example, with length 5 and
    /// strength 18, a distance of 5.5 adds a pull of 9 toward the holder, and a distance of 7 is
    /// capped at 18.
    /// </summary>
    internal static void EnforceDistance(PlayerMover mover) {
        PlayerCharacter target=mover.pc;
        if(!IsAlive(target)||!target.isLocalPlayer||!TryGetNetId(target,out uint targetId))return;
        if(!LeashState.TryGetForTarget(targetId,out LeashLink link)||!TryFindPlayer(link.HolderId,out PlayerCharacter holder))return;
        if(target.kernal==null||holder.kernal==null||target.rb==null)return;
        Vector3 holderPosition=holder.kernal.position;
        Vector3 fromHolder=target.kernal.position-holderPosition;
        float distance=fromHolder.magnitude;
        if(distance<=link.Length||distance<0.001f)return;
        Vector3 awayFromHolder=fromHolder/distance;
        Vector3 velocity=target.rb.linearVelocity;
        float poppingAway=Vector3.Dot(velocity,awayFromHolder);
        // Only the outward velocity component is removed, so sideways and inward motion stay.
        if(poppingAway>0f)velocity-=awayFromHolder*poppingAway;
        float pullStrength=Mathf.Min((distance-link.Length)*LeashConfig.PullStrength.Value,LeashConfig.PullStrength.Value);
        target.rb.linearVelocity=velocity-awayFromHolder*pullStrength;
    }

    /// <summary>
    /// Linear scan over all players. Net id 0 never matches, because TryGetNetId rejects it.
    /// </summary>
    internal static bool TryFindPlayer(uint netId,out PlayerCharacter? player) {
        player=null;
        var players=PlayerCharacter.allPlayerCharacters;
        if(players==null)return false;
        for(int i=0;i<players.Count;i++){
            PlayerCharacter candidate=players[i];
            if(IsAlive(candidate)&&TryGetNetId(candidate,out uint id)&&id==netId){player=candidate;return true;}
        }
        return false;
    }
    static bool TryFindLocalPlayer(out PlayerCharacter? player) {
        player=null;
        var players=PlayerCharacter.allPlayerCharacters;
        if(players==null)return false;
        for(int i=0;i<players.Count;i++){PlayerCharacter candidate=players[i];if(IsAlive(candidate)&&candidate.isLocalPlayer){player=candidate;return true;}}
        return false;
    }
    internal static bool TryGetLocalNetId(out uint netId) { netId=0; return TryFindLocalPlayer(out PlayerCharacter? local) && TryGetNetId(local,out netId); }
    /// <summary>
    /// A zero net id is treated as failure, like a missing playerNetworking.
    /// </summary>
    static bool TryGetNetId(PlayerCharacter player,out uint netId){netId=0;if(!IsAlive(player)||player.playerNetworking==null)return false;netId=player.playerNetworking.netId;return netId!=0;}
    /// <summary>
    /// Only a null comparison.
    /// </summary>
    static bool IsAlive(PlayerCharacter? player)=>player!=null;
}
