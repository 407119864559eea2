/*
 * Holds one domain's users, groups and policies in memory, loads them as XML from a local web
 * service over HTTPS, and sends edits back to it. The constructor starts three asynchronous
 * downloads. Each completion handler parses its list and clears its own Loading flag, and once all
 * three flags are clear the handler runs UsersAndPoliciesAndGroupsUpdated to rebuild the derived
 * fields. The add and delete methods post form data or query-string requests, and on a good
 * response they change the lists and run the same rebuild. Policy changes cascade down the group
 * tree, so members that shared their parent's policy move with it. Each rebuild ends by notifying
 * the owning Server.
 */
using System.Net;
using System.Text;
using System.Windows;
using System.Collections.Generic;

namespace DorriTor
{
	/// <summary>
	/// The objects in Users, Groups and Policies carry derived fields (PathName, PolicyString,
	/// GroupString, and each policy's Users and Groups lists). These are only current after
	/// UsersAndPoliciesAndGroupsUpdated has run over the present list contents.
	/// </summary>
	public class Domain
	{
		/// <summary>
		/// The owner supplies the DebugLog and the ActiveDirectoryManaged flag, and receives
		/// DomainInformationUpdated calls after every rebuild.
		/// </summary>
		Server	m_server;
		/// <summary>
		/// The CompanyName setter calls Equals on this value, so it is expected to be non-null.
		/// </summary>
		string	m_companyName;

		public	Domain(Server a_server, string a_domainName, string a_company, int a_policyID, System.DateTime a_created, Config a_ldapConfig, byte[] a_aesKey, byte[] a_hmacKey)
		{
			m_server = a_server;
			// DebugLog is taken from the server before anything else, so the ActiveDirectory
			// object and the request methods below have a log to write to.
			DebugLog = m_server.DebugLog;

			DomainName = a_domainName;
			Policy = a_policyID;
			m_companyName = a_company;
			// Stored as text in the current culture's long date format, not as a DateTime.
			DateCreated = a_created.ToLongDateString();

			// The LDAP config and both keys are passed straight through, together with this
			// domain's name.
			ActiveDirectory = new ActiveDirectory(a_ldapConfig, DebugLog, DomainName, a_aesKey, a_hmacKey);

			// The lists must exist before the requests start, because the completion handlers add
			// straight into them.
			Users = new List<User>();
			Groups = new List<Group>();
			Policies = new List<Policy>();
			// All three flags are set before any request starts. If they started false, the first
			// response to arrive would find Loaded true and rebuild while the other two lists were
			// still empty.
			LoadingGroups = true;
			LoadingUsers = true;
			LoadingPolicies = true;

			// The three requests run asynchronously and may finish in any order. Results arrive
			// only through the completion handlers.
			RequestUsers();
			RequestGroups();
			RequestPolicies();
		}

		/// <summary>
		/// Fetches the group list for this domain. The domain name is escaped as a query value, and
		/// GroupsDownloaded handles the reply.
		/// </summary>
		void	RequestGroups()
		{
			using (WebClient l_client = new WebClient())
			{
				string			l_url = "https://127.0.0.1/groups/?domain=" + System.Uri.EscapeDataString(DomainName);
				System.Uri		l_uri = new System.Uri(l_url);

				DebugLog.Add(DorriTor.DebugLog.Normal, "Group Request: " + l_uri);
				l_client.DownloadDataCompleted += new DownloadDataCompletedEventHandler(GroupsDownloaded);
				l_client.DownloadDataAsync(l_uri);
			}
		}

		/// <summary>
		/// Fetches the policy list for this domain. PoliciesDownloaded handles the reply.
		/// </summary>
		void	RequestPolicies()
		{
			using (WebClient l_client = new WebClient())
			{
				string			l_url = "https://127.0.0.1/policies/?domain=" + System.Uri.EscapeDataString(DomainName);
				System.Uri		l_uri = new System.Uri(l_url);

				DebugLog.Add(DorriTor.DebugLog.Normal, "Policy Request: " + l_uri);
				l_client.DownloadDataCompleted += new DownloadDataCompletedEventHandler(PoliciesDownloaded);
				l_client.DownloadDataAsync(l_uri);
			}
		}

		/// <summary>
		/// Fetches the user list for this domain. UsersDownloaded handles the reply.
		/// </summary>
		void	RequestUsers()
		{
			using (WebClient l_client = new WebClient())
			{
				string			l_url = "https://127.0.0.1/users/?domain=" + System.Uri.EscapeDataString(DomainName);
				System.Uri		l_uri = new System.Uri(l_url);

				DebugLog.Add(DorriTor.DebugLog.Normal, "User Request: " + l_uri);
                l_client.DownloadDataCompleted += new DownloadDataCompletedEventHandler(UsersDownloaded);
				l_client.DownloadDataAsync(l_uri);
			}
		}

