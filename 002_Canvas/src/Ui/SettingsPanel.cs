/*
 * Builds a scrollable settings window of labelled toggles, percentage sliders, buttons and a
 * rebuilt list of link buttons. Control changes made by the user are turned into delegates handed
 * to RoomCommands.A, which apply a toggle, a slider fraction or a menu command to MainGame.
 * ApplySettings pushes a SettingsModel back into the same controls with the applying flag raised,
 * so the change handlers do not echo those values back as commands. The toggles and sliders
 * dictionaries, keyed by setting name, connect the two directions, and RelayoutControls uses
 * sliderRows and the child lists to stretch controls to ContentWidth.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Versioning;
using App.Layout;
using Client;
using Codes;
using Imaging;
using Input;
using Models;
using Widgets;
using Font = App.Layout.Font;
namespace Ui;

[SupportedOSPlatform("windows")]
internal sealed class SettingsPanel : ResizableWindow
{
    private readonly ClientPanel contentPanel;

    /// <summary>
    /// Keyed by the setting name given to AddToggle; ApplySettings finds controls only through
    /// these keys, so a key missing here is silently skipped.
    /// </summary>
    private readonly Dictionary<string, ToggleBox> toggles;

    private readonly Dictionary<string, SliderBar> sliders;

    /// <summary>
    /// Holds the percentage label beside each slider, under the same key as sliders, so SetSlider
    /// can refresh the text directly.
    /// </summary>
    private readonly Dictionary<string, TextLabel> sliderLabels;

    private readonly ActionButton offStateButton;

    private readonly ActionButton onStateButton;

    private readonly TextLabel versionLabel;

    private readonly ClientPanel linksPanel;

    /// <summary>
    /// Each slider row's container, bar and value label, kept together so RelayoutControls can
    /// resize the row and right-align its label.
    /// </summary>
    private readonly List<ValueTuple<CheckControl, SliderBar, TextLabel>> sliderRows;

    /// <summary>
    /// True only while ApplySettings runs; toggle and slider handlers check it so values loaded
    /// from the model are not sent back to the game.
    /// </summary>
    private bool applying;

    private int ContentWidth
    {
        get
        {
            // Never less than ScaleValue(120). Otherwise it is the panel width minus
            // contentPanel.aK().a() and ScaleValue(4); e.g. with ScaleValue returning its input, a
            // width of 400 and a value of 17 give 379.
            return Math.Max(ScaleValue(120), contentPanel.D().Width - contentPanel.aK().a() - ScaleValue(4));
        }
    }

    private void RelayoutControls()
    {
        int width = ContentWidth;
        contentPanel.al();
        // The finally makes the aM call pair with the al call above even if resizing a child
        // throws.
        try
        {
            foreach (ControlBase child in contentPanel.a)
            {
                if (child is ActionButton button)
                {
                    button.b(width);
                    continue;
                }
                // Only labels whose S().Width is positive are re-sized; AddNote sets such a size,
                // while AddHeader does not, so headers keep their own sizing.
                if (child is TextLabel label && label.S().Width > 0)
                {
                    label.C(new Size(width, 0));
                }
            }
            foreach (ValueTuple<CheckControl, SliderBar, TextLabel> row in sliderRows)
            {
                (CheckControl container, SliderBar slider, TextLabel valueLabel) = row;
                container.b(width);
                slider.b(width);
                // Re-pins the value label to the row's right edge: with width 300 and af() 40 the
                // label sits at x 260.
                valueLabel.a(new Point(width - valueLabel.af(), 0));
            }
            foreach (ControlBase link in linksPanel.a)
            {
                if (link is ActionButton linkButton)
                {
                    linkButton.b(width);
                }
            }
        }
        finally
        {
            contentPanel.aM();
        }
    }

    /// <summary>
    /// Headers are never stored in any dictionary, so ApplySettings and RelayoutControls do not
    /// touch them after creation.
    /// </summary>
    private void AddHeader(string text)
    {
        ControlBase.ChildCollection children = contentPanel.a;
        TextLabel header = new TextLabel();
        header.D = text;
        header.a(Color.FromArgb(222, 238, 246));
        header.c = new Font("맑은 고딕", 10f, FontFamilyKind.a, ImageAttributes.b, (byte)129);
        header.e(true);
        header.a(new Padding(ScaleValue(2), ScaleValue(14), 0, ScaleValue(4)));
        children.A(header);
    }

    private void AddNote(string text, bool small = false)
    {
        ControlBase.ChildCollection children = contentPanel.a;
        TextLabel note = new TextLabel();
        note.D = text;
        note.a(Color.FromArgb(185, 198, 214));
        note.c = new Font("맑은 고딕", small ? 8f : 9f, FontFamilyKind.A, ImageAttributes.b, (byte)0);
        note.e(true);
        note.C(new Size(ContentWidth, 0));
        note.a(new Padding(ScaleValue(2), ScaleValue(1), 0, ScaleValue(1)));
        children.A(note);
    }

    private void AddToggle(string key, string text)
    {
        ToggleBox toggle = new ToggleBox();
        toggle.D = text;
        toggle.a(Color.White);
        toggle.e(true);
        toggle.c = new Font("맑은 고딕", 9.5f, FontFamilyKind.A, ImageAttributes.b, (byte)129);
        toggle.a(new Padding(ScaleValue(2), ScaleValue(6), 0, ScaleValue(6)));
        toggle.A(Theme.B());
        toggle.A(key);
        // The checked state is read when the event fires and captured, so the delegate passed to
        // RoomCommands.A uses that value even if it runs later.
        toggle.AddCheckedChanged(delegate
        {
            if (!applying)
            {
                bool isChecked = toggle.GetChecked();
                RoomCommands.A(delegate(MainGame game)
                {
                    game.ApplyToggleSetting(key, isChecked);
                });
            }
        });
        // A repeated key replaces the dictionary entry, but the earlier toggle stays on the panel
        // and no longer receives values from ApplySettings.
        toggles[key] = toggle;
        contentPanel.a.A(toggle);
    }

    private void AddSlider(string key, string text, int minimum, int maximum)
    {
        CheckControl container = new CheckControl();
        // Each row is 52 scaled units tall: the title at the top, the value label pinned to the
        // top right, and the bar below it from y 20 with height 30.
        container.A(new Size(ContentWidth, ScaleValue(52)));
        container.a(new Padding(ScaleValue(2), ScaleValue(2), 0, ScaleValue(2)));
        container.A(Color.FromArgb(37, 37, 37));
        CheckControl row = container;
        TextLabel title = new TextLabel();
        title.D = text;
        title.a(Color.White);
        title.c = new Font("맑은 고딕", 9.5f, FontFamilyKind.A, ImageAttributes.b, (byte)129);
        title.e(true);
        title.a(new Point(0, 0));
        TextLabel titleLabel = title;
        TextLabel value = new TextLabel();
        value.D = "";
        value.a(Color.FromArgb(150, 200, 230));
        value.c = new Font("맑은 고딕", 9f, FontFamilyKind.A, ImageAttributes.b, (byte)0);
        value.e(true);
        value.A(AnchorStyles.a | AnchorStyles.C);
        TextLabel valueLabel = value;
        SliderBar bar = new SliderBar();
        bar.SetMinimum(minimum);
        bar.SetMaximum(maximum);
        bar.SetOrientation(ScrollMode.A);
        bar.a(new Point(0, ScaleValue(20)));
        bar.A(new Size(ContentWidth, ScaleValue(30)));
        bar.e(false);
        bar.A(key);
        SliderBar slider = bar;
        slider.AddValueChanged(delegate
        {
            // The slider works in whole percent; the label shows e.g. "75%" and is re-aligned
            // because its text length changed.
            valueLabel.D = $"{slider.GetValue()}%";
            valueLabel.a(new Point(ContentWidth - valueLabel.af(), 0));
            if (!applying)
            {
                // Converts the percent back to a fraction for the game, e.g. 75 becomes 0.75,
                // matching SetSlider's multiply by 100.
                float num = (float)slider.GetValue() / 100f;
                RoomCommands.A(delegate(MainGame game)
                {
                    game.ApplySliderSetting(key, num);
                });
            }
        });
        row.a.A(titleLabel);
        row.a.A(valueLabel);
        row.a.A(slider);
        sliders[key] = slider;
        sliderLabels[key] = valueLabel;
        sliderRows.Add(new ValueTuple<CheckControl, SliderBar, TextLabel>(row, slider, valueLabel));
        contentPanel.a.A(row);
    }

    /// <summary>
    /// Returns the button so the caller can keep it in a field such as offStateButton or
    /// onStateButton; the click handler only invokes the given action.
    /// </summary>
    private ActionButton AddButton(string text, Action action)
    {
        ActionButton button = new ActionButton();
        button.D = text;
        button.A(new Size(ContentWidth, ScaleValue(34)));
        button.SetStyle(ImageSet.A);
        button.a(Color.White);
        button.A(Color.FromArgb(70, 70, 70));
        button.SetShowFrame(false);
        button.A(Theme.B());
        button.B(false);
        button.a(new Padding(ScaleValue(2), ScaleValue(4), 0, ScaleValue(4)));
        button.c = new Font("맑은 고딕", 9.5f, FontFamilyKind.A, ImageSet.A == ImageSet.A ? ImageAttributes.b : ImageAttributes.b, (byte)129);
        ActionButton result = button;
        ((InteractiveBase)result).GetBorderSettings().A(0);
        result.A(delegate
        {
            action();
        });
        contentPanel.a.A(result);
        return result;
    }

    /// <summary>
    /// The link buttons built in ApplySettings call this with "link" and their link string as the
    /// value.
    /// </summary>
    private static void SendCommand(string key, string value = "")
    {
        RoomCommands.A(delegate(MainGame game)
        {
            game.RunMenuCommand(key, value);
        });
    }

    public void ApplySettings(SettingsModel settings)
    {
        // The try/finally clears applying even if a setter throws, so later user changes are not
        // silently dropped.
        applying = true;
        try
        {
            SetToggle("music", settings.a());
            SetToggle("sfx", settings.B());
            SetToggle("notify", settings.b());
            SetToggle("pushAd", settings.C());
            SetToggle("pushNight", settings.c());
            // A display scale of zero or less means automatic: the auto toggle is checked, the
            // slider keeps its last value, and the slider's g call receives false.
            SetToggle("displayAuto", settings.F() <= 0f);
            if (settings.F() > 0f)
            {
                SetSlider("displayScale", settings.F());
            }
            if (sliders.TryGetValue("displayScale", out var value))
            {
                value.g(settings.F() > 0f);
            }
            SetSlider("uiScale", settings.D());
            SetSlider("bgmVol", settings.d());
            SetSlider("sfxVol", settings.E());
            SetSlider("chatOpacity", settings.e());
            SetToggle("broadcastMusic", settings.f());
            SetToggle("micOff", settings.G());
            SetToggle("voiceHidden", settings.g());
            SetToggle("photoHidden", settings.H());
            SetToggle("mirror", settings.h());
            SetToggle("classicUi", settings.I());
            SetToggle("photoFrame", settings.i());
            SetToggle("autoTranslate", settings.J());
            SetToggle("screenFx", settings.j());
            SetToggle("rememberPanelPos", settings.K());
            SetToggle("hideTitleBar", settings.ibt());
            SetToggle("otherMagicSfx", settings.L());
            // The two buttons always receive opposite values from the same flag, so exactly one of
            // them gets true.
            offStateButton.f(!settings.l());
            onStateButton.f(settings.l());
            versionLabel.D = "v" + settings.M();
            // The link buttons are rebuilt only when the count or any title differs. Only titles
            // are compared, so a change limited to a link value leaves the existing buttons and
            // their captured links in place.
            bool unchanged = linksPanel.a.Count == settings.a.Count;
            if (unchanged)
            {
                for (int i = 0; i < settings.a.Count; i++)
                {
                    if (linksPanel.a.A(i).D != settings.a[i].Item1)
                    {
                        unchanged = false;
                        break;
                    }
                }
            }
            if (!unchanged)
            {
                // Old link buttons are disposed through DisposeAll before the new ones are added.
                CollectionExtensions2.DisposeAll(linksPanel.a);
                foreach (var (title, link) in settings.a)
                {
                    ActionButton button = new ActionButton();
                    button.D = title;
                    button.A(new Size(ContentWidth, ScaleValue(34)));
                    button.SetStyle(ImageSet.A);
                    button.a(Color.White);
                    button.A(Color.FromArgb(70, 70, 70));
                    button.SetShowFrame(false);
                    button.A(Theme.B());
                    button.B(false);
                    button.a(new Padding(ScaleValue(2), ScaleValue(4), 0, ScaleValue(4)));
                    button.c = new Font("맑은 고딕", 9.5f, FontFamilyKind.A, ImageAttributes.b, (byte)129);
                    ActionButton linkButton = button;
                    ((InteractiveBase)linkButton).GetBorderSettings().A(0);
                    // Each closure captures its own link from the deconstructed tuple, so every
                    // button sends the link it was built with.
                    EventHandler onClick = delegate
                    {
                        SendCommand("link", link);
                    };
                    linkButton.A(onClick);
                    linksPanel.a.A(linkButton);
                }
            }
        }
        finally
        {
            applying = false;
        }
    }

    private void HandleResize(object sender, EventArgs e)
    {
        RelayoutControls();
    }

    private void SetToggle(string key, bool isChecked)
    {
        // Writes only on a real change, so a matching value does not trigger the CheckedChanged
        // handler at all.
        if (toggles.TryGetValue(key, out ToggleBox toggle) && toggle.GetChecked() != isChecked)
        {
            toggle.SetChecked(isChecked);
        }
    }

    private void SetSlider(string key, float value)
    {
        if (!sliders.TryGetValue(key, out var slider))
        {
            return;
        }
        // Turns the model's fraction into a clamped percent, e.g. 1.234 gives 123, and with a
        // maximum of 100 it becomes 100. Any ValueChanged handler that SetValue runs during
        // ApplySettings sees applying set and sends nothing.
        int num = Math.Clamp((int)MathF.Round(value * 100f), slider.GetMinimum(), slider.GetMaximum());
        if (slider.GetValue() != num)
        {
            slider.SetValue(num);
        }
        else
        {
            // When the value is already equal, SetValue is skipped, so the label is written here;
            // this fills in the empty label a slider starts with when the model matches its
            // initial value.
            sliderLabels[key].D = $"{num}%";
        }
    }
}
