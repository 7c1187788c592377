namespace CIMS
{
	using System;
	using System.Windows;

	// ignore this website's advice about using System.Windows.Forms in Wpf apps
	//   System.Windows.Forms.Screen
	// http://social.msdn.microsoft.com/Forums/vstudio/en-US/96f45bba-85e2-40a7-95c6-ccb731bd142d/wpf-resolution-gt-primary-window-on-secondary-monitor-issues?forum=wpf

	public class WindowPosition
	{
		public string State { get; set; }
		public double WindowLeft { get; set; }
		public double WindowTop { get; set; }
		public double WindowWidth { get; set; }
		public double WindowHeight { get; set; }

		/// <summary>
		/// A maximized state skips all geometry, so the saved size and position stay untouched and
		/// unused.
		/// </summary>
		public void PositionWindow(Window window)
		{
			if (State == @"maximized")
			{
				window.WindowState = WindowState.Maximized;
				return;
			}

			// get our virtual desktop by unionizing all the displays
			Rect desktop_rect = new Rect(0, 0, 0, 0);

			// Starting from an empty rect at the origin, the union always includes point (0,0),
			// even if no screen covers it.
			foreach (System.Windows.Forms.Screen screen in System.Windows.Forms.Screen.AllScreens)
			{
				Rect display_rect = new Rect(screen.Bounds.X, screen.Bounds.Y, screen.Bounds.Width, screen.Bounds.Height);			
				desktop_rect.Union(display_rect);
			}

			double win_left = this.WindowLeft;
			double win_top = this.WindowTop;
			double win_width = this.WindowWidth;
			double win_height = this.WindowHeight;

			// handle external override
			if (double.IsNaN(win_width))
			{
				// window width must be set using explicit value (e.g. 1.0 does not work), not proportional value
				win_width = desktop_rect.Width;
			}
			// NaN in either size, set from outside, means fill the whole virtual desktop in that
			// direction.
			if (double.IsNaN(win_height))
			{
				// window height must be set using explicit value (e.g. 1.0 does not work), not proportional value
				win_height = desktop_rect.Height;
			}

			// Pull the left and top edges onto the desktop first, then shift back if the far edge
			// overflows. For example, left 1800 and width 400 on a desktop with right edge 1920
			// gives left 1520.
			win_left = Math.Max(win_left, desktop_rect.X);
			win_top = Math.Max(win_top, desktop_rect.Y);

			// ensure the window is within the desktop
			if (win_left + win_width > desktop_rect.Right)
			{
				win_left = desktop_rect.Right - win_width;
			}
			if (win_top + win_height > desktop_rect.Bottom)
			{
				win_top = desktop_rect.Bottom - win_height;
			}

			// move/resize usin WPF
			window.WindowState = WindowState.Normal;
			// The clamped values are written back, so a later save keeps the corrected placement.
			this.WindowLeft = win_left;
			this.WindowTop = win_top;
			this.WindowWidth = win_width;
			this.WindowHeight = win_height;
			window.Left = this.WindowLeft;
			window.Top = this.WindowTop;
			window.Width = this.WindowWidth;
			window.Height = this.WindowHeight;
		}

		/// <summary>
		/// Size and position are saved even when maximized, so they still reflect the window's
		/// restored geometry.
		/// </summary>
		public void UpdateFrom(Window window)
		{
			this.State = window.WindowState == WindowState.Maximized ? @"maximized" : @"normal";
			this.WindowLeft = window.Left;
			this.WindowTop = window.Top;
			this.WindowWidth = window.Width;
			this.WindowHeight = window.Height;
		}
	}

	public class ConfigData
	{
		public WindowPosition MainWindow
		{
			get;
			set;
		}

		public WindowPosition EditDialog
		{
			get;
			set;
		}
	}
}
