/*
 * Holds one week of a conversation's message history, fetches it from a history endpoint and
 * deletes single messages from it. RequestMessages starts an async download; HistoryDownloaded
 * parses the XML reply, sorts the messages by timestamp, puts a Timestamp marker before each new
 * day, records which days have messages and then raises WeekLoaded. Conversation must be set
 * before either request, because both URLs are built from its user, ID and type. The date helpers
 * map a DateTime to the Year and Week pair using seven-day blocks counted from January 1, not ISO
 * weeks. Timestamp is a marker Message that displays as a long date header.
 */
namespace DorriTor {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;
	using System.Net;
	using System.Xml;

	public class ConversationWeek {
		public delegate void DeleteMessageCompletedEventHandler( object sender, EventArgs e );
		public delegate void WeekLoadedHandler( object sender, EventArgs e );

		public event WeekLoadedHandler WeekLoaded;

		public string ErrorMessage { get; set; }
		/// <summary>
		/// Keys are midnight dates and every value is true, so this works as a set of days that
		/// have messages. HistoryDownloaded fills it.
		/// </summary>
		public Dictionary<DateTime, bool> MessageDates { get; set; }
		public List<Message> Messages { get; set; }
		public Conversation Conversation { get; set; }
		public DebugLog DebugLog { get; set; }
		public bool Loaded { get; set; }
		/// <summary>
		/// Zero-based index computed as (DayOfYear - 1) / 7, so January 1 to 7 is week 0 and day
		/// 366 of a leap year is week 52.
		/// </summary>
		public int Week { get; set; }
		public int Year { get; set; }

		public ConversationWeek( DebugLog a_debugLog ) {
			Loaded = false;
			DebugLog = a_debugLog;
			MessageDates = new Dictionary<DateTime, bool>();
			Messages = new List<Message>();
		}

		/// <summary>
		/// Resetting Loaded makes the next RequestMessages download again. The collections are
		/// replaced rather than emptied, so references taken earlier still hold the old items.
		/// </summary>
		public void Clear() {
			Loaded = false;
			MessageDates = new Dictionary<DateTime, bool>();
			Messages = new List<Message>();
		}

