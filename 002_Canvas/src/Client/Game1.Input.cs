/*
 * Reads JSON string fields safely, detects key holds and key-down edges, and decides whether a
 * pointer position may act on the game world. The edge checks compare the given state with
 * previousKeyboard, so they report a key only on the frame it goes down. CanHandleClick refuses a
 * click if any one of several UI conditions applies.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using b;

namespace Client;

public partial class MainGame
{
    private static string ReadStringValue(string name, ref JsonElementHolderC holder)
    {
        // A missing property or a non-string value gives "" instead of throwing.
        if (!holder.Value.TryGetProperty(name, out var value) || value.ValueKind != System.Text.Json.JsonValueKind.String)
        {
            return "";
        }

        return value.GetString() ?? "";
    }

    private static bool IsKeyHeld(Keys key, ref KeyFilter filter)
    {
        // A key counts as held if the keyboard state has it down or a non-null Filter returns true
        // for it.
        return filter.State.IsKeyDown(key) || (filter.Filter != null && filter.Filter(key));
    }

    private bool IsKeyJustPressed(Keys key, ref KeyState state)
    {
        if (state.Keys.IsKeyDown(key))
        {
            // This is true only on the first frame the key is down; if previousKeyboard also has
            // it down, the result is false.
            return !previousKeyboard.IsKeyDown(key);
        }

        return false;
    }

    private bool IsKeyTapped(Keys key, ref HoverState hover)
    {
        if (hover.State.IsKeyDown(key))
        {
            return !previousKeyboard.IsKeyDown(key);
        }

        return false;
    }

    private bool WasKeyTapped(Keys key, ref HoverState hover)
    {
        if (hover.State.IsKeyDown(key))
        {
            return !previousKeyboard.IsKeyDown(key);
        }

        return false;
    }

    private bool CanHandleClick(Vector2 point, ref HoverState hover)
    {
        // Off screen 0, a click passes only on GroupBSecondary, and only when
        // UiRenderer.A(blockedArea, point) is false.
        if (screen != 0 && (screen != ScreenState.GroupBSecondary || UiRenderer.A(blockedArea, point)))
        {
            return false;
        }

        // While isPendingClose is set, points over the chat or a panel are refused.
        if (isPendingClose && (IsPointInChatBounds(point.X, point.Y) || IsOverPanel(point.X, point.Y)))
        {
            return false;
        }

        if (!IsPointInPlayArea(point))
        {
            return false;
        }

        // Any open dialog, whether flagged or held in activeDialog, blocks world clicks.
        if (dialogOpen || activeDialog != null)
        {
            return false;
        }

        if (IsPointOnOpenPanel(point))
        {
            return false;
        }

        return true;
    }
}
