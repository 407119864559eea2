/*
 * Shows an image in a window sized to fit it, and closes that window about 100 ms after it loses
 * focus.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Timers;

namespace DorriTor
{
	public partial class ImageView : Window
	{
		//------------------------------------------------------------------------
		public ImageView(ImageSource a_image)
		{
			InitializeComponent();
			x_image.Source = a_image;
		}

		//------------------------------------------------------------------------
		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			// Adds the space around x_grid to the image size; for example, a window 400 wide and a
			// grid 380 wide with a 640-wide image give a Width of 660.
			Width = ActualWidth - x_grid.ActualWidth + x_image.Source.Width;
			Height = ActualHeight - x_grid.ActualHeight + x_image.Source.Height;
		}

		//------------------------------------------------------------------------
		private void Window_Deactivated(object sender, EventArgs e)
		{
			// close the window shortly after it loses focus
			Timer l_timer = new Timer();
			l_timer.Elapsed += new ElapsedEventHandler((Object a_sender, ElapsedEventArgs a_events) =>
			{
				// Stopping on the first tick makes the timer fire once. Elapsed runs off the UI
				// thread, hence BeginInvoke.
				l_timer.Stop();
				this.Dispatcher.BeginInvoke(new Action(() =>
				{
					this.Close();
				}));
			});
			l_timer.Interval = 100;
			l_timer.Enabled = true;
		}
		//------------------------------------------------------------------------
	}
}
