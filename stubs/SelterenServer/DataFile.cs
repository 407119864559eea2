// Part of the SelterenServer stand-in (see Program.cs): loading the data file named on its command
// line. The console never creates history or media, so they come from here; domains, users,
// groups and policies may come from here too, and otherwise from the requests.
//
// The file holds elements in the shapes of the replies, under one <data> root, in any
// order; a domain that something names but no <domain> element declares is made as a request
// would make it (with its own policy).
//
// <data>
//   <domain name="example.test">                  every child optional (policy: its own new
//     <company>Example Ltd</company>               "Default" policy, or one made with this id
//     <policy>1</policy>                           when no <policy> below has it; createdAt: now)
//     <createdAt>1700000000</createdAt>
//   </domain>
//   <policy domain="example.test" id="1">          id optional (new ids follow the largest given)
//     <name>Default</name>
//     <data>Base64 of the UTF-8 policy text</data>
//   </policy>
//   <group domain="example.test" id="1">           parent defaults to 0, policy to the domain's
//     <name>sales</name><displayname>Sales</displayname><parent>0</parent><policy>1</policy>
//   </group>
//   <user im="alice@example.test">                 any of the reply's children (id flags
//     <id>1</id><firstname>Alice</firstname>       createdAt expirationFlags expiration gender
//     <group>1</group>                             dobMonth dobDay dobYear country group policy
//   </user>                                        avatarHash email nickname firstname middlename
//                                                  lastname phone altname); the rest default
//                                                  (policy: the group's, else the domain's)
//   <history im="alice@example.test">
//     <conversation id="c1" medium="astra" account="alice@example.test" name="bob@example.test" type="chat">
//       <week year="2024" week="0">                as given; week is ConversationWeek's: the
//         <message timestamp="1704103200000" type="incoming">Hello</message>   7-day block of
//         <message timestamp="1704103260000" type="outgoing">Hi Bob</message>  the year (UTC)
//       </week>                                    counted from 0, (DayOfYear - 1) / 7
//       <message timestamp="1704967200000" type="incoming">A message outside any week goes into
//       the week of its timestamp</message>
//     </conversation>
//     <conversation id="g1" medium="astra" account="alice@example.test" name="team@example.test" type="group">
//       <week year="2024" week="1">
//         <message timestamp="1704708000000" type="incoming" from="carol@example.test">Hi all</message>
//       </week>
//     </conversation>
//   </history>
//   <media im="alice@example.test" m="m1">        listed for im; createdAt defaults to 0,
//     <createdAt>1704103200</createdAt>            name to "", thumbnail to the media's own m,
//     <name>photo.png</name>                       size to the content's length
//     <thumbnail>m1t</thumbnail>
//     <size>68</size>
//     <content>Base64 of the file</content>
//   </media>
//   <media m="m1t"><name>thumb.png</name><content>Base64</content></media>
//                                                  no im: served by /media/?m= only (a thumbnail)
// </data>

using System.Xml.Linq;

namespace SelterenServer
{
	public sealed partial class Store
	{
		static readonly string[]	s_userFields = NewUser(0, "x@x", 0, 0).Elements().Select(a_element => a_element.Name.LocalName).ToArray();

		/// <summary>
		/// Loads the file into an empty store; any fault in it stops the start with its message.
		/// </summary>
		public void Load(string a_path)
		{
			XElement		l_root = XElement.Load(a_path, LoadOptions.PreserveWhitespace);
			if (l_root.Name != "data")
			{
				throw new InvalidDataException("the root element is <" + l_root.Name + ">, not <data>");
			}

			lock (m_lock)
			{
				// Ids given in the file are kept; new ones start after the largest of them.
				m_nextPolicyID = 1 + l_root.Elements("policy").Select(a_policy => (int?)a_policy.Attribute("id") ?? 0).DefaultIfEmpty(0).Max();
				m_nextGroupID = 1 + l_root.Elements("group").Select(a_group => (int?)a_group.Attribute("id") ?? 0).DefaultIfEmpty(0).Max();
				m_nextUserID = 1 + l_root.Elements("user").Select(a_user => (int?)a_user.Element("id") ?? 0).DefaultIfEmpty(0).Max();

				foreach (XElement l_element in l_root.Elements("domain"))
				{
					string		l_name = Required(l_element, "name");
					m_domains.Add(l_name, new DomainState(new XElement("domain", new XAttribute("name", l_name),
						new XElement("company", (string?)l_element.Element("company") ?? ""),
						new XElement("policy", (int?)l_element.Element("policy") ?? 0),
						new XElement("createdAt", (long?)l_element.Element("createdAt") ?? Now()))));
				}

				foreach (XElement l_element in l_root.Elements("policy"))
				{
					DomainState		l_domain = EnsureDomain(Required(l_element, "domain"), false);
					string			l_data = (string?)l_element.Element("data") ?? "";
					Convert.FromBase64String(l_data);
					l_domain.Policies.Add(NewPolicy((int?)l_element.Attribute("id") ?? m_nextPolicyID++, (string?)l_element.Element("name") ?? "", l_data));
				}
				foreach (DomainState l_domain in m_domains.Values)
				{
					if (l_domain.Policies.Any(a_policy => (int)a_policy.Attribute("id")! == l_domain.Policy) == false)
					{
						AddDomainPolicy(l_domain, l_domain.Policy);
					}
				}

				foreach (XElement l_element in l_root.Elements("group"))
				{
					DomainState		l_domain = EnsureDomain(Required(l_element, "domain"), true);
					string			l_name = (string?)l_element.Element("name") ?? "";
					l_domain.Groups.Add(NewGroup((int?)l_element.Attribute("id") ?? m_nextGroupID++, l_name,
						(string?)l_element.Element("displayname") ?? l_name,
						(int?)l_element.Element("parent") ?? 0,
						(int?)l_element.Element("policy") ?? l_domain.Policy));
				}

				foreach (XElement l_element in l_root.Elements("user"))
				{
					LoadUser(l_element);
				}

				foreach (XElement l_element in l_root.Elements("history"))
				{
					List<XElement>	l_conversations = HistoryOf(Required(l_element, "im"));
					foreach (XElement l_conversation in l_element.Elements("conversation"))
					{
						l_conversations.Add(LoadConversation(l_conversation));
					}
				}

				foreach (XElement l_element in l_root.Elements("media"))
				{
					m_media.Add(LoadMedia(l_element));
				}
			}
		}

