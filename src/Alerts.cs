/*
 * Fetches a remote alert list once, when constructed. The constructor starts an asynchronous
 * download, and the completion handler parses the XML reply, copies the first alert's description
 * and url into the properties, and then notifies the owning window. Done is the only signal that
 * parsing succeeded.
 */
using System;
using System.Text;
using System.Net;
using System.Xml;

namespace DorriTor
{
    class Alerts
    {
        MainWindow m_window;
        public Alerts(MainWindow a_window, String a_language)
        {
            m_window = a_window;

            String os = "Windows";
            String client = "SelterenServer";
            String version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // The query carries the running assembly's version, fixed platform and client values,
            // and the caller's language.
            String requestUrl = "https://www.vendor.example/alerts/alerts.php?version=" + version + "&platform=" + os + "&client=" + client + "&lang=" + a_language;
            using(WebClient webClient = new WebClient())
            {
                webClient.DownloadDataCompleted += DownloadDataCompleted;
                webClient.DownloadDataAsync(new Uri(requestUrl));
            }
        }

        void DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            try
            {
                // Reading e.Result throws when the download failed or was cancelled, so those
                // cases land in the empty catch and Done stays false.
                String xml = Encoding.UTF8.GetString(e.Result);
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xml);
                XmlNodeList list = xmlDoc.SelectNodes("/selteren/alert");
                // Only the first /selteren/alert node is used. If there are none, Done stays
                // false.
                foreach(XmlNode node in list)
                {
                    // If the url attribute is missing, Description is already set when the
                    // exception hits, yet Done stays false.
                    Description = node.Attributes["description"].Value;
                    URL = node.Attributes["url"].Value;
                    Done = true;
                    break;
                }
            }
            catch{}

            // Runs after every completion, successful or not.
            m_window.AlertsUpdate();
        }
        public String Description
        {
            get;
            set;
        }
        public String URL
        {
            get;
            set;
        }

        public bool Done
        {
            get;
            set;
        }
    }
}
