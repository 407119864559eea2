/*
 * Holds one contact's chat history as a list of weekly chunks kept sorted by year, then week. When
 * a week finishes loading, that is passed on to listeners as the ConversationUpdated event.
 * Callers can load weeks on demand, gather the messages for a day, and export messages to text
 * logs. PrintMessages carries the last printed local date and an open-session flag between weeks,
 * so a day that spans two weeks gets only one header. UpdateCalendar asks for unloaded weeks in a
 * month to load, then blacks out each day that has no messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.IO;

using System.Windows.Documents;


namespace DorriTor
{
    public class Conversation
    {
        /// <summary>
        /// Kept sorted by AddWeek; LatestDate and HasLatestWeek rely on Last() being the newest
        /// week.
        /// </summary>
        public List<ConversationWeek> Weeks { get; set; }

        public User User { get; set; }

        public DebugLog DebugLog { get; set; }


        /// <summary>
        /// The log is also handed to every week that AddWeek creates.
        /// </summary>
        public Conversation (DebugLog a_debugLog)
        {
            DebugLog = a_debugLog;

            Weeks = new List<ConversationWeek>();
        }

        /// <summary>
        /// Does not check for duplicates, so adding the same week and year twice stores two
        /// entries, which the sort keeps next to each other.
        /// </summary>
        public void AddWeek(int a_week, int a_year)
        {
            ConversationWeek week = new ConversationWeek(DebugLog)
                {
                    Week = a_week,
                    Year = a_year,
                    Conversation = this
                };
            // Each week's load event is re-raised as ConversationUpdated, with this conversation
            // as the sender and null event args.
            week.WeekLoaded += delegate(object a_sender, EventArgs e)
                {
                    if (ConversationUpdated != null)
                    {
                        ConversationUpdated(this, null);
                    }
                };

            Weeks.Add (week);

            // Resorts after every add; for example, adding week 2 of 2011 after week 50 of 2010
            // still leaves 2010/50 first.
            Weeks.Sort(delegate (ConversationWeek a_week1, ConversationWeek a_week2)
            {
                if (a_week1.Year != a_week2.Year) {
                    return a_week1.Year.CompareTo(a_week2.Year);
                } else {
                    return a_week1.Week.CompareTo(a_week2.Week);
                }
            });
        }

        /// <summary>
        /// Empties each week but keeps the week list itself.
        /// </summary>
        public void Clear()
        {
            foreach (ConversationWeek week in Weeks)
            {
                week.Clear();
            }
        }

        public byte[] Image { get; set; }

        public bool IsGroup { get; set; }

        /// <summary>
        /// Returns a fixed value whatever the conversation holds, as IsExpandable and
        /// ShowTextWhenSelected also do.
        /// </summary>
        public bool HasNoImage
        {
            get
            {
                return true;
            }
        }

        public bool IsExpandable
        {
            get
            {
                return true;
            }
        }

        public bool ShowTextWhenSelected
        {
            get
            {
                return false;
            }
        }

        public string ID { get; set; }

        public string Medium { get; set; }

        /// <summary>
        /// Matching ignores case; an unknown medium is returned unchanged, and a null Medium throws
        /// at the first ToLower.
        /// </summary>
        public string MediumDisplay
        {
            get
            {
                if (Medium.ToLower().Equals("astra")) return "Selteren";
                if (Medium.ToLower().Equals("aim")) return "AIM";
                if (Medium.ToLower().Equals("icq")) return "ICQ";
                if (Medium.ToLower().Equals("jabber")) return "XMPP";
                if (Medium.ToLower().Equals("google")) return "Google";
                if (Medium.ToLower().Equals("rendezvous")) return "Bonjour";
                if (Medium.ToLower().Equals("facebook")) return "Facebook";
                if (Medium.ToLower().Equals("myspace")) return "MySpaceIM";
                if (Medium.ToLower().Equals("skype")) return "Skype";
                if (Medium.ToLower().Equals("twitter")) return "Twitter";
                if (Medium.ToLower().Equals("msn")) return "Windows Live Messenger";
                if (Medium.ToLower().Equals("yahoo")) return "Yahoo! Messenger";

                return Medium;
            }
        }

        public string Account { get; set; }

        public string Name { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Type { get; set; }

        /// <summary>
        /// Uses first and last name if both are present, then the first name alone, and otherwise
        /// the part of Name before the first '@'; for example, "x@y" gives "x". A null Name throws
        /// on this last path.
        /// </summary>
        public string NameDisplay
        {
            get
            {   
                if (FirstName != null && LastName != null && FirstName.Length > 0 && LastName.Length > 0)
                {
                    return FirstName + " " + LastName;
                }
                else if (FirstName != null && FirstName.Length > 0)
                {
                    return FirstName;
                }
                else
                {
                    int atIndex = Name.IndexOf('@');

                    if (atIndex != -1)
                    {
                        return Name.Substring(0, atIndex);
                    }
                    else
                    {
                        return Name;
                    }
                }
            }
        }

        /// <summary>
        /// Prefers the last name's initial; for example, FirstName "ann" with LastName "lee" gives
        /// "L". It falls back to the initial of NameDisplay, or "" if that is empty.
        /// </summary>
        public string FirstLetter
        {
            get
            {
                if (LastName != null && LastName.Length > 0)
                {
                    return LastName.Substring(0, 1).ToUpper();
                }
                else if (NameDisplay.Length > 0)
                {
                    return NameDisplay.Substring(0, 1).ToUpper();
                }
                else
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Requests messages for each week that contains the date, even weeks already loaded, then
        /// raises the update at once rather than after loading ends.
        /// </summary>
        public void LoadWeek(DateTime a_current)
        {
            foreach (ConversationWeek week in Weeks)
            {
                if (week.MatchesDate(a_current))
                {
                    week.RequestMessages();
                }
            }

            if (ConversationUpdated != null)
            {
                ConversationUpdated(this, null);
            }
        }

        // Returns latest date in weeks.
        public DateTime LatestDate
        {
            get
            {   
                // With no weeks, the current time is used.
                if (Weeks.Count == 0) return DateTime.Now;

                return Weeks.Last().LatestDate;
            }
        }

        // Returns whether the last week is loaded and holds messages.
        public bool HasLatestWeek
        {
            get
            {
                // With no weeks, this counts as having the latest week.
                if (Weeks.Count == 0) return true;

                ConversationWeek week = Weeks.Last();

                return week.Loaded && week.Messages.Count != 0;
            }
        }

        /// <summary>
        /// Joins the matches in week order and skips weeks that return null.
        /// </summary>
        public List<Message> MessagesForDate(DateTime a_date)
        {
            List<Message> messages = new List<Message>();

            foreach (ConversationWeek week in Weeks)
            {
                List<Message> msgs = week.MessagesForDate(a_date);

                if (msgs != null)
                {
                    messages.AddRange(msgs);
                }
            }

            return messages;
        }

        public delegate void ConversationUpdatedHandler(object sender, EventArgs e);
        public event ConversationUpdatedHandler ConversationUpdated;

        /// <summary>
        /// Returns false, and logs why, when the file can't be made or written.
        /// </summary>
        public bool ExportAll(string a_filename)
        {
            try
            {
                int exportIndex = 0;
                string filenameBase = a_filename;
                // Only the first ".txt" is cut off, so a name without it keeps its full text as
                // the base.
                var extensionLoc = filenameBase.IndexOf(".txt");

                if (extensionLoc != -1)
                {
                    filenameBase = filenameBase.Substring (0, extensionLoc);
                }

                // Probes for a free name; if "log.txt" exists, it tries "log[1].txt", then
                // "log[2].txt", and so on.
                while (File.Exists(a_filename))
                {
                    a_filename = filenameBase + "[" + ++exportIndex + "].txt";
                }

                FileStream fileStream = File.Open(a_filename, FileMode.Create, FileAccess.Write, FileShare.None);

                using (fileStream)
                {
                    // detect day changes
                    bool printedHeader = false;
                    byte[] data = null;

                    // An early starting date that no message's date should match, so the first
                    // printed message opens a session header.
                    DateTime lastDateTime = new DateTime(1800, 1, 1);

                    foreach (ConversationWeek week in Weeks)
                    {
                        // The header flag and last date are threaded through, so a day that
                        // crosses a week boundary is not split into two sessions.
                        printedHeader = PrintMessages(fileStream, week.Messages, ref lastDateTime, printedHeader);
                    }

                    // Closes the last open session using the time of the final message.
                    if (printedHeader)
                    {
                        // The "R" pattern writes a literal " GMT" suffix, which is removed here.
                        string timeline = lastDateTime.ToString("R");
                        timeline = timeline.Replace(" GMT", "");

                        data = new UTF8Encoding().GetBytes("Session Close (" + Name + "): " + timeline + "\r\n");
                        fileStream.Write(data, 0, data.Length);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                DebugLog.Add(DorriTor.DebugLog.Error, "Conversation export error: " + e);
                return false;
            }
        }

        /// <summary>
        /// Unlike ExportAll, no other name is tried: an existing file is overwritten.
        /// </summary>
        public bool ExportDay(DateTime a_date, string a_filename)
        {
            try
            {
                FileStream fileStream = File.Open(a_filename, FileMode.Create, FileAccess.Write, FileShare.None);

                using (fileStream)
                {
                    // detect day changes
                    bool printedHeader = false;
                    byte[] data = null;

                    DateTime lastDateTime = new DateTime(1800, 1, 1);

                    foreach (ConversationWeek week in Weeks)
                    {
                        List<Message> messages = week.MessagesForDate(a_date);

                        printedHeader = PrintMessages(fileStream, messages, ref lastDateTime, printedHeader);
                    }

                    if (printedHeader)
                    {
                        string timeline = lastDateTime.ToString("R");
                        timeline = timeline.Replace(" GMT", "");

                        data = new UTF8Encoding().GetBytes("Session Close (" + Name + "): " + timeline + "\r\n");
                        fileStream.Write(data, 0, data.Length);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                DebugLog.Add(DorriTor.DebugLog.Error, "Conversation export error: " + e);
                return false;
            }
        }

        /// <summary>
        /// Writes each message as a "[HH:mm] sender: text" line. It opens a new session header at
        /// each change of local day and closes the previous one first. It returns the updated
        /// header flag, and the last date comes back through ref, for the next call.
        /// </summary>
        public bool PrintMessages(FileStream a_fileStream, List<Message> a_messages, ref DateTime a_lastDateTime, bool a_headerOpened)
        {
            byte[] data = null;

            if (a_messages != null)
            {
                foreach (Message message in a_messages)
                {
                    // Timestamp entries are separators, not messages, so they are never written.
                    if (message is Timestamp)
                    {
                        continue;
                    }

                    DateTime sentAt = new DateTime(1970, 1, 1);
                    // Timestamp is treated as milliseconds since the Unix epoch in UTC, then
                    // converted to local time.
                    sentAt = sentAt.AddSeconds(message.Timestamp / 1000);
                    sentAt = TimeZoneInfo.ConvertTime(sentAt,
                                                        TimeZoneInfo.Utc,
                                                        TimeZoneInfo.Local);

                    // Day changes are detected in local time by day of year and year together, so
                    // the same day of year in a different year still starts a new session.
                    if (sentAt.DayOfYear != a_lastDateTime.DayOfYear || sentAt.Year != a_lastDateTime.Year)
                    {
                        if (a_headerOpened)
                        {
                            string timeline = a_lastDateTime.ToString("R");
                            timeline = timeline.Replace(" GMT", "");

                            // A closing line in the middle of the file gets two extra blank lines
                            // to separate it from the next session.
                            data = new UTF8Encoding().GetBytes("Session Close (" + Name + "): " + timeline + "\r\n\r\n\r\n");
                            a_fileStream.Write(data, 0, data.Length);
                        }

                        a_headerOpened = true;

                        string timelineStart = sentAt.ToString("R");
                        timelineStart = timelineStart.Replace(" GMT", "");

                        data = new UTF8Encoding().GetBytes("Session Start (" + Account + ":" + Name + "): " + timelineStart + "\r\n");
                        a_fileStream.Write(data, 0, data.Length);
                    }

                    // "0#" pads to two digits, so 9:05 prints as "[09:05]".
                    string msg = "[" + sentAt.Hour.ToString("0#") + ":" + sentAt.Minute.ToString("0#") + "]"
                               + " " + message.FromDisplay + ": " + message.TextDisplay + "\r\n";
                    data = new UTF8Encoding().GetBytes(msg);
                    a_fileStream.Write(data, 0, data.Length);

                    a_lastDateTime = sentAt;
                }
            }

            return a_headerOpened;
        }

        /// <summary>
        /// Does nothing outside month view.
        /// </summary>
        public void UpdateCalendar(Calendar a_calendar)
        {
            if (a_calendar.DisplayMode != CalendarMode.Month)
            {
                return;
            }

            DateTime start = a_calendar.DisplayDate;

            // The range runs from DisplayDate to one month later, whatever day DisplayDate falls
            // on.
            DateTime end = start.AddMonths(1);

            foreach (ConversationWeek week in Weeks)
            {
                // Only weeks in range that are not yet loaded are requested.
                if (week.MatchesDates(start, end) && !week.Loaded)
                {
                    week.RequestMessages();
                }
            }

            a_calendar.BlackoutDates.Clear();

            while (start < end)
            {
                bool hasMessage = false;

                foreach (ConversationWeek week in Weeks)
                {
                    if (week.HasMessagesOnDate(start))
                    {
                        hasMessage = true;

                        break;
                    }
                }

                // Any exception from adding a blackout day is swallowed, and that day simply stays
                // enabled.
                try
                {
                    if (!hasMessage)
                    {
                        a_calendar.BlackoutDates.Add(new CalendarDateRange(start));
                    }
                }
                catch
                {
                }

                start = start.AddDays(1);
            }
        }

        /// <summary>
        /// Deletes only from the first week that holds the message; if no week holds it, nothing
        /// happens and the handler is not called.
        /// </summary>
        public void DeleteMessage(Message a_message, ConversationWeek.DeleteMessageCompletedEventHandler a_handler)
        {
            foreach (ConversationWeek week in Weeks)
            {
                if (week.Messages.IndexOf(a_message) != -1)
                {
                    week.DeleteMessage(a_message, a_handler);

                    break;
                }
            }
        }

        /// <summary>
        /// True if any week is unloaded; false with no weeks.
        /// </summary>
        public bool NeedsToDownload
        {
            get
            {
                foreach (ConversationWeek week in Weeks)
                {
                    if (!week.Loaded)
                    {
                        return true;
                    }
                }

                return false;
            }
        }
    }
}