		void LoadUser(XElement a_element)
		{
			string			l_im = Required(a_element, "im");
			DomainState		l_domain = EnsureDomain(DomainOf(l_im).ToLowerInvariant(), true);
			if (FindUser(l_im) != null)
			{
				throw new InvalidDataException("user " + l_im + " appears twice");
			}

			XElement		l_user = NewUser(0, l_im, 0, l_domain.Policy);
			foreach (XElement l_child in a_element.Elements())
			{
				if (s_userFields.Contains(l_child.Name.LocalName) == false)
				{
					throw new InvalidDataException("user " + l_im + " has an unknown <" + l_child.Name + ">");
				}
				l_user.SetElementValue(l_child.Name, l_child.Value);
			}
			if (a_element.Element("id") == null)
			{
				l_user.SetElementValue("id", m_nextUserID++);
			}
			int				l_groupID = (int)l_user.Element("group")!;
			if (a_element.Element("policy") == null && l_groupID != 0)
			{
				l_user.SetElementValue("policy", (int)FindGroup(l_domain, l_groupID).Element("policy")!);
			}
			m_users.Add(new UserState(l_user));
		}

		/// <summary>
		/// Keeps the conversation's attributes and its weeks as given; a message outside any week
		/// goes into the week of its timestamp, found or made.
		/// </summary>
		static XElement LoadConversation(XElement a_element)
		{
			XElement		l_conversation = new XElement("conversation", a_element.Attributes());
			foreach (XElement l_week in a_element.Elements("week"))
			{
				XElement	l_copy = new XElement("week", new XAttribute("year", (int)l_week.Attribute("year")!), new XAttribute("week", (int)l_week.Attribute("week")!));
				foreach (XElement l_message in l_week.Elements("message"))
				{
					l_copy.Add(LoadMessage(l_message));
				}
				l_conversation.Add(l_copy);
			}
			foreach (XElement l_message in a_element.Elements("message"))
			{
				XElement	l_loaded = LoadMessage(l_message);
				DateTime	l_time = DateTime.UnixEpoch.AddMilliseconds((long)l_loaded.Attribute("timestamp")!);
				int			l_weekNumber = (l_time.DayOfYear - 1) / 7;
				XElement?	l_week = WeeksOf(l_conversation, l_weekNumber, l_time.Year).FirstOrDefault();
				if (l_week == null)
				{
					l_week = new XElement("week", new XAttribute("year", l_time.Year), new XAttribute("week", l_weekNumber));
					l_conversation.Add(l_week);
				}
				l_week.Add(l_loaded);
			}
			return l_conversation;
		}

		static XElement LoadMessage(XElement a_element)
		{
			if (a_element.Attribute("timestamp") == null)
			{
				throw new InvalidDataException("a <message> has no timestamp");
			}
			// Parsed here so that a bad one stops the start rather than a request.
			_ = (long)a_element.Attribute("timestamp")!;
			return new XElement(a_element);
		}

		static XElement LoadMedia(XElement a_element)
		{
			string			l_id = Required(a_element, "m");
			string			l_content = (string?)a_element.Element("content") ?? "";
			int				l_size = Convert.FromBase64String(l_content).Length;

			XElement		l_media = new XElement("media", new XAttribute("m", l_id),
				new XElement("createdAt", (long?)a_element.Element("createdAt") ?? 0),
				new XElement("name", (string?)a_element.Element("name") ?? ""),
				new XElement("thumbnail", (string?)a_element.Element("thumbnail") ?? l_id),
				new XElement("size", (long?)a_element.Element("size") ?? l_size),
				new XElement("content", l_content));
			if (a_element.Attribute("im") != null)
			{
				l_media.Add(new XAttribute("im", a_element.Attribute("im")!.Value));
			}
			return l_media;
		}

		static string Required(XElement a_element, string a_attribute)
		{
			return (string?)a_element.Attribute(a_attribute)
				?? throw new InvalidDataException("a <" + a_element.Name + "> has no " + a_attribute + " attribute");
		}
	}
}
