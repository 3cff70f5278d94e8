using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using App.Layout;
using Client;
using Codes;
using Imaging;
using Input;
using Models;
using Widgets;

namespace Ui;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class SkillPanel : ResizableWindow
{
    /// <summary>
    /// Skill image codes are appended to this base address.
    /// </summary>
    private const String 기본주소 = "https://app.example/client/skill/";
    /// <summary>
    /// One client shared by every panel, so each image request reuses it and gives up after 10
    /// seconds.
    /// </summary>
    private static readonly HttpClient 공유_HTTP = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Shared across panels and keyed by image code. A failed download is stored as null.
    /// </summary>
    private static readonly Dictionary<string, Client.Bitmap> 회화_캐시 = new();
    private readonly TextLabel 제목_라벨;
    private readonly ClientPanel 내용_판;
    private readonly CheckControl 옵션_상자;
    private readonly TextLabel 안내_라벨;
    private readonly ClientTextInput 값_입력;
    private readonly ClientComboBox 항목_콤보;
    private readonly DecimalSpinner 수량;
    private readonly ActionButton 적용_단추;
    private readonly ActionButton 색_단추;
    private readonly ActionButton 닫기_단추;
    private ApartSelection 선택;

    private ActionButton 단추_만들기(String 내용, Int32 가로위치, Int32 세로위치, Int32 너비, Color 배경, Action 작업)
    {
        var 단추 = new ActionButton() { Text = 내용 };
        단추.SetLocation(this.ScalePoint(가로위치, 세로위치));
        단추.SetSize(this.ScaleSize(너비, 28));
        단추.SetStyle(ImageSet.Flat);
        단추.SetForeColor(Color.White);
        단추.SetBackColor(배경);
        단추.SetShowFrame(false);
        단추.SetCursor(Theme.HandCursor());
        단추.SetTabStop(false);
        단추.Font = new App.Layout.Font("맑은 고딕", 9f, FontFamilyKind.Bold, FontCharset.Point, (byte)129);
        단추.GetBorderSettings().SetBorderSize(0);
        단추.AddClick((s, e) => 작업());
        return 단추;
    }

    /// <summary>
    /// Any exception is swallowed, because an exception escaping an async void method cannot be
    /// caught by the caller.
    /// </summary>
    private async void 회화_받기(string 코드, ImageView 그림칸)
    {
        if (string.IsNullOrEmpty(코드)) return;
        try
        {
            Client.Bitmap? 비트맵;
            if (!회화_캐시.TryGetValue(코드, out 비트맵))
            {
                비트맵 = null;
                try
                {
                    // ".png" is added unless the code already ends in .png or .jpg, in any case.
                    // For example, "fire" becomes base + "fire.png", and "a.JPG" stays as it is.
                    var 주소 = 기본주소 + 코드 + (코드.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || 코드.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ? "" : ".png");
                    var 회화들 = await 공유_HTTP.GetByteArrayAsync(주소);
                    using var 그림흐름 = new MemoryStream(회화들);
                    using var 원본 = new Imaging.Bitmap(그림흐름);
                    비트맵 = 어두운_점_밝히기(원본);
                }
                catch { 비트맵 = null; }

                // Null is cached too, so a code that failed is not requested again.
                회화_캐시[코드] = 비트맵;
            }

            // The image view may have been disposed while the download was awaited.
            if (!그림칸.IsDisposed() && 비트맵 != null)
            {
                그림칸.SetBorderStyle(비트맵);
            }
        }
        catch { }
    }

