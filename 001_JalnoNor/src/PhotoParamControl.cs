/*
 * Builds one editable row for a single photo parameter and keeps it in step with a shared
 * PhotoParams object. Build picks a widget by the row's kind, and BuildInto lays out a head
 * holding the label and value text. Refresh then reads the current field into the widget. A user
 * edit runs a change callback that snaps the value, writes it through PhotoParamAccess, shows it,
 * and calls Touch, which either only notifies the owner or first records a re-run request on the
 * shared scheduler. The suppress flag, set only inside Refresh, keeps programmatic updates out of
 * those callbacks.
 */
using System;
using JalnoNor.PBR.Photo;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// One photo-param slider row built in UI Toolkit: float, int, bool, enum or
/// nullable-float control bound to a PhotoParamRow. On change it snaps to the
/// row's step, writes the PhotoParams field and requests a debounced re-run.
/// Elements carry the USS classes slider-row, slider-head, slider-label,
/// slider-value, tint-note, save-opt-btn and save-opt-confirm.
/// </summary>
public class PhotoParamControl
{
    public PhotoParamRow row;
    /// <summary>
    /// Outer container of the row; its first child is the head, which BuildBool prepends its toggle
    /// into.
    /// </summary>
    public VisualElement root;

    Label valueLabel;
    Slider floatSlider;
    SliderInt intSlider;
    Toggle boolToggle;
    Toggle autoToggle;
    Button[] enumButtons;
    /// <summary>
    /// True only while Refresh runs; every change callback returns early when it is set, so
    /// re-reading the field never writes it back or requests a re-run.
    /// </summary>
    bool suppress;

    PhotoParams target;
    PhotoParamRerunScheduler scheduler;
    Action onChanged;
    /// <summary>
    /// When true, neither edits nor drag releases call scheduler.Request; Touch only invokes
    /// onChanged.
    /// </summary>
    public bool deferred;

    /// <summary>
    /// Only swaps the bound object; widgets keep showing old values until Refresh is called.
    /// </summary>
    public void SetTarget(PhotoParams p) => target = p;

    public static PhotoParamControl Build(PhotoParamRow row, PhotoParams target, PhotoParamRerunScheduler scheduler, bool deferred, Action onChanged = null)
    {
        if (row == null) return null;
        // Header and MaskColor rows get no control, so callers must handle a null result, as they
        // must for a null row.
        if (row.kind == PhotoParamKind.Header || row.kind == PhotoParamKind.MaskColor) return null;
        // Fields are set before BuildInto because the builders read row and the final Refresh
        // reads target.
        var c = new PhotoParamControl { row = row, target = target, scheduler = scheduler, deferred = deferred, onChanged = onChanged };
        c.BuildInto();
        return c;
    }

    void BuildInto()
    {
        root = new VisualElement();
        root.AddToClassList("slider-row");

        var head = new VisualElement();
        head.AddToClassList("slider-head");
        root.Add(head);

        var label = new Label(row.label);
        label.AddToClassList("slider-label");
        head.Add(label);

        valueLabel = new Label("");
        valueLabel.AddToClassList("slider-value");
        head.Add(valueLabel);

        // A kind not matched here adds no widget, leaving just the head.
        switch (row.kind)
        {
            case PhotoParamKind.Float: BuildFloat(); break;
            case PhotoParamKind.Int: BuildInt(); break;
            case PhotoParamKind.Bool: BuildBool(); break;
            case PhotoParamKind.Enum: BuildEnum(); break;
            case PhotoParamKind.NullableFloat: BuildNullableFloat(); break;
        }

        if (!string.IsNullOrEmpty(row.help))
        {
            var note = new Label(row.help);
            note.AddToClassList("tint-note");
            note.style.whiteSpace = WhiteSpace.Normal;
            root.Add(note);
        }

        // If target is null, Refresh does nothing and the value label stays empty.
        Refresh();
    }

    void BuildFloat()
    {
        // The starting value 0 is overwritten by Refresh at the end of BuildInto.
        floatSlider = new Slider(row.min, row.max, SliderDirection.Horizontal, 0f);
        HookDrag(floatSlider);
        floatSlider.RegisterValueChangedCallback(evt =>
        {
            if (suppress) return;
            var v = Snap(evt.newValue);
            Write(v);
            // Pushes the snapped value back so the thumb lands on a step, without raising this
            // callback again.
            floatSlider.SetValueWithoutNotify(v);
            ShowValue(v.ToString("0.###"));
            Touch();
        });
        root.Add(floatSlider);
    }

    void BuildInt()
    {
        // The casts truncate toward zero, so a min of 0.7 becomes 0.
        intSlider = new SliderInt((int)row.min, (int)row.max);
        HookDrag(intSlider);
        intSlider.RegisterValueChangedCallback(evt =>
        {
            if (suppress) return;
            var v = SnapInt(evt.newValue);
            Write(v);
            intSlider.SetValueWithoutNotify(v);
            ShowValue(v.ToString());
            Touch();
        });
        root.Add(intSlider);
    }

