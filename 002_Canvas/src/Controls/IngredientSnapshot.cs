/*
 * Immutable pairing of an icon image with an optional uint tint value.
 */
using Apartments.Models;

namespace Controls;

internal sealed record IngredientSnapshot(ImageSource Icon, uint? Tint);
