/*
 * Restricts a paint stroke to a depth slab along the camera's view axis. When NoteHit sees a hit
 * while unlocked, it latches the camera pose, the hit's depth, a band of half-width brush radius ×
 * tolerance, and the symmetry reflection if mirroring is possible. Later hits outside the band,
 * with their mirror image also outside, are rejected and counted. ArmStroke, EndStroke and
 * SetEnabled clear the lock. Each state change republishes the lock as global shader properties
 * through PushGlobals. The static Gate and InBand helpers use the passed instance or else
 * Instance, and allow every hit when neither exists.
 */
using UnityEngine;
public class StrokeDepthLock:MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so the most recently awakened component wins.
    /// </summary>
    public static StrokeDepthLock Instance;
    public bool featureEnabled=false;
    public Camera viewCamera;
    public SymmetrySettings symmetry;
    /// <summary>
    /// Band half-width in brush radii, clamped to 0.05–20 by SetToleranceRadii and floored at 0.01
    /// when the lock latches.
    /// </summary>
    public float toleranceRadii=1f;
    public bool mirrorActive=false;
    public bool strokeArmed=false;
    public bool depthLocked=false;
    public float lockedDepth=0f;
    public float lockedBand=0f;
    public Vector3 lockedPoint=Vector3.zero;
    public Vector3 lockCamPos=Vector3.zero;
    public Vector3 lockCamForward=Vector3.forward;
    public Matrix4x4 mirrorMatrix=Matrix4x4.identity;
    public int rejectedDabs=0;
    /// <summary>
    /// Frame on which the lock latched, checked by ArmStroke.
    /// </summary>
    public int latchFrame=-1;
    static readonly int DepthLockOnId=Shader.PropertyToID("_DepthLockOn");
    static readonly int DepthLockPosId=Shader.PropertyToID("_DepthLockPos");
    static readonly int DepthLockFwdId=Shader.PropertyToID("_DepthLockFwd");
    static readonly int DepthLockCenterId=Shader.PropertyToID("_DepthLockCenter");
    static readonly int DepthLockBandId=Shader.PropertyToID("_DepthLockBand");
    static readonly int DepthLockMirrorOnId=Shader.PropertyToID("_DepthLockMirrorOn");
    static readonly int DepthLockMirrorId=Shader.PropertyToID("_DepthLockMirror");
    void Awake()
    {
        Instance=this;
    }



    /// <summary>
    /// Brings shader globals in line with the current fields when the component is enabled.
    /// </summary>
    void OnEnable()
    {
        PushGlobals();
    }

    public bool IsActive()
    {
        return featureEnabled&&depthLocked;
    }

    public void ArmStroke()
    {
        ArmStroke(false);
    }

    /// <summary>
    /// A forced call always resets. An unforced call in the same frame a lock latched keeps that
    /// lock instead of discarding the dab that set it.
    /// </summary>
    public void ArmStroke(bool force)
    {
        if(force)
        {
            strokeArmed=true;
            depthLocked=false;
            rejectedDabs=0;
            PushGlobals();

            return;
        }

        if(depthLocked&&(latchFrame==Time.frameCount))
        {
            return;
        }

        strokeArmed=true;
        depthLocked=false;
        rejectedDabs=0;
        PushGlobals();
    }

    /// <summary>
    /// Skips the global push when there is nothing to clear.
    /// </summary>
    public void EndStroke()
    {
        if(!strokeArmed&&!depthLocked)
        {
            return;
        }

        strokeArmed=false;
        depthLocked=false;
        PushGlobals();
    }

    /// <summary>
    /// True means the dab may be painted. Disabled or no camera means everything passes, and the
    /// first hit while unlocked latches and passes.
    /// </summary>
    public bool NoteHit(Vector3 worldPoint,float brushWorldRadius)
    {
        if(!featureEnabled)
        {
            return true;
        }

        if(!depthLocked)
        {
            Camera cam=ResolveCamera();

            if(cam==null)
            {
                return true;
            }

            lockCamPos=cam.transform.position;
            lockCamForward=cam.transform.forward;
            lockedPoint=worldPoint;
            // Signed distance along the view axis: camera at the origin looking along +Z and point
            // (1,2,5) give 5.
            lockedDepth=Vector3.Dot(worldPoint-lockCamPos,lockCamForward);
            // Example: radius 0.2 and tolerance 1.5 give 0.3, so depths within ±0.3 of the latch
            // pass.
            lockedBand=Mathf.Max(0.0001f,brushWorldRadius*Mathf.Max(0.01f,toleranceRadii));
            mirrorActive=(symmetry!=null)&&symmetry.CanMirror();
            // The reflection is captured once, so symmetry changes mid-stroke do not affect this
            // stroke.
            mirrorMatrix=mirrorActive ? symmetry.ReflectionMatrix() : Matrix4x4.identity;
            depthLocked=true;
            strokeArmed=false;
            latchFrame=Time.frameCount;
            PushGlobals();

            return true;
        }

        if(!InLatchedBand(worldPoint))
        {
            rejectedDabs++;

            return false;
        }

        return true;
    }

    /// <summary>
    /// Uses the latched camera pose, so moving the camera mid-stroke does not shift the band. A
    /// point also passes when its reflection lies in the band, so mirrored-side dabs survive.
    /// </summary>
    bool InLatchedBand(Vector3 worldPoint)
    {
        float depth=Vector3.Dot(worldPoint-lockCamPos,lockCamForward);

        if(Mathf.Abs(depth-lockedDepth)<=lockedBand)
        {
            return true;
        }

        if(mirrorActive)
        {
            Vector3 mirrored=mirrorMatrix.MultiplyPoint3x4(worldPoint);
            float mirroredDepth=Vector3.Dot(mirrored-lockCamPos,lockCamForward);

            if(Mathf.Abs(mirroredDepth-lockedDepth)<=lockedBand)
            {
                return true;
            }
        }

        return false;
    }

    public static bool Gate(StrokeDepthLock wired,Vector3 worldPoint,float brushWorldRadius)
    {
        StrokeDepthLock lk=(wired!=null) ? wired : Instance;

        if(lk==null)
        {
            return true;
        }

        return lk.NoteHit(worldPoint,brushWorldRadius);
    }

    public static bool InBand(StrokeDepthLock wired,Vector3 worldPoint)
    {
        StrokeDepthLock lk=(wired!=null) ? wired : Instance;

        if(lk==null)
        {
            return true;
        }

        return lk.PointInBand(worldPoint);
    }

    /// <summary>
    /// Returns 0 when unlocked, which looks the same as a true depth of 0.
    /// </summary>
    public float DepthOf(Vector3 worldPoint)
    {
        if(!depthLocked)
        {
            return 0f;
        }

        return Vector3.Dot(worldPoint-lockCamPos,lockCamForward);
    }

    /// <summary>
    /// Unlike NoteHit, this never latches or counts rejections.
    /// </summary>
    public bool PointInBand(Vector3 worldPoint)
    {
        if(!IsActive())
        {
            return true;
        }

        return InLatchedBand(worldPoint);
    }

    /// <summary>
    /// Pose, depth and matrix are pushed even when off and hold the last latched values. The two on
    /// flags gate them.
    /// </summary>
    public void PushGlobals()
    {
        bool on=IsActive();

        Shader.SetGlobalFloat(DepthLockOnId,on ? 1f : 0f);
        Shader.SetGlobalVector(DepthLockPosId,new Vector4(lockCamPos.x,lockCamPos.y,lockCamPos.z,0f));
        Shader.SetGlobalVector(DepthLockFwdId,new Vector4(lockCamForward.x,lockCamForward.y,lockCamForward.z,0f));
        Shader.SetGlobalFloat(DepthLockCenterId,lockedDepth);
        Shader.SetGlobalFloat(DepthLockBandId,Mathf.Max(0.0001f,lockedBand));
        Shader.SetGlobalFloat(DepthLockMirrorOnId,(on&&mirrorActive) ? 1f : 0f);
        Shader.SetGlobalMatrix(DepthLockMirrorId,mirrorMatrix);
    }

    /// <summary>
    /// Any toggle drops the current lock and arm state.
    /// </summary>
    public void SetEnabled(bool on)
    {
        featureEnabled=on;
        depthLocked=false;
        strokeArmed=false;
        PushGlobals();
    }

    public void SetToleranceRadii(float radii)
    {
        toleranceRadii=Mathf.Clamp(radii,0.05f,20f);
    }

    /// <summary>
    /// Caches Camera.main into viewCamera on first use.
    /// </summary>
    Camera ResolveCamera()
    {
        if(viewCamera!=null)
        {
            return viewCamera;
        }

        viewCamera=Camera.main;

        return viewCamera;
    }
}
