// Other names MainGame gives DesktopUi; they only carry its static members.
namespace App.Region
{
    public sealed class UiRenderer : DesktopUi;
    public sealed class UiColors : DesktopUi;
    public sealed class UiKit : DesktopUi;
    public sealed class UiToolkit : DesktopUi;
    public sealed class UiTheme : DesktopUi;
    public sealed class UiHelpers : DesktopUi;
    public sealed class Ui : DesktopUi;
}
