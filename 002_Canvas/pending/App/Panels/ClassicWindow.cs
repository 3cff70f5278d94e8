namespace App.Panels
{
    public class ClassicWindow : WindowLayout
    {
    }
    public class FormBase : ClassicWindow { }
    public class w : ClassicWindow { }
}
