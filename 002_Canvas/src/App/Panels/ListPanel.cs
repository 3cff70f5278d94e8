/*
 * Item container that differs only in its default padding, Thickness(3).
 */
using Launcher;

namespace App.Panels
{
    public class ListPanel : ItemContainer
    {

        protected override Thickness GetDefaultPadding()
        {
            return new Thickness(3);
        }

        public ListPanel()
        {
        }
    }
}