		/// <summary>
		/// Reads the id attribute and the name, displayname, parent and policy child elements. A
		/// missing element or a non-numeric value throws out to the caller, and the group is not
		/// added. Parent 0 means top level, as PathNameForGroup treats it.
		/// </summary>
		public	void	AddGroupFromXML(System.Xml.XmlNode a_group)
		{
			int			l_id = System.Convert.ToInt32(a_group.Attributes["id"].Value);
			string		l_name = (a_group.SelectSingleNode("name")).InnerText;
			string		l_displayname = (a_group.SelectSingleNode("displayname")).InnerText;
			int			l_parentID = System.Convert.ToInt32((a_group.SelectSingleNode("parent")).InnerText);
			int			l_policyID = System.Convert.ToInt32((a_group.SelectSingleNode("policy")).InnerText);

			// WriteChanges comes last in the initializer, so it is only switched on after the
			// loaded values have been assigned.
			Groups.Add(new Group(DebugLog) { ID = l_id, Name = l_name, DisplayName = l_displayname, Policy = l_policyID, Parent = l_parentID, DomainName = DomainName, WriteChanges = true });
		}

		void	GroupsDownloaded(object sender, DownloadDataCompletedEventArgs e)
		{
			// Reading e.Result throws when the request failed. That, bad XML, or one bad group
			// element ends the loop, and groups added before the failure stay in the list.
			try
			{
				string l_responseString = System.Text.Encoding.UTF8.GetString(e.Result);
				System.Xml.XmlDocument l_xml = new System.Xml.XmlDocument();
				l_xml.LoadXml(l_responseString);

				// Selects only group elements directly under the root response element.
				System.Xml.XmlNodeList l_elements = l_xml.SelectNodes("/response/group");
				foreach (System.Xml.XmlNode l_node in l_elements)
				{
					AddGroupFromXML(l_node);
				}

				DebugLog.Add(DorriTor.DebugLog.Normal, "Group Response: " + Groups.Count + " groups.");
			}
			catch (System.Exception l_exception)
			{
				DebugLog.Add(DorriTor.DebugLog.Error, "Group Exception: " + l_exception);
			}

			// The flag is cleared on failure too, so Loaded can still become true and the other
			// lists still get their rebuild.
			LoadingGroups = false;
			if (Loaded)
			{
				UsersAndPoliciesAndGroupsUpdated();
			}
		}

		void	PoliciesDownloaded(object sender, DownloadDataCompletedEventArgs e)
		{
			try
			{
				string l_responseString = System.Text.Encoding.UTF8.GetString(e.Result);
				System.Xml.XmlDocument l_xml = new System.Xml.XmlDocument();
				l_xml.LoadXml(l_responseString);

				// Each policy's data element holds UTF-8 text encoded as base64. AddPolicy writes
				// it in the same form.
				System.Xml.XmlNodeList l_elements = l_xml.SelectNodes("/response/policy");
				foreach (System.Xml.XmlNode l_node in l_elements)
				{
					int			l_id = System.Convert.ToInt32(l_node.Attributes["id"].Value);
					string		l_name = (l_node.SelectSingleNode("name")).InnerText;
					string		l_data = (l_node.SelectSingleNode("data")).InnerText;
					string		l_decodedData = (new UTF8Encoding()).GetString(System.Convert.FromBase64String(l_data));

					Policy		l_newPolicy = new Policy(DebugLog) { ID = l_id, Name = l_name, Data = l_decodedData, DomainName = DomainName, WriteChanges = true };

					// The policy is in the list before UpgradePolicy runs on it. A failure in
					// either step stops the remaining policies from loading.
					Policies.Add(l_newPolicy);
					l_newPolicy.UpgradePolicy();
				}

				DebugLog.Add(DorriTor.DebugLog.Normal, "Policy Response: " + Policies.Count + " policies.");
			}
			catch (System.Exception l_exception)
			{
				DebugLog.Add(DorriTor.DebugLog.Error, "Policy Exception: " + l_exception);
			}

			LoadingPolicies = false;
			if (Loaded)
			{
				UsersAndPoliciesAndGroupsUpdated();
			}
		}

