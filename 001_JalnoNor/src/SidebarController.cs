/*
 * Turns named sidebar sections from the UXML into collapsible sections whose open or closed state
 * is saved between sessions. Initialize needs a document whose root already exists. It calls
 * WireSection for a fixed list of names, and each call builds a new CollapsibleSection, moves the
 * old section's content into it and puts it in the same slot of the same parent. A few of the
 * results are kept in public fields, and the rest are wired but not stored. WireStraySections then
 * converts any section that still has the collapsible root class, and CollapseAll can close them
 * all. Each section saves its own open state under its name whenever the user toggles it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Wires collapsible sections in the sidebar.
/// Finds each section by name, swaps built-in foldout toggles for CollapsibleSection,
/// and takes ownership of open/closed state (which also persists between sessions).
/// </summary>
public class SidebarController : MonoBehaviour
{
    // Section references
    public CollapsibleSection brushSettingsSection;
    public CollapsibleSection vertexColorSection;
    public CollapsibleSection stampsSection;
    public CollapsibleSection texturesSection;
    public CollapsibleSection layersSection;
    public CollapsibleSection brushAngleSection;
    public CollapsibleSection depthPaintSection;
    public CollapsibleSection seamFixSection;
    public CollapsibleSection blurSection;
    public CollapsibleSection sharpenSection;
    public CollapsibleSection fileSection;
    public CollapsibleSection meshesSection;
    public CollapsibleSection meshActionsSection;
    public CollapsibleSection exportSettingsSection;
    public CollapsibleSection fbxExportSection;
    public CollapsibleSection referenceMeshSection;
    public CollapsibleSection ambientSection;
    public CollapsibleSection keyLightSection;
    public CollapsibleSection lightDirectionSection;
    public CollapsibleSection shadowsSection;
    public CollapsibleSection uiScaleSection;
    public CollapsibleSection interfaceColorSection;
    public CollapsibleSection resolutionSection;
    public CollapsibleSection scrollSection;
    public CollapsibleSection penInputSection;
    public CollapsibleSection gizmoSection;
    public CollapsibleSection licenseSection;
    public CollapsibleSection consoleSection;
    public CollapsibleSection refsSection;
    public CollapsibleSection liveRegionsSection;

    private UIDocument uiDocument;
    public bool startCollapsed = true;  // All sections closed by default

    /// <summary>
    /// Call after uiDocument is ready to wire up all sections.
    /// </summary>
    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;

        // Throws if Initialize gets a null document, so callers must pass one that is ready.
        VisualElement root = uiDocument.rootVisualElement;

        // Brush & shading
        brushSettingsSection = WireSection(root, "section-brush-settings");
        brushAngleSection = WireSection(root, "section-brush-angle");
        depthPaintSection = WireSection(root, "section-depth-paint");
        seamFixSection = WireSection(root, "section-seamfix");
        // The return value is thrown away, but the section is still replaced and its toggle state
        // is still saved.
        WireSection(root, "section-streak");

        // Content
        stampsSection = WireSection(root, "section-stamps");
        texturesSection = WireSection(root, "section-textures");
        layersSection = WireSection(root, "section-layers");

        // Files and meshes
        fileSection = WireSection(root, "section-file");
        meshesSection = WireSection(root, "section-meshes");
        WireSection(root, "section-mesh-orientation");
        WireSection(root, "section-normal-smooth");
        exportSettingsSection = WireSection(root, "section-export-settings");
        fbxExportSection = WireSection(root, "section-fbx-export");
        referenceMeshSection = WireSection(root, "section-reference-mesh");
        WireSection(root, "section-canvas-resolution");
        meshActionsSection = WireSection(root, "section-mesh-actions");

        // Lighting
        ambientSection = WireSection(root, "section-ambient");
        keyLightSection = WireSection(root, "section-keylight");
        lightDirectionSection = WireSection(root, "section-light-direction");
        shadowsSection = WireSection(root, "section-shadows");

        // Materials and baking
        WireSection(root, "section-base-material");
        WireSection(root, "section-clay-preview");
        WireSection(root, "section-environment");
        WireSection(root, "section-ambient-occlusion");
        WireSection(root, "section-edge-wear");
        WireSection(root, "section-edge-angle");
        WireSection(root, "section-smart-wear");
        WireSection(root, "section-hpbake");
        WireSection(root, "section-breakup");

        // Interface and guides
        uiScaleSection = WireSection(root, "section-ui-scale");
        WireSection(root, "section-tool-names");
        interfaceColorSection = WireSection(root, "section-interface-color");
        WireSection(root, "section-units");
        WireSection(root, "section-texture-export");
        WireSection(root, "section-auto-scale-import");
        WireSection(root, "section-import-silhouettes");
        scrollSection = WireSection(root, "section-scroll");
        WireSection(root, "section-rotation-style");
        WireSection(root, "section-viewport-guide");
        WireSection(root, "section-brush-sliders");
        WireSection(root, "section-brush-cursor");
        WireSection(root, "section-pbr");
        WireSection(root, "section-normal-from-albedo");
        WireSection(root, "section-moisture");
        WireSection(root, "section-pbr-from-photo");
        WireSection(root, "section-photo-material");
        WireSection(root, "section-photomesh");
        WireSection(root, "section-roundtrip-test");
        WireSection(root, "section-model-import");
        WireSection(root, "section-online-materials");
        WireSection(root, "section-hover-info");
        WireSection(root, "section-auto-select");
        penInputSection = WireSection(root, "section-pen-input");
        WireSection(root, "section-default-folders");

        // Settings and help
        gizmoSection = WireSection(root, "section-gizmo");
        licenseSection = WireSection(root, "section-license");
        WireSection(root, "section-update");
        WireSection(root, "section-visual-details");
        WireSection(root, "section-reset");
        consoleSection = WireSection(root, "section-console");
        refsSection = WireSection(root, "section-refs");
        liveRegionsSection = WireSection(root, "section-live-regions");

        // Anything else is wired too, so no section can be left out of the
        // sidebar by mistake.
        WireStraySections(root);
        // Closes every CollapsibleSection in the tree, including ones WireSection did not create,
        // except those that report IsCollapsible as false.
        if (startCollapsed) CollapseAll(root);
    }

    /// <summary>
    /// Closes every collapsible section under a root.
    /// </summary>
    public void CollapseAll(VisualElement root)
    {
        if (root == null)
            return;
        // Snapshots the matches into a list before the loop changes their state.
        var sections = root.Query<CollapsibleSection>().ToList();
        for (int i = 0; i < sections.Count; i++)
        {
            var s = sections[i];
            if (s != null && s.IsCollapsible)
                s.SetCollapsed(true);
        }
    }

    // Removes a section from the UI

    private void RemoveSection(VisualElement root, string sectionName)
    {
        // Does nothing when no element has that name.
        var section = root.Q(sectionName);
        if (section != null)
            section.RemoveFromHierarchy();
    }

    /// <summary>
    /// Converts every collapsible-section still in the UXML that was not
    /// explicitly listed above, warning about each one.
    /// </summary>
    private void WireStraySections(VisualElement root)
    {
        if (root == null)
            return;

        // The list is a snapshot taken before any swapping, so replacing elements inside the loop
        // does not upset the iteration. Sections that were already wired were removed from the
        // tree, so they do not show up here by their old element.
        var sections = root.Query<VisualElement>(className: CollapsibleSection.rootClass).ToList();
        for (int i = 0; i < sections.Count; i++)
        {
            var section = sections[i];
            // New CollapsibleSection instances may also carry the root class, so they are skipped
            // by type.
            if (section == null || section is CollapsibleSection)
                continue;   // already wired
            if (string.IsNullOrEmpty(section.name))
            {
                Debug.LogWarning("[SidebarController] A collapsible-section has NO name attribute, " +
                                 "so it cannot be wired and will stay stuck open. Give it a name in the UXML.");
                continue;
            }
            Debug.LogWarning("[SidebarController] Section '" + section.name + "' has collapsible markup " +
                             "but was never wired, so it would have been stuck open. Wiring it now - " +
                             "add a WireSection(root, \"" + section.name + "\") call to put it in the intended order.");
            // WireSection looks the element up again by name, so the name must find this same
            // element.
            WireSection(root, section.name);
        }
    }

    private CollapsibleSection WireSection(VisualElement root, string sectionName)
    {
        var section = root.Q(sectionName);
        if (section == null)
        {
            // A missing name leaves the matching field null, so code using the fields has to
            // handle null.
            Debug.LogWarning($"[SidebarController] Could not find section: {sectionName}");
            return null;
        }

        // Pull title text before we tear the section apart
        var titleLabel = section.Q<Label>(className: "collapsible-title");
        // Without a title label, the section's element name becomes its visible title.
        string title = titleLabel != null ? titleLabel.text : sectionName;

        // Grab the existing content container
        var contentArea = section.Q(className: "collapsible-content");

        // Stand up our own CollapsibleSection
        var collapsible = new CollapsibleSection(title);
        collapsible.name = sectionName;

        // Move content over
        if (contentArea != null)
        {
            // Always takes index 0, because each RemoveFromHierarchy shrinks the container, and
            // this keeps the children in their original order.
            while (contentArea.childCount > 0)
            {
                var child = contentArea[0];
                child.RemoveFromHierarchy();
                collapsible.Content.Add(child);
            }
        }

        // Swap in at the original spot
        var parent = section.parent;
        // Assumes the found element has a parent. Inserting at the old index keeps the sidebar's
        // order, so the section that was third stays third.
        int idx = parent.IndexOf(section);
        parent.Remove(section);
        parent.Insert(idx, collapsible);

        // Restore the last session's open/closed state. Sections start
        // COLLAPSED, so a section is open only if the user left it open.
        // startCollapsed wins over the saved state.
        bool startOpen = !startCollapsed
                         && UserPreferences.GetSectionOpen(sectionName, false);
        collapsible.SetCollapsed(!startOpen);

        // When they toggle, save the new state
        collapsible.OnUserToggled += (nowCollapsed) =>
        {
            // The stored flag means open, so it is the inverse of nowCollapsed; collapsing saves
            // false.
            UserPreferences.SaveSectionOpen(sectionName, !nowCollapsed);
        };

        return collapsible;
    }
}
