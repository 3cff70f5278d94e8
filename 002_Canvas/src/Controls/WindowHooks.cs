using App.Panels;

namespace Controls{static class WindowHooks{public static void AttachItem(Control2 q){}public static void DetachItem(Control2 q){}}}