		/// <summary>
		/// Identifies the message to the server by its content rather than by an ID. The payload is
		/// a big-endian Int32 identifier length, then the identifier, then the big-endian Int64
		/// timestamp, Base64-encoded and percent-escaped into the data parameter.
		/// </summary>
		public void DeleteMessage( Message a_message, DeleteMessageCompletedEventHandler a_handler ) {
            using ( var l_webClient = new WebClient() ) {
				Int64 l_timestamp = a_message.Timestamp;
				Byte[] l_timestampBytes = BitConverter.GetBytes( l_timestamp );
				if ( BitConverter.IsLittleEndian ) {
					Array.Reverse( l_timestampBytes );
				}

				var l_messageString = new UTF8Encoding().GetBytes( a_message.Text );
				// The cast keeps only the low 16 bits of the UTF-8 byte count.
				Int16 l_messageStringLength = unchecked( ( Int16 )l_messageString.Length );
				Byte[] l_messageStringLengthBytes = BitConverter.GetBytes( l_messageStringLength );
				if ( BitConverter.IsLittleEndian ) {
					Array.Reverse( l_messageStringLengthBytes );
				}

				Byte[] l_messageIdentifier = null;
				// One-to-one layout is type 0x02, a direction byte (0x01 incoming, 0x02 outgoing),
				// a big-endian Int16 length, then the text bytes. For the text "hi" this is 2 + 2
				// + 2 = 6 bytes.
				if ( !Conversation.IsGroup ) {
					Byte messageType = 0x02;
					Byte messageDirection = a_message.Incoming ? Convert.ToByte( 0x01 ) : Convert.ToByte( 0x02 );
					l_messageIdentifier = new Byte[2 + l_messageStringLengthBytes.Length + l_messageString.Length];
					l_messageIdentifier[0] = messageType;
					l_messageIdentifier[1] = messageDirection;
					Buffer.BlockCopy( l_messageStringLengthBytes, 0, l_messageIdentifier, 2, l_messageStringLengthBytes.Length );
					Buffer.BlockCopy( l_messageString, 0, l_messageIdentifier, 2 + l_messageStringLengthBytes.Length, l_messageString.Length );
				}
				else {
					// Group layout has no direction byte. It is type 0x03 followed by the
					// length-prefixed sender name and then the length-prefixed text.
					Byte messageType = 0x03;
					var l_fromString = new UTF8Encoding().GetBytes( a_message.From );
					Int16 l_fromStringLength = unchecked( ( Int16 )l_fromString.Length );
					Byte[] l_fromStringLengthBytes = BitConverter.GetBytes( l_fromStringLength );
					if ( BitConverter.IsLittleEndian ) {
						Array.Reverse( l_fromStringLengthBytes );
					}

					l_messageIdentifier = new Byte[1 + l_fromStringLengthBytes.Length + l_fromString.Length + l_messageStringLengthBytes.Length + l_messageString.Length];
					l_messageIdentifier[0] = messageType;
					Buffer.BlockCopy( l_fromStringLengthBytes, 0, l_messageIdentifier, 1, l_fromStringLengthBytes.Length );
					Buffer.BlockCopy( l_fromString, 0, l_messageIdentifier, 1 + l_fromStringLengthBytes.Length, l_fromString.Length );
					Buffer.BlockCopy( l_messageStringLengthBytes, 0, l_messageIdentifier, 1 + l_fromStringLengthBytes.Length + l_fromString.Length, l_messageStringLengthBytes.Length );
					Buffer.BlockCopy( l_messageString, 0, l_messageIdentifier, 1 + l_fromStringLengthBytes.Length + l_fromString.Length + l_messageStringLengthBytes.Length, l_messageString.Length );
				}

				Int32 l_identifierLength = l_messageIdentifier.Length;
				Byte[] l_identifierLengthBytes = BitConverter.GetBytes( l_identifierLength );
				if ( BitConverter.IsLittleEndian ) {
					Array.Reverse( l_identifierLengthBytes );
				}

				// Bytes are copied as length, identifier, timestamp. The one-to-one "hi" example
				// gives 4 + 6 + 8 = 18 bytes.
				Byte[] l_urlBytes = new Byte[l_identifierLengthBytes.Length + l_timestampBytes.Length + l_messageIdentifier.Length];
				Buffer.BlockCopy( l_identifierLengthBytes, 0, l_urlBytes, 0, l_identifierLengthBytes.Length );
				Buffer.BlockCopy( l_messageIdentifier, 0, l_urlBytes, l_identifierLengthBytes.Length, l_messageIdentifier.Length );
				Buffer.BlockCopy( l_timestampBytes, 0, l_urlBytes, l_identifierLengthBytes.Length + l_messageIdentifier.Length, l_timestampBytes.Length );

				String l_escapedIdentifier = Uri.EscapeDataString( Convert.ToBase64String( l_urlBytes ) );
				var l_url = new Uri( "https://127.0.0.1/history/?im=" + Uri.EscapeDataString( Conversation.User.Username ) + "&conversation=" + Uri.EscapeDataString( Conversation.ID ) + "&week=" + Week + "&year=" + Year + "&data=" + l_escapedIdentifier );
				DebugLog.Add( DebugLog.Normal, "History Delete Request: " + l_url );
				// On success the message leaves Messages. On error or cancellation its Opacity
				// goes back to 1.0. In both cases the caller's handler runs with null event args.
				l_webClient.UploadDataCompleted += ( sender, e ) => {
					if ( ( e.Error == null ) && !e.Cancelled ) {
						Messages.Remove( a_message );
					}
					else {
						a_message.Opacity = 1.0;
						DebugLog.Add( DebugLog.Error, "History Delete Error (" + l_url + "): " + e.Error );
					}

					a_handler( this, null );
				};
				l_webClient.UploadDataAsync( l_url, "DELETE", new UTF8Encoding().GetBytes( "" ) );
			}
		}

		/// <summary>
		/// If Loaded is already true, this raises WeekLoaded synchronously and makes no request.
		/// Loaded is set before the download starts, so a second call while it is pending fires
		/// WeekLoaded before any messages arrive. A failed load also stays Loaded until Clear is
		/// called.
		/// </summary>
		public void RequestMessages() {
			if ( Loaded ) {
				if ( WeekLoaded != null ) {
					WeekLoaded( this, null );
				}

				return;
			}

			Loaded = true;
			using ( var l_webClient = new WebClient() ) {
				var l_url = new Uri( "https://127.0.0.1/history/?im=" + Uri.EscapeDataString( Conversation.User.Username ) + "&conversation=" + Uri.EscapeDataString( Conversation.ID ) + "&week=" + Week + "&year=" + Year + "&type=" + Uri.EscapeDataString( Conversation.Type ) );
				DebugLog.Add( DebugLog.Normal, "History Message Request: " + l_url );
				l_webClient.DownloadDataCompleted += new DownloadDataCompletedEventHandler( HistoryDownloaded );
				l_webClient.DownloadDataAsync( l_url );
			}
		}

