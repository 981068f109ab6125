/*
 * Shows an on-screen diagnostic for painting mirrored strokes onto hidden parts. ReportGhostMirror
 * stores the latest stroke's counts, reflected world point and text in fields, and OnGUI reads
 * them on every IMGUI pass. OnGUI draws a cross at the reflected point for two seconds after a
 * report. It then draws a panel listing the symmetry state, the hidden submesh and ghosted-face
 * counts, and the last stroke's result. Both parts appear only while decalBrush.mirrorPaintsHidden
 * is on, unless alwaysShow is set. Filled shapes are a shared 1x1 white texture tinted through
 * GUI.color.
 */
using UnityEngine;
using XDPaint;

/// <summary>
/// On-screen diagnostics for the ghost/eye-hidden mirror paint feature.
///
/// While mirror-paint-onto-hidden is ON, the panel reports what is hidden and
/// how many hidden parts the last stroke painted, and a cross marks the
/// reflected point of that stroke.
/// </summary>
public class GhostMirrorDebug : MonoBehaviour
{
    public DecalBrushController decalBrush;
    public SymmetrySettings symmetry;
    public SubmeshVisibilityController submeshVisibility;
    public MeshGhoster meshGhoster;
    public PaintEngine paintEngine;
    public Camera viewCamera;

    public bool showPanel;
    public bool alwaysShow = false;

    public Color markerColor = new Color(0.18039216f, 0.9019608f, 0.7882353f, 0.95f); // teal

    int   lastCandidateHidden = 0;
    int   lastPaintedParts    = 0;
    /// <summary>
    /// Starting at -999 fails both the two-second marker window and the "lastReportTime &gt; 0"
    /// test, so nothing about a stroke shows before the first report.
    /// </summary>
    float lastReportTime      = -999f;
    string lastPaintedInfo    = "";
    Vector3 lastReflectedPoint;
    bool  haveReflectedPoint  = false;

    // ImGui-ish GUI.Label / GUI.DrawTexture stay inside the IMGUI pass — safe
    // to leave in builds; tiny whiteTex cached per process.
    static Texture2D whiteTex;

    /// <summary>
    /// Overwrites the previous report entirely, so the panel shows only the most recent stroke. A
    /// null paintedInfo is stored as an empty string, which keeps the Length check in OnGUI from
    /// failing.
    /// </summary>
    public void ReportGhostMirror(int candidateHidden, int paintedParts,
                                  Vector3 reflectedPoint, string paintedInfo)
    {
        lastReportTime     = Time.time;
        lastCandidateHidden = candidateHidden;
        lastPaintedParts   = paintedParts;
        lastPaintedInfo    = paintedInfo ?? "";
        lastReflectedPoint = reflectedPoint;
        haveReflectedPoint = true;
    }

    /// <summary>
    /// Treats each active paint manager's list index as a submesh index and counts those reported
    /// hidden. For example, three managers with index 1 hidden gives 1. It returns 0 when either
    /// reference or the list is missing.
    /// </summary>
    int CountEyeHiddenSubmeshes()
    {
        if (submeshVisibility == null || paintEngine == null) return 0;
        var managers = paintEngine.activePaintManagers;
        if (managers == null) return 0;
        int n = 0;
        for (int i = 0; i < managers.Count; i++)
            if (submeshVisibility.IsSubmeshHidden(i)) n++;
        return n;
    }

