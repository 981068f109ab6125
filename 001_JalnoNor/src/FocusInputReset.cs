using UnityEngine;
using UnityEngine.InputSystem;

// Resets the keyboard device on every application focus change, so no key
// is still believed to be held after the app went to the background and
// came back.
//
// Self-creating before the first scene loads, so no scene-side wiring is
// needed; AutoCreate makes sure only one instance is created.
public class FocusInputReset : MonoBehaviour
{
	public int resetCount;
	public bool lastFocusState = true;

	private static FocusInputReset instance;

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
	public static void AutoCreate()
	{
		if (instance != null)
		{
			return;
		}

		GameObject holder = new GameObject("FocusInputReset");
		DontDestroyOnLoad(holder);
		instance = holder.AddComponent<FocusInputReset>();
	}

	/// <summary>
	/// Runs on both losing and regaining focus, so keys released while the app was in the
	/// background are cleared either way.
	/// </summary>
	public void OnApplicationFocus(bool focused)
	{
		lastFocusState = focused;
		ResetKeyboard();
	}

	public void ResetKeyboard()
	{
		Keyboard keyboard = Keyboard.current;
		// No keyboard device present means nothing to reset and the count stays unchanged.
		if (keyboard == null)
		{
			return;
		}

		InputSystem.ResetDevice(keyboard);
		resetCount++;
	}
}