		/// <summary>
		/// Any exception sets ErrorMessage and still raises WeekLoaded. That includes reading
		/// e.Result after a failed download and a message node without a timestamp attribute, so
		/// listeners must check ErrorMessage.
		/// </summary>
		void HistoryDownloaded( object sender, DownloadDataCompletedEventArgs e ) {
			String l_sentColor = "#3B568B";
			String l_receivedColor = "#AF8955";
			try {
				var l_responseString = Encoding.UTF8.GetString( e.Result );
				var l_messagesArray = new List<Message>();
				var l_xmlDoc = new XmlDocument();
				l_xmlDoc.LoadXml( l_responseString );
				var l_historyNodes = l_xmlDoc.SelectNodes( "/response/message" );
				foreach ( XmlNode l_messageNode in l_historyNodes ) {
					Int64 l_timestamp = Convert.ToInt64( l_messageNode.Attributes["timestamp"].Value );
					String l_type = l_messageNode.Attributes["type"] != null ? l_messageNode.Attributes["type"].Value : "";
					String l_text = l_messageNode.InnerText;
					String l_fromColor = l_sentColor;
					// By default a message counts as sent by the account. A type containing
					// "incoming" switches it to the conversation's name and the received colour.
					String l_name = Conversation.Account;
					bool l_incoming = false;
					if ( l_type.IndexOf( "incoming" ) != -1 ) {
						l_fromColor = l_receivedColor;
						l_name = Conversation.Name;
						l_incoming = true;
					}
					// A from attribute replaces the name and chooses the colour by a
					// case-insensitive comparison with Account. Incoming still comes only from the
					// type.
					if ( l_messageNode.Attributes["from"] != null ) {
						l_name = l_messageNode.Attributes["from"].Value;
						if ( l_name.ToLower() == Conversation.Account.ToLower() ) {
							l_fromColor = l_sentColor;
						}
						else {
							l_fromColor = l_receivedColor;
						}
					}

					l_messagesArray.Add( new Message {
						Timestamp = l_timestamp,
						From = l_name,
						FromColor = l_fromColor,
						Type = l_type,
						Text = l_text,
						Incoming = l_incoming
					} );
				}

				// Timestamps are Unix milliseconds. List.Sort is unstable, so messages with equal
				// timestamps may swap order.
				l_messagesArray.Sort(
					( Message a_message1, Message a_message2 ) => {
						return a_message1.Timestamp.CompareTo( a_message2.Timestamp );
					}
				);

				// The 1800 start date makes the first message always get a day marker and always
				// show its sender.
				String l_previousFrom = "";
				String l_previousType = "";
				DateTime l_previousDateTime = new DateTime( 1800, 1, 1 );
				foreach ( Message l_message in l_messagesArray ) {
					DateTime l_dateTime = new DateTime( 1970, 1, 1 );
					// Integer division drops the milliseconds. No time-zone conversion is applied,
					// so days are grouped by UTC date.
					l_dateTime = l_dateTime.AddSeconds( l_message.Timestamp / 1000 );
					if ( ( l_dateTime.DayOfYear != l_previousDateTime.DayOfYear ) || ( l_dateTime.Year != l_previousDateTime.Year ) ) {
						Messages.Add( new Timestamp {
							Timestamp = l_message.Timestamp
						} );
					}

					// The sender is shown when sender or type changes, or after a gap of more than
					// five minutes. With the same sender at 10:00 and 10:04 the second is hidden;
					// at 10:06 it would be shown.
					if ( !l_previousFrom.Equals( l_message.From ) || !l_previousType.Equals( l_message.Type ) ) {
						l_message.FromVisible = true;
					}
					else {
						TimeSpan l_difference = l_dateTime.Subtract( l_previousDateTime );
						if ( l_difference.TotalMinutes > 5.0 ) {
							l_message.FromVisible = true;
						}
						else {
							l_message.FromVisible = false;
						}
					}

					Messages.Add( l_message );
					l_previousDateTime = l_dateTime;
					l_previousFrom = l_message.From;
					l_previousType = l_message.Type;
					DateTime l_cleanDate = new DateTime( l_dateTime.Year, l_dateTime.Month, l_dateTime.Day );
					MessageDates[l_cleanDate] = true;
				}

				DebugLog.Add( DebugLog.Normal, "History Message Response: " + Messages.Count + " messages." );
				ErrorMessage = null;
				if ( WeekLoaded != null ) {
					WeekLoaded( this, null );
				}
			}
			catch ( Exception l_e ) {
				DebugLog.Add( DebugLog.Error, "History Message Exception: " + l_e );
				ErrorMessage = "Error loading messages.";
				if ( WeekLoaded != null ) {
					WeekLoaded( this, null );
				}
			}
		}