		/// <summary>
		/// The username comes from the "im" attribute. Every child element read below must exist,
		/// or reading InnerText throws and the caller skips this user.
		/// </summary>
		public	User	AddUserFromXML(System.Xml.XmlNode a_user)
		{
			string		l_username = a_user.Attributes["im"].Value;
			string		l_id = (a_user.SelectSingleNode("id")).InnerText;
			string		l_flags = (a_user.SelectSingleNode("flags")).InnerText;
			string		l_createdAt = (a_user.SelectSingleNode("createdAt")).InnerText;
			string		l_expirationFlags = (a_user.SelectSingleNode("expirationFlags")).InnerText;
			string		l_expiration = (a_user.SelectSingleNode("expiration")).InnerText;
			string		l_gender = (a_user.SelectSingleNode("gender")).InnerText;
			string		l_dobMonth = (a_user.SelectSingleNode("dobMonth")).InnerText;
			string		l_dobDay = (a_user.SelectSingleNode("dobDay")).InnerText;
			string		l_dobYear = (a_user.SelectSingleNode("dobYear")).InnerText;
			string		l_country = (a_user.SelectSingleNode("country")).InnerText;
			string		l_groupID = (a_user.SelectSingleNode("group")).InnerText;
			string		l_policyID = (a_user.SelectSingleNode("policy")).InnerText;
			string		l_avatarHash = (a_user.SelectSingleNode("avatarHash")).InnerText;
			string		l_email = (a_user.SelectSingleNode("email")).InnerText;
			string		l_nickname = (a_user.SelectSingleNode("nickname")).InnerText;
			string		l_firstname = (a_user.SelectSingleNode("firstname")).InnerText;
			string		l_middlename = (a_user.SelectSingleNode("middlename")).InnerText;
			string		l_lastname = (a_user.SelectSingleNode("lastname")).InnerText;
			string		l_phone = (a_user.SelectSingleNode("phone")).InnerText;
			string		l_altname = (a_user.SelectSingleNode("altname")).InnerText;

			// createdAt is a count of seconds since 1970-01-01. For example, "86400" gives
			// 1970-01-02 00:00. The value must fit in an int.
			System.DateTime l_createdAtTime = new System.DateTime(1970, 1, 1);
			int			l_createdAtSecs = System.Convert.ToInt32(l_createdAt);
			l_createdAtTime = l_createdAtTime.AddSeconds(l_createdAtSecs);

			// The default DateTime (0001-01-01) stands for an unknown date of birth.
			System.DateTime l_dateOfBirth = new System.DateTime();
			// A year of "0" means no date was given. An impossible date, such as month 13 or 30
			// February, throws inside the try and is ignored, which leaves the default.
			if (l_dobYear != "0")
			{
				try
				{
					l_dateOfBirth = new System.DateTime(System.Convert.ToInt32(l_dobYear), System.Convert.ToInt32(l_dobMonth), System.Convert.ToInt32(l_dobDay));
				}
				catch
				{
				}
			}
			User			l_user = new User(DebugLog) 
			{
				Username = l_username, 
				Flags = System.Convert.ToInt32(l_flags), 
				Policy = System.Convert.ToInt32(l_policyID), 
				CreatedAt = l_createdAtTime, 
				Gender = System.Convert.ToInt32(l_gender), 
				DateOfBirth = l_dateOfBirth, 
				Country = l_country, 
				Group = System.Convert.ToInt32(l_groupID), 
				AvatarHash = l_avatarHash, 
				FirstName = l_firstname, 
				MiddleName = l_middlename, 
				LastName = l_lastname, 
				Phone = l_phone, 
				AltName = l_altname, 
				Domain = this, 
				WriteChanges = true 
			};

			// The user is added to the list before it is returned, so callers get the same
			// instance the domain holds.
			Users.Add(l_user);
			return l_user;
		}

        void UsersDownloaded(object sender, DownloadDataCompletedEventArgs e)
		{
			try
			{
				string l_responseString = System.Text.Encoding.UTF8.GetString(e.Result);
				System.Xml.XmlDocument l_xml = new System.Xml.XmlDocument();
				l_xml.LoadXml(l_responseString);

				System.Xml.XmlNodeList l_elements = l_xml.SelectNodes("/response/user");
				foreach (System.Xml.XmlNode l_node in l_elements)
				{
					// A user that can't be read is logged and skipped, and the rest still load.
					try
					{
						AddUserFromXML(l_node);
					}
					catch (System.Exception l_exception)
					{
						DebugLog.Add(DorriTor.DebugLog.Error, "User Exception: " + l_exception);
					}
				}

				// The count is the whole list, including users that were already present before
				// this response.
				DebugLog.Add(DorriTor.DebugLog.Normal, "User Response: " + Users.Count + " users.");
			}
			catch (System.Exception l_exception)
			{
				DebugLog.Add(DorriTor.DebugLog.Error, "User Exception: " + l_exception);
			}

			LoadingUsers = false;
			if (Loaded)
			{
				UsersAndPoliciesAndGroupsUpdated();
			}
		}

		/// <summary>
		/// A case-insensitive linear search that returns the first match or null. The address must
		/// be non-null, because ToLower is called on it directly.
		/// </summary>
		public	User	UserFromAddress(string a_address)
		{
			string		l_username = a_address.ToLower();
			foreach (User l_user in Users)
			{
				if (l_user.Username.ToLower().Equals(l_username))
				{
					return l_user;
				}
			}
			return null;
		}

		public	string	CompanyName
		{
			get
			{
				return m_companyName;
			}
			set 
			{
				// Only a real change triggers a request. Setting the same name again does nothing.
				if (m_companyName.Equals(value) == false)
				{
					// The field changes at once. No completion handler is attached, so the local
					// value does not depend on the server's reply.
					m_companyName = value;
					// The update is sent as a GET request that carries method=PUT in the query
					// string.
					string			l_url = "https://127.0.0.1/domains/?method=PUT&name=" + System.Uri.EscapeDataString(this.DomainName) + "&company=" + System.Uri.EscapeDataString(m_companyName);
					using (WebClient l_client = new WebClient())
					{
						DebugLog.Add(DorriTor.DebugLog.Normal, "Company Name Change: " + l_url);
						System.Uri	l_uri = new System.Uri(l_url);

						l_client.DownloadDataAsync(l_uri);
					}
				}
			}
		}

