/*
 * Switches an orbit camera between perspective and orthographic projection from a UI button, saves
 * the choice to user preferences and restyles the button to show the mode. Initialize must run
 * first: it finds the button, forces perspective and wires the click handler.
 */
using UnityEngine;
using UnityEngine.UIElements;
public class ProjectionController:MonoBehaviour
{
public OrbitCamera orbitCamera;
public UIDocument uiDocument;
public UIThemeController theme;
Button orthoBtn;

const string ActiveClass =
"ortho-active";
const string OnFillImageClass =
"accent-on-fill-image";

public void Initialize(
UIDocument doc,OrbitCamera camera)
{
uiDocument=doc;
orbitCamera=camera;

if(theme==null)theme=
FindObjectOfType<UIThemeController>(true);

VisualElement root=
uiDocument.rootVisualElement;

orthoBtn=root.Q<Button>(
"ortho-btn");

// The camera always starts in perspective here; a saved preference is not read back.
if(orbitCamera!=null)
orbitCamera.SetProjection(false);

if(orthoBtn!=null)
orthoBtn.clicked+=OnToggle;

UpdateButton();
}

public void SyncActiveState()
{
if(orbitCamera!=null)
UserPreferences.SaveOrthographic(
orbitCamera.orthographic);
UpdateButton();
}

void OnToggle()
{
if(orbitCamera==null)return;

orbitCamera.ToggleProjection();

UserPreferences.SaveOrthographic(
orbitCamera.orthographic);

UpdateButton();
}

void UpdateButton()
{
if(orthoBtn==null)return;
if(theme==null)theme=
FindObjectOfType<UIThemeController>(true);
if(orbitCamera!=null&&
orbitCamera.orthographic)
{
orthoBtn.AddToClassList(OnFillImageClass);
// Without a theme, the ortho-active class marks the button instead of an accent fill.
if(theme!=null)
{
theme.SetAccentFill(orthoBtn,true);
orthoBtn.style.unityBackgroundImageTintColor=
theme.ContrastText(theme.GetAccent());
}else
orthoBtn.AddToClassList(ActiveClass);
}
else
{
orthoBtn.RemoveFromClassList(OnFillImageClass);
orthoBtn.RemoveFromClassList(ActiveClass);
if(theme!=null)
theme.SetAccentFill(orthoBtn,false);
// StyleKeyword.Null clears the inline tint so stylesheet values apply again.
orthoBtn.style.unityBackgroundImageTintColor=
StyleKeyword.Null;
}
}
}
