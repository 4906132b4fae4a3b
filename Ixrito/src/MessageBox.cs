using SkiaSharp;

namespace Ixrito;

/// <summary>Simple blocking-style message boxes built on Dialog. Callbacks receive the clicked button's index, or -1 when the dialog is dismissed some other way.</summary>
public static class MessageBox
{
	public const float DefaultWidth = 400;

	public static Dialog Show(UiScene scene, string title, string message, Action<int>? onResult = null, params string[] buttons)
	{
		// With no button labels given, a single OK button is used.
		if (buttons.Length == 0) buttons = ["OK"];
		var dialog = new Dialog { Title = title, Width = DefaultWidth, Content = new TextBlock { Text = message, FontSize = 13, IsHitTestVisible = false, Bounds = SKRect.Create(0, 0, 0, 0) } };
		var responded = false;
		for (var i = 0; i < buttons.Length; i++)
		{
			var index = i;
			// The last button is the primary one, and all the others become Secondary.
			var primary = i == buttons.Length - 1;
			var button = new Button { Text = buttons[i], Bounds = SKRect.Create(0, 0, 0, 0) };
			if (!primary) button.Variant = ButtonVariant.Secondary;
			button.Clicked += () =>
			{
				// This is set before closing so the dismiss callback, which fires on close, does
				// not also report -1.
				responded = true;
				scene.CloseDialog(dialog);
				onResult?.Invoke(index);
			};
			dialog.Buttons.Add(button);
		}
		// Every other way of closing, such as escape, reports -1 exactly once.
		scene.ShowDialog(dialog, () => { if (!responded) onResult?.Invoke(-1); });
		return dialog;
	}
}
