using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// Glue between the Tutor's answer engine, its on-screen window and the rest of the app.
///
/// The window and its button are built with UI Toolkit. The answer comes either from the hosted Tutor (see TutorClient)
/// or, when that is off or fails, from the on-machine search in TutorLocalAnswer.
///
/// Every control the answer names becomes a chip. Clicking one asks TutorReveals to show that control on screen.
/// It never presses anything.
public class TutorWindowController : MonoBehaviour
{
    [Header("Answers")]
    // the on-machine answer, used when the hosted one is off or fails.
    public TutorLocalAnswer localAnswer;
    // the hosted answer engine; null or disabled in the inspector keeps the Tutor local.
    public TutorClient client;
    // a short description of what the person seems to be doing, which every question carries along (see TutorAppState).
    public TutorAppState appState;
    // where the chips' flashing happens (see TutorReveals).
    public TutorReveals reveals;
    public TutorHistory history;
    // where a chip says so when its control cannot be found.
    public StatusBarController statusBar;

    [Header("Window")]
    public float windowWidth = 460;
    public float windowHeight = 520;
    // the name shown in the outbound notice when the endpoint's URL gives no host.
    public string outboundSiteFallback = "tutor-help.example";

    VisualElement appRoot;
    VisualElement host;
    Button triggerButton;
    VisualElement window;
    VisualElement header;
    Button closeBox;
    Button sendBtn;
    TextField questionField;
    ScrollView transcript;
    Label outboundNotice;
    Label thinking;
    bool open;
    bool dragging;
    bool userMoved;
    bool noticeShown;
    bool asking;
    int dragPointerId = -1;

    /// The window goes into the document's viewport overlay, and the Q button next to the help button when there is one.
    public void Initialize(UIDocument doc)
    {
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;
        // When "app" or "viewport-overlay" is missing, the root is used instead, so the window
        // always has somewhere to attach.
        appRoot = root.Q("app") ?? root;
        host = root.Q("viewport-overlay") ?? appRoot;

        BuildWindow();
        Button helpButton = root.Q<Button>("help-button");
        // The Q button goes into the help button's container when that exists. Its absolute
        // offsets are measured within that container.
        BuildTriggerButton(helpButton != null && helpButton.parent != null ? helpButton.parent : appRoot);

        // TrickleDown lets the window see Escape before the focused element handles it.
        appRoot.RegisterCallback<KeyDownEvent>(OnRootKeyDown, TrickleDown.TrickleDown);
        SetOpen(false);
    }

    public void Toggle() { SetOpen(!open); }
    public void Open() { SetOpen(true); }

    public void SetOpen(bool value)
    {
        open = value;
        if (window != null) window.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        if (!open) return;
        // Once the person has dragged the window, reopening keeps it where they left it instead of
        // centering it again.
        if (!userMoved) CenterWindow();
        ShowOutboundNoticeOnce();
        // Focus is scheduled rather than called at once, because the window has only just been
        // switched to Flex and is not laid out yet.
        if (questionField != null) questionField.schedule.Execute(() => questionField.Focus());
    }

    // 'Q' for Questions: a small button in the bottom left that opens and closes the window.
    void BuildTriggerButton(VisualElement parent)
    {
        if (parent == null) return;

        triggerButton = new Button(Toggle);
        triggerButton.name = "tutor-button";
        triggerButton.tooltip = "Ask the Tutor: type a question in plain words";

        IStyle s = triggerButton.style;
        s.position = Position.Absolute;
        s.bottom = 16;
        s.left = 144;
        s.width = 36;
        s.height = 36;
        s.marginLeft = 0; s.marginRight = 0; s.marginTop = 0; s.marginBottom = 0;
        s.paddingLeft = 0; s.paddingRight = 0; s.paddingTop = 0; s.paddingBottom = 0;

        s.borderTopLeftRadius = 8;
        s.borderTopRightRadius = 8;
        s.borderBottomLeftRadius = 8;
        s.borderBottomRightRadius = 8;
        s.borderTopWidth = 1; s.borderBottomWidth = 1; s.borderLeftWidth = 1; s.borderRightWidth = 1;
        Color border = new Color(1f, 1f, 1f, 0.18f);
        s.borderTopColor = border; s.borderBottomColor = border; s.borderLeftColor = border; s.borderRightColor = border;

        s.backgroundColor = new Color(0.08f, 0.09f, 0.11f, 0.85f);
        s.color = NanoBananaWidgets.Text;
        s.fontSize = 17;
        s.unityFontStyleAndWeight = FontStyle.Bold;
        triggerButton.text = "Q";

        parent.Add(triggerButton);
    }

    // ---------------- The window ----------------

