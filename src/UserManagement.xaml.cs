/*
 * Shows a domain's groups as an indented tree in a list box and, beside it, the users of the
 * selected group (or of every group) in a sortable grid view with a text filter.
 * DomainUserListUpdate is the entry point: it stores the main window, domain and server, rebuilds
 * the group list while keeping the current selection, then rebuilds the user list. UserListUpdate
 * reads the group list's selected row to choose its users, so a group selection, a filter edit or
 * the hide-disabled toggle each lead back to it. Context menus, the Delete key and drag and drop
 * change the shared Group, User and Policy objects or call Domain methods. This control rebuilds
 * its own lists only after a group drop, the hide-disabled toggle or a click on All Users.
 */
namespace DorriTor
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Animation;

    /// <summary>
    /// Interaction logic for UserManagement.xaml
    /// </summary>
    public partial class UserManagement : UserControl
    {
        /// <summary>
        /// Set once the container StatusChanged handler has been attached, so later initial calls
        /// to UserListUpdate do not attach it a second time.
        /// </summary>
        private bool m_statusChangedAdded;

        public UserManagement()
        {
            // Disabled users start hidden, so the first build leaves out deleted users and the
            // status column.
            this.HideDisabled = true;

            InitializeComponent();
        }

        public Server Server { get; set; }

        public Domain Domain { get; set; }

        public MainWindow MainWindow { get; set; }

        /// <summary>
        /// When true, deleted users are left out of the user list and out of the group labels'
        /// counts, groups whose users are all deleted are left out of the tree, and the status
        /// column is removed.
        /// </summary>
        public bool HideDisabled { get; set; }

        public delegate void ConfigurationChangedHandler(object sender, EventArgs e);

        /// <summary>
        /// Raised only after the hide-disabled menu toggle, with null event arguments.
        /// </summary>
        public event ConfigurationChangedHandler ConfigurationChanged;

        public void DomainUserListUpdated(MainWindow a_mainWindow, Domain a_domain, Server a_server)
        {
            this.MainWindow = a_mainWindow;
            this.Server = a_server;
            this.Domain = a_domain;

            // The selected group is read before GroupListUpdate clears the rows, because the old
            // row objects are discarded by the rebuild.
            Group mSelectedGroup = null;
            ListBoxItem mSelectedItem = x_groupList.SelectedItem as ListBoxItem;

            if (mSelectedItem != null)
            {
                mSelectedGroup = mSelectedItem.DataContext as Group;
            }

            // With no row selected (All Users) the flag is true, so no row is reselected. When the
            // domain row (null DataContext) was the selection, the flag is false and the group is
            // null, so the domain row is selected again.
            GroupListUpdate(mSelectedGroup, mSelectedItem == null);
            // The initial flag lets UserListUpdate attach its container handler on the first call.
            UserListUpdate(true);
        }

        /// <summary>
        /// Rebuilds the group list from scratch: a domain row with a null DataContext first, then
        /// each root group followed by its descendants. A group row is reselected only if it holds
        /// the same Group object as a_selectedGroup; with a_allUsersSelected true and no group
        /// given, no row is selected, which UserListUpdate treats as All Users mode.
        /// </summary>
        private void GroupListUpdate(Group a_selectedGroup, bool a_allUsersSelected)
        {
            if (this.Domain == null)
            {
                return;
            }

            this.x_groupList.Items.Clear();

            ListBoxItem mItem = new ListBoxItem();
            // The domain row counts only users with Group 0, not the users inside groups. With 5
            // such users, 2 of them deleted, the label ends in "(3)" while disabled users are
            // hidden and "(5)" otherwise.
            mItem.Content       = this.Domain.DomainName + " (" + this.UserCountForGroup(null, false, this.HideDisabled) + ")";
            mItem.DragEnter    += ListBoxItem_DragEnter;
            mItem.DragLeave    += ListBoxItem_DragLeave;
            mItem.Drop         += ListBoxItem_Drop;

            if (!a_allUsersSelected && a_selectedGroup == null)
            {
                mItem.IsSelected = true;
            }

            // Right-clicking selects the row before its context menu opens, so the selection
            // always matches the row the menu acts on.
            mItem.MouseRightButtonDown += delegate(object sender, MouseButtonEventArgs mArgs)
            {
                ((ListBoxItem)sender).IsSelected = true;
                mArgs.Handled = true;
            };
    
            // Domains that are not Active Directory managed get an Add Group entry here. It has no
            // DataContext, so MenuItem_Click creates a root group with the domain's policy.
            if (!this.Domain.ActiveDirectoryManaged)
            {
                mItem.ContextMenu = new ContextMenu();
                
                MenuItem mAdd = new MenuItem();
                mAdd.Header = "Add Group";
                mAdd.Tag    = "AddGroup";
                mAdd.Click += this.MenuItem_Click;
                
                mItem.ContextMenu.Items.Add(mAdd);
            }

            // A null DataContext marks the domain row; UserListUpdate, Drop and the add-user path
            // all read it as group 0.
            mItem.DataContext = null;

            this.x_groupList.Items.Add(mItem);

            // Only root groups are started here; GroupUpdate adds each one's children below it.
            foreach (Group mGroup in this.Domain.Groups)
            {
                if (mGroup.Parent == 0)
                {
                    this.GroupUpdate(mItem, mGroup, a_selectedGroup, "  ");
                }
            }
        }

        /// <summary>
        /// Rebuilds the user list from the group selection, the filter text and HideDisabled, then
        /// adjusts columns, the filter bar and the sort. a_initial only controls attaching the
        /// container handler.
        /// </summary>
        private void UserListUpdate(bool a_initial)
        {
            if (a_initial && !m_statusChangedAdded)
            {
                // The handler is attached on the first initial call only, so it is added once. It
                // runs whenever the list's containers are regenerated.
                m_statusChangedAdded = true;
                // The handler wires KeyUp and MouseMove onto the containers generated for users. A
                // user whose AddedToList is false and whose container exists is wired and marked,
                // so each container is wired once; users not in the list or not yet realized
                // return no container and wait for a later generation.
                this.x_userList.ItemContainerGenerator.StatusChanged += delegate(object a_sender, EventArgs a_event)
                {
                    if (this.x_userList.ItemContainerGenerator.Status == GeneratorStatus.ContainersGenerated)
                    {
                        foreach (User mUser in this.Domain.Users)
                        {
                            if (mUser.AddedToList == false)
                            {
                                ListViewItem mItem = this.x_userList.ItemContainerGenerator.ContainerFromItem(mUser) as ListViewItem;
                                if (mItem != null)
                                {
                                    mUser.AddedToList = true;
                                    mItem.KeyUp += ListViewItem_KeyUp;
                                    mItem.MouseMove += ListViewItem_MouseMove;
                                }
                            }
                        }
                    }
                };
            }

            // The handler above is attached even without a domain; it reads Domain only when it
            // fires.
            if (this.Domain == null)
            {
                return;
            }

            // All rows are dropped and re-added, so the list is rebuilt in full on every call,
            // including each filter keystroke.
            this.x_userList.Items.Clear();

            GridView mGridView = this.x_userList.View as GridView;
            ListBoxItem mSelectedItem = this.x_groupList.SelectedItem as ListBoxItem;

            bool mLayoutUpdated = false;

            // The Group column is shown only in All Users mode, inserted at index 2. With a group
            // or the domain row selected every shown user is in the same group, so the column is
            // removed.
            if (mSelectedItem == null)
            {
                if (mGridView.Columns.IndexOf(this.x_userListHeaderGroup) == -1)
                {
                    mGridView.Columns.Insert(2, this.x_userListHeaderGroup);

                    mLayoutUpdated = true;
                }
            }
            else
            {
                if (mGridView.Columns.IndexOf(this.x_userListHeaderGroup) != -1)
                {
                    mGridView.Columns.Remove(this.x_userListHeaderGroup);

                    mLayoutUpdated = true;
                }
            }

            // The status column exists only while disabled users are shown, and is appended as the
            // last column.
            if (this.HideDisabled)
            {
                if (mGridView.Columns.IndexOf(this.x_userListHeaderStatus) != -1)
                {
                    mGridView.Columns.Remove(this.x_userListHeaderStatus);

                    mLayoutUpdated = true;
                }
            }
            else
            {
                if (mGridView.Columns.IndexOf(this.x_userListHeaderStatus) == -1)
                {
                    mGridView.Columns.Add(this.x_userListHeaderStatus);

                    mLayoutUpdated = true;
                }
            }

            // A changed column set needs new widths; passing null makes the size handler use the
            // list's ActualWidth.
            if (mLayoutUpdated)
            {
                this.x_userList_SizeChanged(null, null);
            }

            // Highlights the All Users control exactly when no group row is selected.
            this.SelectAllUsers(mSelectedItem == null ? true : false);

            // Counts deleted users that fall in the current scope but were hidden; a non-zero
            // count keeps the filter bar visible.
            int mDeletedCount = 0;

            foreach (User mUser in this.Domain.Users)
            {
                bool mAdd = false;

                // Scope: no selection takes all users, the domain row takes users with Group 0,
                // and a group row takes users whose Group equals that group's ID exactly, not
                // users of its descendants.
                if (mSelectedItem == null)
                {
                    mAdd = true;
                }
                else
                {
                    if (mSelectedItem.DataContext == null && mUser.Group == 0)
                    {
                        mAdd = true;
                    }
                    else if (mSelectedItem.DataContext != null && mUser.Group == (mSelectedItem.DataContext as Group).ID)
                    {
                        mAdd = true;
                    }
                }

                if (mAdd)
                {
                    mAdd = false;

                    // Hidden deleted users are counted and skipped before the text filter is
                    // tried.
                    if (this.HideDisabled && mUser.Deleted)
                    {
                        mDeletedCount++;

                        mAdd = false;
                    }
                    else
                    {
                        // Case-insensitive substring match against ToString, Username, then
                        // AltName when it is not null. An empty filter matches every user, since
                        // any string contains the empty string.
                        if (mUser.ToString().ToLower().Contains(this.x_userListFilter.Text.ToLower()))
                        {
                            mAdd = true;
                        }
                        else if (mUser.Username.ToLower().Contains(this.x_userListFilter.Text.ToLower()))
                        {
                            mAdd = true;
                        }
                        else if (mUser.AltName != null && mUser.AltName.ToLower().Contains(this.x_userListFilter.Text.ToLower()))
                        {
                            mAdd = true;
                        }
                    }
                }

                if (mAdd)
                {
                    // Clearing AddedToList lets the StatusChanged handler wire the container
                    // created for this entry.
                    mUser.AddedToList = false;

                    this.x_userList.Items.Add(mUser);
                }
            }

            // The empty-list notice starts hidden and is shown only inside the branch below.
            this.x_userListEmpty.Visibility = Visibility.Collapsed;

            // The filter bar is hidden only when there is no filter text and nothing was hidden.
            // For example, with an empty filter and 2 deleted users hidden in scope, the bar stays
            // visible with its cue and search icon, and the clear button stays hidden.
            if (this.x_userListFilter.Text.Length == 0 && mDeletedCount == 0)
            {
                this.x_userListFilterBar.Visibility = Visibility.Collapsed;
                this.x_userListFilterClear.Visibility = Visibility.Collapsed;
                this.x_userListFilterCue.Visibility = Visibility.Visible;
                this.x_userListFilterSearch.Visibility = Visibility.Visible;
            }
            else
            {
                this.x_userListFilterBar.Visibility = Visibility.Visible;

                if (this.x_userListFilter.Text.Length != 0)
                {
                    this.x_userListFilterClear.Visibility = Visibility.Visible;
                    this.x_userListFilterCue.Visibility = Visibility.Collapsed;
                    this.x_userListFilterSearch.Visibility = Visibility.Collapsed;
                }
                else
                {
                    this.x_userListFilterClear.Visibility = Visibility.Collapsed;
                    this.x_userListFilterCue.Visibility = Visibility.Visible;
                    this.x_userListFilterSearch.Visibility = Visibility.Visible;
                }

                // The empty notice appears only with the bar visible, so an empty result caused by
                // filtering or hiding is explained, while a group with no users shows nothing.
                if (this.x_userList.Items.Count == 0)
                {
                    this.x_userListEmpty.Visibility = Visibility.Visible;
                }
            }

            // The sorted column is the one with a non-null HeaderTemplate, since
            // ListViewSortColumn clears every other column's template. The up-arrow template means
            // ascending, and the sort is reapplied because the rows were rebuilt.
            foreach (GridViewColumn mColumn in mGridView.Columns)
            {
                if (mColumn.HeaderTemplate != null)
                {
                    ListSortDirection mDirection = (mColumn.HeaderTemplate == this.Resources["HeaderTemplateArrowUp"] ? ListSortDirection.Ascending : ListSortDirection.Descending);
                    // The sort key is taken from the column's DisplayMemberBinding path.
                    string mSortHeader = ((mColumn.DisplayMemberBinding as Binding).Path.Path);

                    this.ListViewSort(this.x_userList, mSortHeader, mDirection);

                    break;
                }
            }
        }

        /// <summary>
        /// Returns true when a_search lies anywhere below a_parent: it is a direct child, or it
        /// lies below one of a_parent's children. For A (ID 1), B (ID 2, Parent 1), C (Parent 2): C
        /// is not a child of A, the loop reaches B, and the recursive call finds C.Parent equal to
        /// 2. A group is not counted as containing itself.
        /// </summary>
        private bool ContainsGroup(Group a_parent, Group a_search)
        {
            if (a_search.Parent == a_parent.ID)
            {
                return true;
            }
            
            foreach (Group mGroup in this.Domain.Groups)
            {
                if (mGroup.Parent == a_parent.ID)
                {
                    if (this.ContainsGroup(mGroup, a_search))
                    {
                        return true;
                    }
                }
            }
    
            return false;
        }

        /// <summary>
        /// Counts users directly in a_group, or with Group 0 when a_group is null. Deleted users
        /// count only when a_hideDisabled is false. With a_includeChildren the counts of child
        /// groups are added recursively; for a null group the children are the root groups, so the
        /// total covers the whole tree.
        /// </summary>
        private int UserCountForGroup(Group a_group, bool a_includeChildren, bool a_hideDisabled)
        {
            int mCount = 0;

            foreach (User mUser in this.Domain.Users)
            {
                if ((a_group == null && mUser.Group == 0) || (a_group != null && mUser.Group == a_group.ID))
                {
                    if (mUser.Deleted == false || a_hideDisabled == false)
                    {
                        mCount++;
                    }
                }
            }

            if (a_includeChildren)
            {
                foreach (Group mGroup in this.Domain.Groups)
                {
                    if ((a_group == null && mGroup.Parent == 0) || (a_group != null && mGroup.Parent == a_group.ID))
                    {
                        mCount += UserCountForGroup(mGroup, a_includeChildren, a_hideDisabled);
                    }
                }
            }
     
            return mCount;
        }

        private void GroupUpdate(ListBoxItem a_item, Group a_group, Group a_selected, string a_indent)
        {
            // Three counts drive the row: the direct count for the label follows HideDisabled,
            // mChildrenCount totals the subtree including deleted users, and mEnabledCount totals
            // the subtree without them.
            int mDirectCount    = this.UserCountForGroup(a_group, false, this.HideDisabled);
            int mChildrenCount  = this.UserCountForGroup(a_group, true, false);
            int mEnabledCount   = this.UserCountForGroup(a_group, true, true);

            // Returning here also skips the whole subtree, because the recursion into children
            // comes later. For example, a subtree with 3 users, all deleted, gives 3 in all and 0
            // enabled, so it is hidden while HideDisabled is set. A group with no users at all is
            // still shown.
            if (mEnabledCount == 0 && mChildrenCount != 0 && this.HideDisabled)
            {
                return;
            }

            ListBoxItem mItem = new ListBoxItem();
            // The indent grows by two spaces for each level, which makes the flat list read as a
            // tree.
            mItem.Content         = a_indent + a_group.DisplayName + " (" + mDirectCount + ")";
            mItem.DragEnter      += ListBoxItem_DragEnter;
            mItem.DragLeave      += ListBoxItem_DragLeave;
            mItem.Drop           += ListBoxItem_Drop;
            // The Group in DataContext is what menus, selection restore, drag and drop and double
            // click read back.
            mItem.DataContext     = a_group;
            // Only group rows get the drag handler; the domain row cannot be dragged.
            mItem.MouseMove      += ListBoxItem_MouseMove;
            mItem.MouseRightButtonDown += delegate(object mSender, MouseButtonEventArgs mArgs)
            {
                ((ListBoxItem)mSender).IsSelected = true;
                mArgs.Handled = true;
            };

            mItem.ContextMenu = new ContextMenu();
            
            MenuItem mView = new MenuItem();
            mView.Header       = "View";
            mView.FontWeight   = FontWeights.Bold;
            mView.Tag          = "ViewGroup";
            mView.DataContext  = a_group;
            mView.Click       += this.MenuItem_Click;

            mItem.ContextMenu.Items.Add(mView);

            MenuItem mPolicy = new MenuItem();
            mPolicy.Header = "Policy";

            // One entry per domain policy, checked when it is the group's policy. Each entry's
            // DataContext is a two-item list, the group and then the policy, which MenuItem_Click
            // reads by position.
            foreach (Policy mGroupPolicy in this.Domain.Policies)
            {
                MenuItem mUpdatePolicy = new MenuItem();
                mUpdatePolicy.Header        = mGroupPolicy.Name;
                mUpdatePolicy.IsChecked     = (mGroupPolicy.ID == a_group.Policy ? true : false);
                mUpdatePolicy.Tag           = "PolicyGroup";
                mUpdatePolicy.Click        += this.MenuItem_Click;
                mUpdatePolicy.DataContext   = new List<Object>() { a_group, mGroupPolicy };

                mPolicy.Items.Add(mUpdatePolicy);
            }

            mItem.ContextMenu.Items.Add(mPolicy);

            // Add Group here passes this group as DataContext, so the new group becomes its child
            // and takes its policy.
            if (!this.Domain.ActiveDirectoryManaged)
            {
                MenuItem mAdd = new MenuItem();
                mAdd.Header       = "Add Group";
                mAdd.Tag          = "AddGroup";
                mAdd.DataContext  = a_group;
                mAdd.Click       += this.MenuItem_Click;

                mItem.ContextMenu.Items.Add(mAdd);
                mItem.ContextMenu.Items.Add(new Separator());
            }

            MenuItem mDisable = new MenuItem();
            mDisable.Header = "Disable";
            mDisable.Tag = "DisableGroup";
            mDisable.DataContext = a_group;

            // Disable is offered only when the subtree holds users, counting deleted ones.
            if (mChildrenCount == 0)
            {
                mDisable.IsEnabled = false;
            }

            mDisable.Click += this.MenuItem_Click;

            mItem.ContextMenu.Items.Add(mDisable);

            MenuItem mDelete = new MenuItem();
            mDelete.Header = "Delete";
            mDelete.Tag = "DeleteGroup";
            mDelete.DataContext = a_group;

            // Delete is offered only for a group whose subtree holds no users at all; the Delete
            // key below is wired on the same condition.
            if (mChildrenCount != 0)
            {
                mDelete.IsEnabled = false;
            }

            mDelete.Click += this.MenuItem_Click;

            mItem.ContextMenu.Items.Add(mDelete);

            if (mChildrenCount == 0)
            {
                mItem.KeyUp += this.ListBoxItem_KeyUp;
            }

            // A reference comparison, so the row is reselected only if the domain still holds the
            // same Group object.
            if (a_selected == a_group)
            {
                mItem.IsSelected = true;
            }

            this.x_groupList.Items.Add(mItem);

            // Children are added right after their parent, so the rows follow depth-first order.
            foreach (Group mGroup in this.Domain.Groups)
            {
                if ((a_group == null && mGroup.Parent == 0) || (mGroup.Parent == a_group.ID))
                {
                    this.GroupUpdate(mItem, mGroup, a_selected, a_indent + "  ");
                }
            }
        }

        /// <summary>
        /// Handles every context menu entry built in this control, choosing the action by the
        /// entry's Tag string. Its DataContext carries the target: a group, a user, a list of
        /// users, or a two-item list pairing one of those with a policy.
        /// </summary>
        private void MenuItem_Click(object a_sender, EventArgs a_event)
        {
            MenuItem mItem = a_sender as MenuItem;

            if (mItem.Tag.Equals("AddGroup"))
            {
                // A null parent (the domain row) gives a root group with the domain's policy;
                // otherwise the new group takes the parent's ID and policy. ID -1 and New mark a
                // group that GroupDetail receives before it exists in the domain.
                Group mParentGroup = mItem.DataContext as Group;
                int mPolicy = this.Domain.Policy;
                int mParent = 0;

                if (mParentGroup != null)
                {
                    mParent = mParentGroup.ID;
                    mPolicy = mParentGroup.Policy;
                }

                Group mGroup = new Group(this.Domain.DebugLog)
                {
                    New = true,
                    ID = -1,
                    Parent = mParent,
                    Policy = mPolicy,
                    DomainName = this.Domain.DomainName
                };

                GroupDetail mGroupDetail = new GroupDetail(mGroup, this.Domain);
                mGroupDetail.Owner = Window.GetWindow(this);
                mGroupDetail.ShowDialog();
            }
            else if (mItem.Tag.Equals("DisableGroup"))
            {
                Group mGroup = mItem.DataContext as Group;

                // The group is disabled through the domain, then UpdateUI is called.
                this.Domain.DisableGroup(mGroup);
                this.Domain.UpdateUI();
            }
            else if (mItem.Tag.Equals("DeleteGroup"))
            {
                Group mGroup = mItem.DataContext as Group;

                // The domain deletes the group; no UpdateUI call follows here.
                this.Domain.DeleteGroup(mGroup);
            }
            else if (mItem.Tag.Equals("ViewGroup"))
            {
                GroupDetail mGroupDetail = new GroupDetail(mItem.DataContext as Group, this.Domain);
                
                mGroupDetail.Owner = Window.GetWindow(this);
                mGroupDetail.ShowDialog();
            }
            else if (mItem.Tag.Equals("ViewUser"))
            {
                UserDetail mUserDetail = new UserDetail(mItem.DataContext as User, this.MainWindow, this.Domain, this.Server, this.Domain.ActiveDirectoryManaged);

                mUserDetail.Owner = Window.GetWindow(this);
                mUserDetail.ShowDialog();
            }
            else if (mItem.Tag.Equals("ViewHistory"))
            {
                this.MainWindow.ShowHistory(mItem.DataContext as User);
            }
            else if (mItem.Tag.Equals("EnabledUser"))
            {
                User mUser = mItem.DataContext as User;

                // Deleted is the disabled flag, so this entry flips a user between enabled and
                // disabled.
                mUser.Deleted = !mUser.Deleted;

                this.Domain.UpdateUI();
            }
            else if (mItem.Tag.Equals("EnableAllUsers"))
            {
                List<User> mUserList = mItem.DataContext as List<User>;

                foreach (User mUser in mUserList)
                {
                    mUser.Deleted = false;
                }

                this.Domain.UpdateUI();
            }
            else if (mItem.Tag.Equals("DisableAllUsers"))
            {
                List<User> mUserList = mItem.DataContext as List<User>;

                foreach (User mUser in mUserList)
                {
                    mUser.Deleted = true;
                }

                this.Domain.UpdateUI();
            }
            else if (mItem.Tag.Equals("PolicyUser"))
            {
                List<Object> mUpdatePolicy = mItem.DataContext as List<Object>;

                // The pair built in x_userList_MouseRightButtonUp holds the user first and the
                // policy second.
                User mUser = mUpdatePolicy[0] as User;
                Policy mPolicyUpdate = mUpdatePolicy[1] as Policy;

                mUser.Policy = mPolicyUpdate.ID;

                this.Domain.UsersAndPoliciesAndGroupsUpdated();
            }
            else if (mItem.Tag.Equals("PolicyGroup"))
            {
                List<Object> mUpdatePolicy = mItem.DataContext as List<Object>;
                Group mGroup = mUpdatePolicy[0] as Group;
                Policy mPolicyUpdate = mUpdatePolicy[1] as Policy;

                // Group policy changes go through the domain rather than setting the field here.
                this.Domain.SetPolicyForGroup(mGroup, mPolicyUpdate);
            }
            else if (mItem.Tag.Equals("PolicyAllUsers"))
            {
                List<Object> mUpdatePolicy = mItem.DataContext as List<Object>;
                // The user list is the one captured when the menu was built, so later selection
                // changes do not affect it.
                List<User> mUserList = mUpdatePolicy[0] as List<User>;
                Policy mPolicyUpdate = mUpdatePolicy[1] as Policy;

                foreach (User mUser in mUserList)
                {
                    mUser.Policy = mPolicyUpdate.ID;
                }

                this.Domain.UsersAndPoliciesAndGroupsUpdated();
            }
        }

        /// <summary>
        /// Dragging a group row with the left button held sends the group's ID as a string. Drop
        /// tells this apart from a user drag by first comparing the data with usernames. Active
        /// Directory managed domains cannot be rearranged by dragging.
        /// </summary>
        private void ListBoxItem_MouseMove(object a_sender, MouseEventArgs a_event)
        {
            if (this.Domain.ActiveDirectoryManaged)
            {
                return;
            }

            ListBoxItem mListBoxItem = a_sender as ListBoxItem;

            if (mListBoxItem != null && a_event.LeftButton == MouseButtonState.Pressed)
            {
                Group mGroup = mListBoxItem.DataContext as Group;

                if (mGroup != null)
                {
                    DragDrop.DoDragDrop(mListBoxItem, Convert.ToString(mGroup.ID), DragDropEffects.Move);
                }
            }
        }

        /// <summary>
        /// Dragging a user row sends the user's username as the drag data.
        /// </summary>
        private void ListViewItem_MouseMove(object a_sender, MouseEventArgs a_event)
        {
            if (this.Domain.ActiveDirectoryManaged)
            {
                return;
            }

            ListViewItem mListViewItem = a_sender as ListViewItem;

            if (mListViewItem != null && a_event.LeftButton == MouseButtonState.Pressed)
            {
                User mUser = this.x_userList.ItemContainerGenerator.ItemFromContainer(mListViewItem) as User;

                DragDrop.DoDragDrop(mListViewItem, mUser.Username, DragDropEffects.Move);
            }
        }

        private void x_userList_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            int mColumns = 0;
            // Usable width is the new width, or ActualWidth when called directly with null, less
            // 10.
            int mWidth = (int)((e == null ? this.x_userList.ActualWidth : e.NewSize.Width) - 10);
            
            // Too narrow a list leaves the column widths as they are.
            if (mWidth < 0)
            {
                return;
            }

            int mUsedWidth = 0;

            ScrollViewer mScrollViewer = Utilities.GetVisualChild<ScrollViewer>(this.x_userList);

            // A visible vertical scroll bar takes a further 17 from the width.
            if (mScrollViewer != null && mScrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible)
            {
                mWidth -= 17;
            }

            GridView mGridView = (GridView)this.x_userList.View;

            foreach (GridViewColumn mColumn in mGridView.Columns)
            {
                mColumns++;
            }

            // Each column gets an equal share and the last takes the remainder. For example, an
            // ActualWidth of 610 with a scroll bar gives 583; with 4 columns the first three get
            // 145 each (435 in all) and the last gets 148.
            int mColumnCellWidth = mWidth / mColumns;
            
            foreach (GridViewColumn mColumn in mGridView.Columns)
            {
                if (mColumn == mGridView.Columns.Last())
                {
                    mColumn.Width = mWidth - mUsedWidth;
                }
                else
                {
                    mColumn.Width = mColumnCellWidth;
                    mUsedWidth += mColumnCellWidth;
                }
            }
        }

        /// <summary>
        /// Delete on a group row (wired only for groups with no users) moves the selection to the
        /// next row, or to the previous one when the row is last, and then deletes the group. With
        /// 5 rows, deleting index 4 selects 3, and deleting index 2 selects 3.
        /// </summary>
        private void ListBoxItem_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                ListBoxItem mItem = sender as ListBoxItem;
                int mIndex = x_groupList.Items.IndexOf(mItem);

                if (mIndex + 1 >= this.x_groupList.Items.Count)
                {
                    // Math.Max keeps the index at 0 or above when the only row is deleted.
                    this.x_groupList.SelectedIndex = Math.Max(0, mIndex - 1);
                }
                else
                {
                    this.x_groupList.SelectedIndex = mIndex + 1;
                }

                Group mGroup = mItem.DataContext as Group;

                this.Domain.DeleteGroup(mGroup);

                e.Handled = true;
            }
        }

        /// <summary>
        /// A gray background marks the row under a drag; DragLeave and Drop reset it.
        /// </summary>
        private void ListBoxItem_DragEnter(object sender, DragEventArgs e)
        {
            ListBoxItem mListBoxItem = sender as ListBoxItem;

            mListBoxItem.Background = Brushes.LightGray;

            e.Handled = true;
        }

        private void ListBoxItem_DragLeave(object sender, DragEventArgs e)
        {
            ListBoxItem mListBoxItem = sender as ListBoxItem;

            mListBoxItem.Background = Brushes.Transparent;

            e.Handled = true;
        }

        /// <summary>
        /// Handles drops of both users and groups onto a group row or the domain row. A user moves
        /// into the target group (group 0 for the domain row); a group is reparented under the
        /// target.
        /// </summary>
        private void ListBoxItem_Drop(object sender, DragEventArgs e)
        {
            if (this.Domain.ActiveDirectoryManaged)
            {
                return;
            }

            ListBoxItem mListBoxItem = sender as ListBoxItem;

            mListBoxItem.Background = Brushes.Transparent;

            // The drop data is first compared with usernames. Only when no user matches is it
            // compared with group IDs, so a username that looks like a number still takes the
            // user path.
            string mDropData = e.Data.GetData(DataFormats.StringFormat) as string;

            foreach (User mUser in this.Domain.Users)
            {
                if (mUser.Username.Equals(mDropData))
                {
                    Group mDrop = mListBoxItem.DataContext as Group;

                    if (mDrop != null)
                    {
                        // The user's group text is set before the domain records the new group ID;
                        // the domain row gives "None" and group 0.
                        mUser.GroupString = mDrop.PathName;

                        this.Domain.SetGroupForUser(mUser, mDrop.ID);
                    }
                    else
                    {
                        mUser.GroupString = "None";

                        this.Domain.SetGroupForUser(mUser, 0);
                    }

                    e.Handled = true;

                    return;
                }
            }

            Group mDropGroup = mListBoxItem.DataContext as Group;
            Group mGroupDropped = null;

            foreach (Group mGroup in this.Domain.Groups)
            {
                if (Convert.ToString(mGroup.ID) == mDropData)
                {
                    mGroupDropped = mGroup;

                    break;
                }
            }

            // Dropped data that is neither a username nor a group ID changes nothing.
            if (mGroupDropped == null)
            {
                return;
            }

            // A group cannot be dropped onto one of its own descendants. If A contains B, dropping
            // A onto B gives ContainsGroup(A, B) true, and nothing changes.
            if (mDropGroup != null && this.ContainsGroup(mGroupDropped, mDropGroup))
            {
                return;
            }

            // Dropping a group onto its own row changes nothing.
            if (mDropGroup == mGroupDropped)
            {
                return;
            }
                        
            // Dropping onto the domain row makes the group a root group with parent 0.
            this.Domain.SetParentForGroup(mGroupDropped, mDropGroup == null ? 0 : mDropGroup.ID);

            // The tree is rebuilt with the moved group reselected, since its position and indent
            // have changed.
            this.GroupListUpdate(mGroupDropped, false);

            e.Handled = true;
        }

        /// <summary>
        /// A change of group selection, including an empty one, rebuilds the user list for the new
        /// scope.
        /// </summary>
        private void x_groupList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.UserListUpdate(false);
        }

        /// <summary>
        /// Builds a context menu at right-button release. Several selected users get a shared menu,
        /// a single user gets a fuller one, and with nothing selected no menu opens.
        /// </summary>
        private void x_userList_MouseRightButtonUp(object a_sender, MouseButtonEventArgs a_event)
        {
            if (this.x_userList.SelectedItems.Count > 1)
            {
                List<User> mUserList = new List<User>();
                
                ContextMenu mContextMenu = new ContextMenu();
                
                // -1 means no policy has been seen yet and -2 means the users differ. For example,
                // policies 3, 3, 5 end as -2, so no policy entry is checked.
                int mCurrentPolicy = -1;
                // Enable appears if any selected user is disabled and Disable if any is enabled,
                // so a mixed selection gets both.
                int mDisableCount = 0;
                int mEnableCount = 0;
                
                foreach (User mUser in this.x_userList.SelectedItems)
                {
                    if (mUser.Deleted)
                    {
                        mDisableCount++;
                    }
                    else
                    {
                        mEnableCount++;
                    }

                    if (mCurrentPolicy == -1)
                    {
                        mCurrentPolicy = mUser.Policy;
                    }
                    else if (mUser.Policy != mCurrentPolicy)
                    {
                        mCurrentPolicy = -2;
                    }

                    mUserList.Add(mUser);
                }
    
                MenuItem mPolicy = new MenuItem();
                mPolicy.Header = "Policy";

                foreach (Policy mPolicyInner in this.Domain.Policies)
                {
                    MenuItem mUpdatePolicy = new MenuItem();
                    mUpdatePolicy.Header = mPolicyInner.Name;
                    mUpdatePolicy.IsChecked = (mPolicyInner.ID == mCurrentPolicy ? true : false);
                    mUpdatePolicy.Tag = "PolicyAllUsers";
                    mUpdatePolicy.Click += this.MenuItem_Click;
                    // Each policy entry pairs the same captured list of users with its policy.
                    mUpdatePolicy.DataContext = new List<Object>() { mUserList, mPolicyInner };

                    mPolicy.Items.Add(mUpdatePolicy);
                }

                mContextMenu.Items.Add(mPolicy);
                mContextMenu.Items.Add(new Separator());

                if (mDisableCount > 0)
                {
                    MenuItem mEnable = new MenuItem();
                    mEnable.Header = "Enable";
                    mEnable.Tag = "EnableAllUsers";
                    mEnable.DataContext = mUserList;
                    mEnable.Click += MenuItem_Click;

                    mContextMenu.Items.Add(mEnable);
                }

                if (mEnableCount > 0)
                {
                    MenuItem mDisable = new MenuItem();
                    mDisable.Header = "Disable";
                    mDisable.Tag = "DisableAllUsers";
                    mDisable.DataContext = mUserList;
                    mDisable.Click += MenuItem_Click;

                    mContextMenu.Items.Add(mDisable);
                }

                // The menu is opened directly and is not attached to the list.
                mContextMenu.IsOpen = true;
            }
            else if (this.x_userList.SelectedItem != null)
            {
                User mUser = this.x_userList.SelectedItem as User;

                ContextMenu mContextMenu = new ContextMenu();

                MenuItem mView = new MenuItem();
                mView.Header      = "View";
                mView.FontWeight  = FontWeights.Bold;
                mView.Tag         = "ViewUser";
                mView.DataContext = mUser;
                mView.Click      += this.MenuItem_Click;
                
                mContextMenu.Items.Add(mView);

                mView = new MenuItem();
                mView.Header = "View History";
                mView.Tag = "ViewHistory";
                mView.DataContext = mUser;
                mView.Click += this.MenuItem_Click;

                mContextMenu.Items.Add(mView);

                MenuItem mPolicy = new MenuItem();
                mPolicy.Header = "Policy";

                foreach (Policy mPolicyInner in this.Domain.Policies)
                {
                    MenuItem mUpdatePolicy = new MenuItem();
                    mUpdatePolicy.Header = mPolicyInner.Name;
                    mUpdatePolicy.IsChecked = (mPolicyInner.ID == mUser.Policy ? true : false);
                    mUpdatePolicy.Tag = "PolicyUser";
                    mUpdatePolicy.Click += this.MenuItem_Click;
                    mUpdatePolicy.DataContext = new List<Object>() { mUser, mPolicyInner };

                    mPolicy.Items.Add(mUpdatePolicy);
                }

                mContextMenu.Items.Add(mPolicy);
                mContextMenu.Items.Add(new Separator());

                MenuItem mDisableEnable = new MenuItem();
                // The header names the action the click performs, the opposite of the user's
                // current state.
                mDisableEnable.Header = mUser.Deleted ? "Enable" : "Disable";
                mDisableEnable.Tag = "EnabledUser";
                mDisableEnable.DataContext = mUser;
                mDisableEnable.Click += this.MenuItem_Click;

                mContextMenu.Items.Add(mDisableEnable);
                mContextMenu.IsOpen = true;
            }
        }

        private void x_groupList_MouseDoubleClick(object a_sender, MouseButtonEventArgs a_event)
        {
            // Walks up the visual tree from the clicked element to its ListBoxItem, stopping at
            // the list itself or at a ListView. The domain row has no group and opens nothing.
            DependencyObject mParent = (DependencyObject)a_event.OriginalSource;

            while (mParent != null && mParent != a_sender && mParent.GetType() != typeof(ListView))
            {
                if (mParent.GetType() == typeof(ListBoxItem))
                {
                    ListBoxItem mListBoxItem = mParent as ListBoxItem;
                    Group mGroup = mListBoxItem.DataContext as Group;

                    if (mGroup == null)
                    {
                        break;
                    }

                    GroupDetail mGroupDetail = new GroupDetail(mGroup, this.Domain);
                    mGroupDetail.Owner = Window.GetWindow(this);
                    mGroupDetail.ShowDialog();

                    break;
                }

                mParent = VisualTreeHelper.GetParent(mParent);
            }
        }

        private void x_userListFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each change to the filter text rebuilds the user list.
            this.UserListUpdate(false);
        }

        private void x_userList_MouseDoubleClick(object a_sender, MouseButtonEventArgs a_event)
        {
            // Walks up from the clicked element to its ListViewItem and opens the user it holds,
            // so clicks on headers or empty space open nothing.
            DependencyObject mParent = (DependencyObject)a_event.OriginalSource;

            while (mParent != null && mParent != a_sender && mParent.GetType() != typeof(ListView))
            {
                if (mParent.GetType() == typeof(ListViewItem))
                {
                    ListViewItem mListViewItem = mParent as ListViewItem;

                    UserDetail mUserDetail = new UserDetail(mListViewItem.Content as User, this.MainWindow, this.Domain, this.Server, this.Domain.ActiveDirectoryManaged);
                    mUserDetail.Owner = Window.GetWindow(this);
                    mUserDetail.ShowDialog();

                    break;
                }

                mParent = VisualTreeHelper.GetParent(mParent);
            }
        }

        private void x_userList_ColumnClick(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader mOriginalHeaderSource = e.OriginalSource as GridViewColumnHeader;

            // The padding header, the empty area right of the last column, does not sort.
            if (mOriginalHeaderSource == null || mOriginalHeaderSource.Role == GridViewColumnHeaderRole.Padding)
            {
                return;
            }

            this.ListViewSortColumn(this.x_userList, mOriginalHeaderSource);
        }

        /// <summary>
        /// The clicked column flips between the up and down arrow templates, starting at ascending
        /// from any other state, and is sorted. Every other column's template is cleared, so at
        /// most one column is marked, which UserListUpdate relies on to reapply the sort.
        /// </summary>
        private void ListViewSortColumn(ListView a_listView, GridViewColumnHeader a_originalHeader)
        {
            GridView mGridView = a_listView.View as GridView;

            foreach (GridViewColumn mColumn in mGridView.Columns)
            {
                if (a_originalHeader.Column == mColumn)
                {
                    ListSortDirection mDirection;

                    if (mColumn.HeaderTemplate == this.Resources["HeaderTemplateArrowUp"])
                    {
                        mColumn.HeaderTemplate = this.Resources["HeaderTemplateArrowDown"] as DataTemplate;
                        mDirection = ListSortDirection.Descending;
                    }
                    else
                    {
                        mColumn.HeaderTemplate = this.Resources["HeaderTemplateArrowUp"] as DataTemplate;
                        mDirection = ListSortDirection.Ascending;
                    }

                    string mSortHeader = ((mColumn.DisplayMemberBinding as Binding).Path.Path);

                    this.ListViewSort(a_listView, mSortHeader, mDirection);
                }
                else
                {
                    mColumn.HeaderTemplate = null;
                }
            }
        }

        private void ListViewSort(ListView a_listView, string a_sortHeader, ListSortDirection a_direction)
        {
            a_listView.Items.SortDescriptions.Clear();
            // Sorting uses a property named after the binding path plus "Sort"; for example a
            // column bound to Username sorts by UsernameSort. Clearing first keeps a single sort
            // key.
            a_listView.Items.SortDescriptions.Add(new SortDescription(a_sortHeader + "Sort", a_direction));
            a_listView.Items.Refresh();
        }

        private void x_userListFilter_KeyUp(object sender, KeyEventArgs e)
        {
            // Escape clears the filter text.
            if (e.Key == Key.Escape)
            {
                this.x_userListFilter.Text = "";
            }
        }

        private void x_userListFilterClear_Click(object sender, RoutedEventArgs e)
        {
            this.x_userListFilter.Text = "";
            this.x_userListFilter.Focus();
        }

        private void DirectorySynchronize_Click(object sender, RoutedEventArgs e)
        {
            SynchronizeWindow mSync = new SynchronizeWindow(this.Server, this.Domain);
            mSync.Owner = Window.GetWindow(this);
            mSync.ShowDialog();
        }

        /// <summary>
        /// Opens the tasks menu below the clicked button. Locally managed domains get Add User and
        /// Add Group, with two bulk test entries for one fixed domain name only. Active Directory
        /// managed domains get the import and Manage Groups entries instead. Both kinds get the
        /// show or hide disabled users toggle.
        /// </summary>
        private void x_userTasks_Click(object sender, RoutedEventArgs e)
        {
            ContextMenu mContextMenu = new ContextMenu();
            MenuItem mMenuItem = null;

            if (!this.Domain.ActiveDirectoryManaged)
            {
                mMenuItem = new MenuItem();
                mMenuItem.Header = "Add User";
                mMenuItem.Tag = "AddUser";
                mMenuItem.Click += Menu_Click;

                mContextMenu.Items.Add(mMenuItem);

                mMenuItem = new MenuItem();
                mMenuItem.Header = "Add Group";
                mMenuItem.Tag = "AddGroup";
                mMenuItem.Click += Menu_Click;

                mContextMenu.Items.Add(mMenuItem);

                if (this.Domain.DomainName.Equals("devtest.example"))
                {
                    mMenuItem = new MenuItem();
                    mMenuItem.Header = "Add 1000 Users";
                    mMenuItem.Tag = "Add1000Users";
                    mMenuItem.Click += Menu_Click;

                    mContextMenu.Items.Add(mMenuItem);

                    mMenuItem = new MenuItem();
                    mMenuItem.Header = "Add 100 Groups";
                    mMenuItem.Tag = "Add100Groups";
                    mMenuItem.Click += Menu_Click;

                    mContextMenu.Items.Add(mMenuItem);
                }
            }
            else
            {
                mMenuItem = new MenuItem();
                mMenuItem.Header = "Import from Active Directory...";
                mMenuItem.Click += this.DirectorySynchronize_Click;

                mContextMenu.Items.Add(mMenuItem);

                mMenuItem = new MenuItem();
                mMenuItem.Header = "Manage Groups";
                mMenuItem.Tag = "ManageGroups";
                mMenuItem.Click += this.Menu_Click;

                mContextMenu.Items.Add(mMenuItem);
            }

            mContextMenu.Items.Add(new Separator());

            mMenuItem = new MenuItem();

            // The header names the action, the opposite of the current HideDisabled state.
            if (this.HideDisabled)
            {
                mMenuItem.Header = "Show Disabled Users";
            }
            else
            {
                mMenuItem.Header = "Hide Disabled Users";
            }

            mMenuItem.Tag = "HideDisabled";
            mMenuItem.Click += Menu_Click;

            mContextMenu.Items.Add(mMenuItem);

            mContextMenu.PlacementTarget = sender as Button;
            mContextMenu.Placement = PlacementMode.Bottom;
            mContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Handles the tasks menu entries by their Tag string; the import entry is wired straight
        /// to DirectorySynchronize_Click.
        /// </summary>
        private void Menu_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mMenuItem = sender as MenuItem;

            if (mMenuItem.Tag.Equals("AddUser"))
            {
                // A new user goes into the selected group and takes its policy. The domain row or
                // All Users mode gives group 0 and the domain's policy.
                int mPolicy = this.Domain.Policy;
                int mGroup = 0;

                ListBoxItem mSelected = this.x_groupList.SelectedItem as ListBoxItem;

                if (mSelected != null)
                {
                    Group mSelectedGroup = mSelected.DataContext as Group;

                    if (mSelectedGroup != null)
                    {
                        mGroup = mSelectedGroup.ID;
                        mPolicy = mSelectedGroup.Policy;
                    }
                }

                User mUser = new User(this.Domain.DebugLog)
                { 
                    New = true, 
                    Group = mGroup,
                    Policy = mPolicy
                };

                UserDetail mUserDetail = new UserDetail(mUser, this.MainWindow, this.Domain, this.Server, this.Domain.ActiveDirectoryManaged);
                mUserDetail.Owner = Window.GetWindow(this);
                mUserDetail.ShowDialog();
            }
            else if (mMenuItem.Tag.Equals("AddGroup"))
            {
                // Add Group from the tasks menu always creates a root group with the domain's
                // policy, whatever row is selected.
                Group mGroup = new Group(this.Domain.DebugLog)
                {
                    New = true,
                    ID = -1,
                    Parent = 0,
                    Policy = Domain.Policy,
                    DomainName = this.Domain.DomainName
                };

                GroupDetail mGroupDetail = new GroupDetail(mGroup, this.Domain);
                mGroupDetail.Owner = Window.GetWindow(this);
                mGroupDetail.ShowDialog();
            }
            else if (mMenuItem.Tag.Equals("Add1000Users"))
            {
                // Adds 1000 generated users straight to the domain, each with a random first and
                // last name from the same list, a username built from them and the domain name,
                // one fixed password and the domain's policy. The same name can come up more than
                // once.
                Random mRandom = new Random();

                for (int mIndex = 0; mIndex < 1000; mIndex++)
                {
                    string[] mFirstNames = { "adams", "allen", "allison", "alvarez", "anderson", "andrews", "armstrong", "arnold", "avila", "bailey", "baker", "barnes", "bennett", "bishop", "boyd", "bradley", "brooks", "brown", "bryan", "burke", "burton", "butler", "campbell", "carlson", "carr", "carter", "chase", "chen", "christensen", "clark", "collins", "comer", "cook", "cooper", "cox", "crawford", "cunningham", "davis", "day", "dean", "dickinson", "edwards", "elliott", "ellis", "evans", "fischer", "fisher", "fong", "ford", "freeman", "frost", "garcia", "gardner", "gomes", "gomez", "gonzales", "graham", "green", "griffin", "hall", "hamilton", "hansen", "hanson", "harris", "harrison", "hartman", "harvey", "hayes", "henderson", "henry", "hernandez", "hill", "holmes", "howard", "hughes", "hunt", "jackson", "jensen", "johnson", "jones", "keller", "kelley", "kennedy", "king", "lane", "long", "lopez", "marsh", "martinez", "mathews", "matthews", "mcdonald", "miller", "mitchell", "moore", "morgan", "morris", "nelson", "newton", "obrien", "oconnor", "olsen", "palmer", "parker", "patterson", "peck", "perkins", "perry", "peterson", "phillips", "powell", "price", "randolph", "reed", "rice", "richardson", "rivera", "rivers", "roberts", "robinson", "rodrigues", "rodriguez", "rogers", "romero", "ruis", "sanders", "santos", "shaw", "short", "silva", "simpson", "smith", "snyder", "spafford", "spencer", "springer", "stafford", "stewart", "stone", "sullivan", "taylor", "thompson", "turner", "walker", "wallace", "walton", "ward", "warner", "watson", "weber", "wells", "white", "williams", "wong", "wood", "woods", "wright", "young", "zimmerman", "zimmermann" };
                    string[] mLastNames = { "adams", "allen", "allison", "alvarez", "anderson", "andrews", "armstrong", "arnold", "avila", "bailey", "baker", "barnes", "bennett", "bishop", "boyd", "bradley", "brooks", "brown", "bryan", "burke", "burton", "butler", "campbell", "carlson", "carr", "carter", "chase", "chen", "christensen", "clark", "collins", "comer", "cook", "cooper", "cox", "crawford", "cunningham", "davis", "day", "dean", "dickinson", "edwards", "elliott", "ellis", "evans", "fischer", "fisher", "fong", "ford", "freeman", "frost", "garcia", "gardner", "gomes", "gomez", "gonzales", "graham", "green", "griffin", "hall", "hamilton", "hansen", "hanson", "harris", "harrison", "hartman", "harvey", "hayes", "henderson", "henry", "hernandez", "hill", "holmes", "howard", "hughes", "hunt", "jackson", "jensen", "johnson", "jones", "keller", "kelley", "kennedy", "king", "lane", "long", "lopez", "marsh", "martinez", "mathews", "matthews", "mcdonald", "miller", "mitchell", "moore", "morgan", "morris", "nelson", "newton", "obrien", "oconnor", "olsen", "palmer", "parker", "patterson", "peck", "perkins", "perry", "peterson", "phillips", "powell", "price", "randolph", "reed", "rice", "richardson", "rivera", "rivers", "roberts", "robinson", "rodrigues", "rodriguez", "rogers", "romero", "ruis", "sanders", "santos", "shaw", "short", "silva", "simpson", "smith", "snyder", "spafford", "spencer", "springer", "stafford", "stewart", "stone", "sullivan", "taylor", "thompson", "turner", "walker", "wallace", "walton", "ward", "warner", "watson", "weber", "wells", "white", "williams", "wong", "wood", "woods", "wright", "young", "zimmerman", "zimmermann" };

                    // NextDouble times (n - 1), rounded by Convert.ToInt32, gives an index from 0
                    // to n - 1. With n = 5, a value of 0.6 gives 2.4, which rounds to 2.
                    int mFirstNameIndex = Convert.ToInt32(mRandom.NextDouble() * (mFirstNames.Count() - 1));
                    int mLastNameIndex = Convert.ToInt32(mRandom.NextDouble() * (mLastNames.Count() - 1));

                    string mFirstName = mFirstNames[mFirstNameIndex];
                    string mLastName = mLastNames[mLastNameIndex];

                    string mUsername = mFirstName + "." + mLastName + "@" + this.Domain.DomainName;
                    string mPassword = "testpass";
                    int mPolicy = this.Domain.Policy;

                    User mUser = new User(this.Domain.DebugLog)
                    {
                        New = true,
                        Policy = mPolicy,
                        Username = mUsername,
                        FirstName = mFirstName,
                        LastName = mLastName,
                        Password = mPassword
                    };

                    this.Domain.AddUser(mUser);
                }
            }
            else if (mMenuItem.Tag.Equals("Add100Groups"))
            {
                // Adds 100 root groups, Group_0 to Group_99, each with ID -1 and the domain's
                // policy, through the domain.
                for (int mIndex = 0; mIndex < 100; mIndex++)
                {
                    string mName = "Group_" + mIndex;

                    Group mGroup = new Group(this.Domain.DebugLog)
                    {
                        New = true,
                        ID = -1,
                        Parent = 0,
                        Policy = Domain.Policy,
                        DomainName = this.Domain.DomainName,
                        Name = mName,
                        DisplayName = mName
                    };

                    this.Domain.AddGroup(mGroup);
                }
            }
            else if (mMenuItem.Tag.Equals("HideDisabled"))
            {
                this.HideDisabled = !this.HideDisabled;

                // After the toggle the tree is rebuilt in All Users mode, since the group that was
                // selected may now be hidden, and then the user list is rebuilt.
                this.GroupListUpdate(null, true);
                this.UserListUpdate(false);

                // Listeners are told that the setting changed; the event is raised only when
                // someone has subscribed.
                if (this.ConfigurationChanged != null)
                {
                    this.ConfigurationChanged(this, null);
                }
            }
            else if (mMenuItem.Tag.Equals("ManageGroups"))
            {
                ManageGroups mManageGroups = new ManageGroups(this.Domain, this.Server);
                mManageGroups.Owner = Window.GetWindow(this);
                mManageGroups.ShowDialog();
            }
        }

        /// <summary>
        /// Marks All Users as the active choice with the fixed highlight color and white text, or
        /// resets it to a transparent background and black text.
        /// </summary>
        private void SelectAllUsers(bool a_selected)
        {
            if (a_selected)
            {
                this.x_allUsers.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#0072BC");
                this.x_allUsers.Foreground = Brushes.White;
            }
            else
            {
                this.x_allUsers.Background = Brushes.Transparent;
                this.x_allUsers.Foreground = Brushes.Black;
            }
        }

        private void x_allUsers_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Rebuilding the group list with no selection puts the control in All Users mode.
            this.GroupListUpdate(null, true);
        }

        private void x_allUsers_MouseEnter(object sender, MouseEventArgs e)
        {
            // The hover color applies only when a group row is selected; in All Users mode the
            // highlighted text stays as it is.
            ListBoxItem mSelected = this.x_groupList.SelectedItem as ListBoxItem;

            if (mSelected != null)
            {
                this.x_allUsers.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#0072BC");
            }
        }

        private void x_allUsers_MouseLeave(object sender, MouseEventArgs e)
        {
            ListBoxItem mSelected = this.x_groupList.SelectedItem as ListBoxItem;

            if (mSelected != null)
            {
                this.x_allUsers.Foreground = Brushes.Black;
            }
        }

        /// <summary>
        /// Delete on a user row moves the selection to the next row, or to the previous one when
        /// the row is last, then marks the user Deleted (disabled, not removed) and calls UpdateUI.
        /// With 3 rows, deleting index 2 selects 1.
        /// </summary>
        private void ListViewItem_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                ListViewItem mItem = sender as ListViewItem;
                int mIndex = this.x_userList.ItemContainerGenerator.IndexFromContainer(mItem);

                if (mIndex + 1 >= this.x_userList.Items.Count)
                {
                    this.x_userList.SelectedIndex = Math.Max(0, mIndex - 1);
                }
                else
                {
                    this.x_userList.SelectedIndex = mIndex + 1;
                }

                User mUser = mItem.DataContext as User;
                
                mUser.Deleted = true;

                this.Domain.UpdateUI();

                e.Handled = true;
            }
        }
    }
}
