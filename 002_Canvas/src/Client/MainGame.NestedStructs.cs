/*
 * Declares private data types nested in MainGame. They are small structs grouping related values,
 * such as a keyboard state with a key filter, a font with a size, a JsonElement, or sprite and
 * inset geometry, plus a screen-state enum with a primary and secondary value for each of seven
 * groups. LayoutKind.Auto lets the runtime reorder fields, so those structs cannot be marshalled
 * to native code; SpriteDrawData and InsetBox keep the default sequential layout.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Client;

public partial class MainGame : Game
{
    [StructLayout(LayoutKind.Auto)]
    private struct LoadContext
    {
        public MainGame Owner;
        public Dictionary<string, global::Models.IconPixels> Assets;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct JsonElementHolder
    {
        /// <summary>
        /// A JsonElement stays usable only while its JsonDocument is not disposed; copying it into
        /// these holders does not extend that.
        /// </summary>
        public JsonElement Value;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct BoardMessage
    {
        public JsonElement Value;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct JsonElementHolderC
    {
        public JsonElement Value;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct KeyFilter
    {
        public KeyboardState State;
        public Func<Keys, bool> Filter;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct HoverState
    {
        public KeyboardState State;
        public MainGame Game;
        public bool IsDown;
    }

    /// <summary>
    /// Values follow declaration order, GroupAPrimary 0 through GroupGSecondary 13, so each primary
    /// is even and its secondary is the next odd value.
    /// </summary>
    private enum ScreenState
    {
        GroupAPrimary,
        GroupASecondary,
        GroupBPrimary,
        GroupBSecondary,
        GroupCPrimary,
        GroupCSecondary,
        GroupDPrimary,
        GroupDSecondary,
        GroupEPrimary,
        GroupESecondary,
        GroupFPrimary,
        GroupFSecondary,
        GroupGPrimary,
        GroupGSecondary
    }

    private struct SpriteDrawData
    {
        public int OriginX;
        public int OriginY;
        public global::b.AssetPiece Source;
        public float Scale;
        public bool Flipped;
        public bool Hidden;
        public int CellWidth;
        public int CellHeight;
        public global::b.ActorView Layer;
        public Texture2D Texture;
        public Matrix Transform;
    }

    private struct InsetBox
    {
        public float Left;
        public float Top;
        public float Right;
        public float Bottom;
        public float MarginLeft;
        public float MarginTop;
        public float MarginRight;
        public float MarginBottom;
        public float Padding;
        public float Spacing;
        public byte Alpha;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct BlendToggle
    {
        public bool IsActive;
        public MainGame Game;
        public Matrix Transform;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct FontMeasure
    {
        public SpriteFontBase Font;
        public float Size;
    }
}
