using Input;

namespace Ui;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed partial class AmountPrompt : DpiAwareControl
{
	private readonly DecimalSpinner _inputBox;
	private int? _poolReset;

	public static int? Prompt(ResizableWindow owner, string title, int minimum, int maximum, int initialValue, bool requireInput = false, bool showMoney = false)
	{
		using var prompt = new AmountPrompt(owner, title, minimum, maximum, initialValue, requireInput, showMoney);
		prompt.SetIsSheet(owner.GetIsSheet());
		// Brings the modal window to the front once shown.
		prompt.AddShown((_, _) =>
		{
			prompt.ActivateWindow();
			prompt.OrderFront();
		});
		prompt.ShowDialog(owner);
		// Null unless the prompt set a value before closing; callers treat null as cancel.
		return prompt._poolReset;
	}
}
