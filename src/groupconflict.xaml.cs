/*
 * Lists non-deleted users in a list view whose columns share its width evenly, recomputed on each
 * size change.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DorriTor
{
	/// <summary>
	/// Interaction logic for GroupConflict.xaml
	/// </summary>
	public partial class GroupConflict : UserControl
	{
		public GroupConflict()
		{
			InitializeComponent();
		}

		void x_userList_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// A null argument lets the handler be called directly, using the control's current
			// width.
			int l_availableWidth = (int)((e == null ? x_userList.ActualWidth : e.NewSize.Width) - 10);

			// Too narrow to lay out, so the column widths stay as they are.
			if (l_availableWidth < 0)
				return;

			int l_total = 0;

			ScrollViewer l_scrollViewer = Utilities.GetVisualChild<ScrollViewer>(x_userList);
			l_availableWidth -= (l_scrollViewer != null && l_scrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible) ? 17 : 0;

			GridView l_gridView = (GridView)x_userList.View;
			// Integer division leaves a remainder that the last column absorbs: 100 pixels over 3
			// columns gives 33, 33 and 34.
			int l_newWidth = l_availableWidth / l_gridView.Columns.Count;

			foreach (GridViewColumn l_column in l_gridView.Columns)
			{
				if (l_column == l_gridView.Columns.Last())
					l_column.Width = l_availableWidth - l_total;
				else
				{
					l_column.Width = l_newWidth;
					l_total += l_newWidth;
				}
			}
		}

		public List<User> UserList
		{
			set
			{
				x_userList.Items.Clear();

				foreach (User user in value)
				{
					if (!user.Deleted)	// don't show deleted users
						x_userList.Items.Add(user);
				}
			}
		}
	}
}
