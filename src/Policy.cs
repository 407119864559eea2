/*
 * Holds one policy's name, ID, members and key-value configuration, and pushes edits to a local
 * HTTPS endpoint as query-string requests. Typed properties read and write configuration keys
 * through the Config object. When that object raises WriteRequest, the whole configuration is
 * encoded and sent, and a changed Name is sent on its own. Nothing is sent while WriteChanges is
 * false, so properties can be filled in first and writing turned on afterwards. Every request
 * embeds ID and DomainName; Uri.EscapeDataString throws on a null DomainName, and ID is 0 until
 * assigned.
 */
using Microsoft.Win32;
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Collections.Generic;
using System.Linq;

namespace DorriTor
{
    public class Policy
    {
        /// <summary>
        /// Starts as an empty string so the first Name assignment has something to compare against.
        /// </summary>
        private String m_name = "";
        private bool m_error = false;
        private int m_id;
        /// <summary>
        /// Replaced wholesale by the Data setter; every typed property reads and writes whichever
        /// instance is current.
        /// </summary>
        private Config m_dataConfig;

        /// <summary>
        /// Starts with an empty Config so the typed getters work before Data is assigned. DebugLog
        /// must be non-null before any write, since ChangeValue logs every request.
        /// </summary>
        public Policy(DebugLog a_log)
		{
            DebugLog = a_log;
            m_dataConfig = new Config("");
            m_dataConfig.WriteRequest += (a_sender, a_args) =>
            {
                if (WriteChanges)
                {
                    // The whole configuration text is sent, not just the changed key. It is UTF-8
                    // encoded, Base64 encoded, then escaped for the query, so the two bytes of
                    // "ab" become "YWI=" and then "YWI%3D".
                    byte[] bytes = new UTF8Encoding().GetBytes(m_dataConfig.ToString());
                    String base64String = System.Convert.ToBase64String(bytes);
                    ChangeValue("https://127.0.0.1/policies/?method=PUT&policy=" + ID + "&data=" + Uri.EscapeDataString(base64String) + "&domain=" + Uri.EscapeDataString(DomainName));
                }
            };
		}

        public String Name
        {
            get
            {
                return m_name;
            }
            set
            {
                // Assigning the current name again sends nothing; a different name is stored first
                // and then sent alone, without the configuration data.
                if(!m_name.Equals(value))
                {
                    m_name = value;
                    if(WriteChanges)
                        ChangeValue("https://127.0.0.1/policies/?method=PUT&policy=" + ID + "&name=" + Uri.EscapeDataString(m_name) + "&domain=" + Uri.EscapeDataString(DomainName));
                }
            }
        }

        /// <summary>
        /// Logs the URL and starts the request without a completion handler, so the response and
        /// any failure are not seen here.
        /// </summary>
        private void ChangeValue(String a_url)
        {
            using (WebClient client = new WebClient())
            {
                DebugLog.Add(DebugLog.Normal, "Policy Change Value: " + a_url);
                client.DownloadDataAsync(new Uri(a_url));
            }
        }

        public delegate void PolicyAddedHandler(Object sender, EventArgs e);
        /// <summary>
        /// Raised from the ID setter with null event args.
        /// </summary>
        public event PolicyAddedHandler Added;

        public delegate void PolicyErroredHandler(Object sender, EventArgs e);
        /// <summary>
        /// Raised from the Error setter with null event args.
        /// </summary>
        public event PolicyErroredHandler Errored;

        public String DomainName
        {
            get;
            set;
        }

        public String Data
        {
            get
            {
                return m_dataConfig.ToString();
            }
            set
            {
                // A new Config has no handlers, so the write handler is attached again here;
                // without it, edits made after Data is assigned would never be sent. Assigning
                // Data does not itself send anything from this class.
                m_dataConfig = new Config(value);
                m_dataConfig.WriteRequest += (a_sender, a_args) => {
                    if(WriteChanges)
                    {
                        // Same encoding and request as the constructor's handler; a change to one
                        // needs the same change in the other.
                        byte[] bytes = new UTF8Encoding().GetBytes(m_dataConfig.ToString());
                        String base64String = System.Convert.ToBase64String(bytes);
                        ChangeValue("https://127.0.0.1/policies/?method=PUT&policy=" + ID + "&data=" + Uri.EscapeDataString(base64String) + "&domain=" + Uri.EscapeDataString(DomainName));
                    }
                };
            }
        }

        /// <summary>
        /// Removes the older plugins and skins keys from the config. The current settings use the
        /// selteren.settings.* keys.
        /// </summary>
        public void UpgradePolicy()
        {
            m_dataConfig.RemoveValue("selteren.plugins");
            m_dataConfig.RemoveValue("selteren.skins");
        }
        
        public int ID
        {
            get
            {
                return m_id;
            }
            // Added fires on every assignment, even of the same value and while WriteChanges is
            // false.
            set
            {
                m_id = value;
                if (Added != null)
                    Added(this, null);
            }
        }