    /// <summary>
    /// Draws the source onto a new premultiplied ARGB bitmap, then turns visible near-black pixels
    /// white.
    /// </summary>
    private static Imaging.Bitmap 어두운_점_밝히기(Imaging.Bitmap 원본)
    {
        var 비트맵 = new Imaging.Bitmap(원본.GetWidth(), 원본.GetHeight(), Client.PixelFormat.PremultipliedArgb);
        using (var 나만의_전시회 = Canvas.FromSource((Client.Bitmap)비트맵))
        {
            나만의_전시회.DrawBitmap((Client.Bitmap)원본, 0, 0, 원본.GetWidth(), 원본.GetHeight());
        }
        var 잠겨진 = 비트맵.LockBits(new Rectangle(0, 0, 비트맵.GetWidth(), 비트맵.GetHeight()), BitmapFormat.ReadWrite, Client.PixelFormat.PremultipliedArgb);
        try
        {
            // There are 4 bytes per pixel, and one row buffer is reused for every row.
            int 가로칸 = 비트맵.GetWidth() * 4;
            var 기준그림 = new byte[가로칸];
            for (int y = 0; y < 비트맵.GetHeight(); y++)
            {
                // Rows are stepped by the lock's Mode value, not by 가로칸, so only the first 가로칸
                // bytes of each row are read and written.
                nint 주소 = 잠겨진.Handle + y * 잠겨진.Mode;
                System.Runtime.InteropServices.Marshal.Copy(주소, 기준그림, 0, 가로칸);
                for (int x = 0; x < 가로칸; x += 4)
                {
                    // Fully transparent pixels are skipped. For example, (30,40,20) becomes
                    // (255,255,255), but (30,40,60) is kept because one byte is above 50.
                    if (기준그림[x + 3] != 0 && 기준그림[x] <= 50 && 기준그림[x + 1] <= 50 && 기준그림[x + 2] <= 50)
                    {
                        기준그림[x] = 기준그림[x + 1] = 기준그림[x + 2] = 255;
                    }
                }
                System.Runtime.InteropServices.Marshal.Copy(기준그림, 0, 주소, 가로칸);
            }
        }
        finally
        {
            비트맵.UnlockBits(잠겨진);
        }
        return 비트맵;
    }

    private void 색_고르기()
    {
        using (var 대화상자 = new CellStyle { IsVisible = true })
        {
            try
            {
                // Text that is not a valid hex colour leaves the dialog's default colour.
                대화상자.AccentColor = ColorTranslator.FromHtml("#" + 값_입력.Text.Trim());
            }
            catch
            {
            }
            if (WindowHelper.ShowDialogWithOwner(대화상자, this) == DialogOutcome.OK)
            {
                // Writes six uppercase hex digits without "#". For example, 255,128,0 gives
                // "FF8000".
                값_입력.Text = $"{대화상자.BuildDefault().R:X2}{대화상자.BuildDefault().G:X2}{대화상자.BuildDefault().B:X2}";
            }
        }
    }

    private void 적용하기()
    {
        if (선택 == null)
        {
            return;
        }
        if (선택.GetKind() == 4)
        {
            int 순번 = 항목_콤보.GetSelectedIndex();
            if (순번 < 0 || 순번 >= 선택.GetEntries().Count)
            {
                return;
            }
            // The spinner value is truncated to an int. For example, entry "abc" with 3.7 gives
            // "abc|3".
            var 값 = 선택.GetEntries()[순번] + "|" + ((int)수량.GetValue()).ToString();
            // The room name is copied to a local first, so the queued command does not depend on
            // 선택 later.
            var 이름 = 선택.GetRoomName();
            RoomCommands.Enqueue(게임 => 게임.ApplyTextOption(이름, 값));
            // Unlike the text path, this path sends without resetting the panel.
            return;
        }
        var 글 = 값_입력.Text.Trim();
        // Blank input sends nothing and puts focus back on the field.
        if (글.Length == 0)
        {
            값_입력.FocusInput();
            return;
        }
        var 방이름 = 선택.GetRoomName();
        RoomCommands.Enqueue(게임 => 게임.ApplyTextOption(방이름, 글));
        this.초기화();
    }

    private void 초기화()
    {
        선택 = null;
        옵션_상자.SetVisible(false);
        값_입력.Clear();
        값_입력.SetVisible(true);
        수량.SetVisible(false);
        항목_콤보.SetVisible(false);
    }

    private void 입력_키_눌림(object s, KeyStateEventArgs e)
    {
        if (e.KeyCode == KeyCategory.Enter)
        {
            e.SuppressKeyPress = true;
            this.적용하기();
        }
    }
}
