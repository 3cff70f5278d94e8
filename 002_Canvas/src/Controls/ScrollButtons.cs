/*
 * Two ScrollButtonBase subclasses bind a viewport, passing true for the forward button and false
 * for the back button.
 */
using App;
using App.Scrolling;

namespace Controls
{
	public class ScrollForwardButton : ScrollButtonBase{
		internal ScrollForwardButton(ScrollViewport viewport): base(viewport,true){}
	}

	public class ScrollBackButton : ScrollButtonBase{
		internal ScrollBackButton(ScrollViewport viewport): base(viewport, false){}
	}
}