        public bool Error
        {
            get
            {
                return m_error;
            }
            // Errored is raised each time true is assigned, including repeats.
            // Clearing the flag raises nothing.
            set
            {
                m_error = value;
                if(m_error)
                {
                    if(Errored != null)
                        Errored(this, null);
                }
            }
        }

        public List<Group> Groups { get; set; }
        public List<User> Users { get; set; }

        /// <summary>
        /// Groups and Users start null, so they must be assigned before the counts or their sort
        /// mirrors are read.
        /// </summary>
        public int UserCount { get { return Users.Count(); } }
        public int GroupCount { get { return Groups.Count(); } }

        /// <summary>
        /// Mirror Name and the two counts under separate names, with the same values and the same
        /// preconditions.
        /// </summary>
        public String NameSort { get { return Name; } }
        public int UserCountSort { get { return UserCount; } }
        public int GroupCountSort { get { return GroupCount; } }

        /// <summary>
        /// Each toggle stores 1 or 0 under its key and reads back through Value with a second
        /// argument of 1, except the disclaimer, which passes 0. SetValue is always called with
        /// true as its third argument.
        /// </summary>
        public bool PolicyCloud { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.history.cloud", 1)); } set { m_dataConfig.SetValue("selteren.history.cloud", value ? 1 : 0, true); } }
        public bool PolicyDisclaimer { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.history.disclaimer", 0)); } set { m_dataConfig.SetValue("selteren.history.disclaimer", value ? 1 : 0, true); } }
        /// <summary>
        /// The text is escaped on write and unescaped on read, so "a b" is stored as "a%20b" and
        /// returned as "a b".
        /// </summary>
        public String PolicyDisclaimerText { get { return Uri.UnescapeDataString(m_dataConfig.Value("selteren.history.disclaimer.text", "Notice: All messages sent and received by this user are being recorded.")); } set { m_dataConfig.SetValue("selteren.history.disclaimer.text", Uri.EscapeDataString(value), true); } }

        public bool PolicyOscar { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.plugin.oscar", 1)); } set { m_dataConfig.SetValue("selteren.plugin.oscar", value ? 1 : 0, true); } }
        public bool PolicyFacebook { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.plugin.facebook", 1)); } set { m_dataConfig.SetValue("selteren.plugin.facebook", value ? 1 : 0, true); } }
        public bool PolicyIRC { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.plugin.irc", 1)); } set { m_dataConfig.SetValue("selteren.plugin.irc", value ? 1 : 0, true); } }
        public bool PolicyLinkedIn { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.plugin.linkedin", 1)); } set { m_dataConfig.SetValue("selteren.plugin.linkedin", value ? 1 : 0, true); } }
        public bool PolicySkype { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.plugin.skype", 1)); } set { m_dataConfig.SetValue("selteren.plugin.skype", value ? 1 : 0, true); } }
        public bool PolicyMSN { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.plugin.msn", 1)); } set { m_dataConfig.SetValue("selteren.plugin.msn", value ? 1 : 0, true); } }
        /// <summary>
        /// PolicyBonjour reads and writes the rendezvous key, not a key named after the property.
        /// </summary>
        public bool PolicyBonjour { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.plugin.rendezvous", 1)); } set { m_dataConfig.SetValue("selteren.plugin.rendezvous", value ? 1 : 0, true); } }
        public bool PolicyFoursquare { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.plugin.foursquare", 1)); } set { m_dataConfig.SetValue("selteren.plugin.foursquare", value ? 1 : 0, true); } }
        public bool PolicyXMPP { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.plugin.xmpp", 1)); } set { m_dataConfig.SetValue("selteren.plugin.xmpp", value ? 1 : 0, true); } }
        public bool PolicyMyspaceIM { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.plugin.myspace", 1)); } set { m_dataConfig.SetValue("selteren.plugin.myspace", value ? 1 : 0, true); } }
        public bool PolicyTwitter { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.plugin.twitter", 1)); } set { m_dataConfig.SetValue("selteren.plugin.twitter", value ? 1 : 0, true); } }
        public bool PolicyYahoo { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.plugin.yahoo", 1)); } set { m_dataConfig.SetValue("selteren.plugin.yahoo", value ? 1 : 0, true); } }

        /// <summary>
        /// Unlike the disclaimer text, these string values are stored as given, without escaping,
        /// and read back with "server" as the second argument.
        /// </summary>
        public String PolicyMedia { get { return m_dataConfig.Value("selteren.media", "server"); } set { m_dataConfig.SetValue("selteren.media", value, true); } }

        /// <summary>
        /// Same pattern, with "p2p" as the second argument; the per-protocol file transfer switches
        /// below use the filetransfer prefix.
        /// </summary>
        public String PolicyFileTransfer { get { return m_dataConfig.Value("selteren.filetransfer", "p2p"); } set { m_dataConfig.SetValue("selteren.filetransfer", value, true); } }
        public bool PolicyFileTransferOscar { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.filetransfer.oscar", 1)); } set { m_dataConfig.SetValue("selteren.filetransfer.oscar", value ? 1 : 0, true); } }
        public bool PolicyFileTransferIRC { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.filetransfer.irc", 1)); } set { m_dataConfig.SetValue("selteren.filetransfer.irc", value ? 1 : 0, true); } }
        public bool PolicyFileTransferSkype { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.filetransfer.skype", 1)); } set { m_dataConfig.SetValue("selteren.filetransfer.skype", value ? 1 : 0, true); } }
        public bool PolicyFileTransferMSN { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.filetransfer.msn", 1)); } set { m_dataConfig.SetValue("selteren.filetransfer.msn", value ? 1 : 0, true); } }
        /// <summary>
        /// Also uses the rendezvous key for the Bonjour setting.
        /// </summary>
        public bool PolicyFileTransferBonjour { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.filetransfer.rendezvous", 1)); } set { m_dataConfig.SetValue("selteren.filetransfer.rendezvous", value ? 1 : 0, true); } }
        public bool PolicyFileTransferXMPP { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.filetransfer.xmpp", 1)); } set { m_dataConfig.SetValue("selteren.filetransfer.xmpp", value ? 1 : 0, true); } }
        public bool PolicyFileTransferYahoo { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.filetransfer.yahoo", 1)); } set { m_dataConfig.SetValue("selteren.filetransfer.yahoo", value ? 1 : 0, true); } }

        /// <summary>
        /// UpgradePolicy removes only the older keys, so these values survive it.
        /// </summary>
        public bool PolicyPlugins { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.settings.plugins", 1)); } set { m_dataConfig.SetValue("selteren.settings.plugins", value ? 1 : 0, true); } }
        public bool PolicySkins { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.settings.skins", 1)); } set { m_dataConfig.SetValue("selteren.settings.skins", value ? 1 : 0, true); } }

        /// <summary>
        /// PolicyMail is a separate key from the per-protocol mail switches under it; nothing here
        /// links them.
        /// </summary>
        public bool PolicyMail { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.mail", 1)); } set { m_dataConfig.SetValue("selteren.mail", value ? 1 : 0, true); } }
        public bool PolicyOSCARMail { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.mail.oscar", 1)); } set { m_dataConfig.SetValue("selteren.mail.oscar", value ? 1 : 0, true); } }
        public bool PolicyXMPPMail { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.mail.xmpp", 1)); } set { m_dataConfig.SetValue("selteren.mail.xmpp", value ? 1 : 0, true); } }
        public bool PolicyMSNMail { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.mail.msn", 1)); } set { m_dataConfig.SetValue("selteren.mail.msn", value ? 1 : 0, true); } }
        public bool PolicyYahooMail { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.mail.yahoo", 1)); } set { m_dataConfig.SetValue("selteren.mail.yahoo", value ? 1 : 0, true); } }
        public bool PolicyMyspaceMail { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.mail.myspace", 1)); } set { m_dataConfig.SetValue("selteren.mail.myspace", value ? 1 : 0, true); } }
        public bool PolicyFacebookMail { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.mail.facebook", 1)); } set { m_dataConfig.SetValue("selteren.mail.facebook", value ? 1 : 0, true); } }

        /// <summary>
        /// Group chat switches, one key per protocol under the groupchat prefix.
        /// </summary>
        public bool PolicyOSCARGroupChats { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.groupchat.oscar", 1)); } set { m_dataConfig.SetValue("selteren.groupchat.oscar", value ? 1 : 0, true); } }
        public bool PolicyIRCGroupChats { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.groupchat.irc", 1)); } set { m_dataConfig.SetValue("selteren.groupchat.irc", value ? 1 : 0, true); } }
        public bool PolicyXMPPGroupChats { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.groupchat.xmpp", 1)); } set { m_dataConfig.SetValue("selteren.groupchat.xmpp", value ? 1 : 0, true); } }
        public bool PolicySkypeGroupChats { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.groupchat.skype", 1)); } set { m_dataConfig.SetValue("selteren.groupchat.skype", value ? 1 : 0, true); } }
        public bool PolicyMSNGroupChats { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.groupchat.msn", 1)); } set { m_dataConfig.SetValue("selteren.groupchat.msn", value ? 1 : 0, true); } }
        public bool PolicyYahooGroupChats { get { return Convert.ToBoolean(m_dataConfig.Value("selteren.groupchat.yahoo", 1)); } set { m_dataConfig.SetValue("selteren.groupchat.yahoo", value ? 1 : 0, true); } }

        public bool New { get; set; }
        /// <summary>
        /// Checked at send time, not when a value is set, so turning it on later does not send
        /// earlier edits.
        /// </summary>
        public bool WriteChanges { get; set; }
        /// <summary>
        /// Used by ChangeValue for every request; assigned by the constructor.
        /// </summary>
        public DebugLog DebugLog { get; set; }
    }
}