    void BuildWindow()
    {
        window = new VisualElement();
        window.name = "tutor-window";
        window.AddToClassList("mesh-panel");
        window.style.position = Position.Absolute;
        window.style.width = windowWidth;
        window.style.height = windowHeight;
        window.style.display = DisplayStyle.None;

        header = new VisualElement();
        header.AddToClassList("mesh-panel-header");

        closeBox = WindowChromeButtons.CreateCloseButton(() => SetOpen(false), "Close the Tutor");
        header.Add(closeBox);

        Label title = new Label("Tutor");
        title.AddToClassList("mesh-panel-title");
        title.pickingMode = PickingMode.Ignore;
        header.Add(title);

        VisualElement spacer = new VisualElement();
        spacer.AddToClassList("spacer");
        spacer.pickingMode = PickingMode.Ignore;
        header.Add(spacer);

        header.RegisterCallback<PointerDownEvent>(OnHeaderDown);
        header.RegisterCallback<PointerMoveEvent>(OnHeaderMove);
        header.RegisterCallback<PointerUpEvent>(OnHeaderUp);
        window.Add(header);

        // built with the rest of the window and only made visible on the first open
        outboundNotice = NanoBananaWidgets.Body("");
        outboundNotice.style.display = DisplayStyle.None;
        window.Add(outboundNotice);

        VisualElement answers = new VisualElement();
        answers.style.flexGrow = 1;
        // A min-height of 0 lets the answers area shrink inside the fixed-height window, so the
        // transcript scrolls instead of pushing the field and button out.
        answers.style.minHeight = 0;
        answers.style.paddingLeft = 16;
        answers.style.paddingRight = 20;
        answers.style.paddingTop = 12;
        answers.style.paddingBottom = 8;

        transcript = new ScrollView(ScrollViewMode.Vertical);
        transcript.name = "tutor-transcript";
        transcript.style.flexGrow = 1;
        answers.Add(transcript);
        window.Add(answers);

        AddHint();

        thinking = NanoBananaWidgets.Body("Asking...");
        thinking.style.display = DisplayStyle.None;
        window.Add(thinking);

        questionField = NanoBananaWidgets.Multiline(54);
        questionField.style.marginLeft = 10;
        questionField.style.marginRight = 10;
        questionField.RegisterCallback<KeyDownEvent>(OnFieldKeyDown, TrickleDown.TrickleDown);
        window.Add(questionField);

        sendBtn = new Button(SendQuestion);
        sendBtn.name = "tutor-send-btn";
        sendBtn.text = "Ask";
        sendBtn.AddToClassList("mesh-btn-row");
        sendBtn.style.marginLeft = 10;
        sendBtn.style.marginRight = 10;
        sendBtn.style.marginTop = 6;
        sendBtn.style.marginBottom = 10;
        sendBtn.tooltip = "Ask the Tutor. Enter sends; Shift+Enter starts a new line.";
        window.Add(sendBtn);

        host.Add(window);
    }

    void AddHint()
    {
        Label hint = NanoBananaWidgets.Body(
            "Ask in plain words - what you are trying to do, or the name of a control you cannot find. " +
            "Anything the answer names becomes a button: click it and JalnoNor shows you where that control lives. " +
            "It never presses it for you.");
        hint.style.marginLeft = 0;
        hint.style.marginRight = 0;
        transcript.Add(hint);
    }

    // ---------------- Where your words go ----------------

    // on the first open, the person is told where their questions are sent. When the web service is off, there is
    // nothing to declare.
    void ShowOutboundNoticeOnce()
    {
        if (noticeShown || outboundNotice == null) return;
        // The flag is set before the client check. If the client is off on the first open, the
        // notice never appears later in the session even if the client is turned on.
        noticeShown = true;

        if (client == null || !client.Enabled)
        {
            return;
        }

        outboundNotice.text = "Your question is sent to " + SiteName() +
            " to be answered. Nothing else about your work leaves this machine, and the answers come from JalnoNor's own manual.";
        outboundNotice.style.display = DisplayStyle.Flex;
    }

