/*
 * Holds one color-pick target with its original tint and blend values, which are used both to
 * address edits and to restore on close.
 */
using System.Text;

namespace Ui;

internal sealed partial class LayerPalette
{
	private sealed record PickSession(long Number, bool Equalized, int LayerIndex, bool Enabled, uint? Tint, int BlendStrength, int BlendValue)
	{
		/// <summary>
		/// Replaces the record's generated member listing with short labels. Tint prints empty when
		/// null.
		/// </summary>
		private bool PrintMembers(StringBuilder builder)
		{
			System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
			builder.Append("No = ");
			builder.Append(Number.ToString());
			builder.Append(", Eq = ");
			builder.Append(Equalized.ToString());
			builder.Append(", Layer = ");
			builder.Append(LayerIndex.ToString());
			builder.Append(", On = ");
			builder.Append(Enabled.ToString());
			builder.Append(", Tint = ");
			builder.Append(Tint.ToString());
			builder.Append(", BS = ");
			builder.Append(BlendStrength.ToString());
			builder.Append(", BV = ");
			builder.Append(BlendValue.ToString());
			return true;
		}
	}
}
