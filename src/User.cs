/*
 * Represents one user record as a bindable object whose edits are mirrored to an HTTP service on
 * the local host. Property setters compare the new value with the stored one and, only while
 * WriteChanges is true, send a fire-and-forget PUT through ChangeValue. That request is built from
 * Username and the changed fields. The avatar, conversation history and media lists are fetched
 * asynchronously with WebClient, and their completion handlers fill Image or the shared lists
 * before raising ImageUpdated, HistoryLoaded or MediaLoaded. Delete methods send DELETE requests
 * and change the local lists only on success, while static validation rules and display and sort
 * properties serve the user interface.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.ComponentModel;

namespace DorriTor
{
    public class User : INotifyPropertyChanged
    {
        #region Events and notifications

        /// <summary>
        /// Bit values combined into Flags. Each is a distinct power of two, so several can be set
        /// at once; for example, Deleted plus PhoneVerified gives 1 + 16 = 17. The boolean
        /// properties further down test and toggle single bits.
        /// </summary>
        public const int FlagNone                 = 0;
        public const int FlagDeleted              = 1;
        public const int FlagPasswordExpired      = 2;
        public const int FlagEmailVerified        = 4;
        public const int FlagEmailIndexed         = 8;
        public const int FlagPhoneVerified       = 16;
        public const int FlagDomainAdmin         = 32;

        /// <summary>
        /// Values stored in Gender and sent to the server as a plain number; GenderString maps them
        /// to text.
        /// </summary>
        public const int GenderUnspecified        = 0;
        public const int GenderMale               = 1;
        public const int GenderFemale             = 2;
        public const int GenderOther              = 3;

        public delegate void HistoryLoadedHandler(object sender, EventArgs e);
        public delegate void MediaLoadedHandler(object sender, EventArgs e);
        public delegate void UserAddedHandler(object sender, EventArgs e);
        public delegate void UserErroredHandler(object sender, EventArgs e);
        public delegate void ImageUpdatedHandler(object sender, EventArgs e);
        public delegate void DeleteCompletedEventHandler(object sender, EventArgs e);

        /// <summary>
        /// All of these events are raised with null as the EventArgs argument, so handlers must not
        /// read it.
        /// </summary>
        public event HistoryLoadedHandler HistoryLoaded;
        public event MediaLoadedHandler MediaLoaded;
        public event UserAddedHandler Added;
        public event UserErroredHandler Errored;
        public event ImageUpdatedHandler ImageUpdated;

        #endregion

        /// <summary>
        /// Starts with WriteChanges off, so a caller can fill every property from server data
        /// without sending PUT requests, then turn it on for user edits. The three lists start
        /// empty rather than null.
        /// </summary>
        public User(DebugLog a_log)
        {
            DebugLog = a_log;
            WriteChanges = false;
            Conversations = new List<Conversation>();
            MediaItems = new List<MediaItem>();
            ActiveDirectoryGroups = new List<Group>();
        }

        #region Properties

        /// <summary>
        /// Filled by HistoryDownloaded and MediaDownloaded and shrunk by the delete callbacks once
        /// the server confirms.
        /// </summary>
        public List<Conversation> Conversations { get; set; }
        public List<MediaItem> MediaItems { get; set; }
        public bool HistoryRequested { get; set; }
        private bool m_new = false;
        private bool m_error = false;
        public bool WriteChanges { get; set; }
        public bool ImageRequested { get; set; }
        public bool AddedToList { get; set; }
        public bool ActiveDirectoryContact { get; set; }
        
        public bool ShowTextWhenSelected
        {
            get { return false; }
        }

        public bool IsExpandable
        {
            get { return true; }
        }

        /// <summary>
        /// Starts true because no image has been stored yet. The Image setter keeps it in step with
        /// whether m_image is null, and SetField raises PropertyChanged only on a real change.
        /// </summary>
        private bool m_hasNoImage = true;
        public bool HasNoImage
        {
            get { return m_hasNoImage; }
            set
            {
                SetField(ref m_hasNoImage, value, "HasNoImage");
            }
        }
        /// <summary>
        /// Upper-cased first character of DisplayNameSort; for example, LastName "lee" gives "L".
        /// Returns an empty string only when DisplayNameSort is empty.
        /// </summary>
        public string FirstLetter
        {
            get
            {
                if (DisplayNameSort.Length > 0)
                {
                    return DisplayNameSort.Substring(0, 1).ToUpper();
                }
                return "";
            }
        }
        public string Username { get; set; }
        public string Email { get; set; }
        public string UPN { get; set; }
        public string AvatarHash { get; set; }
        public string HistoryError { get; set; }
        public string MediaError { get; set; }
        public string AltName { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime DateOfBirth { get; set; }
        public DebugLog DebugLog { get; set; }
        public Domain Domain { get; set; }
        public List<Group> ActiveDirectoryGroups { get; set; }
        public Group PendingActiveDirectoryGroup { get; set; }
        public int ActiveDirectoryPrimaryID { get; set; }
        /// <summary>
        /// Joins the DisplayName of each group with ", ", adding the separator before every name
        /// except the first. Groups Staff and Admins give "Staff, Admins", and an empty group list
        /// gives an empty string.
        /// </summary>
        public string ActiveDirectoryGroupsString
        {
            get
            {
                string strGroups = "";
                foreach(Group group in ActiveDirectoryGroups)
                {
                    if (strGroups.Length > 0) strGroups += ", ";
                    strGroups += group.DisplayName;
                }
                return strGroups;
            }
        }

        public string ActiveDirectoryGroupsStringSort
        {
            get
            {
                return ActiveDirectoryGroupsString;
            }
        }


        /// <summary>
        /// Issues the URL as a GET with no completion handler, so the outcome of the update is not
        /// observed here. Before logging, everything from "&amp;newpassword=" onward is replaced by
        /// a masked marker. Because the Password setter puts that parameter last, only the password
        /// is hidden: "...&amp;newpassword=secret" is logged as "...&amp;newpassword=***".
        /// </summary>
        void ChangeValue(string a_url)
        {
            using (WebClient client = new WebClient())
            {
                string logUrl = a_url;
                int passwordIndex = logUrl.IndexOf("&newpassword=");
                if (passwordIndex >= 0) logUrl = logUrl.Substring(0, passwordIndex) + "&newpassword=***";
                DebugLog.Add(DorriTor.DebugLog.Normal,    "User Change Value: " + logUrl);
                client.DownloadDataAsync(new Uri(a_url));
            }
        }

        private int m_flags = 0;
        /// <summary>
        /// The whole integer is sent on each change, so toggling one bit through PhoneVerified,
        /// Deleted or the other flag properties reports the current state of every bit. Assigning
        /// the value already held sends nothing.
        /// </summary>
        public int Flags
        {
            get
            {
                return m_flags;
            }
            set
            {
                if (value != m_flags)
                {
                    m_flags = value;
                    if (WriteChanges)
                    {
                        ChangeValue("https://127.0.0.1/users/?method=PUT&im=" + System.Uri.EscapeDataString(Username) + "&flags=" + m_flags);
                    }
                }
            }
        }


        private string m_firstname = "";
        /// <summary>
        /// Each of the three name setters sends first, middle and last name together, so the server
        /// receives the full current name whichever part changed. Assigning a string equal to the
        /// current one sends nothing.
        /// </summary>
        public string FirstName
        {
            get
            {
                return m_firstname;
            }
            set
            {
                if (m_firstname.Equals(value) == false)
                {
                    m_firstname = value;
                    if (WriteChanges)
                    {
                        ChangeValue("https://127.0.0.1/users/?method=PUT&im=" + System.Uri.EscapeDataString(Username) + "&firstname=" + System.Uri.EscapeDataString(m_firstname) + "&middlename=" + System.Uri.EscapeDataString(m_middlename) + "&lastname=" + System.Uri.EscapeDataString(m_lastname));
                    }
                }
            }
        }

        private string m_middlename = "";
        public string MiddleName
        {
            get
            {
                return m_middlename;
            }
            set
            {
                if (m_middlename.Equals(value) == false)
                {
                    m_middlename = value;
                    if (WriteChanges)
                    {
                        ChangeValue("https://127.0.0.1/users/?method=PUT&im=" + System.Uri.EscapeDataString(Username) + "&firstname=" + System.Uri.EscapeDataString(m_firstname) + "&middlename=" + System.Uri.EscapeDataString(m_middlename) + "&lastname=" + System.Uri.EscapeDataString(m_lastname));
                    }
                }
            }
        }

        private string m_lastname = "";
        public string LastName
        {
            get
            {
                return m_lastname;
            }
            set
            {
                if (m_lastname.Equals(value) == false)
                {
                    m_lastname = value;
                    if (WriteChanges)
                    {
                        ChangeValue("https://127.0.0.1/users/?method=PUT&im=" + System.Uri.EscapeDataString(Username) + "&firstname=" + System.Uri.EscapeDataString(m_firstname) + "&middlename=" + System.Uri.EscapeDataString(m_middlename) + "&lastname=" + System.Uri.EscapeDataString(m_lastname));
                    }
                }
            }
        }

        private string m_phone = "";
        public string Phone
        {
            get
            {
                return m_phone;
            }
            set
            {
                if (m_phone.Equals(value) == false)
                {
                    m_phone = value;
                    if (WriteChanges)
                    {
                        ChangeValue("https://127.0.0.1/users/?method=PUT&im=" + System.Uri.EscapeDataString(Username) + "&phone=" + System.Uri.EscapeDataString(m_phone));
                    }
                }
            }
        }

        private int m_gender = 0;
        public int Gender
        {
            get
            {
                return m_gender;
            }
            set
            {
                if (m_gender != value)
                {
                    m_gender = value;
                    if (WriteChanges)
                    {
                        ChangeValue("https://127.0.0.1/users/?method=PUT&im=" + System.Uri.EscapeDataString(Username) + "&gender=" + m_gender);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for any value outside 0 to 3, for example Gender 7.
        /// </summary>
        public string GenderString
        {
            get
            {
                switch (m_gender)
                {
                    case GenderUnspecified: return "Unspecified";
                    case GenderMale:        return "Male";
                    case GenderFemale:      return "Female";
                    case GenderOther:       return "Other";
                }
                return null;
            }
        }

        private int m_policy = 0;
        /// <summary>
        /// Same compare-then-PUT pattern as Gender. Group and Country below follow it too, and
        /// Country escapes its text value.
        /// </summary>
        public int Policy
        {
            get
            {
                return m_policy;
            }
            set
            {
                if (m_policy != value)
                {
                    m_policy = value;
                    if (WriteChanges)
                    {
                        ChangeValue("https://127.0.0.1/users/?method=PUT&im=" + System.Uri.EscapeDataString(Username) + "&policy=" + m_policy);
                    }
                }
            }
        }

        private int m_group = 0;
        public int Group
        {
            get
            {
                return m_group;
            }
            set
            {
                if (m_group != value)
                {
                    m_group = value;
                    if (WriteChanges)
                    {
                        ChangeValue("https://127.0.0.1/users/?method=PUT&im=" + System.Uri.EscapeDataString(Username) + "&group=" + m_group);
                    }
                }
            }
        }

        /// <summary>
        /// GroupString and PolicyString are plain text set by callers and are not derived from
        /// Group or Policy here. Their Sort variants just return them as column sort keys.
        /// </summary>
        public string GroupString { get; set; }
        public string GroupStringSort
        {
            get
            {
                return GroupString;
            }
        }

        public string PolicyString { get; set; }
        public string PolicyStringSort
        {
            get
            {
                return PolicyString;
            }
        }


        private string m_country = "";
        public string Country
        {
            get
            {
                return m_country;
            }
            set
            {
                if (m_country.Equals(value) == false)
                {
                    m_country = value;
                    if (WriteChanges)
                    {
                        ChangeValue("https://127.0.0.1/users/?method=PUT&im=" + System.Uri.EscapeDataString(Username) + "&country=" + System.Uri.EscapeDataString(m_country));
                    }
                }
            }
        }

        /// <summary>
        /// Always returns ten bullet characters, so the real password is never displayed; the
        /// Password setter recognises this placeholder.
        /// </summary>
        public string PasswordString
        {
            get
            {
                return "●●●●●●●●●●";
            }
        }

        private string m_password = "";
        /// <summary>
        /// Any value starting with "●" is ignored, so when a bound field hands back the
        /// PasswordString placeholder unchanged, the stored password stays as it is. Unlike the
        /// other setters, there is no comparison with the old value. Any other string is stored
        /// and, with WriteChanges on, sent again even if it matches. The password is placed last in
        /// the URL, which is what lets ChangeValue mask it in the log.
        /// </summary>
        public string Password
        {
            get
            {
                return m_password;
            }
            set
            {
                if (value.StartsWith("●")) return;
                m_password = value;
                if (WriteChanges)
                {
                    ChangeValue("https://127.0.0.1/users/?method=PUT&im=" + System.Uri.EscapeDataString(Username) + "&newpassword=" + System.Uri.EscapeDataString(m_password));
                }
            }
        }

        /// <summary>
        /// Each flag property reads one bit and sets or clears it through the Flags setter, so a
        /// change here also triggers the Flags PUT. For example, with Flags 17, setting
        /// PhoneVerified to false gives 17 &amp; ~16 = 1.
        /// </summary>
        public bool PhoneVerified
        {
            get { return (Flags & User.FlagPhoneVerified) == User.FlagPhoneVerified; }
            set
            {
                if (value) Flags |= User.FlagPhoneVerified; else Flags &= ~User.FlagPhoneVerified;
            }
        }

        public bool PasswordExpired
        {
            get { return (Flags & User.FlagPasswordExpired) == User.FlagPasswordExpired; }
            set
            {
                if (value) Flags |= User.FlagPasswordExpired; else Flags &= ~User.FlagPasswordExpired;
            }
        }
        public bool Deleted
        {
            get { return (Flags & User.FlagDeleted) == User.FlagDeleted; }
            set
            {
                if (value) Flags |= User.FlagDeleted; else Flags &= ~User.FlagDeleted;
            }
        }

        public bool DomainAdministrator
        {
            get { return (Flags & FlagDomainAdmin) == FlagDomainAdmin; }
            set
            {
                if (value) Flags |= FlagDomainAdmin; else Flags &= ~FlagDomainAdmin;
            }
        }
        /// <summary>
        /// Derived only from the Deleted bit: "Disabled" when it is set, otherwise "Enabled".
        /// </summary>
        public string Status
        {
            get
            {
                if (Deleted) return "Disabled";
                return "Enabled";
            }
        }



        /// <summary>
        /// Runs at most once per object unless ImageRequested is reset. The flag is set before the
        /// hash check, so a user with no AvatarHash on the first call is not fetched later even if
        /// a hash arrives. The hash is passed in the URL, and ImageDownloaded receives the bytes.
        /// </summary>
        public void ImageRequest()
        {
            if (ImageRequested) return;
            ImageRequested = true;

            if (AvatarHash == null || AvatarHash.Length == 0) return;
            using (WebClient client = new WebClient())
            {
                string strURL = "https://127.0.0.1/avatars/?im=" + System.Uri.EscapeDataString(Username) + "&hash=" + AvatarHash;
                DebugLog.Add(DorriTor.DebugLog.Normal, "User Image Request: " + strURL);
                client.DownloadDataCompleted += ImageDownloaded;
                client.DownloadDataAsync(new Uri(strURL));
            }
        }
        /// <summary>
        /// Stores the downloaded bytes with WriteChanges switched off, so the Image setter does not
        /// upload the same avatar back. It then restores the previous setting and raises
        /// ImageUpdated.
        /// </summary>
        void ImageDownloaded(object sender, DownloadDataCompletedEventArgs e)
        {
            try
            {
                // e.Result throws if the download failed. The exception is logged below,
                // WriteChanges is left as it was and ImageUpdated is not raised.
                byte[] result = e.Result;
                bool previousWriteChanges = WriteChanges;
                WriteChanges = false;
                Image = result;
                WriteChanges = previousWriteChanges;
                if (ImageUpdated != null) ImageUpdated(this, null);
                DebugLog.Add(DorriTor.DebugLog.Normal, "User Image Request Success: " + Image.Length + " bytes.");
            }
            catch (Exception ex) { DebugLog.Add(DorriTor.DebugLog.Error, "User Image Request Exception: " + ex); }
        }

        private byte[] m_image = null;



        public static bool Validate(string a_username)
        {
            int usernameMax = 255;
            if (a_username == null) return false;
            if (a_username.Length > usernameMax) return false;
            if (a_username.Length == 0) return false;

            // Encoding to ASCII replaces each non-ASCII character with "?", so the round trip
            // differs from the input whenever it contains one. This also limits the IsLetter and
            // IsDigit tests below to plain ASCII letters and digits.
            string asciiString = Encoding.ASCII.GetString(Encoding.ASCII.GetBytes(a_username));
            if (!asciiString.Equals(a_username)) return false;



            bool bGood = true;
            bool bAt = false;
            for (int i = 0; i < a_username.Length; i++)
            {
                char c = a_username[i];
                if(char.IsLetter(c) ||
                    char.IsDigit(c) ||
                    c == '-' ||
                    c == '+' ||
                    c == '_')
                {
                }
                else if(c == '.')
                {
                    // Rejects only the pair "..". A single dot passes this check anywhere,
                    // including first or last, where the start and end rules after the loop reject
                    // it.
                    if (i + 1 < a_username.Length)
                    {
                        if (a_username[i + 1] == '.')
                        {
                            bGood = false;
                            break;
                        }
                    }
                }
                else if (c == '@')
                {
                    // A second @ ends the scan at once. The character after the @ must be a letter
                    // or digit, so "a@.b" and "a@-b" fail. An @ in the last position skips this
                    // check but then fails the final-letter rule.
                    if (bAt == true)
                    {
                        bGood = false;
                        break;
                    }
                    bAt = true;
                    if(i + 1 < a_username.Length)
                    {
                        if(char.IsLetterOrDigit(a_username[i + 1]) == false)
                        {
                            bGood = false;
                            break;
                        }
                    }
                }
                else
                {
                    bGood = false;
                    break;
                }
            }
            // These checks run after the loop, even after a break. Reading a_username[0] cannot go
            // out of range because empty input returned earlier.
            if (bAt == false) bGood = false;
            if(char.IsLetter(a_username[0]) == false && a_username[0] != '+')
            {
                bGood = false;
            }

            if (bAt == true)
            {
                if (char.IsLetter(a_username[a_username.Length -1]) == false)
                {
                    bGood = false;
                }
            }

            if (bGood == false) return false;

            return true;
        }

        public bool ValidUsername()
        {

            return Validate(Username);
        }

        /// <summary>
        /// An empty password counts as valid. Otherwise the length must be 8 to 63 characters: 7 or
        /// 64 characters fail, while 63 passes.
        /// </summary>
        public bool ValidPassword()
        {
            if (Password.Length != 0)
            {
                const int min = 8;
                const int max = 63;
                if (Password.Length < min) return false;
                if (Password.Length >= (max + 1)) return false;
            }
            return true;
        }

        /// <summary>
        /// Assigning false raises Added on every assignment, even if the value was already false;
        /// assigning true raises nothing.
        /// </summary>
        public bool New
        {
            get { return m_new; }
            set
            {
                m_new = value;
                if (m_new == false)
                {
                    if (Added != null) Added(this, null);
                }
            }
        }
        /// <summary>
        /// Assigning true raises Errored on every assignment; assigning false only clears the
        /// field.
        /// </summary>
        public bool Error
        {
            get { return m_error; }
            set
            {
                m_error = value;
                if (m_error == true)
                {
                    if (Errored != null) Errored(this, null);
                }
            }
        }

        /// <summary>
        /// Reading calls ImageRequest, so the first read returns the current bytes, usually null,
        /// and the avatar arrives later through ImageDownloaded and ImageUpdated. SetField compares
        /// byte arrays by reference, so a new array with identical content still counts as a change
        /// and raises PropertyChanged.
        /// </summary>
        public byte[] Image
        {
            get {
                ImageRequest();
                return m_image;
            }
            set {
                SetField(ref m_image, value, "Image");
                if (m_image == null)
                {
                    HasNoImage = true;
                }
                else
                {
                    HasNoImage = false;
                }

                // With WriteChanges on, the bytes are hashed with SHA-1 into 40 lower-case hex
                // characters and compared with AvatarHash. Only a different hash is uploaded, as
                // base64 in the query string. AvatarHash is updated first, so assigning the same
                // bytes again sends nothing.
                if (WriteChanges)
                {
                    // Generate hash to see if anything changed
                    SHA1 sha1 = System.Security.Cryptography.SHA1.Create();
                    byte[] hash = sha1.ComputeHash(m_image);
                    string str = BitConverter.ToString(hash).Replace("-", "").ToLower();
                    if (str.Equals(AvatarHash) == false)
                    {
                        AvatarHash = str;
                        string base64 = Convert.ToBase64String(m_image);
                        ChangeValue("https://127.0.0.1/users/?method=PUT&im=" + System.Uri.EscapeDataString(Username) + "&avatar=" + System.Uri.EscapeDataString(base64));
                    }
                }
            }
        }
        #endregion

        #region History Request

        /// <summary>
        /// When history was already requested and a_cacheAllowed is true, HistoryLoaded is raised
        /// at once over the existing Conversations without a new download. HistoryRequested is set
        /// when the request starts, not when it finishes, so this path can run while the first
        /// download is still pending. Otherwise the list is cleared before the new request so
        /// results do not pile up.
        /// </summary>
        public void RequestHistory(bool a_cacheAllowed)
        {
            if (HistoryRequested)
            {
                if (a_cacheAllowed)
                {
                    if (HistoryLoaded != null)
                    {
                        HistoryLoaded(this, null);
                    }
                    return;
                }
            }

            Conversations.Clear();

            HistoryRequested = true;
            using (WebClient client = new WebClient())
            {
                Uri url = new System.Uri("https://127.0.0.1/history/?im=" + System.Uri.EscapeDataString(Username));
                DebugLog.Add(DorriTor.DebugLog.Normal, "History Request: " + url);
                client.DownloadDataCompleted += HistoryDownloaded;
                client.DownloadDataAsync(url);
            }
        }
        /// <summary>
        /// Expects a response element with conversation children carrying id, medium, account, name
        /// and type attributes, and week children carrying year and week. A missing attribute or
        /// non-numeric value throws into the catch, and conversations added before the failure stay
        /// in the list. Both paths raise HistoryLoaded, so listeners tell success from failure by
        /// whether HistoryError is null.
        /// </summary>
        void HistoryDownloaded(object sender, DownloadDataCompletedEventArgs e)
        {
            try
            {
                System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
                string xml = encoding.GetString(e.Result);

                XmlDocument doc = new XmlDocument();
                // With no resolver, external entities and DTDs referenced by the response are not
                // fetched.
                doc.XmlResolver = null;
                doc.LoadXml(xml);

                XmlNodeList xnlConversations = doc.SelectNodes("/response/conversation");
                foreach (XmlNode xnData in xnlConversations)
                {
                    string ID = xnData.Attributes["id"].Value;
                    string medium = xnData.Attributes["medium"].Value;
                    string account = xnData.Attributes["account"].Value;
                    string name = xnData.Attributes["name"].Value;
                    string type = xnData.Attributes["type"].Value;
                    // Only the exact lower-case type "group" marks a group conversation.
                    bool isGroup = (type != null && type.Equals("group")) ? true : false;

                    string firstname = null;
                    string lastname = null;
                    byte[] image = null;
                    // When a Domain is set, the conversation name is looked up as an address so
                    // the other user's names and image can be copied. Reading u.Image starts that
                    // user's own avatar download if it has not run yet, so image may still be null
                    // here.
                    if (Domain != null)
                    {
                        User u = Domain.UserFromAddress(name);
                        if (u != null)
                        {
                            firstname = u.FirstName;
                            lastname = u.LastName;
                            image = u.Image;
                        }
                    }

                    Conversation c = new Conversation(DebugLog) { ID = ID, Medium = medium, Account = account, Name = name, Image = image, FirstName = firstname, LastName = lastname, IsGroup = isGroup, Type = type, User = this };

                    XmlNodeList xnlWeeks = xnData.SelectNodes("week");
                    foreach (XmlNode xnWeek in xnlWeeks)
                    {
                        int year = Convert.ToInt32(xnWeek.Attributes["year"].Value);
                        int week = Convert.ToInt32(xnWeek.Attributes["week"].Value);
                        c.AddWeek(week, year);
                    }
                    Conversations.Add(c);
                }

                DebugLog.Add(DorriTor.DebugLog.Normal, "History Response: " + Conversations.Count + " conversations.");
                HistoryError = null;
                if (HistoryLoaded != null)
                {
                    HistoryLoaded(this, null);
                }
            }
            catch (Exception ex)
            {
                DebugLog.Add(DorriTor.DebugLog.Error, "History Exception: " + ex);
                HistoryError = "Error loading history.";
                if (HistoryLoaded != null)
                {
                    HistoryLoaded(this, null);
                }
            }
        }
        #endregion

        #region Media Request

        /// <summary>
        /// Unlike RequestHistory, there is no cache flag: each call clears MediaItems and downloads
        /// again.
        /// </summary>
        public void RequestMedia()
        {
            MediaItems.Clear();

            using (WebClient client = new WebClient())
            {
                Uri url = new System.Uri("https://127.0.0.1/media/?im=" + System.Uri.EscapeDataString(Username));
                DebugLog.Add(DorriTor.DebugLog.Normal, "Media Request: " + url);
                client.DownloadDataCompleted += MediaDownloaded;
                client.DownloadDataAsync(url);
            }
        }
        /// <summary>
        /// Expects media elements with an m attribute and createdAt, name, thumbnail and size
        /// children. Any missing node or non-numeric value throws into the catch, which sets
        /// MediaError, and MediaLoaded is raised either way.
        /// </summary>
        void MediaDownloaded(object sender, DownloadDataCompletedEventArgs e)
        {
            try
            {
                System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
                string xml = encoding.GetString(e.Result);

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xml);

                XmlNodeList xnlMedia = doc.SelectNodes("/response/media");
                foreach (XmlNode xnData in xnlMedia)
                {
                    string ID = xnData.Attributes["m"].Value;
                    long date = Convert.ToInt64(xnData.SelectSingleNode("createdAt").InnerText);
                    string fileName = xnData.SelectSingleNode("name").InnerText;
                    string thumbnailURL = xnData.SelectSingleNode("thumbnail").InnerText;
                    string size = Utilities.FileSizePrint(Convert.ToInt64(xnData.SelectSingleNode("size").InnerText));

                    // The thumbnail value is appended to the media endpoint to form the full URL
                    // the view loads.
                    thumbnailURL = "https://127.0.0.1/media/?m=" + thumbnailURL;

                    // createdAt counts seconds since 1 January 1970 in UTC. For example, 86400
                    // gives 2 January 1970 00:00 UTC, which is then shifted into the local time
                    // zone.
                    DateTime createdAt = new DateTime(1970, 1, 1);
                    createdAt = createdAt.AddSeconds(date);

                    // Convert GMT to local
                   createdAt = TimeZoneInfo.ConvertTime(createdAt, TimeZoneInfo.Utc, TimeZoneInfo.Local);
                        
                    // Items from today show only their time and older ones only their date, both
                    // in the current culture's short formats.
                    string strDate = createdAt.ToShortDateString();
                    if (strDate.Equals(DateTime.Today.ToShortDateString()))
                    {
                        strDate = createdAt.ToShortTimeString();
                    }


                    MediaItem mi = new MediaItem() { Filename = fileName, Size = size, Date = strDate, Thumbnail = thumbnailURL, ID = ID };

                    MediaItems.Add(mi);
                }

                DebugLog.Add(DorriTor.DebugLog.Normal, "Media Response: " + MediaItems.Count + " conversations.");
                MediaError = null;
                if (MediaLoaded != null)
                {
                    MediaLoaded(this, null);
                }
            }
            catch (Exception ex)
            {
                DebugLog.Add(DorriTor.DebugLog.Error, "Media Exception: " + ex);
                MediaError = "Error loading media.";
                if (MediaLoaded != null)
                {
                    MediaLoaded(this, null);
                }
            }
        }
        #endregion


        #region DeleteAllConversations

        /// <summary>
        /// Sends an HTTP DELETE with an empty body. On success the local Conversations list is
        /// cleared; on error or cancellation it is left as is and the error is logged. a_handler is
        /// invoked in both cases with null event args, and it is called without a null check, so
        /// callers must pass one.
        /// </summary>
        public void DeleteAllConversations(DeleteCompletedEventHandler a_handler)
        {
            using (WebClient client = new WebClient())
            {
                Uri url = new System.Uri("https://127.0.0.1/history/?im=" + System.Uri.EscapeDataString(Username));
                DebugLog.Add(DorriTor.DebugLog.Normal, "History Conversations Delete Request: " + url);
                client.UploadDataCompleted += (sender, e) =>
                {
                    if (e.Error == null && !e.Cancelled)
                    {
                        Conversations.Clear();
                    }
                    else
                    {
                        DebugLog.Add(DorriTor.DebugLog.Error, "History Conversations Delete Error (" + url + "): " + e.Error);
                    }

                    a_handler(this, null);
                };
                
                client.UploadDataAsync(url, "DELETE", new System.Text.UTF8Encoding().GetBytes(""));

                
            }
        }
        #endregion

        #region DeleteConversation

        /// <summary>
        /// Same flow as DeleteAllConversations, but for one conversation identified by its ID. Only
        /// on success is that object removed from Conversations.
        /// </summary>
        public void DeleteConversation(Conversation a_conversation, DeleteCompletedEventHandler a_handler)
        {
            using (WebClient client = new WebClient())
            {
                Uri url = new System.Uri("https://127.0.0.1/history/?im=" + System.Uri.EscapeDataString(Username) + "&conversation=" + System.Uri.EscapeDataString(a_conversation.ID));
                DebugLog.Add(DorriTor.DebugLog.Normal, "History Conversation Delete Request: " + url);

                client.UploadDataCompleted += (sender, e) =>
                {
                    if (e.Error == null && !e.Cancelled)
                    {
                        Conversations.Remove(a_conversation);
                    }
                    else
                    {
                        DebugLog.Add(DorriTor.DebugLog.Error, "History Conversation Delete Error (" + url + "): " + e.Error);
                    }

                    a_handler(this, null);
                };


                client.UploadDataAsync(url, "DELETE", new System.Text.UTF8Encoding().GetBytes(""));


            }
        }
        #endregion



        #region DeleteMediaItem

        /// <summary>
        /// Same flow for one media item identified by its ID, which is removed from MediaItems only
        /// on success.
        /// </summary>
        public void DeleteMediaItem(MediaItem a_mediaItem, DeleteCompletedEventHandler a_handler)
        {
            using (WebClient client = new WebClient())
            {
                Uri url = new System.Uri("https://127.0.0.1/media/?im=" + System.Uri.EscapeDataString(Username) + "&m=" + System.Uri.EscapeDataString(a_mediaItem.ID));
                DebugLog.Add(DorriTor.DebugLog.Normal, "History Media Delete Request: " + url);

                client.UploadDataCompleted += (sender, e) =>
                {
                    if (e.Error == null && !e.Cancelled)
                    {
                        MediaItems.Remove(a_mediaItem);
                    }
                    else
                    {
                        DebugLog.Add(DorriTor.DebugLog.Error, "History Media Delete Error (" + url + "): " + e.Error);
                    }

                    a_handler(this, null);
                };


                client.UploadDataAsync(url, "DELETE", new System.Text.UTF8Encoding().GetBytes(""));


            }
        }
        #endregion




        /// <summary>
        /// Falls back in order: first and last name when both are non-empty ("Ann Lee"), then the
        /// first name alone, then Username, then "New User". A last name alone is not used here,
        /// though DisplayNameSort uses it.
        /// </summary>
        public override string ToString()
        {
            if (FirstName != null && LastName != null && FirstName.Length > 0 && LastName.Length > 0)
            {
                return FirstName + " " + LastName;
            }
            if (FirstName != null && FirstName.Length > 0)
            {
                return FirstName;
            }
            if (Username != null && Username.Length > 0)
            {
                return Username;
            }
            return "New User";
        }


        /// <summary>
        /// This and the other Sort properties return the plain value so each list column can bind
        /// its own sort key.
        /// </summary>
        public string UsernameSort
        {
            get
            {
                return Username;
            }
        }

        public string FirstNameSort
        {
            get
            {
                return FirstName;
            }
        }

        public string LastNameSort
        {
            get
            {
                return LastName;
            }
        }

        public DateTime CreatedAtSort
        {
            get
            {
                return CreatedAt;
            }
        }

        public string StatusSort
        {
            get
            {
                return Status;
            }
        }

        /// <summary>
        /// Username doubles as the unique key for this user.
        /// </summary>
        public string UniqueID
        {
            get
            {
                return Username;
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
                return "User";
            }
        }

        public string TypeSort
        {
            get
            {
                return Type;
            }
        }

        public string DisplayName
        {
            get
            {
                return ToString();
            }
        }

        /// <summary>
        /// Puts the last name first for sorting: Ann Lee gives "Lee Ann", a last name alone gives
        /// "Lee", and otherwise the ToString fallback is used.
        /// </summary>
        public string DisplayNameSort
        {
            get
            {
                if(LastName != null && LastName.Length > 0)
                {
                    if (FirstName != null && FirstName.Length > 0)
                    {
                        return LastName + " " + FirstName;
                    }
                    return LastName;
                }
                return DisplayName;
            }
        }

        /// <summary>
        /// The "b_" prefix makes users sort after any keys beginning with "a_" in a mixed list.
        /// </summary>
        public string DisplayNameGroupsFirstSort
        {
            get
            {
                return "b_" + DisplayNameSort;
            }
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Copies the handler to a local before the null check, so a subscriber removed on another
        /// thread between the check and the call cannot leave a null to invoke.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Returns false and raises nothing when the values are equal under the type's default
        /// comparer. Otherwise it stores the value, raises PropertyChanged with the given name and
        /// returns true.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        #endregion
    }
}
