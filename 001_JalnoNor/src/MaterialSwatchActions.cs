/*
 * Holds the two actions a material swatch triggers. Use arms the brush with a set and reports the
 * result, and Reveal opens the materials window and shows an asset's entry. References come from
 * Initialize or the inspector, and a missing one is reported on the status bar where one is wired.
 */
using JalnoNor.PBR;
using UnityEngine;

/// <summary>The two things a tap on the black swatch does to a material: load it, or take you to its page.</summary>
public class MaterialSwatchActions : MonoBehaviour
{
    public MaterialBrushController materialBrush;
    public OnlineMaterialWindowController window;
    public OnlineMaterialPanel panel;
    public StatusBarController statusBar;

    public void Initialize(MaterialBrushController brush, OnlineMaterialWindowController win, OnlineMaterialPanel pan, StatusBarController bar)
    {
        materialBrush = brush;
        window = win;
        panel = pan;
        statusBar = bar;
    }

    /// <summary>Loads a material's maps into the paint brush.</summary>
    public void Use(OnlineMaterialSet set)
    {
        if (set == null)
        {
            return;
        }

        if (materialBrush == null)
        {
            if (statusBar != null)
            {
                statusBar.SetStatus("The material brush is not wired, so that swatch could not be loaded.");
            }
            return;
        }

        // Arming goes ahead even when no status bar is wired; only the report after it depends on
        // one.
        materialBrush.ArmMaterial(set);

        // ArmRefusal is read after arming; a non-empty value means the set was refused, and that
        // text replaces the success message.
        string refusal = materialBrush.ArmRefusal;
        if (statusBar == null)
        {
            return;
        }

        if (!string.IsNullOrEmpty(refusal))
        {
            statusBar.SetStatus(refusal);
            return;
        }

        statusBar.SetStatus("The brush is loaded with " + materialBrush.ActiveMaterialName + ". Paint anywhere and all of its channels go down together.");
    }

    /// <summary>Opens PBR Materials and reveals the material's own entry in it.</summary>
    public void Reveal(OnlineAsset asset)
    {
        // A null asset gets the folder-import message and nothing is opened.
        if (asset == null)
        {
            if (statusBar != null)
            {
                statusBar.SetStatus("That material was imported from a folder, so there is no source page to open.");
            }
            return;
        }

        if (window == null || panel == null)
        {
            if (statusBar != null)
            {
                statusBar.SetStatus("PBR Materials is not wired, so it could not be opened.");
            }
            return;
        }

        // The window is opened first, then the panel is asked to reveal the asset.
        window.SetOpen(true);
        panel.RevealAsset(asset);
    }
}
