/*
 * Copies an XNA Vector2's X and Y into a System.Numerics.Vector2.
 */
namespace App.Region;

internal static class RegionExtensions {
    public static System.Numerics.Vector2 ToNumerics(this Microsoft.Xna.Framework.Vector2 value) {
        return new System.Numerics.Vector2(value.X, value.Y);
    }
}
