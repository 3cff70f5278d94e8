using Launcher;

namespace App{public enum Behavior{Snap=0x1,Stretch=0x2,Wrap=0x4,Dock=0x10,Float=0x20,Pin=0x40,Hide=0x100,Collapse=0x200,Expand=0x400};public delegate void WindowEventHandler(object sender,MouseArgs e);public delegate void ItemEventHandler(object sender,ItemArgs e);public delegate void SelectionHandler(object sender,SelectionArgs e);}
