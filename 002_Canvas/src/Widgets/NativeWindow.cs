/*
 * Connects a managed control tree to a native macOS window driven through Objective-C messages.
 * The native window and its content view are created on demand when the window is shown or run
 * modally, registered in the AppHost handle maps, and released on disposal. Managed bounds use
 * top-left, content-area coordinates. The native side uses bottom-left screen frames that include
 * the title bar, and the syncingFrame flag keeps frame changes coming from the native side from
 * being pushed straight back. Native notifications and input arrive through
 * HandleNativeNotification and DispatchMouseEvent, which hit-test the tree and route mouse, wheel,
 * key and text input to the pressed, hovered or focused view, falling back to the window and its
 * Enter and Escape buttons. The shared focused, pressed, hovered and release-target fields must be
 * cleared by RemoveSubtree when views leave the tree, and closing and modal runs go through
 * RequestClose and RunModal.
 */
using App.Layout;
using Client;
using Codes;
using Imaging;
using Input;
using Models;

namespace Widgets;

/// <summary>
/// ウィンドウを表すコンポーネントです。
/// </summary>
public class NativeWindow: ControlBase
{
/// <summary>
/// この <see cref ="NativeWindow" /> のネイティブオブジェクトハンドルを表す

/// <see cref ="nint" /> 値を取得または設定します。        
/// </summary>
internal nint WindowHandle;

/// <summary>
/// ウィンドウのコンテンツビューのネイティブオブジェクトハンドルを表す

/// <see cref ="nint" /> 値を取得または設定します。        
/// </summary>
internal nint ContentViewHandle;

/// <summary>
/// このウィンドウがネイティブウィンドウとして 
/// 作成されているかどうかを表す値を取得または設定します。        
/// </summary>
internal bool NativeCreated;

/// <summary>
/// ネイティブウィンドウのフレームを反映しています。        
/// </summary>
private bool syncingFrame;

/// <summary>
/// <see cref ="OnShown" /> イベントを発生させています。        
/// </summary>
private bool shownRaised;

/// <summary>
/// 開始位置を適用済みです。        
/// </summary>
private bool positioned;

/// <summary>
/// モーダルで実行中であるときに <see langword="true" /> です。        
/// </summary>
private bool modalRunning;

/// <summary>
/// 閉じています。        
/// </summary>
private bool closing;

/// <summary>
/// タイトルバーの高さを表す変数です。        
/// </summary>
private int titleBarHeight;

/// <summary>
/// リザルトを表す変数です。        
/// </summary>
private DialogOutcome modalResult;

/// <summary>
/// ホイールスクロールの残分の変数です。        
/// </summary>
private float wheelRemainder;

/// <summary>
/// フォーカスを持つビューを表す変数です。        
/// </summary>
internal ControlBase FocusedTarget;

/// <summary>
/// 押下中のビューを表す変数です。        
/// </summary>
internal ControlBase PressedTarget;

/// <summary>
/// カーソル下にいるツールチップビューを表す変数です。        
/// </summary>
private ControlBase hoveredTarget;

/// <summary>
/// マウスボタンを離したときに通知するビューを表す変数です。        
/// </summary>
private ControlBase releaseTarget;

/// <summary>
/// マウスボタンの押下が処理済みであるかどうかを表す変数です。        
/// </summary>
private bool mouseDownHandled;

/// <summary>
/// ツールチップ文字列の変数です。        
/// </summary>
private string toolTipText;

/// <summary>
/// サイズを変更できるかどうかを表す変数です。
/// <see langword="true" /> のときはキー入力をウィンドウ自身にも先に渡します。
/// </summary>
private bool resizable;

/// <summary>
/// ウィンドウのコントローラーを表す変数です。
/// </summary>
private WindowController controller;

/// <summary>
/// 親ウィンドウを表す変数です。
/// </summary>
private NativeWindow parentWindow;

/// <summary>
/// Enter キーで実行される主ツールバーを表す変数です。
/// </summary>
private ActionButton primaryToolbar;

/// <summary>
/// Esc キーで実行される副ツールバーを表す変数です。
/// </summary>
private ActionButton secondaryToolbar;

/// <summary>
/// 枠線の色を表す変数です。
/// </summary>
private System.Drawing.Color borderColor;


/// <summary>
/// このウィンドウが閉じようとしている場合に発生するイベントです。        
/// </summary>
private ClosingHandler closingHandlers;

/// <summary>
/// このウィンドウが閉じた場合に発生するイベントです。        
/// </summary>
private ClosedHandler closedHandlers;

/// <summary>
/// このウィンドウが表示状態になった場合に発生するイベントです。        
/// </summary>
private System.EventHandler shownHandlers;

/// <summary>
/// このウィンドウが初めて表示される前に発生するイベントです。        
/// </summary>
private System.EventHandler hiddenHandlers;

/// <summary>
/// このウィンドウがアクティブになった場合に発生するイベントです。        
/// </summary>
private System.EventHandler activatedHandlers;

/// <summary>
/// このウィンドウが非アクティブになった場合に発生するイベントです。        
/// </summary>
private System.EventHandler deactivatedHandlers;

/// <summary>
/// このウィンドウが移動した場合に発生するイベントです。        
/// </summary>
private System.EventHandler movedHandlers;

/// <summary>
/// このウィンドウのサイズが変更された場合のイベントハンドラです。        
/// </summary>
private System.EventHandler resizedHandlers;

/// <summary>
/// モーダル実行中で、閉じても破棄しないときに <see langword="true" /> です。        
/// </summary>
private bool keepAfterClose;
/// <summary>
/// この <see cref ="NativeWindow" /> のフォームの境界線のスタイルを表す

/// <see cref ="WindowMode" /> 値を取得または設定します。        
/// </summary>
private WindowMode mode = WindowMode.Sizable;

/// <summary>
/// この <see cref ="NativeWindow" /> の不透明度を表す値を取得または設定します。        
/// </summary>
private double opacity = 1;

/// <summary>
/// この <see cref ="NativeWindow" /> の開始位置を表す

/// <see cref ="WindowPlacement" /> 値を取得または設定します。        
/// </summary>
private WindowPlacement placement = WindowPlacement.WindowsDefaultLocation;

/// <summary>
/// タイトルを表示するかどうかを表す変数です。
/// </summary>
private bool showsTitle = true;

/// <summary>
/// 移動できるかどうかを表す変数です。
/// </summary>
private bool movable = true;

/// <summary>
/// 閉じることができるかどうかを表す変数です。
/// </summary>
private bool closable = true;

/// <summary>
/// 最小化できるかどうかを表す変数です。
/// </summary>
private bool miniaturizable = true;

/// <summary>
/// ズームできるかどうかを表す変数です。
/// </summary>
private bool zoomable = true;

/// <summary>
/// モーダルセッションが継続中であることを表す応答値です。
/// </summary>
private const long ModalResponseContinue = -1002;
#region 変更不要のパブリックプロパティ
/// <summary>
/// この <see cref ="NativeWindow" /> の枠線のスタイルを表す

/// <see cref ="WindowMode" /> 値を取得または設定します。        
/// </summary>
public WindowMode GetMode()
{
return mode;
}
/// <summary>
/// 指定した <see cref ="WindowMode" /> 値をこの <see cref ="NativeWindow" />
/// の枠線のスタイルに設定します。        
/// </summary>
public void SetMode(WindowMode value)
{
mode = value;
}
/// <summary>
/// この <see cref ="NativeWindow" /> の開始位置を表す

/// <see cref ="WindowPlacement" /> 値を取得または設定します。        
/// </summary>
public WindowPlacement GetPlacement()
{
return placement;
}
/// <summary>
/// 指定した <see cref ="WindowPlacement" /> 値をこの <see cref ="NativeWindow" />
/// の開始位置に設定します。        
/// </summary>
public void SetPlacement(WindowPlacement value)
{
placement = value;
}
#endregion
#region 変更可能なパブリックプロパティ
/// <summary>
/// この <see cref ="NativeWindow" /> のフォーカスの動作を表す

/// <see cref ="FocusPolicy" /> 値を取得します。        
/// </summary>
public FocusPolicy GetFocusBehavior()
{
return FocusPolicy.Default;
}
/// <summary>
/// 指定した <see cref ="FocusPolicy" /> 値を受け取ります。値は保持されません。        
/// </summary>
public void SetFocusBehavior(FocusPolicy value)
{
}
/// <summary>
/// この <see cref ="NativeWindow" /> がシートとして表示されるかどうかを表す値を取得します。
/// 常に <see langword="false" /> です。        
/// </summary>
public bool GetIsSheet()
{
return false;
}
/// <summary>
/// 指定した値を受け取ります。値は保持されません。        
/// </summary>
public void SetIsSheet(bool value)
{
}
/// <summary>
/// この <see cref ="NativeWindow" /> のタイトルを表示するかどうかを表す値を取得します。        
/// </summary>
public bool GetShowsTitle()
{
return showsTitle;
}
/// <summary>
/// 指定した値をこの <see cref ="NativeWindow" />
/// のタイトルを表示するかどうかの値に設定します。        
/// </summary>
public void SetShowsTitle(bool value)
{
showsTitle = value;
}
/// <summary>
/// この <see cref ="NativeWindow" /> を移動できるかどうかを表す値を取得します。        
/// </summary>
public bool GetIsMovable()
{
return movable;
}
/// <summary>
/// 指定した値をこの <see cref ="NativeWindow" />
/// を移動できるかどうかの値に設定します。        
/// </summary>
public void SetIsMovable(bool value)
{
movable = value;
}
/// <summary>
/// この <see cref ="NativeWindow" /> のサイズを変更できるかどうかを表す値を取得します。        
/// </summary>
public bool GetIsResizable()
{
return resizable;
}
/// <summary>
/// 指定した値をこの <see cref ="NativeWindow" />
/// のサイズを変更できるかどうかの値に設定します。        
/// </summary>
public void SetIsResizable(bool value)
{
// Within this class only key routing reads this flag; the native resize style comes from the
// window mode in CreateNativeWindow, not from here.
resizable = value;
}
/// <summary>
/// この <see cref ="NativeWindow" /> を閉じることができるかどうかを表す値を取得します。        
/// </summary>
public bool GetIsClosable()
{
return closable;
}
/// <summary>
/// 指定した値をこの <see cref ="NativeWindow" />
/// を閉じることができるかどうかの値に設定します。        
/// </summary>
public void SetIsClosable(bool value)
{
closable = value;
}
/// <summary>
/// この <see cref ="NativeWindow" /> を最小化できるかどうかを表す値を取得します。        
/// </summary>
public bool GetIsMiniaturizable()
{
return miniaturizable;
}
/// <summary>
/// 指定した値をこの <see cref ="NativeWindow" />
/// を最小化できるかどうかの値に設定します。        
/// </summary>
public void SetIsMiniaturizable(bool value)
{
miniaturizable = value;
}
/// <summary>
/// この <see cref ="NativeWindow" /> をズームできるかどうかを表す値を取得します。        
/// </summary>
public bool GetIsZoomable()
{
return zoomable;
}
/// <summary>
/// 指定した値をこの <see cref ="NativeWindow" />
/// をズームできるかどうかの値に設定します。        
/// </summary>
public void SetIsZoomable(bool value)
{
zoomable = value;
}
/// <summary>
/// この <see cref ="NativeWindow" /> がモーダルで実行中かどうかを表す値を取得します。        
/// </summary>
public bool GetIsModal()
{
return modalRunning;
}
/// <summary>
/// この <see cref ="NativeWindow" /> のコントローラーを取得します。        
/// </summary>
public WindowController GetController()
{
return controller;
}
/// <summary>
/// 指定したコントローラーをこの <see cref ="NativeWindow" /> に設定します。        
/// </summary>
public void SetController(WindowController value)
{
controller = value;
}
/// <summary>
/// この <see cref ="NativeWindow" /> の親ウィンドウを取得します。        
/// </summary>
public NativeWindow GetParentWindow()
{
return parentWindow;
}
/// <summary>
/// 指定したウィンドウをこの <see cref ="NativeWindow" /> の親ウィンドウに設定します。        
/// </summary>
public void SetParentWindow(NativeWindow value)
{
parentWindow = value;
}
/// <summary>
/// この <see cref ="NativeWindow" /> の主ツールバーを取得します。        
/// </summary>
public ActionButton GetPrimaryToolbar()
{
return primaryToolbar;
}
/// <summary>
/// 指定したボタンをこの <see cref ="NativeWindow" /> の主ツールバーに設定します。        
/// </summary>
public void SetPrimaryToolbar(ActionButton value)
{
primaryToolbar = value;
}
/// <summary>
/// この <see cref ="NativeWindow" /> の副ツールバーを取得します。        
/// </summary>
public ActionButton GetSecondaryToolbar()
{
return secondaryToolbar;
}
/// <summary>
/// 指定したボタンをこの <see cref ="NativeWindow" /> の副ツールバーに設定します。        
/// </summary>
public void SetSecondaryToolbar(ActionButton value)
{
secondaryToolbar = value;
}
/// <summary>
/// この <see cref ="NativeWindow" /> の枠線の色を取得します。        
/// </summary>
public System.Drawing.Color GetBorderColor()
{
return borderColor;
}
/// <summary>
/// 指定した色をこの <see cref ="NativeWindow" /> の枠線の色に設定します。        
/// </summary>
public void SetBorderColor(System.Drawing.Color value)
{
borderColor = value;
}
/// <summary>
/// この <see cref ="NativeWindow" /> の不透明度を取得します。        
/// </summary>
public double GetOpacity()
{
return opacity;
}
/// <summary>
/// 指定した値をこの <see cref ="NativeWindow" /> の不透明度に設定します。        
/// </summary>
public void SetOpacity(double value)
{
opacity = value;
// Before the native window exists the value is only stored; CreateNativeWindow applies it at
// creation, and then only when it is below 1.
if (NativeCreated)
{
ObjectiveC.SetDouble(WindowHandle, ObjectiveC.Selector("setAlphaValue:"), value);
}
}
#endregion
/// <summary>
/// キーウィンドウになっている <see cref ="NativeWindow" /> を取得します。        
/// </summary>
public static NativeWindow FindKeyWindow()
{
// Scans every registered native window and returns the first one whose native side reports key
// status, or null when none does, for example before any window has been created.
foreach (NativeWindow window in AppHost.WindowMap.Values)
{
if (window.IsKeyWindow())
{
return window;
}
}
return null;
}
/// <summary>
/// 閉じようとしている場合のイベントハンドラを追加します。        
/// </summary>
public void AddClosing(ClosingHandler handler)
{
closingHandlers += handler;
}
/// <summary>
/// 閉じようとしている場合のイベントハンドラを削除します。        
/// </summary>
public void RemoveClosing(ClosingHandler handler)
{
closingHandlers -= handler;
}
/// <summary>
/// 閉じた場合のイベントハンドラを追加します。        
/// </summary>
public void AddClosed(ClosedHandler handler)
{
closedHandlers += handler;
}
/// <summary>
/// 閉じた場合のイベントハンドラを削除します。        
/// </summary>
public void RemoveClosed(ClosedHandler handler)
{
closedHandlers -= handler;
}
/// <summary>
/// 表示状態になった場合のイベントハンドラを追加します。        
/// </summary>
public void AddShown(System.EventHandler handler)
{
shownHandlers += handler;
}
/// <summary>
/// 表示状態になった場合のイベントハンドラを削除します。        
/// </summary>
public void RemoveShown(System.EventHandler handler)
{
shownHandlers -= handler;
}
/// <summary>
/// 初めて表示される前のイベントハンドラを追加します。        
/// </summary>
public void AddHidden(System.EventHandler handler)
{
hiddenHandlers += handler;
}
/// <summary>
/// 初めて表示される前のイベントハンドラを削除します。        
/// </summary>
public void RemoveHidden(System.EventHandler handler)
{
hiddenHandlers -= handler;
}
/// <summary>
/// アクティブになった場合のイベントハンドラを追加します。        
/// </summary>
public void AddActivated(System.EventHandler handler)
{
activatedHandlers += handler;
}
/// <summary>
/// アクティブになった場合のイベントハンドラを削除します。        
/// </summary>
public void RemoveActivated(System.EventHandler handler)
{
activatedHandlers -= handler;
}
/// <summary>
/// 非アクティブになった場合のイベントハンドラを追加します。        
/// </summary>
public void AddDeactivated(System.EventHandler handler)
{
deactivatedHandlers += handler;
}
/// <summary>
/// 非アクティブになった場合のイベントハンドラを削除します。        
/// </summary>
public void RemoveDeactivated(System.EventHandler handler)
{
deactivatedHandlers -= handler;
}
/// <summary>
/// 移動した場合のイベントハンドラを追加します。        
/// </summary>
public void AddMoved(System.EventHandler handler)
{
movedHandlers += handler;
}
/// <summary>
/// 移動した場合のイベントハンドラを削除します。        
/// </summary>
public void RemoveMoved(System.EventHandler handler)
{
movedHandlers -= handler;
}
/// <summary>
/// サイズが変更された場合のイベントハンドラを追加します。        
/// </summary>
public void AddResized(System.EventHandler handler)
{
resizedHandlers += handler;
}
/// <summary>
/// サイズが変更された場合のイベントハンドラを削除します。        
/// </summary>
public void RemoveResized(System.EventHandler handler)
{
resizedHandlers -= handler;
}
/// <summary>
/// 閉じようとしている場合のイベントを発生させます。        
/// </summary>
protected virtual void OnClosing(ClosingEventArgs e)
{
// The delegate is null when nobody subscribed, so the null-conditional call makes raising with no
// handlers a no-op.
closingHandlers?.Invoke(this, e);
}
/// <summary>
/// 閉じた場合のイベントを発生させます。        
/// </summary>
protected virtual void OnClosed(SelectionEventArgs e)
{
closedHandlers?.Invoke(this, e);
}
/// <summary>
/// 表示状態になった場合のイベントを発生させます。        
/// </summary>
protected virtual void OnShown(System.EventArgs e)
{
shownHandlers?.Invoke(this, e);
}
/// <summary>
/// 初めて表示される前のイベントを発生させます。        
/// </summary>
protected virtual void OnHidden(System.EventArgs e)
{
hiddenHandlers?.Invoke(this, e);
}
/// <summary>
/// アクティブになった場合のイベントを発生させます。        
/// </summary>
protected virtual void OnActivated(System.EventArgs e)
{
activatedHandlers?.Invoke(this, e);
}
/// <summary>
/// 非アクティブになった場合のイベントを発生させます。        
/// </summary>
protected virtual void OnDeactivated(System.EventArgs e)
{
deactivatedHandlers?.Invoke(this, e);
}
/// <summary>
/// 移動した場合のイベントを発生させます。        
/// </summary>
protected virtual void OnMoved(System.EventArgs e)
{
movedHandlers?.Invoke(this, e);
}
/// <summary>
/// 既定のサイズを取得します。        
/// </summary>
protected override System.Drawing.Size DefaultSize()
{
// The height in this class always excludes the title bar, so 300 by 300 applies to the content
// area.
return new System.Drawing.Size(300, 300);
}
/// <summary>
/// 既定のスタイルを取得します。        
/// </summary>
protected override Padding DefaultStyle()
{
return Padding.Empty;
}
/// <summary>
/// サイズの制限をネイティブウィンドウに反映します。        
/// </summary>
internal override void RefreshSizeLimits()
{
ApplySizeLimits();
}
/// <summary>
/// <see cref ="NativeWindow" /> クラスの新しいインスタンスを初期化します。        
/// </summary>
public NativeWindow()
{
// Makes sure the shared application host is set up before any window state is touched; no native
// window is created here.
AppHost.EnsureInitialized();
InitializeDefaults();
}
/// <summary>
/// コンテンツ領域のサイズを取得します。        
/// </summary>
public override System.Drawing.Size GetContentSize()
{
return new System.Drawing.Size(GetWidth(), GetHeight());
}
/// <summary>
/// コンテンツ領域のサイズを設定します。        
/// </summary>
public override void SetContentSize(System.Drawing.Size value)
{
SetBounds(GetLeft(), GetTop(), value.Width, value.Height);
}
/// <summary>
/// タイトルバーを含むサイズを取得します。        
/// </summary>
public override System.Drawing.Size GetOuterSize()
{
// Adds the measured title-bar height to the content height, so content 300 high with a 28-pixel
// title bar gives 328. Until the native window exists the title-bar height is still 0, and outer
// and content sizes match.
return new System.Drawing.Size(GetWidth(), GetHeight() + titleBarHeight);
}
/// <summary>
/// タイトルバーを含むサイズを設定します。        
/// </summary>
public override void SetOuterSize(System.Drawing.Size value)
{
// Inverse of GetOuterSize: 328 with a 28 title bar stores 300, and heights smaller than the title
// bar clamp to 0 instead of going negative.
SetBounds(GetLeft(), GetTop(), value.Width, System.Math.Max(0, value.Height - titleBarHeight));
}
/// <summary>
/// タイトルバーを含む境界を取得します。        
/// </summary>
public override System.Drawing.Rectangle GetOuterBounds()
{
return new System.Drawing.Rectangle(GetLeft(), GetTop(), GetWidth(), GetHeight() + titleBarHeight);
}
/// <summary>
/// タイトルバーを含む境界を設定します。        
/// </summary>
public override void SetOuterBounds(System.Drawing.Rectangle value)
{
SetBounds(value.X, value.Y, value.Width, System.Math.Max(0, value.Height - titleBarHeight));
}
/// <summary>
/// ウィンドウの境界を取得します。        
/// </summary>
public System.Drawing.Rectangle GetWindowBounds()
{
return GetOuterBounds();
}
/// <summary>
/// ウィンドウの境界を設定します。        
/// </summary>
public void SetWindowBounds(System.Drawing.Rectangle value)
{
SetOuterBounds(value);
}
/// <summary>
/// ウィンドウの位置を取得します。        
/// </summary>
public System.Drawing.Point GetLocation()
{
return GetPosition();
}
/// <summary>
/// ウィンドウの位置を設定します。        
/// </summary>
public void SetLocation(System.Drawing.Point value)
{
SetPosition(value);
}
/// <summary>
/// ウィンドウのフレームの境界を取得します。        
/// </summary>
public System.Drawing.Rectangle GetFrameBounds()
{
return GetOuterBounds();
}
/// <summary>
/// 境界を適用し、必要ならネイティブウィンドウのフレームを更新します。        
/// </summary>
internal override void ApplyBounds(int x, int y, int width, int height)
{
// Managed bounds are updated first so SyncNativeFrame reads the new values; while syncingFrame is
// set the change came from the native window, so it is not sent back.
base.ApplyBounds(x, y, width, height);
if (NativeCreated && !syncingFrame)
{
SyncNativeFrame();
}
}
/// <summary>
/// 現在の境界をネイティブウィンドウのフレームに反映します。        
/// </summary>
private void SyncNativeFrame()
{
// Native screen coordinates start at the bottom of the main screen, so the top edge is flipped:
// with a 900-high screen, top 100, content 300 and a 28 title bar, the outer height is 328 and the
// frame origin y is 900 - 100 - 328 = 472.
double screenHeight = ObjectiveC.MainScreenHeight();
double outerHeight = GetHeight() + titleBarHeight;
// The frame covers the title bar too, which is why the outer height is passed rather than the
// content height; the final 1 asks for immediate redisplay.
ObjectiveC.Send(WindowHandle, ObjectiveC.Selector("setFrame:display:"), new CGRect(GetLeft(), screenHeight - GetTop() - outerHeight, GetWidth(), outerHeight), (byte)1);
}
/// <summary>
/// コンテンツ領域の原点を取得します。        
/// </summary>
internal System.Drawing.Point ContentOrigin()
{
// Content starts below the title bar, so its top is the window top plus the title-bar height.
return new System.Drawing.Point(GetLeft(), GetTop() + titleBarHeight);
}
/// <summary>
/// ウィンドウのタイトルを取得または設定します。        
/// </summary>
public override string Title
{
get
{
return base.Text;
}
set
{
base.Text = value;
// The text is always kept in the base; the native title is only updated once the window exists,
// and CreateNativeWindow copies the stored text at creation.
if (NativeCreated)
{
ObjectiveC.Call(WindowHandle, ObjectiveC.Selector("setTitle:"), ObjectiveC.CreateString(value));
}
}
}
/// <summary>
/// 背景色を取得します。        
/// </summary>
public override System.Drawing.Color GetBackgroundColor()
{
// Without an explicit color the system control color is reported, and CreateNativeWindow paints
// this fallback into a new native window.
if (!HasBackgroundColor())
{
return System.Drawing.SystemColors.Control;
}
return base.GetBackgroundColor();
}
/// <summary>
/// 背景色を設定します。        
/// </summary>
public override void SetBackgroundColor(System.Drawing.Color value)
{
base.SetBackgroundColor(value);
if (NativeCreated)
{
ObjectiveC.Call(WindowHandle, ObjectiveC.Selector("setBackgroundColor:"), TextRenderer.ToNativeColor(value));
}
}
/// <summary>
/// 前景色を取得します。        
/// </summary>
public override System.Drawing.Color GetForegroundColor()
{
if (!HasForegroundColor())
{
return System.Drawing.SystemColors.ControlText;
}
return base.GetForegroundColor();
}
/// <summary>
/// 前景色を設定します。        
/// </summary>
public override void SetForegroundColor(System.Drawing.Color value)
{
base.SetForegroundColor(value);
}
/// <summary>
/// ネイティブウィンドウが作成されているかどうかを取得します。        
/// </summary>
public override bool HasNativeWindow()
{
return NativeCreated;
}
/// <summary>
/// このウィンドウがキーウィンドウかどうかを取得します。        
/// </summary>
internal bool IsKeyWindow()
{
// Returns false without asking the native side when no window has been created, so a never-shown
// window never counts as the key window.
return NativeCreated && ObjectiveC.GetBool(WindowHandle, ObjectiveC.Selector("isKeyWindow")) != 0;
}
/// <summary>
/// ネイティブウィンドウとコンテンツビューを作成します。        
/// </summary>
internal void CreateNativeWindow()
{
// Creating twice or after disposal is a no-op, so SetVisible and RunModal can call this
// unconditionally.
if (NativeCreated || IsDisposed())
{
return;
}
// The autorelease pool drains the temporary Objective-C objects made by the calls below, such as
// the created strings, when the block ends.
using (new AutoreleasePool())
{
bool borderless = mode == WindowMode.None;
bool sizable = mode == WindowMode.Sizable || mode == WindowMode.SizableToolWindow;
// Borderless mode gives an empty mask. Any other mode starts from 19 and adds 8 for the two
// sizable modes, so Sizable gives 27 and a fixed mode gives 19.
nuint styleMask = (nuint)(borderless ? 0 : 19 | (sizable ? 8 : 0));
double screenHeight = ObjectiveC.MainScreenHeight();
// The window is created around the managed content rectangle and flipped using only the content
// height, because the title bar is not known yet; SyncNativeFrame corrects the frame after
// measuring it.
WindowHandle = ObjectiveC.Send(ObjectiveC.Call(AppHost.WindowClass, ObjectiveC.Selector("alloc")), ObjectiveC.Selector("initWithContentRect:styleMask:backing:defer:"), new CGRect(GetLeft(), screenHeight - GetTop() - GetHeight(), GetWidth(), GetHeight()), styleMask, (nuint)2, (byte)0);
// With release-on-close turned off, this class keeps ownership of the handle, so ReleaseResources
// can close the window and then release it itself.
ObjectiveC.Send(WindowHandle, ObjectiveC.Selector("setReleasedWhenClosed:"), (byte)0);
ObjectiveC.Send(WindowHandle, ObjectiveC.Selector("setFloatingPanel:"), (byte)1);
// Windows hide when the application is deactivated; RunModal turns this off again for a modal
// window.
ObjectiveC.Send(WindowHandle, ObjectiveC.Selector("setHidesOnDeactivate:"), (byte)1);
ObjectiveC.Send(WindowHandle, ObjectiveC.Selector("setBecomesKeyOnlyIfNeeded:"), (byte)0);
ObjectiveC.Send(WindowHandle, ObjectiveC.Selector("setAcceptsMouseMovedEvents:"), (byte)1);
ObjectiveC.Send(WindowHandle, ObjectiveC.Selector("setCollectionBehavior:"), (nuint)256);
ObjectiveC.Call(WindowHandle, ObjectiveC.Selector("setDelegate:"), AppHost.WindowDelegate);
// The dark appearance is applied only when the named appearance could be looked up.
nint appearance = ObjectiveC.Send(ObjectiveC.GetClass("NSAppearance"), ObjectiveC.Selector("appearanceNamed:"), ObjectiveC.CreateString("NSAppearanceNameDarkAqua"));
if (appearance != System.IntPtr.Zero)
{
ObjectiveC.Call(WindowHandle, ObjectiveC.Selector("setAppearance:"), appearance);
}
ObjectiveC.Call(WindowHandle, ObjectiveC.Selector("setBackgroundColor:"), TextRenderer.ToNativeColor(GetBackgroundColor()));
ObjectiveC.Call(WindowHandle, ObjectiveC.Selector("setTitle:"), ObjectiveC.CreateString(base.Text));
// Full opacity is the native default, so the alpha is set only for values below 1.
if (opacity < 1d)
{
ObjectiveC.SetDouble(WindowHandle, ObjectiveC.Selector("setAlphaValue:"), opacity);
}
if (borderless)
{
ObjectiveC.Send(WindowHandle, ObjectiveC.Selector("setHasShadow:"), (byte)1);
}
// The content view is sized to the content area at its own origin and becomes first responder, so
// key events reach it while no native child view holds focus.
ContentViewHandle = ObjectiveC.Send(ObjectiveC.Call(AppHost.ContentViewClass, ObjectiveC.Selector("alloc")), ObjectiveC.Selector("initWithFrame:"), new CGRect(0d, 0d, GetWidth(), GetHeight()));
ObjectiveC.Call(WindowHandle, ObjectiveC.Selector("setContentView:"), ContentViewHandle);
ObjectiveC.Call(WindowHandle, ObjectiveC.Selector("makeFirstResponder:"), ContentViewHandle);
// The tracking area is built with an empty rect and option value 643 and is owned by the content
// view; once it is added the view holds its own reference, so the local one is released right
// away.
nint trackingArea = ObjectiveC.Send(ObjectiveC.Call(ObjectiveC.GetClass("NSTrackingArea"), ObjectiveC.Selector("alloc")), ObjectiveC.Selector("initWithRect:options:owner:userInfo:"), new CGRect(0d, 0d, 0d, 0d), (nuint)643, ContentViewHandle, System.IntPtr.Zero);
ObjectiveC.Call(ContentViewHandle, ObjectiveC.Selector("addTrackingArea:"), trackingArea);
ObjectiveC.Release(trackingArea);
CGRect frame = ObjectiveC.GetRect(WindowHandle, ObjectiveC.Selector("frame"));
// The window frame now includes the title bar, so the difference from the content height is the
// title-bar height: a 328 frame around 300 of content gives 28.
titleBarHeight = (int)System.Math.Round(frame.Height - GetHeight());
// Registering both handles lets code that receives a native handle find this window;
// ReleaseResources removes the same two entries.
AppHost.ViewMap[ContentViewHandle] = this;
AppHost.WindowMap[WindowHandle] = this;
NativeCreated = true;
// With the title-bar height known, the frame is reset so the content keeps its managed top-left
// position, and the size limits, which also subtract that height, are applied.
SyncNativeFrame();
ApplySizeLimits();
PerformLayout();
// Native child views can only be attached once the window exists, so views added earlier are
// connected here; AttachSubtree handles views added later.
foreach (IFocusable focusable in EnumerateFocusables())
{
focusable.AttachNative();
}
}
}
/// <summary>
/// 最小サイズと最大サイズをネイティブウィンドウに反映します。        
/// </summary>
private void ApplySizeLimits()
{
// Before creation this does nothing; CreateNativeWindow calls it again once the title-bar height
// is known.
if (!NativeCreated)
{
return;
}
// Limits are treated as outer sizes, but the native window takes content sizes, so the title bar
// is subtracted, leaving at least 1: a minimum of 200 by 150 with a 28 title bar becomes 200 by
// 122.
if (!base.GetMinimumSize().IsEmpty)
{
ObjectiveC.Send(WindowHandle, ObjectiveC.Selector("setContentMinSize:"), new NativeSize(base.GetMinimumSize().Width, System.Math.Max(1, base.GetMinimumSize().Height - titleBarHeight)));
}
// A maximum is applied only when both dimensions are positive, so a zero in either leaves the
// native maximum unset.
if (base.GetMaximumSize().Width > 0 && base.GetMaximumSize().Height > 0)
{
ObjectiveC.Send(WindowHandle, ObjectiveC.Selector("setContentMaxSize:"), new NativeSize(base.GetMaximumSize().Width, System.Math.Max(1, base.GetMaximumSize().Height - titleBarHeight)));
}
}
/// <summary>
/// このウィンドウ以下のフォーカス可能なビューを列挙します。        
/// </summary>
internal System.Collections.Generic.IEnumerable<IFocusable> EnumerateFocusables()
{
// Depth-first walk with an explicit stack, with the window itself tested first. Children are
// pushed in order and so visited last to first, and the sequence is produced lazily, so callers
// that stop early, like RunModal, walk only part of the tree.
System.Collections.Generic.Stack<ControlBase> pending = new System.Collections.Generic.Stack<ControlBase>();
pending.Push(this);
while (pending.Count > 0)
{
ControlBase current = pending.Pop();
IFocusable focusable = current as IFocusable;
if (focusable != null)
{
yield return focusable;
}
foreach (ControlBase child in current.Children)
{
pending.Push(child);
}
}
}
/// <summary>
/// 追加されたビューとその子孫をネイティブ側に接続します。        
/// </summary>
internal void AttachSubtree(ControlBase target)
{
// Does nothing until the native window exists, because CreateNativeWindow attaches the whole tree
// at creation.
if (!NativeCreated)
{
return;
}
IFocusable focusable = target as IFocusable;
if (focusable != null)
{
focusable.AttachNative();
}
foreach (ControlBase child in target.Children)
{
AttachSubtree(child);
}
}
/// <summary>
/// 削除されたビューとその子孫への参照を解除します。        
/// </summary>
internal void RemoveSubtree(ControlBase target)
{
// Each shared reference is cleared when it points at the removed view or anywhere inside it, so
// later input is not routed to detached views; Contains covers the descendants.
if (FocusedTarget == target || FocusedTarget != null && target.Contains(FocusedTarget))
{
FocusedTarget = null;
}
if (PressedTarget == target || PressedTarget != null && target.Contains(PressedTarget))
{
PressedTarget = null;
}
if (hoveredTarget == target || hoveredTarget != null && target.Contains(hoveredTarget))
{
hoveredTarget = null;
}
if (releaseTarget == target || releaseTarget != null && target.Contains(releaseTarget))
{
releaseTarget = null;
}
DetachSubtree(target);
}
/// <summary>
/// ビューとその子孫をネイティブ側から切り離します。        
/// </summary>
private static void DetachSubtree(ControlBase target)
{
// Detaching does not check NativeCreated, so it runs even for a window that was never shown.
IFocusable focusable = target as IFocusable;
if (focusable != null)
{
focusable.DetachNative();
}
foreach (ControlBase child in target.Children)
{
DetachSubtree(child);
}
}
/// <summary>
/// ウィンドウの表示状態を設定します。        
/// </summary>
protected override void SetVisible(bool value)
{
// Showing or hiding to the current state returns early, so Shown, Hidden and VisibleChanged are
// not raised again.
if (value == IsVisible())
{
return;
}
using (new AutoreleasePool())
{
if (value)
{
CreateNativeWindow();
// The start position is applied once per window, before the first show, and the Hidden event fires
// at that point; later shows keep the position the window has then.
if (!positioned)
{
positioned = true;
ApplyStartPosition();
OnHidden(System.EventArgs.Empty);
}
PrepareToShow();
// The visible state is set before the window is ordered front, so VisibleChanged handlers already
// see the window as visible.
SetVisibleState(true);
OnVisibleChanged(System.EventArgs.Empty);
ObjectiveC.Call(WindowHandle, ObjectiveC.Selector("orderFront:"), System.IntPtr.Zero);
RedrawIfVisible();
// Shown fires only on the first show; nothing in this class resets shownRaised.
if (!shownRaised)
{
shownRaised = true;
OnShown(System.EventArgs.Empty);
}
}
else
{
SetVisibleState(false);
if (NativeCreated)
{
ObjectiveC.Call(WindowHandle, ObjectiveC.Selector("orderOut:"), System.IntPtr.Zero);
}
// The pressed and release targets are dropped so that a mouse-up arriving after hiding is not sent
// to a view pressed before it.
PressedTarget = null;
releaseTarget = null;
OnVisibleChanged(System.EventArgs.Empty);
// Hiding a modal window, for example through Hide from a handler, stops the modal loop so RunModal
// can return.
if (modalRunning)
{
StopModal();
}
}
}
}
/// <summary>
/// 開始位置に従ってウィンドウを配置します。        
/// </summary>
private void ApplyStartPosition()
{
System.Drawing.Rectangle area;
NativeWindow parent = null;
// Only CenterParent looks at the parent. Without a parent it falls through to the screen case, as
// does every placement other than Manual.
if (GetPlacement() == WindowPlacement.CenterParent)
{
parent = GetParentWindow();
}
if (parent != null)
{
area = parent.GetOuterBounds();
}
else if (GetPlacement() != WindowPlacement.Manual)
{
// The screen used is the one under the mouse cursor, not necessarily the one the window is on.
area = ScreenService.FromPoint(CursorManager.MouseLocation()).GetWorkingArea();
}
else
{
return;
}
System.Drawing.Rectangle bounds = GetOuterBounds();
// Centers the outer bounds in the area: a 400 by 328 window in a 1440 by 900 area at the origin
// goes to (520, 286), and integer division drops half pixels.
SetPosition(new System.Drawing.Point(area.X + (area.Width - bounds.Width) / 2, area.Y + (area.Height - bounds.Height) / 2));
}
/// <summary>
/// 指定した所有者を親ウィンドウにしてこのウィンドウを表示します。        
/// </summary>
public void Show(IDialogHost owner)
{
// An owner that is not a NativeWindow, or null, leaves the current parent unchanged.
NativeWindow ownerWindow = owner as NativeWindow;
if (ownerWindow != null)
{
SetParentWindow(ownerWindow);
}
Show();
}
/// <summary>
/// このウィンドウをキーウィンドウにして前面に表示します。        
/// </summary>
public void ActivateWindow()
{
// Ignored while there is no native window or the window is hidden, so this never creates or shows
// the window.
if (!NativeCreated || !IsVisible())
{
return;
}
ObjectiveC.Call(WindowHandle, ObjectiveC.Selector("makeKeyAndOrderFront:"), System.IntPtr.Zero);
}
/// <summary>
/// このウィンドウを前面に表示します。        
/// </summary>
public void OrderFront()
{
if (NativeCreated && IsVisible())
{
ObjectiveC.Call(WindowHandle, ObjectiveC.Selector("orderFront:"), System.IntPtr.Zero);
}
}
/// <summary>
/// このウィンドウを閉じるよう要求します。        
/// </summary>
public void RequestClose()
{
// The closing flag makes nested calls return at once while the close sequence runs; the finally
// block clears it also when a handler cancels or throws.
if (closing || IsDisposed())
{
return;
}
closing = true;
try
{
ClosingEventArgs args = new ClosingEventArgs(CloseKind.UserClosing, false);
OnClosing(args);
// A cancelled close leaves the window shown and undisposed.
if (args.Cancel)
{
return;
}
// Hiding also stops a running modal loop through SetVisible, so the StopModal below returns at
// once when the loop has already stopped.
Hide();
if (modalRunning)
{
StopModal();
}
OnClosed(new SelectionEventArgs(CloseKind.UserClosing));
// A window run through RunModal is kept alive so the caller can read its result; every other
// window is disposed after Closed.
if (!keepAfterClose)
{
Dispose();
}
}
finally
{
closing = false;
}
}
/// <summary>
/// ネイティブウィンドウが閉じられたときに呼び出されます。        
/// </summary>
internal void HandleNativeClose()
{
// Native close requests go through the same cancellable path as closes started from code.
RequestClose();
}
/// <summary>
/// モーダルの結果を取得します。        
/// </summary>
public DialogOutcome GetModalResult()
{
return modalResult;
}
/// <summary>
/// モーダルの結果を設定し、モーダル実行中なら終了します。        
/// </summary>
public void SetModalResult(DialogOutcome value)
{
// Setting None only records the value; any other result hides the window and stops a running modal
// loop.
modalResult = value;
if (modalRunning && value != DialogOutcome.None)
{
Hide();
StopModal();
}
}
/// <summary>
/// このウィンドウをモーダルで実行します。        
/// </summary>
public DialogOutcome RunModal()
{
return RunModal((IDialogHost)null);
}
/// <summary>
/// 指定した所有者を親ウィンドウにしてこのウィンドウをモーダルで実行します。        
/// </summary>
public DialogOutcome RunModal(IDialogHost owner)
{
NativeWindow ownerWindow = owner as NativeWindow;
if (ownerWindow != null)
{
SetParentWindow(ownerWindow);
}
// The result is reset so a value left over from an earlier run cannot end or answer this one;
// keepAfterClose stops RequestClose from disposing the window during the loop.
modalResult = DialogOutcome.None;
keepAfterClose = true;
CreateNativeWindow();
if (GetPlacement() == WindowPlacement.CenterParent && GetParentWindow() == null)
{
// A parent-centred window with no parent has no parent to centre on, so it is switched to centred on
// the screen. The change persists on the window.
SetPlacement(WindowPlacement.CenterScreen);
}
// Show applies the start position and raises Shown on first use; the native window already exists,
// so nothing new is created.
Show();
// The hide-on-deactivate setting made at creation is turned off, so the modal window does not
// disappear when the application is deactivated.
ObjectiveC.Send(WindowHandle, ObjectiveC.Selector("setHidesOnDeactivate:"), (byte)0);
// modalRunning is set after Show; from here on, hiding calls StopModal, which needs the flag to
// act.
modalRunning = true;
ObjectiveC.Call(WindowHandle, ObjectiveC.Selector("makeKeyAndOrderFront:"), System.IntPtr.Zero);
// Focus goes to the first view in EnumerateFocusables order that accepts it; if none does, focus
// is left as it is.
foreach (IFocusable focusable in EnumerateFocusables())
{
if (focusable.CanTakeFocus())
{
focusable.Focus();
break;
}
}
// With an event loop already running, a modal session is stepped manually so pending managed
// events keep being processed between steps. Otherwise the blocking native modal run is used,
// which ends through stopModal.
if (AppHost.IsEventLoopRunning())
{
nint session = ObjectiveC.Send(ObjectiveC.SharedApplication(), ObjectiveC.Selector("beginModalSessionForWindow:"), WindowHandle);
try
{
// The loop ends when StopModal clears the flag, when the window is hidden or disposed, or when a
// step reports anything but continue.
while (modalRunning && IsVisible() && !IsDisposed())
{
nint response;
// A pool per step drains the objects created while handling that step.
using (new AutoreleasePool())
{
response = ObjectiveC.SendLong(ObjectiveC.SharedApplication(), ObjectiveC.Selector("runModalSession:"), session);
}
if (response != ModalResponseContinue)
{
break;
}
AppHost.ProcessPendingEvents();
}
}
finally
{
// Ending the session in finally takes the application out of modal state even if event processing
// throws.
ObjectiveC.Call(ObjectiveC.SharedApplication(), ObjectiveC.Selector("endModalSession:"), session);
}
}
else
{
ObjectiveC.SendLong(ObjectiveC.SharedApplication(), ObjectiveC.Selector("runModalForWindow:"), WindowHandle);
}
// Flags are reset so a later plain close disposes the window again; the window itself is not
// disposed here.
modalRunning = false;
keepAfterClose = false;
if (IsVisible())
{
Hide();
}
// A run that ends with no result, for example because the window was closed, reports Cancel.
if (modalResult != DialogOutcome.None)
{
return modalResult;
}
return DialogOutcome.Cancel;
}
/// <summary>
/// モーダル実行を終了します。        
/// </summary>
private void StopModal()
{
// Guarded so stopModal is sent once per run, even though hiding, closing and SetModalResult can
// all call this.
if (!modalRunning)
{
return;
}
modalRunning = false;
ObjectiveC.SendVoid(ObjectiveC.SharedApplication(), ObjectiveC.Selector("stopModal"));
}
/// <summary>
/// リソースを解放し、ネイティブウィンドウを閉じます。        
/// </summary>
protected override void ReleaseResources(bool disposing)
{
// Repeated disposal returns at once.
if (IsDisposed())
{
return;
}
// The window is hidden without SetVisible, so no VisibleChanged or modal handling runs during
// disposal.
if (IsVisible())
{
SetVisibleState(false);
if (NativeCreated)
{
ObjectiveC.Call(WindowHandle, ObjectiveC.Selector("orderOut:"), System.IntPtr.Zero);
}
}
// The base release runs while the native handles are still valid; only afterwards are they
// unregistered and freed.
base.ReleaseResources(disposing);
if (NativeCreated)
{
NativeCreated = false;
AppHost.ViewMap.Remove(ContentViewHandle);
AppHost.WindowMap.Remove(WindowHandle);
// The delegate is cleared before closing so the native window sends no delegate messages to this
// object. Both handles are then released, because release-on-close was turned off and the view
// came from alloc.
ObjectiveC.Call(WindowHandle, ObjectiveC.Selector("setDelegate:"), System.IntPtr.Zero);
ObjectiveC.SendVoid(WindowHandle, ObjectiveC.Selector("close"));
ObjectiveC.Release(ContentViewHandle);
ObjectiveC.Release(WindowHandle);
// With NativeCreated false, the guarded native calls in this class skip the zeroed handles.
ContentViewHandle = WindowHandle = System.IntPtr.Zero;
}
}
/// <summary>
/// ネイティブウィンドウからの通知を処理します。        
/// </summary>
internal void HandleNativeNotification(int notification)
{
switch (notification)
{
case 0:
case 1:
{
// The origin comes from the window frame but the size from the content view, so managed bounds
// stay in content terms: frame y 472 and height 328 on a 900 screen give top 100.
CGRect frame = ObjectiveC.GetRect(WindowHandle, ObjectiveC.Selector("frame"));
CGRect content = ObjectiveC.GetRect(ContentViewHandle, ObjectiveC.Selector("frame"));
double screenHeight = ObjectiveC.MainScreenHeight();
// syncingFrame stops ApplyBounds from sending the same frame back to the native window.
syncingFrame = true;
try
{
base.ApplyBounds((int)System.Math.Round(frame.X), (int)System.Math.Round(screenHeight - frame.Y - frame.Height), (int)System.Math.Round(content.Width), (int)System.Math.Round(content.Height));
}
finally
{
syncingFrame = false;
}
// Only notification 1 counts as a resize, which redraws and raises the resized handlers; 0 updates
// the bounds without either.
if (notification == 1)
{
RedrawIfVisible();
resizedHandlers?.Invoke(this, System.EventArgs.Empty);
}
break;
}
// 2, 3 and 4 only raise their events; any other value is ignored.
case 2:
OnMoved(System.EventArgs.Empty);
break;
case 3:
OnActivated(System.EventArgs.Empty);
break;
case 4:
OnDeactivated(System.EventArgs.Empty);
break;
}
}
/// <summary>
/// 表示中であればコンテンツビューの再描画を要求します。        
/// </summary>
internal void RedrawIfVisible()
{
if (NativeCreated && IsVisible())
{
// Marks the whole content view as needing display, and only while the window exists and is
// visible.
ObjectiveC.Send(ContentViewHandle, ObjectiveC.Selector("setNeedsDisplay:"), (byte)1);
}
}
/// <summary>
/// 再描画を要求します。        
/// </summary>
public override void Redraw()
{
RedrawIfVisible();
}
/// <summary>
/// 現在のグラフィックスコンテキストにコンテンツを描画します。        
/// </summary>
internal void DrawContent()
{
if (!NativeCreated)
{
return;
}
// Native child views are synced before painting, even when no graphics context turns out to be
// available.
ResignChildren();
nint context = ObjectiveC.Call(ObjectiveC.GetClass("NSGraphicsContext"), ObjectiveC.Selector("currentContext"));
if (context == System.IntPtr.Zero)
{
return;
}
// The Core Graphics context of the current native context is wrapped for one paint pass and
// disposed afterwards.
nint graphicsContext = ObjectiveC.Call(context, ObjectiveC.Selector("CGContext"));
if (graphicsContext == System.IntPtr.Zero)
{
return;
}
using (Canvas canvas = new Canvas(graphicsContext))
{
base.PaintTree(canvas);
}
}
/// <summary>
/// フォーカス可能なビューをネイティブ側と同期します。        
/// </summary>
internal void ResignChildren()
{
foreach (IFocusable focusable in EnumerateFocusables())
{
focusable.SyncNativeView();
}
}
/// <summary>
/// 指定したビューにフォーカスを移します。        
/// </summary>
internal void SetFocusedElement(ControlBase target)
{
// Refocusing the current target only reasserts native first-responder status and raises no focus
// events.
if (target == FocusedTarget)
{
IFocusable current = target as IFocusable;
if (current != null)
{
current.MakeFirstResponder();
}
return;
}
ControlBase previous = FocusedTarget;
FocusedTarget = target;
// A disposed previous target gets no focus-lost notice.
if (previous != null && !previous.IsDisposed())
{
previous.NotifyFocusLost();
}
IFocusable focusable = target as IFocusable;
if (focusable != null)
{
focusable.MakeFirstResponder();
}
else if (NativeCreated)
{
ObjectiveC.Call(WindowHandle, ObjectiveC.Selector("makeFirstResponder:"), ContentViewHandle);
}
// Passing null clears focus: the previous view is notified and nothing gains focus.
target?.NotifyFocusGained();
}
/// <summary>
/// ネイティブ側から通知されたフォーカス状態を反映します。        
/// </summary>
internal void SetFocusState(IFocusable target, bool focused)
{
// Reflects focus changes that started on the native side, so unlike SetFocusedElement it never
// calls MakeFirstResponder; every IFocusable passed here must be a ControlBase for the cast to
// succeed.
ControlBase control = (ControlBase)target;
if (focused)
{
if (FocusedTarget == control)
{
return;
}
ControlBase previous = FocusedTarget;
FocusedTarget = control;
if (previous != null && !previous.IsDisposed())
{
previous.NotifyFocusLost();
}
control.NotifyFocusGained();
return;
}
// Loss of focus is recorded only when the view actually held focus; a stale notice for another
// view is ignored.
if (FocusedTarget == control)
{
FocusedTarget = null;
control.NotifyFocusLost();
}
}
/// <summary>
/// イベントの位置をコンテンツビューの座標で取得します。        
/// </summary>
private System.Drawing.Point GetEventLocation(nint nativeEvent)
{
// Converting from a null view maps window coordinates into the content view.
CGPoint windowPoint = ObjectiveC.GetPoint(nativeEvent, ObjectiveC.Selector("locationInWindow"));
CGPoint viewPoint = ObjectiveC.Send(ContentViewHandle, ObjectiveC.Selector("convertPoint:fromView:"), windowPoint, System.IntPtr.Zero);
// Flooring keeps fractional points in the pixel they fall in: 10.7 becomes 10 and -0.3 becomes -1,
// so points just outside an edge stay negative and fail the inside checks.
return new System.Drawing.Point((int)System.Math.Floor(viewPoint.X), (int)System.Math.Floor(viewPoint.Y));
}
/// <summary>
/// イベントのマウスボタンを取得します。        
/// </summary>
private static MouseButtons GetEventButton(nint nativeEvent)
{
// Button 0 is left and 1 is right; every other number, not only 2, is reported as middle.
long buttonNumber = ObjectiveC.SendLong(nativeEvent, ObjectiveC.Selector("buttonNumber"));
if (buttonNumber == 0L)
{
return MouseButtons.Left;
}
if (buttonNumber == 1L)
{
return MouseButtons.Right;
}
return MouseButtons.Middle;
}
/// <summary>
/// 指定したビューの座標系でマウスイベントの引数を作成します。        
/// </summary>
private static PointerEventArgs CreatePointerArgs(ControlBase target, System.Drawing.Point location, MouseButtons button, int clicks, int delta)
{
// The window's own coordinates are already content coordinates. Other targets subtract their
// offset, so a point at (50, 40) over a child at offset (30, 10) becomes (20, 30).
System.Drawing.Point offset = target is NativeWindow ? System.Drawing.Point.Empty : target.GetWindowOffset();
return new ButtonEvent(button, clicks, location.X - offset.X, location.Y - offset.Y, delta);
}
/// <summary>
/// ネイティブのマウスイベントとキーイベントを振り分けます。        
/// </summary>
internal void DispatchMouseEvent(int kind, nint nativeEvent)
{
// One autorelease pool wraps the handling of each event.
using (new AutoreleasePool())
{
// Codes 0 to 3 are button press, release, move and wheel events, 4 clears the hover, and 5 and 6
// are key down and key up; other codes are ignored.
switch (kind)
{
case 0:
HandleMouseDown(nativeEvent);
break;
case 1:
HandleMouseUp(nativeEvent);
break;
case 2:
HandleMouseMoved(nativeEvent);
break;
case 3:
HandleScrollWheel(nativeEvent);
break;
case 4:
SetHoveredElement(null);
break;
case 5:
HandleKeyEvent(nativeEvent, true);
break;
case 6:
HandleKeyEvent(nativeEvent, false);
break;
}
}
}
/// <summary>
/// カーソル下にいるビューを更新し、ツールチップを設定します。        
/// </summary>
private void SetHoveredElement(ControlBase target)
{
// An unchanged hover raises nothing; otherwise leave fires on the old view unless it is disposed,
// then enter fires on the new one.
if (target == hoveredTarget)
{
return;
}
ControlBase previous = hoveredTarget;
hoveredTarget = target;
if (previous != null && !previous.IsDisposed())
{
previous.RaiseMouseLeave();
}
target?.RaiseMouseEnter();
string toolTip = target != null ? ToolTipProvider.GetToolTip(target) : null;
// The tooltip is sent to the native view only when its text changes, and null clears it. Without a
// native window the cached text is not updated, so the first change after creation is still sent.
if (toolTip != toolTipText && NativeCreated)
{
toolTipText = toolTip;
ObjectiveC.Call(ContentViewHandle, ObjectiveC.Selector("setToolTip:"), toolTip == null ? System.IntPtr.Zero : ObjectiveC.CreateString(toolTip));
}
}
/// <summary>
/// 指定したビューまたはその祖先のカーソルを設定します。        
/// </summary>
private void UpdateCursor(ControlBase target)
{
CursorManager cursor = null;
// Walks up from the target to the first ancestor that has a cursor, falling back to the theme's
// default cursor when none sets one or the target is null.
for (ControlBase current = target; current != null && cursor == null; current = current.GetParent())
{
cursor = current.GetCursor();
}
(cursor ?? Theme.GetDefaultCursor()).SetCursor();
}
/// <summary>
/// マウスボタンの押下を処理します。        
/// </summary>
private void HandleMouseDown(nint nativeEvent)
{
System.Drawing.Point location = GetEventLocation(nativeEvent);
MouseButtons button = GetEventButton(nativeEvent);
int clicks = (int)ObjectiveC.SendLong(nativeEvent, ObjectiveC.Selector("clickCount"));
// While a press is active, the pressed view keeps receiving presses instead of the view under the
// cursor.
ControlBase target = PressedTarget ?? base.HitTest(location);
SetHoveredElement(target);
releaseTarget = target;
PressedTarget = target;
// A press on a selectable focusable view focuses it. A press elsewhere clears focus only when a
// native focusable view holds it; otherwise focus stays.
if (target.Focusable && !(target is NativeWindow) && target.CanSelect())
{
SetFocusedElement(target);
}
else if (FocusedTarget is IFocusable)
{
SetFocusedElement(null);
}
PointerEventArgs args = CreatePointerArgs(target, location, button, clicks, 0);
// The result is kept for the matching mouse-up, which skips click events when the press was
// handled here.
mouseDownHandled = target.TryHandleMouseDown(args);
if (!mouseDownHandled)
{
target.RaiseMouseDown(args);
}
}
/// <summary>
/// マウスボタンを離したときの処理をします。        
/// </summary>
private void HandleMouseUp(nint nativeEvent)
{
System.Drawing.Point location = GetEventLocation(nativeEvent);
MouseButtons button = GetEventButton(nativeEvent);
int clicks = (int)ObjectiveC.SendLong(nativeEvent, ObjectiveC.Selector("clickCount"));
// The release goes to the view recorded at press time, then to the pressed view, and only without
// either to the view under the cursor.
ControlBase target = releaseTarget ?? PressedTarget ?? base.HitTest(location);
releaseTarget = null;
if (target.IsDisposed())
{
PressedTarget = null;
return;
}
PointerEventArgs args = CreatePointerArgs(target, location, button, clicks, 0);
bool handledOnDown = mouseDownHandled;
mouseDownHandled = false;
// The non-short-circuit | makes TryHandleMouseUp run even when the press was already handled;
// either result suppresses the click and mouse-up events.
if (target.TryHandleMouseUp(args) | handledOnDown)
{
PressedTarget = null;
return;
}
// The inside test uses the target's own coordinates, so releasing after dragging out of the view
// yields no click.
bool inside = args.X() >= 0 && args.Y() >= 0 && args.X() < target.GetWidth() && args.Y() < target.GetHeight();
if (inside && target.IsEnabled())
{
// Any button clicks plain views, but InteractiveBase views click only with the left button.
if (button == MouseButtons.Left || !(target is InteractiveBase))
{
// Even click counts are double-clicks: 2 and 4 raise MouseDoubleClick, while 1 and 3 raise
// MouseClick.
if (clicks >= 2 && clicks % 2 == 0)
{
target.RaiseMouseDoubleClick(args);
}
else
{
target.RaiseMouseClick(args);
}
}
}
// A click handler may dispose the target, so mouse-up is raised only when the target still exists.
if (!target.IsDisposed())
{
target.RaiseMouseUp(args);
}
if (PressedTarget == target)
{
PressedTarget = null;
}
// A right-button release inside the target shows the nearest context menu found by walking up the
// parents, placed at the release point in the target's coordinates.
if (button == MouseButtons.Right && inside && !target.IsDisposed())
{
PopupMenu menu = null;
for (ControlBase current = target; current != null && menu == null; current = current.GetParent())
{
menu = current.GetContextMenu();
}
menu?.ShowRelativeTo(target, args.Location());
}
}
/// <summary>
/// マウスの移動を処理します。        
/// </summary>
private void HandleMouseMoved(nint nativeEvent)
{
System.Drawing.Point location = GetEventLocation(nativeEvent);
// Points outside the content area hit nothing, so the hover clears when the cursor leaves the
// window.
ControlBase hit = location.X >= 0 && location.Y >= 0 && location.X < GetWidth() && location.Y < GetHeight() ? base.HitTest(location) : null;
ControlBase target = PressedTarget ?? hit;
// During a drag the hover is left unchanged, and moves go to the pressed view.
if (PressedTarget == null)
{
SetHoveredElement(hit);
}
if (target == null)
{
return;
}
UpdateCursor(PressedTarget ?? hit);
// Buttons come from the current global button state, because move events carry none; the click
// count is always 0.
PointerEventArgs args = CreatePointerArgs(target, location, AppHost.GetPressedButtons(), 0, 0);
if (!target.TryHandleMouseMove(args))
{
target.RaiseMouseMove(args);
}
}
/// <summary>
/// ホイールスクロールを処理します。        
/// </summary>
private void HandleScrollWheel(nint nativeEvent)
{
double deltaY = ObjectiveC.GetDouble(nativeEvent, ObjectiveC.Selector("scrollingDeltaY"));
bool precise = ObjectiveC.GetBool(nativeEvent, ObjectiveC.Selector("hasPreciseScrollingDeltas")) != 0;
// Precise deltas are scaled by 3 and line deltas by 120, then added to the remainder. A precise
// delta of 0.2 adds 0.6 and sends nothing; a second 0.2 brings the total to 1.2, sending 1 and
// keeping 0.2.
wheelRemainder += (float)(precise ? deltaY * 3d : deltaY * 120d);
// The cast truncates toward zero, so negative deltas accumulate the same way as positive ones.
int delta = (int)wheelRemainder;
if (delta == 0)
{
return;
}
wheelRemainder -= delta;
System.Drawing.Point location = GetEventLocation(nativeEvent);
// The wheel bubbles from the view under the cursor up through its ancestors, with arguments
// rebuilt in each view's coordinates. A subscribed handler that marks the event handled, or
// OnMouseWheel returning true, stops the bubbling.
for (ControlBase target = base.HitTest(location); target != null; target = target.GetParent())
{
PointerEventArgs args = CreatePointerArgs(target, location, MouseButtons.None, 0, delta);
if (target.HasMouseWheelHandler())
{
target.RaiseMouseWheel(args);
ButtonEvent buttonEvent = args as ButtonEvent;
if (buttonEvent != null && buttonEvent.IsHandled())
{
return;
}
}
if (target.OnMouseWheel(args))
{
return;
}
}
}
/// <summary>
/// キーの押下と解放を処理します。        
/// </summary>
private void HandleKeyEvent(nint nativeEvent, bool isDown)
{
// The mapped key code and the current modifier flags are ORed into one key value.
int keys = (int)AppHost.MapKeyCode((int)(ushort)ObjectiveC.SendLong(nativeEvent, ObjectiveC.Selector("keyCode"))) | (int)AppHost.GetModifierKeys();
ControlBase target = FocusedTarget;
KeyStateEventArgs args = new KeyStateEventArgs((KeyCategory)keys);
if (isDown)
{
RouteKeyEvent(target, args);
// A handled or suppressed key press produces no text input and no button action.
if (args.Handled() || args.SuppressKeyPress())
{
return;
}
string characters = ObjectiveC.ToManagedString(ObjectiveC.Call(nativeEvent, ObjectiveC.Selector("characters")));
foreach (char character in characters)
{
// Characters from U+F700 to U+F8FF are not routed as text, and character 3 is delivered as a
// carriage return.
if (character < '\uF700' || character > '\uF8FF')
{
RouteTextInput(target, new KeyPressEventArgs(character == '\u0003' ? '\r' : character));
}
}
// Escape clicks the secondary button after text routing, whatever view has focus. Return clicks
// the primary button only when the focus is not an InteractiveBase view, which includes when
// nothing has focus.
if (args.KeyCode() == KeyCategory.Escape)
{
GetSecondaryToolbar()?.RaiseClick();
return;
}
if (args.KeyCode() == KeyCategory.Return && !(target is InteractiveBase))
{
GetPrimaryToolbar()?.RaiseClick();
}
}
else
{
// Key-up routing mirrors key-down, but with no fallback to the window when nothing has focus and
// the window is not resizable.
if (GetIsResizable())
{
base.RaiseKeyUp(args);
}
if (!args.Handled() && target != null && target != this && !target.IsDisposed())
{
target.RaiseKeyUp(args);
}
}
}
/// <summary>
/// キー押下イベントをウィンドウと対象のビューに送ります。        
/// </summary>
internal void RouteKeyEvent(ControlBase target, KeyStateEventArgs args)
{
if (GetIsResizable())
{
base.RaiseKeyDown(args);
}
// The focused view gets the key unless a resizable window already handled it; the window as its
// own target is skipped, so it is not raised twice.
if (!args.Handled() && target != null && target != this && !target.IsDisposed())
{
target.RaiseKeyDown(args);
return;
}
// A non-resizable window sees keys only when nothing has focus.
if (!GetIsResizable() && !args.Handled() && target == null)
{
base.RaiseKeyDown(args);
}
}
/// <summary>
/// 文字入力イベントをウィンドウと対象のビューに送ります。        
/// </summary>
internal void RouteTextInput(ControlBase target, KeyPressEventArgs args)
{
if (GetIsResizable())
{
base.RaiseKeyPress(args);
}
// Unlike RouteKeyEvent, this gives a non-resizable window no text input when nothing has focus.
if (!args.Handled() && target != null && target != this && !target.IsDisposed())
{
target.RaiseKeyPress(args);
}
}
}
