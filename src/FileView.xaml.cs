/*
 * Shows a text file and keeps appending whatever is written to it afterwards, like a tail view.
 * OnSourceInitialized reads the whole file once, records the byte offset reached in m_position,
 * and starts a FileSystemWatcher on the file's folder, filtered to its name. Each change or delete
 * event is queued to the UI thread, where FileUpdated reads only the bytes past m_position and
 * appends them. OnClosed disposes the watcher so no more updates arrive after the window is gone.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorriTor
{
	public partial class FileView : Window
	{
		/// <summary>
		/// Byte offset in the file up to which text has been shown; it is read and written only on
		/// the UI thread. For example, a 1200-byte file sets it to 1200, and a later write that
		/// grows the file to 1500 appends the 300 new bytes.
		/// </summary>
		long m_position = 0;
		FileSystemWatcher m_watcher;

		//------------------------------------------------------------------------
		public FileView(string a_file)
		{
			InitializeComponent();
			File = a_file;
		}

		//------------------------------------------------------------------------
		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);

			// FileShare.ReadWrite lets the file be opened while another process still has it open
			// for writing.
			using (FileStream l_fileStream = new FileStream(File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				StreamReader l_reader = new StreamReader(l_fileStream);
				x_fileContents.AppendText(l_reader.ReadToEnd());
				m_position = l_reader.BaseStream.Position;

				x_fileContents.ScrollToEnd();
			}

			m_watcher = new FileSystemWatcher();
			{
				string l_path = File;
				string l_file = "";
				// Only a backslash splits folder from name. With no backslash the whole file path
				// is given as the watcher's folder, which FileSystemWatcher refuses with an
				// ArgumentException.
				int l_location = File.LastIndexOf("\\");
				if(l_location != -1)
				{
					l_path = File.Substring(0, l_location);
					l_file = File.Substring(l_location + 1);
				}
				Title = l_file;
				m_watcher.Path = l_path;
				m_watcher.Filter = l_file;
				// LastWrite is what makes appends to the file raise Changed, so growth is picked
				// up.
				m_watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.DirectoryName | NotifyFilters.FileName;
				m_watcher.Changed += new FileSystemEventHandler(FileUpdated);
				m_watcher.Deleted += new FileSystemEventHandler(FileUpdated);
				m_watcher.EnableRaisingEvents = true;
			}
			x_fileContents.Focus();
		}

		//------------------------------------------------------------------------
		protected override void OnClosed(EventArgs e)
		{
			if(m_watcher != null)
			{
				m_watcher.Dispose();
				m_watcher = null;
			}
			base.OnClosed(e);
		}

		//------------------------------------------------------------------------
		private void FileUpdated(Object sender, FileSystemEventArgs e)
		{
			// Watcher events arrive on a thread-pool thread, so the read and the text update are
			// queued to the window's dispatcher.
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				// A file deleted or rotated away can't be opened; the text shown so far stays.
				try
				{
					using (FileStream l_fileStream = new FileStream(File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						StreamReader l_reader = new StreamReader(l_fileStream);
						l_reader.BaseStream.Seek(m_position, SeekOrigin.Begin);
						x_fileContents.AppendText(l_reader.ReadToEnd());
						m_position = l_reader.BaseStream.Position;

						x_fileContents.ScrollToEnd();
					}
				}
				catch (IOException)
				{
				}
			}));
		}

		//------------------------------------------------------------------------
		public String File { get; set; }

		//------------------------------------------------------------------------
		private void x_fileContents_KeyUp(object sender, KeyEventArgs e)
		{
			if(e.Key == Key.PageUp)
			{
				x_fileContents.PageUp();
			}
			else if(e.Key == Key.PageDown)
			{
				x_fileContents.PageDown();
			}
			else if(e.Key == Key.Up)
			{
				// Up and Down scroll by a fixed 20 units rather than moving a caret.
				x_fileContents.ScrollToVerticalOffset(x_fileContents.VerticalOffset - 20);
			}
			else if(e.Key == Key.Down)
			{
				x_fileContents.ScrollToVerticalOffset(x_fileContents.VerticalOffset + 20);
			}
			else if(e.Key == Key.Home)
			{
				x_fileContents.ScrollToHome();
			}
			else if(e.Key == Key.End)
			{
				x_fileContents.ScrollToEnd();
			}
		}

		//------------------------------------------------------------------------
	}
}
