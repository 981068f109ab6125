using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// Feeds HeadJar (and anything else with a picture to give it) from the REFERENCE IMAGES already open.
///
/// WHY THIS IS A COPY AND NOT THE WINDOW: HeadJar runs its takes on coroutines. Handing the head a live
/// ReferenceImageWindow.texture means a reference closed mid-bake leaves the generator reading a freed
/// texture. This picker only ever takes an open reference, never the viewport's own paint layers, so
/// the thing HeadJar is generating FROM is never the thing it will PAINT ON to.
///
/// The copy is taken at the moment of the pick, so a take only ever sees pixels that were present when
/// it was asked.
///
/// The pick rides the photo path exactly like a file, and the window's title is handed back alongside
/// the copy for the status line. A small picker bolted under the row it serves rather than a one-item
/// dropdown of its own.
///
/// HOW A PICK IS DELIVERED: the row is a LIVE dropdown anchored BELOW it. No popup window, no transient
/// dialog, no duplicated button row to drift out of sync.
///
/// The dropdown holds its own state, so nothing has to be captured to be read again later, and nothing
/// needs a handler re-registered on every open.
///
/// DESIGN NOTE: mechanics only. Every effect lives in HeadJar.
public class HeadJarReferencePicker {

    /// The prompt the dropdown shows before anything is picked. It never pastes a snapshot on its own.
    public const string PromptRow = "Reference image...";
    /// <summary>
    /// Shown instead of the prompt when no reference has a texture. It is never pickable.
    /// </summary>
    public const string EmptyRow = "No reference images open";

    /// The references to list.
    public ReferenceImageController references;

    /// The "Or use" row the dropdown sits in.
    public VisualElement row;

    /// The pickable list. Its first row is the prompt; the rows after it are references, in order.
    public DarkDropdown dropdown;

    /// Fires once per pick with a fresh copy the caller now owns, and that copy's title.
    /// Never fires for the prompt row or for a window that has since gone.
    public Action<Texture2D, string> onPicked;

    // What each dropdown row (BEYOND the prompt) stands for, in dropdown order. Rebuilt by Refresh so
    // an index handed back from the dropdown always resolves to the window it was pressed on.
    public List<ReferenceImageWindow> rows = new List<ReferenceImageWindow>();

    // ---- construction -------------------------------------------------------

    /// Build the "Or use" row and add it to `page`. Attach it at the END of the page: the dropdown
    /// opens downward, so one at the end has nothing below it to draw over. `references` may be
    /// null - the row then only says there is nothing to use.
    public static HeadJarReferencePicker Attach(VisualElement page, ReferenceImageController references,
                                                UIThemeController theme, Action<Texture2D, string> onPicked) {
        HeadJarReferencePicker p = new HeadJarReferencePicker();
        p.references = references;
        p.onPicked = onPicked;
        p.Build(page, theme);
        return p;
    }

    void Build(VisualElement page, UIThemeController theme) {
        row = HeadJarWidgets.Row();
        HeadJarWidgets.Indent(row);
        row.style.marginTop = 6f;

        Label label = HeadJarWidgets.FieldLabel("Or use");
        label.style.marginRight = 6f;
        row.Add(label);

        dropdown = HeadJarWidgets.Dropdown(new List<string>(), 0,
                                           "Use a picture from a reference image window that is already open, " +
                                           "instead of picking a file off disk.", theme, OnIndexPicked);

        dropdown.style.flexGrow = 1f;
        row.Add(dropdown);

        // Rebuild the list at the moment it is about to be SHOWN, not only at build time: a reference
        // can open or close while the panel is up, and a list that only refreshed on construction would
        // still be offering a window that is already gone.
        dropdown.RegisterCallback<PointerDownEvent>(e => Refresh(), TrickleDown.TrickleDown);
        Refresh();

        // With a null page the row is built but not attached.
        if (page != null) page.Add(row);
    }

    // ---- listing ------------------------------------------------------------

