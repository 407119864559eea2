// Part of the SelterenServer stand-in (see Program.cs): what it keeps in memory and the calls
// that read and change it. Elements are kept in the shapes the replies have, so a reply
// is a copy of what is stored.

using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.StaticFiles;

namespace SelterenServer
{
	/// <summary>
	/// Bytes served as they are: a media file or an avatar.
	/// </summary>
	public sealed record StoredFile(byte[] Content, string ContentType);

	/// <summary>
	/// A domain: &lt;domain name=""&gt;&lt;company/&gt;&lt;policy/&gt;&lt;createdAt/&gt;&lt;/domain&gt;, its
	/// &lt;group id=""&gt; and its &lt;policy id=""&gt; elements.
	/// </summary>
	sealed class DomainState
	{
		public DomainState(XElement a_element)
		{
			Element = a_element;
		}

		public XElement			Element		{ get; }
		public List<XElement>	Groups		{ get; } = new List<XElement>();
		public List<XElement>	Policies	{ get; } = new List<XElement>();

		public int				Policy		=> (int)Element.Element("policy")!;
	}

	/// <summary>
	/// A user: its &lt;user im=""&gt; element, and what no reply shows.
	/// </summary>
	sealed class UserState
	{
		public UserState(XElement a_element)
		{
			Element = a_element;
		}

		public XElement		Element		{ get; }
		public string		Password	{ get; set; } = "";
		public byte[]?		Avatar		{ get; set; }

		public string		Im			=> (string)Element.Attribute("im")!;
	}

	/// <summary>
	/// The whole state, behind one lock. Users, groups and policies get increasing ids, one
	/// counter for each kind across all domains.
	/// </summary>
	public sealed partial class Store
	{
		readonly object								m_lock = new object();
		readonly Dictionary<string, DomainState>	m_domains = new Dictionary<string, DomainState>(StringComparer.OrdinalIgnoreCase);
		readonly List<UserState>					m_users = new List<UserState>();
		// A user's conversations: <conversation id medium account name type> holding
		// <week year week>, each holding <message timestamp type from>text</message>.
		readonly Dictionary<string, List<XElement>>	m_history = new Dictionary<string, List<XElement>>(StringComparer.OrdinalIgnoreCase);
		// <media m="" im=""><createdAt/><name/><thumbnail/><size/><content>Base64</content></media>
		readonly List<XElement>						m_media = new List<XElement>();
		int											m_nextUserID = 1;
		int											m_nextGroupID = 1;
		int											m_nextPolicyID = 1;

		// ----
		// Domains
		// ----

		public List<XElement> Domains()
		{
			lock (m_lock)
			{
				return m_domains.Values.Select(a_domain => new XElement(a_domain.Element)).ToList();
			}
		}

		/// <summary>
		/// Creates the domain (with its policy) when it doesn't exist, else changes its company.
		/// </summary>
		public XElement PutDomain(ApiRequest a_request)
		{
			string		l_name = a_request.Require("name");
			string?		l_company = a_request.Get("company");
			if (l_name.Length == 0)
			{
				throw new ApiException(400, "empty domain name");
			}

			lock (m_lock)
			{
				DomainState		l_domain = EnsureDomain(l_name, true);
				if (l_company != null)
				{
					l_domain.Element.SetElementValue("company", l_company);
				}
				return new XElement(l_domain.Element);
			}
		}

		/// <summary>
		/// The wizard posts its first user before it names the domain (Server.cs), so a user of an
		/// unknown domain creates it (its name in lower case), with no company yet.
		/// </summary>
		DomainState EnsureDomain(string a_name, bool a_withPolicy)
		{
			if (m_domains.TryGetValue(a_name, out DomainState? l_domain))
			{
				return l_domain;
			}
			l_domain = new DomainState(new XElement("domain", new XAttribute("name", a_name),
				new XElement("company", ""), new XElement("policy", 0), new XElement("createdAt", Now())));
			m_domains.Add(a_name, l_domain);
			if (a_withPolicy)
			{
				AddDomainPolicy(l_domain, 0);
			}
			return l_domain;
		}

		/// <summary>
		/// Gives the domain its own policy, with a_id when that is above 0, else a new id.
		/// </summary>
		void AddDomainPolicy(DomainState a_domain, int a_id)
		{
			int			l_id = a_id > 0 ? a_id : m_nextPolicyID;
			m_nextPolicyID = Math.Max(m_nextPolicyID, l_id + 1);
			a_domain.Policies.Add(NewPolicy(l_id, "Default", ""));
			a_domain.Element.SetElementValue("policy", l_id);
		}

