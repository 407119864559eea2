/*
 * A WPF user control that lists one conversation's messages for a single date. Setting
 * Conversation detaches the update handler from the previous conversation, clears the new one,
 * shows a loading panel and attaches the handler. Setting CurrentDate stores the date, empties the
 * list and calls LoadWeek on the conversation. Each ConversationUpdated event rebuilds the list
 * from the messages for the stored date. Conversation must be set before CurrentDate, because the
 * date setter calls into the conversation.
 */
namespace DorriTor
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;

    #endregion

    /// <summary>
    /// Interaction logic for Messages.xaml
    /// </summary>
    public partial class Messages : UserControl
    {
        #region Attributes 

        /// <summary>
        /// The conversation whose ConversationUpdated event is handled here; it is replaced only
        /// through the Conversation setter.
        /// </summary>
        private Conversation m_conversation;
        /// <summary>
        /// The date whose messages are shown; it stays DateTime.MinValue until CurrentDate is set.
        /// </summary>
        private DateTime m_currentDate;

        #endregion

        #region Constructor 

        /// <summary>
        /// Constructor
        /// </summary>
        public Messages()
        {
            this.InitializeComponent();
        }

        #endregion

        #region Methods 

        #region Event Handlers

        /// <summary>
        /// Rebuilds the list on every update, and is also called directly with null arguments after
        /// a delete. Any exception is shown as text in the loading panel instead of propagating.
        /// </summary>
        private void OnConversationUpdated(object a_sender, EventArgs a_args)
        {
            try
            {
                x_messages.Items.Clear();

                List<Message> messagesToShow = m_conversation.MessagesForDate(m_currentDate);

                x_loading.Visibility = Visibility.Hidden;
                // "D" is the culture's long date pattern, so the wording depends on the current
                // culture.
                x_messagesEmpty.Text = "No messages found for " + m_currentDate.ToString("D") + ".";
                if (messagesToShow.Count == 0)
                {
                    x_messagesEmpty.Visibility = Visibility.Visible;
                }
                else
                {
                    x_messagesEmpty.Visibility = Visibility.Hidden;
                }

                foreach (Message message in messagesToShow)
                {
                    x_messages.Items.Add(message);
                }
            }
            catch (Exception e)
            {
                x_loading.Visibility = Visibility.Visible;
                x_loadingText.Text = e.ToString();
            }
        }

        private void menuCopy_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;
            ContentControl contentControl = menuItem.CommandTarget as ContentControl;
            TextBlock textControl = contentControl.Content as TextBlock;
            Message message = contentControl.DataContext as Message;
            // Copying happens only when the item's content is a TextBlock.
            if (textControl != null)
            {
                Clipboard.SetText(message.TextDisplay);
            }
        }

        private void menuDelete_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;
            ContentControl contentControl = menuItem.CommandTarget as ContentControl;
            TextBlock textControl = contentControl.Content as TextBlock;
            Message message = contentControl.DataContext as Message;
            // MessageBoxImage.Hand shows the error (stop) icon beside the confirmation.
            if (textControl != null && MessageBox.Show("Permenantly delete the message \"" + message.TextDisplay + "\"?", "Delete Message", MessageBoxButton.YesNo, MessageBoxImage.Hand) == MessageBoxResult.Yes)
            {
                // Dims the message while the delete is pending; the refresh in the callback
                // removes it from the list.
                message.Opacity = 0.2;
                // The callback refreshes the list for the current date once the conversation
                // reports the delete.
                m_conversation.DeleteMessage(message, (a_sender, a_e) => {
                    this.OnConversationUpdated(null, null);
                });
            }
        }

        private void ContextMenu_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ContextMenu contextMenu = sender as ContextMenu;
            Message message = contextMenu.DataContext as Message;

            // NewValue is a boxed bool, so Equals(true) is true only when the menu has just become
            // visible.
            if (e.NewValue.Equals(true)) // Shown
            {
                message.BackgroundColor = "#E5F3FB";
                message.BorderColor = "#70C0E7";
            }
            else // Hidden
            {
                message.BackgroundColor = "transparent";
                message.BorderColor = "transparent";
            }
        }

        #endregion

        #endregion

        #region Properties
        public Conversation Conversation
        {
            set
            {
                x_messages.Items.Clear();
                if (m_conversation != null)
                {
                    // Detaches from the old conversation so its later updates no longer rebuild
                    // this control's list. Removal matches the delegate by target and method.
                    m_conversation.ConversationUpdated -= new Conversation.ConversationUpdatedHandler(OnConversationUpdated);
                }
                m_conversation = value;
                if (m_conversation != null)
                {
                    // Empties the new conversation before subscribing, so no stale messages appear
                    // until the next load.
                    m_conversation.Clear();
                    x_loading.Visibility = Visibility.Visible;
                    x_loadingText.Text = "Loading...";
                    m_conversation.ConversationUpdated += new Conversation.ConversationUpdatedHandler(OnConversationUpdated);
                }
                else
                {
                    x_loading.Visibility = Visibility.Visible;
                    x_loadingText.Text = "";
                }
            }
        }

        public DateTime CurrentDate
        {
            set
            {
                m_currentDate = value;
                x_messages.Items.Clear();
                // This dereferences m_conversation, so Conversation must already hold a non-null
                // value.
                m_conversation.LoadWeek(value);
            }
        }

        #endregion
    }
}
