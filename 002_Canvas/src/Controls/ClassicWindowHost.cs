/*
 * Keeps a registry of keyed ClassicWindow instances and routes open, show, close and bulk
 * operations through EnqueueUiAction. A separate queue of game-bound actions runs when
 * DrainUiQueue is given the game. InitializeWindow must run first to capture the game window
 * handle, which the bounds and point-mapping helpers query with Cocoa messages. Windows closed by
 * CollapseAll are remembered so RestoreHidden can reopen them or CloseWindow can destroy them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using App;
using App.Panels;
using Apartments.Models;
using Canvas;

namespace Controls{static class ClassicWindowHost{static readonly ConcurrentQueue<Action<Canvas.MainGame>>uiQueue=new();static readonly Dictionary<string,ClassicWindow>windows=new();static readonly Dictionary<string,bool>flags=new();static bool initialized,accepting=true;static readonly List<ClassicWindow>hiddenWindows=new();
/// <summary>
/// Stays zero when InitializeWindow has not run or the factory is unset or throws;
/// TryGetContentBounds then fails and FocusMainWindow does nothing.
/// </summary>
static nint gameWindow;static System.Func<nint>windowHandleFactory;internal static volatile bool isStopping;
[System.Runtime.CompilerServices.SpecialName]public static nint GetNativeHandle(){return System.IntPtr.Zero;}
[System.Runtime.CompilerServices.SpecialName]public static float GetScaleFactor(){return 0x1;}
public static void Flush(){}
[System.Runtime.CompilerServices.SpecialName]public static bool IsInitialized(){return initialized;}
public static void SetWindowHandleFactory(System.Func<nint> q){windowHandleFactory=q;}
/// <summary>
/// Repeat calls return at once; SetWindowHandleFactory must be called earlier for the handle to be
/// captured.
/// </summary>
public static void InitializeWindow(){if(initialized)return;initialized=true;NativeWindowHost.RegisterClasses();WindowPositionStore.LoadWindowPositions();try{gameWindow=windowHandleFactory?.Invoke()??System.IntPtr.Zero;}catch{gameWindow=System.IntPtr.Zero;}WriteLog($"맥 클래식 창 시작 — 게임 NSWindow={gameWindow}" );}
[System.Runtime.CompilerServices.SpecialName]static string GetDataDirectory(){return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),"Garvinex");}
public static void WriteLog(string q){try{Directory.CreateDirectory(GetDataDirectory());File.AppendAllText(System.IO.Path.Combine(GetDataDirectory(),"classicui.log"),$"{System.DateTime.Now:HH:mm:ss.fff} {q}"+Environment.NewLine);}catch{}}
/// <summary>
/// Off the main thread the action is queued and runs later; on it, the action runs at once inside
/// an autorelease pool.
/// </summary>
public static void EnqueueUiAction(Action q){if(!NativeWindowHost.IsMainThread){NativeWindowHost.EnqueueMainThread(q);return;}using(new NativeApi.AutoreleasePool()){NativeWindowHost.RunSafely(q);}}
public static void EnqueueUiAction(Action<Canvas.MainGame> q){uiQueue.Enqueue(q);}
/// <summary>
/// IdleSuspended stays set until the finally block. Native queues drain first, then game actions in
/// FIFO order, and each exception is logged without stopping the rest.
/// </summary>
public static void DrainUiQueue(Canvas.MainGame q){using(new NativeApi.AutoreleasePool()){NativeWindowHost.IdleSuspended=true;try{NativeWindowHost.DrainQueues();while(uiQueue.TryDequeue(out var x)){try{x(q);}catch(Exception y){NativeWindowHost.LogException(y);}}}finally{NativeWindowHost.IdleSuspended=false;}}}
[System.Runtime.CompilerServices.SpecialName]public static bool IsAccepting(){return accepting;}
[System.Runtime.CompilerServices.SpecialName]static void SetAccepting(bool q){accepting=q;}
public static void UpdateAccepting(bool q){SetAccepting(q);}
/// <summary>
/// Builds and stores a new window when the key is absent or the stored one reports
/// GetResizeEnabled.
/// </summary>
static ClassicWindow GetOrCreateWindow(string q,System.Func<ClassicWindow> v){if(!windows.TryGetValue(q,out ClassicWindow x)||((Control2)x).GetResizeEnabled()){x=v();x.WindowKey=q;windows[q]=x;}return x;}
/// <summary>
/// Toggles visibility: a visible window is hidden, otherwise shown.
/// </summary>
public static void OpenWindow(string q,System.Func<ClassicWindow> v){EnqueueUiAction(()=>{ClassicWindow w=GetOrCreateWindow(q,v);if(w.IsEffectivelyVisible()){w.Hide();return;}w.Show();});}
public static void ShowWindow(string q,System.Func<ClassicWindow> v){EnqueueUiAction(()=>GetOrCreateWindow(q,v).Show());}
public static void ShowWindow<T>(string q,System.Func<T> v,Action<T> a)where T:ClassicWindow{EnqueueUiAction(()=>{var w=(T)GetOrCreateWindow(q,v);a(w);w.Show();});}
public static void WithWindow<T>(string q,Action<T> a){EnqueueUiAction(()=>{if(windows.TryGetValue(q,out ClassicWindow w)&&w is T t)a(t);});}
public static void InvokeOnWindow<T>(string q,Action<T> a){WithWindow(q,a);}
public static void UpdateWindow<T>(string q,Action<T> a){WithWindow(q,a);}
public static bool IsFlagSet(string q){return flags.TryGetValue(q,out bool v)&&v;}
/// <summary>
/// Ignores unknown keys and windows reporting GetResizeEnabled. A window collapsed by CollapseAll
/// is dropped from the hidden list and destroyed; any other visible one is closed.
/// </summary>
public static void CloseWindow(string q){EnqueueUiAction(()=>{if(!windows.TryGetValue(q,out ClassicWindow w)||((Control2)w).GetResizeEnabled())return;if(hiddenWindows.Remove(w)){w.Destroy();return;}if(w.IsEffectivelyVisible())w.Close();});}
internal static void SetFlag(string q,bool v){if(q.Length>0)flags[q]=v;}
static partial class WindowPositionStore{internal static void LoadWindowPositions(){}}
/// <summary>
/// Loops over a copy, so closing windows does not enumerate the dictionary directly.
/// </summary>
public static void RefreshAll(){EnqueueUiAction(()=>{var l=new List<ClassicWindow>(windows.Values);foreach(ClassicWindow w in l){if(((Control2)w).GetResizeEnabled())continue;if(w.IsEffectivelyVisible())w.Close();}});}
/// <summary>
/// Unlike RefreshAll, records each closed window once for RestoreHidden.
/// </summary>
public static void CollapseAll(){EnqueueUiAction(()=>{var l=new List<ClassicWindow>(windows.Values);foreach(ClassicWindow w in l){if (((Control2)w).GetResizeEnabled())continue;if(w.IsEffectivelyVisible()){if(!hiddenWindows.Contains(w))hiddenWindows.Add(w);w.Close();}}});}
public static void FocusMainWindow(){if(gameWindow!=IntPtr.Zero)EnqueueUiAction(()=>NativeApi.SendMessage(gameWindow,NativeApi.GetSelector("makeKeyAndOrderFront:"),IntPtr.Zero));}
internal static bool IsWindowHidden(ClassicWindow q){return hiddenWindows.Contains(q);}
public static void RestoreHidden(){EnqueueUiAction(()=>{var l=new List<ClassicWindow>(hiddenWindows);foreach(ClassicWindow w in l){if(!((Control2)w).GetResizeEnabled())w.Show();}hiddenWindows.Clear();});}
/// <summary>
/// Converts Cocoa's bottom-left origin to top-left: content at y 100, height 600, on a 1080-high
/// screen gives top 380. Fails without a handle or with an empty rectangle.
/// </summary>
static bool TryGetContentBounds(out Rectangle q){q=Rectangle.Empty;if(gameWindow==nint.Zero)return false;var f=NativeApi.SendRect(gameWindow,NativeApi.GetSelector("frame"));var content=NativeApi.SendRectWithRect(gameWindow,NativeApi.GetSelector("contentRectForFrameRect:"),f);double h=NativeApi.GetScreenHeight();q=new Rectangle((int)Math.Round(content.X),(int)Math.Round(h-content.Y-content.Height),(int)Math.Round(content.Width),(int)Math.Round(content.Height));return q.Width>0x0&&q.Height>0x0;}
/// <summary>
/// Offsets by the content origin, then multiplies by UiScale floored at 1: (150, 480) against
/// origin (100, 380) at scale 2 gives (100, 200). Points outside still map but return false.
/// </summary>
public static bool TryMapPoint(Point q,out Point v){v=Point.Empty;if(!TryGetContentBounds(out Rectangle c))return false;float s=Math.Max(0x1,MainGame.UiScale);v=new((int)Math.Round((q.X-c.X)*s),(int)Math.Round((q.Y-c.Y)*s));return c.Contains(q);}
/// <summary>
/// Falls back to the primary screen's working area, then to 1440x900.
/// </summary>
public static Rectangle GetWindowBounds(){return TryGetContentBounds(out var q)?q:Screen.Primary?.WorkingArea()??new Rectangle(0x0,0x0,0x5a0,0x384);}
internal static class WindowPositionStore2{}
}}
