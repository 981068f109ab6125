using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Keeps the AI tools off until the maker switches them on in Settings. Off (the default), the AI
/// brush cannot be armed, its windows and toolbar buttons are hidden, its search entries are gated
/// out, and the image client sends nothing.
/// </summary>
public class AiToolsGate : MonoBehaviour
{
    [Tooltip("The document holding the AI tools' toolbar buttons.")]
    public UIDocument uiDocument;
    public NanoBananaBrushController nanoBrush;
    public NanoBananaSessionWindow sessionWindow;
    public FeatureRegistry registry;

    [Tooltip("Toolbar buttons shown only while the AI tools are on.")]
    public string[] buttonNames = { "nano-key-btn", "nano-prompt-btn" };

    /// <summary>The saved choice; false until switched on.</summary>
    public bool IsOn { get { return AiUnlock.IsEnabled(); } }

    private void Start()
    {
        Apply(IsOn);
    }

    /// <summary>Saves the choice and brings every AI tool in line with it.</summary>
    public void SetEnabled(bool on)
    {
        AiUnlock.Save(on);
        Apply(on);
        Debug.Log("[AiToolsGate] AI tools " + (on ? "on." : "off."));
    }

    private void LateUpdate()
    {
        // Whatever armed it, the brush does not stay armed while the tools are off.
        if (nanoBrush != null && nanoBrush.nanoBrushActive && !IsOn) Apply(false);
    }

    private void Apply(bool on)
    {
        if (registry != null) registry.SetGateHidden(AiUnlock.GateTag, !on);
        if (!on && nanoBrush != null)
        {
            nanoBrush.RequestCancel();
            nanoBrush.SetActive(false);
            nanoBrush.DiscardShot();
        }
        if (!on && sessionWindow != null && sessionWindow.IsOpen) sessionWindow.SetOpen(false);
        VisualElement root = uiDocument != null ? uiDocument.rootVisualElement : null;
        if (root == null) return;
        for (int i = 0; i < buttonNames.Length; i++)
        {
            VisualElement b = root.Q(buttonNames[i]);
            if (b != null) b.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }
}
