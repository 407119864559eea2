/*
 * Loads users from an ActiveDirectory object on a background worker and shows them in two views: a
 * flat, filterable list and a tree grouped by each user's pending group. Setting the
 * ActiveDirectory property starts the load. If the load finds no users, it retries once after
 * ChangeCNtoOU. UserListUpdate rebuilds both views from UserList, the filter text and
 * HideDisabled. The menu, context-menu and double-click handlers change those flags or a user's
 * Deleted state, then call UserListUpdate again.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace DorriTor
{
    public partial class UserPreview : UserControl
	{
		public delegate void UserPreviewLoadedHandler(object sender, EventArgs e);
		/// <summary>
		/// Raised once loading has finished, either with users shown or with the final error text.
		/// It is not raised after the first empty attempt that leads to the OU retry. The sender is
		/// this control and the arguments are null.
		/// </summary>
		public event UserPreviewLoadedHandler UserPreviewLoaded;

        public UserPreview()
		{
			InitializeComponent ();
			// Allows one OU retry if the first load returns no users.
			AttemptOU = true;
            HideDisabled = true;
		}

		/// <summary>
		/// True when any user that is not Deleted has more than one entry in ActiveDirectoryGroups.
		/// False when UserList is null, empty or holds only deleted users.
		/// </summary>
		public bool NeedsGroupConflict
		{
			get
			{
				if (UserList == null)
					return (false);
				foreach (User l_user in UserList)
				{
					if (!l_user.Deleted)
					{
						if (l_user.ActiveDirectoryGroups.Count > 1)
							return (true);
					}
				}
				return (false);
			}
		}

		/// <summary>
		/// Runs GenerateUserList off the UI thread and passes it the worker so it can report
		/// progress. Because the BackgroundWorker is created on the UI thread, the ProgressChanged
		/// and RunWorkerCompleted handlers run back on the UI thread, where they can touch the
		/// controls.
		/// </summary>
		private void GenerateList()
		{
			BackgroundWorker l_worker = new BackgroundWorker ();
			l_worker.WorkerReportsProgress = true;
			l_worker.DoWork += (object s, DoWorkEventArgs args) => {
				m_activeDirectory.GenerateUserList(l_worker);
			};
			l_worker.ProgressChanged += delegate(object s, ProgressChangedEventArgs args)
			{
				// A progress value of 0 marks the group-loading phase, and any other value marks
				// the user phase. UserState supplies the text shown in brackets.
				if (args.ProgressPercentage == 0)
					x_userlistError.Text = "Loading Groups (" + args.UserState + ")...";
				else
					x_userlistError.Text = "Loading Users (" + args.UserState + ")...";
			};
			l_worker.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs args)
			{

				UserList = m_activeDirectory.Users;
				if (UserList != null && UserList.Count > 0)
				{
					UserListUpdate ();
					x_stackLoading.Visibility = Visibility.Collapsed;
					x_stackLoaded.Visibility = Visibility.Visible;
				}
				else
				{
					// AttemptOU is cleared before the recursive GenerateList call, so a second
					// empty result falls through to ChangeBack and shows the error instead of
					// retrying forever. "No users found." is filled in only when no error was
					// recorded.
					if (AttemptOU)
					{
						if (m_activeDirectory.Error == null)
							m_activeDirectory.Error = "No users found.";
						AttemptOU = false;
						m_activeDirectory.ChangeCNtoOU ();
						x_userlistError.Text = "Attempting OU instead...";
						GenerateList ();
						// Returns early so UserPreviewLoaded fires only when the retried load
						// completes.
						return;
					}

					m_activeDirectory.ChangeBack ();
					x_userlistError.Text = m_activeDirectory.Error;
				}
				if (UserPreviewLoaded != null)
					UserPreviewLoaded(this, null);
			};
			l_worker.RunWorkerAsync ();
		}

		/// <summary>
		/// Write-only. Each new directory resets the view to the loading state and re-arms the
		/// single OU retry before loading starts.
		/// </summary>
		public ActiveDirectory ActiveDirectory	
		{
			set
			{
				m_activeDirectory = value;
				x_userlistError.Text = "Connecting...";
				x_stackLoading.Visibility = Visibility.Visible;
				x_stackLoaded.Visibility = Visibility.Collapsed;
				AttemptOU = true;
				GenerateList ();
			}
		}

		/// <summary>
		/// Returns the tree item for a group, creating it on first use. When NestedGroups is on,
		/// the parent group's item is resolved first by recursion, and the new item is attached
		/// under it; otherwise it goes under a_topParent. The cache keeps each group to one item.
		/// Example: if C's parent is B and B's parent is A, the call for C creates A under the top
		/// item, B under A and C under B. A later group D whose parent is B gets B back from the
		/// cache.
		/// </summary>
		private TreeViewItem TreeViewItemFromGroup(Group a_group, TreeViewItem a_topParent, Dictionary<Group, TreeViewItem> a_cache, TreeView a_treeView)
		{
			if (a_cache.ContainsKey (a_group))
				return (a_cache [a_group]);

			TreeViewItem l_currentParent = null;

			if (a_group.PendingActiveDirectoryGroup != null && m_activeDirectory.NestedGroups)
				l_currentParent = TreeViewItemFromGroup (a_group.PendingActiveDirectoryGroup, a_topParent, a_cache, a_treeView);

			TreeViewItem l_groupHeader = new TreeViewItem ();
			l_groupHeader.Header = a_group.DisplayName;
			l_groupHeader.DataContext = a_group;
			l_groupHeader.IsExpanded = true;

			if (l_currentParent != null)
				l_currentParent.Items.Add (l_groupHeader);
			else
				a_topParent.Items.Add (l_groupHeader);

			a_cache [a_group] = l_groupHeader;

			return (l_groupHeader);
		}

		/// <summary>
		/// Sorts each level that has children, then recurses into them. The sort key is the
		/// property path DataContext.DisplayNameGroupsFirstSort, read from each child TreeViewItem,
		/// so every child needs a DataContext that exposes that property.
		/// </summary>
		public void SortItems(TreeViewItem a_item)
		{
			if (a_item.Items != null && a_item.Items.Count > 0)
			{
				a_item.Items.SortDescriptions.Clear();
				a_item.Items.SortDescriptions.Add(new SortDescription("DataContext.DisplayNameGroupsFirstSort", ListSortDirection.Ascending));
				a_item.Items.Refresh();
				foreach (TreeViewItem l_item in a_item.Items)
					SortItems(l_item);
			}
		}

		/// <summary>
		/// Rebuilds the list and the tree from UserList. Needs UserList and the ActiveDirectory to
		/// be set first, because both are read without null checks.
		/// </summary>
		public void UserListUpdate()
		{
			int l_skipDeletedCount = 0;
			ActiveUsers = 0;
			x_userList.Items.Clear ();
			x_userTree.Items.Clear ();

			// Stands for users with no pending group. It is also the tree's root item, labelled
			// with the domain name.
			Group l_noGroup = new Group(null);
			l_noGroup.Name = l_noGroup.DisplayName = m_activeDirectory.DomainName;

			Dictionary<Group, List<User>> l_groups = new Dictionary<Group, List<User>>();

			foreach (User l_user in UserList)
			{
				bool l_result = false;

				// Disabled users hidden here are counted so that the summary can switch to
				// "Filtered Results".
				if (l_user.Deleted && HideDisabled)
				{
					l_skipDeletedCount++;
					continue;
				}
					
				// Case-insensitive substring match on the display string or the username. An empty
				// filter matches every user, because Contains with an empty string returns true.
				if (l_user.ToString().ToLower().Contains (x_userListFilter.Text.ToLower ()))
					l_result = true;
				else if (l_user.Username.ToLower().Contains (x_userListFilter.Text.ToLower ()))
					l_result = true;
			
				if (l_result)
				{
					x_userList.Items.Add (l_user);
					Group l_group = l_user.PendingActiveDirectoryGroup;
					if (l_group == null)
						l_group = l_noGroup;
					if (l_group != null)
					{
						if (l_groups.ContainsKey (l_group))
						{
							List<User> l_users = l_groups [l_group];
							l_users.Add (l_user);
							l_groups [l_group] = l_users;
						}
						else
						{
							List<User> l_users = new List<User> ();
							l_users.Add (l_user);
							l_groups [l_group] = l_users;
						}
					}
				}

				// ActiveUsers counts enabled users, whether or not they match the filter.
				if (!l_user.Deleted)
					ActiveUsers++;
			}
				
			// Seeding the cache with the root makes TreeViewItemFromGroup return the root for
			// ungrouped users, so it never creates a second item for them.
			Dictionary <Group, TreeViewItem> l_groupCache = new Dictionary<Group, TreeViewItem> ();

			TreeViewItem l_noGroupItem = new TreeViewItem();
			l_noGroupItem.Header = l_noGroup.DisplayName;
			l_noGroupItem.IsExpanded = true;
			x_userTree.Items.Add (l_noGroupItem);
			l_groupCache [l_noGroup] = l_noGroupItem;


			foreach (Group l_group in l_groups.Keys)
			{
				List<User> l_users = l_groups [l_group];
				TreeViewItem l_groupHeader = TreeViewItemFromGroup(l_group, l_noGroupItem, l_groupCache, x_userTree);

				foreach (User l_user in l_users)
				{
					if (l_user.Deleted && HideDisabled)
					{
						l_skipDeletedCount++;
						continue;
					}

					TreeViewItem l_item = new TreeViewItem ();
					l_item.DataContext = l_user;
					TextBlock l_header = new TextBlock();
					TextBlock l_displayName = new TextBlock ();
					l_displayName.Inlines.Add (l_user.ToString ());
					l_header.Inlines.Add (l_displayName);

					// Only reached when HideDisabled is off. Disabled users are then shown greyed
					// and italic.
					if (l_user.Deleted)
					{
						l_displayName.Foreground = Brushes.Gray;
						l_displayName.FontStyle = FontStyles.Italic;
						l_displayName.IsEnabled = false;
					}

					// When the display string differs from the username, the username follows it
					// in faded text.
					if (l_user.ToString() != l_user.Username)
					{
						TextBlock l_usernameSubDisplay = new TextBlock ();
						l_usernameSubDisplay.Opacity = 0.5;
						l_usernameSubDisplay.Inlines.Add ("  " + l_user.Username);
						l_header.Inlines.Add (l_usernameSubDisplay);
					}
					l_item.Header = l_header;
					l_groupHeader.Items.Add (l_item);
				}
			}

			// Sorting runs after all items are added, so every level of the finished tree is
			// ordered.
			SortItems (l_noGroupItem);


			x_userListEmpty.Visibility = Visibility.Hidden;

			// "All Results" shows only when there is no filter text and no disabled user was
			// hidden. Otherwise the matched count is shown against the full UserList count.
			// Example: with 10 users, 2 of them disabled, HideDisabled on and an empty filter, the
			// skip count is 2 and the text reads "Filtered Results | 8 of 10 Total", with the
			// clear button hidden.
			if (x_userListFilter.Text.Length == 0 && l_skipDeletedCount == 0)
			{
				x_userListFilterBar.Visibility = Visibility.Hidden;
				x_userListFilterText.Text = "All Results | " + ActiveUsers + " Active | " + UserList.Count + " Total";
				x_userListFilterClear.Visibility = Visibility.Hidden;
				x_userListFilterCue.Visibility = Visibility.Visible;
				x_userListFilterSearch.Visibility = Visibility.Visible;
			}
			else
			{
				x_userListFilterBar.Visibility = Visibility.Visible;
				x_userListFilterText.Text = "Filtered Results | " + x_userList.Items.Count + " of " + UserList.Count + " Total";
				if (x_userListFilter.Text.Length != 0)
				{
					x_userListFilterClear.Visibility = Visibility.Visible;
					x_userListFilterCue.Visibility = Visibility.Hidden;
					x_userListFilterSearch.Visibility = Visibility.Hidden;
				}
				else
				{
					x_userListFilterClear.Visibility = Visibility.Hidden;
					x_userListFilterCue.Visibility = Visibility.Visible;
					x_userListFilterSearch.Visibility = Visibility.Visible;
				}
				if (x_userList.Items.Count == 0)
				{
					x_userListEmpty.Visibility = Visibility.Visible;
				}
			}

			// The tip appears when potential email usernames exist, none of them duplicate, and
			// the user has not dismissed it with x_warningClear_Click.
			if (m_activeDirectory.ContainsPotentialEmailUsernames && !m_activeDirectory.ContainsEmailUsernamesThatDuplicate && !HideWarning)
			{
				x_warningBorder.Visibility = Visibility.Visible;
				x_warning.Text = "Tip: You can choose to match usernames to either UPN or email by clicking on Tasks.";
			}
			else
				x_warningBorder.Visibility = Visibility.Collapsed;

		}
		public bool HideDisabled { get; set; }
		public bool HideWarning { get; set; }

		public bool AttemptOU { get; set; }
		public int ActiveUsers { get; set; }
		/// <summary>
		/// Replaced from the directory's Users at the end of each load. The handlers below change
		/// its User objects in place.
		/// </summary>
		public List<User> UserList { get; set; }

		private ActiveDirectory m_activeDirectory;


		/// <summary>
		/// Splits the list width among the columns: 6 is always taken off, and 17 more when the
		/// vertical scrollbar is visible. Each column gets a quarter of the rest, the third gets
		/// 1.5 times that, and the last column takes what remains. Example: with four columns, a
		/// new width of 406 and no scrollbar, the columns get 100, 100, 150 and 50.
		/// </summary>
		private void x_userList_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			int l_width = (int)(e.NewSize.Width - 6);
			ScrollViewer l_scrollViewer = Utilities.GetVisualChild<ScrollViewer>(x_userList);
			l_width -= (l_scrollViewer != null && l_scrollViewer.ComputedVerticalScrollBarVisibility == System.Windows.Visibility.Visible ? 17 : 0);
			int l_totalWidth = 0;
			int l_firstWidth = (int)(l_width / 4.0);
			int l_counter = 0;

			GridView l_view = (GridView)x_userList.View;
			foreach (GridViewColumn l_column in l_view.Columns)
			{
				int l_setWidth = l_firstWidth;
				l_counter++;
				// Make the groups column a little wider than the others
				if (l_counter == 3)
					l_setWidth = (int)(l_firstWidth * 1.5);

				if (l_column == l_view.Columns.Last())
					l_column.Width = l_width - l_totalWidth;
				else
				{
					l_column.Width = l_setWidth;
					l_totalWidth += l_setWidth;
				}
			}
		}

		private void x_userListFilter_KeyUp(object sender, KeyEventArgs e)
		{
			// Clearing the text raises TextChanged, which rebuilds the views.
			if (e.Key == Key.Escape)
				x_userListFilter.Text = "";
		}

		private void x_userListFilter_TextChanged(object sender, TextChangedEventArgs e)
		{
			UserListUpdate ();
		}

		private void x_userListFilterClear_Click(object sender, RoutedEventArgs e)
		{
			x_userListFilter.Text = "";
			x_userListFilter.Focus ();
		}

		private void x_userList_ColumnClick(object sender, RoutedEventArgs e)
		{
			GridViewColumnHeader l_source = e.OriginalSource as GridViewColumnHeader;
			// Padding-role headers fill the space after the last column and have no column to
			// sort.
			if (l_source == null || l_source.Role == GridViewColumnHeaderRole.Padding)
				return;

			ListViewSortColumn (x_userList, l_source);
		}

		/// <summary>
		/// Clicking the column that shows the up arrow switches it to descending; any other click
		/// sorts ascending. Other columns lose their arrow template. The template is compared by
		/// reference with the resource.
		/// </summary>
		private void ListViewSortColumn(ListView a_listView, GridViewColumnHeader a_originalHeader)
		{
			GridView l_view = a_listView.View as GridView;
			ListSortDirection l_direction;
			string l_sortHeader;

			foreach (GridViewColumn l_column in l_view.Columns)
			{
				if (a_originalHeader.Column == l_column)
				{
					if (l_column.HeaderTemplate == Resources ["HeaderTemplateArrowUp"])
					{
						l_column.HeaderTemplate = Resources ["HeaderTemplateArrowDown"] as DataTemplate;
						l_direction = ListSortDirection.Descending;
					}
					else
					{
						l_column.HeaderTemplate = Resources ["HeaderTemplateArrowUp"] as DataTemplate;
						l_direction = ListSortDirection.Ascending;
					}
					// The sort key is the column's binding path plus "Sort", so each bound User
					// property needs a matching ...Sort property.
					l_sortHeader =  (l_column.DisplayMemberBinding as Binding).Path.Path;
					ListViewSort(a_listView, l_sortHeader, l_direction);
				}
				else
					l_column.HeaderTemplate = null;
			}
		}

		private void ListViewSort(ListView a_listView, string a_sortHeader, ListSortDirection a_direction)
		{
			a_listView.Items.SortDescriptions.Clear();
			a_listView.Items.SortDescriptions.Add(new SortDescription(a_sortHeader + "Sort", a_direction));
			a_listView.Items.Refresh();
		}

		/// <summary>
		/// Walks up the visual tree from the clicked element to its ListViewItem, stopping at the
		/// sender or any ListView. It opens that user in a modal UserDetail and rebuilds the views
		/// after the dialog closes.
		/// </summary>
		private void x_userList_MouseDoubleClick(object a_sender, MouseButtonEventArgs a_event)
		{
			DependencyObject l_originalClick = a_event.OriginalSource as DependencyObject;
			while (l_originalClick != null && l_originalClick != a_sender && l_originalClick.GetType () != typeof(ListView))
			{
				if (l_originalClick.GetType () == typeof(ListViewItem))
				{
					ListViewItem l_item = l_originalClick as ListViewItem;
					UserDetail l_userDetail = new UserDetail (l_item.Content as User, null, null, null, true);
					l_userDetail.Owner = Window.GetWindow (this);
					l_userDetail.ShowDialog ();
					UserListUpdate ();
					break;
				}
				l_originalClick = VisualTreeHelper.GetParent(l_originalClick);
			}
		}

		/// <summary>
		/// Works like the list version, but group rows have no User DataContext, so a double-click
		/// on one does nothing.
		/// </summary>
		private void x_userTree_MouseDoubleClick(object a_sender, MouseButtonEventArgs a_event)
		{
			DependencyObject l_originalClick = a_event.OriginalSource as DependencyObject;
			while (l_originalClick != null && l_originalClick != a_sender && l_originalClick.GetType () != typeof(ListView)) 
			{
				if (l_originalClick.GetType () == typeof(TreeViewItem))
				{
					TreeViewItem l_item = l_originalClick as TreeViewItem;
					User l_user = l_item.DataContext as User;
					if (l_user == null)
						break;
					UserDetail l_userDetail = new UserDetail (l_user, null, null, null, true);
					l_userDetail.Owner = Window.GetWindow (this);
						l_userDetail.ShowDialog ();
					UserListUpdate ();
					break;
				}
				// VisualTreeHelper.GetParent accepts only visual elements, so the walk stops at
				// anything else.
				if (!(l_originalClick is Visual))
					break;
				l_originalClick = VisualTreeHelper.GetParent(l_originalClick);
			}
		}

		private void x_userListMenuGroups_Click(object sender, RoutedEventArgs e)
		{
			x_userList.Visibility = Visibility.Collapsed;
			x_userTree.Visibility = Visibility.Visible;
		}

		private void x_userListMenuList_Click(object sender, RoutedEventArgs e)
		{
			x_userList.Visibility = Visibility.Visible;
			x_userTree.Visibility = Visibility.Collapsed;
		}

		private void x_userListMenuHide_Click(object sender, RoutedEventArgs e)
		{
			HideDisabled = !HideDisabled;
			UserListUpdate ();
		}

		private void x_userListMenuNestedGroups_Click(object sender, RoutedEventArgs e)
		{
			m_activeDirectory.NestedGroups = !m_activeDirectory.NestedGroups;
			UserListUpdate ();
		}

		private void x_userListMenuImportUPNName_Click(object sender, RoutedEventArgs e)
		{
			m_activeDirectory.ImportsUPN = !m_activeDirectory.ImportsUPN;
			UserListUpdate ();
		}

		private void x_userListMenuManageGroups_Click(object sender, RoutedEventArgs e)
		{
			ManageGroups l_groups = new ManageGroups (UserList, this);
			l_groups.Owner = Window.GetWindow (this);
			l_groups.ShowDialog ();
		}

		private void x_warningClear_Click(object sender, RoutedEventArgs e)
		{
			x_warningBorder.Visibility = Visibility.Collapsed;
			HideWarning = true;
		}
		/// <summary>
		/// Selects the tree item under the pointer, so that MouseRightButtonUp builds its menu for
		/// that item.
		/// </summary>
		private void x_userTree_MouseRightButtonDown(object a_sender, MouseButtonEventArgs a_event)
		{
			DependencyObject l_originalClick = a_event.OriginalSource as DependencyObject;
			while (l_originalClick != null && l_originalClick != a_sender && l_originalClick.GetType () != typeof(ListView))
			{
				if (l_originalClick.GetType () == typeof(TreeViewItem))
				{
					TreeViewItem l_item = l_originalClick as TreeViewItem;
					l_item.IsSelected = true;
					break;
				}
				if (!(l_originalClick is Visual))
					break;
				l_originalClick = VisualTreeHelper.GetParent(l_originalClick);
			}
		}

		/// <summary>
		/// Builds the menu from the selected item's DataContext. A user gets View plus Enable or
		/// Disable, and a group gets Disable. The root item has no DataContext, so it gets no menu.
		/// </summary>
		private void x_userTree_MouseRightButtonUp(object a_sender, MouseButtonEventArgs a_event)
		{
			TreeViewItem l_selectedItem = x_userTree.SelectedItem as TreeViewItem;
			if (l_selectedItem == null)
				return;

			if (l_selectedItem.DataContext is User)
			{

				User l_selectedUser = l_selectedItem.DataContext as User;

				ContextMenu l_menu = new ContextMenu ();

				MenuItem l_item;
				l_item = new MenuItem ();
				l_item.Header = "View";
				l_item.FontWeight = FontWeights.Bold;
				l_item.Tag = "ViewUser";
				l_item.DataContext = l_selectedUser;
				l_item.Click += new RoutedEventHandler (MenuItem_Click);
				l_menu.Items.Add (l_item);
				l_menu.Items.Add (new Separator ());
				l_item = new MenuItem ();
				l_item.Header = (l_selectedUser.Deleted ? "Enable" : "Disable");
				l_item.Tag = "EnabledUser";
				l_item.DataContext = l_selectedUser;
				l_item.Click += new RoutedEventHandler (MenuItem_Click);
				l_menu.Items.Add (l_item);
				l_menu.IsOpen = true;
			}
			else if (l_selectedItem.DataContext is Group)
			{
				Group l_selectedGroup = l_selectedItem.DataContext as Group;

				ContextMenu l_menu = new ContextMenu ();

				MenuItem l_item;
				l_item = new MenuItem ();
				l_item.Header = "Disable";
				l_item.Tag = "DisableGroup";
				l_item.DataContext = l_selectedGroup;
				l_item.Click += new RoutedEventHandler (MenuItem_Click);
				l_menu.Items.Add (l_item);
				l_menu.IsOpen = true;
			}
		}

		private void x_userList_MouseRightButtonUp(object a_sender, MouseButtonEventArgs a_event)
		{
			// With several users selected, Enable appears if any of them is disabled and Disable
			// appears if any is enabled. Both carry a separate list of the selected users.
			if (x_userList.SelectedItems.Count > 1)
			{
				List<User> l_selectedUsers = new List<User> ();

				ContextMenu l_menu = new ContextMenu ();

				int l_enableCount = 0;
				int l_disableCount = 0;

				foreach (User user in x_userList.SelectedItems)
				{
					if (user.Deleted)
						l_enableCount++;
					else
						l_disableCount++;
					l_selectedUsers.Add(user);
				}

				if (l_enableCount > 0)
				{
					MenuItem l_item;
					l_item = new MenuItem ();
					l_item.Header = "Enable";
					l_item.Tag = "EnableAllUsers";
					l_item.DataContext = l_selectedUsers;
					l_item.Click += new RoutedEventHandler (MenuItem_Click);
					l_menu.Items.Add (l_item);
				}
				if (l_disableCount > 0)
				{
					MenuItem l_item;
					l_item = new MenuItem ();
					l_item.Header = "Disable";
					l_item.Tag = "DisableAllUsers";
					l_item.DataContext = l_selectedUsers;
					l_item.Click += new RoutedEventHandler (MenuItem_Click);
					l_menu.Items.Add (l_item);
				}
				l_menu.IsOpen = true;
			}
			else if (x_userList.SelectedItem != null)
			{
				User l_selectedUser = x_userList.SelectedItem as User;

				ContextMenu l_menu = new ContextMenu ();

				MenuItem l_item;
				l_item = new MenuItem ();
				l_item.Header = "View";
				l_item.FontWeight = FontWeights.Bold;
				l_item.Tag = "ViewUser";
				l_item.DataContext = l_selectedUser;
				l_item.Click += new RoutedEventHandler (MenuItem_Click);
				l_menu.Items.Add (l_item);
				l_menu.Items.Add (new Separator ());
				l_item = new MenuItem ();
				l_item.Header = (l_selectedUser.Deleted ? "Enable" : "Disable");
				l_item.Tag = "EnabledUser";
				l_item.DataContext = l_selectedUser;
				l_item.Click += new RoutedEventHandler (MenuItem_Click);
				l_menu.Items.Add (l_item);
				l_menu.IsOpen = true;
			}
		}

		/// <summary>
		/// Chooses the action from the menu item's Tag string and rebuilds the views afterwards.
		/// </summary>
		private void MenuItem_Click(object a_sender, EventArgs a_event)
		{
			MenuItem l_sender = a_sender as MenuItem;
			if (l_sender.Tag.Equals ("DisableGroup"))
			{
				Group l_group = l_sender.DataContext as Group;
				foreach(User l_user in UserList)
				{
					// Compares groups by reference, so only users whose own pending group is this
					// group are disabled, not members of nested child groups.
					if (l_user.PendingActiveDirectoryGroup == l_group)
						l_user.Deleted = true;
				}
				UserListUpdate ();
			}
			else if (l_sender.Tag.Equals ("ViewUser"))
			{
				User l_user = l_sender.DataContext as User;
				UserDetail l_userDetail = new UserDetail (l_user, null, null, null, true);
				l_userDetail.Owner = Window.GetWindow (this);
				l_userDetail.ShowDialog ();
				UserListUpdate ();
			}
			else if (l_sender.Tag.Equals ("EnabledUser"))
			{
				User l_user = l_sender.DataContext as User;
				l_user.Deleted = !l_user.Deleted;
				UserListUpdate ();
			}
			else if (l_sender.Tag.Equals ("EnableAllUsers"))
			{
				List<User> l_users = l_sender.DataContext as List<User>;
				foreach (User l_user in l_users)
				{
					l_user.Deleted = false;
				}
				UserListUpdate ();
			}
			else if (l_sender.Tag.Equals ("DisableAllUsers"))
			{
				List<User> l_users = l_sender.DataContext as List<User>;
				foreach (User l_user in l_users)
				{
					l_user.Deleted = true;
				}
				UserListUpdate ();
			}
		}

		/// <summary>
		/// Builds the menu again on each click, so check marks and the toggle labels show the
		/// current state. The UPN item appears only when potential email usernames exist, and its
		/// label names the mode it switches to.
		/// </summary>
		private void x_userTasks_Click(object sender, RoutedEventArgs e)
		{
			ContextMenu l_menu = new ContextMenu ();

			MenuItem l_item = null;

			l_item = new MenuItem ();
			l_item.Header = "Show In Groups";
			l_item.IsChecked = (x_userTree.Visibility).Equals(Visibility.Visible);
			l_item.Click += new RoutedEventHandler (x_userListMenuGroups_Click);
			l_menu.Items.Add (l_item);

			l_item = new MenuItem ();
			l_item.Header = "Show As List";
			l_item.IsChecked = (x_userList.Visibility).Equals(Visibility.Visible);
			l_item.Click += new RoutedEventHandler (x_userListMenuList_Click);
			l_menu.Items.Add (l_item);

			l_menu.Items.Add (new Separator ());

			l_item = new MenuItem ();
			l_item.Header = "Manage Groups";
			l_item.Click += new RoutedEventHandler (x_userListMenuManageGroups_Click);
			l_menu.Items.Add (l_item);

			l_item = new MenuItem ();
			l_item.Header = "Allow Nested Groups";
			l_item.Tag = "NestedGroups";
			l_item.IsChecked = m_activeDirectory.NestedGroups;
			l_item.Click += new RoutedEventHandler (x_userListMenuNestedGroups_Click);
			l_menu.Items.Add (l_item);

			l_menu.Items.Add (new Separator ());

			if (m_activeDirectory.ContainsPotentialEmailUsernames)
			{
				l_item = new MenuItem ();
				if (m_activeDirectory.ImportsUPN)
					l_item.Header = "Use Email Address As Username";
				else
					l_item.Header = "Use UPN As Username";
				l_item.Tag = "UPN";
				l_item.Click += new RoutedEventHandler (x_userListMenuImportUPNName_Click);
				l_menu.Items.Add (l_item);
				l_menu.Items.Add (new Separator ());
			}

			l_item = new MenuItem ();
			if (HideDisabled)
				l_item.Header = "Show Disabled Users";
			else
				l_item.Header = "Hide Disabled Users";
			l_item.Tag = "HideDisabled";
			l_item.Click += new RoutedEventHandler (x_userListMenuHide_Click);
			l_menu.Items.Add (l_item);

			l_menu.PlacementTarget = sender as Button;
			l_menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
			l_menu.IsOpen = true;
		}
	}
}
