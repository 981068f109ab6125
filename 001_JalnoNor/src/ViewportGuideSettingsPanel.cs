/*
 * Builds the controls for a skybox viewport guide inside a UI document: an Off/On switch, one
 * segment per entry in SkyboxMap.AspectNames, and a wide/tall switch. Each control writes its
 * choice to the guide and then re-reads the guide to refresh every control and the summary label.
 * Update also polls the guide's visible, aspectIndex and vertical fields and resyncs when they
 * differ from the cached values, so changes made elsewhere reach the controls. Initialize must run
 * before any control exists.
 */
using JalnoNor.Skybox;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// View popover that owns VIEWPORT GUIDE only: Off/On, shape, landscape/portrait.
/// </summary>
public class ViewportGuideSettingsPanel : MonoBehaviour
{
  public SkyboxViewportGuide viewportGuide;
  public UIThemeController theme;

  SegmentedControl onOffSeg;
  SegmentedControl ratioSeg;
  SegmentedControl orientSeg;

  Label summary;

  bool syncedVisible;
  /// <summary>
  /// Starts at -1 so that, with a guide assigned, the first poll in Update differs from any
  /// non-negative aspect index and triggers a sync.
  /// </summary>
  int syncedAspect = -1;
  bool syncedVertical;

  public void Initialize(UIDocument doc, SkyboxViewportGuide guide)
  {
    viewportGuide = guide;
    // The guide is stored before the early return, so Update still tracks it even when no UI was
    // built.
    if (doc == null || doc.rootVisualElement == null) return;
    // The lookup also finds inactive objects.
    if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

    var root = doc.rootVisualElement;
    BuildOnOff(root);
    BuildRatio(root);
    BuildOrientation(root);
    summary = root.Q<Label>("viewport-guide-summary");
    // Forced so the controls and summary are written even when the guide's state matches the
    // default cached values.
    SyncFromGuide(true);
  }

  void BuildOnOff(VisualElement root)
  {
    var host = root.Q("viewport-guide-onoff-seg");
    if (host == null) return;
    onOffSeg = new SegmentedControl(theme);
    onOffSeg.onChange = v =>
    {
      if (viewportGuide != null) viewportGuide.SetVisible(v == "on");
      // Resyncs from the guide rather than trusting v, so the controls and summary show what the
      // guide actually holds.
      SyncFromGuide(true);
    };
    host.Add(onOffSeg.Build(new System.Collections.Generic.List<SegmentedControl.Option>
    {
      new SegmentedControl.Option { value = "off", label = "Off" },
      new SegmentedControl.Option { value = "on", label = "On" }
    }, GuideVisible() ? "on" : "off"));
  }

  void BuildRatio(VisualElement root)
  {
    var host = root.Q("viewport-guide-ratio-seg");
    if (host == null) return;
    // Option values are array indices as strings, e.g. index 2 gets value "2" and label names[2];
    // the change handler parses them back.
    var names = SkyboxMap.AspectNames;
    var opts = new System.Collections.Generic.List<SegmentedControl.Option>();
    for (int i = 0; i < names.Length; i++)
      opts.Add(new SegmentedControl.Option { value = i.ToString(), label = names[i] });

    ratioSeg = new SegmentedControl(theme);
    ratioSeg.onChange = v =>
    {
      // Values that are not integers are ignored.
      if (!int.TryParse(v, out int idx)) return;
      if (viewportGuide != null) viewportGuide.SetAspectIndex(idx);
      SyncFromGuide(true);
    };
    host.Add(ratioSeg.Build(opts, CurrentAspect().ToString()));
  }

  void BuildOrientation(VisualElement root)
  {
    var host = root.Q("viewport-guide-orient-seg");
    if (host == null) return;
    orientSeg = new SegmentedControl(theme);
    orientSeg.onChange = v =>
    {
      // Any value other than "v" means landscape.
      if (viewportGuide != null) viewportGuide.SetVertical(v == "v");
      SyncFromGuide(true);
    };
    host.Add(orientSeg.Build(new System.Collections.Generic.List<SegmentedControl.Option>
    {
      new SegmentedControl.Option { value = "h", label = "Wide" },
      new SegmentedControl.Option { value = "v", label = "Tall" }
    }, CurrentVertical() ? "v" : "h"));
  }

  void Update()
  {
    if (viewportGuide == null) return;
    // Polling catches changes to the guide made by other code, not only by these controls.
    if (syncedVisible != viewportGuide.visible ||
        syncedAspect != viewportGuide.aspectIndex ||
        syncedVertical != viewportGuide.vertical)
      SyncFromGuide(false);
  }

  public void SyncFromGuide(bool force)
  {
    bool vis = GuideVisible();
    int aspect = CurrentAspect();
    bool vert = CurrentVertical();
    // A non-forced sync skips all UI writes when nothing changed.
    if (!force && vis == syncedVisible && aspect == syncedAspect && vert == syncedVertical)
      return;
    syncedVisible = vis;
    syncedAspect = aspect;
    syncedVertical = vert;

    onOffSeg?.SetValue(vis ? "on" : "off");
    ratioSeg?.SetValue(aspect.ToString());
    if (orientSeg != null)
    {
      // The Wide/Tall labels are replaced by the current aspect name and its swapped form, so they
      // change with the ratio.
      orientSeg.SetLabel("h", LandscapeName(aspect));
      orientSeg.SetLabel("v", PortraitName(aspect));
      orientSeg.SetValue(vert ? "v" : "h");
    }
    if (summary != null) summary.text = SummaryText(aspect, vert, vis);
  }

  public string LandscapeName(int aspectIndex)
  {
    var names = SkyboxMap.AspectNames;
    // An index outside the names array yields "?".
    if (aspectIndex < 0 || aspectIndex >= names.Length) return "?";
    return names[aspectIndex];
  }

  public string PortraitName(int aspectIndex)
  {
    string n = LandscapeName(aspectIndex);
    int colon = n.IndexOf(':');
    // Swaps the two sides of the first colon, e.g. "16:9" becomes "9:16"; a name with no colon, or
    // a colon at either end, is returned as is.
    if (colon <= 0 || colon >= n.Length - 1) return n;
    return n.Substring(colon + 1) + ":" + n.Substring(0, colon);
  }

  string SummaryText(int aspect, bool vert, bool vis)
  {
    string shape = vert ? PortraitName(aspect) : LandscapeName(aspect);
    // E.g. hidden and tall with "16:9" gives "Guide off. Shape: 9:16."; visible and wide gives
    // "Framing 16:9 (wide).".
    if (!vis) return "Guide off. Shape: " + shape + ".";
    return "Framing " + shape + (vert ? " (tall)." : " (wide).");
  }

  bool GuideVisible() => viewportGuide != null && viewportGuide.visible;
  /// <summary>
  /// Without a guide, the panel reads as hidden, aspect 0 and landscape.
  /// </summary>
  int CurrentAspect() => viewportGuide != null ? viewportGuide.aspectIndex : 0;
  bool CurrentVertical() => viewportGuide != null && viewportGuide.vertical;
}
