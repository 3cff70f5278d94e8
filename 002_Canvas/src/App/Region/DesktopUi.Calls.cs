global using UiRenderer = App.Region.DesktopUi;
global using UiKit = App.Region.DesktopUi;
global using UiToolkit = App.Region.DesktopUi;

namespace App.Region;

public sealed partial class DesktopUi
{
}
