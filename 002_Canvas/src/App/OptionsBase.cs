namespace App
{
    /// <summary>Base of the option dialogs (DisplayOptions); Show runs the dialog for an owner.</summary>
    public abstract class OptionsBase : IDisposable
    {
        public abstract Launcher.ItemState ResolveLayout(ComponentBase owner);

        public Launcher.ItemState Show(ComponentBase owner) => ResolveLayout(owner);

        public void Dispose()
        {
        }
    }
}
