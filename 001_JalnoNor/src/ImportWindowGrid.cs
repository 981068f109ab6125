using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Import window's grid.  One card per thing JalnoNor can bring in,
/// grouped under section labels, two cards per row.
///
/// ImportWindow.cs owns the window itself: building the panel, dragging it,
/// closing it, Escape, the availability rules.  The category list and the
/// 2-column card grid live here instead.
/// </summary>
public class ImportWindowGrid
{
    /// <summary>
    /// With two 50% slots, the left slot pads 4 on its right and the right slot 4 on its left,
    /// giving an 8px gap between columns and none at the outer edges.
    /// </summary>
    public const float HalfGutter = 4f;      // half the 8px gap, added to each side
    public const float CardMinHeight = 78f;
    static readonly Color CardBg = new Color(1f, 1f, 1f, 0.045f);
    static readonly Color CardBgHover = new Color(1f, 1f, 1f, 0.10f);
    static readonly Color CardEdge = new Color(1f, 1f, 1f, 0.11f);
    /// <summary>
    /// Same RGB as ImportWindow.ForkGreen, at 55% alpha.
    /// </summary>
    static readonly Color CardEdgeHover = new Color(0.20392157f, 0.8784314f, 0.40784314f, 0.55f);
    static readonly Color ExtColor = new Color(0.53f, 0.80f, 0.62f, 1f);

    ImportWindow owner;
    List<ImportCategory> cats;
    List<VisualElement> cards = new List<VisualElement>();

    public void Build(VisualElement parent, ImportWindow win)
    {
        owner = win;
        // The catalogue is built once here; Refresh relies on cards staying in the same order as
        // cats.
        cats = ImportCatalog.Build(win != null ? win.Router() : null);

        cards.Clear();
        string lastGroup = null;
        VisualElement wrap = null;
        int inGroup = 0;

        for (int i = 0; i < cats.Count; i++)
        {
            ImportCategory cat = cats[i];

            // Groups are started only when the name changes, so the catalogue has to keep each
            // group's entries next to each other; a group split apart gets a second header.
            if (cat.group != lastGroup)
            {
                // The first section sits close to the blurb; later ones get extra space to set
                // groups apart.
                parent.Add(ImportWindow.SectionLabel(cat.group, lastGroup == null ? 4f : 10f));
                wrap = NewWrap();
                parent.Add(wrap);
                lastGroup = cat.group;
                // Column parity restarts in each group, so a group's first card is always on the
                // left.
                inGroup = 0;
            }

            VisualElement card = BuildCard(cat);
            cards.Add(card);

            // Each card sits in a 50%-wide slot, so the wrap fits two per line.
            if (wrap != null)
                wrap.Add(NewSlot(card, inGroup));
            inGroup++;
        }
    }

    VisualElement NewWrap()
    {
        return new VisualElement
        {
            style =
            {
                flexDirection = FlexDirection.Row,
                flexWrap = Wrap.Wrap,
                marginLeft = 12f,
                marginRight = 12f,
            },
        };
    }

    VisualElement NewSlot(VisualElement card, int indexInGroup)
    {
        var slot = new VisualElement
        {
            style =
            {
                width = Length.Percent(50),
                paddingBottom = 8f,
            },
        };
        // Even positions in a group are the left column, odd the right.
        bool left = (indexInGroup % 2) == 0;
        slot.style.paddingRight = left ? HalfGutter : 0f;
        slot.style.paddingLeft = left ? 0f : HalfGutter;
        slot.Add(card);
        return slot;
    }

    VisualElement BuildCard(ImportCategory cat)
    {
        var card = new VisualElement();
        card.name = "import-card-" + cat.id;
        // Grows to fill the slot so cards in one row share a height even when text wraps
        // differently.
        card.style.flexGrow = 1f;
        card.style.minHeight = CardMinHeight;
        card.style.paddingLeft = 10f;
        card.style.paddingRight = 10f;
        card.style.paddingTop = 7f;
        card.style.paddingBottom = 8f;
        card.style.backgroundColor = CardBg;
        card.style.borderTopWidth = card.style.borderBottomWidth = 1f;
        card.style.borderLeftWidth = card.style.borderRightWidth = 1f;
        SetBorderColor(card, CardEdge);
        card.style.borderTopLeftRadius = card.style.borderTopRightRadius = 4f;
        card.style.borderBottomLeftRadius = card.style.borderBottomRightRadius = 4f;

        var title = new Label(cat.title);
        title.style.fontSize = 12f;
        title.style.color = owner != null ? owner.textColor : Color.white;
        title.style.unityFontStyleAndWeight = FontStyle.Bold;
        title.style.whiteSpace = WhiteSpace.Normal;   // wrap, never clip
        // Labels ignore picking so hover and click land on the card rather than on its text.
        title.pickingMode = PickingMode.Ignore;
        card.Add(title);

        var exts = new Label(cat.extensions);
        exts.style.fontSize = 9f;
        exts.style.color = ExtColor;
        exts.style.whiteSpace = WhiteSpace.Normal;
        exts.style.marginTop = 2f;
        exts.pickingMode = PickingMode.Ignore;
        card.Add(exts);

        var blurb = new Label(cat.blurb);
        blurb.style.fontSize = 9f;
        blurb.style.color = owner != null ? owner.textDimColor : Color.gray;
        blurb.style.whiteSpace = WhiteSpace.Normal;
        blurb.style.marginTop = 4f;
        blurb.pickingMode = PickingMode.Ignore;
        card.Add(blurb);

        card.tooltip = cat.title + " - " + cat.blurb + "  (" + cat.extensions + ")";

        card.RegisterCallback<PointerEnterEvent>(evt =>
        {
            card.style.backgroundColor = CardBgHover;
            SetBorderColor(card, CardEdgeHover);
        });
        card.RegisterCallback<PointerLeaveEvent>(evt =>
        {
            card.style.backgroundColor = CardBg;
            SetBorderColor(card, CardEdge);
        });

        // Clickable fires only when press and release both land on the card, so a press that
        // slides off does not choose it.
        card.AddManipulator(new Clickable(() =>
        {
            if (owner != null) owner.Choose(cat);
        }));

        return card;
    }

    static void SetBorderColor(VisualElement e, Color c)
    {
        e.style.borderTopColor = e.style.borderBottomColor = c;
        e.style.borderLeftColor = e.style.borderRightColor = c;
    }

    /// <summary>
    /// Cards that cannot be used right now go faint rather than vanishing, so
    /// you can still see what exists.  Choosing one with no model then says so,
    /// instead of the card looking broken.
    /// </summary>
    public void Refresh()
    {
        if (cats == null) return;
        ImportRouter r = owner != null ? owner.Router() : null;
        bool hasModel = r != null && r.HasModel();

        // Bounded by both lists, in case they ever differ in length.
        for (int i = 0; i < cats.Count && i < cards.Count; i++)
        {
            ImportCategory cat = cats[i];
            bool usable = r != null && r.HasTarget(cat.id) && (!cat.needsModel || hasModel);
            // Unusable cards stay clickable; Choose reports why they cannot be used.
            cards[i].style.opacity = usable ? 1f : 0.42f;
        }
    }
}
