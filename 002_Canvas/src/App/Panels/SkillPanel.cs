/*
 * Builds a skill panel with a scrolling list of skill rows above an editor that is hidden until a
 * skill needing input is chosen. ApplySnapshot rebuilds the rows and starts one icon download per
 * row. A row click goes to SelectSkill, which either queues a bridge action through
 * ClassicWindowHost.EnqueueUiAction at once or opens the editor for that skill. ApplySelection
 * later turns the editor's contents into one text value and queues ApplyTextSetting. The chosen
 * skill is kept in currentSkill, which SelectSkill sets and ResetEditor clears, so ApplySelection
 * does nothing while the editor is closed. Icons are cached in a static dictionary shared by all
 * instances, and dark pixels are turned white.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Apartments.Models;
using App.Scrolling;
using Canvas;
using Controls;
using Launcher;

namespace App.Panels;

[SupportedOSPlatform("windows")]
internal sealed class SkillPanel : PanelBase
{
    /// <summary>
    /// LoadSkillImage appends the skill's image name here, adding ".png" when the name has no image
    /// extension.
    /// </summary>
    private static readonly string SkillImageBaseUrl = global::Canvas.MainGame.SiteUrl("https://game-host.example/client/skill/");

    // 스킬 이미지 출력용 HttpClient.
    private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Keyed by image name. Failed downloads are stored as null, so a broken name is not requested
    /// again for the life of the process.
    /// </summary>
    private static readonly Dictionary<string, FontSource> imageCache = new Dictionary<string, FontSource>();

    private readonly TextLabel titleLabel;
    private readonly FlowPanel skillList;
    private readonly BorderedPanel editPanel;
    private readonly TextLabel editTitleLabel;
    private readonly CharacterTextField valueField;
    private readonly DropDownBox optionBox;
    private readonly NumberBox levelBox;
    private readonly ImageButton applyButton;
    private readonly ImageButton cancelButton;
    private readonly ImageButton closeButton;
    /// <summary>
    /// Null whenever the editor is closed; ApplySelection returns immediately in that state.
    /// </summary>
    private SkillRow currentSkill;

    /// <summary>Skill list above an editor that opens for one skill: a text value, or an option and a level (target type 4).</summary>
    public SkillPanel()
    {
        // Layout in unscaled units: the list spans y 34–284, the editor y 290–390 and the close
        // button y 396–424, which with an 8-unit bottom margin gives the 432-unit client height.
        Text = "능력";
        titleLabel = new TextLabel { Text = "능력" };
        titleLabel.SetPadding(ScalePoint(10, 8));
        titleLabel.SetMargin(ScaleSize(300, 22));
        titleLabel.SetPadding(System.Drawing.Color.White);
        skillList = new FlowPanel();
        skillList.SetMargin(Density.Regular);
        ((ScrollViewport)skillList).SetCanSelect(true);
        ((Control2)skillList).SetPadding(ScalePoint(8, 34));
        ((Control2)skillList).SetMargin(ScaleSize(304, 250));
        ((Control2)skillList).SetMargin(System.Drawing.Color.FromArgb(30, 30, 30));
        editPanel = new BorderedPanel();
        ((Control2)editPanel).SetPadding(ScalePoint(8, 290));
        ((Control2)editPanel).SetMargin(ScaleSize(304, 100));
        ((Control2)editPanel).SetMargin(System.Drawing.Color.FromArgb(45, 45, 45));
        editTitleLabel = new TextLabel();
        editTitleLabel.SetPadding(ScalePoint(8, 6));
        editTitleLabel.SetMargin(ScaleSize(288, 20));
        editTitleLabel.SetPadding(System.Drawing.Color.White);
        valueField = new CharacterTextField();
        valueField.SetPadding(ScalePoint(8, 30));
        valueField.SetMargin(ScaleSize(288, 24));
        valueField.AddKeyDown(OnValueKeyDown);
        optionBox = new DropDownBox();
        optionBox.SetPadding(ScalePoint(8, 30));
        optionBox.SetMargin(ScaleSize(200, 24));
        levelBox = new NumberBox();
        levelBox.SetPadding(ScalePoint(216, 30));
        levelBox.SetMargin(ScaleSize(80, 24));
        applyButton = CreateButton("적용", 8, 62, 140, System.Drawing.Color.FromArgb(76, 175, 80), ApplySelection);
        cancelButton = CreateButton("취소", 156, 62, 140, System.Drawing.Color.FromArgb(70, 70, 70), ResetEditor);
        // The editor controls are children of editPanel, so hiding or showing editPanel hides or
        // shows all of them together.
        foreach (Control2 c in new Control2[] { editTitleLabel, valueField, optionBox, levelBox, applyButton, cancelButton })
            ((Control2)editPanel).Controls.Add(c);
        closeButton = CreateButton("닫기", 8, 396, 304, System.Drawing.Color.FromArgb(70, 70, 70), Hide);
        foreach (Control2 c in new Control2[] { titleLabel, skillList, editPanel, closeButton })
            Controls.Add(c);
        SetMargin(System.Drawing.Color.FromArgb(37, 37, 37));
        // Called last so the panel starts with the editor hidden, the value field visible, and the
        // option and level boxes hidden.
        ResetEditor();
        SetClientSize(ScaleValue(320), ScaleValue(432));
    }

    /// <summary>One row per skill (icon, then name · rank stage · stamina), greyed when it can't be used; a click picks it.</summary>
    public void ApplySnapshot(AbilitySnapshot snapshot)
    {
        // The format groups thousands; for example, stamina 12345 is shown as "12,345".
        titleLabel.Text = snapshot.HasSkills ? string.Format("능력   체력 {0:#,##0}", snapshot.Stamina) : "불러오는 중...";
        skillList.SuspendLayout();
        // The old rows and icons go through DisposeAll before new ones are added, all inside
        // Suspend/ResumeLayout, so each snapshot rebuilds the list.
        skillList.Controls.DisposeAll();
        foreach (SkillRow skill in snapshot.Skills)
        {
            PictureBox icon = new PictureBox();
            icon.SetMargin(ScaleSize(28, 28));
            icon.SetMargin(SizeMode.Zoom);
            // Example: name "A", grade "B", level 3 and stamina 10 give "A · B3단계 · 체력10". Each
            // row captures its own skill for the click.
            ImageButton row = CreateButton(string.Format("{0} · {1}{2}단계 · 체력{3}{4}", skill.Name, skill.Grade, skill.ExpLevel, skill.Stamina, ""), 0, 0, 264, System.Drawing.Color.FromArgb(55, 55, 55), () => SelectSkill(skill));
            // Unusable rows are only recoloured; they stay clickable, and SelectSkill handles
            // them.
            if (!skill.CanUse) row.SetPadding(System.Drawing.Color.FromArgb(96, 104, 120));
            skillList.Controls.Add(icon);
            skillList.Controls.Add(row);
            // Not awaited: the rows appear first and each icon is filled in when its download
            // finishes.
            LoadSkillImage(skill.Img, icon);
        }
        skillList.ResumeLayout();
    }

    /// <summary>As the HUD list: an unusable skill makes the game tell its requirement, one without a target is used at once,
    /// the others open the editor (a colour picks through the colour dialog, weather takes an option and a level).</summary>
    private void SelectSkill(SkillRow skill)
    {
        // The id is copied into a local so the queued lambda captures only the string.
        string id = skill.Id;
        // The CanUse check comes first, so an unusable skill never opens the editor, whatever its
        // target type.
        if (!skill.CanUse) { ClassicWindowHost.EnqueueUiAction(bridge => bridge.TriggerSetting(id)); return; }
        if (skill.TargetType == 0) { ClassicWindowHost.EnqueueUiAction(bridge => bridge.ApplyTextSetting(id, "")); return; }
        // ResetEditor nulls currentSkill, so it must run before currentSkill is assigned.
        ResetEditor();
        currentSkill = skill;
        editTitleLabel.Text = skill.Name;
        if (skill.TargetType == 4)
        {
            valueField.SetVisible(false);
            optionBox.DefaultFont.Clear();
            optionBox.DefaultFont.AppendItems(new List<object>(skill.Options).ToArray());
            // SetWidth gets 0 when there are options and -1 when the list is empty.
            optionBox.SetWidth(skill.Options.Count > 0 ? 0 : -1);
            levelBox.Text = "30";
            optionBox.SetVisible(true);
            levelBox.SetVisible(true);
        }
        else valueField.Text = skill.TargetType == 3 ? "FF4040" : "";
        editPanel.SetVisible(true);
        // PickColor runs after the editor is shown and reads the prefilled field text.
        if (skill.TargetType == 3) PickColor();
    }

    private ImageButton CreateButton(string text, int x, int y, int width, System.Drawing.Color backColor, Action onClick)
    {
        ImageButton button = new ImageButton();
        button.Text = text;
        button.SetPadding(this.ScalePoint(x, y));
        // The height is fixed at 28 units before scaling for every button made here.
        button.SetMargin(this.ScaleSize(width, 28));
        button.SetFlatStyle(Phase.Init);
        button.SetPadding(System.Drawing.Color.White);
        button.SetMargin(backColor);
        button.SetUseVisualStyleBackColor(false);
        button.SetMargin(Cursors.PointingHand());
        button.SetCanSelect(false);
        button.Font = new FontSpec("맑은 고딕", 9f, GraphicsUnit.Point, FontStyle.Regular, (byte)129);
        button.FlatAppearance().SetBorderSize(0);
        button.SetMargin(new EventHandler((s, e) => onClick()));
        return button;
    }

    private async void LoadSkillImage(string skillName, PictureBox target)
    {
        // A null or empty image name leaves the icon blank without touching the cache.
        if (string.IsNullOrEmpty(skillName)) return;
        try
        {
            FontSource image;
            if (!imageCache.TryGetValue(skillName, out image))
            {
                image = null;
                try
                {
                    // Example: "fire" is requested as "fire.png", while "fire.JPG" is requested
                    // unchanged, because the extension check ignores case.
                    string url = SkillImageBaseUrl + skillName + (skillName.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || skillName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ? "" : ".png");
                    byte[] data = await httpClient.GetByteArrayAsync(url);
                    using (MemoryStream stream = new MemoryStream(data))
                    using (PixelBitmap bitmap = new PixelBitmap(stream))
                    {
                        image = CreateWhitenedCopy(bitmap);
                    }
                }
                catch
                {
                    image = null;
                }
                // Stored even when null. The next request for the same name then skips the
                // download and leaves the icon blank.
                imageCache[skillName] = image;
            }
            // The icon is set only when target.GetResizeEnabled() is false and an image exists.
            if (!target.GetResizeEnabled() && image != null)
            {
                target.SetMargin(image);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// 픽셀 조작을 통해 RGB 각 성분이 50 이하인 불투명 픽셀을 흰색(255,255,255)으로 변경함.
    /// </summary>
    private static PixelBitmap CreateWhitenedCopy(PixelBitmap source)
    {
        // The source is drawn onto a fresh bitmap in Palette.Primary, so the loop below can read
        // four bytes per pixel.
        PixelBitmap copy = new PixelBitmap(source.Width(), source.Height(), Palette.Primary);
        using (Graphics2 graphics = Graphics2.FromImage(copy))
        {
            graphics.DrawImage(source, 0, 0, source.Width(), source.Height());
        }
        BitmapLockData lockData = copy.LockPixels(new System.Drawing.Rectangle(0, 0, copy.Width(), copy.Height()), Quality.High, Palette.Primary);
        try
        {
            // For example, a 32-pixel-wide image gives 128 bytes per row. Row starts use Stride
            // rather than rowLength, because the locked rows may be padded.
            int rowLength = copy.Width() * 4;
            byte[] row = new byte[rowLength];
            for (int i = 0; i < copy.Height(); i++)
            {
                nint rowPointer = lockData.Scan0() + i * lockData.Stride();
                // Each row is copied into a managed buffer, edited, and copied back.
                Marshal.Copy(rowPointer, row, 0, rowLength);
                for (int j = 0; j < rowLength; j += 4)
                {
                    // Byte j+3 must be nonzero and bytes j..j+2 all 50 or less. A pixel 20/30/40
                    // becomes white, but 20/30/60 is kept, and so is any pixel whose byte j+3 is
                    // 0.
                    if (row[j + 3] != 0 && row[j] <= 50 && row[j + 1] <= 50 && row[j + 2] <= 50)
                    {
                        row[j] = (row[j + 1] = (row[j + 2] = byte.MaxValue));
                    }
                }
                Marshal.Copy(row, 0, rowPointer, rowLength);
            }
        }
        finally
        {
            // Unlocking happens in finally, so the copy is released even if a row copy throws.
            copy.Unlock(lockData);
        }
        // The caller owns the returned copy. The source bitmap is disposed by the caller's using
        // block.
        return copy;
    }

    private void PickColor()
    {
        DisplayOptions options = new DisplayOptions();
        options.ShowHeader = true;
        using (DisplayOptions dialog = options)
        {
            try
            {
                // The field text is read as "#" plus hex, for example "#FF4040". Text that cannot
                // be parsed leaves the dialog's colour as it was, because the exception is
                // swallowed.
                dialog.HighlightColor = System.Drawing.ColorTranslator.FromHtml("#" + this.valueField.Text.Trim());
            }
            catch
            {
            }
            // The field is rewritten only when the dialog returns ItemState.Loading. Red 255,
            // green 64, blue 64 becomes "FF4040", and alpha is dropped.
            if (ControlCapture.CaptureControlWithHost(dialog, this) == ItemState.Loading)
            {
                CharacterTextField field = this.valueField;
                field.Text = $"{dialog.HighlightColor.R:X2}{dialog.HighlightColor.G:X2}{dialog.HighlightColor.B:X2}";
            }
        }
    }

    private void ApplySelection()
    {
        if (this.currentSkill == null)
        {
            return;
        }
        if (this.currentSkill.TargetType == 4)
        {
            int index = this.optionBox.SelectedIndex();
            // Returns silently when nothing is chosen (index -1) or the index is outside the
            // option list.
            if (index < 0 || index >= this.currentSkill.Options.Count)
            {
                return;
            }
            // Example: option "Rain" with level 30 gives "Rain|30"; the level is cast to int
            // first. This path returns without ResetEditor, so the editor stays open.
            string value = this.currentSkill.Options[index] + "|" + ((int)this.levelBox.Value()).ToString();
            string skillId = this.currentSkill.Id;
            ClassicWindowHost.EnqueueUiAction(bridge => bridge.ApplyTextSetting(skillId, value));
            return;
        }
        string text = this.valueField.Text.Trim();
        // Whitespace-only input keeps the editor open and moves focus back to the field.
        if (text.Length == 0)
        {
            this.valueField.Focus();
            return;
        }
        // The id is copied before queueing because ResetEditor below nulls currentSkill, possibly
        // before the queued action runs.
        string id = this.currentSkill.Id;
        ClassicWindowHost.EnqueueUiAction(bridge => bridge.ApplyTextSetting(id, text));
        this.ResetEditor();
    }

    private void ResetEditor()
    {
        this.currentSkill = null;
        this.editPanel.SetVisible(false);
        // Also restores the default layout: the value field is shown and the option and level
        // boxes are hidden.
        this.valueField.ClearText();
        this.valueField.SetVisible(true);
        DropDownBox box = this.optionBox;
        this.levelBox.SetVisible(false);
        box.SetVisible(false);
    }

    private void OnValueKeyDown(object sender, MouseArgs2 e)
    {
        if (e.KeyCode == RootControl.Enter)
        {
            // Suppression is set before ApplySelection so Enter does not reach the field as a
            // keystroke even if applying returns early.
            e.SuppressKeyPress = true;
            this.ApplySelection();
        }
    }
}
