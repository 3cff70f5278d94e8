/*
 * Supplies one shared 9-point FontSpec with no style traits; both accessors return that same
 * instance, created once on first use.
 */
namespace App
{
    /// <summary>
    /// Holds the default system font.
    /// </summary>
    public static class SystemFonts
    {
        private static readonly FontSpec defaultFont = new FontSpec("system", 9f, GraphicsUnit.None, FontStyle.Point, 0);

        public static FontSpec Default()
        {
            return defaultFont;
        }

        public static FontSpec GetDefault()
        {
            return Default();
        }
    }
}
