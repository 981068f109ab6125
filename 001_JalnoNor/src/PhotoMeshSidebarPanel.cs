/*
 * Keeps a sidebar of UI Toolkit controls in step with a photo-to-mesh builder's settings, in both
 * directions. Initialize looks up each control by name and attaches a change handler that writes
 * the new value into the shared PhotoParams or straight onto the builder. It then subscribes
 * Refresh to the builder's build event and to the window's photo-loaded event. Refresh pushes
 * model values back into the controls with the suppress flag raised, so those handlers do not
 * write them again. An edit only marks the panel stale; nothing is rebuilt until Rebuild hands off
 * to the settings panel or the window.
 */
using System.Collections.Generic;
using JalnoNor.PBR;
using JalnoNor.PBR.Photo;
using UnityEngine;
using UnityEngine.UIElements;

public class PhotoMeshSidebarPanel : MonoBehaviour
{
    /// <summary>
    /// Optional: every handler and refresh step null-checks it, and Params falls back to defaults
    /// without it.
    /// </summary>
    public PhotoMeshBuilder meshBuilder;
    public PhotoMeshWindowController photoMeshWindow;
    public PhotoMeshSettingsPanel settingsPanel;
    public StatusBarController statusBar;
    public UIThemeController theme;

    private Toggle flattenToggle;
    private SliderInt preBlurSlider;
    private Label preBlurValue;
    private Slider preBlurAmountSlider;
    private Label preBlurAmountValue;
    private Slider maxHeightSlider;
    private Label maxHeightValue;
    private SegmentedControl detiltSeg;
    private Slider detiltAmountSlider;
    private Label detiltAmountValue;
    private Toggle heightInvertToggle;
    private SegmentedControl tessSeg;
    private Label tessNote;
    private SliderInt borderSlider;
    private Label borderValue;
    private Toggle oneSidedToggle;
    private Toggle flipReliefToggle;
    private Toggle cutStretchToggle;
    private Label cutStretchNote;
    private VisualElement cutParams;
    private Slider cutSlopeSlider;
    private Label cutSlopeValue;
    private Slider cutRefSlider;
    private Label cutRefValue;
    private SegmentedControl paintResSeg;
    private Label stateNote;
    private Label rebuildNote;

    // Set while a meshBuilder value is being pushed into the controls, so the
    // controls' own change handlers do not echo it straight back.
    private bool suppress;

    // True once the user has moved the cut reference height slider by hand.
    private bool cutRefUserSet;

    // ===== lifecycle =====

    public void Initialize(UIDocument doc)
    {
        // Returning here leaves every control field null, and each later method checks its fields
        // for null, so the panel stays inert rather than throwing.
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;

        // Looked up before wiring, because WirePhoto and WireMesh hand the theme to every
        // SegmentedControl and CheckboxToggle they create; passing true lets the search find an
        // inactive controller too.
        if (theme == null) theme = Object.FindObjectOfType<UIThemeController>(true);

        stateNote = root.Q<Label>("photomesh-state-note");
        rebuildNote = root.Q<Label>("photomesh-rebuild-note");

        WirePhoto(root);
        WireMesh(root);

        Button rebuild = root.Q<Button>("photomesh-rebuild-btn");
        if (rebuild != null) rebuild.clicked += Rebuild;

        // Subscribed only after wiring, so the first event finds the controls already assigned;
        // OnDestroy removes both handlers.
        if (meshBuilder != null) meshBuilder.OnBuilt += Refresh;
        if (photoMeshWindow != null) photoMeshWindow.OnPhotoLoaded += HandlePhotoLoaded;

        // Fills every control from the current model once, since the handlers attached above only
        // react to later user changes.
        Refresh();
    }

    void OnDestroy()
    {
        if (meshBuilder != null) meshBuilder.OnBuilt -= Refresh;
        if (photoMeshWindow != null) photoMeshWindow.OnPhotoLoaded -= HandlePhotoLoaded;
    }

