/*
 * Edits an existing group or creates a new one inside a Domain. For an existing group, name
 * changes are written back when the window closes and the domain is told to refresh. For a new
 * group the window waits for the Add button, gives the group a random Name and calls
 * Domain.AddGroup. It then closes on the group's Added event or restores the form on Errored. A
 * policy chosen in the combo box is applied to the domain at once in either mode.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;

namespace DorriTor
{
	public partial class GroupDetail : Window
	{
		//------------------------------------------------------------------------
		public GroupDetail(Group a_group, Domain a_domain)
		{
			InitializeComponent();
			this.Group = a_group;
			this.Domain = a_domain;

			// Save when closing the window if just editing a group
			if(!this.Group.New)
			{
				// Returning here means the Added and Errored handlers below are attached only for
				// new groups.
				SaveOnClose = true;
				return;
			}

			// if creating a group, change the header to mention this
			{
				x_header.Text = "NEW GROUP";
				// Added closes the window; because SaveOnClose stays false for new groups,
				// OnClosed then does no saving.
				Group.Added += (object a_sender, EventArgs a_args) =>
				{
					this.Close();
				};

				// Errored undoes what x_addButton_Click hid and disabled, so the user can change
				// the name and try again.
				Group.Errored += (object a_sender, EventArgs a_args) =>
				{
					x_error.Text = "Error when adding group.";
					x_errorBorder.Visibility = Visibility.Visible;
					x_loading.Visibility = Visibility.Collapsed;
					x_groupScrollViewer.Visibility = Visibility.Visible;
					x_addButton.IsEnabled = true;
					x_cancelButton.IsEnabled = true;
				};
			}
		}

		//------------------------------------------------------------------------
		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);

			// remove the icon and title as we draw our own
			Win32Bridge.HideIconAndTitle(this);

			x_nameEdit.Text = Group.DisplayName;

			if(Domain.ActiveDirectoryManaged)
			{
				// show the cn if this is an AD managed domain
				x_cnGrid.Visibility = Visibility.Visible;
				x_cnEdit.Text = Group.Name;

				// don't allow editing the group name in an AD managed domain
				x_nameEdit.IsEnabled = false;

				// support text
				x_warning.Text = Group.DisplayName + " is currently managed by Active Directory.";
				x_warningBorder.Visibility = Visibility.Visible;
			}

			// Check if new group, if so hide right buttons where needed.
			// focus on name edit
			if(Group.New)
			{
				x_closeButton.Visibility = Visibility.Collapsed;
				x_nameEdit.Focus();
			}
			// else hide new group buttons
			else
			{
				x_addButton.Visibility = Visibility.Collapsed;
				x_cancelButton.Visibility = Visibility.Collapsed;
			}

			// Load policies into list
			foreach(Policy l_policy in Domain.Policies)
			{
				ComboBoxItem l_item = new ComboBoxItem();
				l_item.Content = l_policy.Name;
				l_item.DataContext = l_policy;

				// Preselects the item whose policy ID matches the group's current policy; if none
				// matches, nothing is selected.
				if(l_policy.ID == Group.Policy)
				{
					l_item.IsSelected = true;
				}

				x_policyCombo.Items.Add(l_item);
			}
		}

		//------------------------------------------------------------------------
		private void x_nameEdit_TextChanged(object sender, TextChangedEventArgs e)
		{
			// don't allow users to save a group without a name
			if(x_nameEdit.Text.Length > 0)
			{
				x_addButton.IsEnabled = true;
			}
			else
			{
				x_addButton.IsEnabled = false;
			}
		}

		//------------------------------------------------------------------------
		private void x_policyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			ComboBoxItem l_comboItem = x_policyCombo.SelectedItem as ComboBoxItem;
			if(l_comboItem != null)
			{
				Policy l_policy = l_comboItem.DataContext as Policy;
				if(l_policy != null)
				{
					// Applied immediately, not deferred to closing or to Add.
					Domain.SetPolicyForGroup(Group, l_policy);
				}
			}
		}

		//------------------------------------------------------------------------
		private void x_addButton_Click(object sender, RoutedEventArgs e)
		{
			Group.DisplayName = x_nameEdit.Text;
			// Name gets a fresh random value, while DisplayName holds what the user typed.
			Group.Name = GenerateUniqueName();

			x_loading.Visibility = Visibility.Visible;
			x_groupScrollViewer.Visibility = Visibility.Collapsed;
			x_addButton.IsEnabled = false;
			x_cancelButton.IsEnabled = false;
			x_errorBorder.Visibility = Visibility.Collapsed;

			// The window stays open, showing the loading state, until Group raises Added or
			// Errored.
			Domain.AddGroup(Group);
		}

		//------------------------------------------------------------------------
		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			if(SaveOnClose)
			{
				// A blank name or an AD-managed domain leaves DisplayName as it was.
				if(x_nameEdit.Text.Length > 0 && !Domain.ActiveDirectoryManaged)
				{
					Group.DisplayName = x_nameEdit.Text;
				}
				Domain.UsersAndPoliciesAndGroupsUpdated();
			}
		}

		//------------------------------------------------------------------------
		string GenerateUniqueName()
		{
			// generate 32 bytes of random data
			byte[] randomBytes = new byte[32];
			RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
			rng.GetBytes(randomBytes);

			// compute hash
			byte[] hash = System.Security.Cryptography.SHA1.Create().ComputeHash(randomBytes);
			// SHA-1 gives 20 bytes. BitConverter writes them as pairs joined by dashes, and
			// removing the dashes and lowering gives 40 hex characters; for example, bytes
			// 0x0A,0xFF become "0aff".
			return BitConverter.ToString(hash).Replace("-", "").ToLower();
		}

		//------------------------------------------------------------------------
		private bool SaveOnClose { get; set; }

		//------------------------------------------------------------------------
		private void x_nameEdit_KeyUp(object sender, KeyEventArgs e)
		{
			if(e.Key == Key.Escape)
			{
				// Escape discards the edit by restoring the stored display name; Return keeps the
				// text, which is saved on close.
				x_nameEdit.Text = Group.DisplayName;
				x_groupScrollViewer.Focus();
			}
			else if(e.Key == Key.Return)
			{
				x_groupScrollViewer.Focus();
			}
		}

		//------------------------------------------------------------------------
		public Group Group { get; set; }

		public Domain Domain { get; set; }
		//------------------------------------------------------------------------
	}
}
