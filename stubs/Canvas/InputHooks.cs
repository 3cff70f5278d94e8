// Stand-in for the Windows input hooks that MainGame.StartInputHooks installs behind its
// OperatingSystem.IsWindows() check (a text hook and a key hook); that host is absent here.
namespace Canvas;

internal class Config
{
    public void A(System.Action<string> onText) { }
    public void a() { }
    public void B() { }
}

internal sealed class f : Config { }

internal sealed class F
{
    public void A(System.Action<string, string> onKey) { }
    public void B() { }
}
