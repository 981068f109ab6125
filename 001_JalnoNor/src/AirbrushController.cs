using UnityEngine;

/// <summary>
/// The Airbrush tool; its settings bar shows while the tool is active. A press on the model (elsewhere
/// it is the camera's) starts one stroke of the brush and, while held, lays dabs at the pointer at the
/// settings' Rate, each with the Flow as its colour's alpha and the Softness as its edge, so holding
/// still builds the coat up; release commits the stroke (one undo step).
/// </summary>
public class AirbrushController : MonoBehaviour
{
    [Tooltip("Settings the airbrush dabs with.")]
    public AirbrushSettings settings;
    [Tooltip("True while the Airbrush tool is the current tool.")]
    public bool airbrushActive;
    [Tooltip("The brush whose stroke path the dabs take (its size, colour, opacity and tip).")]
    public DecalBrushController decalBrush;
    [Tooltip("Keeps the base brush off while the airbrush is active and holds it back over panels.")]
    public PaintInputBlocker paintInputBlocker;
    [Tooltip("No dabs while the camera is being navigated.")]
    public OrbitCamera orbitCamera;

    [Tooltip("Most dabs laid in one frame, so a long frame does not flood the layer.")]
    public int maxDabsPerFrame = 8;

    private bool holding;
    private float dabsDue;

    /// <summary>True while the Airbrush tool is the current tool.</summary>
    public bool IsActive => airbrushActive && isActiveAndEnabled;

    /// <summary>Turns the tool on or off (the tool bar's switch).</summary>
    public void SetActive(bool on)
    {
        airbrushActive = on;
        if (paintInputBlocker != null) paintInputBlocker.decalBrushActive = on;
        if (!on) EndHold();
    }

    private void Update()
    {
        bool nav = orbitCamera != null && (orbitCamera.isRotating || orbitCamera.isRecentering || orbitCamera.paintSuppressedByNav);
        bool blocked = paintInputBlocker != null && paintInputBlocker.ToolsDormant;
        if (!IsActive || decalBrush == null || decalBrush.settings == null || settings == null || !PointerInput.HasDevice() || nav)
        {
            EndHold();
            return;
        }
        Vector2 pointer = PointerInput.Position();
        if (!holding)
        {
            if (!PointerInput.WasPressedThisFrame() || blocked || !decalBrush.BeginExternalStroke(pointer)) return;
            holding = true;
            dabsDue = 1f;
        }
        else if (!PointerInput.IsPressed())
        {
            EndHold();
            return;
        }
        else
        {
            dabsDue += Time.deltaTime * Mathf.Max(0f, settings.dabsPerSecond);
        }
        for (int n = 0; dabsDue >= 1f && n < maxDabsPerFrame; n++)
        {
            dabsDue -= 1f;
            Dab(pointer);
        }
        dabsDue = Mathf.Min(dabsDue, 1f);
    }

    /// <summary>One dab through the brush with the flow as its alpha and the softness as its edge.</summary>
    private void Dab(Vector2 pointer)
    {
        DecalSettings brush = decalBrush.settings;
        Color color = brush.color;
        float edge = brush.edgeHardness;
        brush.color = new Color(color.r, color.g, color.b, color.a * Mathf.Clamp01(settings.flowStrength));
        brush.edgeHardness = 1f - Mathf.Clamp01(settings.softness);
        decalBrush.DabExternal(pointer);
        brush.color = color;
        brush.edgeHardness = edge;
    }

    private void EndHold()
    {
        if (!holding) return;
        holding = false;
        if (decalBrush != null) decalBrush.EndExternalStroke();
    }

    private void OnDisable()
    {
        EndHold();
    }
}
