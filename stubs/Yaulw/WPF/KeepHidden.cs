// Stands in for Yaulw's KeepHidden (namespace Yaulw.WPF): lets a window be shown, so its Loaded event
// fires, while nothing of it appears. Needs WPF, so it is compiled into Setup only, not into Yaulw.dll.
using System.Windows;

namespace Yaulw.WPF
{
	public class KeepHidden
	{
		readonly Window Window;

		public KeepHidden(Window window)
		{
			Window = window;
			window.WindowStyle = WindowStyle.None;
			window.AllowsTransparency = true;
			window.Opacity = 0;
			window.ShowInTaskbar = false;
			window.ShowActivated = false;
			window.Width = 0;
			window.Height = 0;
		}

		public void Show()
		{
			Window.Show();
		}
	}
}
