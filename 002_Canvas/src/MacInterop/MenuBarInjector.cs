/*
 * Puts the game's menu titles into the macOS menu bar as items, each with a one-entry submenu
 * whose delegate is an object of a class built at runtime. When a submenu is about to open,
 * OnMenuWillOpen records the item's position and schedules cancelTrackingWithoutAnimation so the
 * native menu closes. GetCount then hands that position to the game once and resets it. Install
 * builds the class, the delegate object and the run-loop mode list, and stores the instance in
 * Builtins.macOsGameMenu. ShowTitles creates, renames, hides and enables items to match the title
 * array.
 */
using System;
using System.Runtime.InteropServices;
using App.Region;
using Canvas;

namespace MacInterop
{

// macOS 게임 메뉴 — 게임 메뉴 제목들을 맥 메뉴 막대에 항목으로 넣는다.
// 항목마다 하위 메뉴를 달아 두고, 하위 메뉴가 열리려 하면 곧바로 추적을 끊고 누른 항목의 번호만 남긴다.
// 게임은 다음 틱에 그 번호를 가져가 자기 메뉴를 연다.
internal sealed class MenuBarInjector : IWindowList
{
    private const string libobjc = "/usr/lib/libobjc.A.dylib";
    private const string coreFramework = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const uint kCFStringEncodingUTF8 = 0x08000100u;

    // 메뉴 위임 객체가 부르는 C# 델리게이트 전역 유지(GC 방지)
    private static MenuWillOpenCallback? menuWillOpenCallback;
    // 취소 예약을 걸 러닝루프 모드 목록
    private static nint eventModes;
    /// <summary>
    /// The application's main menu; its existing first item stays in place and game items go after
    /// it.
    /// </summary>
    private nint mainMenu;
    /// <summary>
    /// Instance of the runtime-built class, set as the delegate of every submenu.
    /// </summary>
    private nint handler;
    // 지금까지 메뉴 막대에 넣은 항목 수
    private int insertedCount;
    /// <summary>
    /// Menu bar items by title position; zero means that position has no item yet.
    /// </summary>
    private nint[] menuItems = Array.Empty<nint>();
    // 누른 항목 번호(없으면 -1)
    private static int pendingCancelIndex = -1;
    // 항목마다 단 하위 메뉴
    private static nint[] rowItems = Array.Empty<nint>();

    /// <summary>
    /// Mirrors the Objective-C method shape: receiver, selector, then the NSMenu argument, with no
    /// return value.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void MenuWillOpenCallback(nint target, nint selector, nint menu);

