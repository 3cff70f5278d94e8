/*
 * Describes one lab option: a key, label and description, an on/off default, a desktop-only flag,
 * and an optional integer range. The range makes the option a slider.
 */
#nullable enable

using System.Text;

namespace App.Region
{
  internal sealed record LabItem(string Key, string Label, string Description, bool Default, bool DesktopOnly, int Min = 0, int Max = 0, int DefaultValue = 0)
  {
    /// <summary>
    /// The option is a slider only when the range is non-empty; with Min 0 and Max 100 it is, but
    /// the default 0/0 leaves a plain toggle.
    /// </summary>
    public bool IsSlider => Max > Min;

    /// <summary>
    /// Slider items always get a false Default, because the starting value goes in DefaultValue
    /// instead.
    /// </summary>
    public static LabItem Create(string key, string label, string description, int min, int max, int defaultValue, bool desktopOnly = false)
    {
      return new LabItem(key, label, description, false, desktopOnly, min, max, defaultValue);
    }

    /// <summary>
    /// Replaces the record's generated member listing, so ToString prints Description under the
    /// label "Desc" and also includes the derived IsSlider value.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
      builder.Append("Key = ");
      builder.Append((object)Key);
      builder.Append(", Label = ");
      builder.Append((object)Label);
      builder.Append(", Desc = ");
      builder.Append((object)Description);
      builder.Append(", Default = ");
      builder.Append(Default.ToString());
      builder.Append(", DesktopOnly = ");
      builder.Append(DesktopOnly.ToString());
      builder.Append(", Min = ");
      builder.Append(Min.ToString());
      builder.Append(", Max = ");
      builder.Append(Max.ToString());
      builder.Append(", DefaultValue = ");
      builder.Append(DefaultValue.ToString());
      builder.Append(", IsSlider = ");
      builder.Append(IsSlider.ToString());
      return true;
    }
  }
}
