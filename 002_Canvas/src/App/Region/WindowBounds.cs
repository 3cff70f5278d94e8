/*
 * Global window edges, set either directly or by pulling them from an optional provider callback.
 */
#nullable enable

using System;

namespace App.Region
{
  public static class WindowBounds
  {
    public static float Left;
    public static float Top;
    public static float Right;
    public static float Bottom;
    public static Func<(float, float, float, float)>? BoundsProvider;

    /// <summary>
    /// The stored edges are kept unchanged when no provider is set or when the provider throws.
    /// </summary>
    public static void RefreshBounds()
    {
      if (BoundsProvider == null)
        return;
      try
      {
        (float left, float top, float right, float bottom) = BoundsProvider();
        Left = left;
        Top = top;
        Right = right;
        Bottom = bottom;
      }
      catch
      {
      }
    }

    public static void SetBounds(float left, float top, float right, float bottom)
    {
      Left = left;
      Top = top;
      Right = right;
      Bottom = bottom;
    }
  }
}
