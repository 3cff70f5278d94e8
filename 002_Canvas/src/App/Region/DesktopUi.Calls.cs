global using UiRenderer = App.Region.DesktopUi;
using System.Collections.Generic;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace App.Region;

// The call shapes MainGame uses, each forwarded to the DesktopUi member doing that work.
public partial class DesktopUi
{
    public int A(float v) => Sc(v);

    // The lower stop of the CardFill gradient: the same hue at about half the brightness.
    public static Color SlotBottomColor(bool on) => on ? Premul(2, 11, 27, 162) : Premul(7, 10, 18, 184);

    /// <summary>
    /// These three write-only properties all set the same HandCursorActive flag.
    /// </summary>
    public bool HandCursor { set => HandCursorActive = value; }
    public bool WantsHandCursor { set => HandCursorActive = value; }
    public bool pointerCaptured { set => HandCursorActive = value; }
    public float GetFontScale() => _fontScale;
    public float GetScale() => _fontScale;
    public float ScaleFactor() => _fontScale;
    public float TextScale() => _fontScale;
    /// <summary>
    /// A click counts on mouse release, not on press.
    /// </summary>
    public bool Clicked() => MouseReleased;
    public bool IsPointerDown() => MouseDown;
    public Vector2 PointerPosition() => MousePos;
    public bool HasOpenPanel() => PanelDrawn;
    /// <summary>
    /// Every one of these reports IsDragging, so any drag counts as consumed, captured or blocked
    /// input.
    /// </summary>
    public bool ClickConsumed() => IsDragging;
    public bool IsInputCaptured() => IsDragging;
    public bool IsInputBlocked() => IsDragging;
    public bool IsPointerCaptured() => IsDragging;
    public bool IsPointerConsumed() => IsDragging;
    public bool IsPopupOpen() => IsDragging;
    public bool IsScrollDragging() => IsDragging;
    public bool IsScrolling() => IsDragging;

    public static Color TitleColor => TextLight;
    public static Color TextColor => TextLight;
    /// <summary>
    /// The border uses the gradient's lower stop colour.
    /// </summary>
    public static Color SlotBorderColor(bool on) => SlotBottomColor(on);
}