    // the host part of the endpoint's URL, for the outbound notice.
    public string SiteName()
    {
        if (client == null || string.IsNullOrEmpty(client.tutorUrl)) return outboundSiteFallback;
        string host = client.tutorUrl;
        int scheme = host.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) host = host.Substring(scheme + 3);
        int slash = host.IndexOf('/');
        // A slash at index 0 leaves the string as it is. This happens only when the URL is "/..."
        // or there is nothing before its path.
        if (slash > 0) host = host.Substring(0, slash);
        return string.IsNullOrEmpty(host) ? outboundSiteFallback : host;
    }

    // ---------------- Asking ----------------

    void OnFieldKeyDown(KeyDownEvent evt)
    {
        if (evt.keyCode != KeyCode.Return && evt.keyCode != KeyCode.KeypadEnter) return;
        // Only an unshifted Enter sends. Stopping propagation keeps the multiline field from also
        // inserting a newline.
        if (evt.shiftKey) return; // Shift+Enter is a newline, for a question that needs more than one line
        evt.StopPropagation();
        SendQuestion();
    }

    public void SendQuestion()
    {
        // Only one hosted question is in flight at a time. A second Enter while asking is dropped
        // rather than queued, and the field still holds its text because it is cleared further
        // down.
        if (asking) return;
        if (questionField == null) return;

        string question = questionField.value;
        // A question that is only whitespace is ignored, and the field keeps what was typed.
        if (string.IsNullOrEmpty(question) || question.Trim().Length == 0) return;
        question = question.Trim();

        // The field is cleared and the question row is added before the answer arrives, so the
        // transcript shows the question even when the hosted reply is slow.
        questionField.SetValueWithoutNotify("");
        AddQuestionRow(question);

        if (client != null && client.Enabled)
        {
            SetAsking(true);
            string situation = appState != null ? appState.Build() : "";
            string recent = history != null ? history.RecentForRequest() : "";
            // The callback captures the trimmed question, so the history entry and any local
            // answer use the same words that were asked.
            client.Ask(question, situation, recent, r => OnServerAnswer(question, r));
        }
        else
        {
            AnswerLocally(question, "");
        }
    }

    void OnServerAnswer(string question, TutorResponse r)
    {
        // Asking is cleared before the result is checked, so a failed reply re-enables the Ask
        // button as well.
        SetAsking(false);
        if (r != null && r.Ok)
        {
            string status = TutorResponse.StatusLine(r.status, r.remaining, true);
            AddAnswerRow(r.answer, status);
            if (!string.IsNullOrEmpty(r.note)) AddStatusRow(r.note);
            if (history != null) history.Add(question, r.answer, status, online: true);
            return;
        }
        // the hosted answer failed, so the question is answered on this machine instead
        AnswerLocally(question, r != null ? r.status : "off");
    }

    void AnswerLocally(string question, string status)
    {
        string answer = localAnswer != null ? localAnswer.Answer(question) : "The Tutor is not wired up in this build.";
        // A status of -1 for the remaining count makes the status line leave out the remaining
        // count.
        string kind = string.IsNullOrEmpty(status) ? "Answered offline from the manual." : TutorResponse.StatusLine(status, -1, true);
        AddAnswerRow(answer, kind);
        if (history != null) history.Add(question, answer, kind, online: false);
    }

    void SetAsking(bool value)
    {
        asking = value;
        if (thinking != null) thinking.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
        if (sendBtn != null) sendBtn.SetEnabled(!value);
    }

    // ---------------- Transcript ----------------

    void AddQuestionRow(string question)
    {
        Label row = new Label(question);
        row.style.whiteSpace = WhiteSpace.Normal;
        row.style.color = NanoBananaWidgets.Text;
        row.style.unityFontStyleAndWeight = FontStyle.Bold;
        row.style.fontSize = 12;
        row.style.marginTop = 12;
        row.style.marginBottom = 4;
        transcript.Add(row);
        ScrollToEnd();
    }

    void AddAnswerRow(string answer, string statusLine)
    {
        List<TutorReveals.Run> runs = reveals != null ? reveals.Split(answer) : null;
        // When there is no reveals component, or nothing in the answer matched, the whole answer
        // becomes one wrapping paragraph.
        if (runs == null || runs.Count == 0)
        {
            transcript.Add(PlainParagraph(answer));
        }
        else
        {
            VisualElement row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.flexWrap = Wrap.Wrap;
            row.style.alignItems = Align.Center;
            row.style.marginBottom = 2;
            for (int i = 0; i < runs.Count; i++)
            {
                TutorReveals.Run run = runs[i];
                // A run without an entry is plain text. Its minimum width of 120 lets it wrap onto
                // its own line instead of shrinking to nothing between chips.
                if (run.entry == null)
                {
                    Label words = PlainParagraph(run.text);
                    words.style.marginTop = 0;
                    words.style.marginBottom = 0;
                    words.style.flexGrow = 1;
                    words.style.flexBasis = new StyleLength(StyleKeyword.Auto);
                    words.style.minWidth = 120;
                    row.Add(words);
                }
                else
                {
                    row.Add(Chip(run.entry, run.text));
                }
            }
            transcript.Add(row);
        }

        if (!string.IsNullOrEmpty(statusLine)) AddStatusRow(statusLine);
        ScrollToEnd();
    }

    void AddStatusRow(string text)
    {
        Label row = new Label(text);
        row.style.whiteSpace = WhiteSpace.Normal;
        row.style.color = NanoBananaWidgets.TextDim;
        row.style.fontSize = 10;
        row.style.marginTop = 4;
        row.style.marginBottom = 6;
        row.pickingMode = PickingMode.Ignore;
        transcript.Add(row);
    }

    // an explicit white-space:normal, so the paragraph wraps instead of drawing in one line.
    static Label PlainParagraph(string text)
    {
        return new Label(text ?? "")
        {
            style =
            {
                whiteSpace = WhiteSpace.Normal,
                color = NanoBananaWidgets.Text,
                fontSize = 11,
                marginTop = 2,
                marginBottom = 2
            },
            pickingMode = PickingMode.Position
        };
    }

    // a chip is a button labelled with the control's name; it shows where the control is rather than pressing it.
    Button Chip(FeatureEntry entry, string label)
    {
        Button chip = new Button();
        chip.text = label;
        chip.AddToClassList("tbtn");
        chip.style.marginLeft = 2;
        chip.style.marginRight = 2;
        chip.style.marginTop = 1;
        chip.style.marginBottom = 1;
        chip.style.paddingLeft = 6;
        chip.style.paddingRight = 6;
        chip.style.fontSize = 11;
        chip.tooltip = "Show me where " + label + " lives. It is not pressed for you.";

        chip.clicked += () =>
        {
            // when the control cannot be revealed, the status bar says so in words.
            if (reveals != null && reveals.Reveal(entry)) return;
            if (statusBar != null) statusBar.SetStatus("JalnoNor could not find " + label + " on screen just now. It may be part of a window that is closed.");
        };
        return chip;
    }

    void ScrollToEnd()
    {
        if (transcript == null) return;
        // the freshly added row has not been laid out yet, so this waits before scrolling to it
        transcript.schedule.Execute(() =>
        {
            // Returning on an empty transcript keeps the indexer below from being asked for child
            // -1.
            if (transcript.contentContainer.childCount == 0) return;
            // This scrolls to the last child at the time the callback runs. That is the newest
            // row, or the status row that AddAnswerRow adds after it.
            transcript.ScrollTo(transcript.contentContainer[transcript.contentContainer.childCount - 1]);
        });
    }

    // ---------------- Window chrome ----------------

    void OnRootKeyDown(KeyDownEvent evt)
    {
        if (!open) return;
        if (evt.keyCode != KeyCode.Escape) return;

        // Escape inside the question field belongs to the field rather than to the window
        if (questionField != null && questionField.panel != null
            && questionField.panel.focusController != null
            && questionField.panel.focusController.focusedElement == questionField) return;

        SetOpen(false);
        // Propagation is stopped only when the window actually closes, so an Escape it ignores
        // still reaches other handlers.
        evt.StopPropagation();
    }

    void CenterWindow()
    {
        if (window == null || host == null) return;
        // On the first open, resolvedStyle can still be zero or NaN, so the inspector size is used
        // instead. With 460x520 in a 1280x720 host, the window lands at left 410 and top 100.
        float w = window.resolvedStyle.width > 1 ? window.resolvedStyle.width : windowWidth;
        float h = window.resolvedStyle.height > 1 ? window.resolvedStyle.height : windowHeight;
        float hostW = host.resolvedStyle.width;
        float hostH = host.resolvedStyle.height;
        // An unlaid host has no size to center against, so the window keeps its last position.
        if (hostW < 1 || hostH < 1) return;
        window.style.left = Mathf.Round((hostW - w) * 0.5f);
        window.style.top = Mathf.Round((hostH - h) * 0.5f);
    }

    void OnHeaderDown(PointerDownEvent evt)
    {
        if (window == null) return;
        dragging = true;
        dragPointerId = evt.pointerId;
        // Capturing the pointer keeps move and up events arriving even when the pointer leaves the
        // header mid-drag.
        header.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnHeaderMove(PointerMoveEvent evt)
    {
        // Events from any other pointer are ignored, so a second touch cannot move the window.
        if (!dragging || evt.pointerId != dragPointerId || window == null) return;
        userMoved = true;
        // Each move adds the pointer delta to the resolved position, so the window follows the
        // pointer without storing where the drag started.
        window.style.left = window.resolvedStyle.left + evt.deltaPosition.x;
        window.style.top = window.resolvedStyle.top + evt.deltaPosition.y;
        evt.StopPropagation();
    }

    void OnHeaderUp(PointerUpEvent evt)
    {
        if (!dragging || evt.pointerId != dragPointerId) return;
        dragging = false;
        header.ReleasePointer(evt.pointerId);
        dragPointerId = -1;
        evt.StopPropagation();
    }
}
