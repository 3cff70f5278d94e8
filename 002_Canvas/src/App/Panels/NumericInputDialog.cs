/*
 * Asks for a whole number in a modal dialog. Prompt passes the title, starting amount, maximum,
 * minimum and both flags to the dialog and runs it against the owner. It then returns result.
 */
using System;

namespace App.Panels;

using global::System;
using global::Launcher;
using global::Canvas;
using global::Controls;
using global::App.Scrolling;
using global::App;
using global::System.Drawing;
using System.Runtime.Versioning;
using Apartments.Models;

[SupportedOSPlatform("windows")]
internal sealed partial class NumericInputDialog : WindowLayout
{
    private readonly NumericTextBox input;
    /// <summary>
    /// Stays null unless a value is accepted, and ItemDropView treats null as a cancel.
    /// </summary>
    private int? result;

    public static int? Prompt(ViewPanel owner, string title, int amount, int maximum, int minimum, bool allowEmpty = false, bool showAmount = false)
    {
        using NumericInputDialog dialog = new NumericInputDialog(owner, title, amount, maximum, minimum, allowEmpty, showAmount);
        dialog.SetCanSelect(((NativeView)owner).GetDefaultForeColor());
        ((NativeView)dialog).SetMargin(new EventHandler(delegate
        {
            dialog.RequiresInvoke();
            dialog.GetDisplayRectangle();
        }));
        ((NativeView)dialog).SetPadding((ComponentBase)owner);
        return dialog.result;
    }
}