    [DllImport(libobjc, EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);
    [DllImport(libobjc, EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);
    [DllImport(libobjc, EntryPoint = "objc_allocateClassPair")]
    private static extern nint objc_allocateClassPair(nint super, string name, nint extraBytes);
    [DllImport(libobjc, EntryPoint = "objc_registerClassPair")]
    private static extern void objc_registerClassPair(nint cls);
    [DllImport(libobjc, EntryPoint = "class_addMethod")]
    private static extern byte class_addMethod(nint cls, nint name, nint imp, string types);
    [DllImport(libobjc, EntryPoint = "objc_msgSend")]
    private static extern nint msg_p(nint receiver, nint selector);
    [DllImport(libobjc, EntryPoint = "objc_msgSend")]
    private static extern nint msg_ptr(nint receiver, nint selector, nint arg);
    [DllImport(libobjc, EntryPoint = "objc_msgSend")]
    private static extern nint msg_init_title(nint receiver, nint selector, nint title);
    [DllImport(libobjc, EntryPoint = "objc_msgSend")]
    private static extern nint msg_init(nint receiver, nint selector, nint title, nint action, nint keyEquivalent);
    [DllImport(libobjc, EntryPoint = "objc_msgSend")]
    private static extern nint msg_count(nint receiver, nint selector);
    [DllImport(libobjc, EntryPoint = "objc_msgSend")]
    private static extern void msg_performSelector(nint receiver, nint selector, nint sel, nint arg, double delay, nint modes);
    [DllImport(libobjc, EntryPoint = "objc_msgSend")]
    private static extern void msg_void(nint receiver, nint selector, nint arg);
    [DllImport(libobjc, EntryPoint = "objc_msgSend")]
    private static extern void msg_bool(nint receiver, nint selector, byte arg);
    [DllImport(libobjc, EntryPoint = "objc_msgSend")]
    private static extern void msg_insert(nint receiver, nint selector, nint item, nint index);
    [DllImport(coreFramework, EntryPoint = "CFStringCreateWithCString")]
    private static extern nint CFStringCreateWithCString(nint alloc, string cStr, uint encoding);
    [DllImport(coreFramework, EntryPoint = "CFRelease")]
    private static extern void CFRelease(nint cf);

    public static void Install()
    {
        // Returns at once off macOS, or when an injector is already installed.
        if (!OperatingSystem.IsMacOS() || Builtins.macOsGameMenu != null) return;
        try
        {
            var app = msg_p(objc_getClass("NSApplication"), sel_registerName("sharedApplication"));
            var mainMenu = app == nint.Zero ? nint.Zero : msg_p(app, sel_registerName("mainMenu"));
            // At least one existing item is required, because game items are inserted from index
            // 1, after it.
            if (mainMenu == nint.Zero || msg_count(mainMenu, sel_registerName("numberOfItems")) < 1)
            {
                Console.WriteLine("[menubar] 메인 메뉴가 없다 — 게임 메뉴 없이 계속");
                return;
            }

            // objc_allocateClassPair returns zero if the class name is already registered, in
            // which case Install stops here.
            var target = objc_allocateClassPair(objc_getClass("NSObject"), "QuavarexMenuTarget", nint.Zero);
            if (target == nint.Zero) return;
            menuWillOpenCallback = OnMenuWillOpen;
            // The type encoding "v@:@" means void return, object receiver, selector, and one
            // object argument, matching the delegate.
            class_addMethod(target, sel_registerName("menuWillOpen:"),
                Marshal.GetFunctionPointerForDelegate(menuWillOpenCallback), "v@:@");
            objc_registerClassPair(target);

            var handler = msg_p(msg_p(target, sel_registerName("alloc")), sel_registerName("init"));
            if (handler == nint.Zero) return;

            // 메뉴 추적 중에도 취소 예약이 돌도록 모드를 모아 둔다
            eventModes = msg_p(msg_p(objc_getClass("NSMutableArray"), sel_registerName("alloc")), sel_registerName("init"));
            // addObject: retains each mode string, so every CFString can be released right after
            // it is added.
            foreach (var name in new[] { "NSEventTrackingRunLoopMode", "kCFRunLoopCommonModes", "kCFRunLoopDefaultMode" })
            {
                var modeString = CFStringCreateWithCString(nint.Zero, name, kCFStringEncodingUTF8);
                msg_void(eventModes, sel_registerName("addObject:"), modeString);
                CFRelease(modeString);
            }

            // Turning off automatic enabling keeps AppKit's validation from overriding the enabled
            // state that ShowTitles sets.
            msg_bool(mainMenu, sel_registerName("setAutoenablesItems:"), 0);

            Builtins.macOsGameMenu = new MenuBarInjector { mainMenu = mainMenu, handler = handler };
            Console.WriteLine("[menubar] 게임 메뉴 연결");
        }
        catch (Exception ex)
        {
            Console.WriteLine("[menubar] 게임 메뉴 연결 실패 — 없이 계속: " + ex.Message);
        }
    }

    // 맥 하위 메뉴가 열리려 한다 — 항목 번호를 남기고 추적을 곧바로 끊는다
    private static void OnMenuWillOpen(nint target, nint selector, nint menu)
    {
        try
        {
            // The position in rowItems identifies which title was pressed; menus not created here
            // give -1 and are ignored.
            var row = Array.IndexOf(rowItems, menu);
            if (menu == nint.Zero || row < 0) return;
            // Overwrites any index not yet read, so only the latest press is kept.
            pendingCancelIndex = row;
            // Schedules the cancel with zero delay in the collected modes, including event
            // tracking, so it runs on the next run-loop pass while the menu is being tracked.
            msg_performSelector(menu, sel_registerName("performSelector:withObject:afterDelay:inModes:"),
                sel_registerName("cancelTrackingWithoutAnimation"), nint.Zero, 0.0, eventModes);
        }
        catch { }
    }

    // 누른 항목 번호를 가져가고 비운다
    public int GetCount()
    {
        // Returns -1 when nothing was pressed since the last call; a pressed index is returned
        // only once.
        var index = pendingCancelIndex;
        pendingCancelIndex = -1;
        return index;
    }

    public void ShowTitles(string[] titles, bool enabled)
    {
        try
        {
            // The arrays only grow; items at positions past a shorter title array are left as they
            // are.
            if (menuItems.Length < titles.Length)
            {
                Array.Resize(ref menuItems, titles.Length);
                Array.Resize(ref rowItems, titles.Length);
            }

            for (int index = 0; index < titles.Length; index++)
            {
                string text = titles[index];
                // A null title hides an existing item instead of removing it, so that position and
                // its submenu stay for reuse.
                if (text == null)
                {
                    if (menuItems[index] != nint.Zero)
                    {
                        msg_bool(menuItems[index], sel_registerName("setHidden:"), 1);
                    }
                    continue;
                }

                nint title = CFStringCreateWithCString(nint.Zero, text, kCFStringEncodingUTF8);
                if (title == nint.Zero) continue;

                if (menuItems[index] == nint.Zero)
                {
                    menuItems[index] = AddMenu(index, title);
                }
                else
                {
                    // Renaming updates the bar item, its submenu and the submenu's single entry at
                    // index 0 together.
                    msg_void(menuItems[index], sel_registerName("setTitle:"), title);
                    msg_void(rowItems[index], sel_registerName("setTitle:"), title);
                    nint firstItem = msg_ptr(rowItems[index], sel_registerName("itemAtIndex:"), (nint)0);
                    if (firstItem != nint.Zero)
                    {
                        msg_void(firstItem, sel_registerName("setTitle:"), title);
                    }
                }

                CFRelease(title);
                // Every non-null title ends up shown with the same enabled flag, whether it was
                // just created or renamed.
                msg_bool(menuItems[index], sel_registerName("setHidden:"), 0);
                msg_bool(menuItems[index], sel_registerName("setEnabled:"), (byte)(enabled ? 1 : 0));
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[menubar] 항목 갱신 실패: " + ex.Message);
        }
    }

    // 메뉴 막대에 항목 하나와 그 하위 메뉴를 만들어 넣는다
    private nint AddMenu(int index, nint title)
    {
        nint emptyKey = CFStringCreateWithCString(nint.Zero, "", kCFStringEncodingUTF8);
        nint item = msg_init(
            msg_p(objc_getClass("NSMenuItem"), sel_registerName("alloc")),
            sel_registerName("initWithTitle:action:keyEquivalent:"),
            title,
            nint.Zero,
            emptyKey);
        // The submenu's delegate is the shared handler, which is what lets OnMenuWillOpen see it
        // opening.
        nint submenu = msg_init_title(
            msg_p(objc_getClass("NSMenu"), sel_registerName("alloc")),
            sel_registerName("initWithTitle:"),
            title);
        msg_void(submenu, sel_registerName("setDelegate:"), handler);
        msg_init(submenu, sel_registerName("addItemWithTitle:action:keyEquivalent:"), title, nint.Zero, emptyKey);
        msg_void(item, sel_registerName("setSubmenu:"), submenu);
        CFRelease(emptyKey);
        // Recorded before insertion so OnMenuWillOpen can map this submenu back to its title
        // position.
        rowItems[index] = submenu;
        // Items go in at 1 + insertedCount, in creation order after the first menu item: the first
        // item created lands at index 1 and the second at 2. Because the count is used rather than
        // the title index, an item created for position 3 before position 2 sits to the left of
        // it.
        msg_insert(mainMenu, sel_registerName("insertItem:atIndex:"), item, (nint)(1 + insertedCount));
        insertedCount++;
        return item;
    }
}
}
