global using Graphics2 = Canvas.Graphics2;
global using MouseArgs = Codes.PointerEventArgs;
global using ToggleButton = Codes.PointerEventArgs;
global using MouseArgs2 = Codes.KeyStateEventArgs;
global using DragArgs = Codes.KeyPressEventArgs;
global using PaintArgs = Codes.PaintEventArgs;
global using MenuHost = App.Layout.PopupMenu;
global using AppHost = Apartments.Models.NativeWindowHost;
global using ObjcRuntime = Apartments.Models.NativeApi;
global using ObjectiveC = Apartments.Models.NativeApi;
global using StyledControl = App.ControlBase;
global using IFlatButton = App.ControlBase;
global using ScrollElement = App.ControlBase;
global using ButtonBase = App.ControlBase;
global using PanelBase = App.Panels.ClassicWindow;
global using UiWindow = App.Panels.ClassicWindow;
global using ModalPopup = App.Panels.ClassicWindow;
global using GameMenu = App.Panels.ClassicWindow;
global using DialogPanel = App.Panels.ClassicWindow;
global using ViewPanel = App.Panels.ClassicWindow;
global using ToolWindow = App.Panels.ClassicWindow;
global using PopupForm = App.Panels.ClassicWindow;
global using PanelWindow = App.Panels.ClassicWindow;
global using PendingTask = App.Panels.ClassicWindow;
global using MouseButtons = Launcher.RenderOptions;
global using KeyCategory = Launcher.RootControl;
global using CloseKind = Codes.CloseKind;
global using SelectionArgs = App.Layout.SelectionEventArgs;

namespace Codes
{
    /// <summary>Why a window closes.</summary>
    public enum CloseKind { None, UserClosing = 3 }
}
