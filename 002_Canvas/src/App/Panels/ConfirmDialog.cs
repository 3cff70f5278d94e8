/*
 * Shows a modal confirmation for an item and reports the answer. Show builds the dialog from the
 * owner, mode, item id and timeout, runs it against the owner, and returns the confirmed flag,
 * which starts false.
 */
using System;

namespace App.Panels;

using global::System;
using global::Controls;
using global::App;
using global::App.Scrolling;
using global::Canvas;
using global::Launcher;
using global::System.Drawing;

internal sealed partial class ConfirmDialog : WindowLayout
{
    private static readonly Color AccentColor = Color.FromArgb(64, 176, 255);

    private bool confirmed;

    /// <summary>
    /// Puts each sentence on its own line, so "A. B." becomes "A.\nB.", and trailing newlines are
    /// trimmed.
    /// </summary>
    private static string WrapSentences(string text)
    {
        return text.Replace(". ", ".\n").Replace("。", "。\n").TrimEnd('\n');
    }

    public static bool Show(ViewPanel owner, int mode, long itemId, long timeout)
    {
        using ConfirmDialog dialog = new ConfirmDialog(owner, mode, itemId, timeout);
        dialog.SetCanSelect(((NativeView)owner).GetDefaultForeColor());
        ((NativeView)dialog).SetMargin(new EventHandler(delegate
        {
            dialog.RequiresInvoke();
            dialog.GetDisplayRectangle();
        }));
        ((NativeView)dialog).SetPadding((ComponentBase)owner);
        return dialog.confirmed;
    }
}
