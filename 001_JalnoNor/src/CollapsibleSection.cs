using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A collapsible group (title + a content container) built entirely out of UIElements, so it can be
/// placed anywhere inside an existing panel's layout without modifying that panel's own markup.
/// You create one in code (<c>new CollapsibleSection("My Group")</c>), <c>Add()</c> it to the panel
/// root (or any ancestor), then <c>Add()</c> the controls that should be collapsible INTO its
/// <see cref="Content"/> container instead of directly into the panel root. The controls keep their
/// own classes/styling; this node sits between them and their parent.
/// </summary>
public class CollapsibleSection : VisualElement
{
    public static readonly string rootClass = "collapsible-section";
    public static readonly string collapsedClass = "collapsed";
    public static readonly string headerClass = "collapsible-header";
    public static readonly string arrowClass = "collapsible-arrow";
    public static readonly string titleClass = "collapsible-title";
    public static readonly string contentClass = "collapsible-content";

    private VisualElement headerRow;
    private Label arrowLabel;
    private Label titleLabel;
    private VisualElement contentContainer;
    private bool collapsed;
    private bool collapsible = true;

    public event Action<bool> OnToggled;

    /// <summary>
    /// Separate from OnToggled on purpose: OnToggled fires for EVERY SetCollapsed call,
    /// while OnUserToggled fires only from the header-click handler, giving the "user
    /// intentionally collapsed/expanded this section" signal layout code can safely key
    /// off of.
    /// </summary>
    public event Action<bool> OnUserToggled;

    public string Title
    {
        get => titleLabel.text;
        set => titleLabel.text = value;
    }

    public bool IsCollapsed => collapsed;

    /// <summary>
    /// Whether the header-click toggle is currently enabled. True by default, until
    /// something calls <see cref="SetCollapsible"/> with false.
    /// </summary>
    public bool IsCollapsible => collapsible;

    /// <summary>Controls that should be collapsible belong INSIDE this, not directly in the panel root.</summary>
    public VisualElement Content => contentContainer;

    public CollapsibleSection() : this("Section") { }

    /// <summary>
    /// Adds a caller-owned element (e.g. a small <c>Toggle</c>) to the right of this section's
    /// title text, inside the header row but wrapped so that clicking it does NOT also toggle
    /// <see cref="SetCollapsed"/>. Safe to call multiple times (each accessory gets its own
    /// non-collapsing wrapper, appended in call order). No-ops on a null argument or a missing
    /// header row.
    /// </summary>
    public void AddHeaderAccessory(VisualElement accessory)
    {
        if (accessory == null || headerRow == null) return;
        var wrapper = new VisualElement();
        wrapper.AddToClassList("collapsible-header-accessory");
        wrapper.style.flexDirection = FlexDirection.Row;
        wrapper.style.alignItems = Align.Center;
        wrapper.style.flexShrink = 0;
        // Stopping the click here keeps it from bubbling up to the header row, whose handler would
        // otherwise toggle the section.
        wrapper.RegisterCallback<ClickEvent>(_ => _.StopPropagation());
        wrapper.Add(accessory);
        headerRow.Add(wrapper);
    }

    public CollapsibleSection(string title)
    {
        AddToClassList(rootClass);

        headerRow = new VisualElement();
        headerRow.AddToClassList(headerClass);
        // The header registers the click, not the arrow or title alone, so a click anywhere on the
        // row toggles; accessories opt out by stopping propagation in their wrapper.
        headerRow.RegisterCallback<ClickEvent>(_ =>
        {
            /* A caller can mark this section non-collapsible via
               SetCollapsible(false) at any time, so a non-collapsible
               section's header never toggles. */
            if (!collapsible) return;

            SetCollapsed(!collapsed);
            // Raised after SetCollapsed so handlers see the new state in both events, with
            // OnToggled firing first.
            OnUserToggled?.Invoke(collapsed);
        });
        // The header and content go through hierarchy.Add, so they stay the section's physical
        // children even when callers Add() to the section itself.
        hierarchy.Add(headerRow);

        arrowLabel = new Label(">");
        arrowLabel.AddToClassList(arrowClass);
        headerRow.Add(arrowLabel);

        titleLabel = new Label(title);
        titleLabel.AddToClassList(titleClass);
        headerRow.Add(titleLabel);

        contentContainer = new VisualElement();
        contentContainer.AddToClassList(contentClass);
        hierarchy.Add(contentContainer);

        collapsed = false;
    }

    public void SetCollapsed(bool collapse)
    {
        // The field is assigned even when unchanged, and OnToggled still fires, so calling with
        // the current state re-raises the event.
        collapsed = collapse;
        if (collapsed)
        {
            AddToClassList(collapsedClass);
            // Display None removes the content from layout entirely, so the section shrinks to its
            // header; the collapsed class is only for styling.
            contentContainer.style.display = DisplayStyle.None;
        }
        else
        {
            RemoveFromClassList(collapsedClass);
            contentContainer.style.display = DisplayStyle.Flex;
        }
        OnToggled?.Invoke(collapsed);
    }

    /// <summary>
    /// Marks this section as collapsible/non-collapsible. A non-collapsible section
    /// hides the collapse arrow and ignores header clicks, and is pinned to expanded
    /// so its content never stays hidden with no way to undo it.
    /// </summary>
    public void SetCollapsible(bool canCollapse)
    {
        collapsible = canCollapse;

        /* Visibility.Hidden hides the arrow without collapsing the label's space, so the
        title doesn't shift left when the arrow disappears. */
        if (arrowLabel != null)
            arrowLabel.style.visibility = canCollapse ? Visibility.Visible : Visibility.Hidden;

        // Only forces expansion; making the section collapsible again leaves it expanded rather
        // than restoring an earlier collapsed state.
        if (!canCollapse)
            SetCollapsed(false);
    }

    /// <summary>
    /// Checks that <paramref name="root"/> holds the header, arrow, title and content parts of a
    /// collapsible section. Returns null if any part is missing; otherwise returns a new section
    /// carrying the same title text.
    /// </summary>
    public static CollapsibleSection WrapExisting(VisualElement root)
    {
        // The new section is configured and then discarded; the returned section is a second
        // instance built from the title text, so the root's classes are not carried over and the
        // root itself is left untouched.
        var collapsibleSection = new CollapsibleSection();

        foreach (var className in root.GetClasses())
            collapsibleSection.AddToClassList(className);

        var header = root.Q(className: headerClass);
        var arrow = root.Q<Label>(className: arrowClass);
        var titleLabel = root.Q<Label>(className: titleClass);
        var content = root.Q(className: contentClass);
        if (header == null || arrow == null || titleLabel == null || content == null)
            return null;

        return new CollapsibleSection(titleLabel.text);
    }
}