		/// <summary>
		/// The time of day is ignored. The result is only meaningful once HistoryDownloaded has
		/// filled MessageDates.
		/// </summary>
		public bool HasMessagesOnDate( DateTime a_time ) {
			var l_date = new DateTime( a_time.Year, a_time.Month, a_time.Day );
			if ( MessageDates.ContainsKey( l_date ) ) {
				return true;
			}

			return false;
		}

		/// <summary>
		/// True when this week overlaps the range. Years strictly inside the range match whole. For
		/// example, 2020-12-20 to 2021-01-10 matches Year 2021 Week 1, because weekEnd is (10 - 1)
		/// / 7 = 1.
		/// </summary>
		public bool MatchesDates( DateTime a_start, DateTime a_end ) {
			int l_yearStart = a_start.Year;
			int l_yearEnd = a_end.Year;
			if ( ( Year >= l_yearStart ) && ( Year <= l_yearEnd ) ) {
				int l_weekStart = ( ( a_start.DayOfYear - 1 ) / 7 );
				int l_weekEnd = ( ( a_end.DayOfYear - 1 ) / 7 );
				if ( ( l_yearStart == Year ) && ( l_yearEnd == Year ) ) {
					if ( ( l_weekStart <= Week ) && ( l_weekEnd >= Week ) ) {
						return true;
					}
				}
				else if ( l_yearStart == Year ) {
					if ( l_weekStart <= Week ) {
						return true;
					}
				}
				else if ( l_yearEnd == Year ) {
					if ( l_weekEnd >= Week ) {
						return true;
					}
				}
				else {
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// January 8 is day 8, and (8 - 1) / 7 = 1, so it matches Week 1.
		/// </summary>
		public bool MatchesDate( DateTime a_time ) {
			if ( a_time.Year != Year ) {
				return false;
			}

			int l_week = ( ( a_time.DayOfYear - 1 ) / 7 );
			if ( Week != l_week ) {
				return false;
			}

			return true;
		}

		/// <summary>
		/// Returns null for a date outside this week, but an empty list for a date inside it that
		/// has no messages. Day markers are included, because they carry their message's timestamp.
		/// </summary>
		public List<Message> MessagesForDate( DateTime a_date ) {
			if ( !MatchesDate( a_date ) ) {
				return null;
			}

			var l_messages = new List<Message>();
			foreach ( Message l_message in Messages ) {
				var l_date = new DateTime( 1970, 1, 1 );
				l_date = l_date.AddSeconds( l_message.Timestamp / 1000 );
				if ( ( a_date.DayOfYear == l_date.DayOfYear ) && ( a_date.Year == l_date.Year ) ) {
					l_messages.Add( l_message );
				}
			}

			return l_messages;
		}

		/// <summary>
		/// After a load the last item is the newest message, since the list was built in sorted
		/// order. An empty week returns the local current time, while a non-empty week returns a
		/// UTC-based date.
		/// </summary>
		public DateTime LatestDate {
			get {
				if ( Messages.Count == 0 ) {
					return DateTime.Now;
				}

				Message l_message = Messages.Last();
				DateTime l_dateTime = new DateTime( 1970, 1, 1 );
				l_dateTime = l_dateTime.AddSeconds( l_message.Timestamp / 1000 );
				return l_dateTime;
			}
		}
	}

	/// <summary>
	/// Day-header item inserted by HistoryDownloaded before the first message of each day. It shows
	/// the date with the current culture's long date pattern.
	/// </summary>
	class Timestamp : Message {
		public override String TimeDisplay {
			get {
				DateTime l_dateTime = new DateTime( 1970, 1, 1 );
				l_dateTime = l_dateTime.AddSeconds( Timestamp / 1000 );
				return l_dateTime.ToString( "D" );
			}
		}

		public Boolean IsTimestamp {
			get {
				return true;
			}
		}
	}
}
