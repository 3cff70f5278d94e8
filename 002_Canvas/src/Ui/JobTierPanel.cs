/*
 * A fixed-size window lets the user pick one of three job tiers and lists tiles for the selected
 * tier. ApplySnapshot takes a JobChangeSnapshot, adds its new icons to a bitmap cache that keeps
 * growing across snapshots, stores the snapshot and sets the tier. Then it recolors the tier
 * buttons and rebuilds the tiles. A user tier change follows the same repaint path and also posts
 * the new column count to the game.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using App.Layout;
using Client;
using Bitmap = Imaging.Bitmap;
using Codes;
using Imaging;
using Models;
using Widgets;

namespace Ui;

[SupportedOSPlatform("windows")]
internal sealed partial class JobTierPanel : ResizableWindow
{
    private const int WindowWidth = 500;
    private const int WindowHeight = 366;
    private const int ListWidth = 466;
    private const int RowHeight = 85;

    private readonly Dictionary<string, Bitmap?> _images;
    private readonly ActionButton[] _tierButtons;
    private readonly ClientPanel _listPanel;
    private readonly ActionButton _closeButton;
    private JobChangeSnapshot _snapshot;
    private int _selectedTier;

    private ActionButton CreateButton(string text, int x, int y, int width, int height, Color backColor, Action onClick)
    {
        ActionButton button = new ActionButton();
        button.Text = text;
        button.Location = ScalePoint(x, y);
        button.Size = ScaleSize(width, height);
        button.SetStyle(ImageSet.Flat);
        button.ForeColor = Color.White;
        button.BackColor = backColor;
        button.UseVisualStyleBackColor = false;
        button.Cursor = Theme.GetHandCursor();
        button.TabStop = false;
        button.Font = new App.Layout.Font("맑은 고딕", 9f, App.Layout.FontStyle.Regular, ImageAttributes.Point, 129);
        button.GetBorderSettings().BorderSize = 0;
        button.Click += (sender, e) => onClick();
        return button;
    }

    /// <summary>
    /// Copies each row separately because the locked bitmap's row pitch (data.Mode) can differ from
    /// the packed source width of Width*4 bytes. The finally block unlocks the bitmap even if a
    /// copy throws.
    /// </summary>
    private static Bitmap ToBitmap(IconPixels pixels)
    {
        Bitmap bitmap = new Bitmap(pixels.Width, pixels.Height, PixelLayout.Bgra32);
        FilterOptions data = bitmap.LockBits(new Rectangle(0, 0, pixels.Width, pixels.Height), LockMode.WriteOnly, PixelLayout.Bgra32);
        try
        {
            int rowBytes = pixels.Width * 4;
            for (int row = 0; row < pixels.Height; row++)
            {
                Marshal.Copy(pixels.Bgra, row * rowBytes, data.Handle + row * data.Mode, rowBytes);
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        return bitmap;
    }

    public void ApplySnapshot(JobChangeSnapshot snapshot)
    {
        foreach (KeyValuePair<string, IconPixels?> entry in snapshot.NewImages)
        {
            if (!_images.ContainsKey(entry.Key))
            {
                // A null pixel entry is cached as null, so the key still counts as seen.
                _images[entry.Key] = entry.Value == null ? null : ToBitmap(entry.Value);
            }
        }
        _snapshot = snapshot;
        // Out-of-range tiers are pulled into range, so 0 becomes 1 and 5 becomes 3.
        _selectedTier = Math.Clamp(snapshot.Tier, 1, 3);
        UpdateTierButtons();
        RebuildTiles();
    }

    private void SelectTier(int tier)
    {
        // Reselecting the current tier returns early, so it triggers no rebuild and no repeated
        // post to the game.
        if (_selectedTier == tier)
        {
            return;
        }
        _selectedTier = tier;
        UpdateTierButtons();
        RebuildTiles();
        GameActions.Post(game => game.SetColumnCount(tier));
    }

    private void UpdateTierButtons()
    {
        for (int tier = 1; tier <= 3; tier++)
        {
            // The buttons array is 0-based, so tier 1 maps to index 0. The selected tier gets the
            // lighter gray (80) and the others get 50.
            _tierButtons[tier - 1].BackColor = _selectedTier == tier ? Color.FromArgb(80, 80, 80) : Color.FromArgb(50, 50, 50);
        }
    }

    private void OnCloseClicked()
    {
        Close();
    }
}
