using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Numbered save/recall hotkeys for saved camera views:
///
/// - Number keys alone (1-9): animate to the view saved in that slot (with SavedViewStore's
///   configured transition duration). Does nothing if the slot is empty.
/// - Ctrl/Cmd + 1-9: save the current camera view into that numbered slot. Only fires on
///   the press frame, so holding the combo doesn't spam saves.
/// - Shift + 1-9: jump instantly to the view saved in that slot.
/// </summary>
public class SavedViewHotkeys : MonoBehaviour
{
    [Tooltip("Store used to save/recall numbered views. Required.")]
    public SavedViewStore store;

    [Tooltip("The shared viewport keyboard navigation component, used to skip hotkeys while a " +
             "text field has keyboard focus. Required.")]
    public ViewportKeyboardNavigation keyboardNav;

    [Tooltip("Master toggle for the whole numbered-hotkey system. Off disables saving and recalling at once.")]
    public bool hotkeysEnabled = true;

    [Tooltip("Whether Ctrl/Cmd + 1-9 (save-to-slot) is live. Off lets you recall saved " +
             "views without risk of accidentally overwriting one.")]
    public bool allowSaveHotkey = true;

    private void Update()
    {
        // disabled component shouldn't respond to camera input at all
        if (!hotkeysEnabled)
        {
            return;
        }
        if (store == null)
        {
            return;
        }

        Keyboard kb = Keyboard.current;
        if (kb == null)
        {
            return;
        }

        if (keyboardNav == null)
        {
            return;
        }

        // same guard as ViewportKeyboardNavigation: typing a number into a focused text
        // field (e.g. the view-name box) must not move or save the camera at the same time.
        if (keyboardNav.IsTextInputFocused())
        {
            return;
        }

        // Modifiers are held state, while the digit below is a press this frame, so holding a
        // combo fires it once.
        bool ctrl = kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed;
        bool cmd = kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed;
        bool shift = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
        bool alt = kb.leftAltKey.isPressed || kb.rightAltKey.isPressed;
        // Alt with a digit is checked first so those combos neither save nor recall.
        if (alt)
        {
            return; // leave alt-combos alone
        }

        int pressedDigit = PressedDigit(kb);
        if (pressedDigit == 0)
        {
            return;
        }

        // ctrl/cmd + digit: save the current view into that slot (press-frame only)
        if (ctrl || cmd)
        {
            if (!allowSaveHotkey)
            {
                return;
            }
            store.SaveToSlot(pressedDigit, null);
            return;
        }

        // shift + digit: recall
        if (shift)
        {
            // instant recall, bypassing any configured easing duration
            float saved = store.recallDuration;
            // The store's duration is swapped out for this one call and restored right after,
            // because RecallSlot has no duration argument.
            store.recallDuration = 0f;
            store.RecallSlot(pressedDigit);
            store.recallDuration = saved;
            return;
        }

        // no modifier: animated recall
        store.RecallSlot(pressedDigit);
    }

    /// <summary>Returns 1-9 if any numbered key (row or numpad) was pressed this frame, else 0.</summary>
    private int PressedDigit(Keyboard kb)
    {
        // Checks run from 1 up, so if several digits go down in the same frame the lowest one
        // wins.
        if (kb.digit1Key.wasPressedThisFrame || kb.numpad1Key.wasPressedThisFrame)
        {
            return 1;
        }
        if (kb.digit2Key.wasPressedThisFrame || kb.numpad2Key.wasPressedThisFrame)
        {
            return 2;
        }
        if (kb.digit3Key.wasPressedThisFrame || kb.numpad3Key.wasPressedThisFrame)
        {
            return 3;
        }
        if (kb.digit4Key.wasPressedThisFrame || kb.numpad4Key.wasPressedThisFrame)
        {
            return 4;
        }
        if (kb.digit5Key.wasPressedThisFrame || kb.numpad5Key.wasPressedThisFrame)
        {
            return 5;
        }
        if (kb.digit6Key.wasPressedThisFrame || kb.numpad6Key.wasPressedThisFrame)
        {
            return 6;
        }
        if (kb.digit7Key.wasPressedThisFrame || kb.numpad7Key.wasPressedThisFrame)
        {
            return 7;
        }
        if (kb.digit8Key.wasPressedThisFrame || kb.numpad8Key.wasPressedThisFrame)
        {
            return 8;
        }
        if (kb.digit9Key.wasPressedThisFrame || kb.numpad9Key.wasPressedThisFrame)
        {
            return 9;
        }
        return 0;
    }
}
