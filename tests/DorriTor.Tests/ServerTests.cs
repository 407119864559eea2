/*
 * Exercises the program's User, Group, Policy, Conversation and media classes against the server
 * held by ServerFixture, then reads the server's own XML listings back to check what actually
 * arrived. Asynchronous requests are awaited through ServerFixture.Wait, whose callback each test
 * hands to an event handler or completion delegate. Server-side state that changes later is
 * checked with m_server.Until on a condition. The helpers ServerUser, ServerGroup and ServerPolicy
 * fetch one record by the fixed user name or id "1", matching the objects the tests build.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace DorriTor.Tests
{
    /// <summary>
    /// The program's own classes against the Selteren Server stand-in.
    /// </summary>
    [Collection("server")]
    public class ServerTests
    {
        /// <summary>
        /// xUnit injects one fixture for the whole "server" collection, so tests in that collection
        /// share the same server state and run one after another.
        /// </summary>
        private readonly ServerFixture m_server;

        public ServerTests(ServerFixture a_server)
        {
            m_server = a_server;
        }

        private User Alice()
        {
            // Only Username is set, so WriteChanges keeps its default; the first test relies on
            // that being off until it switches it on.
            return new User(m_server.Log) { Username = ServerFixture.Alice };
        }

        private XElement ServerUser()
        {
            // Single fails the test if the listing holds no entry or more than one entry for
            // Alice.
            return m_server.Get("/users/?domain=" + ServerFixture.Domain).Elements("user").Single(a_user => (string)a_user.Attribute("im") == ServerFixture.Alice);
        }

        private XElement ServerGroup()
        {
            // Id "1" matches the Group built in the first test.
            return m_server.Get("/groups/?domain=" + ServerFixture.Domain).Elements("group").Single(a_group => (string)a_group.Attribute("id") == "1");
        }

        private XElement ServerPolicy()
        {
            // Id "1" matches the Policy built in the first test.
            return m_server.Get("/policies/?domain=" + ServerFixture.Domain).Elements("policy").Single(a_policy => (string)a_policy.Attribute("id") == "1");
        }

        private Conversation LoadHistory(User a_user, string a_id)
        {
            // The handler is attached before RequestHistory is called, so a HistoryLoaded raised
            // during the call itself still reaches a_done.
            ServerFixture.Wait(a_done => { a_user.HistoryLoaded += (a_sender, a_args) => a_done(); a_user.RequestHistory(false); });
            Assert.Null(a_user.HistoryError);
            // Single fails if the loaded history lacks this id or lists it twice.
            return a_user.Conversations.Single(a_conversation => a_conversation.ID == a_id);
        }

        private static void LoadWeek(ConversationWeek a_week)
        {
            // Same order as LoadHistory: subscribe to WeekLoaded first, then request, so an early
            // completion is not missed.
            ServerFixture.Wait(a_done => { a_week.WeekLoaded += (a_sender, a_args) => a_done(); a_week.RequestMessages(); });
            Assert.Null(a_week.ErrorMessage);
        }

        [Fact]
        public void ChangesReachTheServerOnlyOnceWriteChangesIsOn()
        {
            // Each object is filled with WriteChanges off, as Domain fills it from the server.
            User l_user = Alice();
            // Set while WriteChanges is off, so the check at the end still expects the server's
            // "1".
            l_user.Phone = "555";
            l_user.WriteChanges = true;
            // Only changes made after WriteChanges is switched on should be written.
            l_user.FirstName = "Alicia";

            Group l_group = new Group(m_server.Log) { ID = 1, DomainName = ServerFixture.Domain };
            l_group.DisplayName = "Not sent";
            l_group.WriteChanges = true;
            l_group.Name = "sales-team";

            Policy l_policy = new Policy(m_server.Log) { ID = 1, DomainName = ServerFixture.Domain, Data = "" };
            l_policy.Name = "Not sent";
            l_policy.WriteChanges = true;
            l_policy.PolicyCloud = false;

            m_server.Until(() => (string)ServerUser().Element("firstname") == "Alicia");
            m_server.Until(() => (string)ServerGroup().Element("name") == "sales-team");
            // The policy's data element is Base64 of UTF-8 text, and PolicyCloud false is expected
            // to appear in it as the line "selteren.history.cloud 0".
            m_server.Until(() => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String((string)ServerPolicy().Element("data"))).Contains("selteren.history.cloud 0"));
            // The changes made before were never sent, though they went first.
            Assert.Equal("1", (string)ServerUser().Element("phone"));
            Assert.Equal("Sales", (string)ServerGroup().Element("displayname"));
            Assert.Equal("Default", (string)ServerPolicy().Element("name"));
        }

        [Fact]
        public void AnEditAfterAFailedAvatarFetchStillReachesTheServer()
        {
            User l_user = Alice();
            // The server has no image of this hash, so the fetch that reading Image starts fails.
            l_user.AvatarHash = "0123456789abcdef0123456789abcdef01234567";
            l_user.WriteChanges = true;
            // Reading Image starts the fetch; with no image for the hash, the value stays null.
            Assert.Null(l_user.Image);
            // Waiting for the logged failure ensures the failed fetch has finished before the edit
            // is made.
            m_server.Until(() => m_server.LogText().Contains("User Image Request Exception"));

            l_user.Country = "NZ";
            // The edit must still be written even though the earlier image request threw.
            m_server.Until(() => (string)ServerUser().Element("country") == "NZ");
        }

        [Fact]
        public void HistoryListsConversationsAndAWeekBringsItsMessagesWithDayHeaders()
        {
            Conversation l_conversation = LoadHistory(Alice(), "c1");
            Assert.Equal("bob@example.test", l_conversation.Name);
            // The labels are ordered as strings, so "2024/0" sorts before "2024/21".
            Assert.Equal(new[] { "2024/0", "2024/21" }, l_conversation.Weeks.Select(a_week => a_week.Year + "/" + a_week.Week).OrderBy(a_week => a_week));

            ConversationWeek l_week = l_conversation.Weeks.Single(a_week => a_week.Week == 0);
            LoadWeek(l_week);
            // A header (no text) before each day's messages: two days, three messages.
            Assert.Equal(new[] { "header", "Hello", "Hi Bob", "header", "Next day" }, l_week.Messages.Select(a_message => a_message.Text == null ? "header" : a_message.TextDisplay));
            // Index 1 is the first message after the day header, the incoming one from Bob.
            Assert.True(l_week.Messages[1].Incoming);
            Assert.Equal("bob@example.test", l_week.Messages[1].From);
            // An outgoing message carries the user's own name as From.
            Assert.Equal(ServerFixture.Alice, l_week.Messages[2].From);
            Assert.True(l_week.HasMessagesOnDate(new DateTime(2024, 1, 2)));
        }

        [Fact]
        public void ExportOfTodayWritesItsSessionLines()
        {
            Conversation l_conversation = LoadHistory(Alice(), "today");
            foreach (ConversationWeek l_week in l_conversation.Weeks)
            {
                LoadWeek(l_week);
            }
            string l_file = m_server.Folder.File("today.txt");
            // ExportDay returns true once the file is written.
            Assert.True(l_conversation.ExportDay(m_server.Now, l_file));

            string[] l_lines = File.ReadAllLines(l_file);
            // Three lines: the session start, one message, and the session close.
            Assert.Equal(3, l_lines.Length);
            Assert.StartsWith("Session Start (" + ServerFixture.Alice + ":carol@example.test): ", l_lines[0]);
            Assert.EndsWith("] carol: Now", l_lines[1]);
            Assert.StartsWith("Session Close (carol@example.test): ", l_lines[2]);

            // Another day of the same Monday-to-Sunday week writes nothing.
            l_conversation.ExportDay(m_server.Now.AddDays(m_server.Now.DayOfWeek == DayOfWeek.Sunday ? -1 : 1), l_file);
            // The file is rewritten rather than appended to, so the earlier three lines are gone.
            Assert.Empty(File.ReadAllText(l_file));

            // A file that can't be made is reported, not taken for a finished export.
            Assert.False(l_conversation.ExportDay(m_server.Now, m_server.Folder.File("none/today.txt")));
            Assert.False(l_conversation.ExportAll(m_server.Folder.File("none/all.txt")));
        }

        [Fact]
        public void ConversationWithAmpersandAndPlusInItsIDBringsItsOwnMessages()
        {
            // & and + both carry meaning inside a query string, so this id checks that the request
            // returns this conversation's messages and not another's.
            Conversation l_conversation = LoadHistory(Alice(), "a&b+c");
            ConversationWeek l_week = l_conversation.Weeks.Single();
            LoadWeek(l_week);
            Assert.Equal("From a&b+c", l_week.Messages.Last().Text);
        }

        [Fact]
        public void DeletingAMessageAndAConversationRemovesThemOnTheServer()
        {
            User l_user = Alice();
            Conversation l_conversation = LoadHistory(l_user, "c2");
            ConversationWeek l_week = l_conversation.Weeks.Single();
            LoadWeek(l_week);
            // The week's messages on the server, read back after the delete; the user name is
            // escaped because it appears inside a query string.
            string l_messagesPath = "/history/?im=" + Uri.EscapeDataString(ServerFixture.Alice) + "&conversation=c2&week=0&year=2024&type=chat";

            // Two messages of the same time and text: the direction tells the outgoing one.
            Message l_message = l_week.Messages.Single(a_message => a_message.Text == "Hi <b>Bob</b>" && !a_message.Incoming);
            // DeleteMessage's completion delegate signals that the server call has finished.
            ServerFixture.Wait(a_done => l_conversation.DeleteMessage(l_message, (a_sender, a_args) => a_done()));
            // Only the incoming twin remains, so the delete chose by direction and not by time or
            // text.
            Assert.Equal(new[] { "incoming" }, m_server.Get(l_messagesPath).Elements("message").Select(a_message => (string)a_message.Attribute("type")));

            ServerFixture.Wait(a_done => l_user.DeleteConversation(l_conversation, (a_sender, a_args) => a_done()));
            // The conversation is removed from the local list as well as from the server.
            Assert.DoesNotContain(l_conversation, l_user.Conversations);
            Assert.DoesNotContain(m_server.Get("/history/?im=" + Uri.EscapeDataString(ServerFixture.Alice)).Elements("conversation"), a_conversation => (string)a_conversation.Attribute("id") == "c2");
        }

        [Fact]
        public void MediaIsListedAndADeletedItemLeavesTheServer()
        {
            User l_user = Alice();
            // MediaLoaded is attached before RequestMedia, just as LoadHistory does for history.
            ServerFixture.Wait(a_done => { l_user.MediaLoaded += (a_sender, a_args) => a_done(); l_user.RequestMedia(); });
            Assert.Null(l_user.MediaError);
            Assert.Equal(new[] { "one.png", "two.png" }, l_user.MediaItems.Select(a_item => a_item.Filename).OrderBy(a_name => a_name));
            MediaItem l_two = l_user.MediaItems.Single(a_item => a_item.Filename == "two.png");
            // A three-byte file is shown as "3 B".
            Assert.Equal("3 B", l_two.Size);
            Assert.Equal("https://127.0.0.1/media/?m=m2", l_two.Thumbnail);

            ServerFixture.Wait(a_done => l_user.DeleteMediaItem(l_two, (a_sender, a_args) => a_done()));
            // The local list drops the deleted item once the callback runs.
            Assert.Equal(new[] { "one.png" }, l_user.MediaItems.Select(a_item => a_item.Filename));
            // The server keeps only m1, so exactly the chosen item was deleted.
            Assert.Equal(new[] { "m1" }, m_server.Get("/media/?im=" + Uri.EscapeDataString(ServerFixture.Alice)).Elements("media").Select(a_media => (string)a_media.Attribute("m")));
        }
    }
}
