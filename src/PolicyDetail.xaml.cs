/*
 * A WPF window that edits one Policy: each checkbox and selector mirrors a Policy field, and each
 * click handler writes its field straight back to the Policy. After that write, the handler
 * recomputes which dependent sub-options are visible. A new policy is committed only through the
 * Add button, which calls Domain.AddPolicy and then waits for the Policy's Added or Errored event
 * to close the window or show an error. An existing policy keeps its checkbox changes as they
 * happen, and its name and disclaimer text are copied back when the window closes, followed by
 * Domain.UpdateUI. The constructor must assign Policy, Domain and Server before
 * OnSourceInitialized, because that method reads all three to fill the form.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.ComponentModel;
using System.Xaml;

namespace DorriTor
{
    /// <summary>
    /// Interaction logic for PolicyDetail.xaml
    /// </summary>
    public partial class PolicyDetail : Window
    {
        /// <summary>
        /// Takes the policy to edit, the domain that owns it and the server whose storage settings
        /// drive the free-space warning; Policy.New decides whether the window works in add mode or
        /// edit mode.
        /// </summary>
        public PolicyDetail(Policy a_policy, Domain a_domain, Server a_server)
        {
            InitializeComponent(); 
            // Runs after InitializeComponent because it writes to the checkbox controls that
            // InitializeComponent creates.
            UpdateLanguage();
            Policy = a_policy;
            Domain = a_domain;
            Server = a_server;

            // Only an existing policy is written back in OnClosed; a new one is committed solely
            // by the Add button, so closing or cancelling it leaves the name and disclaimer text
            // uncommitted.
            if (!Policy.New)
            {
                SaveOnClose = true;                
            }
            else
            {
                x_header.Text = "NEW POLICY";

                // Domain.AddPolicy reports success through this event, and the window then closes
                // itself; since SaveOnClose stays false in add mode, OnClosed does not copy the
                // fields a second time.
                Policy.Added += delegate(object a_sender, EventArgs a_args)
                {
                    Close();
                };
                // Reverses what x_addButton_Click did (loading view shown, form hidden, buttons
                // disabled) and shows the error, so the user can correct the form and press Add
                // again.
                Policy.Errored += delegate(object a_sender, EventArgs a_args)
                {
                    x_error.Text = "Error when adding policy.";
                    x_errorBorder.Visibility = System.Windows.Visibility.Visible;
                    x_loading.Visibility = System.Windows.Visibility.Hidden;
                    x_policyScrollViewer.Visibility = System.Windows.Visibility.Visible;
                    x_addButton.IsEnabled = true;
                    x_cancelButton.IsEnabled = true;
                };
            }
        }

        /// <summary>
        /// Get domain object.
        /// </summary>
        public Domain Domain { get; set; }

        /// <summary>
        /// Get policy object.
        /// </summary>
        public Policy Policy { get; set; }

        /// <summary>
        /// Get server object.
        /// </summary>
        public Server Server { get; set; }

        /// <summary>
        /// True only for an existing policy; OnClosed checks it to decide whether to copy the name
        /// and disclaimer text into the Policy.
        /// </summary>
        private bool SaveOnClose { get; set; }

        /// <summary>
        /// Fills every control from the Policy once the native window has been created, which
        /// happens after the constructor has assigned Policy, Domain and Server.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            Win32Bridge.HideIconAndTitle(this);

            x_nameEdit.Text = Policy.Name;

            // When this policy is the one the domain points to by ID, its name box is disabled so
            // the name cannot be edited here.
            if (Domain.Policy == Policy.ID)
            {
                x_nameEdit.IsEnabled = false;
            }

            x_policyBonjour.IsChecked = Policy.PolicyBonjour;
            x_policyCloud.IsChecked = Policy.PolicyCloud;
            x_policyDisclaimer.IsChecked = Policy.PolicyDisclaimer;
            x_policyDisclaimerText.Text = Policy.PolicyDisclaimerText;
            x_policyFacebook.IsChecked = Policy.PolicyFacebook;
            x_policyFoursquare.IsChecked = Policy.PolicyFoursquare;
            x_policyIRC.IsChecked = Policy.PolicyIRC;
            x_policyLinkedIn.IsChecked = Policy.PolicyLinkedIn;
            x_policyMSN.IsChecked = Policy.PolicyMSN;
            x_policyMyspaceIM.IsChecked = Policy.PolicyMyspaceIM;
            x_policyOSCAR.IsChecked = Policy.PolicyOscar;
            x_policySkype.IsChecked = Policy.PolicySkype;
            x_policyTwitter.IsChecked = Policy.PolicyTwitter;
            x_policyXMPP.IsChecked = Policy.PolicyXMPP;
            x_policyYahoo.IsChecked = Policy.PolicyYahoo;            
            x_policyPlugins.IsChecked = Policy.PolicyPlugins;
            x_policySkins.IsChecked = Policy.PolicySkins;
            x_policyMail.IsChecked = Policy.PolicyMail;
            // File transfer and media are stored as strings rather than booleans: "off" unchecks
            // the box, and any other value checks it. For example, "p2p" checks the box and
            // selects peer-to-peer below, while "off" unchecks it and still selects peer-to-peer.
            x_policyFileTransfer.IsChecked = (Policy.PolicyFileTransfer != "off");
            x_policyMedia.IsChecked = (Policy.PolicyMedia != "off");            
            x_policyOSCARFT.IsChecked = Policy.PolicyFileTransferOscar;
            x_policyMSNFT.IsChecked = Policy.PolicyFileTransferMSN;
            x_policyBonjourFT.IsChecked = Policy.PolicyFileTransferBonjour;
            x_policyIRCFT.IsChecked = Policy.PolicyFileTransferIRC;
            x_policySkypeFT.IsChecked = Policy.PolicyFileTransferSkype;
            x_policyXMPPFT.IsChecked = Policy.PolicyFileTransferXMPP;
            x_policyYahooFT.IsChecked = Policy.PolicyFileTransferYahoo;
            x_policyOSCARMail.IsChecked = Policy.PolicyOSCARMail;
            x_policyXMPPMail.IsChecked = Policy.PolicyXMPPMail;
            x_policyMSNMail.IsChecked = Policy.PolicyMSNMail;
            x_policyYahooMail.IsChecked = Policy.PolicyYahooMail;
            x_policyMyspaceMail.IsChecked = Policy.PolicyMyspaceMail;
            x_policyFacebookMail.IsChecked = Policy.PolicyFacebookMail;
            x_policyOSCARGroupChats.IsChecked = Policy.PolicyOSCARGroupChats;
            x_policyIRCGroupChats.IsChecked = Policy.PolicyIRCGroupChats;
            x_policyXMPPGroupChats.IsChecked = Policy.PolicyXMPPGroupChats;
            x_policySkypeGroupChats.IsChecked = Policy.PolicySkypeGroupChats;
            x_policyMSNGroupChats.IsChecked = Policy.PolicyMSNGroupChats;
            x_policyYahooGroupChats.IsChecked = Policy.PolicyYahooGroupChats;

            // Only the exact value "server" selects server hosting; "p2p", "off" or any other
            // string falls back to peer-to-peer.
            if (Policy.PolicyFileTransfer == "server")
            {
                x_policyFileTransferServerHosted.IsSelected = true;
            }
            else
            {
                x_policyFileTransferPeerToPeer.IsSelected = true;
            }

            if (Policy.PolicyMedia == "server")
            {
                x_policyMediaServerHosted.IsSelected = true;
            }
            else
            {
                x_policyMediaPeerToPeer.IsSelected = true;
            }

            // These run only after every checkbox and selector above is set, because they read
            // control states rather than the Policy; SpaceUpdate also depends on the hosting
            // selections made just before.
            MediaUpdate();
            FileTransferUpdate();
            MailUpdate();
            GroupChatUpdate();
            DisclaimerUpdate();
            SpaceUpdate();

            // Add mode shows Add and Cancel instead of Close and hides the user list, since a
            // policy not yet added has no members to show.
            if (Policy.New)
            {
                x_closeButton.Visibility = Visibility.Hidden;
                x_nameEdit.Focus();
                x_userHeader.Visibility = Visibility.Hidden;
                x_userBorder.Visibility = Visibility.Hidden;
            }
            else
            {
                x_addButton.Visibility = Visibility.Hidden;
                x_cancelButton.Visibility = Visibility.Hidden;
                // Users marked Deleted are left out of the list, while every group is listed;
                // users and groups share one ListView, so sorting treats them as one collection.
                foreach (var user in Policy.Users)
                {
                    if (!user.Deleted)
                    {
                        x_userList.Items.Add(user);
                    }
                }
                foreach (var group in Policy.Groups)
                {
                    x_userList.Items.Add(group);
                }

                x_userHeader.Visibility = Visibility.Visible;
                x_userBorder.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Shows a free-space warning only when the server does not use GlacierS3 and file transfer
        /// or media is set to server hosting. The drive holding Server.RootDirectory is found by
        /// comparing drive roots without regard to case, so a root directory of D:\Data matches a
        /// drive whose root is d:\. The first ready match sets the text and returns; in every other
        /// case, including no match or a drive that is not ready, the warning is hidden.
        /// </summary>
        private void SpaceUpdate()
        {            
            if (!Server.GlacierS3) // No point showing this with Amazon Glacier, just extra clutter.
            {
                // These checks read the selector states, not the Policy strings, so a hidden
                // selector that still reads server hosting keeps the warning showing even when the
                // checkbox above it is off.
                if (x_policyFileTransferServerHosted.IsSelected || x_policyMediaServerHosted.IsSelected)
                {
                    System.IO.DriveInfo[] drives = System.IO.DriveInfo.GetDrives();

                    foreach (System.IO.DriveInfo drive in drives)
                    {
                        // The root of Server.RootDirectory is the same on every pass through the
                        // loop; it is built again for each drive only so it can be compared with
                        // that drive's root.
                        System.IO.DirectoryInfo d = new System.IO.DirectoryInfo(Server.RootDirectory);

                        if (d.Root.ToString().ToLower().Equals(drive.RootDirectory.ToString().ToLower()) && drive.IsReady)
                        {
                            x_warning.Text = "Hosting files on local machine.  Free space on hard drive " + drive.Name + " is " + Utilities.FileSizePrint(drive.TotalFreeSpace) + ".";
                            x_warningBorder.Visibility = Visibility.Visible;
                            return;
                        }
                    }
                }
            }

            x_warningBorder.Visibility = Visibility.Hidden;                
        }

        /// <summary>
        /// The Add button is enabled only while the name is non-empty, so a new policy cannot be
        /// submitted without a name.
        /// </summary>
        private void x_nameEdit_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (x_nameEdit.Text.Length > 0)
            {
                x_addButton.IsEnabled = true;
            }
            else
            {
                x_addButton.IsEnabled = false;
            }           
        }

        /// <summary>
        /// Sets the protocol checkbox captions from the application's resource strings; the
        /// constructor calls it so every caption is set before the window is shown.
        /// </summary>
        private void UpdateLanguage()
        {
            x_policyBonjour.Content = Properties.Resources.Bonjour;
            x_policyOSCAR.Content = Properties.Resources.OSCAR;
            x_policyFacebook.Content = Properties.Resources.Facebook;
            x_policyIRC.Content = Properties.Resources.IRC;
            x_policyLinkedIn.Content = Properties.Resources.LinkedIn;
            x_policySkype.Content = Properties.Resources.Skype;
            x_policyMSN.Content = Properties.Resources.MSN;
            x_policyFoursquare.Content = Properties.Resources.Foursquare;
            x_policyXMPP.Content = Properties.Resources.XMPP;
            x_policyMyspaceIM.Content = Properties.Resources.MyspaceIM;
            x_policyTwitter.Content = Properties.Resources.Twitter;
            x_policyYahoo.Content = Properties.Resources.Yahoo;
            x_policyCloud.Content = Properties.Resources.EnableCloudHistory;
        }

        /// <summary>
        /// IsChecked is a nullable bool, so Equals(true) counts an unset (null) checkbox the same
        /// as unchecked.
        /// </summary>
        private void MediaUpdate()
        {           
            x_policyMediaType.Visibility = x_policyMedia.IsChecked.Equals(true) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Each protocol's file-transfer option appears only when both the main file-transfer box
        /// and that protocol's box are checked. Hiding an option does not change the Policy value
        /// behind it, so a stored per-protocol setting survives while its option is hidden.
        /// </summary>
        private void FileTransferUpdate()
        {           
            x_policyFileTransferType.Visibility = x_policyFileTransfer.IsChecked.Equals(true) ? Visibility.Visible : Visibility.Collapsed;
            x_policyYahooFT.Visibility = (x_policyFileTransfer.IsChecked.Equals(true) && x_policyYahoo.IsChecked.Equals(true)) ? Visibility.Visible : Visibility.Collapsed;
            x_policyMSNFT.Visibility = (x_policyFileTransfer.IsChecked.Equals(true) && x_policyMSN.IsChecked.Equals(true)) ? Visibility.Visible : Visibility.Collapsed;
            x_policySkypeFT.Visibility = (x_policyFileTransfer.IsChecked.Equals(true) && x_policySkype.IsChecked.Equals(true)) ? Visibility.Visible : Visibility.Collapsed;
            x_policyXMPPFT.Visibility = (x_policyFileTransfer.IsChecked.Equals(true) && x_policyXMPP.IsChecked.Equals(true)) ? Visibility.Visible : Visibility.Collapsed;
            x_policyIRCFT.Visibility = (x_policyFileTransfer.IsChecked.Equals(true) && x_policyIRC.IsChecked.Equals(true)) ? Visibility.Visible : Visibility.Collapsed;
            x_policyBonjourFT.Visibility = (x_policyFileTransfer.IsChecked.Equals(true) && x_policyBonjour.IsChecked.Equals(true)) ? Visibility.Visible : Visibility.Collapsed;
            x_policyOSCARFT.Visibility = (x_policyFileTransfer.IsChecked.Equals(true) && x_policyOSCAR.IsChecked.Equals(true)) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Works the same way as the file-transfer rows: a mail option needs the mail box plus its
        /// protocol. The Myspace mail option depends on the MyspaceIM checkbox.
        /// </summary>
        private void MailUpdate()
        {
            x_policyOSCARMail.Visibility = (x_policyMail.IsChecked.Equals(true) && x_policyOSCAR.IsChecked.Equals(true)) ? Visibility.Visible : Visibility.Collapsed;
            x_policyXMPPMail.Visibility = (x_policyMail.IsChecked.Equals(true) && x_policyXMPP.IsChecked.Equals(true)) ? Visibility.Visible : Visibility.Collapsed;
            x_policyMSNMail.Visibility = (x_policyMail.IsChecked.Equals(true) && x_policyMSN.IsChecked.Equals(true)) ? Visibility.Visible : Visibility.Collapsed;
            x_policyYahooMail.Visibility = (x_policyMail.IsChecked.Equals(true) && x_policyYahoo.IsChecked.Equals(true)) ? Visibility.Visible : Visibility.Collapsed;
            x_policyMyspaceMail.Visibility = (x_policyMail.IsChecked.Equals(true) && x_policyMyspaceIM.IsChecked.Equals(true)) ? Visibility.Visible : Visibility.Collapsed;
            x_policyFacebookMail.Visibility = (x_policyMail.IsChecked.Equals(true) && x_policyFacebook.IsChecked.Equals(true)) ? Visibility.Visible : Visibility.Collapsed;            
        }
        
        /// <summary>
        /// Unlike mail and file transfer, group-chat options need only their own protocol to be
        /// checked, with no main switch above them.
        /// </summary>
        private void GroupChatUpdate()
        {
            x_policyOSCARGroupChats.Visibility = x_policyOSCAR.IsChecked.Equals(true) ? Visibility.Visible : Visibility.Collapsed;
            x_policyIRCGroupChats.Visibility = x_policyIRC.IsChecked.Equals(true) ? Visibility.Visible : Visibility.Collapsed;
            x_policyXMPPGroupChats.Visibility = x_policyXMPP.IsChecked.Equals(true) ? Visibility.Visible : Visibility.Collapsed;
            x_policySkypeGroupChats.Visibility = x_policySkype.IsChecked.Equals(true) ? Visibility.Visible : Visibility.Collapsed;
            x_policyMSNGroupChats.Visibility = x_policyMSN.IsChecked.Equals(true) ? Visibility.Visible : Visibility.Collapsed;
            x_policyYahooGroupChats.Visibility = x_policyYahoo.IsChecked.Equals(true) ? Visibility.Visible : Visibility.Collapsed;            
        }

        /// <summary>
        /// The grid grows when the disclaimer is on, making room for the text box, and shrinks back
        /// when it is off; the text box is Hidden rather than Collapsed, so the grid height alone
        /// sets the layout.
        /// </summary>
        private void DisclaimerUpdate()
        {
            if (x_policyDisclaimer.IsChecked.Equals(true))
            {
                x_policyDisclaimerGrid.Height = 62;
                x_policyDisclaimerText.Visibility = Visibility.Visible;
            }
            else
            {
                x_policyDisclaimerGrid.Height = 22;
                x_policyDisclaimerText.Visibility = Visibility.Hidden;
            }
        }        
        
        /// <summary>
        /// The name and disclaimer text have no per-change handlers, so they are copied into the
        /// Policy here, just before the add. The form is then locked and a loading view shown until
        /// the Added or Errored handler set up in the constructor runs.
        /// </summary>
        private void x_addButton_Click(object sender, RoutedEventArgs e)
        {            
            Policy.Name = x_nameEdit.Text;
            Policy.PolicyDisclaimerText = x_policyDisclaimerText.Text;

            x_loading.Visibility = System.Windows.Visibility.Visible;
            x_policyScrollViewer.Visibility = System.Windows.Visibility.Hidden;
            x_addButton.IsEnabled = false;
            x_cancelButton.IsEnabled = false;
            x_errorBorder.Visibility = Visibility.Hidden;

            Domain.AddPolicy(Policy);                        
        }
        
        /// <summary>
        /// Runs for an existing policy only, and only with a non-empty name; closing with an empty
        /// name skips the whole block, so both the stored name and the disclaimer text keep their
        /// earlier values.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            if (SaveOnClose && x_nameEdit.Text.Length > 0)
            {
                Policy.Name = x_nameEdit.Text;
                Policy.PolicyDisclaimerText = x_policyDisclaimerText.Text;
                
                // Lets the domain refresh whatever displays the policy, now that the name may have
                // changed.
                Domain.UpdateUI();
            }
        }
        
        /// <summary>
        /// Escape reverts the box to the Policy's name, which in edit mode is only rewritten on
        /// close, so it reverts to the name the window opened with. Return keeps the typed text.
        /// Both move focus to the scroll viewer to end editing.
        /// </summary>
        private void x_nameEdit_KeyUp(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Escape:
                    x_nameEdit.Text = Policy.Name;
                    x_policyScrollViewer.Focus();
                    break;
                case Key.Return:
                    x_policyScrollViewer.Focus();
                    break;
            }
        }

        /// <summary>
        /// Shares the list's width among its columns: 6 units are taken off the new width, and 17
        /// more when the vertical scrollbar is showing. Every column but the last gets a third of
        /// the rest, and the last takes whatever remains, so rounding is absorbed there. For
        /// example, a width of 306 with a scrollbar gives 283, then 94 and 94 for the first two
        /// columns and 95 for the last.
        /// </summary>
        private void x_userList_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            int column_total_width = (int)(e.NewSize.Width - 6);

            ScrollViewer scrollViewer = Utilities.GetVisualChild<ScrollViewer>(x_userList);

            if (scrollViewer != null && (scrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible))
            {
                column_total_width -= 17;
            }

            int column_width_assigned = 0;
            int column_width = column_total_width / 3;

            GridView gridView = x_userList.View as GridView;

            foreach (var column in gridView.Columns)
            {
                if (column == gridView.Columns.Last())
                {
                    column.Width = (column_total_width - column_width_assigned);
                    continue;
                }

                column.Width = column_width;
                column_width_assigned += column_width;
            }
        }

        /// <summary>
        /// Clicks that did not come from a column header, and clicks on the padding header that
        /// fills space past the last column, are ignored.
        /// </summary>
        private void x_userList_ColumnClick(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader column_header = e.OriginalSource as GridViewColumnHeader;

            if (column_header == null || column_header.Role == GridViewColumnHeaderRole.Padding)
            {
                return;
            }

            ListViewSortColumn(x_userList, column_header);            
        }

        /// <summary>
        /// Toggles the sort on the clicked column: if its header currently shows the up-arrow
        /// template it switches to descending, otherwise to ascending, so the first click on any
        /// column sorts ascending. Every other column has its template cleared, leaving at most one
        /// arrow on show. The sort key comes from the column's DisplayMemberBinding path.
        /// </summary>
        private void ListViewSortColumn(ListView a_listView, GridViewColumnHeader a_originalHeader)
        {
            GridView gridView = a_listView.View as GridView;

            foreach (var column in gridView.Columns)
            {
                if (a_originalHeader.Column == column)
                {
                    ListSortDirection direction;

                    // Compares against the resource instance itself, so the arrow template
                    // currently assigned is what records the sort direction; no separate field
                    // tracks it.
                    if (column.HeaderTemplate == Resources["HeaderTemplateArrowUp"])
                    {
                        column.HeaderTemplate = Resources["HeaderTemplateArrowDown"] as DataTemplate;

                        direction = ListSortDirection.Descending;
                    }
                    else
                    {
                        column.HeaderTemplate = Resources["HeaderTemplateArrowUp"] as DataTemplate;

                        direction = ListSortDirection.Ascending;
                    }
                    
                    String sort_header = (column.DisplayMemberBinding as System.Windows.Data.Binding).Path.Path;

                    ListViewSort(a_listView, sort_header, direction);
                }
                else
                {
                    column.HeaderTemplate = null;
                }                
            }
        }

        /// <summary>
        /// Sorts by a property named after the binding path with "Sort" appended, so a column bound
        /// to Name sorts on NameSort. The list items must expose such a property. Clearing first
        /// leaves exactly one sort key.
        /// </summary>
        private void ListViewSort(ListView a_listView, String a_sortHeader, ListSortDirection a_direction)
        {
            a_listView.Items.SortDescriptions.Clear();
            a_listView.Items.SortDescriptions.Add(new SortDescription(a_sortHeader + "Sort", a_direction));
            a_listView.Items.Refresh();
        }
        
        /// <summary>
        /// Click handlers like this one write to the Policy at once, so in edit mode each checkbox
        /// change applies before the window closes, and in add mode before Add is pressed.
        /// </summary>
        private void x_policyCloud_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyCloud = x_policyCloud.IsChecked.Equals(true);
        }
        
        /// <summary>
        /// Turning the disclaimer on selects its current text and focuses the box so it can be
        /// typed over right away.
        /// </summary>
        private void x_policyDisclaimer_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyDisclaimer = x_policyDisclaimer.IsChecked.Equals(true);

            DisclaimerUpdate();

            if (x_policyDisclaimer.IsChecked.Equals(true))
            {
                x_policyDisclaimerText.SelectAll();
                x_policyDisclaimerText.Focus();
            }
        }

        /// <summary>
        /// OSCAR drives options in three groups: file transfer, mail and group chat. Each handler
        /// below refreshes only the groups its protocol belongs to.
        /// </summary>
        private void x_policyOSCAR_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyOscar = x_policyOSCAR.IsChecked.Equals(true);
          
            FileTransferUpdate();
            MailUpdate();
            GroupChatUpdate();
        }

        /// <summary>
        /// Facebook appears only among the mail options, so only MailUpdate needs to run.
        /// </summary>
        private void x_policyFacebook_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyFacebook = x_policyFacebook.IsChecked.Equals(true);

            MailUpdate();
        }

        private void x_policyIRC_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyIRC = x_policyIRC.IsChecked.Equals(true);

            FileTransferUpdate();
            GroupChatUpdate();
        }

        /// <summary>
        /// LinkedIn has no dependent options, so nothing is refreshed after the write.
        /// </summary>
        private void x_policyLinkedIn_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyLinkedIn = x_policyLinkedIn.IsChecked.Equals(true);
        }

        private void x_policySkype_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicySkype = x_policySkype.IsChecked.Equals(true);
      
            FileTransferUpdate();
            GroupChatUpdate();
        }

        private void x_policyMSN_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyMSN = x_policyMSN.IsChecked.Equals(true);

            FileTransferUpdate();
            MailUpdate();
            GroupChatUpdate();
        }

        /// <summary>
        /// Bonjour appears only among the file-transfer options.
        /// </summary>
        private void x_policyBonjour_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyBonjour = x_policyBonjour.IsChecked.Equals(true);

            FileTransferUpdate();
        }

        private void x_policyFoursquare_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyFoursquare = x_policyFoursquare.IsChecked.Equals(true);
        }

        private void x_policyXMPP_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyXMPP = x_policyXMPP.IsChecked.Equals(true);

            FileTransferUpdate();
            MailUpdate();
            GroupChatUpdate();
        }

        /// <summary>
        /// Myspace mail depends on this checkbox, so the mail options are refreshed.
        /// </summary>
        private void x_policyMyspaceIM_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyMyspaceIM = x_policyMyspaceIM.IsChecked.Equals(true);

            MailUpdate();
        }

        private void x_policyTwitter_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyTwitter = x_policyTwitter.IsChecked.Equals(true);
        }

        private void x_policyYahoo_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyYahoo = x_policyYahoo.IsChecked.Equals(true);

            FileTransferUpdate();
            MailUpdate();
            GroupChatUpdate();
        }

        /// <summary>
        /// Stores "off" when unchecked, otherwise the mode chosen in the selector. For example, a
        /// checked box with server hosting selected stores "server". SpaceUpdate then runs so the
        /// warning can follow the new setting.
        /// </summary>
        private void x_policyFileTransfer_Click(object sender, RoutedEventArgs e)
        {
            string hosting = "p2p";
            if (x_policyFileTransferServerHosted.IsSelected)
            {
                hosting = "server";
            }

            Policy.PolicyFileTransfer = (x_policyFileTransfer.IsChecked.Equals(true) ? hosting : "off");
            
            FileTransferUpdate();
            SpaceUpdate();
        }

        /// <summary>
        /// Per-protocol file-transfer flags are stored on their own and do not change the main
        /// "off"/"p2p"/"server" value.
        /// </summary>
        private void x_policyYahooFT_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyFileTransferYahoo = x_policyYahooFT.IsChecked.Equals(true);
        }

        private void x_policyMSNFT_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyFileTransferMSN = x_policyMSNFT.IsChecked.Equals(true);
        }

        private void x_policySkypeFT_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyFileTransferSkype = x_policySkypeFT.IsChecked.Equals(true);
        }

        private void x_policyXMPPFT_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyFileTransferXMPP = x_policyXMPPFT.IsChecked.Equals(true);
        }

        private void x_policyIRCFT_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyFileTransferIRC = x_policyIRCFT.IsChecked.Equals(true);
        }             
        
        private void x_policyBonjourFT_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyFileTransferBonjour = x_policyBonjourFT.IsChecked.Equals(true);
        }

        private void x_policyOSCARFT_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyFileTransferOscar = x_policyOSCARFT.IsChecked.Equals(true);            
        }

        /// <summary>
        /// Guards against Policy not yet being assigned, because this handler can run before the
        /// constructor sets Policy. It writes only "server" or "p2p", even when the main
        /// file-transfer box is unchecked, so changing the mode while the box is off replaces a
        /// stored "off".
        /// </summary>
        private void x_policyFileTransferType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {            
            if (Policy != null)
            {
                Policy.PolicyFileTransfer = x_policyFileTransferServerHosted.IsSelected ? "server" : "p2p";                
                SpaceUpdate();
            }
        }        

        private void x_policyPlugins_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyPlugins = x_policyPlugins.IsChecked.Equals(true);
        }

        private void x_policySkins_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicySkins = x_policySkins.IsChecked.Equals(true);
        }

        /// <summary>
        /// The main mail switch controls which per-protocol mail options are visible.
        /// </summary>
        private void x_policyMail_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyMail = x_policyMail.IsChecked.Equals(true);

            MailUpdate();
        }

        /// <summary>
        /// Group-chat and mail flags like these are saved one at a time; they only show when their
        /// parent checkboxes allow it.
        /// </summary>
        private void x_policyOSCARGroupChats_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyOSCARGroupChats = x_policyOSCARGroupChats.IsChecked.Equals(true);
        }

        private void x_policyOSCARMail_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyOSCARMail = x_policyOSCARMail.IsChecked.Equals(true);
        }

        private void x_policyIRCGroupChats_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyIRCGroupChats = x_policyIRCGroupChats.IsChecked.Equals(true);
        }

        private void x_policyXMPPGroupChats_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyXMPPGroupChats = x_policyXMPPGroupChats.IsChecked.Equals(true);
        }

        private void x_policyXMPPMail_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyXMPPMail = x_policyXMPPMail.IsChecked.Equals(true);
        }

        private void x_policySkypeGroupChats_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicySkypeGroupChats = x_policySkypeGroupChats.IsChecked.Equals(true);
        }

        private void x_policyMSNGroupChats_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyMSNGroupChats = x_policyMSNGroupChats.IsChecked.Equals(true);
        }

        private void x_policyMSNMail_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyMSNMail = x_policyMSNMail.IsChecked.Equals(true);
        }

        private void x_policyYahooGroupChats_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyYahooGroupChats = x_policyYahooGroupChats.IsChecked.Equals(true);
        }

        private void x_policyYahooMail_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyYahooMail = x_policyYahooMail.IsChecked.Equals(true);
        }

        private void x_policyMyspaceMail_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyMyspaceMail = x_policyMyspaceMail.IsChecked.Equals(true);
        }

        private void x_policyFacebookMail_Click(object sender, RoutedEventArgs e)
        {
            Policy.PolicyFacebookMail = x_policyFacebookMail.IsChecked.Equals(true);
        }
        
        /// <summary>
        /// Same guard and same rule as the file-transfer selector: it writes "server" or "p2p"
        /// directly, even when the media box is unchecked.
        /// </summary>
        private void x_policyMediaType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Policy != null)
            {
                Policy.PolicyMedia = x_policyMediaServerHosted.IsSelected ? "server" : "p2p";
                SpaceUpdate();
            }
        }

        /// <summary>
        /// Mirrors x_policyFileTransfer_Click for media, storing "off" when unchecked, otherwise
        /// the chosen hosting mode, and then refreshing the media selector and the free-space
        /// warning.
        /// </summary>
        private void x_policyMedia_Click(object sender, RoutedEventArgs e)
        {            
            string hosting = "p2p";
            if (x_policyMediaServerHosted.IsSelected)
            {
                hosting = "server";
            }

            Policy.PolicyMedia = (x_policyMedia.IsChecked.Equals(true) ? hosting : "off");

            MediaUpdate();
            SpaceUpdate();
        }
    }  
}
