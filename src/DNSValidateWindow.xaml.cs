/*
 * Shows a domain name and hands it to the embedded DNSValidate control, revealing the control's
 * error text if validation finishes with one.
 */
using System;
using System.Windows;

namespace DorriTor
{
    /// <summary>
    /// Interaction logic for DNSValidateWindow.xaml
    /// </summary>
    public partial class DNSValidateWindow : Window
    {
        string m_domain;

        public DNSValidateWindow(string a_domain)
        {
            m_domain = a_domain;
            InitializeComponent();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
           
            x_domainName.Text = m_domain;

            // The handler is attached before Domain is set, so a Finished event raised by that
            // assignment is already handled.
            x_dnsValidate.Finished += new DNSValidate.FinishedHandler(
                (a_sender, a_args) =>
                {
                    if (x_dnsValidate.ErrorMessage != null)
                    {
                        x_domainNameError.Visibility = Visibility.Visible;
                        x_domainNameError.Text = x_dnsValidate.ErrorMessage;
                    }
                }
            );
            x_dnsValidate.Domain = m_domain;

            Win32Bridge.HideIconAndTitle(this);
        }
    }
}
