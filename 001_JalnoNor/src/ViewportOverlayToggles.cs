/*
 * Connects four UI buttons to viewport overlays: wireframe, UV seam islands, an origin grid and
 * origin axes. Wireframe and island state lives in the overlay components, and their buttons are
 * highlighted from each overlay's OnEnabledChanged event. Grid and axes state is held here, loaded
 * from and saved to UserPreferences, and pushed to the grid renderer through a material property
 * block. Initialize finds the buttons and subscribes; OnDestroy removes the overlay subscriptions.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Four floating viewport FABs: wireframe, islands, grid, origin.
/// Active toggles are tinted with the UIThemeController's vivid accent color.
/// </summary>
public class ViewportOverlayToggles : MonoBehaviour
{
  public WireframeOverlay wireframeOverlay;
  public UVSeamOverlay uvSeamOverlay;
  public Renderer originGridRenderer;
  public UIDocument uiDocument;
  public UIThemeController theme;

  Button wireBtn;
  Button islandsBtn;
  Button gridBtn;
  Button originBtn;

  /// <summary>
  /// Grid and axes flags are owned by this component; both drive the same renderer's shader
  /// properties.
  /// </summary>
  bool gridOn;
  bool axesOn;
  MaterialPropertyBlock gridBlock;

  const string ShowGridProp = "_ShowGrid";
  const string ShowAxesProp = "_ShowAxes";
  static readonly Color FallbackAccent = new Color(1f, 0.55f, 0.15f, 1f);

  /// <summary>
  /// Raised only by ToggleGrid, not by Initialize or by the axes toggle.
  /// </summary>
  public event System.Action<bool> OnGridChanged;

  public bool IsGridOn() => gridOn;
  public bool IsAxesOn() => axesOn;

  public bool IsWireframeOn() => wireframeOverlay != null && wireframeOverlay.IsEnabled();
  public bool IsIslandsOn() => uvSeamOverlay != null && uvSeamOverlay.IsEnabled();

  public void Initialize(UIDocument doc, WireframeOverlay wire, UVSeamOverlay seams, Renderer gridRenderer)
  {
    uiDocument = doc;
    wireframeOverlay = wire;
    uvSeamOverlay = seams;
    originGridRenderer = gridRenderer;
    if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

    var root = uiDocument.rootVisualElement;
    wireBtn = root.Q<Button>("wire-fab");
    islandsBtn = root.Q<Button>("islands-fab");
    gridBtn = root.Q<Button>("grid-fab");
    originBtn = root.Q<Button>("origin-fab");

    if (wireBtn != null) wireBtn.clicked += ToggleWireframe;
    if (islandsBtn != null) islandsBtn.clicked += ToggleIslands;
    if (gridBtn != null) gridBtn.clicked += ToggleGrid;
    if (originBtn != null) originBtn.clicked += ToggleOrigin;

    // Subscribing keeps the buttons in step when the overlays are turned on or off by other code.
    if (wireframeOverlay != null)
      wireframeOverlay.OnEnabledChanged += SyncWire;
    if (uvSeamOverlay != null)
      uvSeamOverlay.OnEnabledChanged += SyncIslands;

    // Both default to on when nothing has been saved.
    gridOn = UserPreferences.GetOriginGrid(true);
    axesOn = UserPreferences.GetOriginAxes(true);
    // The renderer itself stays enabled; grid and axes are shown or hidden only through the shader
    // floats.
    if (originGridRenderer != null) originGridRenderer.enabled = true;
    ApplyGridMaterial();

    // Sets the initial highlight of all four buttons from current state.
    SyncWire(wireframeOverlay != null && wireframeOverlay.IsEnabled());
    SyncIslands(uvSeamOverlay != null && uvSeamOverlay.IsEnabled());
    SyncGrid(gridOn);
    SyncOrigin(axesOn);
  }

  /// <summary>
  /// Removes the overlay subscriptions so the overlays stop calling into this destroyed component.
  /// </summary>
  void OnDestroy()
  {
    if (wireframeOverlay != null)
      wireframeOverlay.OnEnabledChanged -= SyncWire;
    if (uvSeamOverlay != null)
      uvSeamOverlay.OnEnabledChanged -= SyncIslands;
  }

  public void ToggleWireframe()
  {
    // This goes through RequestEnable and does not touch the button; the highlight changes only
    // when the overlay raises OnEnabledChanged.
    if (wireframeOverlay != null)
      wireframeOverlay.RequestEnable(!wireframeOverlay.IsEnabled());
  }

  public void ToggleIslands()
  {
    if (uvSeamOverlay != null)
      uvSeamOverlay.SetEnabled(!uvSeamOverlay.IsEnabled());
  }

  public void ToggleGrid()
  {
    gridOn = !gridOn;
    // Saved at once, so the next Initialize restores this choice.
    UserPreferences.SaveOriginGrid(gridOn);
    ApplyGridMaterial();
    SyncGrid(gridOn);
    OnGridChanged?.Invoke(gridOn);
  }

  public void ToggleOrigin()
  {
    axesOn = !axesOn;
    UserPreferences.SaveOriginAxes(axesOn);
    ApplyGridMaterial();
    SyncOrigin(axesOn);
  }

  void ApplyGridMaterial()
  {
    if (originGridRenderer == null) return;
    if (gridBlock == null) gridBlock = new MaterialPropertyBlock();
    // Reads the renderer's current block first so other properties already on it survive; only the
    // two toggles are overwritten.
    originGridRenderer.GetPropertyBlock(gridBlock);
    // Each toggle is passed to the shader as 1 for on and 0 for off.
    gridBlock.SetFloat(ShowGridProp, gridOn ? 1f : 0f);
    gridBlock.SetFloat(ShowAxesProp, axesOn ? 1f : 0f);
    originGridRenderer.SetPropertyBlock(gridBlock);
  }

  void SyncWire(bool on) => SetActive(wireBtn, on);
  void SyncIslands(bool on) => SetActive(islandsBtn, on);
  void SyncGrid(bool on) => SetActive(gridBtn, on);
  void SyncOrigin(bool on) => SetActive(originBtn, on);

  void SetActive(Button btn, bool on)
  {
    if (btn == null) return;
    // Lazy lookup covers theme components that did not exist during Initialize.
    if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

    if (on)
    {
      // The fallback orange is used only when no theme can be found.
      Color c = theme != null ? theme.GetAccentVivid() : FallbackAccent;
      btn.AddToClassList("accent-vivid-image");
      btn.style.unityBackgroundImageTintColor = c;
      btn.AddToClassList("accent-vivid-border");
      // Active buttons get a 1-pixel border in the accent color on all four sides.
      const float bw = 1f;
      btn.style.borderTopWidth = bw;
      btn.style.borderRightWidth = bw;
      btn.style.borderBottomWidth = bw;
      btn.style.borderLeftWidth = bw;
      theme?.SetBorderColor(btn, c);
    }
    else
    {
      btn.RemoveFromClassList("accent-vivid-image");
      btn.RemoveFromClassList("accent-vivid-border");
      // Assigning StyleKeyword.Null removes the inline values so the stylesheet's own tint, widths
      // and border colors apply again.
      btn.style.unityBackgroundImageTintColor = StyleKeyword.Null;
      btn.style.borderTopWidth = StyleKeyword.Null;
      btn.style.borderRightWidth = StyleKeyword.Null;
      btn.style.borderBottomWidth = StyleKeyword.Null;
      btn.style.borderLeftWidth = StyleKeyword.Null;
      btn.style.borderTopColor = StyleKeyword.Null;
      btn.style.borderRightColor = StyleKeyword.Null;
      btn.style.borderBottomColor = StyleKeyword.Null;
      btn.style.borderLeftColor = StyleKeyword.Null;
    }
  }
}
