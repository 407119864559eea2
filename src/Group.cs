/*
 * Holds one group's state for display and sends edits of its name, display name, policy or parent
 * to a local HTTPS endpoint, one request per changed field. The requests are started
 * asynchronously and nothing here reads their replies. Setting ID raises Added, and setting Error
 * to true raises Errored, so outside code reports server results through these two events. The
 * static helpers StripDC and FirstCN cut parts out of distinguished-name strings.
 * MatchesActiveDirectoryPrimaryID compares a numeric id with the last component of ObjectSID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace DorriTor
{
    /// <summary>
    /// One group of a domain. Name, DisplayName, Policy and Parent are only sent
    /// to the local server when WriteChanges is set, so loading a group should set the fields
    /// before turning WriteChanges on.
    /// </summary>
    public class Group
    {
        public delegate void GroupAddedHandler(object sender, EventArgs e);
        public delegate void GroupErroredHandler(object sender, EventArgs e);
        public string DomainName { get; set; }
        public string ObjectSID { get; set; }

        /// <summary>
        /// Removes every "DC=" component together with the comma that joins it. For
        /// "CN=Sales,OU=Staff,DC=corp,DC=local", the first pass cuts "DC=corp," and leaves
        /// "CN=Sales,OU=Staff,DC=local". The second pass finds no comma after "DC=", so it also
        /// drops the comma before it, giving "CN=Sales,OU=Staff". Matching is case-sensitive, so
        /// "dc=" is kept.
        /// </summary>
        public static string StripDC(string a_fullName)
        {
            while (a_fullName.Contains("DC="))
            {
                int index1 = a_fullName.IndexOf("DC=");
                int index2 = a_fullName.IndexOf(",", index1);
                // The last component has no comma after it, so the comma before it is removed
                // instead and the result never ends in ','. At index 0 there is no preceding
                // character to check.
                if (index2 == -1)
                {
                    if ((index1 != 0) && (a_fullName[index1 - 1] == ','))
                        index1--;
                    a_fullName = a_fullName.Substring(0, index1);
                }
                else
                    a_fullName = a_fullName.Substring(0, index1) + a_fullName.Substring(index2 + 1, a_fullName.Length - index2 - 1);
            }
            return a_fullName;
        }

        /// <summary>
        /// Returns the value of the first CN component, ending at the next comma, so
        /// "CN=Sales,OU=Staff" gives "Sales". Input with no "CN=" comes back unchanged.
        /// </summary>
        public static string FirstCN(string a_fullName)
        {
            int index1 = a_fullName.IndexOf("CN=");
            if (index1 != -1)
            {
                string str = a_fullName.Substring(index1 + "CN=".Length);
                int index2 = str.IndexOf(",");
                if (index2 != -1)
                    return str.Substring(0, index2);
                else
                    return str;

            }
            return a_fullName;
        }

        /// <summary>
        /// Requires a hyphen before the id, so a SID ending "-513" matches 513 but one ending
        /// "-1513" does not. An id of -1 or a null SID never matches.
        /// </summary>
        public bool MatchesActiveDirectoryPrimaryID(int a_id)
        {
            if (a_id == -1)
                return false;
            if (ObjectSID == null)
                return false;
            if (ObjectSID.EndsWith("-" + a_id))
                return true;
            return false;
        }

        public List<Group> ActiveDirectoryGroups { get; set; }
        public List<string> ActiveDirectoryGroupsIDs { get; set; }
        public Group PendingActiveDirectoryGroup { get; set; }

        public int ActiveDirectoryPrimaryID { get; set; }


        private int m_id = 0;
        /// <summary>
        /// Added is raised on every assignment, even when the value is unchanged. It fires after
        /// m_id is stored, and handlers receive null event args.
        /// </summary>
        public int ID
        {
            get
            {
                return m_id;
            }
            set
            {
                m_id = value;
                if (Added != null)
                    Added(this, null);
            }
        }

        private string m_name = "";
        public string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                // A value equal to the current one is skipped, so setting it again sends no
                // request.
                if (!m_name.Equals(value))
                {
                    m_name = value;
                    // The URL uses the current ID and DomainName. DomainName must not be null
                    // here, because Uri.EscapeDataString throws on null.
                    if(WriteChanges)
                        ChangeValue("https://127.0.0.1/groups/?method=PUT&group=" + ID + "&name=" + Uri.EscapeDataString(m_name) + "&domain=" + Uri.EscapeDataString(DomainName));
                }
            }
        }

        private string m_displayName = "";
        public string DisplayName
        {
            get
            {
                return m_displayName;
            }
            set
            {
                if (!m_displayName.Equals(value))
                {
                    m_displayName = value;
                    if (WriteChanges)
                        ChangeValue("https://127.0.0.1/groups/?method=PUT&group=" + ID + "&displayname=" + Uri.EscapeDataString(m_displayName) + "&domain=" + Uri.EscapeDataString(DomainName));
                }
            }
        }

        private bool m_error = false;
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
                if(m_error && Errored != null)
                    Errored(this, null);
            }
        }

        private int m_policy = 0;
        public int Policy
        {
            get
            {
                return m_policy;
            }
            set
            {
                // The integer is put into the URL as decimal text, without escaping.
                if (m_policy != value)
                {
                    m_policy = value;
                    if (WriteChanges)
                        ChangeValue("https://127.0.0.1/groups/?method=PUT&group=" + ID + "&policy=" + m_policy + "&domain=" + Uri.EscapeDataString(DomainName));
                }
            }
        }
        private int m_parent = 0;
        public int Parent
        {
            get
            {
                return m_parent;
            }
            set
            {
                if (m_parent != value)
                {
                    m_parent = value;
                    if (WriteChanges)
                        ChangeValue("https://127.0.0.1/groups/?method=PUT&group=" + ID + "&parent=" + m_parent + "&domain=" + Uri.EscapeDataString(DomainName));
                }
            }
        }

        public string PathName { get; set; }

        /// <summary>
        /// Name is used as the identity. UniqueIDSort and TypeSort expose the same values under
        /// separate names for sorting.
        /// </summary>
        public string UniqueID
        {
            get
            {
                return Name;
            }
        }

        public string UniqueIDSort
        {
            get
            {
                return UniqueID;
            }
        }

        public string Type
        {
            get
            {
                return "Group";
            }
        }

        public string TypeSort
        {
            get
            {
                return Type;
            }
        }
        public bool New { get; set; }

        public bool WriteChanges { get; set; }

        public bool ShowFullPath { get; set; }

        public DebugLog DebugLog { get; set; }


        /// <summary>
        /// ShowFullPath starts true, so ToString prefers PathName once it is set. WriteChanges
        /// starts false.
        /// </summary>
        public Group(DebugLog a_log)
        {
            DebugLog = a_log;
            ShowFullPath = true;
        }

        /// <summary>
        /// Logs the URL and then starts a download. No completion handler is attached, so this
        /// object never sees the result or any failure.
        /// </summary>
        private void ChangeValue(string a_url)
        {
            using (var client = new WebClient())
            {
                DebugLog.Add(DebugLog.Normal, "Group Change Value: " + a_url);
                client.DownloadDataAsync(new Uri(a_url));
            }
        }
        public event GroupAddedHandler Added;
        public event GroupErroredHandler Errored;


        public string DisplayNameSort
        {
            get
            {
                return DisplayName;
            }
        }

        /// <summary>
        /// The constant prefix places every group under one common leading string, and DisplayName
        /// orders groups among themselves.
        /// </summary>
        public string DisplayNameGroupsFirstSort
        {
            get
            {
                return "a_" + DisplayNameSort;
            }
        }

        public string NameSort
        {
            get
            {
                return Name;
            }
        }

        /// <summary>
        /// Returns the path only when ShowFullPath is on and PathName is set, and the display name
        /// otherwise.
        /// </summary>
        public override string ToString()
        {
            if (ShowFullPath && (PathName != null))
                return PathName;

            return DisplayName;
        }
    }
}
