/*
 * Builds a scrollable help column inside an existing element named "ideal-texel-help-sidebar" and
 * fills it with headings, body text, numbered steps, notes, divider rules and a colour legend.
 * Initialize stores the document, finds a scanner if none is assigned, and runs Build. Build adds
 * everything in one pass and sets built only at the end. If the root or the named sidebar is
 * missing, it returns without setting built, so a later call can still build. The small factories
 * Heading, Body, Step, Note and Rule give each kind of text a consistent look. The legend's swatch
 * colours and labels come from IdealTexelRamp.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Help for the Ideal Texels tool, kept out of IdealTexelScanner.
///
/// Built code-side inside the host's "ideal-texel-help-sidebar" panel.
/// </summary>
public class IdealTexelHelpPanel : MonoBehaviour
{
    public UIDocument uiDocument;
    /// <summary>
    /// Assigned in the inspector or found by Initialize; passing true to FindObjectOfType lets the
    /// search include inactive objects.
    /// </summary>
    public IdealTexelScanner scanner;

    /// <summary>
    /// The host element located by name; content is appended after whatever it already holds, not
    /// swapped in.
    /// </summary>
    private VisualElement sidebar;
    /// <summary>
    /// Guards Build so a second call does not add a second copy of every heading, note and legend
    /// row.
    /// </summary>
    private bool built;

    // ------------------------------------------------------------------ palette

    private static readonly Color HeadingColor = new Color(0.93f, 0.95f, 0.97f, 1f);
    /// <summary>
    /// Used for body text and for every legend label except the on-target one, which takes
    /// HeadingColor.
    /// </summary>
    private static readonly Color BodyColor = new Color(0.74f, 0.79f, 0.84f, 1f);
    /// <summary>
    /// White at 10% alpha, so each divider shows as a faint line over whatever background the
    /// sidebar has.
    /// </summary>
    private static readonly Color RuleColor = new Color(1f, 1f, 1f, 0.10f);

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        // Runs before Build, so the scanner reference is set even when the sidebar is not found
        // and nothing gets built.
        if (scanner == null) scanner = FindObjectOfType<IdealTexelScanner>(true);
        Build();
    }

    // ------------------------------------------------------------------ build

    private void Build()
    {
        if (built) return;
        // Returning here leaves built false, so a later call can still build once the document has
        // a root.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;

        sidebar = uiDocument.rootVisualElement.Q<VisualElement>("ideal-texel-help-sidebar");
        // Same early exit when the named host is missing, again without marking anything as built.
        if (sidebar == null) return;

        // One header spacer, then ONE column that holds all of the content.
        VisualElement header = new VisualElement();
        // The header has no children; its look comes entirely from the "panel-header" class in the
        // stylesheet.
        header.AddToClassList("panel-header");
        sidebar.Add(header);

        // minHeight:0 + overflow:hidden keep the column from pushing its host wider or taller.
        VisualElement column = new VisualElement();
        column.name = "ideal-texel-help-column";
        column.style.flexGrow = 1f;
        column.style.minHeight = 0f;
        column.style.flexDirection = FlexDirection.Column;
        column.style.paddingLeft = 16;
        column.style.paddingRight = 12;
        column.style.overflow = Overflow.Hidden;

        // flexGrow 1 lets the scroll view fill the column's remaining height, so long text scrolls
        // inside the sidebar and does not stretch it.
        ScrollView scroll = new ScrollView();
        scroll.AddToClassList("sidebar-body");
        scroll.style.flexGrow = 1f;
        scroll.mode = ScrollViewMode.Vertical;
        // With the horizontal scroller hidden, text wraps to the column width through each label's
        // WhiteSpace.Normal and never scrolls sideways.
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;

        // Explicit top padding keeps the title clear of the top edge.
        scroll.contentContainer.style.paddingTop = 12;
        // Leaves space under the last note when the view is scrolled to the end.
        scroll.contentContainer.style.paddingBottom = 24;

        column.Add(scroll);
        sidebar.Add(column);

        // Sections are added in reading order, and each section but the last closes with a Rule
        // divider.
        scroll.Add(Heading("IDEAL TEXELS"));
        scroll.Add(Body("How much texture does one meter of this model actually get, and is that the amount you meant it to get?"));
        scroll.Add(Rule());

        scroll.Add(Heading("READING THE COLOURS"));
        scroll.Add(Body("Green is on target. Warm colors are STRETCHED - fewer texels than you asked for, so the surface will look soft. Cool colors are WASTEFUL - more texels than the surface needs, which costs memory and steals resolution from the parts that need it."));
        // The legend sits between the colour explanation and the note about white, so the swatches
        // appear beside the text that describes them.
        scroll.Add(BuildLegend());
        scroll.Add(Note("White means the question has no answer there: no UV area, or no paint canvas on that mesh. It is usually the same geometry the Info tool reports as broken."));
        scroll.Add(Rule());

        scroll.Add(Heading("WHAT A TEXEL PER METRE IS"));
        scroll.Add(Body(
            "Stand a meter-wide panel of the model in front of you. Texels per meter is how many "
            + "pixels of texture are spread across that meter. Too few and the texture is "
            + "stretched thin - it goes soft and blurry the moment the camera gets close. Too "
            + "many and you are spending memory and load time on detail nobody will ever be near "
            + "enough to see."));
        scroll.Add(Body(
            "There is no single right number, but there are usual ones: about 256 for stylised or "
            + "older games, 512 for the modern default, 1024 for hero assets - weapons, faces, "
            + "anything the camera lingers on - and 2048 for a surface the camera is right up "
            + "against. They are powers of two because texture sizes are, which is why the slider "
            + "snaps to 256s the moment you drag off it. What matters more than the exact figure "
            + "is that the whole model uses the SAME figure. Mismatched density is what makes one "
            + "wall look crisp and the wall beside it look muddy."));
        scroll.Add(Rule());

        scroll.Add(Heading("WHY YOU HAVE TO MEASURE THE SCALE"));
        scroll.Add(Body(
            "A world unit is a meter only by agreement, and an imported FBX or OBJ never got the "
            + "memo. Exporters ship centimeters, inches, and whatever the modeller happened to "
            + "type, so the same character arrives 1, 100, or 39.37 units tall depending on "
            + "which tool made it."));
        scroll.Add(Body(
            "That does not matter for a relative density view - scaling a model scales every "
            + "triangle equally and the picture never changes. It matters enormously here, "
            + "because this tool gives an ABSOLUTE answer. At 100x scale a perfectly good model "
            + "reads as a hundredth of the texels it should have: an alarming red model and a "
            + "completely false alarm. So the scale is measured against the model on screen "
            + "rather than guessed from the file."));
        scroll.Add(Note("Measuring the scale NEVER resizes your model. It is a number the maths uses and nothing in the scene moves."));
        scroll.Add(Rule());

        scroll.Add(Heading("HOW TO USE IT"));
        scroll.Add(Step(1, "Press the ruler button. A yellow rule appears - it stands for exactly ONE METRE."));
        scroll.Add(Step(2, "Drag either end until the rule spans a meter of something you know the size of: a doorway, a step, the model's own height. Drag the middle to move it without changing its length."));
        scroll.Add(Step(3, "Watch the Scale number. If it settles near 1, the model was already correctly sized. Near 100 means it was exported in centimeters, near 39.4 means inches."));
        scroll.Add(Step(4, "Set Ideal Texels to the number your project targets."));
        scroll.Add(Step(5, "Press Analyze!"));
        scroll.Add(Note("The rule redraws itself as you zoom, so it always stays one meter against the model. Zooming after you measure does not spoil the measurement."));
        scroll.Add(Rule());

        scroll.Add(Heading("WHERE IT PAINTS"));
        scroll.Add(Body(
            "Always onto one layer named \"Ideal Texels\". If it is not there it is made; if it "
            + "is, it is overwritten. Press Analyze again after changing the scale or the "
            + "target and you replace the old picture rather than stacking a new one on top of "
            + "it."));
        scroll.Add(Note("Delete that layer to undo the whole thing. Analyze deliberately does not fill your undo history - the heat map is dozens of fills and nobody has ever wanted a seventh of one back."));

        built = true;
    }

    /// <summary>
    /// One colored square per band, from the top band down; the on-target band is bold.
    ///
    /// Swatch colors and labels come from IdealTexelRamp.
    /// </summary>
    private VisualElement BuildLegend()
    {
        VisualElement column = new VisualElement();
        column.style.marginTop = 8;
        column.style.marginBottom = 4;

        // Counts down so the top band comes first: eleven rows, from index 10 to index 0. Index 5
        // is the sixth row, the middle of the list.
        for (int index = 10; index >= 0; index--)
        {
            VisualElement row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.marginBottom = 3;

            VisualElement swatch = new VisualElement();
            swatch.style.width = 26;
            swatch.style.height = 16;
            swatch.style.marginRight = 8;
            // Each swatch is filled with the same colour IdealTexelRamp returns for that band
            // index, so the legend matches whatever colours the ramp defines.
            swatch.style.backgroundColor = IdealTexelRamp.Band(index);
            swatch.style.borderTopLeftRadius = 3;
            swatch.style.borderTopRightRadius = 3;
            swatch.style.borderBottomLeftRadius = 3;
            swatch.style.borderBottomRightRadius = 3;
            row.Add(swatch);

            Label label = new Label(IdealTexelRamp.BandLabel(index));
            label.style.color = index == 5 ? HeadingColor : BodyColor;
            label.style.fontSize = 11;
            label.style.flexGrow = 1f;
            // Wrapping lets long band labels break onto a second line beside the fixed 26-pixel
            // swatch, and flexGrow gives them the rest of the row.
            label.style.whiteSpace = WhiteSpace.Normal;
            if (index == 5) label.style.unityFontStyleAndWeight = FontStyle.Bold;
            row.Add(label);

            column.Add(row);
        }

        return column;
    }

    private Label Heading(string text)
    {
        Label l = new Label(text);
        l.style.color = HeadingColor;
        l.style.unityFontStyleAndWeight = FontStyle.Bold;
        l.style.fontSize = 12;
        // The top margin of 10 separates a new section from the divider or text above it.
        l.style.marginTop = 10;
        l.style.marginBottom = 4;
        l.style.whiteSpace = WhiteSpace.Normal;
        return l;
    }

    private Label Body(string text)
    {
        Label l = new Label(text);
        l.style.color = BodyColor;
        l.style.fontSize = 11;
        l.style.marginBottom = 7;
        l.style.whiteSpace = WhiteSpace.Normal;
        return l;
    }

    private Label Step(int n, string text)
    {
        // Prefixes the number and two spaces, so Step(3, "Watch...") reads "3.  Watch...". It then
        // indents by 4 and lowers Body's bottom margin from 7 to 5, which packs consecutive steps
        // tighter.
        Label l = Body(n + ".  " + text);
        l.style.marginLeft = 4;
        l.style.marginBottom = 5;
        return l;
    }

    private Label Note(string text)
    {
        Label l = new Label(text);
        // Unlike Heading and Body, no colour or font size is set inline; the "tint-note"
        // stylesheet class supplies them.
        l.AddToClassList("tint-note");
        l.style.marginTop = 2;
        l.style.marginBottom = 8;
        l.style.whiteSpace = WhiteSpace.Normal;
        return l;
    }

    private VisualElement Rule()
    {
        // A divider is an empty element one pixel high whose background colour forms the line; its
        // margins space it 8 above and 2 below.
        return new VisualElement { style = { height = 1, marginTop = 8, marginBottom = 2, backgroundColor = RuleColor } };
    }
}
