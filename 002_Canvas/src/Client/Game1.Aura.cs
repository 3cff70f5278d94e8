/*
 * Provides helpers for expiring timed entries, animating menu slots and converting family records.
 * AnimateSlot eases each slot's hover and press values, keyed by slot, in hoverAmounts and
 * focusAmounts, and sets needsRedraw only when a value visibly moved. Family data goes from
 * FamilyInfo to FamilyTreeSnapshot to a pipe-joined string.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Models;
using b;

namespace Client;

public partial class MainGame
{
    private bool IsLastWorld((string kind, Color color, float birth) entry)
    {
        // An entry expires after 15 seconds; birth 3.0 at elapsed 18.0 gives true.
        return elapsedSeconds - entry.birth >= 15f;
    }

    private void AnimateSlot(string key, Rectangle bounds, ref AnimationContext context)
    {
        float target = 0f;
        if (menuOpen && bounds.Width > 0)
        {
            // The offset is divided by 44 × X5 × 1.75, so with X5 = 1 the falloff reaches 77
            // pixels.
            float distance = Math.Abs(pointerPosition.X - (float)bounds.Center.X) / (44f * context.X5 * 1.75f);
            if (distance < 1f)
            {
                // Cosine bell: distance 0 gives 1, distance 0.5 gives 0.5, and near 1 it gives
                // near 0.
                target = 0.5f + 0.5f * MathF.Cos((float)Math.PI * distance);
            }
        }

        hoverAmounts.TryGetValue(key, out var previousHover);
        float hover = MathHelper.Lerp(previousHover, target, context.Y5);
        hoverAmounts[key] = hover;
        bool pressed = menuOpen && pointerDown && UiRenderer.A(bounds, pointerPosition) && UiRenderer.A(bounds, clickPosition);
        focusAmounts.TryGetValue(key, out var previousFocus);
        float focus = MathHelper.Lerp(previousFocus, pressed ? 1f : 0f, context.Y5);
        focusAmounts[key] = focus;
        // Changes of 0.0005 or less don't force a redraw, so settled slots stop redrawing.
        if (MathF.Abs(hover - previousHover) > 0.0005f || MathF.Abs(focus - previousFocus) > 0.0005f)
        {
            needsRedraw = true;
        }
    }

    private static FamilyTreeSnapshot ToSnapshot(FamilyInfo info)
    {
        if (info == null)
        {
            return null;
        }

        // Lines is copied into a new list, so the snapshot does not share that list with info.
        return new FamilyTreeSnapshot(info.Title, info.Body, info.IsOpen, new List<string>(info.Lines), info.Footer, info.IsLocked);
    }

    internal static string SerializeRecord(FamilyTreeSnapshot record)
    {
        if (!(record == null))
        {
            // Two spouses, a room flag, a deadline, an own flag and children give
            // "A|B|1|D|0|c1,c2"; a null record gives "-".
            return $"{record.GetSpouseOne()}|{record.GetSpouseTwo()}|{(record.GetHasRoom() ? 1 : 0)}|{record.GetDivorceDeadline()}|{(record.GetDivorceMine() ? 1 : 0)}|{string.Join(",", record.GetChildren())}";
        }

        return "-";
    }
}
