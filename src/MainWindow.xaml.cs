/*
 * Code-behind for the server administration window, which shows one of three views over shared
 * state in m_server: a domain list, a first-run setup wizard, or a dashboard for the current
 * domain. Startup reads '/elevate' and '/domain' arguments, and the domain request's result picks
 * the view: the wizard when no domain exists, the dashboard for a single domain, otherwise the
 * list. The wizard advances through WizardNext, checking each step unless Control is held, and
 * ends with a user import. Dashboard values use click-to-edit: a link swaps for an editor whose
 * lost focus saves and redraws.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Diagnostics;
using System.Windows.Media;
using Microsoft.Win32;
using System.Windows.Input;
using System.Reflection;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Threading;

namespace DorriTor
{
    public partial class MainWindow : Window
    {
		/// <summary>
		/// The server model behind every view: domains, service control, certificate, license key,
		/// storage and log settings. It is created in the constructor before InitializeComponent,
		/// and most handlers read or write it directly.
		/// </summary>
		private Server					m_server;
		/// <summary>
		/// Created at the end of ConfigurationSetup. AlertsUpdate only reads it when the license
		/// key is not an expired valid one, so that branch depends on ConfigurationSetup having
		/// run.
		/// </summary>
		private Alerts					m_alerts;
		/// <summary>
		/// Directory settings assembled on the wizard's User Directory step. The UserPreviewLoaded
		/// handler reads its Error and DNs, and the Users Preview step passes its NestedGroups to
		/// the import.
		/// </summary>
		private ActiveDirectory			m_wizardActiveDirectory;
		/// <summary>
		/// Result of the last bucket creation and check on the Media step. It is dropped only when
		/// the access key, secret or region no longer match, so returning to the step with the same
		/// values skips the network work.
		/// </summary>
		private S3						m_wizardS3;
		/// <summary>
		/// Events of the wizard's running import. Retry and Skip reset the failed entries in place
		/// and pass the same list back to m_server.ProcessList.
		/// </summary>
		private List<ImportEvent>		m_wizardImportEvents;
		/// <summary>
		/// The import progress bar's brush as first loaded, captured in OnSourceInitialized so
		/// WizardRetry can restore it before each new pass.
		/// </summary>
		private Brush					m_wizardOriginalProgressForeground;
		/// <summary>
		/// Path of a temporary rewritten PEM made by the TLS browse button; the TLS step deletes it
		/// after copying the certificate. Null when the chosen file was used as it was.
		/// </summary>
		private String					m_wizardTLSFileDelete;

		public                          MainWindow()
        {
			// "/elevate" relaunches this executable through the "runas" verb, with no arguments,
			// and ends this instance before its window is shown.
			string[] l_args = Environment.GetCommandLineArgs();
			if (l_args.Length > 1 && l_args[1].Equals("/elevate")) {
				string l_path = System.Reflection.Assembly.GetEntryAssembly().Location;
				ProcessStartInfo l_psi = new ProcessStartInfo(l_path, "");
				l_psi.Verb = "runas";
				Process.Start(l_psi);
				Environment.Exit(0);
				return;
			}

			// '/domain' may be followed by 'add' or a domain name, read in DomainListSetup. Even
			// without a value it turns off the single-domain shortcut, so the domain list logic
			// runs.
			if (l_args.Length > 1 && l_args[1].Equals("/domain")) {
				m_argsDomain = true;
				if (l_args.Length > 2) {
					m_argsDomainValue = l_args[2];
				}
			}

			Certificate.InitiateSSLTrust();
			m_server = new Server(this);
            // Set before InitializeComponent so resource strings looked up through
            // Properties.Resources during and after XAML loading use the stored language.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(m_server.Language);
			InitializeComponent();
        }

		protected override void		OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			Win32Bridge.HideIconAndTitle(this);
			// Captured once here; WizardRetry restores it at the start of each retry.
			m_wizardOriginalProgressForeground = x_importProgress.Foreground;
			x_loadingVersion.Text = "Version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
			x_domainsVersion.Text = "Version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
			m_server.RequestDomains();
			// While the domain request is still loading, routing stops here; DomainsLoaded repeats
			// the same choice and adds the connection error case.
			if (m_server.Loading)
				return;
			// Route order: no domains opens the wizard, one domain goes straight to the dashboard
			// unless '/domain' was given, and everything else goes through DomainListSetup.
			if (m_server.NoDomains){
				WizardSetup();
				return;
			}
			if (m_server.OneDomain != null && !m_argsDomain){
				m_server.CurrentDomain = m_server.OneDomain;
				ConfigurationSetup();
				return;
			}
			DomainListSetup();
		}

		public void						DomainListSetup(){

			// The "/domain" argument is acted on once. "add" is cleared by WizardSetup once the
			// wizard shows, so that a later call shows the plain list and the elevation relaunch
			// still carries it. A name matches case-insensitively; no match falls through to the
			// list.
			if (m_argsDomain && m_argsDomainValue != null) {
				// 'add' is compared case-insensitively, so '/domain ADD' also opens the wizard for
				// an extra domain.
				if (m_argsDomainValue.ToLower() == "add") {
					WizardSetup();
					return;
				}
				foreach (Domain l_item in m_server.Domains) {
					if (l_item.DomainName.ToLower() == m_argsDomainValue.ToLower()) {
						m_server.CurrentDomain = l_item;
						ConfigurationSetup();
						return;
					}
				}
			}

			// Reached without an argument, after 'add' was cleared, or when the name matched no
			// domain; every domain is then listed.
			x_loading.Visibility = Visibility.Collapsed;
			x_domains.Visibility = Visibility.Visible;
			// Cleared first so a repeated call shows each domain once.
			x_domainList.Items.Clear();
			foreach (Domain l_item in m_server.Domains){
				x_domainList.Items.Add(l_item);
			}
		}
		
		/// <summary>
		/// Redraws every dashboard part that depends on the current domain or the directory type;
		/// x_userDirectory_Click calls it after toggling ActiveDirectoryManaged. The policy list is
		/// refilled without attaching its container hook again.
		/// </summary>
		public void						DomainsUpdated(){
			DomainUpdate();
			UserDirectoryUpdate();
			x_userManagement.DomainUserListUpdated(this, m_server.CurrentDomain, m_server);
			UpdateHistoryUserList();
			PolicyListUpdate(false);
		}

		public void						DomainsLoaded(){
			// On a failed connection the message depends on elevation: a non-elevated process
			// offers the elevation button, an elevated one offers starting the service.
			if (m_server.Error)
            {
				x_serverLoading.Inlines.Clear();
				if (!m_server.Service.IsElevated())
                {
					x_serverLoading.Inlines.Add("Unable to connect to the server.  Please provide administrator access to start the Selteren Server service.");
					x_elevationService.Visibility = Visibility.Visible;
					return;
				}
				x_serverLoading.Inlines.Add("Unable to connect to the server.");
				x_serviceStart.Visibility = Visibility.Visible;
				return;
			}
			if (m_server.NoDomains){
				WizardSetup();
				return;
			}
			if (m_server.OneDomain != null && !m_argsDomain){
				m_server.CurrentDomain = m_server.OneDomain;
				ConfigurationSetup();
				return;
			}
			DomainListSetup();
		}

        /// <summary>
        /// Clicking Done goes back through WizardNext; on the last step that path shows loading,
        /// requests domains again and backs up the configuration files.
        /// </summary>
        public void						WizardFinish(){
			x_wizardNext.IsEnabled = true;
			x_wizardNext.Content = "Done";
			x_wizardCancel.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Shown when the import reports an error. The list is stored so Retry and Skip can act on
		/// the failed events.
		/// </summary>
		public void						WizardShowRetry(List<ImportEvent> a_importEvents){
			x_wizardNext.Visibility = Visibility.Collapsed;
			x_wizardRetry.Visibility = Visibility.Visible;
			x_wizardSkipButton.Visibility = Visibility.Visible;
			m_wizardImportEvents = a_importEvents;
		}

		/// <summary>
		/// Set the first time the wizard is built. A later WizardSetup call closes the window
		/// instead, so the event handlers attached below are only added once.
		/// </summary>
		private bool					m_wizardShown = false;
		private void					WizardSetup(){

			// Check for elevation
			if (!m_server.Service.IsElevated()){
				x_serverLoading.Visibility = Visibility.Hidden;
				x_elevation.Visibility = Visibility.Visible;
				return;
			}
			// Past the elevation check the "/domain" argument has been acted on.
			m_argsDomain = false;
			m_argsDomainValue = null;

			if (m_wizardShown){
				Close();
				return;
			}
			m_wizardShown = true;
			// End of elevation checks

			x_wizardList.Items.Clear();
			x_wizardNext.Visibility = Visibility.Visible;
			x_wizardCancel.Visibility = Visibility.Visible;
			x_wizardNext.Content = "Next";
			x_wizard.Visibility = Visibility.Visible;

			// Necessary for programmatically binding selections for the skip functionality.  Can't do
			// this during the initial x_wizardList.Items.Add below let alone the IconListItem constructor
			// due to OneTime binding, which XAML seems to bind even the list items individually even after
			// ItemsSource has been specified.
			x_wizardList.ItemContainerGenerator.StatusChanged += 
				(object a_sender, EventArgs a_event) => {
				// Runs on every completed generation pass, so containers generated later also
				// receive their item's flags; items without a container yet are skipped and get
				// theirs on a later pass.
				if (x_wizardList.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated) {
					foreach (IconListItem l_item in x_wizardList.Items) {
						ListBoxItem l_container = x_wizardList.ItemContainerGenerator.ContainerFromItem(l_item) as ListBoxItem;
						if (l_container != null) {
							l_container.IsEnabled = l_item.IsEnabled;
							l_container.Visibility = l_item.Visibility;
						}
					}
				}
			};                     

			// Step order matters: WizardNext moves by index, enables each step as it is reached
			// and treats the last item, Import, as the end. Every step after Welcome starts
			// disabled so the list can't be used to jump ahead.
			x_wizardList.Items.Add(new IconListItem { 
				Image = "/Images/icon_welcome.png", 
				SelectedImage = "/Images/icon_welcome_white.png", 
				MouseoverImage = "/Images/icon_welcome_blue.png", 
				Text = Properties.Resources.Welcome, 
				IsWelcome = true,
				IsEnabled = true
			});
			// The Media step is added only for the first domain; with existing domains media
			// storage is fixed, as the message further down states.
			if (m_server.Domains.Count == 0){
				x_wizardList.Items.Add(new IconListItem { 
					Image = "/Images/icon_file.png", 
					SelectedImage = "/Images/icon_file_white.png", 
					MouseoverImage = "/Images/icon_file_blue.png", 
					Text = "Media", 
					IsMedia = true,
					IsEnabled = false
				});
			}
			x_wizardList.Items.Add(new IconListItem { 
				Image = "/Images/icon_dns.png", 
				SelectedImage = "/Images/icon_dns_white.png", 
				MouseoverImage = "/Images/icon_dns_blue.png", 
				Text = "DNS", 
				IsDNS = true, 
				IsEnabled = false 
			});
			x_wizardList.Items.Add(new IconListItem { 
				Image = "/Images/icon_tls.png", 
				SelectedImage = "/Images/icon_tls_white.png", 
				MouseoverImage = "/Images/icon_tls_blue.png", 
				Text = "TLS", 
				IsTLS = true, 
				IsEnabled = false 
			});
			x_wizardList.Items.Add(new IconListItem { 
				Image = "/Images/icon_users.png", 
				SelectedImage = "/Images/icon_users_white.png", 
				MouseoverImage = "/Images/icon_users_blue.png", 
				Text = "User Directory", 
				IsUserDirectory = true,
				IsEnabled = false
			});
			x_wizardList.Items.Add(new IconListItem { 
				Image = "/Images/icon_preview.png", 
				SelectedImage = "/Images/icon_preview_white.png", 
				MouseoverImage = "/Images/icon_preview_blue.png", 
				Text = "Users Preview", 
				IsUserPreview = true,
				IsEnabled = false
			});
			x_wizardList.Items.Add(new IconListItem { 
				Image = "/Images/icon_import.png", 
				SelectedImage = "/Images/icon_import_white.png", 
				MouseoverImage = "/Images/icon_import_blue.png", 
				Text = "Import", 
				IsImport = true,
				IsEnabled = false
			});
			x_wizardList.SelectedIndex = 0;

			// The TLS field keeps the certificate file path in DataContext and the readable
			// description in Text; the TLS step and the wildcard check read the path from
			// DataContext.
			m_server.Certificate.DescriptionUpdate(m_server.DebugLog);
			x_wizardTLS.DataContext = m_server.Certificate.File;
			x_wizardTLS.Text = m_server.Certificate.Description;

			// Preselects the directory type the server already uses.
			if (m_server.ActiveDirectoryManaged){
				x_wizardDirectoryActive.IsSelected = true;
			}
			else{
				x_wizardDirectoryLocal.IsSelected = true;
			}
			// After the first domain, directory type and media storage are locked with an
			// explanation; only the first domain's wizard chooses them.
			if (m_server.Domains.Count > 0){
				x_wizardDirectory.IsEnabled = false;
				x_wizardDirectoryDisabled.Visibility = Visibility.Visible;
				x_wizardDirectoryDisabled.Text = "User directory cannot be changed after initial domain is created.";
				x_wizardS3Storage.IsEnabled = false;
				x_wizardS3StorageLocationButton.IsEnabled = false;
				x_wizardS3StorageDisabled.Visibility = Visibility.Visible;
				x_wizardS3StorageDisabled.Text = "Media location and method cannot be changed after initial domain is created.";
			}

			// Prefills the S3 fields from the server and sets the storage panels for the current
			// selection.
			x_wizardS3AccessKey.Text = m_server.S3AccessKey;
			x_wizardS3Secret.Text = m_server.S3Secret;
			WizardStorageUpdate();

			// Each page's first field takes keyboard focus when its page becomes visible; calling
			// both Focus and Keyboard.Focus sets logical and keyboard focus together.
			x_wizardCompanyName.IsVisibleChanged += (object a_sender, DependencyPropertyChangedEventArgs a_eventArgs) => {
				if (x_wizardCompanyName.IsVisible){
					x_wizardCompanyName.Focus();
					Keyboard.Focus(x_wizardCompanyName);
				}
			};

			x_wizardDomainName.IsVisibleChanged += (object a_sender, DependencyPropertyChangedEventArgs a_eventArgs) => {
				if (x_wizardDomainName.IsVisible){
					x_wizardDomainName.Focus();
					Keyboard.Focus(x_wizardDomainName);
				}
			};

			x_wizardS3AccessKey.IsVisibleChanged += (object a_sender, DependencyPropertyChangedEventArgs a_eventArgs) => {
				if (x_wizardS3AccessKey.IsVisible){
					x_wizardS3AccessKey.Focus();
					Keyboard.Focus(x_wizardS3AccessKey);
				}
			};

			x_wizardLocalDirectoryUsername.IsVisibleChanged += (object a_sender, DependencyPropertyChangedEventArgs a_eventArgs) => {
				if (x_wizardLocalDirectoryUsername.IsVisible){
					x_wizardLocalDirectoryUsername.Focus();
					Keyboard.Focus(x_wizardLocalDirectoryUsername);
				}
			};

			x_wizardUserDirectoryServer.IsVisibleChanged += (object a_sender, DependencyPropertyChangedEventArgs a_eventArgs) => {
				if (x_wizardUserDirectoryServer.IsVisible){
					x_wizardUserDirectoryServer.Focus();
					Keyboard.Focus(x_wizardUserDirectoryServer);
				}
			};

			// Runs when x_wizardDNSValidate finishes a check started by WizardValidateDNS. An
			// error focuses the domain box, shows the message and offers the skip button, which
			// advances without validation; success hides the error. The Validate button disabled
			// at the start is enabled again either way.
			x_wizardDNSValidate.Finished += (object a_sender, EventArgs a_args) =>{
				if (x_wizardDNSValidate.ErrorMessage != null){
					x_wizardDomainName.Focus();
					x_wizardDomainNameError.Text = x_wizardDNSValidate.ErrorMessage;
					x_wizardDomainNameError.Visibility = Visibility.Visible;
					x_wizardDNSValidate.Visibility = Visibility.Collapsed;
					x_wizardDNSSkipButton.Visibility = Visibility.Visible;
				}
				else{
					x_wizardDomainNameError.Visibility = Visibility.Collapsed;
					x_wizardDNSValidate.Visibility = Visibility.Visible;
					x_wizardDNSSkipButton.Visibility = Visibility.Collapsed;
				}
				x_wizardDomainNameValidate.IsEnabled = true;
			};

			// Result of the preview started when the User Directory step assigned
			// x_wizardUserPreview.ActiveDirectory. Navigation locked by that step is unlocked here
			// first, whatever the outcome.
			x_wizardUserPreview.UserPreviewLoaded += (object a_sender, EventArgs a_args) =>{
				x_wizardNext.IsEnabled = true;
				x_wizardBack.IsEnabled = true;
				x_wizardList.IsHitTestVisible = true;
				// On a directory error the wizard returns to the User Directory step and Users
				// Preview is disabled again, on both the item and its container, so it can't be
				// reopened until the settings pass.
				if (m_wizardActiveDirectory.Error != null){
					x_wizardUserDirectoryError.Visibility = Visibility.Visible;
					x_wizardUserDirectoryError.Text = m_wizardActiveDirectory.Error;
					foreach (IconListItem l_item in x_wizardList.Items){
						if (l_item.IsUserDirectory){
							x_wizardList.SelectedItem = l_item;
						}
						else if (l_item.IsUserPreview){
							ListBoxItem l_container = x_wizardList.ItemContainerGenerator.ContainerFromItem(l_item) as ListBoxItem;
							l_item.IsEnabled = false;
							l_container.IsEnabled = false;
						}
					}
				}
				else{
					// On success the DN values held by m_wizardActiveDirectory are copied back
					// into the step's fields and the settings are written.
					x_wizardUserDirectoryUsersDN.Text = m_wizardActiveDirectory.UsersDN;
					x_wizardUserDirectoryGroupsDN.Text = m_wizardActiveDirectory.GroupsDN;
					m_wizardActiveDirectory.Write();
				}
			};
		}

		/// <summary>
		/// Shows the loading text and hides the wizard and both connection buttons; the dashboard
		/// is left as it is, so callers leaving it hide it themselves.
		/// </summary>
		private void					ShowLoading()
        {
			x_serverLoading.Text = "Loading...";
			x_elevationService.Visibility = Visibility.Collapsed;
			x_serviceStart.Visibility = Visibility.Collapsed;
			x_wizard.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Builds the dashboard for m_server.CurrentDomain: page list, language, service state,
		/// user directory, users, history, policies, logs, domain summary, server and storage
		/// settings, then the alert fetcher. Callers set CurrentDomain first.
		/// </summary>
		private void					ConfigurationSetup(){
			x_wizard.Visibility = Visibility.Collapsed;
			x_configuration.Visibility = Visibility.Visible;

			x_pageList.Items.Add(new IconListItem { Image = "/Images/icon_dashboard.png", SelectedImage = "/Images/icon_dashboard_white.png", MouseoverImage = "/Images/icon_dashboard_blue.png", Text = Properties.Resources.Dashboard, IsDashboard = true });
			x_pageList.Items.Add(new IconListItem { Image = "/Images/icon_users.png", SelectedImage = "/Images/icon_users_white.png", MouseoverImage = "/Images/icon_users_blue.png", Text = Properties.Resources.Users, IsUsers = true, ShowTextWhenSelected = false, IsExpandable = true });
			x_pageList.Items.Add(new IconListItem { Image = "/Images/icon_history.png", SelectedImage = "/Images/icon_history_white.png", MouseoverImage = "/Images/icon_history_blue.png", Text = "Chat History", IsHistory = true, ShowTextWhenSelected = false, IsExpandable = true });
			x_pageList.Items.Add(new IconListItem { Image = "/Images/icon_policy.png", SelectedImage = "/Images/icon_policy_white.png", MouseoverImage = "/Images/icon_policy_blue.png", Text = Properties.Resources.Policies, IsPolicies = true });
			x_pageList.Items.Add(new IconListItem { Image = "/Images/icon_file.png", SelectedImage = "/Images/icon_file_white.png", MouseoverImage = "/Images/icon_file_blue.png", Text = Properties.Resources.Logs, IsLogs = true });
			x_pageList.SelectedIndex = 0;
			// The handler is attached before the stored language is selected, so the selection
			// runs it; because the language is unchanged, only the thread culture is set and no
			// restart is flagged.
			x_language.SelectionChanged += x_language_SelectionChanged;
			foreach (ComboBoxItem l_item in x_language.Items){
				String l_language = (String)l_item.DataContext;
				if (l_language == m_server.Language){
					x_language.SelectedItem = l_item;
					break;
				}
			}
			ServiceUpdateState();
			UserDirectoryUpdate();
			x_userManagement.DomainUserListUpdated(this, m_server.CurrentDomain, m_server);
			// Changes made in user management refresh the history user list, which shows the same
			// users.
			x_userManagement.ConfigurationChanged += (object a_sender, EventArgs e) =>{
				UpdateHistoryUserList();
			};
			UpdateHistoryUserList();
			// true attaches the policy container hook; other callers pass false and only refill
			// the list.
			PolicyListUpdate(true);
			// As for the policy list, each log row gets its menu once its container is generated.
			x_logList.ItemContainerGenerator.StatusChanged += (object a_sender, EventArgs a_event) => {
				if (x_logList.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated) {
					foreach (Log l_item in x_logList.Items) {
						ListViewItem l_container = x_logList.ItemContainerGenerator.ContainerFromItem(l_item) as ListViewItem;
						if (l_container != null){
							l_container.ContextMenu = new ContextMenu();
							// The Tag strings are the ones MenuItem_Click compares, and
							// DataContext carries the Log row.
							foreach (String l_action in new String[] { "View", "View in Explorer" }) {
								MenuItem l_menuItem = new MenuItem();
								l_menuItem.Header = l_action;
								l_menuItem.Tag = l_action;
								l_menuItem.DataContext = l_item;
								l_menuItem.Click += MenuItem_Click;
								l_container.ContextMenu.Items.Add(l_menuItem);
							}
						}
					}
				}
			};
			DomainUpdate();
			ServerUpdate();
			LocalStorageUpdate();
			// Created last; AlertsUpdate depends on it.
			m_alerts = new Alerts(this, m_server.Language);
		}

        /// <summary>
        /// Handler for the Start link in the error bar. Start returning false is reported as
        /// missing privileges.
        /// </summary>
        protected void	        	x_serviceStartClick(object sender, EventArgs e){
			if (m_server.Service.Start()){
				ServiceUpdateState();
			}
			else{
				MessageBox.Show(this, "Insufficent administrative privledges to start the service.");
			}
		}

		/// <summary>
		/// Restarts the service on a worker thread with the dashboard hidden, then starts a fresh
		/// copy of this program and closes this window, so all state is read again from the
		/// restarted service. If the new process can't be started the exception is ignored and the
		/// loading view stays.
		/// </summary>
		protected void				x_serviceRestartClick(object sender, EventArgs e){
			x_configuration.Visibility = Visibility.Collapsed;
			ShowLoading();
			var l_bw = new BackgroundWorker();
			l_bw.DoWork += (object s, DoWorkEventArgs args) =>{
				m_server.Service.Stop();
				m_server.Service.Start();
			};
			l_bw.RunWorkerCompleted += (object s, RunWorkerCompletedEventArgs args) =>{
				String l_path = System.Reflection.Assembly.GetEntryAssembly().Location;
				try
				{
					ProcessStartInfo l_psi = new ProcessStartInfo(l_path, "");
					Process.Start(l_psi);
					Close();
				}
				catch (Exception)
				{
				}
			};
			l_bw.RunWorkerAsync();
		}

		protected void				AlertsClick(object a_sender, EventArgs e){
			Hyperlink l_hyperlink = a_sender as Hyperlink;
			// The hyperlink's URI goes to Process.Start, which opens it with the shell's default
			// handler.
			System.Diagnostics.Process.Start(l_hyperlink.NavigateUri.AbsoluteUri);
		}

		/// <summary>
		/// The warning bar shows one message, by priority: an expired valid license key, with trial
		/// or support-contract wording; otherwise a fetched alert with text, as a link when it has
		/// a URL; otherwise the bar is hidden.
		/// </summary>
		public void					AlertsUpdate(){
			if (m_server.CurrentLicenseKey.Valid && m_server.CurrentLicenseKey.IsExpired) {
				x_warning.Inlines.Clear();
				Hyperlink l_hyperlink = new Hyperlink();
				l_hyperlink.Foreground = Brushes.Black;
				l_hyperlink.NavigateUri = new Uri("http://www.imserver.example/account/");
				l_hyperlink.Click += AlertsClick;
				if (m_server.CurrentLicenseKey.IsTrial) {
					l_hyperlink.Inlines.Add("The trial of your Selteren Server ended on " + m_server.CurrentLicenseKey.ExpirationDate.ToLongDateString() + ".  Some features have been disabled.");
				}
				else {
					l_hyperlink.Inlines.Add("The support contract on your Selteren Server ended on " + m_server.CurrentLicenseKey.ExpirationDate.ToLongDateString() + ".");
				}
				x_warning.Inlines.Add(l_hyperlink);
				x_warningBorder.Visibility = Visibility.Visible;
			}
			else if (m_alerts.Done && m_alerts.Description.Length > 0){
				x_warning.Inlines.Clear();
				if (m_alerts.URL.Length > 0){
					Hyperlink l_hyperlink = new Hyperlink();
					l_hyperlink.Foreground = Brushes.Black;
					l_hyperlink.NavigateUri = new Uri(m_alerts.URL);
					l_hyperlink.Click += AlertsClick;
					l_hyperlink.Inlines.Add(m_alerts.Description);
					x_warning.Inlines.Add(l_hyperlink);
				}
				else{
					x_warning.Inlines.Add(m_alerts.Description);
				}
				x_warningBorder.Visibility = Visibility.Visible;
			}
			else {
				x_warningBorder.Visibility = Visibility.Collapsed;
			}
		}
	
        /// <summary>
        /// The error bar shows the first matching state: service not installed; installed but
        /// stopped, with a Start link; running but ServiceNeedsRestarting, with a Restart link only
        /// in an elevated process. Otherwise it is hidden.
        /// </summary>
        protected void				ServiceUpdateState()
        {
			if (!m_server.Service.IsInstalled())
            {
				x_error.Text = Properties.Resources.ServiceNotFound;
				x_errorBorder.Visibility = Visibility.Visible;
			}
			else if (!m_server.Service.IsRunning())
            {
				// Inlines are cleared each time because the bar is redrawn after every change that
				// flags a restart.
				x_error.Inlines.Clear();
				x_error.Inlines.Add(Properties.Resources.ServiceStopped + "  ");
				var l_linkStart = new Hyperlink { Foreground = Brushes.White };
				l_linkStart.Inlines.Add(Properties.Resources.ServiceStart);
				l_linkStart.Click += x_serviceStartClick;
				x_error.Inlines.Add(l_linkStart);
				x_errorBorder.Visibility = Visibility.Visible;
			}
			else if (m_server.ServiceNeedsRestarting)
            {
				x_error.Inlines.Clear();
				x_error.Inlines.Add("Selteren IM Service needs restarting for changes to take effect.  ");
				if (m_server.Service.IsElevated())
                {
					var l_linkRestart = new Hyperlink { Foreground = Brushes.White };
					l_linkRestart.Inlines.Add("Restart Now.");
					l_linkRestart.Click += x_serviceRestartClick;
					x_error.Inlines.Add(l_linkRestart);
				}
				x_errorBorder.Visibility = Visibility.Visible;
			}
			else
            {
				x_errorBorder.Visibility = Visibility.Collapsed;
			}
		}

		private void				UserDirectoryUpdate()
        {
			// The user directory section exists only for directory-managed servers; every empty
			// value shows 'Not Set', and a stored password shows a fixed run of dots, never its
			// length.
			if (m_server.ActiveDirectoryManaged)
            {
				x_userDirectoryUsersDN.Inlines.Clear();
				// The named hyperlink from XAML is put back after clearing, so its click handler
				// survives and only its text changes.
				x_userDirectoryUsersDN.Inlines.Add(x_userDirectoryUsersDNHyperlink);
				x_userDirectoryUsersDNHyperlink.Inlines.Clear();
				if (m_server.CurrentDomain.ActiveDirectory.UsersDN.Length > 0)
                {
					x_userDirectoryUsersDNHyperlink.Inlines.Add(m_server.CurrentDomain.ActiveDirectory.UsersDN);
				}
				else
                {
					x_userDirectoryUsersDNHyperlink.Inlines.Add("Not Set");
				}

				x_userDirectoryGroupsDN.Inlines.Clear();
				x_userDirectoryGroupsDN.Inlines.Add(x_userDirectoryGroupsDNHyperlink);
				x_userDirectoryGroupsDNHyperlink.Inlines.Clear();
				if (m_server.CurrentDomain.ActiveDirectory.GroupsDN.Length > 0)
                {
					x_userDirectoryGroupsDNHyperlink.Inlines.Add(m_server.CurrentDomain.ActiveDirectory.GroupsDN);
				}
				else
                {
					x_userDirectoryGroupsDNHyperlink.Inlines.Add("Not Set");
				}

				x_userDirectoryServerHyperlink.Inlines.Clear();
				if (m_server.CurrentDomain.ActiveDirectory.Server.Length > 0)
                {
					// 389, the standard LDAP port, is not shown; e.g. server 'dc1' with port 636
					// shows 'dc1:636', with port 389 just 'dc1'.
					if (m_server.CurrentDomain.ActiveDirectory.ServerPort != 389)
                    {
						x_userDirectoryServerHyperlink.Inlines.Add(m_server.CurrentDomain.ActiveDirectory.Server + ":" + m_server.CurrentDomain.ActiveDirectory.ServerPort);
					}
					else
                    {
						x_userDirectoryServerHyperlink.Inlines.Add(m_server.CurrentDomain.ActiveDirectory.Server);
					}
				}
				else
                {
					x_userDirectoryServerHyperlink.Inlines.Add("Not Set");
				}

				x_userDirectoryUsernameHyperlink.Inlines.Clear();
				if (m_server.CurrentDomain.ActiveDirectory.Username.Length > 0)
                {
					x_userDirectoryUsernameHyperlink.Inlines.Add(m_server.CurrentDomain.ActiveDirectory.Username);
				}
				else
                {
					x_userDirectoryUsernameHyperlink.Inlines.Add("Not Set");
				}

				x_userDirectoryPasswordHyperlink.Inlines.Clear();
				if (m_server.CurrentDomain.ActiveDirectory.Password.Length > 0)
                {
					x_userDirectoryPasswordHyperlink.Inlines.Add("●●●●●●●●●●");
				}
				else
                {
					x_userDirectoryPasswordHyperlink.Inlines.Add("Not Set");
				}

				x_userDirectoryHeader.Visibility = Visibility.Visible;
				x_userDirectoryBorder.Visibility = Visibility.Visible;
			}
			else
            {
				x_userDirectoryHeader.Visibility = Visibility.Collapsed;
				x_userDirectoryBorder.Visibility = Visibility.Collapsed;
			}
		}

		protected void				ServerUpdate()
        {
			S3Update();

			foreach (ComboBoxItem item in x_logLevel.Items)
            {
				// Items carry their level as a string in DataContext. Selecting the matching item
				// raises x_logLevel_SelectionChanged, which sees the same level and changes
				// nothing.
				if (Convert.ToInt32(item.DataContext as String) == m_server.LogLevel)
                {
					item.IsSelected = true;
				}
			}
		}

		/// <summary>
		/// A different level is stored and flags a service restart, shown at once in the error bar.
		/// </summary>
		private void				x_logLevel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
			if (x_logLevel.SelectedItem != null && x_logLevel.SelectedItem is ComboBoxItem)
            {
				ComboBoxItem item = x_logLevel.SelectedItem as ComboBoxItem;
				int level = Convert.ToInt32(item.DataContext as String);
				if (level != m_server.LogLevel)
                {
					m_server.LogLevel = level;
					m_server.ServiceNeedsRestarting = true;
					ServiceUpdateState();
				}
			}
		}

		/// <summary>
		/// Redraws the domain summary: name, license key and its state, version edition text,
		/// certificate, company name, creation date and user counts with their limit.
		/// </summary>
		protected void				DomainUpdate()
        {
			x_domainName.Inlines.Clear();
			x_domainName.Inlines.Add(m_server.CurrentDomain.DomainName);

			// The key is checked against the current domain name, so Domain must be set before
			// Parse.
			m_server.CurrentLicenseKey.Domain = m_server.CurrentDomain.DomainName;
			m_server.CurrentLicenseKey.Parse();
			x_licenseKey.Inlines.Clear();
			Hyperlink l_hyperlink = new Hyperlink();
			l_hyperlink.Click += x_licenseKey_Click;
			if (m_server.CurrentLicenseKey.Key.Length > 0){
				l_hyperlink.Inlines.Add(m_server.CurrentLicenseKey.Key);
				x_licenseKey.Inlines.Add(l_hyperlink);
				if (m_server.CurrentLicenseKey.Valid){
					// Only an expired trial gets '(Expired)' and the Personal Edition label; an
					// expired non-trial key keeps the plain version text.
					if (m_server.CurrentLicenseKey.IsTrial && m_server.CurrentLicenseKey.IsExpired) {
						x_licenseKey.Inlines.Add(" (Expired)");
						x_version.Text = "Version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() + " (Personal Edition)";
					}
					else {
						x_version.Text = "Version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
					}
				}
				else{
					// An invalid key gets '(Invalid - No Domain)' when the domain name is empty,
					// otherwise '(Invalid)'.
					if (m_server.CurrentDomain.DomainName.Length == 0){
						x_licenseKey.Inlines.Add(" (Invalid - No Domain)");
					}
					else{
						x_licenseKey.Inlines.Add(" (Invalid)");
					}
					x_version.Text = "Version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() + " (Personal Edition)";
				}
			}
			else{
				l_hyperlink.Inlines.Add("Not Set (Personal Edition)");
				x_licenseKey.Inlines.Add(l_hyperlink);
				x_version.Text = "Version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() + " (Personal Edition)";
			}

			x_tlsCertificate.Inlines.Clear();
			// Only an elevated process gets the link that opens the certificate file picker;
			// otherwise the description is plain text.
			if (m_server.Service.IsElevated())
            {
				l_hyperlink = new Hyperlink();
				l_hyperlink.Inlines.Add(m_server.Certificate.Description);
				l_hyperlink.Click += x_tlsCertificate_Click;
				x_tlsCertificate.Inlines.Add(l_hyperlink);
			}
			else
            {
				x_tlsCertificate.Inlines.Add(m_server.Certificate.Description);
			}

			x_companyName.Inlines.Clear();
			l_hyperlink = new Hyperlink();
			if (m_server.CurrentDomain.CompanyName.Length > 0)
            {
				l_hyperlink.Inlines.Add(m_server.CurrentDomain.CompanyName);
			}
			else
            {
				l_hyperlink.Inlines.Add("Not Set");
			}
			l_hyperlink.Click += x_companyName_Click;
			x_companyName.Inlines.Add(l_hyperlink);

			if (m_server.CurrentDomain.DateCreated.Length > 0)
            {
				x_domainCreated.Text = m_server.CurrentDomain.DateCreated;
			}
			else
            {
				x_domainCreated.Text = "Unknown";
			}

			// User limit suffix: a Count of 65535 means a site license; an invalid key or an
			// expired trial shows 10 users; e.g. a valid key with Count 50 shows ' (Max of 50
			// Concurrent Users)'.
			String l_src = "";
			if (m_server.CurrentLicenseKey.Valid) {
				if (m_server.CurrentLicenseKey.IsTrial && m_server.CurrentLicenseKey.IsExpired) {
					l_src = " (Max of 10 Concurrent Users)";
				}
				else if (m_server.CurrentLicenseKey.Count == 65535) {
					l_src = " (Site License)";
				}
				else {
					l_src = " (Max of " + m_server.CurrentLicenseKey.Count + " Concurrent Users)";
				}
			}
			else {
				l_src = " (Max of 10 Concurrent Users)";
			}
			// No users shows in red; otherwise ClearValue drops the local color so the style's
			// foreground applies again.
			if (m_server.CurrentDomain.TotalUsers == 0)
            {
				x_domainUsers.Text = "No Users Found" + l_src;
				x_domainUsers.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#BF0A00");
			}
			else
            {
				x_domainUsers.Text = m_server.CurrentDomain.ActiveUsers + " Active, " + m_server.CurrentDomain.TotalUsers + " Total" + l_src;
				x_domainUsers.ClearValue(TextBlock.ForegroundProperty);
			}
		}

		/// <summary>
		/// Click-to-edit: the link hides and a prefilled, fully selected editor takes focus; the
		/// editor's LostKeyboardFocus saves and swaps back.
		/// </summary>
		private void x_companyName_Click(object sender, RoutedEventArgs e){
			x_companyName.Visibility = Visibility.Hidden;
			x_companyNameEdit.Visibility = Visibility.Visible;
			x_companyNameEdit.Text = m_server.CurrentDomain.CompanyName;
			x_companyNameEdit.SelectAll();
			x_companyNameEdit.Focus();
		}

		private void x_companyNameEdit_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e){
			// Blank text is ignored and the old name kept; DomainUpdate redraws the link in both
			// cases.
			if (x_companyNameEdit.Text.Length > 0){
				m_server.CurrentDomain.CompanyName = x_companyNameEdit.Text;
			}
			DomainUpdate();
			x_companyName.Visibility = Visibility.Visible;
			x_companyNameEdit.Visibility = Visibility.Hidden;
		}

		/// <summary>
		/// Both keys end editing by moving focus away, which raises LostKeyboardFocus and saves the
		/// editor's text. Escape first puts back the stored value, so that save writes the old name
		/// again.
		/// </summary>
		private void x_companyNameEdit_KeyUp(object sender, System.Windows.Input.KeyEventArgs e){
			if (e.Key == Key.Escape){
				x_companyNameEdit.Text = m_server.CurrentDomain.CompanyName;
				x_dashboardScrollviewer.Focus();
			}
			else if (e.Key == Key.Return){
				x_dashboardScrollviewer.Focus();
			}
		}

		/// <summary>
		/// Picks a .pem or .pfx file and copies it into the server configuration through
		/// CopyCertificate; success redraws the link and flags a restart.
		/// </summary>
		private void x_tlsCertificate_Click(object sender, RoutedEventArgs e)
        {
			OpenFileDialog openFileDialog = new OpenFileDialog();
			openFileDialog.DefaultExt = ".pem";
			openFileDialog.Filter = "Certificates (*.pem, *.pfx)|*.pem;*.pfx";

			Nullable<bool> result = openFileDialog.ShowDialog();
			if (result == true)
            {
				String l_path = openFileDialog.FileName;
				try
                {
					m_server.CopyCertificate(l_path);
					x_tlsCertificate.Inlines.Clear();
					var l_hyperlink = new Hyperlink();
					l_hyperlink.Inlines.Add(m_server.Certificate.Description);
					l_hyperlink.Click += x_tlsCertificate_Click;
					x_tlsCertificate.Inlines.Add(l_hyperlink);
					m_server.ServiceNeedsRestarting = true;
					ServiceUpdateState();
				}
				catch (Exception error)
                {
					// ArgumentException is reported as a validation error; FileNotFoundException
					// and anything else as a copy error.
					if (error is FileNotFoundException){
						MessageBox.Show("Error when copying the certificate into the configuration directory.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
					}
					else if (error is ArgumentException){
						MessageBox.Show("Error when validating the certificate.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
					}
					else{
						MessageBox.Show("Error when copying the certificate into the configuration directory.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
					}
				}
			}
		}

		private void x_certificateGenerate_Click(object sender, RoutedEventArgs e)
        {
			// Confirmation is asked only when a certificate exists and still validates; otherwise
			// generation starts directly.
			if (m_server.Certificate != null && Certificate.Validate(m_server.Certificate.File, m_server.DebugLog))
            {
				if (MessageBox.Show("Are you sure you wish to replace your current certificate with a self-signed certificate?", "Replace existing certificate?", MessageBoxButton.YesNo) == MessageBoxResult.No)
                {
					return;
				}
			}

			Certificate l_certificate = new Certificate();
			x_tlsCertificate.Inlines.Clear();
			x_tlsCertificate.Inlines.Add("Generating...");

			// Temporary output in the user's temp folder; the wizard's browse rewrite uses the
			// same name.
			String l_file = Path.Combine(Path.GetTempPath(), "tls.pem");
			bool l_succeeded = false;
			var l_bw = new BackgroundWorker();
			l_bw.DoWork += (object s, DoWorkEventArgs args) =>{
				List<String> l_domains = new List<String>();
				foreach (Domain l_domain in m_server.Domains){
					// One wildcard subject per domain; e.g. domains a.test and b.test give
					// '*.a.test' and '*.b.test'.
					String l_subject = "*." + l_domain.DomainName;
					l_domains.Add(l_subject);
				}
				l_succeeded = l_certificate.Create(m_server.DebugLog, l_domains, l_file);
			};
			l_bw.RunWorkerCompleted += (object s, RunWorkerCompletedEventArgs args) =>{
				// Validation runs on the UI thread once the worker has finished writing the file.
				bool l_valid = Certificate.Validate(l_file, m_server.DebugLog);
				try{
					// Short-circuit order: the copy only runs for a created and valid file. The
					// temp file is removed on every path through the try block, and the messages
					// tell generation failures from copy failures.
					if (l_succeeded && l_valid && m_server.CopyCertificate(l_file)){
						File.Delete(l_file);
						m_server.ServiceNeedsRestarting = true;
						ServiceUpdateState();
					}
					else{
						if (File.Exists(l_file)){
							File.Delete(l_file);
						}
						if (!l_succeeded || !l_valid){
							MessageBox.Show("Error during certificate generation.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
						}
						else{
							MessageBox.Show("Error when copying the certificate into the configuration directory.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
						}
					}
				}
				catch (Exception l_exception){
					if (l_exception is FileNotFoundException){
						MessageBox.Show("Error when copying the certificate into the configuration directory.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
					}
					else{
						MessageBox.Show("Error during certificate generation.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
					}
				}
				// The link is rebuilt after success or failure and shows whatever certificate the
				// server holds now.
				x_tlsCertificate.Inlines.Clear();
				var l_hyperlink = new Hyperlink();
				l_hyperlink.Inlines.Add(m_server.Certificate.Description);
				l_hyperlink.Click += x_tlsCertificate_Click;
				x_tlsCertificate.Inlines.Add(l_hyperlink);
			};
			l_bw.RunWorkerAsync();
		}

		private void x_domainValidateDNS_Click(object sender, RoutedEventArgs e)
        {
			// Modal DNS check for the current domain name.
			DNSValidateWindow l_window = new DNSValidateWindow(m_server.CurrentDomain.DomainName);
			l_window.Owner = this;
			l_window.ShowDialog();
		}

		private void x_mediaS3AccessKeyEdit_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e){
			// Stores the text as typed, without the trimming the wizard applies, then redraws the
			// S3 section.
			m_server.S3AccessKey = x_mediaS3AccessKeyEdit.Text;
			x_mediaS3AccessKey.Inlines.Clear();
			S3Update();
			x_mediaS3AccessKey.Visibility = Visibility.Visible;
			x_mediaS3AccessKeyEdit.Visibility = Visibility.Hidden;
		}

		private void x_mediaS3AccessKeyEdit_KeyUp(object sender, System.Windows.Input.KeyEventArgs e){
			// Same key pattern as the other editors: Escape restores the stored key before focus
			// moves, so the save on lost focus writes it back unchanged.
			if (e.Key == Key.Escape){
				x_mediaS3AccessKeyEdit.Text = m_server.S3AccessKey;
				S3Update();
				x_dashboardScrollviewer.Focus();
			}
			else if (e.Key == Key.Return){
				x_dashboardScrollviewer.Focus();
			}
		}

		private void x_mediaS3AccessKey_Click(object sender, RoutedEventArgs e){
			x_mediaS3AccessKey.Visibility = Visibility.Hidden;
			x_mediaS3AccessKeyEdit.Visibility = Visibility.Visible;
			x_mediaS3AccessKeyEdit.Text = m_server.S3AccessKey;
			x_mediaS3AccessKeyEdit.SelectAll();
			x_mediaS3AccessKeyEdit.Focus();
		}

		/// <summary>
		/// Editing starts from the full secret, not the masked text shown in the link.
		/// </summary>
		private void x_mediaS3SecretKey_Click(object sender, RoutedEventArgs e){
			x_mediaS3SecretKey.Visibility = Visibility.Hidden;
			x_mediaS3SecretKeyEdit.Visibility = Visibility.Visible;
			x_mediaS3SecretKeyEdit.Text = m_server.S3Secret;
			x_mediaS3SecretKeyEdit.SelectAll();
			x_mediaS3SecretKeyEdit.Focus();
		}

		private void x_mediaS3SecretKeyEdit_KeyUp(object sender, System.Windows.Input.KeyEventArgs e){
			if (e.Key == Key.Escape){
				x_mediaS3SecretKeyEdit.Text = m_server.S3Secret;
				S3Update();
				x_dashboardScrollviewer.Focus();
			}
			else if (e.Key == Key.Return){
				x_dashboardScrollviewer.Focus();
			}
		}

		private void x_mediaS3SecretKeyEdit_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e){
			// Stores the secret and redraws it masked.
			m_server.S3Secret = x_mediaS3SecretKeyEdit.Text;
			S3Update();
			x_mediaS3SecretKey.Visibility = Visibility.Visible;
			x_mediaS3SecretKeyEdit.Visibility = Visibility.Hidden;
		}

		/// <summary>
		/// Escape only redraws the section; both keys end editing by moving focus.
		/// </summary>
		private void x_mediaS3BucketEdit_KeyUp(object sender, System.Windows.Input.KeyEventArgs e){
			if (e.Key == Key.Escape){
				S3Update();
				x_dashboardScrollviewer.Focus();
			}
			else if (e.Key == Key.Return){
				x_dashboardScrollviewer.Focus();
			}
		}

		private void S3Update(){
			// The S3 section is visible only when media goes to S3.
			if (m_server.GlacierS3) {
				x_mediaS3Header.Visibility = Visibility.Visible;
				x_mediaS3Border.Visibility = Visibility.Visible;
			}
			else {
				x_mediaS3Header.Visibility = Visibility.Collapsed;
				x_mediaS3Border.Visibility = Visibility.Collapsed;
			}

			x_mediaS3AccessKey.Inlines.Clear();
			Hyperlink l_hyperlink = new Hyperlink();
			if (m_server.S3AccessKey != null && m_server.S3AccessKey.Length > 0){
				l_hyperlink.Inlines.Add(m_server.S3AccessKey);
			}
			else{
				l_hyperlink.Inlines.Add("Not Set");
			}
			l_hyperlink.Click += x_mediaS3AccessKey_Click;
			x_mediaS3AccessKey.Inlines.Add(l_hyperlink);

			x_mediaS3SecretKey.Inlines.Clear();
			l_hyperlink = new Hyperlink();
			if (m_server.S3Secret != null && m_server.S3Secret.Length > 0){
				// Secrets longer than 4 characters show their first and last two around fixed
				// dots, e.g. 'abcdefgh' shows 'ab●●●●●●●●●●gh'; shorter ones show only dots.
				if (m_server.S3Secret.Length > 4){
					l_hyperlink.Inlines.Add(m_server.S3Secret.Substring(0,2) + "●●●●●●●●●●" + m_server.S3Secret.Substring(m_server.S3Secret.Length-2));
				}
				else{
					l_hyperlink.Inlines.Add("●●●●●●●●●●");
				}
				x_mediaS3SecretKey.Inlines.Add(l_hyperlink);
			}
			else{
				l_hyperlink.Inlines.Add("Not Set");
				x_mediaS3SecretKey.Inlines.Add(l_hyperlink);
			}
			// Attached after the link is placed; the same Hyperlink object is used in both
			// branches.
			l_hyperlink.Click += x_mediaS3SecretKey_Click;

			// The outcome of the check run from the section's Tasks menu.
			x_mediaS3Status.Visibility = Visibility.Collapsed;
			x_mediaS3Error.Visibility = Visibility.Collapsed;
			// Status priority: validating, then success, then error; all three flags off leaves
			// both lines hidden.
			if (m_server.S3Validating){
				x_mediaS3Status.Text = "Validating...";
				x_mediaS3Status.Visibility = Visibility.Visible;
			}
			else if (m_server.S3ValidateSuccess){
				x_mediaS3Status.Text = "Validated.";
				x_mediaS3Status.Visibility = Visibility.Visible;
			}
			else if (m_server.S3ValidateError){
				x_mediaS3Error.Visibility = Visibility.Visible;
			}
		}

		private void x_mediaS3Validate_Click(object sender, RoutedEventArgs e){
			// Flags are reset and Validating set before the first redraw so the section shows
			// 'Validating...' while the worker runs.
			m_server.S3ValidateSuccess = false;
			m_server.S3ValidateError = false;
			m_server.S3Validating = true;
			S3Update();
			var l_bw = new BackgroundWorker();
			l_bw.DoWork += (object s, DoWorkEventArgs args) =>{
				S3 l_s3 = new S3();
				// Runs on the worker thread; the result flags are written there and the completed
				// handler redraws on the UI thread.
				if (l_s3.Validate(m_server.DebugLog, m_server.S3Config, m_server.S3AccessKey, m_server.S3Secret, m_server.AESKey, true)){
					m_server.S3Validating = false;
					m_server.S3ValidateSuccess = true;
				}
				else{
					m_server.S3Validating = false;
					m_server.S3ValidateError = true;
				}
			};
			l_bw.RunWorkerCompleted += (object s, RunWorkerCompletedEventArgs args) =>{
				S3Update();
			};
			l_bw.RunWorkerAsync();
		}

		private void x_userDirectory_Click(object sender, RoutedEventArgs e){
			// Toggles between directory-managed and local users and redraws every dependent part.
			m_server.ActiveDirectoryManaged = !m_server.ActiveDirectoryManaged;
			DomainsUpdated();
		}

		private void x_userDirectoryServerEdit_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e){
			m_server.CurrentDomain.ActiveDirectory.Server = x_userDirectoryServerEdit.Text;
			// Each field edit writes the directory settings at once.
			m_server.CurrentDomain.ActiveDirectory.Write();
			UserDirectoryUpdate();
			// if the new focus is to the alternate edit box, don't close the edit mode
			if (e.NewFocus == x_userDirectoryServerPortEdit){
				return;
			}
			x_userDirectoryServer.Visibility = Visibility.Visible;
			x_userDirectoryServerEdit.Visibility = Visibility.Hidden;
			x_userDirectoryServerPortEdit.Visibility = Visibility.Hidden;
		}

		/// <summary>
		/// Return moves to the port editor, which the focus check above treats as staying in edit
		/// mode.
		/// </summary>
		private void x_userDirectoryServerEdit_KeyUp(object sender, System.Windows.Input.KeyEventArgs e){
			if (e.Key == Key.Escape){
				x_userDirectoryServerEdit.Text = m_server.CurrentDomain.ActiveDirectory.Server;
				UserDirectoryUpdate();
				x_dashboardScrollviewer.Focus();
			}
			else if (e.Key == Key.Return){
				x_userDirectoryServerPortEdit.Focus();
			}
		}

		/// <summary>
		/// Server and port are edited together; both editors show and the server text is selected.
		/// </summary>
		private void x_userDirectoryServer_Click(object sender, RoutedEventArgs e){
			x_userDirectoryServer.Visibility = Visibility.Hidden;
			x_userDirectoryServerPortEdit.Visibility = Visibility.Visible;
			x_userDirectoryServerEdit.Visibility = Visibility.Visible;
			x_userDirectoryServerEdit.Text = m_server.CurrentDomain.ActiveDirectory.Server;
			x_userDirectoryServerPortEdit.Text = m_server.CurrentDomain.ActiveDirectory.ServerPort.ToString();
			x_userDirectoryServerEdit.SelectAll();
			x_userDirectoryServerEdit.Focus();
		}

		private void x_userDirectoryUsersDN_Click(object sender, RoutedEventArgs e){
			x_userDirectoryUsersDN.Visibility = Visibility.Hidden;
			x_userDirectoryUsersDNEdit.Visibility = Visibility.Visible;
			x_userDirectoryUsersDNEdit.Text = m_server.CurrentDomain.ActiveDirectory.UsersDN;
			x_userDirectoryUsersDNEdit.SelectAll();
			x_userDirectoryUsersDNEdit.Focus();
		}

		private void x_userDirectoryGroupsDN_Click(object sender, RoutedEventArgs e){
			x_userDirectoryGroupsDN.Visibility = Visibility.Hidden;
			x_userDirectoryGroupsDNEdit.Visibility = Visibility.Visible;
			x_userDirectoryGroupsDNEdit.Text = m_server.CurrentDomain.ActiveDirectory.GroupsDN;
			x_userDirectoryGroupsDNEdit.SelectAll();
			x_userDirectoryGroupsDNEdit.Focus();
		}

		private void x_userDirectoryServerPortEdit_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e){
			int l_port;
			// Text that is not a whole number keeps the stored port; the settings are written
			// either way.
			if (Int32.TryParse(x_userDirectoryServerPortEdit.Text, out l_port)){
				m_server.CurrentDomain.ActiveDirectory.ServerPort = l_port;
			}
			m_server.CurrentDomain.ActiveDirectory.Write();
			UserDirectoryUpdate();
			// if the new focus is to the alternate edit box, don't close the edit mode
			if (e.NewFocus == x_userDirectoryServerEdit){
				return;
			}
			x_userDirectoryServer.Visibility = Visibility.Visible;
			x_userDirectoryServerEdit.Visibility = Visibility.Hidden;
			x_userDirectoryServerPortEdit.Visibility = Visibility.Hidden;
		}

		private void x_userDirectoryServerPortEdit_KeyUp(object sender, System.Windows.Input.KeyEventArgs e){
			if (e.Key == Key.Escape){
				x_userDirectoryServerPortEdit.Text = m_server.CurrentDomain.ActiveDirectory.ServerPort.ToString();
				UserDirectoryUpdate();
				x_dashboardScrollviewer.Focus();
			}
			else if (e.Key == Key.Return){
				x_dashboardScrollviewer.Focus();
			}
		}

		private void x_userDirectoryUsersDNEdit_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e){
			m_server.CurrentDomain.ActiveDirectory.UsersDN = x_userDirectoryUsersDNEdit.Text;
			m_server.CurrentDomain.ActiveDirectory.Write();
			UserDirectoryUpdate();
			x_userDirectoryUsersDN.Visibility = Visibility.Visible;
			x_userDirectoryUsersDNEdit.Visibility = Visibility.Hidden;
		}

		private void x_userDirectoryUsersDNEdit_KeyUp(object sender, System.Windows.Input.KeyEventArgs e){
			// These two editors close themselves on either key. The focus move still raises
			// LostKeyboardFocus, which writes the same value a second time.
			if (e.Key == Key.Escape){
				x_userDirectoryUsersDNEdit.Text = m_server.CurrentDomain.ActiveDirectory.UsersDN;
				UserDirectoryUpdate();
				x_dashboardScrollviewer.Focus();
				x_userDirectoryUsersDN.Visibility = Visibility.Visible;
				x_userDirectoryUsersDNEdit.Visibility = Visibility.Hidden;
			}else if (e.Key == Key.Return){
				m_server.CurrentDomain.ActiveDirectory.UsersDN = x_userDirectoryUsersDNEdit.Text;
				m_server.CurrentDomain.ActiveDirectory.Write();
				UserDirectoryUpdate();
				x_dashboardScrollviewer.Focus();
				x_userDirectoryUsersDN.Visibility = Visibility.Visible;
				x_userDirectoryUsersDNEdit.Visibility = Visibility.Hidden;
            }
		}

		private void x_userDirectoryGroupsDNEdit_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e){
			m_server.CurrentDomain.ActiveDirectory.GroupsDN = x_userDirectoryGroupsDNEdit.Text;
			m_server.CurrentDomain.ActiveDirectory.Write();
			UserDirectoryUpdate();
			x_userDirectoryGroupsDN.Visibility = Visibility.Visible;
			x_userDirectoryGroupsDNEdit.Visibility = Visibility.Hidden;
		}

		private void x_userDirectoryGroupsDNEdit_KeyUp(object sender, System.Windows.Input.KeyEventArgs e){
			if (e.Key == Key.Escape){
				x_userDirectoryGroupsDNEdit.Text = m_server.CurrentDomain.ActiveDirectory.GroupsDN;
				UserDirectoryUpdate();
				x_dashboardScrollviewer.Focus();
				x_userDirectoryGroupsDN.Visibility = Visibility.Visible;
				x_userDirectoryGroupsDNEdit.Visibility = Visibility.Hidden;
			}else if (e.Key == Key.Return){
				m_server.CurrentDomain.ActiveDirectory.GroupsDN = x_userDirectoryGroupsDNEdit.Text;
				m_server.CurrentDomain.ActiveDirectory.Write();
				UserDirectoryUpdate();
				x_dashboardScrollviewer.Focus();
				x_userDirectoryGroupsDN.Visibility = Visibility.Visible;
				x_userDirectoryGroupsDNEdit.Visibility = Visibility.Hidden;
            }
		}

		private void x_userDirectoryPassword_Click(object sender, RoutedEventArgs e){
			x_userDirectoryPassword.Visibility = Visibility.Hidden;
			x_userDirectoryPasswordEdit.Visibility = Visibility.Visible;
			// The editor starts from the stored password, which the section only shows as dots.
			x_userDirectoryPasswordEdit.Password = m_server.CurrentDomain.ActiveDirectory.Password;
			x_userDirectoryPasswordEdit.SelectAll();
			x_userDirectoryPasswordEdit.Focus();
		}

		private void x_userDirectoryUsername_Click(object sender, RoutedEventArgs e){
			x_userDirectoryUsername.Visibility = Visibility.Hidden;
			x_userDirectoryUsernameEdit.Visibility = Visibility.Visible;
			x_userDirectoryUsernameEdit.Text = m_server.CurrentDomain.ActiveDirectory.Username;
			x_userDirectoryUsernameEdit.SelectAll();
			x_userDirectoryUsernameEdit.Focus();
		}

		/// <summary>
		/// Same pattern: Escape restores the stored username before focus moves, so the save writes
		/// it back unchanged.
		/// </summary>
		private void x_userDirectoryUsernameEdit_KeyUp(object sender, System.Windows.Input.KeyEventArgs e){
			if (e.Key == Key.Escape){
				x_userDirectoryUsernameEdit.Text = m_server.CurrentDomain.ActiveDirectory.Username;
				UserDirectoryUpdate();
				x_dashboardScrollviewer.Focus();
			}
			else if (e.Key == Key.Return){
				x_dashboardScrollviewer.Focus();
			}
		}

		private void x_userDirectoryUsernameEdit_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e){
			m_server.CurrentDomain.ActiveDirectory.Username = x_userDirectoryUsernameEdit.Text;
			m_server.CurrentDomain.ActiveDirectory.Write();
			UserDirectoryUpdate();
			x_userDirectoryUsername.Visibility = Visibility.Visible;
			x_userDirectoryUsernameEdit.Visibility = Visibility.Hidden;
		}

		private void x_userDirectoryPasswordEdit_KeyUp(object sender, System.Windows.Input.KeyEventArgs e){
			if (e.Key == Key.Escape){
				x_userDirectoryPasswordEdit.Password = m_server.CurrentDomain.ActiveDirectory.Password;
				UserDirectoryUpdate();
				x_dashboardScrollviewer.Focus();
			}
			else if (e.Key == Key.Return){
				x_dashboardScrollviewer.Focus();
			}
		}

		private void x_userDirectoryPasswordEdit_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e){
			m_server.CurrentDomain.ActiveDirectory.Password = x_userDirectoryPasswordEdit.Password;
			m_server.CurrentDomain.ActiveDirectory.Write();
			UserDirectoryUpdate();
			x_userDirectoryPassword.Visibility = Visibility.Visible;
			x_userDirectoryPasswordEdit.Visibility = Visibility.Hidden;
		}

		/// <summary>
		/// Clicking a column that shows the up arrow sorts it descending; any other click sorts
		/// ascending. Other columns lose their arrow template, so only one column shows a
		/// direction.
		/// </summary>
		void							ListViewSortColumn(ListView a_listView, GridViewColumnHeader a_originalHeader){
			GridView l_gridView = a_listView.View as GridView;
			ListSortDirection l_sortDirection = ListSortDirection.Ascending;
			foreach (GridViewColumn l_column in l_gridView.Columns){
				if (a_originalHeader.Column == l_column){
					if (l_column.HeaderTemplate == Resources["HeaderTemplateArrowUp"]){
						l_column.HeaderTemplate = Resources["HeaderTemplateArrowDown"] as DataTemplate;
						l_sortDirection = ListSortDirection.Descending;
					}
					else{
						l_column.HeaderTemplate = Resources["HeaderTemplateArrowUp"] as DataTemplate;
						l_sortDirection = ListSortDirection.Ascending;
					}
					// The sort property comes from the column's DisplayMemberBinding path.
					String l_sortHeader = (l_column.DisplayMemberBinding as Binding).Path.Path;
					ListViewSort(a_listView, l_sortHeader, l_sortDirection);
				}
				else{
					l_column.HeaderTemplate = null;
				}
			}
		}

		void							ListViewSort(ListView a_listView, String a_sortHeader, ListSortDirection a_direction){
			a_listView.Items.SortDescriptions.Clear();
			// Sorting uses a companion property named path + 'Sort'; e.g. a column bound to Size
			// sorts by SizeSort, the byte count set in x_logs_IsVisibleChanged, instead of the
			// printed size text.
			a_listView.Items.SortDescriptions.Add(new SortDescription(a_sortHeader + "Sort", a_direction));
			a_listView.Items.Refresh();
		}

		private void					x_language_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
			ComboBox l_combo = (sender as ComboBox);
			if (l_combo.SelectedItem != null)
            {
				var l_item = (l_combo.SelectedItem as ComboBoxItem);
				String l_language = (String)l_item.DataContext;
				// The thread culture changes on every selection so later resource lookups use it;
				// only an actual change is stored and flags a restart.
				Thread.CurrentThread.CurrentUICulture = new CultureInfo(l_language);
				if (!m_server.Language.Equals(l_language))
                {
					m_server.Language = l_language;
					UpdateLanguage();
				}
			}
		}

		private void					UpdateLanguage(){
			// Only this label is refreshed from the new culture's resources here; the restart flag
			// brings up the restart message.
			x_languageLabel.Text = Properties.Resources.Language;
			m_server.ServiceNeedsRestarting = true;
			ServiceUpdateState();
		}

		/// <summary>
		/// Steps back past steps whose containers aren't visible, such as Users Preview with a
		/// local directory. Reaching the first step disables Back instead of moving.
		/// </summary>
		private void x_wizardBack_Click(object sender, RoutedEventArgs e){
			x_wizardForward.IsEnabled = true;
			ListBoxItem l_selectedContainer = null;
			do {
				if (x_wizardList.SelectedIndex == 0){
					x_wizardBack.IsEnabled = false;
					return;
				}
				x_wizardList.SelectedIndex--;
				IconListItem l_item = x_wizardList.SelectedItem as IconListItem;
				l_selectedContainer = x_wizardList.ItemContainerGenerator.ContainerFromItem(l_item) as ListBoxItem;
			} while (l_selectedContainer.Visibility != Visibility.Visible);
		}

		private void x_wizardForward_Click(object sender, RoutedEventArgs e){
			// Goes through the Next handler, so holding Control also skips validation on Forward.
			x_wizardNext_Click(null, null);
		}

		private bool					IsValidDomain(String a_domain){
			a_domain = a_domain.Trim();
			// Must have at least one period
			if (a_domain.IndexOf(".") == -1) {
				return false;
			}
			// Must not have email addresses
			if (a_domain.IndexOf("@") != -1) {
				return false;
			}
			// Must not have spaces
			if (a_domain.IndexOf(" ") != -1) {
				return false;
			}
			// Must end in a letter
			if (Char.IsLetter(a_domain[a_domain.Length-1])){
				return true;
			}
			return false;
		}

		private bool					IsWildcardCertificate(String a_certificateFile, String a_domain){
			Certificate l_certificate = new Certificate();
			l_certificate.File = a_certificateFile;

			// The answer comes from Certificate.IsWildcardForDomain on the given file.
			if (l_certificate.IsWildcardForDomain(a_domain)) {
				return true;
			}
			return false;
		}

		private void x_wizardDNSSkipButton_Click(object sender, RoutedEventArgs e){
			// Advances without DNS validation once a name is entered; an empty name does nothing.
			String l_domain = x_wizardDomainName.Text.Trim();
			if (l_domain.Length > 0) {
				x_wizardDNSSkipButton.Visibility = Visibility.Collapsed;
				WizardNext(false);
			}
		}

		private void x_wizardSkip_Click(object sender, RoutedEventArgs e){
			IconListItem l_item = x_wizardList.SelectedItem as IconListItem;
			if (l_item == null){
				return;
			}
			// Failed events become 'Skipped', neither error nor waiting, so the next pass moves
			// past them.
			foreach (ImportEvent l_event in m_wizardImportEvents){
				if (l_event.IsError){
					l_event.IsError = false;
					l_event.IsWaiting = false;
					l_event.Status = "Skipped";
				}
			}
			WizardRetry();
		}

		private void x_wizardRetry_Click(object sender, RoutedEventArgs e){
			foreach (ImportEvent l_event in m_wizardImportEvents){
				// Failed events go back to waiting so the next pass processes them again.
				if (l_event.IsError){
					l_event.IsError = false;
					l_event.IsWaiting = true;
					l_event.Status = "Waiting";
				}
			}
			WizardRetry();
		}

		private void					WizardRetry(){
			x_wizardRetry.Visibility = Visibility.Collapsed;
			x_wizardNext.Visibility = Visibility.Visible;
			x_wizardSkipButton.Visibility = Visibility.Collapsed;
			// The bar's original brush is restored before processing restarts. The callback
			// finishes the wizard on success or shows Retry and Skip again.
			x_importProgress.Foreground = m_wizardOriginalProgressForeground;
			m_server.ProcessList(m_wizardImportEvents, x_importLog, x_importProgress, (bool a_error) => {
				if (!a_error){
					WizardFinish();
				}
				else{
					WizardShowRetry(m_wizardImportEvents);
				}
			});
		}

		private void x_wizardNext_Click(object sender, RoutedEventArgs e){
			// Holding Control while clicking Next runs the step without its input checks.
			bool l_validate = Keyboard.Modifiers == ModifierKeys.Control ? false : true;
			WizardNext(l_validate);
		}

		/// <summary>
		/// Handles leaving the selected step. Each branch checks its inputs when a_validate is set
		/// and either returns, keeping the step, or stores results and falls through to the advance
		/// loop. l_skip marks steps that lock navigation for asynchronous work, so the Back and
		/// Forward update at the end is skipped for them.
		/// </summary>
		private void					WizardNext(bool a_validate){
			bool l_skip = false;
			IconListItem l_item = x_wizardList.SelectedItem as IconListItem;
			if (l_item == null){
				return;
			}
			if (l_item.IsWelcome){
				// Check user data
				x_wizardCompanyNameError.Visibility = Visibility.Collapsed;
				// A blank company name blocks only when validating.
				if (x_wizardCompanyName.Text.Trim().Length == 0){
					if (a_validate) {
						x_wizardCompanyName.Focus();
						x_wizardCompanyNameError.Text = "Invalid company name.";
						x_wizardCompanyNameError.Visibility = Visibility.Visible;
						return;
					}
				}
			}
			else if (l_item.IsDNS){
				String l_domain = x_wizardDomainName.Text.Trim();
				// A name equal to an existing domain, ignoring case, blocks even without
				// validation.
				foreach (Domain l_dom in m_server.Domains) {
					if (l_dom.DomainName.ToLower() == l_domain.ToLower()) {
						x_wizardDomainNameError.Text = "This domain has already been created.";
						x_wizardDomainNameError.Visibility = Visibility.Visible;
						return;
					}
				}
				// Check DNS
				if ((x_wizardDNSValidate.Domain != null && x_wizardDNSValidate.Domain.Equals(l_domain) && x_wizardDNSValidate.Validated)
					|| !a_validate){
					// SRV records for _ldap._tcp under the domain prefill the directory server and
					// port from the first record, only when validating.
					List<PodServer> l_srvRecords = DNS.GetSRVRecords("_ldap._tcp." + l_domain);
					if (l_srvRecords.Count > 0){
						if (a_validate){
							x_wizardUserDirectoryServer.Text = l_srvRecords [0].Server;
							x_wizardUserDirectoryServerPort.Text = Convert.ToString (l_srvRecords [0].Port);
						}
					}
					x_wizardLocalDirectoryDomain.Text = "@" + l_domain;
					// Both DN fields start as 'CN=Users,' followed by
					// ActiveDirectory.DomainNameToAD of the name; the local username suffix
					// becomes '@' plus the name.
					String l_usersDN = "CN=Users," + ActiveDirectory.DomainNameToAD(l_domain);
					x_wizardUserDirectoryUsersDN.Text = l_usersDN;
					x_wizardUserDirectoryGroupsDN.Text = l_usersDN;
				}
				else{
					WizardValidateDNS();
					return;
				}
			}
			else if (l_item.IsTLS){
				x_wizardTLSError.Visibility = Visibility.Collapsed;
				String l_domain = x_wizardDomainName.Text.Trim();
				// An empty TLS field skips the check. Otherwise the file must be a wildcard for
				// the new name and for every existing domain.
				if (x_wizardTLS.Text.Length > 0){
					if (a_validate){
						bool l_valid = true;

						// Check with other domains can handle
						if (m_server.Domains.Count > 0){
							foreach (Domain l_dom in m_server.Domains) {
								if (!IsWildcardCertificate(x_wizardTLS.DataContext as string, l_dom.DomainName)){
									l_valid = false;
									break;
								}
							}
						}

						if (!IsWildcardCertificate(x_wizardTLS.DataContext as string, l_domain)) {
							l_valid = false;
						}

						if (!l_valid){
							x_wizardTLS.Focus();
							if (m_server.Domains.Count > 0){
								// Lists every required subject, new domain first; e.g. new c.test
								// with a.test existing gives '*.c.test' and '*.a.test' on separate
								// lines.
								String l_error = "*." + l_domain;
								foreach (Domain l_dom in m_server.Domains) {
									l_error += "\n*." + l_dom.DomainName;
								}

								x_wizardTLSError.Text = "Certificate must handle all domains within this server:\n" + l_error;
							}
							else{
								x_wizardTLSError.Text = "Certificate must handle *." + l_domain;
							}
							x_wizardTLSError.Visibility = Visibility.Visible;
							return;
						}
					}
				}

				// Copy errors are ignored and the wizard moves on; the temporary rewritten file is
				// deleted afterwards.
				try{
					m_server.CopyCertificate(x_wizardTLS.DataContext as string);
				}
				catch{
				}
				if (m_wizardTLSFileDelete != null && File.Exists(m_wizardTLSFileDelete)){
					File.Delete(m_wizardTLSFileDelete);
				}
			}
			else if (l_item.IsMedia){
				bool l_valid = true;
				x_wizardS3Error.Visibility = Visibility.Collapsed;
				if (x_wizardS3Storage.SelectedItem != null){
					ComboBoxItem l_storageItem = x_wizardS3Storage.SelectedItem as ComboBoxItem;
					if (l_storageItem != null){
						// 'none' means local media storage: S3 is turned off and nothing is
						// checked.
						if ((string)l_storageItem.DataContext == "none"){
							m_server.GlacierS3 = false;
							l_valid = false;
						}
					}
				}
				if (l_valid) {
					String l_accessKey = x_wizardS3AccessKey.Text.Trim();
					String l_secretKey = x_wizardS3Secret.Text.Trim();
					String l_region = (x_wizardS3Region.SelectedItem as ComboBoxItem).DataContext as string;
					if (l_accessKey.Length == 0){
						if (a_validate){
							x_wizardS3AccessKey.Focus();
							return;
						}
					}
					if (l_secretKey.Length == 0){
						if (a_validate){
							x_wizardS3Secret.Focus();
							return;
						}
					}
					m_server.GlacierS3 = true;
					// A validated result for other credentials or another region is dropped so a
					// new check runs.
					if (m_wizardS3 != null && m_wizardS3.Validated && !m_wizardS3.Matches(l_accessKey, l_secretKey, l_region)){
						m_wizardS3 = null;
					}
					// Without a matching validated S3 object, the check runs on a worker with the
					// fields locked: create buckets, then validate them. On success the completed
					// handler calls Next again, which now finds m_wizardS3 validated and advances.
					// Without validation no check runs and the step advances with S3 on.
					if (m_wizardS3 == null || !m_wizardS3.Validated){
						if (a_validate){
							x_wizardS3Status.Visibility = Visibility.Visible;
							x_wizardS3AccessKey.IsEnabled = false;
							x_wizardS3Secret.IsEnabled = false;
							x_wizardS3Region.IsEnabled = false;
							x_wizardNext.IsEnabled = false;
							x_wizardS3Status.Text = "Connecting...";
							m_wizardS3 = new S3();
							var l_worker = new BackgroundWorker();
							l_worker.WorkerReportsProgress = true;
							l_worker.DoWork += (object s, DoWorkEventArgs args) =>{
								// Progress values 1 and 2 only pick the stage label; they are not
								// percentages.
								l_worker.ReportProgress(1);
								if (m_wizardS3.CreateBuckets(m_server.DebugLog, m_server.S3Config, l_accessKey, l_secretKey, m_server.AESKey, l_region)) {
									l_worker.ReportProgress(2);
									// Validation runs only when bucket creation succeeded.
									m_wizardS3.Validate(m_server.DebugLog, m_server.S3Config, l_accessKey, l_secretKey, m_server.AESKey, true);
								}
							};
							l_worker.ProgressChanged += (object s, ProgressChangedEventArgs args) =>{
								if (args.ProgressPercentage == 1){
									x_wizardS3Status.Text = "Creating Buckets...";
								}else if (args.ProgressPercentage == 2){
									x_wizardS3Status.Text = "Validating Buckets...";
								}
							};
							l_worker.RunWorkerCompleted += (object s, RunWorkerCompletedEventArgs args) =>{
								x_wizardS3Status.Visibility = Visibility.Collapsed;
								x_wizardS3AccessKey.IsEnabled = true;
								x_wizardS3Secret.IsEnabled = true;
								x_wizardS3Region.IsEnabled = true;
								x_wizardNext.IsEnabled = true;
								if(!m_wizardS3.Validated){
									if (m_wizardS3.ErrorMessage != null){
										x_wizardS3Error.Text = m_wizardS3.ErrorMessage;
									}
									else{
										x_wizardS3Error.Text = "Error when validating your Amazon S3 information.";
									}
									x_wizardS3Error.Visibility = Visibility.Visible;
									return;
								}
								x_wizardNext_Click(null, null);
							};
							l_worker.RunWorkerAsync();
							return;
						}
					}
				}
			}
			else if (l_item.IsUserDirectory){
				x_wizardUserDirectoryError.Visibility = Visibility.Collapsed;
				x_wizardLocalDirectoryUsernameError.Visibility = Visibility.Collapsed;
				x_wizardLocalDirectoryPasswordError.Visibility = Visibility.Collapsed;
				if (x_wizardDirectoryActive.IsSelected){
					// Strips any '@suffix' or 'DOMAIN\' prefix from the administrator name before
					// it is checked.
					WizardUpdateUserDirectoryUsername();

					if (x_wizardUserDirectoryServer.Text.Length == 0){
						if (a_validate){
							x_wizardUserDirectoryServer.Focus();
							return;
						}
					}
					if (x_wizardUserDirectoryAdministrator.Text.Length == 0){
						if (a_validate){
							x_wizardUserDirectoryAdministrator.Focus();
							return;
						}
					}
					if (x_wizardUserDirectoryPassword.Password.Length == 0){
						if (a_validate){
							x_wizardUserDirectoryPassword.Focus();
							return;
						}
					}
					if (x_wizardUserDirectoryUsersDN.Text.Length == 0){
						if (a_validate){
							x_wizardUserDirectoryUsersDN.Focus();
							return;
						}
					}
					if (x_wizardUserDirectoryGroupsDN.Text.Length == 0){
						if (a_validate){
							// An empty Groups DN takes the Users DN when validating.
							x_wizardUserDirectoryGroupsDN.Text = x_wizardUserDirectoryUsersDN.Text;
						}
					}
					// A port that isn't a number is refused; when not validating, the directory
					// keeps its own.
					int l_serverPort;
					bool l_serverPortSet = Int32.TryParse(x_wizardUserDirectoryServerPort.Text, out l_serverPort);
					if (!l_serverPortSet){
						if (a_validate){
							x_wizardUserDirectoryServerPort.Focus();
							return;
						}
					}
					// Builds and writes the directory settings for the new domain, then hands them
					// to the preview control; navigation stays locked until UserPreviewLoaded.
					m_wizardActiveDirectory = new ActiveDirectory(m_server.LDAPConfig, m_server.DebugLog, x_wizardDomainName.Text.Trim(), m_server.AESKey, m_server.HMACKey);
					m_wizardActiveDirectory.Username = x_wizardUserDirectoryAdministrator.Text;
					m_wizardActiveDirectory.Password = x_wizardUserDirectoryPassword.Password;
					m_wizardActiveDirectory.Server = x_wizardUserDirectoryServer.Text;
					if (l_serverPortSet){
						m_wizardActiveDirectory.ServerPort = l_serverPort;
					}
					m_wizardActiveDirectory.UsersDN = x_wizardUserDirectoryUsersDN.Text;
					m_wizardActiveDirectory.GroupsDN = x_wizardUserDirectoryGroupsDN.Text;
					m_wizardActiveDirectory.ImportsUPN = true;
					m_wizardActiveDirectory.Write();
					l_skip = true;

					x_wizardBack.IsEnabled = false;
					x_wizardForward.IsEnabled = false;
					x_wizardNext.IsEnabled = false;
					x_wizardList.IsHitTestVisible = false;
					x_wizardUserPreview.ActiveDirectory = m_wizardActiveDirectory;
				}
				else{
					// A user object is built to apply the same username and password rules as user
					// management; its username is the entered name plus '@' and the domain.
					User l_user = new User(m_server.DebugLog);
					l_user.New = true;
					l_user.Username = x_wizardLocalDirectoryUsername.Text + "@" + x_wizardDomainName.Text.Trim();
					l_user.FirstName = x_wizardLocalDirectoryFirstName.Text.Trim();
					l_user.LastName = x_wizardLocalDirectoryLastName.Text.Trim();
					l_user.Password = x_wizardLocalDirectoryPassword.Password;
					if (x_wizardLocalDirectoryUsername.Text.Length == 0){
						if (a_validate){
							x_wizardLocalDirectoryUsername.Focus();
							return;
						}
					}
					if (!l_user.ValidUsername()) {
						if (a_validate){
							x_wizardLocalDirectoryUsername.Focus();
							x_wizardLocalDirectoryUsernameError.Visibility = Visibility.Visible;
							x_wizardLocalDirectoryUsernameError.Text = "Invalid username.";
							return;
						}
					}
					if (l_user.Password.Length == 0){
						if (a_validate){
							x_wizardLocalDirectoryPassword.Focus();
							return;
						}
					}
					if (!l_user.ValidPassword()) {
						if (a_validate){
							x_wizardLocalDirectoryPassword.Focus();
							x_wizardLocalDirectoryPasswordError.Visibility = Visibility.Visible;
							x_wizardLocalDirectoryPasswordError.Text = "Invalid password.  Must be at least 8 characters.";
							return;
						}
					}
					if (l_user.FirstName.Length == 0){
						if (a_validate){
							x_wizardLocalDirectoryFirstName.Focus();
							return;
						}
					}
					if (l_user.LastName.Length == 0){
						if (a_validate){
							x_wizardLocalDirectoryLastName.Focus();
							return;
						}
					}
					ComboBoxItem l_language = x_wizardLanguage.SelectedItem as ComboBoxItem;
					if (l_language != null){
						// The chosen wizard language becomes the server language before the domain
						// is created.
						m_server.Language = l_language.DataContext as string;
					}
					m_server.ActiveDirectoryManaged = false;
					m_server.LogLevel = m_server.LogLevel;
					if (m_server.GlacierS3){
						m_server.S3AccessKey = x_wizardS3AccessKey.Text.Trim();
						m_server.S3Secret = x_wizardS3Secret.Text.Trim();
					}
					// The firewall rule is added before the domain is created; Firewall.AddRule
					// logs failures instead of throwing.
					Firewall.AddRule(m_server.DebugLog);
					// Creates the domain with its first local user. The returned events fill the
					// import log, and navigation stays locked until WizardFinish or
					// WizardShowRetry changes the buttons. The advance loop below passes the
					// hidden Users Preview step and lands on Import.
					List<ImportEvent> l_importEvents = m_server.AddDomainWithLocalDirectory(x_wizardDomainName.Text.Trim(), x_wizardCompanyName.Text, x_wizardLocalDirectoryUsername.Text + x_wizardLocalDirectoryDomain.Text, x_wizardLocalDirectoryPassword.Password, x_wizardLocalDirectoryFirstName.Text, x_wizardLocalDirectoryLastName.Text, x_importLog, x_importProgress);
					l_skip = true;

					x_wizardBack.IsEnabled = false;
					x_wizardForward.IsEnabled = false;
					x_wizardNext.IsEnabled = false;
					x_wizardList.IsHitTestVisible = false;
					foreach (ImportEvent l_event in l_importEvents){
						x_importLog.Items.Add(l_event);
					}
				}
			}
			else if (l_item.IsUserPreview){
				// Zero previewed users blocks only when validating.
				if (x_wizardUserPreview.ActiveUsers == 0){
					if (a_validate){
						MessageBox.Show(this, "No users found in Active Directory under that DN.");
						return;
					}
				}
				ComboBoxItem l_language = x_wizardLanguage.SelectedItem as ComboBoxItem;
				if (l_language != null){
					m_server.Language = l_language.DataContext as string;
				}
				// Marks the server directory-managed and stores the S3 keys, the same finishing
				// steps as the local branch.
				m_server.ActiveDirectoryManaged = true;
				m_server.LogLevel = m_server.LogLevel;
				if (m_server.GlacierS3){
					m_server.S3AccessKey = x_wizardS3AccessKey.Text.Trim();
					m_server.S3Secret = x_wizardS3Secret.Text.Trim();
				}
				Firewall.AddRule(m_server.DebugLog);
				List<ImportEvent> l_importEvents = m_server.AddDomainWithActiveDirectory(x_wizardDomainName.Text.Trim(), x_wizardCompanyName.Text, x_wizardUserPreview.UserList, x_importLog, x_importProgress, m_wizardActiveDirectory.NestedGroups);
				// A null result means no importable users, and nothing was started, so the step
				// stays; only validating mode says why.
				if (l_importEvents == null){
					if (a_validate){
						MessageBox.Show(this, "No valid users found in Active Directory under that DN.");
					}
					return;
				}
				l_skip = true;

				x_wizardBack.IsEnabled = false;
				x_wizardForward.IsEnabled = false;
				x_wizardNext.IsEnabled = false;
				x_wizardList.IsHitTestVisible = false;
				foreach (ImportEvent l_event in l_importEvents){
					x_importLog.Items.Add(l_event);
				}
			}

			// Moves to the next step and enables it, repeating past steps whose container isn't
			// visible. Pressing Next on the last step, Import or Done, shows loading, requests
			// domains again and backs up the configuration files instead.
			ListBoxItem l_container = null;
			do{
				if (x_wizardList.SelectedIndex == x_wizardList.Items.Count - 1){
					if (x_wizardDirectoryActive.IsSelected){
						ShowLoading();
						m_server.RequestDomains();
					}
					else{
						ShowLoading();
						m_server.RequestDomains();
					}
					m_server.BackupConfigurationFiles();
					return;
				}
				x_wizardList.SelectedIndex++;
				IconListItem l_item2 = x_wizardList.SelectedItem as IconListItem;
				l_container = x_wizardList.ItemContainerGenerator.ContainerFromItem(l_item2) as ListBoxItem;
				l_item2.IsEnabled = true;
				l_container.IsEnabled = true;
			}while(l_container.Visibility != Visibility.Visible);

			l_item = x_wizardList.SelectedItem as IconListItem;
			// For ordinary steps Back is enabled, and Forward only if some enabled step lies
			// between the new step and the last one; the last step itself is never counted.
			if (l_skip == false){
				x_wizardBack.IsEnabled = true;
				int l_index = x_wizardList.SelectedIndex + 1;
				while (l_index < x_wizardList.Items.Count-1){
					l_container = x_wizardList.ItemContainerGenerator.ContainerFromIndex(l_index++) as ListBoxItem;
					if(l_container.IsEnabled){
						x_wizardForward.IsEnabled = true;
						return;
					}
				}
				x_wizardForward.IsEnabled = false;
			}
		}

		/// <summary>
		/// Picks a .pem or .pfx file. A file that fails validation is rewritten by
		/// Certificate.RewritePEM into the temp tls.pem; if that copy validates it is used and
		/// remembered for deletion, otherwise it is removed and the original path kept.
		/// </summary>
		private void x_wizardTLSBrowse_Click(object sender, RoutedEventArgs e){
			OpenFileDialog openFileDialog = new OpenFileDialog();
			openFileDialog.DefaultExt = ".pem";
			openFileDialog.Filter = "Certificates (*.pem, *.pfx)|*.pem;*.pfx";

			Nullable<bool> result = openFileDialog.ShowDialog();
			if (result == true){
				String l_path = openFileDialog.FileName;
				if (!Certificate.Validate(l_path, m_server.DebugLog)){
					String l_newPath = Path.Combine(Path.GetTempPath(), "tls.pem");
					if (Certificate.RewritePEM(l_path, l_newPath)){
						if (Certificate.Validate(l_newPath, m_server.DebugLog)){
							l_path = l_newPath;
							m_wizardTLSFileDelete = l_newPath;
						}
						else if (File.Exists(l_newPath)){
							File.Delete(l_newPath);
						}
					}
					else if (File.Exists(l_newPath)){
						File.Delete(l_newPath);
					}
				}
				// The path goes into DataContext for the TLS step; the field's text shows the
				// description.
				x_wizardTLS.DataContext = l_path;
				Certificate l_certificate = new Certificate();
				l_certificate.File = l_path;
				l_certificate.DescriptionUpdate(m_server.DebugLog);
				x_wizardTLS.Text = l_certificate.Description;
				x_wizardTLS.Focus();
			}
		}

		private void x_wizardTLS_GotFocus(object sender, RoutedEventArgs e){
			if (x_wizardTLS.Text.Length > 0){
				Certificate l_certificate = new Certificate();
				l_certificate.File = x_wizardTLS.Text;
				l_certificate.DescriptionUpdate(m_server.DebugLog);
			}
		}

		private void x_wizardCancel_Click(object sender, RoutedEventArgs e)
        {
			// Cancel asks first, then ends the process with exit code -1.
			if (MessageBox.Show(this, "Exit wizard and close down?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
            {
				return;
			}
			System.Environment.Exit(-1);
		}

		private void x_wizardDirectory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
			// The handler can run before both named controls exist; it does nothing then.
			if (x_wizardDirectoryActive == null || x_wizardActiveDirectoryConfiguration == null)
            {
				return;
			}
			if (x_wizardDirectoryActive.IsSelected)
            {
				x_wizardActiveDirectoryConfiguration.Visibility = Visibility.Visible;
				x_wizardLocalDirectoryConfiguration.Visibility = Visibility.Collapsed;
				x_wizardLocalDirectoryHeader.Visibility = Visibility.Collapsed;
				x_wizardUserDirectoryServer.Focus();
			}
            else
            {
				x_wizardActiveDirectoryConfiguration.Visibility = Visibility.Collapsed;
				x_wizardLocalDirectoryConfiguration.Visibility = Visibility.Visible;
				x_wizardLocalDirectoryHeader.Visibility = Visibility.Visible;
				x_wizardLocalDirectoryUsername.Focus();
			}
			// Users Preview exists only for Active Directory: the step and its container take the
			// visibility of the directory panel, which Back and Next use to skip it.
			foreach (IconListItem item in x_wizardList.Items){
				ListBoxItem l_container = x_wizardList.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
				if (item.IsUserPreview){
					item.Visibility = x_wizardActiveDirectoryConfiguration.Visibility;
					if (l_container != null){
						l_container.Visibility = x_wizardActiveDirectoryConfiguration.Visibility;
					}
				}
			}
		}

		private void					x_warningClear_Click(object sender, RoutedEventArgs e){
			x_warningBorder.Visibility = Visibility.Collapsed;
		}

		private void x_licenseKeyEdit_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e){
			String l_key = x_licenseKeyEdit.Text.Trim();
			// 29 characters is a full formatted key: 25 characters plus 4 dashes.
			if (l_key.Length > 29) {
				l_key = l_key.Substring(0, 29);
			}
			// Only a changed key is stored, written and redrawn; a valid new key also flags a
			// service restart.
			if (!m_server.CurrentLicenseKey.Key.Equals(l_key)) {
				m_server.CurrentLicenseKey.Key = l_key;
				m_server.WriteLicenseKeys();
				DomainUpdate();
				AlertsUpdate();
				if (m_server.CurrentLicenseKey.Valid){
					m_server.ServiceNeedsRestarting = true;
					ServiceUpdateState();
				}
			}
			x_licenseKey.Visibility = Visibility.Visible;
			x_licenseKeyEdit.Visibility = Visibility.Hidden;
		}

		/// <summary>
		/// Escape restores the stored key before focus moves, so the save sees no change.
		/// </summary>
		private void x_licenseKeyEdit_KeyUp(object sender, KeyEventArgs e){
			if (e.Key == Key.Escape){
				x_licenseKeyEdit.Text = m_server.CurrentLicenseKey.Key;
				x_dashboardScrollviewer.Focus();
			}
			else if (e.Key == Key.Return){
				x_dashboardScrollviewer.Focus();
			}
		}

		private void x_licenseKey_Click(object sender, RoutedEventArgs e){
			x_licenseKey.Visibility = Visibility.Hidden;
			x_licenseKeyEdit.Visibility = Visibility.Visible;
			x_licenseKeyEdit.Text = m_server.CurrentLicenseKey.Key;
			x_licenseKeyEdit.SelectAll();
			x_licenseKeyEdit.Focus();
		}

		private void x_licenseKeyEdit_TextChanged(object sender, TextChangedEventArgs e)
		{
			String l_key = x_licenseKeyEdit.Text;
			// Reformats on each change: uppercase, dashes removed, at most 25 characters, then
			// dashes inserted from the highest position down so earlier positions don't shift.
			// E.g. 'abcde12345fghij' becomes 'ABCDE-12345-FGHIJ'.
			l_key = l_key.Trim().ToUpper();
			l_key = l_key.Replace("-", "");
			if (l_key.Length > 25) {
				l_key = l_key.Substring(0, 25);
			}
			StringBuilder l_keyBuilder = new StringBuilder(l_key);
			if (l_key.Length > 20) {
				l_keyBuilder.Insert(20, '-');
			}
			if (l_key.Length > 15) {
				l_keyBuilder.Insert(15, '-');
			}
			if (l_key.Length > 10) {
				l_keyBuilder.Insert(10, '-');
			}
			if (l_key.Length > 5) {
				l_keyBuilder.Insert(5, '-');
			}

			// The caret is read before the text is replaced. If the character before it is now a
			// dash, it moves one further: typing 'F' after 'ABCDE' leaves the caret at 6 in
			// 'ABCDE-F', index 5 is '-', so it goes to 7, after the F.
			int l_selectStart = x_licenseKeyEdit.CaretIndex;
			x_licenseKeyEdit.Text = l_keyBuilder.ToString();
			// If you're typing in a dash, always skip over it if possible.
			if (x_licenseKeyEdit.Text.Length > l_selectStart && l_selectStart != 0 && x_licenseKeyEdit.Text[l_selectStart-1] == '-'){
				x_licenseKeyEdit.CaretIndex = l_selectStart+1;
			}
			else{
				x_licenseKeyEdit.CaretIndex = l_selectStart;
			}
		}

		/// <summary>
		/// Filters the current domain's users for the history list by display name, username or
		/// alternate name, as a case-insensitive substring. With an empty filter every user matches
		/// except deleted ones while user management hides disabled users.
		/// </summary>
		private void					UpdateHistoryUserList(){
			bool l_someHidden = false;
			bool l_allListed = true;
			List<User> l_shownUsers = new List<User>();
			foreach (User l_user in m_server.CurrentDomain.Users){
				bool l_show = false;
				if (x_historyUserListFilter.Text.Length == 0 && l_user.Deleted && x_userManagement.HideDisabled){
					l_show = false;
				}
				else if (l_user.DisplayName.ToLower().Contains(x_historyUserListFilter.Text.ToLower())){
					l_show = true;
				}
				else if (l_user.Username.ToLower().Contains(x_historyUserListFilter.Text.ToLower())){
					l_show = true;
				}
				else if (l_user.AltName != null && l_user.AltName.ToLower().Contains(x_historyUserListFilter.Text.ToLower())){
					l_show = true;
				}
				// If found, add to temporary list
				if (l_show){
					l_shownUsers.Add(l_user);
					if (!x_historyUserList.Items.Contains(l_user)){
						// l_allListed turns false when a matching user is missing from the list. The
						// list is rebuilt on that, or on a count difference, so selection is not
						// reset on every keystroke.
						l_allListed = false;
					}
				}
				// Otherwise note we have hidden users
				else {
					// Any user left out shows the filter bar, even with an empty filter.
					l_someHidden = true;
				}
			}
			if (x_historyUserList.Items.Count != l_shownUsers.Count || !l_allListed){
				// Clear the list box
				x_historyUserList.Items.Clear();
				// Add all the found items
				foreach (User l_user in l_shownUsers) {
					x_historyUserList.Items.Add(l_user);
				}
				// Sorted by DisplayNameSort after each rebuild.
				x_historyUserList.Items.SortDescriptions.Clear();
				x_historyUserList.Items.SortDescriptions.Add(new SortDescription("DisplayNameSort", ListSortDirection.Ascending));
			}

			x_historyUserListEmpty.Visibility = Visibility.Hidden;
			if (l_someHidden) {
				x_historyUserListFilterBar.Visibility = Visibility.Visible;
			}
			else {
				x_historyUserListFilterBar.Visibility = Visibility.Hidden;
			}
			if (x_historyUserListFilter.Text.Length == 0) {
				x_historyUserListFilterClear.Visibility = Visibility.Hidden;
				x_historyUserListFilterCue.Visibility = Visibility.Visible;
				x_historyUserListFilterSearch.Visibility = Visibility.Visible;
			}
			else {
				x_historyUserListFilterClear.Visibility = Visibility.Visible;
				x_historyUserListFilterCue.Visibility = Visibility.Hidden;
				x_historyUserListFilterSearch.Visibility = Visibility.Hidden;
				// The empty note only appears while a filter is typed.
				if (x_historyUserList.Items.Count == 0) {
					x_historyUserListEmpty.Visibility = Visibility.Visible;
				}
			}
		}

		private void					PolicyListUpdate(bool a_initial){
			// Only the call from ConfigurationSetup attaches this hook; later calls only refill
			// the list.
			if (a_initial){
				x_policyList.ItemContainerGenerator.StatusChanged +=
						(object a_sender, EventArgs a_event) => {
					if (x_policyList.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated) {
						// Walks all the domain's policies; those filtered out have no container
						// and are skipped.
						foreach (Policy l_item in m_server.CurrentDomain.Policies) {
							ListViewItem l_container = x_policyList.ItemContainerGenerator.ContainerFromItem(l_item) as ListViewItem;
							if (l_container != null){
								l_container.ContextMenu = new ContextMenu();

								// View menu item
								MenuItem l_menuItem = new MenuItem();
								l_menuItem.Header = "View";
								l_menuItem.FontWeight = FontWeights.Bold;
								l_menuItem.Tag = "View";
								l_menuItem.DataContext = l_item;
								l_menuItem.Click += MenuItem_Click;
								l_container.ContextMenu.Items.Add(l_menuItem);

								// With a separator, allow deleting any policy other than the domain's default one
								if (m_server.CurrentDomain.Policy != l_item.ID) {
									l_container.ContextMenu.Items.Add(new System.Windows.Controls.Separator());
									l_menuItem = new MenuItem();
									l_menuItem.Header = "Delete";
									l_menuItem.Tag = "Delete";
									if (l_item.Users.Count != 0 || l_item.Groups.Count != 0) {
										// don't allow delete of in use policies
										l_menuItem.IsEnabled = false;
									}
									l_menuItem.DataContext = l_item;
									l_menuItem.Click += MenuItem_Click;
									l_container.ContextMenu.Items.Add(l_menuItem);
									// Don't allow delete of in use policies, otherwise keyup delete
									// allowed
									if (l_item.Users.Count == 0 && l_item.Groups.Count == 0){
										l_container.KeyUp += x_policyListItem_KeyUp;
									}
								}
							}
						}
					}
				};
			}
			// Rebuilt on every call; a policy is listed when its name contains the filter,
			// ignoring case, and an empty filter lists them all.
			x_policyList.Items.Clear();
			foreach (Policy l_item in m_server.CurrentDomain.Policies){
				bool l_show = false;
				if (l_item.Name.ToLower().Contains(x_policyListFilter.Text.ToLower())){
					l_show = true;
				}
				if (l_show){
					x_policyList.Items.Add(l_item);
				}
			}
			x_policyListEmpty.Visibility = Visibility.Hidden;

			// The filter bar shows only while filtering.
			if (x_policyListFilter.Text.Length == 0) {
				x_policyListFilterBar.Visibility = Visibility.Hidden;
				x_policyListFilterClear.Visibility = Visibility.Hidden;
				x_policyListFilterCue.Visibility = Visibility.Visible;
				x_policyListFilterSearch.Visibility = Visibility.Visible;
			}
			else {
				x_policyListFilterBar.Visibility = Visibility.Visible;
				x_policyListFilterClear.Visibility = Visibility.Visible;
				x_policyListFilterCue.Visibility = Visibility.Hidden;
				x_policyListFilterSearch.Visibility = Visibility.Hidden;
				if (x_policyList.Items.Count == 0) {
					x_policyListEmpty.Visibility = Visibility.Visible;
				}
			}
		}

		// Log and policy context menus
		private void				MenuItem_Click(object a_sender, EventArgs a_event){
			MenuItem l_menuItem = a_sender as MenuItem;
			// Dispatches on the menu item's DataContext type, then its Tag.
			if (l_menuItem.DataContext is Log) {
				Log l_log = l_menuItem.DataContext as Log;
				if (l_menuItem.Tag.Equals("View")){
					FileView l_view = new FileView(l_log.Path);
					l_view.Owner = this;
					l_view.ShowDialog();
				}
				else if (l_menuItem.Tag.Equals("View in Explorer")){
					// Explorer's '/Select,' switch opens the folder with the log file highlighted.
					string l_arg = string.Format("/Select, {0}", l_log.Path);
					Process.Start(new ProcessStartInfo("Explorer.exe", l_arg));
				}
			}
			else if (l_menuItem.DataContext is Policy) {
				if (l_menuItem.Tag.Equals("View")){
					PolicyDetail l_detail = new PolicyDetail(l_menuItem.DataContext as Policy, m_server.CurrentDomain, m_server);
					l_detail.Owner = this;
					l_detail.ShowDialog();
				}
				else if (l_menuItem.Tag.Equals("Delete")){
					Policy l_policy = l_menuItem.DataContext as Policy;
					m_server.CurrentDomain.DeletePolicy(l_policy);
				}
			}
		}

		private void x_policyListFilter_TextChanged(object sender, TextChangedEventArgs e){
			PolicyListUpdate(false);
		}

		private void x_policyListFilter_KeyUp(object sender, KeyEventArgs e){
			if (e.Key == Key.Escape){
				// Clearing the text raises TextChanged, which refills the list.
				x_policyListFilter.Text = "";
			}
		}

		private void x_policyListFilterClear_Click(object sender, RoutedEventArgs e){
			x_policyListFilter.Text = "";
			x_policyListFilter.Focus();
		}

		private void x_policyAdd_Click(object sender, RoutedEventArgs e){
			Policy l_policy = new Policy(m_server.DebugLog);
			// A new policy for the current domain, marked New; the dialog opens at its minimum
			// height.
			l_policy.New = true;
			l_policy.DomainName = m_server.CurrentDomain.DomainName;
			PolicyDetail l_detail = new PolicyDetail(l_policy, m_server.CurrentDomain, m_server);
			l_detail.Height = l_detail.MinHeight;
			l_detail.Owner = this;
			l_detail.ShowDialog();
		}

		private void x_policyList_MouseDoubleClick(object a_sender, MouseButtonEventArgs a_event){
			// Walks up the visual tree from the clicked element to its ListViewItem, stopping at
			// the ListView itself, so double-clicks on headers or empty space open nothing.
			DependencyObject l_item = (DependencyObject)a_event.OriginalSource;
			while (l_item != null && l_item != a_sender && l_item.GetType() != typeof(ListView))
			{
				if (l_item.GetType() == typeof(ListViewItem))
				{
					var l_listViewItem = l_item as ListViewItem;
					PolicyDetail l_detail = new PolicyDetail(l_listViewItem.Content as Policy, m_server.CurrentDomain, m_server);
					l_detail.Owner = this;
					l_detail.ShowDialog();
					break;
				}
				l_item = VisualTreeHelper.GetParent(l_item);
			}
		}

		void x_policyList_ColumnClick(object sender, RoutedEventArgs e)
		{
			var l_column = e.OriginalSource as GridViewColumnHeader;
			// The padding header beyond the last column is not sortable.
			if (l_column == null || l_column.Role == GridViewColumnHeaderRole.Padding) {
				return;
			}
			ListViewSortColumn((ListView)sender, l_column);
		}

		private void x_policyList_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Width minus 6, and minus 17 more while the vertical scroll bar shows, split in
			// thirds; the last column takes the remainder so rounding leaves no gap. E.g. width
			// 406 gives 400 and columns 133, 133, 134.
			int l_remainingSpace = (int)e.NewSize.Width - 6;
			ScrollViewer listScrollViewer = Utilities.GetVisualChild<ScrollViewer>((ListView)sender);
			l_remainingSpace = (listScrollViewer != null && listScrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible) ? l_remainingSpace - 17 : l_remainingSpace; // 17 px is vertical scroll bar width
			int l_columnWidthTotal = 0;
			int l_columnWidth = (int)(l_remainingSpace / 3.0);
			GridView gView = (GridView)((ListView)sender).View;
			foreach (var column in gView.Columns){
				if (column == gView.Columns.Last()){
					column.Width = l_remainingSpace - l_columnWidthTotal;
				}
				else{
					column.Width = l_columnWidth;
					l_columnWidthTotal += l_columnWidth;
				}
			}
		}

		// Log row double-click
		private void x_logList_MouseDoubleClick(object a_sender, MouseButtonEventArgs a_event){
			// Same walk as the policy list; opens Explorer with the file selected.
			DependencyObject l_item = (DependencyObject)a_event.OriginalSource;
			while (l_item != null && l_item != a_sender && l_item.GetType() != typeof(ListView))
			{
				if (l_item.GetType() == typeof(ListViewItem))
				{
					var l_listViewItem = l_item as ListViewItem;
					String l_arg = string.Format("/Select, {0}", (l_listViewItem.Content as Log).Path);
					Process.Start(new ProcessStartInfo("Explorer.exe", l_arg));
					break;
				}
				l_item = VisualTreeHelper.GetParent(l_item);
			}
		}

		/// <summary>
		/// The log rows are read again from the log folder each time the Logs page is shown.
		/// </summary>
		private void					x_logs_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e){
			if (!(bool)e.NewValue){
				return;
			}
			x_logList.Items.Clear();
			// Only files directly in the log folder are listed; SizeSort and DateModifiedSort keep
			// the raw values for sorting.
			foreach (FileInfo l_file in new DirectoryInfo(m_server.LogDirectory).GetFiles()){
				x_logList.Items.Add(new Log { Name = l_file.Name, Path = l_file.FullName, Size = Utilities.FileSizePrint(l_file.Length), SizeSort = l_file.Length, DateModified = l_file.LastWriteTime.ToString(), DateModifiedSort = l_file.LastWriteTime });
			}
		}

		private void x_policyListItem_KeyUp(object sender, System.Windows.Input.KeyEventArgs e){
			if (e.Key == Key.Delete) {
				ListViewItem l_container = sender as ListViewItem;
				// Selection moves to the next row, or to the previous one when the last row is
				// deleted; e.g. deleting index 2 of 3 rows selects index 1.
				int l_index = x_policyList.ItemContainerGenerator.IndexFromContainer(l_container);
				if (l_index + 1 >= x_policyList.Items.Count) {
					x_policyList.SelectedIndex = Math.Max(0, l_index-1);
				}
				else {
					x_policyList.SelectedIndex = l_index+1;
				}
				Policy l_policy = l_container.DataContext as Policy;
				m_server.CurrentDomain.DeletePolicy(l_policy);
				e.Handled = true;
			}
		}

		private void x_importLog_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Same sizing as the policy list, but every column except the last gets three
			// quarters; e.g. width 406 gives 400, so 300, and the last gets 100.
			int l_remainingSpace = (int)e.NewSize.Width - 6;
			ScrollViewer listScrollViewer = Utilities.GetVisualChild<ScrollViewer>(x_importLog);
			l_remainingSpace = (listScrollViewer != null && listScrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible) ? l_remainingSpace - 17 : l_remainingSpace; // 17 px is vertical scroll bar width
			int l_columnWidthTotal = 0;
			int l_columnWidth = (int)(l_remainingSpace * 3.0 / 4.0);
			GridView gView = (GridView)x_importLog.View;
			foreach (var column in gView.Columns){
				if (column == gView.Columns.Last()){
					column.Width = l_remainingSpace - l_columnWidthTotal;
				}
				else{
					column.Width = l_columnWidth;
					l_columnWidthTotal += l_columnWidth;
				}
			}
		}

		private void x_wizardTLSGenerate_Click(object sender, RoutedEventArgs e){
			// ConfigurationDirectory is joined by plain concatenation, so it must end with a
			// separator; the folder is created if missing.
			String l_configurationRoot = m_server.ConfigurationDirectory + "tls\\";

			Directory.CreateDirectory(l_configurationRoot);
			// A new Certificate replaces the server's before generation; the completed handler
			// shows its file and description whatever the outcome.
			m_server.Certificate = new Certificate();
			x_wizardTLSGenerate.IsEnabled = false;
			x_wizardTLSBrowse.IsEnabled = false;
			x_wizardNext.IsEnabled = false;
			x_wizardTLS.Text = "Generating certificate...";

			String l_certPath = m_server.ConfigurationDirectory + "tls\\tls.pem";
			// The certificate covers every existing domain and the new one, e.g. '*.a.test' plus
			// '*.c.test'.
			String l_certSubject = "*." + x_wizardDomainName.Text.Trim();
			var l_bw = new BackgroundWorker();
			l_bw.DoWork += (object s, DoWorkEventArgs args) =>{
				List<String> l_domains = new List<String>();
				foreach (Domain l_domain in m_server.Domains) {
					String l_subject = "*." + l_domain.DomainName;
					l_domains.Add(l_subject);
				}
				l_domains.Add(l_certSubject);
				m_server.Certificate.Create(m_server.DebugLog, l_domains, l_certPath);
			};
			l_bw.RunWorkerCompleted += (object s, RunWorkerCompletedEventArgs args) =>{
				x_wizardTLS.DataContext = m_server.Certificate.File;
				x_wizardTLS.Text = m_server.Certificate.Description;
				x_wizardTLSGenerate.IsEnabled = true;
				x_wizardTLSBrowse.IsEnabled = true;
				x_wizardNext.IsEnabled = true;
			};

			l_bw.RunWorkerAsync();
		}

		private void x_wizardDomainName_TextChanged(object sender, TextChangedEventArgs e){
			// Generate is enabled only for a name passing IsValidDomain.
			if (x_wizardDomainName.Text.Length == 0){
				x_wizardTLSGenerate.IsEnabled = false;
			}
			else if (IsValidDomain(x_wizardDomainName.Text.Trim())){
				x_wizardTLSGenerate.IsEnabled = true;
			}
			else{
				x_wizardTLSGenerate.IsEnabled = false;
			}
		}

        private void x_elevate_Click(object sender, RoutedEventArgs e)
        {
            String l_path = System.Reflection.Assembly.GetEntryAssembly().Location;
            try
            {
				// The elevated copy receives the same '/domain' values, e.g. '/domain add', so it
				// lands where this one was headed.
				String l_argsDomain = "";
				if (m_argsDomain) {
					l_argsDomain = "/domain ";
					if (m_argsDomainValue != null) {
						l_argsDomain += m_argsDomainValue;
					}
				}
                ProcessStartInfo l_psi = new ProcessStartInfo(l_path, l_argsDomain);
                l_psi.Verb = "runas";
                Process.Start(l_psi);
                // If the elevation prompt is refused, Process.Start throws, the exception is
                // ignored and this window stays open.
                Close();
            }
            catch (Exception)
            {
            }
        }

		private void					x_mediaTasks_Click(object sender, RoutedEventArgs e){
			var l_menu = new ContextMenu();
			MenuItem l_item = null;

			l_item = new MenuItem();
			l_item.Header = "Validate S3";
			// Its only entry runs the S3 check.
			l_item.Click += x_mediaS3Validate_Click;
			l_menu.Items.Add(l_item);

			l_menu.PlacementTarget = sender as Button;
			l_menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
			l_menu.IsOpen = true;
		}

		private void					x_dashboardTasks_Click(object sender, RoutedEventArgs e){
			var l_menu = new ContextMenu();
			MenuItem l_item = null;

			l_item = new MenuItem();
			l_item.Header = "Validate DNS";
			l_item.Click += x_domainValidateDNS_Click;
			l_menu.Items.Add(l_item);

			l_item = new MenuItem();
			l_item.Header = "Generate a Self-Signed Certificate";
			l_item.Click += x_certificateGenerate_Click;
			// Generating a certificate needs elevation, so the entry is disabled otherwise.
			if (!m_server.Service.IsElevated()){
				l_item.IsEnabled = false;
			}
			l_menu.Items.Add(l_item);

			l_menu.PlacementTarget = sender as Button;
			l_menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
			l_menu.IsOpen = true;
		}

		private void					x_serviceStart_Click(object sender, RoutedEventArgs e)
        {
			// The service is started on a worker; afterwards the error bar is redrawn and the
			// domains are requested again.
			ShowLoading();
			var l_bw = new BackgroundWorker();
			l_bw.DoWork += (object s, DoWorkEventArgs args) =>{
				m_server.Service.Start();
			};
			l_bw.RunWorkerCompleted += (object s, RunWorkerCompletedEventArgs args) =>{
				ServiceUpdateState();
				m_server.RequestDomains();
			};
			l_bw.RunWorkerAsync();
		}

		public void						ShowHistory(User a_user){
			// A user switches to the History page and selects that user; setting the selection
			// re-enters through x_historyUserList_SelectionChanged, which finds the same
			// selection. Null hides the conversation list.
			if (a_user != null) {
				foreach (IconListItem l_item in x_pageList.Items) {
					if (l_item.IsHistory) {
						x_pageList.SelectedItem = l_item;
						break;
					}
				}
				x_historyUserList.SelectedItem = a_user;
			}
			// Set conversation
			x_historyConversationList.User = a_user;
			if (a_user == null) {
				x_historyConversationList.Visibility = Visibility.Collapsed;
			}
			else {
				x_historyConversationList.Visibility = Visibility.Visible;
			}
		}

		private void					x_historyUserList_SelectionChanged(object sender, SelectionChangedEventArgs e){
			if (x_historyUserList.SelectedItem != null) {
				// Set conversation
				ShowHistory(x_historyUserList.SelectedItem as User);
			}
		}

		private void					x_historyUserListFilter_KeyUp(object sender, System.Windows.Input.KeyEventArgs e){
			if (e.Key == Key.Escape){
				x_historyUserListFilter.Text = "";
			}
		}

		private void					x_historyUserListFilter_TextChanged(object sender, TextChangedEventArgs e){
			UpdateHistoryUserList();
		}

		private void					x_historyUserListFilterClear_Click(object sender, RoutedEventArgs e){
			x_historyUserListFilter.Text = "";
			x_historyUserListFilter.Focus();
		}

		private void					x_history_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e){
			// Any visibility change of the history page clears the selection and hides the
			// conversation list.
			x_historyUserList.SelectedItem = null;
			ShowHistory(null);
		}

		private void					x_historyUserListBack_Click(object sender, RoutedEventArgs e){
			x_historyUserList.SelectedItem = null;
			ShowHistory(null);
		}

		private void					x_wizardDomainNameValidate_Click(object sender, RoutedEventArgs e){
			WizardValidateDNS();
		}

		/// <summary>
		/// Checks the name locally, then asks for confirmation when it has two or more dots or its
		/// last label isn't in DNS.TLDList. Accepted names go to x_wizardDNSValidate and the
		/// Validate button is disabled until its Finished handler runs. Every path returns false;
		/// WizardNext reads the control's Validated state instead.
		/// </summary>
		private bool					WizardValidateDNS(){
			bool l_valid = true;
			x_wizardDomainNameError.Visibility = Visibility.Collapsed;
			String l_domain = x_wizardDomainName.Text.Trim();
			if (l_domain.Length == 0){
				if (l_valid){
					x_wizardDomainName.Focus();
					x_wizardDomainNameError.Text = "Invalid domain name.";
					x_wizardDomainNameError.Visibility = Visibility.Visible;
					x_wizardDNSValidate.Visibility = Visibility.Collapsed;
					return false;
				}
			}
			if (!IsValidDomain(l_domain)){
				if (l_valid){
					x_wizardDomainName.Focus();
					x_wizardDomainNameError.Text = "Invalid domain name.";
					x_wizardDomainNameError.Visibility = Visibility.Visible;
					x_wizardDNSValidate.Visibility = Visibility.Collapsed;
					return false;
				}
			}
			bool l_subdomain = false;
			// E.g. 'chat.corp.test' has a second dot and asks at once; 'corp.zz' has one dot and
			// asks only if 'ZZ' is missing from the list.
			int l_dotIndex = l_domain.IndexOf('.');
			if (l_dotIndex != -1){
				int l_dotIndex2 = l_domain.IndexOf('.', l_dotIndex+1);
				if (l_dotIndex2 != -1){
					l_subdomain = true;
					String l_message = "IM domains must use standard top-level domains.  We recommend you use the same IM domain as you use for your email domain.\r\n\r\nAre your email addresses name@" + l_domain + "?";
					if (MessageBox.Show(this, l_message, "Confirm IM Domain", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) {
						x_wizardDNSValidate.Visibility = Visibility.Collapsed;
						return false;
					}
				}
			}
			if (!l_subdomain){
				int l_tldIndex = l_domain.LastIndexOf('.');
				if (l_tldIndex != -1){
					Dictionary<String, bool> l_tlds = DNS.TLDList;
					if (!l_tlds.ContainsKey(l_domain.Substring(l_tldIndex+1).ToUpper())){
						String l_message = "IM domains must use standard top-level domains.  We recommend you use the same IM domain as you use for your email domain.\r\n\r\nAre your email addresses name@" + l_domain + "?";
						if (MessageBox.Show(this, l_message, "Confirm IM Domain", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) {
							x_wizardDNSValidate.Visibility = Visibility.Collapsed;
							return false;
						}
					}
				}
			}
			x_wizardDomainNameValidate.IsEnabled = false;
			x_wizardDNSValidate.Domain = l_domain;
			return false;
		}

		/// <summary>
		/// Set from '/domain' in the constructor, read by the routing and the elevation relaunch,
		/// and cleared by WizardSetup once past the elevation check.
		/// </summary>
		private bool					m_argsDomain = false;
		private String					m_argsDomainValue = null;

		private void x_wizardS3Storage_SelectionChanged(object sender, SelectionChangedEventArgs e){
			// Can run before these named controls exist; it does nothing then.
			if (x_wizardS3Border == null || x_wizardS3Header == null) {
				return;
			}
			WizardStorageUpdate();
		}

		private void					WizardStorageUpdate(){
			if (x_wizardS3Storage.SelectedItem != null){
				ComboBoxItem l_container = x_wizardS3Storage.SelectedItem as ComboBoxItem;
				if (l_container != null){
					// 'none' shows the local storage panel with the drive's free space; any other
					// choice shows the S3 fields.
					if ((string)l_container.DataContext == "none"){
						x_wizardS3Border.Visibility = Visibility.Collapsed;
						x_wizardS3Header.Visibility = Visibility.Collapsed;
						x_wizardS3LocalBorder.Visibility = Visibility.Visible;
						x_wizardS3LocalHeader.Visibility = Visibility.Visible;
						WizardUpdateStorageLocation();
						x_wizardNext.Focus();
					}
					else{
						x_wizardS3Border.Visibility = Visibility.Visible;
						x_wizardS3Header.Visibility = Visibility.Visible;
						x_wizardS3LocalBorder.Visibility = Visibility.Collapsed;
						x_wizardS3LocalHeader.Visibility = Visibility.Collapsed;
						x_wizardS3StorageInformation.Visibility = Visibility.Collapsed;
						x_wizardS3StorageError.Visibility = Visibility.Collapsed;
						x_wizardS3StorageError.Text = "";
					}
				}
			}
		}

		private void x_wizardUserDirectoryServer_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e){
			// A server name containing '.local' resets both DNs using DomainNameToADLocal of the
			// domain name.
			if (x_wizardUserDirectoryServer.Text.Contains(".local")){
				String l_domain = x_wizardDomainName.Text.Trim();
				String l_usersDN = "CN=Users," + ActiveDirectory.DomainNameToADLocal(l_domain);
				x_wizardUserDirectoryUsersDN.Text = l_usersDN;
				x_wizardUserDirectoryGroupsDN.Text = l_usersDN;
			}
		}

		private void x_wizardUserDirectoryUsersDN_TextChanged(object sender, TextChangedEventArgs e){
			// Groups DN follows Users DN on every edit, so a different Groups DN must be entered
			// after the Users DN.
			x_wizardUserDirectoryGroupsDN.Text = x_wizardUserDirectoryUsersDN.Text;
		}

		private void					WizardUpdateUserDirectoryUsername(){
			int l_atIndex = x_wizardUserDirectoryAdministrator.Text.IndexOf('@');
			if (l_atIndex != -1){
				x_wizardUserDirectoryAdministrator.Text = x_wizardUserDirectoryAdministrator.Text.Substring(0, l_atIndex);
			}
			int l_slashIndex = x_wizardUserDirectoryAdministrator.Text.IndexOf('\\');
			if (l_slashIndex != -1){
				x_wizardUserDirectoryAdministrator.Text = x_wizardUserDirectoryAdministrator.Text.Substring(l_slashIndex+1);
			}
		}

		private void x_wizardUserDirectoryAdministrator_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e){
			WizardUpdateUserDirectoryUsername();
		}

		private void x_wizardS3StorageLocationButton_Click(object sender, RoutedEventArgs e){
			System.Windows.Forms.FolderBrowserDialog folderBrowserDialogue = new System.Windows.Forms.FolderBrowserDialog();
			folderBrowserDialogue.Description = "Choose the Selteren Server configuration location";
			folderBrowserDialogue.SelectedPath = m_server.RootDirectory;
			folderBrowserDialogue.ShowNewFolderButton = true;
			System.Windows.Forms.DialogResult result = folderBrowserDialogue.ShowDialog();
			if (result == System.Windows.Forms.DialogResult.OK){
				try{
					String l_rootDirectory = m_server.RootDirectory;
					// Writes the chosen folder to a machine-wide registry value, which needs an
					// elevated process; failures are logged. After the server reloads its
					// directories, files are migrated only when the root actually changed,
					// compared ignoring case.
					var l_subkey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Selteren Server");
					l_subkey.SetValue("ConfigurationDirectory", folderBrowserDialogue.SelectedPath);
					l_subkey.Close();
					m_server.UpdateDirectoryInformation();
					// Move over configuration files from original directory
					if (l_rootDirectory.ToLower() != m_server.RootDirectory.ToLower()) {
						m_server.MigrateFromOriginalDirectory(l_rootDirectory);
					}
					WizardUpdateStorageLocation();
				}
				catch (Exception l_e){
					m_server.DebugLog.Add(DebugLog.Error, "Unable to create registry entry: " + l_e);
				}
			}
		}

		private void					WizardUpdateStorageLocation(){
			x_wizardS3StorageLocation.Text = m_server.RootDirectory;
			x_wizardS3StorageInformation.Visibility = Visibility.Collapsed;
			x_wizardS3StorageError.Visibility = Visibility.Collapsed;
			x_wizardS3StorageError.Text = "";
			long l_freeSpace = 0;
			long l_totalSpace = 0;
			// Uses the first drive whose root matches the root of RootDirectory, ignoring case,
			// and that is ready with nonzero free and total space.
			DriveInfo[] l_drives = DriveInfo.GetDrives();
			foreach (DriveInfo l_drive in l_drives){
				DirectoryInfo l_dir = new DirectoryInfo(m_server.RootDirectory);
				if (l_dir.Root.ToString().ToLower().Equals(l_drive.RootDirectory.ToString().ToLower())
					&& l_drive.IsReady && l_drive.TotalFreeSpace > 0 && l_drive.TotalSize > 0) {
					l_freeSpace = l_drive.TotalFreeSpace;
					l_totalSpace = l_drive.TotalSize;
					break;
				}
			}
			x_wizardS3StorageInformation.Visibility = Visibility.Visible;

			if (l_totalSpace > 0){
				// Free space as a whole percent; e.g. 100 GB free of 400 GB gives 25, so the free
				// part takes 25 stars and the rest 75.
				int l_percent = (int)((float)l_freeSpace / (float)l_totalSpace * 100d);
				x_wizardSpaceFree.Width = new GridLength(l_percent, GridUnitType.Star);
				x_wizardSpaceTotal.Width = new GridLength(100 - l_percent, GridUnitType.Star);
				x_wizardS3StorageText.Text = Utilities.FileSizePrint(l_freeSpace) + " free of " + Utilities.FileSizePrint(l_totalSpace);

				// 77309411328 is 72 × 1073741824, the 72 GB in the tip; below 1073741824 free
				// bytes the stronger warning shows.
				const long l_largeDriveSpace = 77309411328;
				const long l_requiredSpace = 1073741824;
				if (l_freeSpace < l_requiredSpace){
					x_wizardSpaceColor.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#BF0A00");
					x_wizardS3StorageError.Visibility = Visibility.Visible;
					x_wizardS3StorageError.Text = "Warning: Media transfers are disabled due to disk space.";
				}
				else if (l_freeSpace < l_largeDriveSpace){
					x_wizardSpaceColor.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#BF0A00");
					x_wizardS3StorageError.Visibility = Visibility.Visible;
					x_wizardS3StorageError.Text = "Tip: At least 72 GB free is recommended.";
				}
				else{
					x_wizardSpaceColor.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#26A0DA");
				}
			}
			else{
				// No matching drive shows an empty bar, unknown space and the tip.
				x_wizardSpaceFree.Width = new GridLength(0, GridUnitType.Star);
				x_wizardSpaceTotal.Width = new GridLength(100, GridUnitType.Star);
				x_wizardS3StorageText.Text = "Unknown free space at this location.";
				x_wizardSpaceColor.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#BF0A00");
				x_wizardS3StorageError.Visibility = Visibility.Visible;
				x_wizardS3StorageError.Text = "Tip: At least 72 GB free is recommended.";
			}
		}

		/// <summary>
		/// Dashboard counterpart of the wizard's storage view, shown only for local media. Here
		/// zero free space still counts as a match; if no drive matches, the bar keeps its previous
		/// values.
		/// </summary>
		private void					LocalStorageUpdate(){
			if (m_server.GlacierS3) {
				x_mediaLocalHeader.Visibility = Visibility.Collapsed;
				x_mediaLocalHeaderBorder.Visibility = Visibility.Collapsed;
				return;
			}

			x_mediaLocalHeader.Visibility = Visibility.Visible;
			x_mediaLocalHeaderBorder.Visibility = Visibility.Visible;
			x_mediaLocalLocation.Text = m_server.RootDirectory;
			x_mediaLocalStorageTextError.Visibility = Visibility.Collapsed;
			x_mediaLocalStorageTextError.Text = "";
			DriveInfo[] l_drives = DriveInfo.GetDrives();
			foreach (DriveInfo l_drive in l_drives){
				DirectoryInfo l_dir = new DirectoryInfo(m_server.RootDirectory);
				if (l_dir.Root.ToString().ToLower().Equals(l_drive.RootDirectory.ToString().ToLower())
					&& l_drive.IsReady && l_drive.TotalFreeSpace >= 0 && l_drive.TotalSize > 0) {
					long l_freeSpace = l_drive.TotalFreeSpace;
					int l_percent = (int)((float)l_freeSpace / (float)l_drive.TotalSize * 100d);
					x_mediaLocalSpaceFree.Width = new GridLength(l_percent, GridUnitType.Star);
					x_mediaLocalSpaceTotal.Width = new GridLength(100 - l_percent, GridUnitType.Star);
					x_mediaLocalStorageText.Text = Utilities.FileSizePrint(l_freeSpace) + " free of " + Utilities.FileSizePrint(l_drive.TotalSize);
					const long l_largeDriveSpace = 77309411328;
					const long l_requiredSpace = 1073741824;
					if (l_freeSpace < l_requiredSpace){
						x_mediaLocalSpaceColor.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#BF0A00");
						x_mediaLocalStorageTextError.Visibility = Visibility.Visible;
						x_mediaLocalStorageTextError.Text = "Warning: Media transfers are disabled due to disk space.";
					}
					else if (l_freeSpace < l_largeDriveSpace){
						x_mediaLocalSpaceColor.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#BF0A00");
						x_mediaLocalStorageTextError.Visibility = Visibility.Visible;
						x_mediaLocalStorageTextError.Text = "Tip: At least 72 GB free is recommended.";
					}
					else{
						x_mediaLocalSpaceColor.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#26A0DA");
					}
					break;
				}
			}
			return;
		}

		private void	x_domainTasks_Click(object sender, RoutedEventArgs e)
		{
			var l_menu = new ContextMenu();
			MenuItem l_item = null;

			l_item = new MenuItem();
			l_item.Header = "Add Domain...";
			// Launches a new copy with '/domain add' and closes this one; an elevated process asks
			// for elevation again so the copy keeps it. A refused prompt is ignored and the window
			// stays.
			l_item.Click += (object a_sender, RoutedEventArgs a_args) => {
				string l_path = System.Reflection.Assembly.GetEntryAssembly().Location;
				try
				{
					ProcessStartInfo l_psi = new ProcessStartInfo(l_path, "/domain add");
					if (m_server.Service.IsElevated()) {
						l_psi.Verb = "runas";
					}
					Process.Start(l_psi);
					Close();
				}
				catch (Exception)
				{
				}
			};
			l_menu.Items.Add(l_item);

			l_menu.PlacementTarget = sender as Button;
			l_menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
			l_menu.IsOpen = true;
		}

		private void	x_domainList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Selecting a domain opens its dashboard.
			m_server.CurrentDomain = x_domainList.SelectedItem as Domain;
			ConfigurationSetup();
		}

		private void	x_selterenLogoClick(object sender, MouseButtonEventArgs e)
		{
			var l_menu = new ContextMenu();
			MenuItem l_item = null;

			// One entry per domain relaunches with '/domain' and that name; each handler captures
			// its own l_domain, as foreach variables are fresh per iteration.
			foreach (Domain l_domain in m_server.Domains) {
				l_item = new MenuItem();
				l_item.Header = l_domain.DomainName;
				l_item.Click += (object a_sender, RoutedEventArgs a_args) => {
					string l_path = System.Reflection.Assembly.GetEntryAssembly().Location;
					try
					{
						ProcessStartInfo l_psi = new ProcessStartInfo(l_path, "/domain " + l_domain.DomainName);
						if (m_server.Service.IsElevated()) {
							l_psi.Verb = "runas";
						}
						Process.Start(l_psi);
						Close();
					}
					catch (Exception)
					{
					}
				};
				l_menu.Items.Add(l_item);
			}

			// The separator appears only when domains were listed.
			if (l_menu.Items.Count > 0) {
				l_menu.Items.Add(new System.Windows.Controls.Separator());
			}
			l_item = new MenuItem();
			l_item.Header = "Add Domain...";
			l_item.Click += (object a_sender, RoutedEventArgs a_args) => {
				string l_path = System.Reflection.Assembly.GetEntryAssembly().Location;
				try
				{
					ProcessStartInfo l_psi = new ProcessStartInfo(l_path, "/domain add");
					if (m_server.Service.IsElevated()) {
						l_psi.Verb = "runas";
					}
					Process.Start(l_psi);
					Close();
				}
				catch (Exception)
				{
				}
			};
			l_menu.Items.Add(l_item);

			l_menu.PlacementTarget = sender as System.Windows.Shapes.Rectangle;
			l_menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
			l_menu.IsOpen = true;
		}
	}
}
