using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Client;
using Codes;
using Input;
using Models;
using Widgets;

namespace Ui;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed partial class RoomImagePanel : ResizableWindow
{
    private const String 회화_전시장 = "https://app.example/client/park/img/room/";
    /// <summary>
    /// A shared client and cache for every panel. The cache is keyed by room number.
    /// </summary>
    private static readonly HttpClient 지움_종이 = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly Dictionary<Int32, Client.Bitmap> 회화_캐시 = new();
    private ApartSnapshot 정보;
    private bool 씌웠나;
    private readonly CheckControl 씌운필_주변속씨;
    private readonly CheckControl 씌운필_쳐다본다;
    private readonly ClientTextInput 입력;
    private readonly TextLabel 라벨;
    private readonly TextLabel 라벨1;
    private readonly TextLabel 라벨2;
    private readonly ActionButton 단추;
    private readonly ActionButton 단추1;
    private readonly ActionButton 단추2;
    private readonly ClientComboBox 속꽃;
    private readonly ImageView 그림;

    private ActionButton 잼_만들기(string 내용, Int32 가로위치, Int32 세로위치, Int32 너비, Int32 높이, Color 배경, App.Layout.Font 글토막, Action 작업)
    {
        var 단추 = new ActionButton() { Text = 내용 };
        단추.SetLocation(this.ScalePoint(가로위치, 세로위치));
        단추.SetSize(this.ScaleSize(너비, 높이));
        단추.Font = 글토막;
        단추.SetStyle(ImageSet.Flat);
        단추.SetForeColor(Color.White);
        단추.SetBackColor(배경);
        단추.SetShowFrame(false);
        단추.SetCursor(Theme.HandCursor());
        단추.SetTabStop(false);
        단추.GetBorderSettings().SetBorderSize(0);
        단추.AddClick((s, e) => 작업());
        return 단추;
    }

    /// <summary>
    /// Passing true gives the full 500×438 view and false gives the compact 320×213 view, in
    /// unscaled units. The two checks swap visibility.
    /// </summary>
    private void 씌우기(bool 지)
    {
        this.씌웠나 = 지;
        this.씌운필_주변속씨.SetVisible(!지);
        this.씌운필_쳐다본다.SetVisible(지);
        var 넓 = 지 ? 500 : 320;
        var 높 = 지 ? 438 : 213;
        this.SetContentSize(this.ScaleValue(넓), this.ScaleValue(높));
        // Picks the first room only if nothing is selected and the list is not empty.
        if (지 && this.속꽃.GetSelectedIndex() < 0 && this.속꽃.Items.Count > 0) this.속꽃.SetSelectedIndex(0);
    }

    public void SetRoom(ApartSnapshot 정보)
    {
        this.정보 = 정보;
        // The layout is reapplied after every new snapshot.
        this.ApplyLayoutSilently();
    }

    private void 바르빌_보내지(string 표지)
    {
        WindowHelper.ShowDialog(this, 표지, this.Text, MeasureItemEventHandler.Ok, Stride.Seventh, MessageOptions.DefaultFirst);
    }

    private bool 연결_만들어줘_봐(string 표지)
    {
        // Returns true only for Yes. No is the default button.
        return WindowHelper.ShowDialog(this, 표지, this.Text, MeasureItemEventHandler.YesNo, Stride.Fourth, MessageOptions.DefaultSecond) == DialogOutcome.Yes;
    }

    private void 입력_키_눌림(object s, KeyStateEventArgs e)
    {
        if (e.KeyCode == KeyCategory.Enter)
        {
            this.입력_보내기();
            e.Handled = true;
            // Both flags are set, so Enter does not also reach the input control.
            e.SuppressKeyPress = true;
        }
    }

    private void 단추_눌림(object s, EventArgs e)
    {
        this.확인하기();
    }

    private void 접기()
    {
        this.씌우기(false);
    }

    private async Task 회화_받기(int 방번호)
    {
        Client.Bitmap? 비트맵 = null;
        try
        {
            // ConfigureAwait(false) means the code below may run off the UI thread, hence
            // RunOnUiThread.
            var 이미지_바이트 = await 지움_종이.GetByteArrayAsync(회화_전시장 + 방번호.ToString() + ".png").ConfigureAwait(false);
            using var 기둥_흐름 = new MemoryStream(이미지_바이트);
            // If the download fails, 비트맵 stays null and is still handed on.
            비트맵 = Client.Bitmap.FromStream(기둥_흐름);
        }
        catch { }

        try
        {
            this.RunOnUiThread(() => this.회화_보여주기(방번호, 비트맵));
        }
        catch (InvalidOperationException)
        {
            // Marshalling failed, so the bitmap is never handed over and is disposed here.
            비트맵?.Dispose();
        }
    }
}
