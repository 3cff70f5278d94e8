/*
 * Immutable pair of a language code and a status line, read by LanguagePicker.ApplySnapshot.
 */
namespace Apartments.Models;

internal sealed record LanguageSnapshot(string Language, string Status);
