/*
 * Builds the Notes tool's option bar the first time it is shown and hides or shows it after that.
 * The bar holds New Note and All Notes buttons that call the controller, plus a label counting the
 * notes in the controller's store and how many of them point at the model. The `visible` flag is
 * stored before the bar exists, so a bar created later starts in the right state.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The Notes tool's bar in the tool settings strip: New Note, the notes list, and a readout of how
/// many notes the project holds and how many point at the model. Shown only while the tool is on.
/// </summary>
public class NotesOptionBar : MonoBehaviour
{
    public UIDocument uiDocument;
    [HideInInspector] public NotesController controller;

    VisualElement barRoot;
    Label readout;
    bool visible;

    public void SetVisible(bool on)
    {
        // Stored first so that EnsureBar, which ends by applying `visible`, creates the bar in
        // this state.
        visible = on;
        if (on) EnsureBar();
        // No bar is made without a UIDocument root, so hiding before any bar exists does nothing.
        if (barRoot == null) return;
        barRoot.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (on) RefreshReadout();
    }

    public void RefreshReadout()
    {
        // `readout` stays null until the bar is built, so calls before the first show are ignored.
        if (readout == null || controller == null || controller.store == null) return;
        NotesStore store = controller.store;
        int pointing = 0;
        for (int i = 0; i < store.items.Count; i++)
        {
            if (store.items[i] != null && store.items[i].CanMinimizeToAnchor()) pointing++;
        }
        // Example: three notes, one aimed at the model, reads "3 notes, 1 pointing at the model";
        // one note with none aimed reads "1 note".
        readout.text = store.Count == 0 ? "No notes yet"
            : store.Count + (store.Count == 1 ? " note" : " notes") + (pointing > 0 ? ", " + pointing + " pointing at the model" : "");
    }

    void EnsureBar()
    {
        // Returning early when the bar already exists keeps repeated shows from adding a second
        // bar.
        if (barRoot != null || uiDocument == null || uiDocument.rootVisualElement == null) return;
        VisualElement root = uiDocument.rootVisualElement;
        // Falls back through the named containers to the document root, so the bar always has a
        // parent.
        VisualElement parent = root.Q("central-tool-settings") ?? root.Q("viewport-overlay") ?? root.Q("app") ?? root;

        barRoot = new VisualElement();
        barRoot.name = "notes-options";
        // Only the container ignores the pointer, so clicks in the gaps between buttons reach the
        // view underneath while the buttons still take theirs.
        barRoot.pickingMode = PickingMode.Ignore;
        barRoot.style.flexDirection = FlexDirection.Row;
        barRoot.style.justifyContent = Justify.Center;
        barRoot.style.alignItems = Align.Center;

        // `controller` is checked at click time because it is assigned from outside after the bar
        // may already exist.
        Button add = new Button(() => { if (controller != null) controller.NewNote(); });
        add.name = "notes-new-btn";
        add.text = "New Note";
        add.tooltip = "Add a sticky note to this project. Notes are saved with the project.";
        add.AddToClassList("tbtn");
        barRoot.Add(add);

        Button list = new Button(() => { if (controller != null) controller.ToggleList(); });
        list.name = "notes-list-btn";
        list.text = "All Notes";
        list.tooltip = "Show every note of this project in a list.";
        list.AddToClassList("tbtn");
        barRoot.Add(list);

        readout = new Label();
        readout.name = "notes-readout";
        readout.style.marginLeft = 10f;
        barRoot.Add(readout);

        parent.Add(barRoot);
        barRoot.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
    }
}
