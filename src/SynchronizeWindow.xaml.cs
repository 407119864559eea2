/*
 * Builds and runs a plan that brings a domain's local user list in line with a directory service.
 * Once the window's source is initialized, a directory connection is set up from the domain's
 * settings, and a background worker fetches the directory users. When the fetch finishes,
 * UpdateTaskList compares those users with Domain.Users and fills ImportList with add, disable,
 * group and policy events, which the import log then displays. The Import button hands ImportList
 * to Server.ProcessList, and its callback refreshes the domain. Each rebuild clears both
 * ImportList and the log before refilling them, and toggling nested groups triggers a full
 * rebuild.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DorriTor
{
	public partial class SynchronizeWindow : Window
	{
		/// <summary>
		/// Pending import events in the order they are queued; the same objects are added to the
		/// import log, so status changes show up in the list.
		/// </summary>
		public List<ImportEvent> ImportList { get; set; }
		public ActiveDirectory ActiveDirectory { get; set; }
		public Domain Domain { get; set; }
		public Server Server { get; set; }

		/// <summary>
		/// ImportList is created before InitializeComponent, so it is never null when any handler
		/// runs.
		/// </summary>
		public SynchronizeWindow(Server a_server, Domain a_domain)
		{
			ImportList = new List<ImportEvent>();

			Server = a_server;
			Domain = a_domain;

			InitializeComponent();
		}
		/// <summary>
		/// The settings are copied into a separate ActiveDirectory instance, so changes made here
		/// reach the domain's own settings only where they are written back explicitly, as the
		/// nested-groups toggle does.
		/// </summary>
		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			
			// Initialize directory server from domain settings.
			ActiveDirectory = new ActiveDirectory(null, Domain.DebugLog, Domain.DomainName, null, null);
			ActiveDirectory.Username = Domain.ActiveDirectory.Username;
			ActiveDirectory.Password = Domain.ActiveDirectory.Password;
			ActiveDirectory.Server = Domain.ActiveDirectory.Server;
			ActiveDirectory.ServerPort = Domain.ActiveDirectory.ServerPort;
			ActiveDirectory.UsersDN = Domain.ActiveDirectory.UsersDN;
			ActiveDirectory.GroupsDN = Domain.ActiveDirectory.GroupsDN;
			ActiveDirectory.NestedGroups = Domain.ActiveDirectory.NestedGroups;
			ActiveDirectory.ImportsUPN = Domain.ActiveDirectory.ImportsUPN;

			// Build the import list in background and update when complete.
			UpdateImportList();
		}
		/// <summary>
		/// Puts the UI in a loading state and disables the Import and tasks controls while the
		/// worker runs, so no second rebuild or import can start. Progress with percentage 0 means
		/// groups are loading and any other value means users, with UserState shown in brackets.
		/// </summary>
		private void UpdateImportList()
		{
			ImportList.Clear();
			x_importLog.Items.Clear();
			x_importButton.IsEnabled = false;
			x_loading.Text = "Connecting...";
			x_loading.Visibility = Visibility.Visible;
			x_importTasks.IsEnabled = false;

			BackgroundWorker l_worker = new BackgroundWorker();
			l_worker.WorkerReportsProgress = true;
			l_worker.DoWork += (s, args) =>
			{
				// Runs off the UI thread and is given the worker so it can report progress; its
				// result is read afterwards from ActiveDirectory.Users.
				ActiveDirectory.GenerateUserList(l_worker);
			};
			l_worker.ProgressChanged += (s, args) =>
			{
				if (args.ProgressPercentage == 0)
					x_loading.Text = "Loading Groups (" + args.UserState + ")...";
				else
					x_loading.Text = "Loading Users (" + args.UserState + ")...";
			};
			l_worker.RunWorkerCompleted += (s, args) =>
			{
				List<User> l_list = ActiveDirectory.Users;

				x_importTasks.IsEnabled = true;

				// A null or empty user list counts as a failed fetch, so the directory's Error
				// text is shown instead of a plan.
				if (l_list != null && l_list.Count > 0)
				{
					UpdateTaskList(l_list);

					// The Import button is enabled only when at least one event was queued.
					if (ImportList.Count == 0)
						x_loading.Text = "The user directory is up to date.";
					else
					{
						x_loading.Visibility = System.Windows.Visibility.Collapsed;
						x_importButton.IsEnabled = true;
					}
				}
				else
					x_loading.Text = ActiveDirectory.Error;
			};
			l_worker.RunWorkerAsync();
		}
		/// <summary>
		/// Fits the columns to the list: 6 pixels are taken for the margin and 17 more when the
		/// vertical scrollbar is visible. Every column but the last gets two thirds of that width,
		/// and the last gets the rest. For example, a width of 306 with the scrollbar visible
		/// leaves 283; with two columns, the first gets 283*2/3 = 188 and the last gets 95.
		/// </summary>
		private void x_importLog_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
		{
			int l_width = (int)(e.NewSize.Width - 6);
			ScrollViewer l_scrollViewer = Utilities.GetVisualChild<ScrollViewer>(this.x_importLog);

			if (l_scrollViewer != null && l_scrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible)
				l_width -= 17;

			int l_totalWidth = 0;
			int l_columnWidth = (l_width * 2) / 3;
			GridView l_view = (GridView)x_importLog.View;

			foreach (GridViewColumn l_column in l_view.Columns)
			{
				if (l_column == l_view.Columns.Last())
					l_column.Width = l_width - l_totalWidth;
				else
				{
					l_column.Width = l_columnWidth;
					l_totalWidth += l_columnWidth;
				}
			}
		}
		/// <summary>
		/// Makes two passes. The first pass walks the local users and matches each one to a
		/// directory user by username, ignoring case. Each matched directory user is removed from
		/// a_list, which is the caller's ActiveDirectory.Users list. The second pass therefore sees
		/// only unmatched directory users. l_pendingGroups is passed to every
		/// AddParentGroupImportEvents call, so it carries state across users.
		/// </summary>
		private void UpdateTaskList(List<User> a_list)
		{
			Dictionary<Group, bool> l_pendingGroups = new Dictionary<Group, bool>();
			Dictionary<string, string> l_adGroupDisplayNames = new Dictionary<string, string>();

			// Remove disabled users that are currently enabled, update group membership for users, and save list of group display names.
			foreach (User l_local in Domain.Users)
			{
				try
				{
					User l_active = null;

					foreach (User l_user in a_list)
					{
						if (l_user.Username.ToLower().Equals(l_local.Username.ToLower()))
						{
							// Removing from a_list inside the foreach works only because the loop
							// breaks right afterwards.
							a_list.Remove(l_user);
							l_active = l_user;
							break;
						}
					}

					if (l_active != null)
					{
						// A disable is queued only when the directory marks the user deleted and
						// the local user is not already deleted, so repeated syncs queue nothing
						// new.
						if (l_active.Deleted && !l_local.Deleted)
						{
							string l_importUrl = "https://127.0.0.1/users/";
							string l_importMethod = "PUT";
							// Setting FlagDeleted on top of the existing flags disables the account
							// while keeping every other flag bit. For example, flags 4 becomes 5.
							string	l_importData = "im=" + Uri.EscapeDataString(l_local.Username) + "&flags=" + (l_local.Flags | User.FlagDeleted);

							ImportList.Add(new ImportEvent { Event = "Disable User - " + l_local.Username, User = l_local, URL = l_importUrl, Method = l_importMethod, Data = l_importData });
						}
						if (l_active.ActiveDirectoryGroups != null && l_active.ActiveDirectoryGroups.Count > 0)
						{
							// l_found becomes true when the name of the local user's current
							// group, found by ID, matches any of the user's directory groups,
							// ignoring case; in that case no group update is queued.
							bool l_found = false;
							int l_id = l_local.Group;

							foreach (Group l_group in Domain.Groups)
							{
								if (l_group.ID == l_id)
								{
									foreach (Group l_activeGroup in l_active.ActiveDirectoryGroups)
									{
										if (l_activeGroup.Name.ToLower().Equals(l_group.Name.ToLower()))
											l_found = true;
									}
								}
							}

							Server.AddParentGroupImportEvents(l_active.PendingActiveDirectoryGroup, Domain, l_pendingGroups, Domain.DomainName, ImportList, ActiveDirectory.NestedGroups);

							if (!l_found && l_active.PendingActiveDirectoryGroup != null)
							{
								l_local.PendingActiveDirectoryGroup = l_active.PendingActiveDirectoryGroup;
								string l_importUrl = "https://127.0.0.1/users/";
								string l_importMethod = "PUT";
								string l_importData = "im=" + Uri.EscapeDataString(l_local.Username);

								// A positive ID is sent as the group parameter; otherwise the
								// event carries no group and is flagged with AddGroup instead.
								if (l_local.PendingActiveDirectoryGroup.ID > 0)
								{
									l_importData += "&group=" + l_local.PendingActiveDirectoryGroup.ID;
									
									ImportList.Add(new ImportEvent { Event = "Update Group for User - " + l_local.Username, User = l_local, URL = l_importUrl, Method = l_importMethod, Data = l_importData });
								}
								else
									ImportList.Add(new ImportEvent { Event = "Update Group for User - " + l_local.Username, User = l_local, URL = l_importUrl, Method = l_importMethod, Data = l_importData, AddGroup = true });
							}
						}
						if (l_active.ActiveDirectoryGroups != null)
							foreach (Group l_group in l_active.ActiveDirectoryGroups)
								l_adGroupDisplayNames[l_group.Name.ToLower()] = l_group.DisplayName;

						continue;
					}
					else if (!l_local.Deleted)
					{
						string l_importUrl = "https://127.0.0.1/users/";
						string l_importMethod = "PUT";
						string l_importData = "im=" + Uri.EscapeDataString(l_local.Username) + "&flags=" + (l_local.Flags | User.FlagDeleted);

						ImportList.Add(new ImportEvent { Event = "Disable User - " + l_local.Username, User = l_local, URL = l_importUrl, Method = l_importMethod, Data = l_importData });
					}
				}
				catch (Exception l_exception)
				{
					Server.DebugLog.Add(DebugLog.Error, "Exception on user import event: " + l_exception);
				}
			}

			// Add new users, enabled disabled users, and update policy for users.
			foreach (User l_active in a_list)
			{
				try
				{
					User l_local = null;

					// Matched users were removed in the first pass, so a hit here means the
					// directory returned a second entry with the same username.
					foreach (User l_user in Domain.Users)
					{
						if (l_user.Username.ToLower().Equals(l_active.Username.ToLower()))
						{
							l_local = l_user;
							break;
						}
					}

					if (l_local == null)
					{
						Server.AddParentGroupImportEvents(l_active.PendingActiveDirectoryGroup, Domain, l_pendingGroups, Domain.DomainName, ImportList, ActiveDirectory.NestedGroups);

						string l_importUrl = "https://127.0.0.1/users/";
						string l_importMethod = "POST";
						// The email field is filled with the username.
						string l_importData = "im=" + Uri.EscapeDataString(l_active.Username) + "&email=" + Uri.EscapeDataString(l_active.Username);

						if (l_active.Password != null)
							l_importData += "&password=" + Uri.EscapeDataString(l_active.Password);
						if (l_active.FirstName != null)
							l_importData += "&firstname=" + Uri.EscapeDataString(l_active.FirstName);
						if (l_active.LastName != null)
							l_importData += "&lastname=" + Uri.EscapeDataString(l_active.LastName);
						if (l_active.Image != null)
							l_importData += "&avatar=" + Uri.EscapeDataString(Convert.ToBase64String(l_active.Image));
						if (l_active.AltName != null)
							l_importData += "&altname=" + Uri.EscapeDataString(l_active.AltName);
						if (l_active.PendingActiveDirectoryGroup != null && l_active.PendingActiveDirectoryGroup.ID > 0)
						{
							l_importData += "&group=" + l_active.PendingActiveDirectoryGroup.ID;
						}
						if (l_active.PendingActiveDirectoryGroup != null)
							ImportList.Add(new ImportEvent { Event = "Add User - " + l_active.Username, User = l_active, URL = l_importUrl, Method = l_importMethod, Data = l_importData, AddGroup = true });
						else
							ImportList.Add(new ImportEvent { Event = "Add User - " + l_active.Username, User = l_active, URL = l_importUrl, Method = l_importMethod, Data = l_importData });

						// A new user who is already deleted in the directory gets an add followed
						// by a disable, so the disable runs against an account that exists by
						// then; it sends only the username and sets AddFlags.
						if (l_active.Deleted)
						{
							l_importUrl = "https://127.0.0.1/users/";
							l_importMethod = "PUT";
							l_importData = "im=" + Uri.EscapeDataString(l_active.Username);
							
							ImportList.Add(new ImportEvent { Event = "Disable User - " + l_active.Username, User = l_active, URL = l_importUrl, Method = l_importMethod, Data = l_importData, AddFlags = true });
						}

						// Ignore policy zero or if it's the same as the parent, which will happen when it changes.
						if (l_active.PendingActiveDirectoryGroup != null && l_active.PendingActiveDirectoryGroup.Policy != Domain.Policy && l_active.PendingActiveDirectoryGroup.Policy != 0)
						{
							l_importUrl = "https://127.0.0.1/users/";
							l_importMethod = "PUT";
							l_importData = "im=" + Uri.EscapeDataString(l_active.Username) + "&policy=" + l_active.PendingActiveDirectoryGroup.Policy;
							ImportList.Add(new ImportEvent { Event = "Update User Policy - " + l_active.Username, User = l_active, URL = l_importUrl, Method = l_importMethod, Data = l_importData });
						}
					}
					else
						Domain.DebugLog.Add(DebugLog.Warning, "Import event issue with two users having the same email addresses: " + l_active.Username);
				}
				catch (Exception l_exception)
				{
					Server.DebugLog.Add(DebugLog.Error, "Exception on user import (add) event: " + l_exception);
				}
			}

			// Every event is reset to not waiting with an empty status before it is listed, so
			// nothing looks in progress until Import is pressed.
			x_importLog.Items.Clear();

			foreach (ImportEvent l_event in ImportList)
			{
				l_event.IsWaiting = false;
				l_event.Status = "";
				x_importLog.Items.Add(l_event);
			}
		}
		private void x_importButton_Click(object sender, RoutedEventArgs e)
		{
			// The button is disabled and every event is marked Waiting before processing starts,
			// so a second click cannot start another import.
			x_importButton.IsEnabled = false;

			foreach (ImportEvent l_event in ImportList)
			{
				l_event.IsWaiting = true;
				l_event.Status = "Waiting";
			}

			// The callback runs once processing ends. The domain is refreshed even after errors,
			// but on errors the Import button stays disabled and Cancel is not relabelled Close,
			// so the dialog still reads as unfinished.
			Server.ProcessList(ImportList, x_importLog, x_importProgress, delegate(bool a_error)
			{
				Domain.UsersAndPoliciesAndGroupsUpdated();

				if (!a_error)
				{
					x_importButton.Visibility = Visibility.Collapsed;
					x_closeButton.Content = "Close";
				}
			});
		}
		private void x_userListMenuNestedGroups_Click(object sender, RoutedEventArgs e)
		{
			// The new value is written back to the domain's settings, and then the whole plan is
			// rebuilt with it.
			ActiveDirectory.NestedGroups = !ActiveDirectory.NestedGroups;
			Domain.ActiveDirectory.NestedGroups = ActiveDirectory.NestedGroups;
			UpdateImportList();
		}
		private void x_importTasks_Click(object sender, RoutedEventArgs e)
		{
			// The menu is rebuilt on each click, so its check mark always reflects the current
			// nested-groups setting.
			ContextMenu l_importTasksMenu = new ContextMenu();
			MenuItem l_menuAction = null;

			l_menuAction = new MenuItem();
			l_menuAction.Header = "Allow Nested Groups";
			l_menuAction.Tag = "NestedGroups";
			l_menuAction.IsChecked = ActiveDirectory.NestedGroups;
			l_menuAction.Click += new RoutedEventHandler(x_userListMenuNestedGroups_Click);
			l_importTasksMenu.Items.Add(l_menuAction);

			l_importTasksMenu.PlacementTarget = sender as Button;
			l_importTasksMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
			l_importTasksMenu.IsOpen = true;
		}
	}
}