		/// <summary>
		/// Posts the new user as form data, and the username is also sent as the email field. The
		/// user only joins Users after the server returns a user element.
		/// </summary>
		public	void	AddUser(User a_user)
		{
			string		l_url = "https://127.0.0.1/users/";
			string		l_postData = "im=" + System.Uri.EscapeDataString(a_user.Username) + "&email=" + System.Uri.EscapeDataString(a_user.Username) + "&password=" + System.Uri.EscapeDataString(a_user.Password) + "&firstname=" + System.Uri.EscapeDataString(a_user.FirstName) + "&lastname=" + System.Uri.EscapeDataString(a_user.LastName);
			// Group 0 means none, so the field is left out and the server's default applies.
			if (a_user.Group != 0)
			{
				l_postData += "&group=" + a_user.Group;
			}
			// The avatar is included only when the image is under 30000 bytes. It is
			// base64-encoded and then escaped, because base64 can contain + and /.
			if (a_user.Image != null && a_user.Image.Length < 30000)
			{
				l_postData += "&avatar=" + System.Uri.EscapeDataString(System.Convert.ToBase64String(a_user.Image));
			}

			using (WebClient l_client = new WebClient())
			{
				System.Uri		l_uri = new System.Uri(l_url);
				DebugLog.Add(DorriTor.DebugLog.Normal, "Add User: " + l_url);

				l_client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
				l_client.UploadDataAsync(l_uri, "POST", (new UTF8Encoding()).GetBytes(l_postData));
				l_client.UploadDataCompleted += (s, e) =>
				{
					try
					{
						string						l_responseString = System.Text.Encoding.UTF8.GetString(e.Result);
						System.Xml.XmlDocument		l_xml = new System.Xml.XmlDocument();
						l_xml.LoadXml(l_responseString);

						System.Xml.XmlNode			l_userNode = (l_xml.SelectSingleNode("/response/user"));
						// With no user element in the reply, nothing changes and Error is not set.
						if (l_userNode != null)
						{
							string		l_flags = (l_userNode.SelectSingleNode("flags")).InnerText;
							string		l_createdAt = (l_userNode.SelectSingleNode("createdAt")).InnerText;
							string		l_expirationFlags = (l_userNode.SelectSingleNode("expirationFlags")).InnerText;
							string		l_expiration = (l_userNode.SelectSingleNode("expiration")).InnerText;
							string		l_gender = (l_userNode.SelectSingleNode("gender")).InnerText;
							string		l_dobMonth = (l_userNode.SelectSingleNode("dobMonth")).InnerText;
							string		l_dobDay = (l_userNode.SelectSingleNode("dobDay")).InnerText;
							string		l_dobYear = (l_userNode.SelectSingleNode("dobYear")).InnerText;
							string		l_country = (l_userNode.SelectSingleNode("country")).InnerText;
							string		l_groupID = (l_userNode.SelectSingleNode("group")).InnerText;
							string		l_policyID = (l_userNode.SelectSingleNode("policy")).InnerText;
							string		l_avatarHash = (l_userNode.SelectSingleNode("avatarHash")).InnerText;
							string		l_email = (l_userNode.SelectSingleNode("email")).InnerText;
							string		l_nickname = (l_userNode.SelectSingleNode("nickname")).InnerText;
							string		l_firstname = (l_userNode.SelectSingleNode("firstname")).InnerText;
							string		l_middlename = (l_userNode.SelectSingleNode("middlename")).InnerText;
							string		l_lastname = (l_userNode.SelectSingleNode("lastname")).InnerText;
							string		l_phone = (l_userNode.SelectSingleNode("phone")).InnerText;

							System.DateTime	l_createdAtTime = new System.DateTime(1970, 1, 1);
							int				l_createdAtSecs = System.Convert.ToInt32(l_createdAt);
							l_createdAtTime = l_createdAtTime.AddSeconds(l_createdAtSecs);

							System.DateTime	l_dateOfBirth = new System.DateTime();
							if (l_dobYear != "0")
							{
								try
								{
									l_dateOfBirth = new System.DateTime(System.Convert.ToInt32(l_dobYear), System.Convert.ToInt32(l_dobMonth), System.Convert.ToInt32(l_dobDay));
								}
								catch
								{
								}
							}

							// Keeps the caller's chosen policy, because the server's reply
							// overwrites Policy just below.
							int			l_originalPolicy = a_user.Policy;
							a_user.New = false;
							a_user.Flags = System.Convert.ToInt32(l_flags);
							a_user.Policy = System.Convert.ToInt32(l_policyID);
							a_user.CreatedAt = l_createdAtTime;
							a_user.Gender = System.Convert.ToInt32(l_gender);
							a_user.DateOfBirth = l_dateOfBirth;
							a_user.Country = l_country;
							a_user.Group = System.Convert.ToInt32(l_groupID);
							a_user.AvatarHash = l_avatarHash;
							a_user.FirstName = l_firstname;
							a_user.MiddleName = l_middlename;
							a_user.LastName = l_lastname;
							a_user.Phone = l_phone;

							// WriteChanges is set before the user joins the list and before the
							// policy check below.
							a_user.WriteChanges = true;
							Users.Add(a_user);

							DebugLog.Add(DorriTor.DebugLog.Normal, "Add User Success");

							// If the server assigned another policy, the caller's choice is put
							// back after WriteChanges is on. For example, if the caller chose
							// policy 5 and the server returned 2, the user ends with 5 and
							// "Updating user policy." is logged.
							if (a_user.Policy != l_originalPolicy)
							{
								a_user.Policy = l_originalPolicy;
								DebugLog.Add(DorriTor.DebugLog.Normal, "Updating user policy.");
							}

							UsersAndPoliciesAndGroupsUpdated();
						}
					}
					catch (System.Exception l_exception)
					{
						// On any failure the user is not added to Users and is marked with Error.
						DebugLog.Add(DorriTor.DebugLog.Error, "User Add Exception (" + l_url + "): " + l_exception);
						a_user.Error = true;
					}
				};
			}
		}