		DomainState FindDomain(string a_name)
		{
			if (m_domains.TryGetValue(a_name, out DomainState? l_domain))
			{
				return l_domain;
			}
			throw new ApiException(404, "no domain " + a_name);
		}

		// ----
		// Users
		// ----

		public List<XElement> Users(ApiRequest a_request)
		{
			string		l_domainName = a_request.Require("domain");
			lock (m_lock)
			{
				FindDomain(l_domainName);
				return UsersOf(l_domainName).Select(a_user => new XElement(a_user.Element)).ToList();
			}
		}

		/// <summary>
		/// The users whose address is in the domain.
		/// </summary>
		IEnumerable<UserState> UsersOf(string a_domainName)
		{
			return m_users.Where(a_user => string.Equals(DomainOf(a_user.Im), a_domainName, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// A new user takes its group's policy, or the domain's when it has no group.
		/// </summary>
		public XElement AddUser(ApiRequest a_request)
		{
			string		l_im = a_request.Require("im");
			string		l_domainName = DomainOf(l_im).ToLowerInvariant();
			int			l_groupID = a_request.Int("group") ?? 0;
			byte[]?		l_avatar = a_request.Base64("avatar");

			lock (m_lock)
			{
				if (FindUser(l_im) != null)
				{
					throw new ApiException(400, "user " + l_im + " exists");
				}
				DomainState		l_domain = EnsureDomain(l_domainName, true);
				int				l_policyID = l_groupID != 0 ? (int)FindGroup(l_domain, l_groupID).Element("policy")! : l_domain.Policy;

				UserState		l_user = new UserState(NewUser(m_nextUserID++, l_im, l_groupID, l_policyID));
				l_user.Password = a_request.Get("password") ?? "";
				foreach (string l_field in new[] { "email", "firstname", "lastname", "altname" })
				{
					string?		l_value = a_request.Get(l_field);
					if (l_value != null)
					{
						l_user.Element.SetElementValue(l_field, l_value);
					}
				}
				if (l_avatar != null)
				{
					SetAvatar(l_user, l_avatar);
				}
				m_users.Add(l_user);
				return new XElement(l_user.Element);
			}
		}

		/// <summary>
		/// Changes whichever fields the request carries; all are checked before any is changed. A
		/// user that changes group with no policy given, and was on the old group's policy, takes
		/// the new group's (Domain.SetGroupForUser).
		/// </summary>
		public XElement ChangeUser(ApiRequest a_request)
		{
			string		l_im = a_request.Require("im");
			int?		l_flags = a_request.Int("flags");
			int?		l_gender = a_request.Int("gender");
			int?		l_groupID = a_request.Int("group");
			int?		l_policyID = a_request.Int("policy");
			byte[]?		l_avatar = a_request.Base64("avatar");
			string?		l_password = a_request.Get("newpassword");

			lock (m_lock)
			{
				UserState		l_user = FindUser(l_im) ?? throw new ApiException(404, "no user " + l_im);
				DomainState		l_domain = FindDomain(DomainOf(l_user.Im));
				if (l_groupID != null && l_groupID != 0)
				{
					FindGroup(l_domain, l_groupID.Value);
				}
				if (l_policyID != null)
				{
					FindPolicy(l_domain, l_policyID.Value);
				}

				foreach (string l_field in new[] { "firstname", "middlename", "lastname", "phone", "country" })
				{
					string?		l_value = a_request.Get(l_field);
					if (l_value != null)
					{
						l_user.Element.SetElementValue(l_field, l_value);
					}
				}
				int				l_oldGroupID = (int)l_user.Element.Element("group")!;
				if (l_policyID == null && l_groupID != null && l_groupID != l_oldGroupID
					&& (int)l_user.Element.Element("policy")! == InheritedPolicy(l_domain, l_oldGroupID))
				{
					l_policyID = InheritedPolicy(l_domain, l_groupID.Value);
				}
				SetIfGiven(l_user.Element, "flags", l_flags);
				SetIfGiven(l_user.Element, "gender", l_gender);
				SetIfGiven(l_user.Element, "group", l_groupID);
				SetIfGiven(l_user.Element, "policy", l_policyID);
				if (l_password != null)
				{
					l_user.Password = l_password;
				}
				if (l_avatar != null)
				{
					SetAvatar(l_user, l_avatar);
				}
				return new XElement(l_user.Element);
			}
		}

		/// <summary>
		/// The hash is the SHA-1 of the bytes in lower-case hex, as User.Image computes it.
		/// </summary>
		static void SetAvatar(UserState a_user, byte[] a_image)
		{
			a_user.Avatar = a_image;
			a_user.Element.SetElementValue("avatarHash", Convert.ToHexStringLower(SHA1.HashData(a_image)));
		}

		/// <summary>
		/// The image last set for the user, asked for with the hash its &lt;user&gt; shows.
		/// </summary>
		public StoredFile Avatar(ApiRequest a_request)
		{
			string		l_im = a_request.Require("im");
			string?		l_hash = a_request.Get("hash");
			lock (m_lock)
			{
				UserState	l_user = FindUser(l_im) ?? throw new ApiException(404, "no user " + l_im);
				if (l_user.Avatar == null)
				{
					throw new ApiException(404, "no avatar for " + l_im);
				}
				if (l_hash != null && string.Equals(l_hash, (string?)l_user.Element.Element("avatarHash"), StringComparison.OrdinalIgnoreCase) == false)
				{
					throw new ApiException(404, "no avatar " + l_hash + " for " + l_im);
				}
				return new StoredFile(l_user.Avatar, "application/octet-stream");
			}
		}

		UserState? FindUser(string a_im)
		{
			return m_users.FirstOrDefault(a_user => string.Equals(a_user.Im, a_im, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// The domain of an address is the part after its '@'.
		/// </summary>
		static string DomainOf(string a_im)
		{
			int			l_at = a_im.LastIndexOf('@');
			if (l_at <= 0 || l_at == a_im.Length - 1)
			{
				throw new ApiException(400, "not an address: " + a_im);
			}
			return a_im.Substring(l_at + 1);
		}

		/// <summary>
		/// Every child that Domain.AddUserFromXML reads; a dobYear of 0 means no birth date.
		/// </summary>
		static XElement NewUser(int a_id, string a_im, int a_groupID, int a_policyID)
		{
			return new XElement("user", new XAttribute("im", a_im),
				new XElement("id", a_id),
				new XElement("flags", 0),
				new XElement("createdAt", Now()),
				new XElement("expirationFlags", 0),
				new XElement("expiration", 0),
				new XElement("gender", 0),
				new XElement("dobMonth", 0),
				new XElement("dobDay", 0),
				new XElement("dobYear", 0),
				new XElement("country", ""),
				new XElement("group", a_groupID),
				new XElement("policy", a_policyID),
				new XElement("avatarHash", ""),
				new XElement("email", ""),
				new XElement("nickname", ""),
				new XElement("firstname", ""),
				new XElement("middlename", ""),
				new XElement("lastname", ""),
				new XElement("phone", ""),
				new XElement("altname", ""));
		}

		// ----
		// Groups
		// ----

		public List<XElement> Groups(ApiRequest a_request)
		{
			string		l_domainName = a_request.Require("domain");
			lock (m_lock)
			{
				return FindDomain(l_domainName).Groups.Select(a_group => new XElement(a_group)).ToList();
			}
		}

		/// <summary>
		/// Without a policy a new group takes its parent's, or the domain's at the top.
		/// </summary>
		public XElement AddGroup(ApiRequest a_request)
		{
			string		l_domainName = a_request.Require("domain");
			string		l_name = a_request.Require("name");
			string		l_displayName = a_request.Require("displayname");
			int			l_parentID = a_request.Int("parent") ?? 0;
			int?		l_policyID = a_request.Int("policy");

			lock (m_lock)
			{
				DomainState		l_domain = FindDomain(l_domainName);
				int				l_inherited = l_domain.Policy;
				if (l_parentID != 0)
				{
					l_inherited = (int)FindGroup(l_domain, l_parentID).Element("policy")!;
				}
				if (l_policyID != null)
				{
					FindPolicy(l_domain, l_policyID.Value);
				}

				XElement		l_group = NewGroup(m_nextGroupID++, l_name, l_displayName, l_parentID, l_policyID ?? l_inherited);
				l_domain.Groups.Add(l_group);
				return new XElement(l_group);
			}
		}

		/// <summary>
		/// A group that changes parent with no policy given, and was on the old parent's policy,
		/// takes the new parent's (Domain.SetParentForGroup); a policy change then moves its
		/// members along (SetGroupPolicy).
		/// </summary>
		public XElement ChangeGroup(ApiRequest a_request)
		{
			string		l_domainName = a_request.Require("domain");
			int			l_groupID = a_request.RequireInt("group");
			int?		l_parentID = a_request.Int("parent");
			int?		l_policyID = a_request.Int("policy");

			lock (m_lock)
			{
				DomainState		l_domain = FindDomain(l_domainName);
				XElement		l_group = FindGroup(l_domain, l_groupID);
				if (l_policyID != null)
				{
					FindPolicy(l_domain, l_policyID.Value);
				}
				if (l_parentID != null && l_parentID != 0)
				{
					// Domain.PathNameForGroup would recurse for ever round a loop of parents.
					for (XElement? l_ancestor = FindGroup(l_domain, l_parentID.Value); l_ancestor != null; l_ancestor = ParentOf(l_domain, l_ancestor))
					{
						if ((int)l_ancestor.Attribute("id")! == l_groupID)
						{
							throw new ApiException(400, "group " + l_parentID + " is group " + l_groupID + " or under it");
						}
					}
				}

				foreach (string l_field in new[] { "name", "displayname" })
				{
					string?		l_value = a_request.Get(l_field);
					if (l_value != null)
					{
						l_group.SetElementValue(l_field, l_value);
					}
				}
				int				l_oldParentID = (int)l_group.Element("parent")!;
				if (l_policyID == null && l_parentID != null && l_parentID != l_oldParentID
					&& (int)l_group.Element("policy")! == InheritedPolicy(l_domain, l_oldParentID))
				{
					l_policyID = InheritedPolicy(l_domain, l_parentID.Value);
				}
				SetIfGiven(l_group, "parent", l_parentID);
				if (l_policyID != null)
				{
					SetGroupPolicy(l_domain, l_group, l_policyID.Value);
				}
				return new XElement(l_group);
			}
		}

		public List<XElement> DeleteGroup(ApiRequest a_request)
		{
			string		l_domainName = a_request.Require("domain");
			int			l_groupID = a_request.RequireInt("group");
			lock (m_lock)
			{
				DomainState		l_domain = FindDomain(l_domainName);
				l_domain.Groups.Remove(FindGroup(l_domain, l_groupID));
				return new List<XElement>();
			}
		}

		/// <summary>
		/// A group's users and child groups that were on its old policy follow it to the new one,
		/// and so on down (Domain.SetPolicyForGroup and SetPolicyForUsers).
		/// </summary>
		void SetGroupPolicy(DomainState a_domain, XElement a_group, int a_policyID)
		{
			int			l_groupID = (int)a_group.Attribute("id")!;
			int			l_oldPolicyID = (int)a_group.Element("policy")!;
			a_group.SetElementValue("policy", a_policyID);
			if (l_oldPolicyID == a_policyID)
			{
				return;
			}
			foreach (UserState l_user in UsersOf(a_domain.Element.Attribute("name")!.Value)
				.Where(a_user => (int)a_user.Element.Element("group")! == l_groupID && (int)a_user.Element.Element("policy")! == l_oldPolicyID))
			{
				l_user.Element.SetElementValue("policy", a_policyID);
			}
			foreach (XElement l_child in a_domain.Groups.Where(a_child => (int)a_child.Element("parent")! == l_groupID && (int)a_child.Element("policy")! == l_oldPolicyID).ToList())
			{
				SetGroupPolicy(a_domain, l_child, a_policyID);
			}
		}

		/// <summary>
		/// The policy a member of the group inherits: the group's, or the domain's for 0 or a group
		/// that isn't there.
		/// </summary>
		static int InheritedPolicy(DomainState a_domain, int a_groupID)
		{
			XElement?	l_group = a_domain.Groups.FirstOrDefault(a_group => (int)a_group.Attribute("id")! == a_groupID);
			return l_group != null ? (int)l_group.Element("policy")! : a_domain.Policy;
		}

		static XElement FindGroup(DomainState a_domain, int a_id)
		{
			return a_domain.Groups.FirstOrDefault(a_group => (int)a_group.Attribute("id")! == a_id)
				?? throw new ApiException(404, "no group " + a_id + " in " + a_domain.Element.Attribute("name")!.Value);
		}

		static XElement? ParentOf(DomainState a_domain, XElement a_group)
		{
			int			l_parentID = (int)a_group.Element("parent")!;
			return a_domain.Groups.FirstOrDefault(a_other => (int)a_other.Attribute("id")! == l_parentID);
		}

		static XElement NewGroup(int a_id, string a_name, string a_displayName, int a_parentID, int a_policyID)
		{
			return new XElement("group", new XAttribute("id", a_id),
				new XElement("name", a_name),
				new XElement("displayname", a_displayName),
				new XElement("parent", a_parentID),
				new XElement("policy", a_policyID));
		}

		// ----
		// Policies
		// ----

		public List<XElement> Policies(ApiRequest a_request)
		{
			string		l_domainName = a_request.Require("domain");
			lock (m_lock)
			{
				return FindDomain(l_domainName).Policies.Select(a_policy => new XElement(a_policy)).ToList();
			}
		}

		/// <summary>
		/// The data is Base64 of the policy text, kept as it comes (checked to be Base64, since
		/// Domain.PoliciesDownloaded decodes it).
		/// </summary>
		public XElement AddPolicy(ApiRequest a_request)
		{
			string		l_domainName = a_request.Require("domain");
			string		l_name = a_request.Require("name");
			string		l_data = a_request.Require("data");
			a_request.Base64("data");

			lock (m_lock)
			{
				DomainState		l_domain = FindDomain(l_domainName);
				XElement		l_policy = NewPolicy(m_nextPolicyID++, l_name, l_data);
				l_domain.Policies.Add(l_policy);
				return new XElement(l_policy);
			}
		}

		public XElement ChangePolicy(ApiRequest a_request)
		{
			string		l_domainName = a_request.Require("domain");
			int			l_policyID = a_request.RequireInt("policy");
			string?		l_name = a_request.Get("name");
			string?		l_data = a_request.Get("data");
			a_request.Base64("data");

			lock (m_lock)
			{
				XElement	l_policy = FindPolicy(FindDomain(l_domainName), l_policyID);
				if (l_name != null)
				{
					l_policy.SetElementValue("name", l_name);
				}
				if (l_data != null)
				{
					l_policy.SetElementValue("data", l_data);
				}
				return new XElement(l_policy);
			}
		}

		/// <summary>
		/// The domain's own policy stays: the domain names it.
		/// </summary>
		public List<XElement> DeletePolicy(ApiRequest a_request)
		{
			string		l_domainName = a_request.Require("domain");
			int			l_policyID = a_request.RequireInt("policy");
			lock (m_lock)
			{
				DomainState		l_domain = FindDomain(l_domainName);
				XElement		l_policy = FindPolicy(l_domain, l_policyID);
				if (l_domain.Policy == l_policyID)
				{
					throw new ApiException(400, "policy " + l_policyID + " is the domain's policy");
				}
				l_domain.Policies.Remove(l_policy);
				return new List<XElement>();
			}
		}

		static XElement FindPolicy(DomainState a_domain, int a_id)
		{
			return a_domain.Policies.FirstOrDefault(a_policy => (int)a_policy.Attribute("id")! == a_id)
				?? throw new ApiException(404, "no policy " + a_id + " in " + a_domain.Element.Attribute("name")!.Value);
		}

		static XElement NewPolicy(int a_id, string a_name, string a_data)
		{
			return new XElement("policy", new XAttribute("id", a_id),
				new XElement("name", a_name),
				new XElement("data", a_data));
		}

		// ----
		// History
		// ----

		/// <summary>
		/// A user's conversations with their weeks, without the messages.
		/// </summary>
		public List<XElement> Conversations(ApiRequest a_request)
		{
			string		l_im = a_request.Require("im");
			lock (m_lock)
			{
				return HistoryOf(l_im).Select(a_conversation => new XElement("conversation", a_conversation.Attributes(),
					a_conversation.Elements("week").Select(a_week => new XElement("week", a_week.Attributes())))).ToList();
			}
		}

		/// <summary>
		/// The messages of one week of a conversation (a week with none left has none).
		/// </summary>
		public List<XElement> Messages(ApiRequest a_request)
		{
			string		l_im = a_request.Require("im");
			string		l_conversationID = a_request.Require("conversation");
			int			l_week = a_request.RequireInt("week");
			int			l_year = a_request.RequireInt("year");
			lock (m_lock)
			{
				XElement	l_conversation = FindConversation(l_im, l_conversationID);
				return WeeksOf(l_conversation, l_week, l_year).SelectMany(a_week => a_week.Elements("message"))
					.Select(a_message => new XElement(a_message)).ToList();
			}
		}

		public List<XElement> DeleteHistory(ApiRequest a_request)
		{
			string		l_im = a_request.Require("im");
			lock (m_lock)
			{
				m_history.Remove(l_im);
				return new List<XElement>();
			}
		}

		public List<XElement> DeleteConversation(ApiRequest a_request)
		{
			string		l_im = a_request.Require("im");
			string		l_conversationID = a_request.Require("conversation");
			lock (m_lock)
			{
				HistoryOf(l_im).Remove(FindConversation(l_im, l_conversationID));
				return new List<XElement>();
			}
		}

		/// <summary>
		/// Deletes the one message that `data` names (ConversationWeek.DeleteMessage): in a 1:1
		/// chat the one with that direction, text and timestamp, in a group chat the one with that
		/// sender, text and timestamp. A week left empty goes from the list.
		/// </summary>
		public List<XElement> DeleteMessage(ApiRequest a_request)
		{
			string			l_im = a_request.Require("im");
			string			l_conversationID = a_request.Require("conversation");
			int				l_week = a_request.RequireInt("week");
			int				l_year = a_request.RequireInt("year");
			MessageKey		l_key = MessageKey.Decode(a_request.Base64("data")!);

			lock (m_lock)
			{
				XElement	l_conversation = FindConversation(l_im, l_conversationID);
				foreach (XElement l_weekElement in WeeksOf(l_conversation, l_week, l_year).ToList())
				{
					XElement?	l_message = l_weekElement.Elements("message").FirstOrDefault(a_message => l_key.Matches(a_message, l_conversation));
					if (l_message != null)
					{
						l_message.Remove();
						if (l_weekElement.Elements("message").Any() == false)
						{
							l_weekElement.Remove();
						}
						return new List<XElement>();
					}
				}
				throw new ApiException(404, "no such message in week " + l_week + " of " + l_year);
			}
		}

		List<XElement> HistoryOf(string a_im)
		{
			if (m_history.TryGetValue(a_im, out List<XElement>? l_conversations) == false)
			{
				l_conversations = new List<XElement>();
				m_history.Add(a_im, l_conversations);
			}
			return l_conversations;
		}

		XElement FindConversation(string a_im, string a_id)
		{
			return HistoryOf(a_im).FirstOrDefault(a_conversation => (string?)a_conversation.Attribute("id") == a_id)
				?? throw new ApiException(404, "no conversation " + a_id + " for " + a_im);
		}

		static IEnumerable<XElement> WeeksOf(XElement a_conversation, int a_week, int a_year)
		{
			return a_conversation.Elements("week").Where(a_element => (int)a_element.Attribute("week")! == a_week && (int)a_element.Attribute("year")! == a_year);
		}

		/// <summary>
		/// What ConversationWeek.DeleteMessage sends in `data`, Base64 of: a 4-byte big-endian
		/// identifier length, the identifier, an 8-byte big-endian timestamp (ms since 1970). The
		/// identifier is 0x02, direction (0x01 incoming, 0x02 outgoing), 2-byte length, UTF-8 text;
		/// or for a group chat 0x03, 2-byte length, UTF-8 sender, 2-byte length, UTF-8 text. The
		/// console writes the text length as the low 16 bits of the real one, so the text is the
		/// rest of the identifier and the 2-byte length is only checked against it.
		/// </summary>
		sealed record MessageKey(bool Group, bool Incoming, string Sender, string Text, long Timestamp)
		{
			public static MessageKey Decode(byte[] a_data)
			{
				if (a_data.Length < 4)
				{
					throw Bad();
				}
				int					l_length = BinaryPrimitives.ReadInt32BigEndian(a_data);
				if (l_length < 1 || a_data.Length != 4 + l_length + 8)
				{
					throw Bad();
				}
				ReadOnlySpan<byte>	l_identifier = a_data.AsSpan(4, l_length);
				long				l_timestamp = BinaryPrimitives.ReadInt64BigEndian(a_data.AsSpan(4 + l_length));

				if (l_identifier[0] == 0x02 && l_identifier.Length >= 4 && (l_identifier[1] == 0x01 || l_identifier[1] == 0x02))
				{
					ReadOnlySpan<byte>	l_text = l_identifier.Slice(4);
					CheckLength(l_identifier.Slice(2), l_text);
					return new MessageKey(false, l_identifier[1] == 0x01, "", Encoding.UTF8.GetString(l_text), l_timestamp);
				}
				if (l_identifier[0] == 0x03 && l_identifier.Length >= 3)
				{
					int					l_senderLength = BinaryPrimitives.ReadUInt16BigEndian(l_identifier.Slice(1));
					if (l_identifier.Length < 3 + l_senderLength + 2)
					{
						throw Bad();
					}
					ReadOnlySpan<byte>	l_sender = l_identifier.Slice(3, l_senderLength);
					ReadOnlySpan<byte>	l_text = l_identifier.Slice(3 + l_senderLength + 2);
					CheckLength(l_identifier.Slice(3 + l_senderLength), l_text);
					return new MessageKey(true, false, Encoding.UTF8.GetString(l_sender), Encoding.UTF8.GetString(l_text), l_timestamp);
				}
				throw Bad();
			}

			static void CheckLength(ReadOnlySpan<byte> a_lengthBytes, ReadOnlySpan<byte> a_text)
			{
				if (BinaryPrimitives.ReadUInt16BigEndian(a_lengthBytes) != (ushort)a_text.Length)
				{
					throw Bad();
				}
			}

			static ApiException Bad()
			{
				return new ApiException(400, "data is not a message identifier");
			}

			/// <summary>
			/// Read as ConversationWeek.HistoryDownloaded reads a message: incoming when its type
			/// holds "incoming"; the sender is its from, else the conversation's name (incoming) or
			/// account (outgoing).
			/// </summary>
			public bool Matches(XElement a_message, XElement a_conversation)
			{
				if ((long)a_message.Attribute("timestamp")! != Timestamp || a_message.Value != Text)
				{
					return false;
				}
				bool		l_incoming = ((string?)a_message.Attribute("type") ?? "").Contains("incoming");
				if (Group == false)
				{
					return l_incoming == Incoming;
				}
				string		l_sender = (string?)a_message.Attribute("from")
					?? (string?)a_conversation.Attribute(l_incoming ? "name" : "account") ?? "";
				return l_sender == Sender;
			}
		}

		// ----
		// Media
		// ----

		public List<XElement> Media(ApiRequest a_request)
		{
			string		l_im = a_request.Require("im");
			lock (m_lock)
			{
				return m_media.Where(a_media => string.Equals((string?)a_media.Attribute("im"), l_im, StringComparison.OrdinalIgnoreCase))
					.Select(a_media => new XElement("media", new XAttribute("m", (string)a_media.Attribute("m")!),
						a_media.Element("createdAt"), a_media.Element("name"), a_media.Element("thumbnail"), a_media.Element("size"))).ToList();
			}
		}

		/// <summary>
		/// The file's bytes, typed by its name's extension (the console opens it in the browser).
		/// </summary>
		public StoredFile MediaFile(ApiRequest a_request)
		{
			string		l_id = a_request.Require("m");
			lock (m_lock)
			{
				XElement	l_media = m_media.FirstOrDefault(a_media => (string?)a_media.Attribute("m") == l_id)
					?? throw new ApiException(404, "no media " + l_id);
				if (new FileExtensionContentTypeProvider().TryGetContentType((string?)l_media.Element("name") ?? "", out string? l_contentType) == false)
				{
					l_contentType = "application/octet-stream";
				}
				return new StoredFile(Convert.FromBase64String((string?)l_media.Element("content") ?? ""), l_contentType);
			}
		}

		public List<XElement> DeleteMedia(ApiRequest a_request)
		{
			string		l_im = a_request.Require("im");
			string		l_id = a_request.Require("m");
			lock (m_lock)
			{
				int			l_removed = m_media.RemoveAll(a_media => (string?)a_media.Attribute("m") == l_id
					&& string.Equals((string?)a_media.Attribute("im"), l_im, StringComparison.OrdinalIgnoreCase));
				if (l_removed == 0)
				{
					throw new ApiException(404, "no media " + l_id + " for " + l_im);
				}
				return new List<XElement>();
			}
		}

		// ----
		// Helpers
		// ----

		static void SetIfGiven(XElement a_element, string a_name, int? a_value)
		{
			if (a_value != null)
			{
				a_element.SetElementValue(a_name, a_value.Value);
			}
		}

		/// <summary>
		/// Whole seconds since 1970, as createdAt is everywhere.
		/// </summary>
		static long Now()
		{
			return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		}
	}
}
