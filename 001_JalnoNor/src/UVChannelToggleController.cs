using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// UI side of the UV channel inspector: the shelf button and its readout.
///
/// It shows which channel is being SAMPLED for painting and which one is
/// being DISPLAYED, and when the two disagree it says so.
/// </summary>
public class UVChannelToggleController : MonoBehaviour
{
    public UVPreviewPanel previewPanel;
    public PaintEngine paintEngine;
    public UVChannelProbe probe;

    /// <summary>Channels the shelf button steps through before wrapping to UV0.</summary>
    public int cycleChannels = 2;

    /// <summary>The channel the preview is currently showing.</summary>
    public int shownChannel;

    /// <summary>Last analysis of the channels.</summary>
    public UVChannelReport reportUV0;
    public UVChannelReport reportUV1;
    public string verdict = "";

    private Button channelBtn;
    private Label channelLabel;

    public void Initialize(VisualElement root)
    {
        if (root == null) return;

        channelBtn = root.Q<Button>("uv-channel-btn");
        channelLabel = root.Q<Label>("uv-channel-label");

        if (probe == null)
        {
            probe = FindObjectOfType<UVChannelProbe>();
            if (probe == null) probe = gameObject.AddComponent<UVChannelProbe>();
        }

        if (channelBtn != null)
        {
            // Removing before adding keeps one handler when Initialize is called more than once.
            channelBtn.clicked -= Cycle;
            channelBtn.clicked += Cycle;
        }

        UpdateButton();
    }

    public void Cycle()
    {
        // At least 1, so a zero or negative cycleChannels pins the channel to UV0 and never
        // divides by zero.
        int n = Mathf.Max(1, cycleChannels);
        SetChannel((shownChannel + 1) % n);
    }

    public void SetChannel(int channel)
    {
        // Clamped to 0–7, the range of mesh UV channels Unity supports.
        shownChannel = Mathf.Clamp(channel, 0, 7);

        if (previewPanel != null)
            previewPanel.SetUVChannel(shownChannel);

        Refresh();
    }

    /// <summary>Re-read the mesh's channels and update the button + summary.</summary>
    public void Refresh()
    {
        // The button text updates even when no label or mesh is available.
        UpdateButton();

        if (channelLabel == null) return;

        if (previewPanel == null || probe == null)
        {
            SetLabel("", "", false);
            return;
        }

        if (!previewPanel.GetCurrentMesh(out Mesh mesh, out int submesh) || mesh == null)
        {
            SetLabel("", "", false);
            return;
        }

        reportUV0 = probe.Inspect(mesh, submesh, 0);
        reportUV1 = probe.Inspect(mesh, submesh, 1);

        // UV0 and UV1 are always inspected, since the mismatch verdict needs both; any other shown
        // channel is inspected separately.
        UVChannelReport shown = shownChannel == 0 ? reportUV0
            : shownChannel == 1 ? reportUV1
            : probe.Inspect(mesh, submesh, shownChannel);

        int paintedUV = probe.PaintUVChannel(CurrentPaintManager());
        string displayedAs = probe.ShaderUVChannelLabel(CurrentMaterial());
        verdict = probe.DescribeMismatch(reportUV0, reportUV1, paintedUV, displayedAs);

        string tip = reportUV0.LongSummary() + "\n\n" + reportUV1.LongSummary() +
                     "\n\npainted through: " + (paintedUV < 0 ? "not painting" : "UV" + paintedUV) +
                     "\ndisplayed through: " + displayedAs +
                     "\n\n" + verdict;

        // A shown channel that is missing or has no island structure gets a warning.
        bool warn = !shown.present ||
                    (shown.triangleCount > 8 && shown.islandsPerTriangle > 0.5f);

        SetLabel(shown.ShortSummary(), tip, warn);
    }

    private void SetLabel(string text, string tip, bool warn)
    {
        if (channelLabel == null) return;

        channelLabel.text = text;
        channelLabel.tooltip = tip;

        if (warn)
            channelLabel.AddToClassList("uv-channel-warn");
        else
            channelLabel.RemoveFromClassList("uv-channel-warn");
    }

    private void UpdateButton()
    {
        if (channelBtn == null) return;
        channelBtn.text = "UV" + shownChannel;
    }

    /// <summary>The engine's paint manager for the submesh currently in view.</summary>
    public XDPaint.PaintManager CurrentPaintManager()
    {
        if (paintEngine == null || previewPanel == null) return null;
        return paintEngine.GetPaintManagerByIndex(previewPanel.currentSubmeshIndex);
    }

    /// <summary>The material the preview mesh actually renders with.</summary>
    public Material CurrentMaterial()
    {
        var pm = CurrentPaintManager();
        if (pm == null || pm.ObjectForPainting == null) return null;
        var rend = pm.ObjectForPainting.GetComponent<Renderer>();
        if (rend == null) return null;
        var mats = rend.sharedMaterials;
        if (mats == null || mats.Length == 0) return null;
        // SubMesh is clamped into range, so a renderer with fewer materials than submeshes gets
        // its last material.
        int i = Mathf.Clamp(pm.SubMesh, 0, mats.Length - 1);
        return mats[i];
    }
}