		/// <summary>
		/// New is cleared before the request is sent, so it stays false even if the add fails. In
		/// that case Error marks the failure.
		/// </summary>
		public	void	AddPolicy(Policy a_policy)
		{
			a_policy.New = false;
			// Encoded as base64 of UTF-8, the same form that PoliciesDownloaded decodes.
			string		l_encodedData = System.Convert.ToBase64String((new UTF8Encoding()).GetBytes(a_policy.Data));
			string		l_url = "https://127.0.0.1/policies/";
			string		l_postData = "domain=" + System.Uri.EscapeDataString(DomainName) + "&name=" + System.Uri.EscapeDataString(a_policy.Name) + "&data=" + System.Uri.EscapeDataString(l_encodedData);

			using (WebClient l_client = new WebClient())
			{
				System.Uri		l_uri = new System.Uri(l_url);
				DebugLog.Add(DorriTor.DebugLog.Normal, "Add Policy: " + l_url);

				l_client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
				l_client.UploadDataAsync(l_uri, "POST", (new UTF8Encoding()).GetBytes(l_postData));
				l_client.UploadDataCompleted += (sender, e) =>
				{
					try
					{
						string						l_responseString = System.Text.Encoding.UTF8.GetString(e.Result);
						System.Xml.XmlDocument		l_xml = new System.Xml.XmlDocument();
						l_xml.LoadXml(l_responseString);

						System.Xml.XmlNode			l_policyNode = (l_xml.SelectSingleNode("/response/policy"));
						if (l_policyNode != null)
						{
							int					l_id = System.Convert.ToInt32(l_policyNode.Attributes["id"].Value);

							// The policy joins the list and then takes the server's ID. Until this
							// point its ID is whatever the caller set.
							Policies.Add(a_policy);

							a_policy.ID = l_id;
							a_policy.WriteChanges = true;

							UsersAndPoliciesAndGroupsUpdated();
							DebugLog.Add(DorriTor.DebugLog.Normal, "Add Policy ID: " + a_policy.ID);
						}
					}
					catch (System.Exception l_exception)
					{
						DebugLog.Add(DorriTor.DebugLog.Error, "Policy Add Exception (" + l_url + " - " + l_postData + "): " + l_exception);
						a_policy.Error = true;
					}
				};
			}
		}

		/// <summary>
		/// Sends the delete as a GET request with method=DELETE in the query string. Any reply that
		/// can be read counts as success, and only a failed request leaves the policy in the list.
		/// </summary>
		public	void	DeletePolicy(Policy a_policy)
		{
			string		l_url = "https://127.0.0.1/policies/?method=DELETE&domain=" + System.Uri.EscapeDataString(DomainName) + "&policy=" + a_policy.ID;

			using (WebClient l_client = new WebClient())
			{
				System.Uri		l_uri = new System.Uri(l_url);
				DebugLog.Add(DorriTor.DebugLog.Normal, "Delete Policy: " + l_url);
				l_client.DownloadDataAsync(l_uri);
				l_client.DownloadDataCompleted += (sender, e) =>
				{
					try
					{
						string						l_responseString = System.Text.Encoding.UTF8.GetString(e.Result);

						// Users and groups that still point at the removed ID are not changed.
						// After the rebuild, their PolicyString is empty and no policy lists them.
						Policies.Remove(a_policy);
						UsersAndPoliciesAndGroupsUpdated();
						DebugLog.Add(DorriTor.DebugLog.Normal, "Delete Policy Success.");
					}
					catch (System.Exception l_exception)
					{
						DebugLog.Add(DorriTor.DebugLog.Error, "Policy Delete Exception (" + l_url + "): " + l_exception);
					}
				};
			}
		}