    // A freshly chosen image has not had its reference height read off yet.
    // Forget the manual value so the next rebuild picks one for this photo.
    void HandlePhotoLoaded()
    {
        // The flag feeds Rebuild, which passes its negation to RebuildFromSettings.
        cutRefUserSet = false;
        Refresh();
    }

    // ===== data access =====

    public PhotoParams Params()
    {
        // With no builder this returns a fresh default object on every call, so values the photo
        // handlers write through it are not kept anywhere.
        if (meshBuilder == null) return PhotoParams.AppDefault();
        // Stores the defaults on the builder, so later calls return the same instance and edits
        // made through it persist.
        if (meshBuilder.parameters == null) meshBuilder.parameters = PhotoParams.AppDefault();
        return meshBuilder.parameters;
    }

    // ===== wiring =====

    private void WirePhoto(VisualElement root)
    {
        flattenToggle = root.Q<Toggle>("photomesh-flatten-toggle");
        // Each photo handler calls Params() at change time rather than capturing the object, so it
        // always writes to whatever parameters object the builder holds at that moment.
        BindToggle(flattenToggle, v => Params().global.flatten = v);

        preBlurSlider = root.Q<SliderInt>("photomesh-preblur-slider");
        preBlurValue = root.Q<Label>("photomesh-preblur-value");
        BindInt(preBlurSlider, preBlurValue, "0", v => Params().global.preBlur = v);

        preBlurAmountSlider = root.Q<Slider>("photomesh-preblur-amount-slider");
        preBlurAmountValue = root.Q<Label>("photomesh-preblur-amount-value");
        BindFloat(preBlurAmountSlider, preBlurAmountValue, "F2", v => Params().global.preBlurAmount = v);

        maxHeightSlider = root.Q<Slider>("photomesh-maxheight-slider");
        maxHeightValue = root.Q<Label>("photomesh-maxheight-value");
        BindFloat(maxHeightSlider, maxHeightValue, "F2", v => Params().height.maxHeight = v);

        detiltAmountSlider = root.Q<Slider>("photomesh-detilt-amount-slider");
        detiltAmountValue = root.Q<Label>("photomesh-detilt-amount-value");
        BindFloat(detiltAmountSlider, detiltAmountValue, "F2", v => Params().height.detiltAmount = v);

        heightInvertToggle = root.Q<Toggle>("photomesh-height-invert-toggle");
        BindToggle(heightInvertToggle, v => Params().height.invert = v);

        // The segmented control is built into a placeholder element; if the placeholder is
        // missing, detiltSeg stays null and Refresh skips it. The last argument to Build is the
        // initial selection, taken from the current detilt value.
        VisualElement detiltSlot = root.Q("photomesh-detilt-seg");
        if (detiltSlot != null)
        {
            detiltSeg = new SegmentedControl(theme);
            // Segmented controls do not go through the Bind helpers, so each onChange checks
            // suppress and calls MarkStale itself.
            detiltSeg.onChange = value =>
            {
                if (suppress) return;
                Params().height.detilt = value;
                MarkStale();
            };
            detiltSlot.Add(detiltSeg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "off", label = "Off",
                    tooltip = "Leave the height exactly as it comes out." },
                new SegmentedControl.Option { value = "plane", label = "Plane",
                    tooltip = "Subtract a flat tilt - the lean uneven lighting bakes in." },
                new SegmentedControl.Option { value = "quadratic", label = "Quadratic",
                    tooltip = "Also subtract doming, which is what a vignette produces." }
            }, Params().height.detilt));
        }
    }

    private void WireMesh(VisualElement root)
    {
        VisualElement tessSlot = root.Q("photomesh-tess-seg");
        tessNote = root.Q<Label>("photomesh-tess-note");
        if (tessSlot != null)
        {
            tessSeg = new SegmentedControl(theme);
            tessSeg.onChange = value =>
            {
                if (suppress || meshBuilder == null) return;
                // Every option value is a numeric string, so the 256 fallback is only used if a
                // value fails to parse.
                meshBuilder.tessellation = ParseInt(value, 256);
                // Keep the Photo To Mesh window's own dropdown in step.
                if (photoMeshWindow != null) photoMeshWindow.SyncFromBuilder();
                // Called immediately because the predicted vertex count in the note depends on the
                // tessellation just set.
                RefreshTessNote();
                MarkStale();
            };
            // The initial selection is fixed at "256"; the Refresh at the end of Initialize
            // replaces it with the builder's actual tessellation.
            tessSlot.Add(tessSeg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "128", label = "128",
                    tooltip = "Fastest. Broad shapes only." },
                new SegmentedControl.Option { value = "256", label = "256",
                    tooltip = "Balanced - about 65k vertices." },
                new SegmentedControl.Option { value = "512", label = "512",
                    tooltip = "Detailed. About 260k vertices." },
                new SegmentedControl.Option { value = "1024", label = "1024",
                    tooltip = "Very heavy - about a million vertices. Slow to build and to paint." }
            }, "256"));
        }

        borderSlider = root.Q<SliderInt>("photomesh-border-slider");
        borderValue = root.Q<Label>("photomesh-border-value");
        BindInt(borderSlider, borderValue, "0", v =>
        {
            // Mesh-side settings go straight onto builder fields rather than into PhotoParams, so
            // without a builder the change is dropped and only the stale note updates.
            if (meshBuilder != null) meshBuilder.borderFlattenCells = v;
        });

        oneSidedToggle = root.Q<Toggle>("photomesh-onesided-toggle");
        BindToggle(oneSidedToggle, v =>
        {
            if (meshBuilder != null) meshBuilder.oneSidedRelief = v;
        });

        flipReliefToggle = root.Q<Toggle>("photomesh-flip-relief-toggle");
        BindToggle(flipReliefToggle, v =>
        {
            if (meshBuilder == null) return;
            meshBuilder.invertHeight = v;
            // Flip relief also re-syncs the window, since it changes a builder field the window
            // mirrors.
            if (photoMeshWindow != null) photoMeshWindow.SyncFromBuilder();
        });

        cutStretchToggle = root.Q<Toggle>("photomesh-cutstretch-toggle");
        cutStretchNote = root.Q<Label>("photomesh-cutstretch-note");
        cutParams = root.Q<VisualElement>("photomesh-cut-params");
        BindToggle(cutStretchToggle, v =>
        {
            if (meshBuilder != null) meshBuilder.cutStretchedTriangles = v;
            // Saved on every user change. Refresh sets this toggle with SetValueWithoutNotify, so
            // a refresh never saves a preference. RefreshCutRows shows or hides the dependent rows
            // straight away.
            UserPreferences.SavePhotoMeshCutStretched(v);
            RefreshCutRows();
        });

        cutSlopeSlider = root.Q<Slider>("photomesh-cutslope-slider");
        cutSlopeValue = root.Q<Label>("photomesh-cutslope-value");
        if (cutSlopeSlider != null)
        {
            // The range is set in code before binding, so the slider runs from 0.25 to 64 whatever
            // the layout declares.
            cutSlopeSlider.lowValue = 0.25f;
            cutSlopeSlider.highValue = 64f;
        }
        BindFloat(cutSlopeSlider, cutSlopeValue, "F2", v =>
        {
            if (meshBuilder != null) meshBuilder.stretchCutSlope = v;
        });

        cutRefSlider = root.Q<Slider>("photomesh-cutref-slider");
        cutRefValue = root.Q<Label>("photomesh-cutref-value");
        BindFloat(cutRefSlider, cutRefValue, "F2", v =>
        {
            if (meshBuilder != null) meshBuilder.stretchCutReferenceHeight = v;
            // Set only by a user drag: Refresh writes this slider without notifying, so values the
            // builder produces never mark it as hand-set.
            cutRefUserSet = true;
        });

        VisualElement paintResSlot = root.Q("photomesh-paintres-seg");
        if (paintResSlot != null)
        {
            paintResSeg = new SegmentedControl(theme);
            paintResSeg.onChange = value =>
            {
                if (suppress || meshBuilder == null) return;
                // As with tessellation, the options are numeric strings and 2048 is only the parse
                // fallback.
                meshBuilder.paintResolution = ParseInt(value, 2048);
                MarkStale();
            };
            paintResSlot.Add(paintResSeg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "1024", label = "1K",
                    tooltip = "Light. Fine for a rough or a preview." },
                new SegmentedControl.Option { value = "2048", label = "2K",
                    tooltip = "The default." },
                new SegmentedControl.Option { value = "4096", label = "4K",
                    tooltip = "Heavy, and worth it only on a sharp photo." }
            }, "2048"));
        }
    }

    private void BindToggle(Toggle t, System.Action<bool> write)
    {
        // A control missing from the layout is skipped silently, here and in both slider binders.
        if (t == null) return;
        t.RegisterValueChangedCallback(e =>
        {
            if (suppress) return;
            write(e.newValue);
            MarkStale();
        });
        CheckboxToggle.Attach(t, theme);
    }

    private void BindInt(SliderInt s, Label readout, string format, System.Action<int> write)
    {
        if (s == null) return;
        s.RegisterValueChangedCallback(e =>
        {
            // The readout is updated before the suppress check, so the label tracks the slider
            // even when the model write is skipped. With "F2", 1.5 shows as 1.50; with "0", an int
            // 7 shows as 7.
            if (readout != null) readout.text = e.newValue.ToString(format);
            if (suppress) return;
            write(e.newValue);
            MarkStale();
        });
    }

    private void BindFloat(Slider s, Label readout, string format, System.Action<float> write)
    {
        if (s == null) return;
        s.RegisterValueChangedCallback(e =>
        {
            if (readout != null) readout.text = e.newValue.ToString(format);
            if (suppress) return;
            write(e.newValue);
            MarkStale();
        });
    }

    // ===== model -> UI =====

    public void Refresh()
    {
        // Raised for the whole push, so any onChange or value callback reached from the SetValue
        // calls below returns before writing back or marking the panel stale.
        suppress = true;
        PhotoParams p = Params();

        SetToggle(flattenToggle, p.global.flatten);
        // The slider is integer-valued, so the stored blur is rounded to fit it.
        SetInt(preBlurSlider, preBlurValue, Mathf.RoundToInt(p.global.preBlur), "0");
        SetFloat(preBlurAmountSlider, preBlurAmountValue, p.global.preBlurAmount, "F2");
        SetFloat(maxHeightSlider, maxHeightValue, p.height.maxHeight, "F2");
        SetFloat(detiltAmountSlider, detiltAmountValue, p.height.detiltAmount, "F2");
        SetToggle(heightInvertToggle, p.height.invert);
        if (detiltSeg != null) detiltSeg.SetValue(p.height.detilt);

        // Without a builder, the mesh controls keep whatever they already show.
        if (meshBuilder != null)
        {
            // Converted to strings to match the numeric option values in the segmented controls.
            if (tessSeg != null) tessSeg.SetValue(meshBuilder.tessellation.ToString());
            if (paintResSeg != null) paintResSeg.SetValue(meshBuilder.paintResolution.ToString());
            SetInt(borderSlider, borderValue, meshBuilder.borderFlattenCells, "0");
            SetToggle(oneSidedToggle, meshBuilder.oneSidedRelief);
            SetToggle(flipReliefToggle, meshBuilder.invertHeight);
            SetToggle(cutStretchToggle, meshBuilder.cutStretchedTriangles);
            SetFloat(cutSlopeSlider, cutSlopeValue, meshBuilder.stretchCutSlope, "F2");
            SetFloat(cutRefSlider, cutRefValue, meshBuilder.stretchCutReferenceHeight, "F2");
        }

        // Lowered before the note refreshes, which touch only labels and do not depend on the
        // flag.
        suppress = false;

        RefreshTessNote();
        RefreshCutRows();
        RefreshStateNote();
    }

    private void SetToggle(Toggle t, bool value)
    {
        if (t == null) return;
        t.SetValueWithoutNotify(value);
        CheckboxToggle.Refresh(t, theme);
    }

    private void SetInt(SliderInt s, Label readout, int value, string format)
    {
        if (s != null) s.SetValueWithoutNotify(value);
        if (readout != null) readout.text = value.ToString(format);
    }

    private void SetFloat(Slider s, Label readout, float value, string format)
    {
        if (s != null) s.SetValueWithoutNotify(value);
        if (readout != null) readout.text = value.ToString(format);
    }

    private void RefreshTessNote()
    {
        if (tessNote == null) return;
        if (meshBuilder == null)
        {
            tessNote.text = "";
            return;
        }
        int predicted = meshBuilder.PredictedVertexCount();
        // A positive prediction is shown with group separators via "N0", for example 65536 as
        // "65,536" under an English culture; otherwise a generic explanation is shown.
        tessNote.text = predicted > 0
            ? "About " + predicted.ToString("N0") + " vertices. Cost rises with the SQUARE of this."
            : "Vertices along the longest edge. Cost rises with the SQUARE of this.";
    }

    // The rows under the cut-stretched toggle only mean anything once it is
    // on, so hide them while it is off.
    private void RefreshCutRows()
    {
        // Rows stay hidden when there is no builder, and whenever cutting is off.
        bool on = meshBuilder != null && meshBuilder.cutStretchedTriangles;
        if (cutParams != null)
            cutParams.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;

        if (cutStretchNote == null) return;
        // A positive total means a build has reported its counts. For example, 300 cut out of
        // 130050 reads "Last build dropped 300 of 130,050 triangles."
        if (on && meshBuilder != null && meshBuilder.lastTotalTriangles > 0)
        {
            cutStretchNote.text = "Last build dropped " + meshBuilder.lastCutTriangles.ToString("N0")
                                  + " of " + meshBuilder.lastTotalTriangles.ToString("N0") + " triangles.";
        }
        else
        {
            cutStretchNote.text = "Leaves out the triangles that smear across a depth edge, "
                                  + "turning the sheet into cut-out flats floating at different depths.";
        }
    }

    private void RefreshStateNote()
    {
        if (stateNote == null) return;
        // The wording depends only on whether the builder currently holds a mesh.
        bool has = meshBuilder != null && meshBuilder.HasMesh();
        stateNote.text = has
            ? "Editing the loaded photo mesh. Press Rebuild Mesh to see any change."
            : "No photo mesh yet. These settings apply to the next one you build.";
    }

    /// <summary>
    /// Only rewrites a label; the on-screen mesh is untouched until Rebuild. The message depends on
    /// whether a mesh exists to go out of date.
    /// </summary>
    private void MarkStale()
    {
        if (rebuildNote == null) return;
        bool has = meshBuilder != null && meshBuilder.HasMesh();
        rebuildNote.text = has
            ? "Changed. The model on screen is still the OLD build - press Rebuild Mesh."
            : "Nothing above takes effect until a mesh is built.";
    }

    // ===== commands =====

    public void Rebuild()
    {
        // Both references are required, even though the settings-panel path below does not use the
        // window.
        if (meshBuilder == null || photoMeshWindow == null)
        {
            Report("Nothing to rebuild - open Settings > PHOTOPBR > Photo To Mesh first.");
            return;
        }
        if (!meshBuilder.HasMesh())
        {
            Report("No photo mesh loaded. These settings will be used the next time you build one.");
            return;
        }

        // Passes true while the reference height has not been moved by hand since the last photo
        // load, and false once it has.
        if (settingsPanel != null)
            settingsPanel.RebuildFromSettings(!cutRefUserSet);
        else
            photoMeshWindow.GenerateWithCurrentSettings();

        // Pulls back any values the rebuild changed, such as the reference height and the last
        // triangle counts, then replaces any stale message with a confirmation.
        Refresh();
        if (rebuildNote != null) rebuildNote.text = "Rebuilt with the settings above.";
    }

    private static int ParseInt(string s, int fallback)
    {
        int v;
        // int.TryParse returns false for null or non-numeric text, so the fallback is used in
        // those cases.
        return int.TryParse(s, out v) ? v : fallback;
    }

    // Reports through the shared StatusBarController, with a log line as well.
    private void Report(string message)
    {
        // Always logged as a warning; the status bar is updated only when one is assigned.
        Debug.LogWarning("[PhotoMeshSidebar] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