    void BuildBool()
    {
        boolToggle = new Toggle();
        CheckboxToggle.Attach(boolToggle, Theme());
        boolToggle.RegisterValueChangedCallback(evt =>
        {
            if (suppress) return;
            Write(evt.newValue);
            ShowValue(evt.newValue ? "On" : "Off");
            Touch();
        });
        boolToggle.style.marginRight = 6;
        boolToggle.style.marginBottom = 0;
        // root[0] is the head, so the checkbox sits before the label.
        root[0].Insert(0, boolToggle);
    }

    // Cached theme lookup for checkbox attach/refresh.
    static UIThemeController cachedTheme;
    static UIThemeController Theme()
    {
        // Passing true also finds inactive objects; the result is shared by all controls, and a
        // null result is searched for again on the next call.
        if (cachedTheme == null) cachedTheme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
        return cachedTheme;
    }

    void BuildEnum()
    {
        // With no options no strip is built and enumButtons stays null, which RefreshEnumButtons
        // tolerates.
        if (row.options == null || row.options.Length == 0) return;
        var strip = new VisualElement();
        strip.style.flexDirection = FlexDirection.Row;
        strip.style.flexWrap = Wrap.Wrap;
        root.Add(strip);
        enumButtons = new Button[row.options.Length];
        for (int i = 0; i < row.options.Length; i++)
        {
            var opt = row.options[i];
            // If labels run short, for example three options and two labels, the third button
            // shows its raw option string.
            var lbl = (row.optionLabels != null && i < row.optionLabels.Length) ? row.optionLabels[i] : opt;
            // opt is a fresh local per iteration, so each button writes its own option; Refresh
            // then moves the highlight to it.
            var btn = new Button(() =>
            {
                if (suppress) return;
                Write(opt);
                Refresh();
                Touch();
            });
            btn.text = lbl;
            btn.AddToClassList("save-opt-btn");
            btn.style.whiteSpace = WhiteSpace.NoWrap;
            btn.style.overflow = Overflow.Hidden;
            strip.Add(btn);
            enumButtons[i] = btn;
        }
    }

    void BuildNullableFloat()
    {
        autoToggle = new Toggle("Auto");
        CheckboxToggle.Attach(autoToggle, Theme());
        autoToggle.RegisterValueChangedCallback(evt =>
        {
            if (suppress) return;
            // Checkbox checked = Auto (null); unchecked = manual (a value is written).
            float v = floatSlider != null ? floatSlider.value : row.min;
            PhotoParamAccess.SetNullableFloat(target, row.section, row.field, !evt.newValue, v, out _);
            Refresh();
            Touch();
        });
        root.Add(autoToggle);

        floatSlider = new Slider(row.min, row.max, SliderDirection.Horizontal, 0f);
        HookDrag(floatSlider);
        floatSlider.RegisterValueChangedCallback(evt =>
        {
            if (suppress) return;
            var v = Snap(evt.newValue);
            // Any slider edit writes a manual value; the slider is hidden while Auto is on.
            PhotoParamAccess.SetNullableFloat(target, row.section, row.field, true, v, out _);
            floatSlider.SetValueWithoutNotify(v);
            ShowValue(v.ToString("0.###"));
            Touch();
        });
        root.Add(floatSlider);
    }

    /// <summary>
    /// Hold-while-dragging: hold the pending re-run while the pointer is
    /// captured and request it once on release.
    /// </summary>
    void HookDrag(VisualElement widget)
    {
        widget.RegisterCallback<PointerCaptureEvent>(_ => { if (scheduler != null) scheduler.holding = true; }, TrickleDown.NoTrickleDown);
        widget.RegisterCallback<PointerCaptureOutEvent>(_ =>
        {
            if (scheduler == null) return;
            scheduler.holding = false;
            // Requesting again on release restarts the debounce from the release, so with a 0.15 s
            // window the re-run fires no sooner than 0.15 s after letting go.
            if (!deferred) scheduler.Request(Time.unscaledTime);
        }, TrickleDown.NoTrickleDown);
    }

    void Write(object value)
    {
        // A failed write is only logged; the callers still update the widget and call Touch, so
        // the display can differ from target until the next Refresh.
        if (!PhotoParamAccess.Set(target, row.section, row.field, value, out var err))
            Debug.LogWarning("[PhotoParamControl] " + err);
    }

    /// <summary>
    /// Deferred rows only notify the owner (no re-run request). Live rows
    /// request a debounced re-run and then notify.
    /// </summary>
    void Touch()
    {
        if (deferred) { if (onChanged != null) onChanged(); return; }
        if (scheduler != null) scheduler.Request(Time.unscaledTime);
        if (onChanged != null) onChanged();
    }