		/// <summary>
		/// Policy is always sent. Parent is sent only when it is nonzero, because 0 means a
		/// top-level group.
		/// </summary>
		public	void	AddGroup(Group a_group)
		{
			a_group.New = false;
			string		l_url = "https://127.0.0.1/groups/";
			string		l_postData = "domain=" + System.Uri.EscapeDataString(DomainName) + "&name=" + System.Uri.EscapeDataString(a_group.Name) + "&displayname=" + System.Uri.EscapeDataString(a_group.DisplayName) + "&policy=" + a_group.Policy + (a_group.Parent != 0 ? "&parent=" + a_group.Parent : "");

			using (WebClient l_client = new WebClient())
			{
				System.Uri		l_uri = new System.Uri(l_url);
				DebugLog.Add(DorriTor.DebugLog.Normal, "Add Group: " + l_url);

				l_client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
				l_client.UploadDataAsync(l_uri, "POST", (new UTF8Encoding()).GetBytes(l_postData));
				l_client.UploadDataCompleted += (sender, e) =>
				{
					try
					{
						string						l_responseString = System.Text.Encoding.UTF8.GetString(e.Result);
						System.Xml.XmlDocument		l_xml = new System.Xml.XmlDocument();
						l_xml.LoadXml(l_responseString);

						System.Xml.XmlNode			l_group = (l_xml.SelectSingleNode("/response/group"));
						if (l_group != null)
						{
							int					l_id = System.Convert.ToInt32(l_group.Attributes["id"].Value);

							Groups.Add(a_group);

							a_group.ID = l_id;
							a_group.WriteChanges = true;

							UsersAndPoliciesAndGroupsUpdated();
							DebugLog.Add(DorriTor.DebugLog.Normal, "Add Group ID: " + a_group.ID);
						}
					}
					catch (System.Exception l_exception)
					{
						DebugLog.Add(DorriTor.DebugLog.Error, "Group Add Exception (" + l_url + " - " + l_postData + "): " + l_exception);
						a_group.Error = true;
					}
				};
			}
		}

		/// <summary>
		/// Marks every user whose Group equals this group's ID as Deleted. Only direct members are
		/// affected, and nothing is sent to the server here.
		/// </summary>
		public	void	DisableGroup(Group a_group)
		{
			// Disable users in this group, groups should be disabled already.
			foreach (User l_user in Users)
			{
				foreach (Group l_group in Groups)
				{
					if (l_user.Group == a_group.ID)
					{
						l_user.Deleted = true;
					}
				}
			}
		}

		public	void	DeleteGroup(Group a_group)
		{
			string		l_url = "https://127.0.0.1/groups/?method=DELETE&domain=" + System.Uri.EscapeDataString(DomainName) + "&group=" + a_group.ID;

			using (WebClient l_client = new WebClient())
			{
				System.Uri		l_uri = new System.Uri(l_url);
				DebugLog.Add(DorriTor.DebugLog.Normal, "Delete Group: " + l_url);
				l_client.DownloadDataAsync(l_uri);
				l_client.DownloadDataCompleted += (sender, e) =>
				{
					try
					{
						string						l_responseString = System.Text.Encoding.UTF8.GetString(e.Result);

						Groups.Remove(a_group);
						UsersAndPoliciesAndGroupsUpdated();
						DebugLog.Add(DorriTor.DebugLog.Normal, "Delete Group Success.");
					}
					catch (System.Exception l_exception)
					{
						DebugLog.Add(DorriTor.DebugLog.Error, "Group Delete Exception (" + l_url + "): " + l_exception);
					}
				};
			}
		}

		/// <summary>
		/// Notifies the server without rebuilding the derived fields first.
		/// </summary>
		public	void	UpdateUI()
		{
			m_server.DomainInformationUpdated(this);
		}

		/// <summary>
		/// Builds a slash-separated path by walking parent IDs upward. For example, "Sales" with
		/// parent 3 under "EU" (ID 3, parent 0) gives "EU/Sales". An unknown parent ID falls back
		/// to the display name alone. Parent links must not form a cycle, or the recursion does not
		/// end.
		/// </summary>
		protected	string	PathNameForGroup(Group a_group)
		{
			if (a_group.Parent == 0)
			{
				return a_group.DisplayName;
			}

			foreach (Group l_group in Groups)
			{
				if (l_group.ID == a_group.Parent)
				{
					return PathNameForGroup(l_group) + "/" + a_group.DisplayName;
				}
			}

			return a_group.DisplayName;
		}

