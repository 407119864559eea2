using System;
using System.Windows;
using System.Windows.Controls;

namespace DorriTor
{
	public partial class MediaViewer : UserControl
	{
		public User User
		{
			get
			{
				return m_user;
			}

			set
			{
				if(m_user == value)
				{
					// Nothing to do.
					return;
				}

				// Clear and show the overlay before loading so stale items never appear under a
				// new user.
				x_mediaItems.Items.Clear();
				x_loading.Visibility = Visibility.Visible;
				x_loadingText.Text = "Loading...";

				// Unsubscribe before replacing the user so a late MediaLoaded from the old user
				// cannot overwrite this list.
				if(User != null)
				{
					User.MediaLoaded -= OnMediaLoaded;
				}

				m_user = value;

				if(User != null)
				{
					User.MediaLoaded += OnMediaLoaded;
					User.RequestMedia();
				}
			}
		}

		public MediaViewer()
		{
			InitializeComponent();
			x_mediaHeader.Text = "Media and Files";
		}

		//  ----
		//  Events
		//  ----

		private void OnMediaLoaded(Object a_sender, EventArgs e)
		{
			User sender = a_sender as User;
			if(sender == null)
			{
				// Sender isn't a User?
				// Don't know what to do in that case...
				return;
			}

			if(sender.MediaError != null)
			{
				x_loadingText.Text = sender.MediaError;
				return;
			}

			// The overlay stays visible and reuses its text for the empty state instead of showing
			// an empty list.
			if(User.MediaItems.Count == 0)
			{
				x_loading.Visibility = Visibility.Visible;
				x_loadingText.Text = "No media found.";
				return;
			}

			// Populate the list.
			x_mediaItems.Items.Clear();
			x_loading.Visibility = Visibility.Collapsed;
			
			foreach(MediaItem media in User.MediaItems)
			{
				x_mediaItems.Items.Add(media);
			}
		}

		private void menuOpen_Click(object sender, RoutedEventArgs e)
		{
			// Get the object that was right clicked.
			MenuItem menu = sender as MenuItem;
			// CommandTarget is bound to the context menu's PlacementTarget, the template Grid,
			// whose DataContext is the clicked MediaItem.
			Grid grid = menu.CommandTarget as Grid;
			MediaItem mediaItem = grid.DataContext as MediaItem;

			System.Diagnostics.Process.Start("https://127.0.0.1/media/?m=" + mediaItem.ID);
		}

		private void menuDelete_Click(object sender, RoutedEventArgs e)
		{
			// Get the object that was right clicked.
			MenuItem menu = sender as MenuItem;
			Grid grid = menu.CommandTarget as Grid;
			MediaItem mediaItem = grid.DataContext as MediaItem;

			// Delete the media item.
			User.DeleteMediaItem(mediaItem, (object a_s, EventArgs a_e) =>
			{
				// Refresh the page.
				User user = this.User;
				// Clearing the user first unsubscribes, so assigning the same user again
				// subscribes once and calls RequestMedia, forcing a reload.
				this.User = null;
				this.User = user;
			});
		}

		//  ----
		//  Member Variables
		//  ----

		User m_user;
	}
}