    float Snap(float v)
    {
        // A step of zero or less means continuous: the value is only clamped.
        if (row.step <= 0f) return Mathf.Clamp(v, row.min, row.max);
        // Steps count from zero, not from min: step 0.25 and v 0.37 give round(1.48) = 1, so 0.25,
        // then clamped.
        float snapped = Mathf.Round(v / row.step) * row.step;
        return Mathf.Clamp(snapped, row.min, row.max);
    }

    int SnapInt(int v)
    {
        // The step is rounded, so 2.6 becomes 3; any step below 0.5 rounds to 0 and turns snapping
        // off.
        int st = row.step > 0 ? Mathf.RoundToInt(row.step) : 1;
        // v 7 with step 5 gives round(1.4) = 1, so 5; Mathf rounds halves to even, so v 25 with
        // step 10 gives 20, as does v 15.
        int snapped = st > 1 ? Mathf.RoundToInt(v / (float)st) * st : v;
        // Ceil and floor keep the bounds inside the float range, so a min of 0.5 clamps to 1.
        return Mathf.Clamp(snapped, Mathf.CeilToInt(row.min), Mathf.FloorToInt(row.max));
    }

    void ShowValue(string text)
    {
        if (valueLabel == null) return;
        // Text 1.5 with units s shows "1.5 s".
        valueLabel.text = string.IsNullOrEmpty(row.units) ? text : text + " " + row.units;
    }

    /// <summary>Re-read the bound field into the widget (no events).</summary>
    public void Refresh()
    {
        if (target == null) return;
        // The finally block clears suppress even if a getter throws, so later edits are not
        // silently ignored.
        suppress = true;
        try
        {
            switch (row.kind)
            {
                case PhotoParamKind.Float:
                {
                    // row.min is passed as the fallback value; "0.###" shows up to three decimals,
                    // so 0.12345 reads 0.123 and 2 reads 2.
                    float v = PhotoParamAccess.GetFloat(target, row.section, row.field, row.min);
                    if (floatSlider != null) floatSlider.SetValueWithoutNotify(v);
                    ShowValue(v.ToString("0.###"));
                    break;
                }
                case PhotoParamKind.Int:
                {
                    int v = PhotoParamAccess.GetInt(target, row.section, row.field, (int)row.min);
                    if (intSlider != null) intSlider.SetValueWithoutNotify(v);
                    ShowValue(v.ToString());
                    break;
                }
                case PhotoParamKind.Bool:
                {
                    bool v = PhotoParamAccess.GetBool(target, row.section, row.field, false);
                    if (boolToggle != null)
                    {
                        boolToggle.SetValueWithoutNotify(v);
                        CheckboxToggle.Refresh(boolToggle, Theme());
                    }
                    ShowValue(v ? "On" : "Off");
                    break;
                }
                case PhotoParamKind.Enum:
                {
                    var cur = PhotoParamAccess.GetString(target, row.section, row.field, null);
                    RefreshEnumButtons(cur);
                    break;
                }
                case PhotoParamKind.NullableFloat:
                {
                    bool set;
                    // set is true for a manual value; false means Auto.
                    float cur = PhotoParamAccess.GetNullableFloat(target, row.section, row.field, out set);
                    if (autoToggle != null)
                    {
                        // Checked = Auto; unchecked = manual.
                        autoToggle.SetValueWithoutNotify(!set);
                        CheckboxToggle.Refresh(autoToggle, Theme());
                    }
                    if (floatSlider != null)
                    {
                        // In Auto the slider is parked at row.min and hidden.
                        floatSlider.SetValueWithoutNotify(set ? cur : row.min);
                        floatSlider.style.display = set ? DisplayStyle.Flex : DisplayStyle.None;
                    }
                    ShowValue(set ? cur.ToString("0.###") : "Auto");
                    break;
                }
            }
        }
        finally { suppress = false; }
    }

    void RefreshEnumButtons(string current)
    {
        // Matching is exact, so an unknown or null value gives -1 and highlights no button.
        int idx = current == null || row.options == null ? -1 : Array.IndexOf(row.options, current);
        // The ?? binds inside the else branch: a matched index shows its label, otherwise the raw
        // value, or "-" for null.
        string curLabel = idx >= 0 && row.optionLabels != null && idx < row.optionLabels.Length ? row.optionLabels[idx] : current ?? "-";
        ShowValue(curLabel);
        if (enumButtons == null) return;
        for (int i = 0; i < enumButtons.Length; i++)
        {
            // Entries may be null when the array was filled elsewhere; they are skipped.
            if (enumButtons[i] == null) continue;
            if (i == idx) enumButtons[i].AddToClassList("save-opt-confirm");
            else enumButtons[i].RemoveFromClassList("save-opt-confirm");
        }
    }
}