    void OnGUI()
    {
        if (decalBrush == null) return;

        bool ghost = decalBrush.mirrorPaintsHidden;
        // This return comes before the marker, so the feature being off suppresses both the cross
        // and the panel.
        if (!ghost && !alwaysShow) return;

        // Draw the reflected-point marker in screen space (cross).
        if (haveReflectedPoint && viewCamera != null && (Time.time - lastReportTime) < 2f)
        {
            // Only reached within two seconds of the last report. The z of the screen point is
            // depth along the view, and z <= 0 means the point is behind the camera, where x and y
            // are meaningless.
            Vector3 s = viewCamera.WorldToScreenPoint(lastReflectedPoint);
            if (s.z > 0f)
            {
                float sx = s.x;
                // Screen coordinates grow upward while GUI coordinates grow downward. With
                // Screen.height 1080 and s.y 100, sy becomes 980.
                float sy = Screen.height - s.y;
                // A 16x2 bar and a 2x16 bar, both centred on (sx, sy), form the cross.
                DrawFilledRect(new Rect(sx - 8f, sy - 1f, 16f, 2f), markerColor);
                DrawFilledRect(new Rect(sx - 1f, sy - 8f, 2f, 16f), markerColor);
            }
        }

        // The cross above can show without the panel, because showPanel only gates what follows.
        if (!showPanel && !alwaysShow) return;

        // ---- diagnostic facts ----
        bool canMirror = symmetry != null && symmetry.CanMirror();
        int eyeHidden = CountEyeHiddenSubmeshes();
        bool hasGhost = meshGhoster != null && meshGhoster.HasHidden;
        int ghostTris = meshGhoster != null ? meshGhoster.MarkedCount : 0;

        float panelW = 380f, panelH = 236f;
        float ox = 12f, oy = 12f;
        Color bg = new Color(0f, 0f, 0f, 0.72f);
        DrawFilledRect(new Rect(ox, oy, panelW, panelH), bg);

        GUIStyle header = MakeStyle(14, FontStyle.Bold, Color.white);
        GUIStyle good   = MakeStyle(13, FontStyle.Normal, new Color(0.55f, 1f, 0.55f, 1f));
        GUIStyle warn   = MakeStyle(13, FontStyle.Bold, new Color(1f, 0.50f, 0.35f, 1f));
        GUIStyle info   = MakeStyle(13, FontStyle.Normal, new Color(0.82f, 0.86f, 0.95f, 1f));

        float x = ox + 10f, y = oy + 8f;
        float rowH = 20f;

        // The text style turns green when the feature is on.
        GUI.Label(new Rect(x, y, panelW - 20f, rowH), "MIRROR PAINT ONTO GHOST: " + (ghost ? "ON" : "OFF"), ghost ? good : info);
        y += rowH;

        // symmetry.axis is read only when canMirror is true, which already proves symmetry is not
        // null.
        GUI.Label(new Rect(x, y, panelW - 20f, rowH), "Symmetry can mirror: " + (canMirror ? "YES (" + symmetry.axis + ")" : "NO"), canMirror ? info : warn);
        y += rowH;

        GUI.Label(new Rect(x, y, panelW - 20f, rowH), "Eye-hidden submeshes (paintable): " + eyeHidden, eyeHidden > 0 ? good : info);
        y += rowH;

        GUI.Label(new Rect(x, y, panelW - 20f, rowH), "Ghost-TOOL hidden faces (paintable): " + (hasGhost ? "YES (" + ghostTris + " tris)" : "no"), hasGhost ? good : info);
        y += rowH;

        // When nothing is hidden, the panel stops after a two-row warning and the last-stroke rows
        // are skipped even if a report exists.
        if (!hasGhost && eyeHidden == 0)
        {
            GUI.Label(new Rect(x, y, panelW - 20f, rowH * 2f), "! Nothing is hidden (no eye-hidden submesh, no ghosted\n  faces) -> this feature has nothing to paint.", warn);
            y += rowH * 2f;
            return;
        }

        if (lastReportTime > 0f)
        {
            float age = Time.time - lastReportTime;
            // Shows the painted count over the candidate count, for example "painted 2 / 3 hidden
            // (1.4s ago)".
            GUI.Label(new Rect(x, y, panelW - 20f, rowH), "Last stroke: painted " + lastPaintedParts + " / " + lastCandidateHidden + " hidden  (" + age.ToString("0.0") + "s ago)",
                lastPaintedParts > 0 ? good : info);
            y += rowH;
            if (lastPaintedInfo.Length > 0)
            {
                // Given two rows of height because the style wraps words.
                GUI.Label(new Rect(x, y, panelW - 20f, rowH * 2f), lastPaintedInfo, info);
                y += rowH * 2f;
            }
            if (lastPaintedParts > 0)
            {
                GUI.Label(new Rect(x, y, panelW - 20f, rowH), "-> UN-HIDE (eye on / un-ghost) to see the paint.", good);
                y += rowH;
            }
        }
    }

    /// <summary>
    /// The texture is created on first use and shared by every instance. HideAndDontSave keeps it
    /// out of the hierarchy and scene saves. GUI.color is restored afterwards so later labels are
    /// not tinted.
    /// </summary>
    static void DrawFilledRect(Rect r, Color c)
    {
        if (whiteTex == null)
        {
            whiteTex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            whiteTex.SetPixel(0, 0, Color.white);
            whiteTex.Apply(false, false);
            whiteTex.hideFlags = HideFlags.HideAndDontSave;
        }
        Color prev = GUI.color;
        GUI.color = c;
        GUI.DrawTexture(r, whiteTex);
        GUI.color = prev;
    }

    static GUIStyle MakeStyle(int size, FontStyle style, Color color)
    {
        // Builds a new style on every call, so OnGUI creates four per pass. Word wrap lets the
        // two-row labels break onto their second line.
        return new GUIStyle
        {
            fontSize = size,
            fontStyle = style,
            normal = { textColor = color },
            richText = false,
            wordWrap = true
        };
    }
}
