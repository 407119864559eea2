/*
 * Models one chat message and the display values derived from it. Reading TextBlock builds a new
 * WPF TextBlock by splitting Text at anchor tags. Plain segments have their remaining tags
 * stripped and three entities decoded. Absolute http or https links become Hyperlinks that open
 * through Process.Start, and any other anchor shows only its display text. FromDisplay,
 * TextDisplay and TimeDisplay are computed on each read. Only BackgroundColor, BorderColor and
 * Opacity raise PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Windows;

namespace DorriTor
{
    public class Message : INotifyPropertyChanged
    {
        public long Timestamp { get; set; }

        public string Text { get; set; }
        public string Type { get; set; }

        public string From { get; set; }
        public string FromColor { get; set; }
        public bool FromVisible { get; set; }

        public bool Incoming { get; set; }

        public TextBlock TextBlock
        {
            get
            {
                // A fresh TextBlock is built on every read, so each access returns a separate
                // control with its own inlines.
                TextBlock l_textBlock = new TextBlock();
                l_textBlock.TextWrapping = TextWrapping.Wrap;

                // The lazy groups keep two anchors in one message as separate matches. Only an
                // anchor whose sole attribute is a double-quoted href matches; any other form is
                // treated as markup and removed by the tag stripping below.
                Regex l_regex = new Regex("<a href=\"(.*?)\">(.*?)</a>");

                string l_text = null;
                int l_startPos = 0;

                foreach(Match l_match in l_regex.Matches(this.Text))
                {
                    if (l_match.Index != l_startPos)
                    {
                        l_text = this.Text.Substring(l_startPos, l_match.Index - l_startPos);
                        // Tags are stripped before entities are decoded, so "&lt;b&gt;" shows as
                        // "<b>" instead of vanishing.
                        l_text = System.Text.RegularExpressions.Regex.Replace(l_text, "<(.|\n)*?>", string.Empty);
                        l_text = l_text.Replace("&gt;", ">");
                        l_text = l_text.Replace("&lt;", "<");
                        // &amp; is decoded last, so "&amp;lt;" becomes "&lt;" and not "<".
                        l_text = l_text.Replace("&amp;", "&");

                        l_textBlock.Inlines.Add(l_text);
                    }

                    string l_url = l_match.Groups[1].Value;
                    string l_display = l_match.Groups[2].Value;

                    Uri l_uri = new Uri(l_url, UriKind.RelativeOrAbsolute);
                    // Only absolute http and https links become clickable; a relative href or any
                    // other scheme falls through and shows just its display text.
                    if (IsWebUri(l_uri))
                    {
                        Hyperlink l_hyperLink = new Hyperlink(new Run(l_display));
                        l_hyperLink.NavigateUri = l_uri;
                        l_hyperLink.Click += ((a_sender, a_args) =>
                            {
                                // The URI is checked again at click time because NavigateUri can
                                // be changed after the hyperlink is built.
                                if (!IsWebUri(l_hyperLink.NavigateUri)) return;
                                ProcessStartInfo l_info = new ProcessStartInfo(l_hyperLink.NavigateUri.AbsoluteUri);
                                Process.Start(l_info);
                            });
                        l_textBlock.Inlines.Add(l_hyperLink);
                    }
                    else
                    {
                        l_textBlock.Inlines.Add(l_display);
                    }

                    // Moves past the whole anchor so the next gap, or the trailing text, starts
                    // right after the closing tag.
                    l_startPos = l_match.Index + l_match.Length;
                }
            
                // Handles text after the last anchor, or the whole message when there are no
                // anchors, with the same stripping and decoding. An empty Text adds no inlines.
                if (l_startPos < this.Text.Length)
                {
                    l_text = this.Text.Substring(l_startPos);
                    l_text = System.Text.RegularExpressions.Regex.Replace(l_text, "<(.|\n)*?>", string.Empty);
                    l_text = l_text.Replace("&gt;", ">");
                    l_text = l_text.Replace("&lt;", "<");
                    l_text = l_text.Replace("&amp;", "&");

                    l_textBlock.Inlines.Add(l_text);
                }

                return l_textBlock;
            }
        }

        private static bool IsWebUri(Uri a_uri)
        {
            return a_uri != null && a_uri.IsAbsoluteUri &&
                (a_uri.Scheme == Uri.UriSchemeHttp || a_uri.Scheme == Uri.UriSchemeHttps);
        }

        public string FromDisplay
        {
            get
            {
                // Cuts at the first '@', so "user@host/res" shows as "user"; a sender without '@'
                // is shown unchanged.
                int l_pos = this.From.IndexOf('@');
                if (l_pos != -1)
                {
                    return this.From.Substring(0, l_pos);
                }
                return this.From;
            }
        }

        public string TextDisplay
        {
            get
            {
                // Unlike TextBlock, this only strips tags and decodes no entities, so "a &amp; b"
                // stays as written.
                return System.Text.RegularExpressions.Regex.Replace(this.Text, "<(.|\n)*?>", string.Empty);
            } 
        }

        public virtual string TimeDisplay
        {
            get
            {
                // Timestamp is read as milliseconds since the Unix epoch. Integer division drops
                // the sub-second part, so 1500 gives 1 second. The result is converted from UTC to
                // local time and formatted with the culture's long time pattern.
                DateTime l_time = new DateTime(1970, 1, 1);
                l_time = l_time.AddSeconds(this.Timestamp / 1000);
                l_time = TimeZoneInfo.ConvertTime(l_time, TimeZoneInfo.Utc, TimeZoneInfo.Local);
                return l_time.ToString("T");
            }
        }

        /// <summary>
        /// Colors are kept as strings, and both start as "transparent"; opacity starts at 1, which
        /// is fully opaque.
        /// </summary>
        string m_backgroundColor = "transparent";
        string m_borderColor = "transparent";
        double m_opacity = 1;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetField<T>(ref T field, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        public string BackgroundColor
        {
            get { return m_backgroundColor; }
            set { SetField(ref m_backgroundColor, value, "BackgroundColor"); }
        }
        public string BorderColor
        {
            get { return m_borderColor; }
            set { SetField(ref m_borderColor, value, "BorderColor"); }
        }
        public double Opacity
        {
            get { return m_opacity; }
            set { SetField(ref m_opacity, value, "Opacity"); }
        }
    }
}
