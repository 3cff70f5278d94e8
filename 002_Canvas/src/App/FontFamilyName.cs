/*
 * Holds a font family name exactly as given, with no checks, and offers one shared instance named
 * "sans-serif" as a default.
 */
namespace App
{
    /// <summary>
    /// Wraps native font family.
    /// </summary>
    public sealed class FontFamilyName {
        private static readonly FontFamilyName sansSerif = new FontFamilyName("sans-serif");
        private readonly string familyName;

        public FontFamilyName(string name) {
            familyName = name;
        }

        public string FamilyName() => familyName;

        public static FontFamilyName SansSerif() => sansSerif;
    }
}
