/*
 * Lists a user's conversations under a text filter and switches between three panels: that list, a
 * calendar-and-messages view for the selected conversation, and a media viewer. Setting User
 * covers the control with a loading panel, moves the HistoryLoaded subscription to the new user
 * and requests its history. OnHistoryLoaded then puts an error or empty message on the cover, or
 * hides the cover and calls UpdateConversations. UpdateConversations rebuilds the list only when
 * the filtered set has changed, sorts it by NameDisplay and adjusts the filter bar. A tasks menu
 * opens the media viewer, exports each listed conversation to its own text file in a chosen
 * folder, or deletes all conversations and reloads history.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Input;


namespace DorriTor
{
  /// <summary>
  /// Interaction logic for HistoryConversationList.xaml
  /// </summary>
  public partial class HistoryConversationList : UserControl
  {
    /// <summary>
    /// Backing field for User; its HistoryLoaded event is the only path that fills the list.
    /// </summary>
    private User m_user;

    public HistoryConversationList()
    {
      InitializeComponent();
    }


    public User User
    {
      get
      {
        return m_user;
      }

      set
      {
        // Assigning the same user again returns early, so history is not requested twice and the
        // loading cover does not flash.
        if (m_user == value) return;
        // The cover stays visible until OnHistoryLoaded decides what to show.
        x_loading.Visibility = Visibility.Visible;
        x_loadingText.Text = "Loading...";
        x_calendarAndMessages.Visibility = Visibility.Hidden;
        // The media view shows the previous user's files, so it is closed as well.
        x_mediaViewer.User = null;
        x_mediaViewer.Visibility = Visibility.Hidden;

        if (User != null)
        {
          // The old user's handler is removed so its loads cannot overwrite the new user's list.
          User.HistoryLoaded -= OnHistoryLoaded;
        }

        m_user = value;

        if (User != null)
        {
          User.HistoryLoaded += OnHistoryLoaded;
          // Subscribing before the request means a HistoryLoaded raised by it, even at once, still
          // reaches OnHistoryLoaded.
          User.RequestHistory(false);
        }
      }

    }


    private void OnHistoryLoaded(Object a_sender, EventArgs e)
    {
      // Senders that are not a User are ignored.
      User l_user = a_sender as User;

      if (l_user == null)
      {
        return;
      }

      // A history error shows the cover again with its text, so no stale list is shown.
      if (l_user.HistoryError != null)
      {
        x_loading.Visibility = Visibility.Visible;
        x_loadingText.Text = l_user.HistoryError;
        return;
      }

      // An empty history keeps the cover up with a message instead of an empty list.
      if (User.Conversations.Count == 0)
      {
        x_loading.Visibility = Visibility.Visible;
        x_loadingText.Text = "No conversations found.";
        return;
      }

      x_loading.Visibility = Visibility.Hidden;

      UpdateConversations();
    }


    private void UpdateConversations()
    {
      // Stays true only while every conversation that matches the filter is already in the list.
      bool l_same = true;

      List<Conversation> l_list = new List<Conversation>();

      foreach (Conversation l_conversation in User.Conversations)
      {
        bool l_bIsItemVisible = false;

        // The match is a case-insensitive substring test, so the filter "ann" matches "Joanna". An
        // empty filter matches every conversation, because any string contains the empty string.
        if (l_conversation.NameDisplay.ToLower().Contains(x_conversationListFilter.Text.ToLower()))
        {
          l_bIsItemVisible = true;
        }

        if (l_bIsItemVisible == true)
        {
          l_list.Add(l_conversation);
          if (x_conversationList.Items.Contains(l_conversation) == false)
          {
            l_same = false;
          }
        }
      }

      // Any filter change or reload closes the open conversation, since it may no longer be
      // listed, and shows the list again.
      x_calendarAndMessages.Conversation = null;
      x_calendarAndMessages.Visibility = Visibility.Hidden;
      x_conversationListFilterItems.Visibility = Visibility.Visible;

      // The list holds A, B and C, and the filter leaves A and B. The counts differ (3 vs 2), so
      // the list is rebuilt. When the counts are equal and every match is already present, the
      // existing items and their order are kept.
      if (x_conversationList.Items.Count != l_list.Count || l_same == false)
      {
        x_conversationList.Items.Clear();

        foreach (Conversation l_conversation in l_list)
        {
          x_conversationList.Items.Add(l_conversation);
        }

        // Sorting is applied to the list's item view by the NameDisplay property, so the order
        // follows display names, not history order.
        x_conversationList.Items.SortDescriptions.Clear();
        x_conversationList.Items.SortDescriptions.Add(new SortDescription("NameDisplay", ListSortDirection.Ascending));
      }

      // The no-match hint is hidden first and shown again only when a filter is typed and nothing
      // matches.
      x_conversationListEmpty.Visibility = Visibility.Hidden;

      // With no filter text, the cue and search icon are shown; typing swaps them for the filter
      // bar and clear button.
      if (x_conversationListFilter.Text.Length == 0)
      {
        x_conversationListFilterBar.Visibility = Visibility.Hidden;
        x_conversationListFilterClear.Visibility = Visibility.Hidden;
        x_conversationListFilterCue.Visibility = Visibility.Visible;
        x_conversationListFilterSearch.Visibility = Visibility.Visible;
      }
      else
      {
        x_conversationListFilterBar.Visibility = Visibility.Visible;
        x_conversationListFilterClear.Visibility = Visibility.Visible;
        x_conversationListFilterCue.Visibility = Visibility.Hidden;
        x_conversationListFilterSearch.Visibility = Visibility.Hidden;

        if (x_conversationList.Items.Count == 0)
        {
          x_conversationListEmpty.Visibility = Visibility.Visible;
        }
      }
    }

    private void x_conversationList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // SelectedItem is null when the selection is cleared, for example by the back button, and
      // then nothing changes.
      Conversation l_conversation = x_conversationList.SelectedItem as Conversation;

      if (l_conversation != null)
      {
        // Only one of the three panels is shown at a time, so opening a conversation closes the
        // media viewer.
        x_mediaViewer.User = null;
        x_mediaViewer.Visibility = Visibility.Hidden;

        x_calendarAndMessages.Conversation = l_conversation;
        x_calendarAndMessages.Visibility = Visibility.Visible;
        x_conversationListFilterItems.Visibility = Visibility.Hidden;
      }
    }


    private void x_conversationListFilter_KeyUp(object sender, KeyEventArgs e)
    {
      // Clearing the text raises TextChanged, which runs UpdateConversations with an empty filter.
      if (e.Key == Key.Escape)
      {
        x_conversationListFilter.Text = "";
      }
    }


    private void x_conversationListFilter_TextChanged(object sender, TextChangedEventArgs e)
    {
      UpdateConversations();
    }


    private void x_conversationListFilterClear_Click(object sender, RoutedEventArgs e)
    {
      x_conversationListFilter.Text = "";
      // Focus returns to the box so typing can resume right after clearing.
      x_conversationListFilter.Focus();
    }

    /// <summary>
    /// Any visibility change, shown or hidden, resets the control to the plain list with nothing
    /// selected.
    /// </summary>
    private void x_history_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      x_conversationList.SelectedItem = null;

      x_mediaViewer.User = null;
      x_mediaViewer.Visibility = Visibility.Hidden;
      x_calendarAndMessages.Conversation = null;
      x_calendarAndMessages.Visibility = Visibility.Hidden;
      x_conversationListFilterItems.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns from the media viewer to the list without touching the selection.
    /// </summary>
    private void x_mediaViewerBack_Click(object sender, RoutedEventArgs e)
    {
      x_mediaViewer.User = null;
      x_mediaViewer.Visibility = Visibility.Hidden;
      x_conversationListFilterItems.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Clearing the selection first matters: otherwise reselecting the same conversation would
    /// raise no SelectionChanged.
    /// </summary>
    private void x_conversationListBack_Click(object sender, RoutedEventArgs e)
    {
      x_conversationList.SelectedItem = null;

      x_calendarAndMessages.Conversation = null;
      x_calendarAndMessages.Visibility = Visibility.Hidden;
      x_conversationListFilterItems.Visibility = Visibility.Visible;
    }

    private void x_conversationListTasks_Click(object sender, RoutedEventArgs e)
    {
			ContextMenu l_menu = new ContextMenu();
			MenuItem l_item = null;

      // The menu is rebuilt on each click, and unlike the calendar's menu it does not check for a
      // user.
      l_item = new MenuItem();
      l_item.Header = "View Media and Files...";

      l_item.Click += delegate(Object a_sender, RoutedEventArgs a_args)
                      {
                        // The media viewer is given the whole user, not one conversation.
                        x_mediaViewer.User = User;
                        x_conversationListFilterItems.Visibility = Visibility.Hidden;
                        x_mediaViewer.Visibility = Visibility.Visible;
                      };

      l_menu.Items.Add(l_item);

      l_menu.Items.Add(new Separator());

      l_item = new MenuItem();
      l_item.Header = "Export All...";

      l_item.Click += delegate(Object a_sender, RoutedEventArgs a_args)
                      {
                        // A Windows Forms folder dialog is used here, opened at the Personal
                        // special folder.
                        System.Windows.Forms.FolderBrowserDialog l_folders =
                          new System.Windows.Forms.FolderBrowserDialog();
                        l_folders.Description = "Choose a directory to export the conversations to";
                        l_folders.SelectedPath =
                          Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                        l_folders.ShowNewFolderButton = true;

                        System.Windows.Forms.DialogResult l_result = l_folders.ShowDialog();

                        if (l_result == System.Windows.Forms.DialogResult.OK)
                        {
													// Exports only the conversations now listed, so an
													// active filter limits the export; each file is
													// named from account and conversation name, with
													// "_" for any character a file name can't hold.
													foreach (Conversation l_conversation in x_conversationList.Items)
													{
                            // Splitting on invalid file-name characters and joining with "_"
                            // replaces each one. On Windows, account "me" and name "a/b" give "me
                            // - a_b.txt" in the chosen folder.
                            String l_filename = System.IO.Path.Combine(l_folders.SelectedPath,
                                                                       String.Join("_", (l_conversation.Account + " - " +
                                                                                         l_conversation.Name).Split(System.IO.Path.GetInvalidFileNameChars())) + ".txt");

                            // As in the single-conversation export, history still to be fetched is
                            // downloaded in a modal progress window before the export.
                            if (l_conversation.NeedsToDownload)
                            {
                              HistoryProgress l_progress = new HistoryProgress(l_conversation);
                              l_progress.Owner = Window.GetWindow(this);
                              l_progress.ShowDialog();
                            }

														// A failed export shows an error box for that file,
														// and the loop goes on to the next conversation.
														if (!l_conversation.ExportAll(l_filename))
														{
															MessageBox.Show("Unable to export the conversation to " + l_filename + ".", "Export All", MessageBoxButton.OK, MessageBoxImage.Hand);
														}
                        }
                        }
                      };

      l_menu.Items.Add(l_item);

      l_menu.Items.Add(new Separator());

      l_item = new MenuItem();
      l_item.Header = "Delete All...";

      l_item.Click += delegate(Object a_sender, RoutedEventArgs a_args)
                      {
                        // The prompt uses the User object's string form.
                        if (
                          MessageBox.Show("Permenantly delete the all the conversations for " + User + @"?",
                                          "Delete All Conversations", MessageBoxButton.YesNo,
                                          MessageBoxImage.Hand) == MessageBoxResult.Yes)
                        {
                          x_deletingOverlay.Visibility = Visibility.Visible;
                          x_deletingText.Visibility = Visibility.Visible;

                          // The callback hides the overlay and requests history again. The reload
                          // goes through OnHistoryLoaded, which refreshes the list or puts a
                          // message on the cover.
                          User.DeleteAllConversations(delegate(Object a_s, EventArgs a_e)
                                                      {
                                                        x_deletingOverlay.Visibility = Visibility.Hidden;
                                                        x_deletingText.Visibility = Visibility.Hidden;

                                                        User.RequestHistory(false);
                                                      });
                        }
                      };

      l_menu.Items.Add(l_item);

      l_menu.PlacementTarget = sender as Button;
      l_menu.Placement = PlacementMode.Bottom;
      l_menu.IsOpen = true;
    }


    public Domain Domain
		{
      get;set;

		}


    public DebugLog DebugLog
    {
      get;
      set;
    }
  }
}
