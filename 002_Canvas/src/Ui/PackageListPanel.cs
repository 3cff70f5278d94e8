/*
 * Fills a resizable window with one clickable tile per bus destination and sizes the window to fit
 * the tiles. LoadPackages rebuilds the tiles, CreatePackageCell builds each tile and starts its
 * image load without waiting for it, and AdjustBoardSize chooses the column count and height.
 * Images come from a local file or a download and are cached per destination number. Clicking a
 * tile sends its number on and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using App.Layout;
using Client;
using Codes;
using Imaging;
using Input;
using Models;
using Widgets;

namespace Ui;

/// <summary>
/// 목적지 목록을 격자로 보여 준다. 각 셀은 이미지 + 이름 라벨이며, 셀을 누르면 번호를 게임에 넘기고 창을 닫는다.
/// </summary>
[SupportedOSPlatform("windows")]
sealed class PackageListPanel : ResizableWindow
{
    /// <summary>
    /// Static, so every panel shares one client. A download that runs past ten seconds fails, and
    /// the tile then falls back to showing only its name.
    /// </summary>
    static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

    const string ImageBaseUrl = "https://images.example/client/bus/";
    readonly ClientPanel Board;
    /// <summary>
    /// Keyed by destination number and kept for the panel's lifetime. A null value records a failed
    /// load, so that image is not requested again.
    /// </summary>
    readonly Dictionary<string, Bitmap?> ImageCache = [];
    List<BusDestination> Packages = [];

    public void LoadPackages(List<BusDestination> packages)
    {
        Packages = packages;
        Board.SuspendLayout();
        // Layout stays suspended while the old tiles are passed to DisposeAll and the new ones are
        // added, so it is resumed only once before the resize.
        CollectionExtensions2.DisposeAll(Board.Controls);
        foreach (BusDestination package in packages)
        {
            Board.Controls.Add(CreatePackageCell(package));
        }
        Board.ResumeLayout();
        AdjustBoardSize(packages.Count);
    }

    void AdjustBoardSize(int packageCount)
    {
        int cellWidth = ScaleValue(113) + ScaleValue(3) * 2;
        int cellHeight = ScaleValue(98) + ScaleValue(3) * 2;
        int paddingLeft = Board.GetPadding().Left;
        int paddingTop = Board.GetPadding().Top;
        // Each cell's size includes its 3-unit margin on both sides. The board may take at most
        // 80% of the screen's working area, minus the window's non-client height.
        int maxHeight = (int)(ScreenHelper.FromControl(this).WorkingArea.Height * 0.8) - GetNonClientHeight();
        // Clamped to 1 so that an empty list still gets one column and the ceiling division below
        // never divides by zero.
        int visibleCount = Math.Max(1, packageCount);
        int columns = Math.Min(5, visibleCount);

        // 레이아웃 구성
        int usedRows = (visibleCount + columns - 1) / columns;

        // Starts with at most five columns and adds columns, up to eight, while the rows are too
        // tall. For example, 23 tiles need 5 rows at 5 columns, 4 rows at 6 columns and 3 rows at
        // 8 columns.
        while (paddingTop + usedRows * cellHeight > maxHeight && columns < 8)
        {
            columns++;
            usedRows = (visibleCount + columns - 1) / columns;
        }

        int width = paddingLeft + columns * cellWidth + ScaleValue(2);
        int height = paddingTop + usedRows * cellHeight + ScaleValue(2);
        bool useScrollBar = height > maxHeight;

        // Still too tall at eight columns: the height is capped and the width grows by one scroll
        // bar so the bar does not cover the last column.
        if (useScrollBar)
        {
            height = maxHeight;
            width += Metrics.GetScrollBarWidth();
        }

        Board.SetAutoScroll(useScrollBar);

        if (GetContentSize() != new Size(width, height))
        {
            SetContentSize(width, height);
        }
    }

    CheckControl CreatePackageCell(BusDestination package)
    {
        CheckControl cell = new();
        cell.Size = ScaleSize(113, 98);
        cell.BackColor = Color.FromArgb(37, 37, 37);
        cell.Margin = new Padding(ScaleValue(3));
        cell.Padding = new Padding(ScaleValue(3));
        cell.Tag = package.GetNum();

        CheckControl frame = new();
        frame.Size = ScaleSize(107, 92);
        frame.BackColor = Color.FromArgb(55, 55, 55);
        frame.Location = ScalePoint(3, 3);
        frame.Cursor = Theme.Hand;
        frame.Tag = package.GetNum();

        ImageView image = new();
        image.Size = ScaleSize(107, 92);
        image.Location = new Point(0, 0);
        image.SetSizeMode(Level.Starting);
        image.Tag = package.GetNum();
        image.Cursor = Theme.Hand;
        image.BackColor = Color.FromArgb(55, 55, 55);

        TextLabel label = new();
        label.Text = package.GetName();
        label.ForeColor = Color.White;
        label.BackColor = Color.FromArgb(120, 0, 0, 0);
        label.Font = new App.Layout.Font("맑은 고딕", 9f, App.Layout.FontStyle.Regular, App.Layout.ImageAttributes.Point, 129);
        label.SetTextAlignment(App.Layout.ContentAlignment.MiddleCenter);
        label.Size = ScaleSize(107, 26);
        label.Location = ScalePoint(0, 66);
        label.Tag = package.GetNum();
        label.Cursor = Theme.Hand;

        frame.Controls.Add(image);
        // The label is parented to the image and covers its bottom strip, since y 66 plus height
        // 26 reaches the image's 92. Its background is translucent black.
        label.Parent = image;
        label.BringToFront();
        cell.Controls.Add(frame);

        void SetHighlight(bool highlighted) =>
            cell.BackColor = highlighted ? Color.FromArgb(76, 175, 80) : Color.FromArgb(37, 37, 37);

        // The handlers go on all four layers so that a click or hover anywhere on the tile acts
        // the same way. Only the outer cell changes colour.
        foreach (ControlBase control in new ControlBase[] { cell, frame, image, label })
        {
            control.Click += (_, _) => OpenDestination(package.GetNum());
            control.MouseEnter += (_, _) => SetHighlight(true);
            control.MouseLeave += (_, _) => SetHighlight(false);
        }

        LoadPackageImage(package, image, label);
        return cell;
    }

    async void LoadPackageImage(BusDestination package, ImageView image, TextLabel label)
    {
        try
        {
            if (!ImageCache.TryGetValue(package.GetNum(), out Bitmap? backgroundImage))
            {
                backgroundImage = null;
                if (package.LocalImage != null && File.Exists(package.LocalImage))
                {
                    using FileStream stream = File.OpenRead(package.LocalImage);
                    backgroundImage = Bitmap.FromStream(stream);
                }
                else
                {
                    try
                    {
                        byte[] bytes = await HttpClient.GetByteArrayAsync(
                            $"{ImageBaseUrl}{package.GetNum()}.jpg"
                        );
                        using MemoryStream stream = new(bytes);
                        backgroundImage = Bitmap.FromStream(stream);
                    }
                    catch
                    {
                        backgroundImage = null;
                    }
                }
                ImageCache[package.GetNum()] = backgroundImage;
            }

            // The await can resume after the tiles were rebuilt or the window was closed, so a
            // disposed view is left untouched.
            if (image.IsDisposed)
            {
                return;
            }
            if (backgroundImage != null)
            {
                image.SetImage(backgroundImage);
            }
            else
            {
                // With no image, the label grows to fill the whole tile and its background becomes
                // clear, leaving only the centred name.
                label.Size = image.Size;
                label.Location = new Point(0, 0);
                label.BackColor = Color.Transparent;
            }
        }
        catch
        {
        }
    }

    void OpenDestination(string num)
    {
        // The number is handed to DelegateScreen before the window closes.
        DelegateScreen.Post(game => game.NotifyMessage(num));
        Close();
    }
}
