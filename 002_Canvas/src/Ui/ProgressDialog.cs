using System.Drawing;

namespace Ui;

internal sealed partial class ProgressDialog : DpiAwareControl
{
	private bool _poolReset;

	private static string SplitSentences(string text)
	{
		// Breaks lines after ". " and "。", then trims trailing newlines.
		return text
			.Replace(". ", ".\n")
			.Replace("。", "。\n")
			.TrimEnd('\n');
	}

	private static readonly global::System.Drawing.Color AccentColor = global::System.Drawing.Color.FromArgb(64, 176, 255);

	public static bool Show(ResizableWindow owner, int mode, long value, long tick)
	{
		using var dialog = new ProgressDialog(owner, mode, value, tick);
		dialog.SetIsSheet(owner.GetIsSheet());
		dialog.AddShown((_, _) =>
		{
			dialog.ActivateWindow();
			dialog.OrderFront();
		});
		dialog.ShowDialog(owner);
		// False unless the dialog set it before closing.
		return dialog._poolReset;
	}
}
