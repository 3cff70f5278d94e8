/*
 * A modal popup that lists bus destinations as clickable picture cards and sends the chosen number
 * to the game. SetItems rebuilds the cards and resizes the window from the item count. Each card
 * starts an async image load that prefers a local file and otherwise downloads the number plus
 * ".jpg" from a base address, caching the result per number in _images. A click on any part of a
 * card enqueues the number as text input and hides the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using Apartments.Models;
using App;
using App.Panels;
using App.Scrolling;
using Canvas;
using Controls;
using Launcher;

namespace Views;

[SupportedOSPlatform("windows")]
internal sealed class BusSelectionForm : ModalPopup
{
    private static readonly string BusImageBaseUrl = global::Canvas.MainGame.SiteUrl("https://bus-images.example/client/bus/");
    /// <summary>
    /// One shared client for every form; a request past 10 seconds throws, and LoadImage treats
    /// that like any other failed load.
    /// </summary>
    private static readonly HttpClient BusImageClient = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };
    private readonly FlowPanel _resultPanel;
    /// <summary>
    /// Keyed by bus number; a failed load is stored as null, so that number is not retried while
    /// this form lives.
    /// </summary>
    private readonly Dictionary<string, FontSource> _images;
    private List<BusDest> _items;

    public BusSelectionForm()
    {
        this.Text = "버스";
        this._images = new Dictionary<string, FontSource>();
        this._items = new List<BusDest>();
        this._resultPanel = new FlowPanel();
        this._resultPanel.SetCanSelect(true);
        ((Control2)this._resultPanel).SetMargin(LayoutFlags.Left | LayoutFlags.Right | LayoutFlags.Top | LayoutFlags.Bottom);
        ((Control2)this._resultPanel).SetMargin(Color.FromArgb(30, 30, 30));
        // The panel starts as large as the client area, so its anchors keep it filling the window as UpdateSize resizes it.
        ((Control2)this._resultPanel).SetMargin(this.GetClientSize());
        this.Controls.Add(this._resultPanel);
        // A count of 0 is clamped to 1 in UpdateSize, so the empty form is sized for one card.
        this.UpdateSize(0);
    }

    public void SetItems(List<BusDest> items)
    {
        this._items = items;
        this._resultPanel.SuspendLayout();
        // Old cards are cleared before new ones are added, and the suspend/resume pair batches the
        // layout work.
        this._resultPanel.Controls.DisposeAll();
        foreach (BusDest item in items)
        {
            this._resultPanel.Controls.Add(this.CreateCard(item));
        }
        this._resultPanel.ResumeLayout();
        this.UpdateSize(items.Count);
    }

    private void UpdateSize(int itemCount)
    {
        // A cell is a 113×98 card plus its 3-pixel margin on each side: 119×104 at scale 1.
        int width = this.Scale(113) + this.Scale(3) * 2;
        int height = this.Scale(98) + this.Scale(3) * 2;
        int paddingX = this._resultPanel.GetMargin().Horizontal;
        int paddingY = this._resultPanel.GetMargin().Vertical;
        int maxHeight = (int)(Screen.FromControl(this).WorkingArea().Height * 0.8) - this.GetDefaultBackColor();
        int count = Math.Max(1, itemCount);
        // At most 5 columns to start: 12 items give 5 columns and 3 rows, 2 items give 2 columns
        // and 1 row.
        int columns = Math.Min(5, count);
        int rows = (count + columns - 1) / columns;
        // Widens the grid until it fits in maxHeight: with 12 items and 3 rows too tall, 6 columns
        // give 2 rows; it stops at 8 columns.
        while (paddingY + (rows * height) > maxHeight && columns < 8)
        {
            columns++;
            rows = (count + columns - 1) / columns;
        }
        int width2 = paddingX + (columns * width) + this.Scale(2);
        int height2 = paddingY + (rows * height) + this.Scale(2);
        // If 8 columns are still too tall, the height is capped and the width grows by
        // Metrics.Gap() to leave room beside the scrolling panel.
        bool scroll = height2 > maxHeight;
        if (scroll)
        {
            height2 = maxHeight; width2 += Metrics.Gap();
        }
        this._resultPanel.SetCanSelect(scroll);
        // Resizes only on a real change.
        if (this.GetClientSize() != new System.Drawing.Size(width2, height2))
        {
            this.SetClientSize(width2, height2);
        }
    }

    private BorderedPanel CreateCard(BusDest item)
    {
        BorderedPanel card = new BorderedPanel();
        card.SetMargin(this.ScaleSize(113, 98));
        card.SetMargin(Color.FromArgb(37, 37, 37));
        card.SetPadding(new Thickness(this.Scale(3)));
        card.SetMargin(new Thickness(this.Scale(3)));
        card.SetMargin((object)item.GetNum());
        BorderedPanel inner = new BorderedPanel();
        inner.SetMargin(this.ScaleSize(107, 92));
        inner.SetMargin(Color.FromArgb(55, 55, 55));
        inner.SetPadding(this.ScalePoint(3, 3));
        inner.SetMargin(Cursors.PointingHand());
        inner.SetMargin((object)item.GetNum());
        PictureBox image = new PictureBox();
        image.SetMargin(this.ScaleSize(107, 92));
        image.SetPadding(new Point(0, 0));
        image.SetMargin(SizeMode.Zoom);
        image.SetMargin((object)item.GetNum());
        image.SetMargin(Cursors.PointingHand());
        image.SetMargin(Color.FromArgb(55, 55, 55));
        Label label = new Label();
        label.Text = item.GetName();
        label.SetPadding(Color.White);
        label.SetMargin(Color.FromArgb(120, 0, 0, 0));
        label.Font = new FontSpec("맑은 고딕", 9f, App.GraphicsUnit.Point, App.FontStyle.Bold, (byte)129);
        label.AutoSize(Behavior.Float);
        label.SetMargin(this.ScaleSize(107, 26));
        label.SetPadding(this.ScalePoint(0, 66));
        label.SetMargin((object)item.GetNum());
        label.SetMargin(Cursors.PointingHand());
        inner.Controls.Add(image);
        image.Controls.Add(label);
        label.BringToFront();
        card.Controls.Add(inner);
        // Green while a mouse button is held on the card, back to the normal colour on release.
        void SetHighlight(bool highlighted)
        {
            card.SetMargin(highlighted ? Color.FromArgb(76, 175, 80) : Color.FromArgb(37, 37, 37));
        }
        EventHandler onClick = (sender, e) => this.SelectBus(item.GetNum());
        EventHandler onEnter = (sender, e) => SetHighlight(true);
        EventHandler onLeave = (sender, e) => SetHighlight(false);
        // The four layered controls share the same handlers, so pressing or clicking the image or
        // label acts like the card.
        foreach (Control2 control in new Control2[]
        {
            card, inner, image, label
        })
        {
            control.SetMargin(onClick);
            control.AddMouseDown(onEnter);
            control.AddMouseUp(onLeave);
        }
        // LoadImage is fire-and-forget, so the card is returned before its picture arrives.
        this.LoadImage(item, image, label);
        return card;
    }

    private async void LoadImage(BusDest item, PictureBox pictureBox, Label label)
    {
        // Every exception is swallowed here, because one escaping an async void method is rethrown
        // on the UI context.
        try
        {
            FontSource source;
            // A cached entry, even a null from an earlier failure, skips loading.
            if (!this._images.TryGetValue(item.GetNum(), out source))
            {
                source = null;
                // A local file is used only when its path is set and exists; otherwise the image
                // is downloaded.
                if (!string.IsNullOrEmpty(item.LocalImage) && File.Exists(item.LocalImage))
                {
                    using (FileStream stream = File.OpenRead(item.LocalImage))
                    {
                        source = FontSource.FromStream(stream);
                    }
                }
                else
                {
                    try
                    {
                        using (MemoryStream stream2 = new MemoryStream(await BusSelectionForm.BusImageClient.GetByteArrayAsync(BusImageBaseUrl + item.GetNum() + ".jpg")))
                        {
                            source = FontSource.FromStream(stream2);
                        }
                    }
                    catch
                    {
                        // A failed download or decode is stored as null below, like a missing
                        // image.
                        source = null;
                    }
                }
                this._images[item.GetNum()] = source;
            }
            if (!pictureBox.GetResizeEnabled())
            {
                if (source != null)
                {
                    pictureBox.SetMargin(source);
                }
                else
                {
                    // With no image, the label takes the picture box's full size at its top-left
                    // with a transparent back, so the name fills the card.
                    label.SetMargin(pictureBox.GetSize());
                    label.SetPadding(new Point(0, 0));
                    label.SetMargin(Color.Transparent);
                }
            }
        }
        catch
        {
        }
    }

    private void SelectBus(string busId)
    {
        // The form is hidden rather than closed, so SetItems can fill it again later.
        ClassicWindowHost.EnqueueUiAction(host => host.SubmitText(busId));
        this.Hide();
    }
}
