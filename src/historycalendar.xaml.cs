/*
 * Shows one conversation's history as a calendar beside a message view, keeping the view's current
 * date in step with the selected day. After each change to the selection, the shown month or the
 * display mode, the calendar is handed to the conversation's UpdateCalendar. Setting Conversation
 * moves the ConversationUpdated subscription, shows today and requests the newest week's messages.
 * The first update that reports HasLatestWeek then moves the calendar once to the latest date. A
 * tasks button opens a menu that exports one day or the whole conversation to a text file, or
 * deletes the conversation behind a covering overlay.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Input;
using Microsoft;
using Microsoft.Win32;


namespace DorriTor
{
  /// <summary>
  /// Interaction logic for HistoryCalendar.xaml
  /// </summary>
  public partial class HistoryCalendar : UserControl
  {
    /// <summary>
    /// Backing field for Conversation; null means no conversation is shown, and every handler
    /// checks for that before using it.
    /// </summary>
    private Conversation m_conversation;

    /// <summary>
    /// Set each time a conversation is assigned and cleared by the first update that reports the
    /// latest week. The jump to the latest date therefore happens once per assignment, and later
    /// updates leave the user's own navigation alone.
    /// </summary>
    private bool m_forceLatestDate;


    public HistoryCalendar()
    {
      InitializeComponent();
    }


    private void x_calendar_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
    {
      // A ctrl-click on the selected day clears the selection, and the shown day stays.
      if (x_calendar.SelectedDate != null)
      {
        x_messages.CurrentDate = x_calendar.SelectedDate.Value;
      }
      
      if (Conversation != null)
      {
        // The conversation gets the calendar control itself, so it can refresh it after the
        // selection moves.
        Conversation.UpdateCalendar(x_calendar);
      }
    }


    private void x_calendar_DisplayDateChanged(object sender, CalendarDateChangedEventArgs e)
    {
      if (Conversation != null)
      {
        Conversation.UpdateCalendar(x_calendar);
      }
    }


    private void x_calendar_DisplayModeChanged(object sender, CalendarModeChangedEventArgs e)
    {
      if (Conversation != null)
      {
        Conversation.UpdateCalendar(x_calendar);
      }
    }


    /// <summary>
    /// If a CalendarItem still holds mouse capture after a button release, capture is released.
    /// Later mouse input then goes to the element under the pointer rather than staying with the
    /// calendar.
    /// </summary>
    private void x_calendar_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
      if (Mouse.Captured is CalendarItem)
      {
        Mouse.Capture(null);
      }
    }


    private void x_conversationTasks_Click(object sender, RoutedEventArgs e)
    {
      // A new menu is built on each click; with no conversation it opens with no items.
      ContextMenu l_menu = new ContextMenu();
      MenuItem l_item = null;

      if (Conversation != null)
      {
        l_item = new MenuItem();
        l_item.Header = "Export Day...";

        // With no messages shown for the selected day, or no day selected, there is nothing to
        // export, so Export Day is disabled.
        if (x_messages.x_messages.Items.Count == 0 || x_calendar.SelectedDate == null)
          l_item.IsEnabled = false;

        l_item.Click += delegate(Object a_sender, RoutedEventArgs a_args)
        {
          SaveFileDialog l_save = new SaveFileDialog();
          l_save.DefaultExt = ".txt";
          // The suggested name joins account, conversation name and the selected day in the
          // current culture's long date pattern.
          l_save.FileName = Conversation.Account + " - " + Conversation.Name + " - " +
                            x_calendar.SelectedDate.Value.ToString("D") + ".txt";
          l_save.Filter = "Text File (*.txt)|*.txt";

          // ShowDialog returns a nullable bool, and only true means a file name was confirmed;
          // false or null leaves nothing written.
          bool? l_result = l_save.ShowDialog();

          if (l_result == true)
          {
            String l_filename = l_save.FileName;

            // ExportDay reports failure through its return value, which is turned into an error
            // box here.
            if (!Conversation.ExportDay(x_calendar.SelectedDate.Value, l_filename))
            {
              MessageBox.Show("Unable to export the conversation to " + l_filename + ".", "Export Day", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
          }
        };

        l_menu.Items.Add(l_item);

        l_item = new MenuItem();
        l_item.Header = "Export All...";

        l_item.Click += delegate(Object a_sender, RoutedEventArgs a_args)
        {
          // When the conversation still has history to fetch, a modal progress window owned by
          // this control's window runs first. The save dialog appears only after it closes.
          if (Conversation.NeedsToDownload)
          {
            HistoryProgress l_progress = new HistoryProgress(Conversation);
            l_progress.Owner = Window.GetWindow(this);
            l_progress.ShowDialog();
          }

          SaveFileDialog l_save = new SaveFileDialog();
          l_save.DefaultExt = ".txt";
          l_save.FileName = Conversation.Account + " - " + Conversation.Name + ".txt";
          l_save.Filter = "Text File (*.txt)|*.txt";

          bool? l_result = l_save.ShowDialog();

          if (l_result == true)
          {
            String l_filename = l_save.FileName;

            if (!Conversation.ExportAll(l_filename))
            {
              MessageBox.Show("Unable to export the conversation to " + l_filename + ".", "Export All", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
          }
        };

        l_menu.Items.Add(l_item);

        l_menu.Items.Add(new Separator());

        l_item = new MenuItem();
        l_item.Header = "Delete All...";

        l_item.Click += delegate(Object a_sender, RoutedEventArgs a_args)
        {
          String l_message = "Permenantly delete the conversation between " + Conversation.User + " and " +
                             Conversation.NameDisplay + "?";

          // Group conversations get wording that says the deletion applies to all users.
          if (Conversation.IsGroup == true)
          {
            l_message = "Permenantly delete the group conversation " + Conversation.NameDisplay + " for all users?";
          }

          if (MessageBox.Show(l_message, "Delete Conversation", MessageBoxButton.YesNo, MessageBoxImage.Hand) ==
              MessageBoxResult.Yes)
          {
            // The overlay stays up until the deletion callback hides it.
            x_deletingOverlay.Visibility = Visibility.Visible;
            x_deletingText.Visibility = Visibility.Visible;

            // Kept in a local so the completion callback works on this user even if Conversation
            // is reassigned before deletion finishes.
            User l_user = Conversation.User;

            l_user.DeleteConversation(Conversation, delegate(Object a_s, EventArgs a_e)
                                                   {
                                                     x_deletingOverlay.Visibility = Visibility.Hidden;
                                                     x_deletingText.Visibility = Visibility.Hidden;

                                                     // History is requested again so the owning list can
                                                     // reflect the deletion.
                                                     l_user.RequestHistory(false);
                                                   });
          }
        };

        l_menu.Items.Add(l_item);
      }

      // The menu is anchored below the clicked button; if the sender is not a Button, the target
      // is null.
      l_menu.PlacementTarget = sender as Button;
      l_menu.Placement = PlacementMode.Bottom;
      l_menu.IsOpen = true;
    }


    private void OnConversationUpdated(Object a_sender, EventArgs a_args)
    {
      if (Conversation != null)
      {
        // Both conditions must hold. Updates that arrive before the latest week is available only
        // refresh the calendar and keep the jump pending.
        if (m_forceLatestDate == true && Conversation.HasLatestWeek == true)
        {
          m_forceLatestDate = false;

          DateTime l_latestDate = Conversation.LatestDate;
          // The display date is the first of the latest date's month. A latest date on the 17th
          // gives day 1 of that same month and year, so the month holding the latest date is
          // shown.
          x_calendar.DisplayDate = new DateTime(l_latestDate.Year, l_latestDate.Month, 1);
          x_messages.CurrentDate = l_latestDate;
          x_calendar.SelectedDate = l_latestDate;
        }

        Conversation.UpdateCalendar(x_calendar);
      }
    }


    public Conversation Conversation
    {
      get
      {
        return m_conversation;
      }

      set
      {
        // The handler is removed from the old conversation first, so its updates no longer drive
        // this control.
        if (Conversation != null)
        {
          Conversation.ConversationUpdated -= OnConversationUpdated;
        }

        m_conversation = value;
        // The message view follows the same conversation, including null.
        x_messages.Conversation = Conversation;

        if (Conversation != null)
        {
          // The trailing space separates the name from the network text beside it.
          x_conversationName.Text = m_conversation.Name + " ";
          x_conversationNetwork.Text = "on " + m_conversation.MediumDisplay;

          m_forceLatestDate = true;
          Conversation.ConversationUpdated += OnConversationUpdated;

          // The calendar is refreshed for the new conversation before today is selected.
          Conversation.UpdateCalendar(x_calendar);

          try
          {
            x_calendar.DisplayDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            x_messages.CurrentDate = DateTime.Now;
            x_calendar.SelectedDate = DateTime.Now;
          }
          catch
          {
          }

          // The latest week is requested after today is shown, so the jump waits for its messages.
          if (Conversation.Weeks.Count > 0)
          {
            Conversation.Weeks[Conversation.Weeks.Count - 1].RequestMessages();
          }
        }
      }
    }

  }
}