    /// Rebuild the dropdown from the references that are actually open right now. Cheap, and called
    /// whenever the list is about to be shown.
    public void Refresh() {
        rows.Clear();

        List<string> labels = new List<string>();
        if (references != null && references.windows != null) {
            for (int i = 0; i < references.windows.Count; i++) {
                ReferenceImageWindow w = references.windows[i];
                // Windows without a texture are skipped and not numbered. The fallback "Reference
                // N" counts listed windows only.
                if (w == null || w.texture == null) continue;
                rows.Add(w);
                labels.Add(NameOf(w, rows.Count));
            }
        }

        // An empty list is its own state, not "the same prompt as before".
        List<bool> pickable = new List<bool>();
        // Row 0, prompt or empty message, is never pickable. Only reference rows are.
        if (rows.Count == 0) {
            labels.Insert(0, EmptyRow);
            pickable.Add(false);
        } else {
            labels.Insert(0, PromptRow);
            pickable.Add(false);
            for (int i = 0; i < rows.Count; i++) pickable.Add(true);
        }

        // The row list is rebuilt even when there is no dropdown yet.
        if (dropdown == null) return;

        dropdown.SetChoices(labels);
        dropdown.SetPickable(pickable);

        // Always back to the prompt: the list describes what is open NOW, and what the head is
        // generating from does not change just because the list was looked at.
        dropdown.SetIndex(0);
    }

    /// The name a window is listed and labelled by.
    public static string NameOf(ReferenceImageWindow w, int ordinal) {
        // Title bar first: it is what the user sees and what they call the window.
        if (w != null && w.titleLabel != null && !string.IsNullOrEmpty(w.titleLabel.text))
            return w.titleLabel.text;
        return "Reference " + ordinal;
    }

    // ---- picking ------------------------------------------------------------

    void OnIndexPicked(int index) {
        // Row 0 is the prompt and picks nothing; every row after it maps 1:1 onto `rows`.
        int ordinal = index - 1;
        // Index 0 gives ordinal -1 and picks nothing. An index left over from before a refresh
        // that shrank the list is ignored too.
        if (ordinal < 0 || ordinal >= rows.Count) return;

        ReferenceImageWindow w = rows[ordinal];
        // Refreshing drops the dead window, so the list no longer offers it.
        if (w == null || w.texture == null) { Refresh(); return; }    // closed after the list was built

        // COPY, never share: see the note on this class. The copy is what the caller now owns;
        // the window keeps its own.
        Texture2D copy = CopyOf(w.texture);
        if (copy == null) return;
        // ordinal + 1 matches the numbering Refresh used, so the copy's name equals its label in
        // the list.
        copy.name = NameOf(w, ordinal + 1);

        if (onPicked != null) onPicked(copy, NameOf(w, ordinal + 1));

        // A picker, not a selection: return it to the prompt so running this reference again is a
        // deliberate new pick and not a stale row still showing.
        dropdown.SetIndex(0);
    }

    /// Close the list if it is open. The owner calls this when its host goes away, so there must be
    /// nothing of this picker left alive on the way down.
    public void ClosePopup() {
        if (dropdown != null) dropdown.ClosePopup();
    }

    // ---- texture helpers ----------------------------------------------------

    /// An independent GPU copy of `src` the caller owns and will destroy.
    public static Texture2D CopyOf(Texture2D src) {
        if (src == null) return null;

        // A pooled temporary target. It is released in finally whatever happens.
        RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0,
                                                      RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        // Restored in finally, so the caller's active render target is unchanged even when the
        // copy throws.
        RenderTexture previous = RenderTexture.active;
        Texture2D copy = null;

        try {
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            copy = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
            // ReadPixels reads from the active render target, so it must come after rt is made
            // active.
            copy.ReadPixels(new Rect(0f, 0f, src.width, src.height), 0, 0, false);
            copy.Apply(false, false);
            copy.wrapMode = TextureWrapMode.Clamp;
            copy.filterMode = FilterMode.Bilinear;
        } catch (Exception e) {
            Debug.LogWarning("HeadJarReferencePicker: could not copy reference image. " + e.Message);
            // A half-made copy is destroyed. The caller gets null, and OnIndexPicked then fires no
            // pick.
            if (copy != null) UnityEngine.Object.Destroy(copy);
            copy = null;
        } finally {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
        }

        return copy;
    }
}