		public	void	UsersAndPoliciesAndGroupsUpdated()
		{
			// Each policy gets fresh lists, so users and groups that have moved are not left
			// listed under their old policy.
			foreach (Policy l_policy in Policies)
			{
				l_policy.Users = new List<User>();
				l_policy.Groups = new List<Group>();
			}
			foreach (Group l_group in Groups)
			{
				l_group.PathName = null;
			}
			foreach (Group l_group in Groups)
			{
				l_group.PathName = PathNameForGroup(l_group);
			}
			foreach (User l_user in Users)
			{
				// These values remain when no policy or group matches. If two policies share an
				// ID, the user goes into both lists and PolicyString takes the last name.
				l_user.PolicyString = "";
				l_user.GroupString = "None";
				foreach (Policy l_policy in Policies)
				{
					if (l_user.Policy == l_policy.ID)
					{
						l_policy.Users.Add(l_user);
						l_user.PolicyString = l_policy.Name;
					}
				}
				foreach (Group l_group in Groups)
				{
					if (l_user.Group == l_group.ID)
					{
						l_user.GroupString = l_group.PathName;
					}
				}
			}
			// The break makes each group appear under at most one policy, the first one in list
			// order whose ID matches.
			foreach (Group l_group in Groups)
			{
				foreach (Policy l_policy in Policies)
				{
					if (l_group.Policy == l_policy.ID)
					{
						l_policy.Groups.Add(l_group);
						break;
					}
				}
			}

			m_server.DomainInformationUpdated(this);
		}

		/// <summary>
		/// Counts users not marked Deleted. TotalUsers and UserCount include deleted users.
		/// </summary>
		public	int		ActiveUsers
		{
			get
			{
				int			l_activeUsers = 0;
				foreach (User l_user in Users)
				{
					if (l_user.Deleted == false)
					{
						l_activeUsers++;
					}
				}
				return l_activeUsers;
			}
		}

		public	int		TotalUsers
		{
			get
			{
				return Users.Count;
			}
		}

		/// <summary>
		/// A null name returns false. Otherwise the comparison is a case-insensitive match against
		/// every username.
		/// </summary>
		public	bool	UserExists(string a_username)
		{
			if (a_username == null)
			{
				return false;
			}
			foreach (User l_user in Users)
			{
				if (l_user.Username.ToLower().Equals(a_username.ToLower()))
				{
					return true;
				}
			}
			return false;
		}

		public	bool	ActiveDirectoryManaged
		{
			get
			{
				return m_server.ActiveDirectoryManaged;
			}
		}

		/// <summary>
		/// Does nothing if the policy is already set. The group's own change keeps its current
		/// WriteChanges, and the cascade below changes descendants with WriteChanges turned off.
		/// </summary>
		public	void	SetPolicyForGroup(Group a_group, Policy a_policy)
		{
			int			l_originalPolicy = a_group.Policy;
			if (l_originalPolicy == a_policy.ID)
			{
				return;
			}
			a_group.Policy = a_policy.ID;
			SetPolicyForUsers(a_group.ID, l_originalPolicy, a_policy.ID);
			UsersAndPoliciesAndGroupsUpdated();
		}

		/// <summary>
		/// Moves users in the group, then child groups, that still share the old policy, and
		/// recurses into each child that moved. For example, group 7 going from policy 2 to 5 moves
		/// its users on 2. A child group on 2 moves along with its subtree, while a child on 3
		/// keeps 3 and its subtree is not visited.
		/// </summary>
		private	void	SetPolicyForUsers(int a_groupID, int a_originalPolicy, int a_newPolicy)
		{
			foreach (User l_user in Users)
			{
				if ((l_user.Group == a_groupID) && (l_user.Policy == a_originalPolicy))
				{
					// WriteChanges is off only for this one assignment, and the previous state is
					// then restored.
					bool		l_originalState = l_user.WriteChanges;
					l_user.WriteChanges = false;
					l_user.Policy = a_newPolicy;
					l_user.WriteChanges = l_originalState;
				}
			}

			foreach (Group l_group in Groups)
			{
				if ((l_group.Parent == a_groupID) && (l_group.Policy == a_originalPolicy))
				{
					bool		l_originalState = l_group.WriteChanges;
					l_group.WriteChanges = false;
					l_group.Policy = a_newPolicy;
					l_group.WriteChanges = l_originalState;
					SetPolicyForUsers(l_group.ID, a_originalPolicy, a_newPolicy);
				}
			}
		}

		public	void	SetParentForGroup(Group a_group, int a_parentID)
		{
			if (a_group.Parent == a_parentID)
			{
				return;
			}
			// The domain's default policy stands in for a parent that is not found, which includes
			// parent 0 (top level).
			int				l_originalPolicyID = Policy;
			int				l_newPolicyID = Policy;
			foreach (Group l_group in Groups)
			{
				if (l_group.ID == a_group.Parent)
				{
					l_originalPolicyID = l_group.Policy;
				}
				else if (l_group.ID == a_parentID)
				{
					l_newPolicyID = l_group.Policy;
				}
			}

			a_group.Parent = a_parentID;
			// Only a group that shared its old parent's policy follows the new one. For example, a
			// group on policy 4 under a parent on 4 that moves to top level with domain policy 1
			// becomes 1, together with the members that were also on 4. A group with its own
			// policy 9 keeps 9.
			if (a_group.Policy == l_originalPolicyID)
			{
				bool			l_originalState = a_group.WriteChanges;
				a_group.WriteChanges = false;
				a_group.Policy = l_newPolicyID;
				a_group.WriteChanges = l_originalState;
				SetPolicyForUsers(a_group.ID, l_originalPolicyID, l_newPolicyID);
			}

			UsersAndPoliciesAndGroupsUpdated();
		}

