/*
 * A WPF window that shows one user account and, for a new account, collects the details needed to
 * add it to a domain. The constructor stores the user, domain, server and main window and, for a
 * new user, wires the user's Added and Errored events. OnSourceInitialized then builds the avatar
 * menu, fills the group and policy combo boxes and switches the layout into edit mode for new
 * users. Existing users' names and password appear as hyperlinks that swap to editors on click and
 * write back to the User when the editor loses focus, while a new user is checked by WarningUpdate
 * and the Add button before Domain.AddUser runs. Group choices come either from the domain's own
 * groups or from directory groups loaded on a background worker, and closing the window resolves
 * any pending directory group before the domain is told its users, policies and groups changed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Windows.Input;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Windows.Threading;
using Microsoft.Win32;

namespace DorriTor
{
    public partial class UserDetail : Window
    {
        public User User { get; set; }
        public Domain Domain { get; set; }
        public Server Server { get; set; }
        public MainWindow MainWindow { get; set; }
        /// <summary>
        /// When true, first and last names are shown as plain text, the password row is collapsed,
        /// a "managed by Active Directory" notice is shown, and the group list is built from
        /// directory groups instead of the domain's groups.
        /// </summary>
        public bool ActiveDirectoryManaged { get; set; }

        /// <summary>
        /// Only stores the collaborators and prepares new-user handling; all other layout waits for
        /// OnSourceInitialized, where the window handle and named controls are ready.
        /// </summary>
        public UserDetail(User a_user, MainWindow a_mainWindow, Domain a_domain, Server a_server, bool a_activeDirectoryManaged)
        {
            this.MainWindow = a_mainWindow;
            this.Server = a_server;
            this.User = a_user;
            this.Domain = a_domain;
            this.ActiveDirectoryManaged = a_activeDirectoryManaged;
            InitializeComponent();

            // A new user has no history and nothing to enable or disable yet, so the tasks button
            // and its arrow are hidden, and the hand cursor marks the avatar as clickable for
            // picking an image.
            if (this.User.New)
            {
                this.x_userTasks.Visibility = Visibility.Collapsed;
                this.x_userTasksArrow.Visibility = Visibility.Collapsed;

                this.x_avatar.Cursor = Cursors.Hand;
                // A successful add closes the window, which runs OnClosed and its domain update.
                this.User.Added += delegate(object a_sender, EventArgs a_args)
                {
                    this.Close();
                };

                // Undoes what x_addButton_Click set before calling Domain.AddUser: the spinner is
                // hidden and both buttons are enabled again so the user can correct the entry and
                // retry.
                this.User.Errored += delegate(object a_sender, EventArgs a_args)
                {
                    this.x_error.Text = "Error when adding user.";
                    this.x_errorBorder.Visibility = Visibility.Visible;
                    this.x_loading.Visibility = Visibility.Collapsed;
                    this.x_addButton.IsEnabled = true;
                    this.x_cancelButton.IsEnabled = true;
                };
            }
        }

        /// <summary>
        /// Runs once the native window exists, so the Win32 call on the next lines has a handle to
        /// act on.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            Win32Bridge.HideIconAndTitle(this);

            // The subscription is made before ImageRequest so an image that arrives in response to
            // that request is not missed.
            this.User.ImageUpdated += delegate(object a_sender, EventArgs a_args)
            {
                this.ImageUpdate();
            };
            this.User.ImageRequest();

            // Avatar context menu

            this.x_avatar.ContextMenu = new ContextMenu();

            // New users get Set (bold), View and Clear; existing users get only View, in bold. The
            // Tag strings are the keys MenuItem_Click matches on.
            MenuItem l_menuitem = null;
            if (this.User.New)
            {
                l_menuitem = new MenuItem();
                l_menuitem.Header = "Set";
                l_menuitem.FontWeight = FontWeights.Bold;
                l_menuitem.Tag = "Set";
                l_menuitem.Click += new RoutedEventHandler(MenuItem_Click);
                this.x_avatar.ContextMenu.Items.Add(l_menuitem);
            }
            l_menuitem = new MenuItem();
            l_menuitem.Header = "View";
            l_menuitem.Tag = "View";
            if (!this.User.New)
                l_menuitem.FontWeight = FontWeights.Bold;
            l_menuitem.Click += new RoutedEventHandler(MenuItem_Click);
            this.x_avatar.ContextMenu.Items.Add(l_menuitem);
            if (this.User.New)
            {
                l_menuitem = new MenuItem();
                l_menuitem.Header = "Clear";
                l_menuitem.Tag = "Clear";
                l_menuitem.Click += new RoutedEventHandler(MenuItem_Click);
                this.x_avatar.ContextMenu.Items.Add(l_menuitem);
            }

            // A new user is finished with Add or Cancel, while an existing user's changes are
            // applied as they are made, so only Close is offered.
            if (this.User.New)
            {
                this.x_closeButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.x_addButton.Visibility = Visibility.Collapsed;
                this.x_cancelButton.Visibility = Visibility.Collapsed;
            }

            if (this.ActiveDirectoryManaged)
            {
                ((Grid)this.x_password.Parent).Visibility = Visibility.Collapsed;
            }

            // The display fields start as plain text or hyperlinks; SetHyperlink turns a null or
            // empty value into "Not Set". Names are clickable only when the directory does not
            // manage them, and the password is always clickable.
            this.WarningUpdate();
            this.SetHyperlink(this.x_created, this.User.CreatedAt.ToLongDateString(), false, null);
            this.SetHyperlink(this.x_username, this.User.Username, false, null);
            this.SetHyperlink(this.x_firstName, this.User.FirstName, !this.ActiveDirectoryManaged, this.x_firstNameClick);
            this.SetHyperlink(this.x_lastName, this.User.LastName, !this.ActiveDirectoryManaged, this.x_lastNameClick);
            this.SetHyperlink(this.x_password, this.User.PasswordString, true, this.x_passwordClick);
            this.ImageUpdate();

            this.x_title.Text = this.User.ToString();

            // With no directory groups loaded yet, the combo holds just the user's current domain
            // group plus a "Load more..." entry; choosing that entry starts the directory load in
            // x_groupCombo_SelectionChanged.
            if (this.ActiveDirectoryManaged)
            {
                if (this.User.ActiveDirectoryGroups.Count == 0)
                {
                    // The users preview opens this window with no domain, so it has no group to
                    // show and no directory to load more from
                    if (this.Domain != null)
                    {
                        foreach (Group l_group in this.Domain.Groups)
                        {
                            if (l_group.ID == this.User.Group)
                            {
                                ComboBoxItem l_cbi = new ComboBoxItem();
                                l_cbi.Content = l_group.ToString();
                                l_cbi.DataContext = l_group;
                                l_cbi.IsSelected = true;
                                this.x_groupCombo.Items.Add(l_cbi);
                            }
                        }
                        ComboBoxItem l_loadMore = new ComboBoxItem();
                        l_loadMore.Content = "Load more...";
                        // The null DataContext is what marks this entry as the loader in
                        // x_groupCombo_SelectionChanged.
                        l_loadMore.DataContext = null;
                        this.x_groupCombo.Items.Add(l_loadMore);
                    }
                }
                else
                {
                    this.UpdateActiveDirectoryGroups();
                }
            }
            else
            {
                if (this.Domain != null)
                {
                    // The first entry, labelled with the domain name and with no Group behind it,
                    // stands for group ID 0, so a user whose Group is 0 selects it; choosing it
                    // later stores ID 0 and the name "None".
                    ComboBoxItem l_cbi = new ComboBoxItem();
                    l_cbi.Content = this.Domain.DomainName;
                    l_cbi.DataContext = null;
                    if (this.User.Group == 0)
                        l_cbi.IsSelected = true;
                    this.x_groupCombo.Items.Add(l_cbi);

                    foreach (Group l_group in this.Domain.Groups)
                    {
                        l_cbi = new ComboBoxItem();
                        l_cbi.Content = l_group.ToString();
                        l_cbi.DataContext = l_group;
                        if (l_group.ID == this.User.Group)
                            l_cbi.IsSelected = true;
                        this.x_groupCombo.Items.Add(l_cbi);
                    }
                }
            }

            // Without a domain there are no policies to choose from, so the whole policy section
            // is collapsed.
            if (this.Domain != null)
            {
                foreach (Policy l_policy in this.Domain.Policies)
                {
                    ComboBoxItem l_cbi = new ComboBoxItem();
                    l_cbi.Content = l_policy.Name;
                    l_cbi.DataContext = l_policy;
                    if (l_policy.ID == this.User.Policy)
                        l_cbi.IsSelected = true;
                    this.x_policyCombo.Items.Add(l_cbi);
                }
            }
            else
            {
                this.x_policies.Visibility = Visibility.Collapsed;
            }

            // New-user layout: each display TextBlock is swapped for its editor and the creation
            // date is hidden. This branch, WarningUpdate and the username handler all read
            // Domain.DomainName without a null check, so a new user must come with a Domain.
            if (this.User.New)
            {
                this.x_domain.Text = "@" + this.Domain.DomainName;
                this.x_domain.Visibility = Visibility.Visible;
                this.x_username.Visibility = Visibility.Collapsed;
                this.x_usernameEdit.Visibility = Visibility.Visible;
                ((Grid)this.x_usernameEdit.Parent).Margin = new Thickness(0, 0, 0, 20);
                this.x_password.Visibility = Visibility.Collapsed;
                this.x_passwordEdit.Visibility = Visibility.Visible;
                ((Grid)this.x_passwordEdit.Parent).Margin = new Thickness(0, 0, 0, 20);
                ((Grid)this.x_created.Parent).Visibility = Visibility.Collapsed;
                this.x_groupGrid.Margin = new Thickness(0, 0, 0, 0);
                this.x_firstName.Visibility = Visibility.Collapsed;
                this.x_firstNameEdit.Visibility = Visibility.Visible;
                ((Grid)this.x_firstNameEdit.Parent).Margin = new Thickness(0, 0, 0, 20);
                this.x_lastName.Visibility = Visibility.Collapsed;
                this.x_lastNameEdit.Visibility = Visibility.Visible;
                ((Grid)this.x_lastNameEdit.Parent).Margin = new Thickness(0, 0, 0, 20);
                // Focus starts on the username, the one field Add cannot do without.
                this.x_usernameEdit.Focus();
            }
            else
            {
                this.x_addButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Rebuilds the group combo from the user's directory groups. The selected item is found by
        /// reference to PendingActiveDirectoryGroup for contacts, and for others by a
        /// case-insensitive match between a directory group's name and the name of the domain group
        /// whose ID equals User.Group.
        /// </summary>
        protected void UpdateActiveDirectoryGroups()
        {
            this.x_groupCombo.Items.Clear();

            string l_name = null;
            if (this.Domain != null)
            {
                // Resolves User.Group to a name; if no domain group matches, l_name stays null and
                // no entry is preselected for a non-contact.
                foreach (Group l_group in this.Domain.Groups)
                {
                    if (l_group.ID == this.User.Group)
                    {
                        l_name = l_group.Name;
                        break;
                    }
                }
            }

            foreach (Group l_group in this.User.ActiveDirectoryGroups)
            {
                ComboBoxItem l_cbi = new ComboBoxItem();
                // An ActiveDirectoryPrimaryID of -1 is skipped, so " (Primary)" is added only when
                // an ID is set and this group matches it.
                if ((this.User.ActiveDirectoryPrimaryID != -1) && (l_group.MatchesActiveDirectoryPrimaryID(this.User.ActiveDirectoryPrimaryID)))
                    l_cbi.Content = l_group.ToString() + " (Primary)";
                else
                    l_cbi.Content = l_group.ToString();
                l_cbi.DataContext = l_group;
                if (this.User.ActiveDirectoryContact)
                {
                    if (l_group == this.User.PendingActiveDirectoryGroup)
                        l_cbi.IsSelected = true;
                }
                else
                {
                    if (l_name != null)
                    {
                        // ToLower on both sides makes "Staff" and "STAFF" match.
                        if (l_name.ToLower().Equals(l_group.Name.ToLower()))
                        {
                            l_cbi.IsSelected = true;
                        }
                    }
                }
                this.x_groupCombo.Items.Add(l_cbi);
            }
        }

        // Image updated

        private void ImageUpdate()
        {
            // Null and zero-length images are both treated as no image, which is what the Clear
            // menu item relies on when it stores an empty array.
            if ((this.User.Image != null) && (this.User.Image.Length != 0))
            {
                try
                {
                    using (MemoryStream l_stream = new System.IO.MemoryStream(this.User.Image))
                    {
                        BitmapImage l_bi = new BitmapImage();
                        l_bi.BeginInit();
                        l_bi.StreamSource = l_stream;
                        // OnLoad makes the bitmap read all its pixels during EndInit, so the
                        // MemoryStream can be disposed at the end of the using block. If decoding
                        // throws, the exception is swallowed and the previous image and cursor
                        // remain.
                        l_bi.CacheOption = BitmapCacheOption.OnLoad;
                        l_bi.EndInit();
                        this.x_avatarImage.ImageSource = l_bi;
                        this.x_avatar.Cursor = Cursors.Hand;
                    }
                }
                catch (System.Exception)
                {
                }
            }
        }

        // Warning update

        private void WarningUpdate()
        {
            // Both banners are hidden first, so at most one message is shown and it always
            // reflects the current state.
            this.x_errorBorder.Visibility = Visibility.Collapsed;
            this.x_warningBorder.Visibility = Visibility.Collapsed;
            // For new users the checks run in the same order as x_addButton_Click, and only the
            // first failure is reported. A null or empty username skips the username check, so a
            // blank form starts by showing the password message if ValidPassword fails, not an
            // invalid-name error.
            if (this.User.New)
            {
                if ((this.User.Username != null) && (this.User.Username.Length != 0) && (!User.ValidUsername()))
                {
                    this.x_error.Text = this.User.Username + " is not a valid username.";
                    this.x_errorBorder.Visibility = Visibility.Visible;
                }
                else if (!User.ValidPassword())
                {
                    this.x_error.Text = "The password is too short.";
                    this.x_errorBorder.Visibility = Visibility.Visible;
                }
                else if (this.Domain.UserExists(this.User.Username))
                {
                    this.x_error.Text = this.User.Username + " already exists in the domain.";
                    this.x_errorBorder.Visibility = Visibility.Visible;
                }
            }
            else
            {
                // A disabled user gets the red error banner; an active user under directory
                // management gets only the milder warning banner.
                if (this.User.Deleted)
                {
                    if (this.ActiveDirectoryManaged)
                        this.x_error.Text = this.User.ToString() + " is disabled and is currently managed by Active Directory.";
                    else
                        this.x_error.Text = this.User.ToString() + " is disabled and will not be able to sign in.";
                    this.x_errorBorder.Visibility = Visibility.Visible;
                }
                else
                {
                    if (this.ActiveDirectoryManaged)
                    {
                        this.x_warning.Text = this.User.ToString() + " is currently managed by Active Directory.";
                        this.x_warningBorder.Visibility = Visibility.Visible;
                    }
                }
            }
        }

        /// <summary>
        /// Writes a_string into a_textblock as plain text or as a clickable Hyperlink. The inlines
        /// are cleared first, so repeated calls replace the content rather than append to it.
        /// </summary>
        private void SetHyperlink(TextBlock a_textblock, string a_string, bool a_hyperlink, RoutedEventHandler a_link)
        {
            if ((a_string == null) || (a_string.Length == 0))
                a_string = "Not Set";

            a_textblock.Inlines.Clear();
            if (a_hyperlink)
            {
                Hyperlink l_hyperlink = new Hyperlink();
                l_hyperlink.Inlines.Add(a_string);
                // Each call builds a new Hyperlink, so the handler is attached once per link and
                // does not pile up across refreshes.
                if (a_link != null)
                    l_hyperlink.Click += a_link;
                a_textblock.Inlines.Add(l_hyperlink);
            }
            else
            {
                a_textblock.Inlines.Add(a_string);
            }
        }

        /// <summary>
        /// For a new user a click picks an image file; for an existing user it opens the viewer.
        /// MenuItem_Click also calls this with null arguments, which this method never reads.
        /// </summary>
        private void x_avatar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this.User.New)
            {
                OpenFileDialog l_ofd = new OpenFileDialog();
                l_ofd.DefaultExt = ".jpg;*.png;";
                l_ofd.Filter = "Images|*.jpg;*.png|All Files|*.*";
                Nullable<bool> l_result = l_ofd.ShowDialog();
                if ((l_result == true) && (l_result != null))
                {
                    string l_fileName = l_ofd.FileName;
                    BitmapSource l_bi;
                    // A file that isn't an image, which All Files lets through, is refused.
                    try
                    {
                        l_bi = new BitmapImage(new Uri(l_fileName));
                    }
                    catch (Exception)
                    {
                        this.x_error.Text = "Unable to read the image.";
                        this.x_errorBorder.Visibility = Visibility.Visible;
                        return;
                    }
                    // BitmapSource Width and Height are in device-independent units. An image
                    // larger than 96 in either dimension, for example 200 by 150, is resized to 96
                    // by 96 and stored as PNG bytes; one of 96 by 64 is stored as the file's own
                    // bytes.
                    if ((l_bi.Width > 96) || (l_bi.Height > 96))
                    {
                        l_bi = Utilities.ResizeImage(l_bi, 96, 96);
                        MemoryStream l_stream = new MemoryStream();
                        PngBitmapEncoder enc = new PngBitmapEncoder();
                        enc.Frames.Add(BitmapFrame.Create(l_bi));
                        enc.Save(l_stream);
                        this.User.Image = l_stream.GetBuffer();
                    }
                    else
                    {
                        this.User.Image = File.ReadAllBytes(l_fileName);
                    }

                    // The preview shows the bitmap just built, not a decode of User.Image.
                    this.x_avatarImage.ImageSource = l_bi;
                }
            }
            else
            {
                this.ViewAvatar();
            }
        }

        /// <summary>
        /// Add is enabled only while both the username and password editors hold text; the window
        /// title and the header text both follow User.ToString, so they update as the name fields
        /// change.
        /// </summary>
        private void UpdateTitleAndButtonState()
        {
            if ((this.x_usernameEdit.Text.Length > 0) && (this.x_passwordEdit.Password.Length > 0))
                this.x_addButton.IsEnabled = true;
            else
                this.x_addButton.IsEnabled = false;
            this.Title = this.User.ToString();
            this.x_title.Text = this.User.ToString();
        }

        // Username changed

        private void x_usernameEdit_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Normalises the typed username in place, then stores it with the domain appended.
            // Setting Text below can raise this handler again, but that pass finds the text
            // already normalised, so it settles.
            int l_index = this.x_usernameEdit.CaretIndex;
            int l_length = 1 + this.Domain.DomainName.Length;
            string l_text = this.x_usernameEdit.Text.ToLower();
            // Lowercasing comes first, so capitals are kept as lowercase letters rather than
            // removed. For example "John Doe!" becomes "john doe!" and then "johndoe".
            l_text = new Regex("[^0-9a-z-+_.]").Replace(l_text, "");
            l_text = l_text.Replace("..", ".");
            // A name must start with a letter; when the first character is anything else, for
            // example "1abc", the whole entry is cleared instead of trimmed.
            if ((l_text.Length > 0) && (!Char.IsLetter(l_text[0])))
                l_text = "";
            // Caps the full address at 256 characters including the "@" and the domain. With the
            // domain "example.com", l_length is 12, so the local part is cut to 244.
            if (l_text.Length + l_length > 256)
                l_text = l_text.Substring(0, 256 - l_length);
            this.x_usernameEdit.Text = l_text;
            // Assigning Text moves the caret, so the caret index captured before the edit is put
            // back to keep typing in place.
            this.x_usernameEdit.CaretIndex = l_index;

            // An empty editor sets Username to null, which WarningUpdate treats as not yet typed.
            if (this.x_usernameEdit.Text.Length > 0)
                this.User.Username = this.x_usernameEdit.Text + "@" + this.Domain.DomainName;
            else
                this.User.Username = null;
            this.UpdateTitleAndButtonState();
        }

        // Name Changed

        private void x_firstNameEdit_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only a new user's names track each keystroke; an existing user's edits are written
            // on LostKeyboardFocus, so Escape can still throw them away.
            if (this.User.New)
            {
                this.User.FirstName = this.x_firstNameEdit.Text;
                this.UpdateTitleAndButtonState();
            }
        }

        private void x_lastNameEdit_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.User.New)
            {
                this.User.LastName = this.x_lastNameEdit.Text;
                this.UpdateTitleAndButtonState();
            }
        }

        /// <summary>
        /// Swaps the password hyperlink for the editor and selects its content, so typing replaces
        /// it at once.
        /// </summary>
        protected void x_passwordClick(object sender, EventArgs e)
        {
            this.x_password.Visibility = Visibility.Collapsed;
            this.x_passwordEdit.Visibility = Visibility.Visible;
            // The box opens on the mask, which the Password setter ignores, so leaving it
            // unchanged sends nothing.
            this.x_passwordEdit.Password = this.User.PasswordString;
            this.x_passwordEdit.SelectAll();
            this.x_passwordEdit.Focus();
        }

        /// <summary>
        /// Swaps the first-name hyperlink for the editor and prefills it from the User;
        /// x_lastNameClick does the same for the last name.
        /// </summary>
        protected void x_firstNameClick(object sender, EventArgs e)
        {
            this.x_firstName.Visibility = Visibility.Collapsed;
            this.x_firstNameEdit.Visibility = Visibility.Visible;
            this.x_firstNameEdit.Text = this.User.FirstName;
            this.x_firstNameEdit.SelectAll();
            this.x_firstNameEdit.Focus();
        }

        protected void x_lastNameClick(object sender, EventArgs e)
        {
            this.x_lastName.Visibility = Visibility.Collapsed;
            this.x_lastNameEdit.Visibility = Visibility.Visible;
            this.x_lastNameEdit.Text = this.User.LastName;
            this.x_lastNameEdit.SelectAll();
            this.x_lastNameEdit.Focus();
        }

        /// <summary>
        /// Commits the edit and rebuilds the display link. For a new user the editor stays visible
        /// because the form has no display mode; for an existing user it is hidden again.
        /// </summary>
        private void x_lastNameEdit_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            this.User.LastName = this.x_lastNameEdit.Text;
            this.SetHyperlink(this.x_lastName, this.User.LastName, true, this.x_lastNameClick);
            if (!this.User.New)
            {
                this.x_lastName.Visibility = Visibility.Visible;
                this.x_lastNameEdit.Visibility = Visibility.Hidden;
            }
        }

        private void x_firstNameEdit_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            this.User.FirstName = this.x_firstNameEdit.Text;
            this.SetHyperlink(this.x_firstName, this.User.FirstName, true, this.x_firstNameClick);
            if (!this.User.New)
            {
                this.x_firstName.Visibility = Visibility.Visible;
                this.x_firstNameEdit.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Writes the editor's content to User.Password and shows PasswordString in the link again;
        /// the editor is hidden again only for an existing user.
        /// </summary>
        private void x_passwordEdit_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            this.User.Password = this.x_passwordEdit.Password;
            this.SetHyperlink(this.x_password, this.User.PasswordString, true, this.x_passwordClick);
            if (!this.User.New)
            {
                this.x_password.Visibility = Visibility.Visible;
                this.x_passwordEdit.Visibility = Visibility.Hidden;
            }
        }

        // Disable

        private void x_disabled_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the user between enabled and disabled; the red banner appears or clears
            // through WarningUpdate, and the tasks menu label is rebuilt from Deleted each time
            // the menu opens.
            this.User.Deleted = !this.User.Deleted;
            this.WarningUpdate();
        }

        private void x_passwordEdit_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // An existing user's box gets the mask back, so the cancelled edit sends nothing.
                this.x_passwordEdit.Password = this.User.New ? this.User.Password : this.User.PasswordString;
                // Moving focus away makes the editor lose keyboard focus, so
                // x_passwordEdit_LostKeyboardFocus commits the value just restored. Return takes
                // the same path but keeps the typed value.
                this.x_accountScrollviewer.Focus();
            }
            else
            {
                if (e.Key == Key.Return)
                    this.x_accountScrollviewer.Focus();
            }
        }

        /// <summary>
        /// Escape first restores the User's stored first name into the editor, then moves focus
        /// away, so the focus-loss handler writes back the old value and the edit is discarded.
        /// Return commits the typed text. x_lastNameEdit_KeyUp works the same way.
        /// </summary>
        private void x_firstNameEdit_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.x_firstNameEdit.Text = this.User.FirstName;
                this.x_accountScrollviewer.Focus();
            }
            else
            {
                if (e.Key == Key.Return)
                    this.x_accountScrollviewer.Focus();
            }
        }

        private void x_lastNameEdit_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.x_lastNameEdit.Text = this.User.LastName;
                this.x_accountScrollviewer.Focus();
            }
            else
            {
                if (e.Key == Key.Return)
                    this.x_accountScrollviewer.Focus();
            }
        }

        /// <summary>
        /// Only entries backed by a Policy change User.Policy; selecting nothing leaves it as it
        /// is.
        /// </summary>
        private void x_policyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBoxItem l_comboBoxItem = this.x_policyCombo.SelectedItem as ComboBoxItem;
            if (l_comboBoxItem != null)
            {
                Policy l_policy = l_comboBoxItem.DataContext as Policy;
                if (l_policy != null)
                    this.User.Policy = l_policy.ID;
            }
        }

        /// <summary>
        /// Writes the editors into the User first, because the password otherwise reaches the User
        /// only on focus loss, then validates in the same order as WarningUpdate. On the first
        /// failure the banner is refreshed, focus moves to the field at fault and nothing is sent.
        /// </summary>
        private void x_addButton_Click(object sender, RoutedEventArgs e)
        {
            this.User.FirstName = this.x_firstNameEdit.Text;
            this.User.LastName = this.x_lastNameEdit.Text;
            this.User.Password = this.x_passwordEdit.Password;
            if (!this.User.ValidUsername())
            {
                this.WarningUpdate();
                this.x_usernameEdit.Focus();
                return;
            }
            if (!this.User.ValidPassword())
            {
                this.WarningUpdate();
                this.x_passwordEdit.Focus();
                return;
            }
            if (this.Domain.UserExists(this.User.Username))
            {
                this.WarningUpdate();
                this.x_usernameEdit.Focus();
                return;
            }
            // The spinner is shown and both buttons are disabled until the user's Added event
            // closes the window or Errored restores them; AddUser is the last step so those
            // handlers find this state in place.
            this.x_loading.Visibility = Visibility.Visible;
            this.x_addButton.IsEnabled = false;
            this.x_cancelButton.IsEnabled = false;
            this.x_errorBorder.Visibility = Visibility.Collapsed;
            this.Domain.AddUser(this.User);
        }

        /// <summary>
        /// Before the domain is told about changes, a pending directory group chosen for a
        /// non-contact user is mapped to the domain group with the same name, ignoring case, and
        /// that group's ID is stored in User.Group.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (this.Domain != null)
            {
                if ((!this.User.ActiveDirectoryContact) && (this.User.PendingActiveDirectoryGroup != null))
                {
                    // Make sure groups exist in domain first.

                    bool l_groupExists = false;
                    foreach (Group l_group in this.Domain.Groups)
                    {
                        if (l_group.Name.ToLower().Equals(this.User.PendingActiveDirectoryGroup.Name.ToLower()))
                        {
                            this.User.Group = l_group.ID;
                            l_groupExists = true;
                            break;
                        }
                    }

                    // With no matching domain group, the server is asked to import the group with
                    // this user, and the window is disabled. The method returns before
                    // UsersAndPoliciesAndGroupsUpdated and base.OnClosed run.
                    if (!l_groupExists)
                    {
                        List<User> l_users = new List<User>();
                        l_users.Add(User);
                        this.Server.AddGroupFromActiveDirectoryToDomain(this.Domain, l_users, this);
                        this.x_closeButton.IsEnabled = false;
                        this.IsEnabled = false;
                        return;
                    }
                }

                // Runs on every close with a domain, whether or not anything was edited.
                this.Domain.UsersAndPoliciesAndGroupsUpdated();
            }

            base.OnClosed(e);
        }

        // Update group

        private void x_groupCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // In directory mode a Group entry only records PendingActiveDirectoryGroup, which
            // OnClosed resolves later; in domain mode the group is applied at once through
            // Domain.SetGroupForUser.
            ComboBoxItem l_comboBoxItem = this.x_groupCombo.SelectedItem as ComboBoxItem;
            if (l_comboBoxItem != null)
            {
                if (this.ActiveDirectoryManaged)
                {
                    // The "Load more..." entry: the combo is disabled so no other entry can be
                    // picked while the directory is read, and the entry's own text serves as the
                    // progress display.
                    if (l_comboBoxItem.DataContext == null)
                    {
                        this.x_groupCombo.IsEnabled = false;
                        l_comboBoxItem.Content = "Connecting...";

                        BackgroundWorker l_worker = new BackgroundWorker();
                        l_worker.WorkerReportsProgress = true;
                        l_worker.DoWork +=
                            new DoWorkEventHandler(
                            (s, args) =>
                            {
                                // GenerateUserList runs on the worker thread and receives the
                                // worker so it can report progress. ProgressChanged and
                                // RunWorkerCompleted are raised on the UI thread, which is why
                                // those handlers can touch the controls.
                                this.Domain.ActiveDirectory.GenerateUserList(l_worker);
                            }
                        );
                        l_worker.ProgressChanged +=
                            new ProgressChangedEventHandler(
                            (s, args) =>
                            {
                                // A ProgressPercentage of 0 marks the group phase; any other value
                                // shows the user phase. UserState is shown in parentheses.
                                if (args.ProgressPercentage == 0)
                                {
                                    l_comboBoxItem.Content = "Loading Groups (" + args.UserState + ")...";
                                }
                                else
                                {
                                    l_comboBoxItem.Content = "Loading Users (" + args.UserState + ")...";
                                }
                            }
                        );
                        l_worker.RunWorkerCompleted +=
                            new RunWorkerCompletedEventHandler(
                            (s, args) =>
                            {
                                this.x_groupCombo.IsEnabled = true;
                                // A non-empty user list counts as success: the domain's groups are
                                // refreshed, the placeholder is removed and the combo is rebuilt
                                // from the loaded groups. Otherwise the placeholder stays and
                                // shows the directory's Error text.
                                if ((this.Domain.ActiveDirectory.Users != null) && (this.Domain.ActiveDirectory.Users.Count > 0))
                                {
                                    this.Domain.UpdateGroupsWithActiveDirectory();
                                    this.x_groupCombo.Items.Remove(l_comboBoxItem);
                                    UpdateActiveDirectoryGroups();
                                }
                                else
                                {
                                    l_comboBoxItem.Content = this.Domain.ActiveDirectory.Error;
                                }
                            }
                        );
                        l_worker.RunWorkerAsync();
                    }
                    else
                    {
                        Group l_group = l_comboBoxItem.DataContext as Group;
                        if (l_group != null)
                        {
                            this.User.PendingActiveDirectoryGroup = l_group;
                        }
                    }
                }
                else
                {
                    // The domain-name entry has no Group, so it maps to ID 0 with the label
                    // "None".
                    int l_groupID = 0;
                    string l_name = "None";
                    Group l_group = l_comboBoxItem.DataContext as Group;
                    if (l_group != null)
                    {
                        l_groupID = l_group.ID;
                        l_name = l_group.ToString();
                    }
                    this.User.GroupString = l_name;
                    this.Domain.SetGroupForUser(this.User, l_groupID);
                }
                // After any group choice, the policy combo is set to the entry whose ID equals
                // User.Policy. This relies on every policy entry carrying a Policy, as built in
                // OnSourceInitialized.
                foreach (ComboBoxItem l_cbi in this.x_policyCombo.Items)
                {
                    if ((l_cbi.DataContext as Policy).ID == this.User.Policy)
                    {
                        l_cbi.IsSelected = true;
                        break;
                    }
                }
            }
        }

        private void x_passwordEdit_PasswordChanged(object sender, RoutedEventArgs e)
        {
            this.UpdateTitleAndButtonState();
        }

        // Avatar view

        private void ViewAvatar()
        {
            // Without an image there is nothing to show, so View does nothing.
            if (this.x_avatarImage.ImageSource == null)
                return;
            ImageView l_imageView = new ImageView(this.x_avatarImage.ImageSource);
            l_imageView.Width = 96;
            l_imageView.Height = 96;
            l_imageView.Owner = this;
            l_imageView.Show();
        }

        // Avatar menu item click

        private void MenuItem_Click(object a_sender, EventArgs a_event)
        {
            // Dispatches on the Tag strings set in OnSourceInitialized; an unknown tag does
            // nothing.
            MenuItem l_menuItem = a_sender as MenuItem;

            if (((string)l_menuItem.Tag).Equals("View"))
            {
                this.ViewAvatar();
            }
            else if (((string)l_menuItem.Tag).Equals("Set"))
            {
                // Set reuses the avatar click handler, which for a new user opens the file dialog.
                this.x_avatar_MouseLeftButtonUp(null, null);
            }
            else if (((string)l_menuItem.Tag).Equals("Clear"))
            {
                // An empty array rather than null, which ImageUpdate treats as no image just like
                // null.
                this.User.Image = new byte[0];
                this.x_avatarImage.ImageSource = null;
            }
        }

        // User Tasks

        private void x_userTasks_Click(object sender, RoutedEventArgs e)
        {
            // The menu is built on each click, so the Enable/Disable label matches the current
            // Deleted state. View History is offered only when a MainWindow was passed in.
            ContextMenu l_contextMenu = new ContextMenu();
            if (this.MainWindow != null)
            {
                MenuItem l_viewHistory = new MenuItem();
                l_viewHistory.Header = "View History";
                l_viewHistory.DataContext = this.User;
                l_viewHistory.Click +=
                    delegate(object a_sender, RoutedEventArgs a_args)
                {
                    // The history is opened in the main window and this detail window is closed,
                    // which runs OnClosed.
                    this.MainWindow.ShowHistory(this.User);
                    this.Close();
                };
                l_contextMenu.Items.Add(l_viewHistory);
                l_contextMenu.Items.Add(new Separator());
            }
            // Disable context
            MenuItem l_itmDisable = new MenuItem();
            l_itmDisable.Header = (this.User.Deleted ? "Enable" : "Disable");
            l_itmDisable.DataContext = this.User;
            l_itmDisable.Click += new RoutedEventHandler(x_disabled_Click);
            l_contextMenu.Items.Add(l_itmDisable);
            // Anchors the menu below the clicked button and opens it at once, with no right-click
            // needed.
            l_contextMenu.PlacementTarget = sender as Button;
            l_contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            l_contextMenu.IsOpen = true;
        }
    }
}
