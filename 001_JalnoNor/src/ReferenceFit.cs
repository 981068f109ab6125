using System;
using UnityEngine;

/// <summary>
/// The reference model's fit: the automatic fit (normalised to the model height, grounded and
/// centred) is captured as a baseline, and the user's scale, offset and yaw/pitch/roll are layered
/// on top of it, about the fitted model's base centre. Reset returns to the baseline.
/// </summary>
public class ReferenceFit : MonoBehaviour
{
    public Transform target { get; private set; }
    /// <summary>The reference's height as authored in its file, before the fit.</summary>
    public float authoredHeight { get; private set; }
    /// <summary>Height after the automatic fit.</summary>
    public float fittedHeight { get; private set; }
    public bool grounded { get; private set; }
    public Vector3 basePosition { get; private set; }
    public Quaternion baseRotation { get; private set; }
    public Vector3 baseScale { get; private set; }

    /// <summary>The fitted model's base centre: turning and scaling happen about it, so the reference stays in place.</summary>
    Vector3 pivotWorld;
    Vector3 pivotLocal;

    public float userScale = 1f;
    public Vector3 userOffset;
    public float userYaw;
    public float userPitch;
    public float userRoll;

    /// <summary>Raised after the fit was applied to the target.</summary>
    public event Action OnFitChanged;

    public bool IsActive
    {
        get { return target != null; }
    }

    /// <summary>Takes the target's current transform as the automatic fit and clears the user's adjustments.</summary>
    public void CaptureBaseline(Transform t, float authored, float measured, bool placed)
    {
        target = t;
        authoredHeight = authored;
        fittedHeight = measured;
        grounded = placed;
        if (t == null) return;
        basePosition = t.position;
        baseRotation = t.rotation;
        baseScale = t.localScale;
        Bounds b;
        pivotWorld = ModelPlacement.TryRendererBounds(t.gameObject, out b) ? new Vector3(b.center.x, b.min.y, b.center.z) : t.position;
        pivotLocal = t.InverseTransformPoint(pivotWorld);
        userScale = 1f;
        userOffset = Vector3.zero;
        userYaw = userPitch = userRoll = 0f;
    }

    /// <summary>Drops the target (the reference was cleared).</summary>
    public void Clear()
    {
        target = null;
        if (OnFitChanged != null) OnFitChanged();
    }

    /// <summary>Puts the baseline plus the user's adjustments on the target and tells listeners.</summary>
    public void ApplyAndNotify()
    {
        if (target == null) return;
        userScale = Mathf.Clamp(userScale, 0.001f, 1000f);
        target.localScale = baseScale * userScale;
        target.rotation = Quaternion.Euler(userPitch, userYaw, userRoll) * baseRotation;
        target.position = basePosition;
        target.position += pivotWorld + userOffset - target.TransformPoint(pivotLocal);
        if (OnFitChanged != null) OnFitChanged();
    }

    public void ResetToBaseline()
    {
        userScale = 1f;
        userOffset = Vector3.zero;
        userYaw = userPitch = userRoll = 0f;
        ApplyAndNotify();
    }

    /// <summary>One line on how the reference was fitted and what the user changed.</summary>
    public string Describe()
    {
        if (target == null) return "No reference loaded.";
        string s = "Fitted to " + fittedHeight.ToString("0.##") + " tall (authored " + authoredHeight.ToString("0.###") + ")"
            + (grounded ? ", standing on the ground" : "");
        if (!Mathf.Approximately(userScale, 1f)) s += "; scale x" + userScale.ToString("0.###");
        if (userOffset != Vector3.zero) s += "; offset " + userOffset.ToString("0.###");
        if (userYaw != 0f || userPitch != 0f || userRoll != 0f)
            s += "; yaw " + userYaw.ToString("0.#") + ", pitch " + userPitch.ToString("0.#") + ", roll " + userRoll.ToString("0.#");
        return s + ".";
    }
}