		/// <summary>
		/// Applies the same rule as SetParentForGroup to one user. The user follows the new group's
		/// policy only if it had its old group's policy, and the domain default stands in for a
		/// group that is not found.
		/// </summary>
		public	void	SetGroupForUser(User a_user, int a_parentID)
		{
			if (a_user.Group == a_parentID)
			{
				return;
			}
			int				l_originalPolicyID = Policy;
			int				l_newPolicyID = Policy;
			foreach (Group l_group in Groups)
			{
				if (l_group.ID == a_user.Group)
				{
					l_originalPolicyID = l_group.Policy;
				}
				else if (l_group.ID == a_parentID)
				{
					l_newPolicyID = l_group.Policy;
				}
			}

			a_user.Group = a_parentID;
			if (a_user.Policy == l_originalPolicyID)
			{
				bool			l_originalState = a_user.WriteChanges;
				a_user.WriteChanges = false;
				a_user.Policy = l_newPolicyID;
				a_user.WriteChanges = l_originalState;
			}

			UsersAndPoliciesAndGroupsUpdated();
		}

		/// <summary>
		/// For each user, finds the first directory user with a case-insensitively equal username
		/// and copies its directory groups and primary ID. It then picks as pending the directory
		/// group whose name matches the user's current group name.
		/// </summary>
		public	void	UpdateGroupsWithActiveDirectory()
		{
			// Maps group IDs to names and skips ID 0, so users with no group find no entry.
			Dictionary<int, string>		l_idsToNames = new Dictionary<int, string>();
			foreach (Group l_group in Groups)
			{
				if (l_group.ID != 0)
				{
					l_idsToNames[l_group.ID] = l_group.Name;
				}
			}
			foreach (User l_user in Users)
			{
				foreach (User l_activeDirectoryUser in ActiveDirectory.Users)
				{
					if (l_user.Username.ToLower().Equals(l_activeDirectoryUser.Username.ToLower()))
					{
						// The list is assigned, not copied, so the sort below reorders the list
						// that the directory user holds as well.
						l_user.ActiveDirectoryGroups = l_activeDirectoryUser.ActiveDirectoryGroups;
						l_user.ActiveDirectoryPrimaryID = l_activeDirectoryUser.ActiveDirectoryPrimaryID;

						if (l_user.ActiveDirectoryGroups != null)
						{
							// Every directory group needs a non-null PathName, or the comparison
							// throws.
							l_user.ActiveDirectoryGroups.Sort((Group a_group1, Group a_group2) => a_group1.PathName.CompareTo(a_group2.PathName));
						}
						string		l_userGroupName = null;
						// A user whose group is unknown, or who has no directory groups, keeps the
						// copied directory groups but gets no pending group.
						if (l_idsToNames.ContainsKey(l_user.Group) == false || l_user.ActiveDirectoryGroups == null)
						{
							break;
						}
						l_userGroupName = l_idsToNames[l_user.Group];
						foreach (Group l_group in l_user.ActiveDirectoryGroups)
						{
							if (l_group.Name.ToLower().Equals(l_userGroupName.ToLower()))
							{
								l_user.PendingActiveDirectoryGroup = l_group;
								break;
							}
						}
						// Only the first matching directory user is used.
						break;
					}
				}
			}
		}

		/// <summary>
		/// The long date text formatted in the constructor.
		/// </summary>
		public	string	DateCreated
		{
			get;
			set;
		}

		public string	DomainName
		{
			get;
			set;
		}

		/// <summary>
		/// True only when all three loads have finished, whether they succeeded or failed.
		/// </summary>
		public	bool	Loaded
		{
			get
			{
				if (LoadingGroups || LoadingUsers || LoadingPolicies)
				{
					return false;
				}
				return true;
			}
		}

		public	bool	LoadingGroups
		{
			get;
			set;
		}

		public	bool	LoadingUsers
		{
			get;
			set;
		}

		public	bool	LoadingPolicies
		{
			get;
			set;
		}

		/// <summary>
		/// The domain's default policy ID. SetParentForGroup and SetGroupForUser fall back to it
		/// when a group is missing or at the top level.
		/// </summary>
		public int		Policy
		{
			get;
			set;
		}

		public	int		PolicyCount
		{
			get
			{
				return Policies.Count;
			}
		}

		public	int		UserCount
		{
			get
			{
				return Users.Count;
			}
		}

		public	int		GroupCount
		{
			get
			{
				return Groups.Count;
			}
		}

		public List<User>	Users
		{
			get;
			set;
		}

		public List<Group>	Groups
		{
			get;
			set;
		}

		public List<Policy>	Policies
		{
			get;
			set;
		}

		public	DebugLog		DebugLog
		{
			get;
			set;
		}

		public	Config			Config
		{
			get;
			set;
		}

		public	ActiveDirectory	ActiveDirectory
		{
			get;
			set;
		}
	}
}
