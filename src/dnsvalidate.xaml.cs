/*
 * Checks that a domain publishes DNS SRV records for three IMPP services and shows the servers
 * found in a list. Setting Domain resets the state and starts a background worker. The worker's
 * lookups fill the server lists and queue list rows on the UI thread, then the worker sets either
 * ErrorMessage or Validated. On completion each row's status comes from its address count, the
 * list refreshes and Finished subscribers are notified. The list view's columns are resized
 * whenever it changes size.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows;

namespace DorriTor
{
	/// <summary>
	/// Interaction logic for DNSValidate.xaml
	/// </summary>
	public partial class DNSValidate : UserControl
	{
		public delegate void FinishedHandler(object sender, EventArgs e);

		private string m_domain;
		private List<PodServer> m_imppServers;
		private List<PodServer> m_imppMediaServers;
		/// <summary>
		/// Backing event for Finished; it is raised at the end of each lookup with null event
		/// arguments.
		/// </summary>
		private event FinishedHandler Done;

		public event FinishedHandler Finished
		{
			add { Done += value; }
			remove { Done -= value; }
		}

		public DNSValidate()
		{
			InitializeComponent();
		}

		public bool ValidateMedia { get; set; }
		public bool Validated { get; set; }
		public bool Validating { get; set; }
		public string ErrorMessage { get; set; }

		public string Domain
		{
			get
			{
				return m_domain;
			}
			set
			{		
				// Each assignment resets the results and the shown rows before a new lookup
				// starts, so values from a previous domain don't carry over.
				ErrorMessage = null;
				Validated = false;
				Validating = true;
				m_domain = value;
				m_imppServers = new List<PodServer>();
				m_imppMediaServers = new List<PodServer>();
				x_serverList.Items.Clear();

				BackgroundWorker worker = new BackgroundWorker();

				worker.DoWork += (object s, DoWorkEventArgs args) =>
				{
					// validate the dns records

					bool l_imppOK = RequestDNS("_impp._tcp." + m_domain, m_imppServers);
					bool l_imppMediaOK = RequestDNS("_impp-media._tcp." + m_domain, m_imppMediaServers);
					// The HTTPS records are added to the _impp list, so the address check below
					// covers servers from both.
					List<PodServer> l_imppHTTPSServers = new List<PodServer>();
					bool l_imppHTTPSOK = RequestDNS("_impp-https._tcp." + m_domain, l_imppHTTPSServers);
					m_imppServers.AddRange(l_imppHTTPSServers);

					Validating = false;

					// The checks run from most to fewest missing sets, so the message names every
					// missing one; for example, only media missing gives the _impp-media message.
					// The address check runs only when all three sets were found.
					if (!l_imppOK && !l_imppMediaOK && !l_imppHTTPSOK)
					{
						ErrorMessage = "No DNS SRV records for _impp._tcp." + m_domain + ", _impp-media._tcp." + m_domain + " or _impp-https._tcp." + m_domain + ".";		
					}
					else if (!l_imppOK && !l_imppHTTPSOK)
					{
						 ErrorMessage = "No DNS SRV records for _impp._tcp." + m_domain + " or _impp-https._tcp." + m_domain + ".";		
					}
					else if (!l_imppOK && !l_imppMediaOK)
					{
						ErrorMessage = "No DNS SRV records for _impp._tcp." + m_domain + " or _impp-media._tcp." + m_domain + ".";			
					}
					else if (!l_imppHTTPSOK && !l_imppMediaOK)
					{
						ErrorMessage = "No DNS SRV records for _impp-https._tcp." + m_domain + " or _impp-media._tcp." + m_domain + ".";			
					}
					else if (!l_imppOK)
					{
						ErrorMessage = "No DNS SRV records for _impp._tcp." + m_domain + ".";		
					}
					else if (!l_imppMediaOK)
					{
						ErrorMessage = "No DNS SRV records for _impp-media._tcp." + m_domain + ".";			
					}
					else if (!l_imppHTTPSOK)
					{
						ErrorMessage = "No DNS SRV records for _impp-https._tcp." + m_domain + ".";			
					}
					else
					{
						Validated = true;

						// Only _impp and _impp-https servers are checked here. The first one
						// without addresses sets the message and stops the loop.
						foreach (PodServer server in m_imppServers)
						{
							if (server.IPAddresses.Count() == 0)
							{
								ErrorMessage = "No DNS records for " + server.Server + ".";
								Validated = false;
								break;
							}
						}
					}
				};

				worker.RunWorkerCompleted += (object s, RunWorkerCompletedEventArgs args) =>
				{
					// Runs on the UI thread, after the rows that RequestDNS queued, so each row
					// can show the address check's result; handlers may touch controls. A lookup
					// that threw ends the check with its message.
					if (args.Error != null)
					{
						Validating = false;
						ErrorMessage = args.Error.Message;
					}
					foreach (PodServer l_server in x_serverList.Items)
					{
						// Rows from all three record sets get a status, including media servers
						// that the address check skipped.
						l_server.Status = l_server.IPAddresses.Length > 0 ? "Validated." : "No DNS records.";
					}
					x_serverList.Items.Refresh();
					if (Done != null)
						Done(this, null);
				};

				worker.RunWorkerAsync();
			}
		}

		private bool RequestDNS(string a_domain, List<PodServer> a_list)
		{
			// Clears first so the list holds only this query's results.
			a_list.Clear();

			List<PodServer> l_servers = DNS.GetSRVRecords(a_domain);

			foreach (PodServer l_server in l_servers)
				a_list.Add(l_server);

			// The worker thread can't touch the list control, so rows are added through the
			// dispatcher.
			Dispatcher.BeginInvoke(new System.Action(() =>
			{
				if (l_servers.Count > 0)
				{
					foreach (PodServer server in l_servers)
					{
						server.Status = "Validating...";
						x_serverList.Items.Add(server);
					}
				}
			}));

			if (l_servers.Count > 0)
				return true;

			return false;
		}

		private void x_serverList_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			int l_availableWidth = (int)(e.NewSize.Width - 6);

			ScrollViewer l_scrollViewer = Utilities.GetVisualChild<ScrollViewer>(x_serverList);
			// Leaves room for a visible vertical scroll bar.
			l_availableWidth -= (l_scrollViewer != null && l_scrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible) ? 17 : 0;

			int l_total = 0;
			// All columns but the last get a fifth of the width, and the last takes the rest. For
			// example, 506 wide without a scroll bar gives 500, so the others get 100 each and the
			// last gets 500 minus their sum.
			int l_newWidth = (int)(l_availableWidth / 5.0);

			GridView l_gridView = (GridView)x_serverList.View;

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
	}
}
