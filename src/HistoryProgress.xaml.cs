/*
 * Small progress window that asks every week of a conversation to load its messages and closes
 * itself once each week has reported back. WeekLoaded is subscribed once the window handle exists
 * and removed on close, so a week finishing later cannot touch a closed window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Security.Principal;
using System.Net.NetworkInformation;
using System.ServiceProcess;

namespace DorriTor
{
    public partial class HistoryProgress : Window
    {
        public int LoadedWeeks { get; set; }
        public Conversation Conversation { get; set; }

        public HistoryProgress(Conversation a_conversation)
        {
            this.Conversation = a_conversation;
            this.InitializeComponent();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            Win32Bridge.HideIconAndTitle(this);

            this.LoadedWeeks = 0;
            foreach (ConversationWeek week in this.Conversation.Weeks)
            {
                week.WeekLoaded += this.OnWeekLoaded;
                week.RequestMessages();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            foreach (ConversationWeek week in this.Conversation.Weeks)
            {
                week.WeekLoaded -= this.OnWeekLoaded;
            }
        }

        private void OnWeekLoaded(object a_sender, EventArgs a_args)
        {
            this.LoadedWeeks++;
            // Percent of weeks loaded, truncated: e.g. 1 of 3 gives 33, and the third gives 100
            // and closes the window.
            this.x_progress.Value = (int)(((double)LoadedWeeks / (double)this.Conversation.Weeks.Count) * 100.0);

            if (this.LoadedWeeks == this.Conversation.Weeks.Count)
            {
                this.Close();
            }
        }

    }
}
