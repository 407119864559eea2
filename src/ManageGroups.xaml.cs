/*
 * Hosts x_groupConflict over a list of users and opens in one of two modes. Given a user list and
 * a UserPreview, it shows the list at once and tells the preview to refresh on close. Given a
 * domain and server, it loads Active Directory data first, on a BackgroundWorker if that data is
 * not yet loaded. On close it then asks the server to add groups from Active Directory to the
 * domain.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Collections.Generic;

namespace DorriTor
{
	//------------------------------------------------------------------------
	public partial class ManageGroups : Window
	{
		//------------------------------------------------------------------------
		public ManageGroups(List<User> a_userList, UserPreview a_userPreview)
		{
			InitializeComponent();
			UserPreview = a_userPreview;

			x_groupConflict.UserList = a_userList;
			x_loading.Visibility = Visibility.Collapsed;
			x_errorBorder.Visibility = Visibility.Collapsed;
			x_groupConflict.IsEnabled = true;
		}

		//------------------------------------------------------------------------
		public ManageGroups(Domain a_domain, Server a_server)
		{
			InitializeComponent();
			Server = a_server;
			Domain = a_domain;
			if(a_domain.ActiveDirectory.Loaded == false)
			{
				x_loading.Text = "Connecting...";

				// GenerateUserList runs off the UI thread. ProgressChanged and RunWorkerCompleted
				// are raised back on the thread that called RunWorkerAsync, so they can update the
				// controls.
				BackgroundWorker l_worker = new BackgroundWorker();
				l_worker.WorkerReportsProgress = true;
				l_worker.DoWork += delegate(object s, DoWorkEventArgs args)
				{
					a_domain.ActiveDirectory.GenerateUserList(l_worker);
				};
				l_worker.ProgressChanged += delegate(object s, ProgressChangedEventArgs args)
				{
					// A percentage of 0 is shown as the group phase and any other value as the
					// user phase; UserState fills the parentheses.
					if(args.ProgressPercentage == 0)
					{
						x_loading.Text = "Loading Groups (" + args.UserState + ")...";
					}
					else
					{
						x_loading.Text = "Loading Users (" + args.UserState + ")...";
					}
				};
				l_worker.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs args)
				{
					// A null or empty user list counts as failure and shows the directory's Error
					// text; x_groupConflict is not enabled in that case.
					if(a_domain.ActiveDirectory.Users != null && a_domain.ActiveDirectory.Users.Count > 0)
					{
						a_domain.UpdateGroupsWithActiveDirectory();

						x_loading.Visibility = Visibility.Collapsed;
						x_errorBorder.Visibility = Visibility.Collapsed;
						x_groupConflict.IsEnabled = true;

						x_groupConflict.UserList = a_domain.Users;
					}
					else
					{
						x_loading.Visibility = Visibility.Collapsed;
						x_errorBorder.Visibility = Visibility.Visible;
						x_error.Text = a_domain.ActiveDirectory.Error;
					}
				};
				l_worker.RunWorkerAsync();

			}
			else
			{
				if(a_domain.ActiveDirectory.Error != null)
				{
					x_loading.Visibility = Visibility.Collapsed;
					x_errorBorder.Visibility = Visibility.Visible;
					x_error.Text = a_domain.ActiveDirectory.Error;
				}
				else
				{
					x_loading.Visibility = Visibility.Collapsed;
					x_errorBorder.Visibility = Visibility.Collapsed;
					x_groupConflict.IsEnabled = true;
				}
				// Assigned in both branches, even when an error is shown.
				x_groupConflict.UserList = a_domain.Users;
			}
		}

		//------------------------------------------------------------------------
		protected override void OnClosed(EventArgs e)
		{
			// Only the second constructor sets Server and Domain, so windows built with the first
			// one take the UserPreview branch.
			if(Server != null && Domain != null)
			{
				Server.AddGroupFromActiveDirectoryToDomain(Domain, Domain.Users, this);
			}
			else if(UserPreview != null)
			{
				UserPreview.UserListUpdate();
			}
			base.OnClosed(e);
		}

		//------------------------------------------------------------------------
		public Server Server { get; set; }

		//------------------------------------------------------------------------
		public Domain Domain { get; set; }

		//------------------------------------------------------------------------
		public UserPreview UserPreview { get; set; }
		//------------------------------------------------------------------------
	}
	//------------------------------------------------------------------------
}
