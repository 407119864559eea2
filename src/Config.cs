using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;

namespace DorriTor
{
	/// <summary>
	/// Holds a space-separated settings file as lowercase keys mapped to one or more values. It is
	/// written back sorted by key, with a comment above each key taken from the section named by
	/// the type.
	/// </summary>
	public class Config
	{
		private Dictionary<string, Dictionary<string, string>> m_comments;
		public delegate void WriteRequestHandler(object sender, EventArgs e);

		private DebugLog DebugLog { get; set; }
		private string m_file;
		private string m_type;

		private Dictionary<string, List<string>> m_config;

		public Config(string a_file, string a_type, DebugLog a_debugLog)
		{
			DebugLog = a_debugLog;
			m_config = new Dictionary<string, List<string>>();
			m_file = a_file;
			m_type = a_type;
			Setup();
			Read();
		}

		/// <summary>
		/// Builds from text with no backing file. Write then only raises WriteRequest, and
		/// WriteStream emits no per-key comments.
		/// </summary>
		public Config( string a_data )
		{
			m_file = null;
			m_type = "";
			Setup();

			try
			{
				using (MemoryStream stream = new MemoryStream(new UTF8Encoding().GetBytes(a_data)))
				{
					ReadStream(stream);
				}
			}
			catch (Exception)
			{
			}
		}

		public void Setup()
		{
			// Setting up comments for the config file
			m_comments = new Dictionary<string, Dictionary<string, string>>();
			// Setup also resets the stored values, so calling it after Read discards them.
			m_config = new Dictionary<string, List<string>>();
			Dictionary<string, string> server = new Dictionary<string, string>();
			Dictionary<string, string> ldap = new Dictionary<string, string>();
			Dictionary<string, string> s3 = new Dictionary<string, string>();

			server["header"] = "#\n# SelterenServer\n#";
			server["selteren.authentication_mechanism"] = "# How do we authenticate users?";
			server["selteren.crypto_aes_key"] = "# The AES key we'll use for encrypting data stored on S3.";
			server["selteren.crypto_hmac_key"] = "# The HMAC-SHA256 key we'll use to sign ciphertext.";
			server["selteren.language"] = "# Language.";
			server["selteren.license_key"] = "# License key(s).";
			server["selteren.log_level"] = "# Log level - normal/3, warning/2, error/1.";
			server["selteren.network_admin"] = "# Administrative IP range(s).";
			server["selteren.network_internal"] = "# Internal IP range(s).";
			server["selteren.database"] = "# Our chosen database.";
			server["selteren.glacier"] = "# Our chosen glacier.";

			ldap["header"] = "#\n# SelterenServer/LDAP\n#";
			ldap["selteren.ldap.domain"] = "# LDAP domains.";
			ldap["selteren.ldap.nested_groups"] = "# Are we allowing nested groups?";
			ldap["selteren.ldap.username_attribute"] = "# The LDAP attribute used to map usernames.";

			s3["header"] = "#\n# SelterenServer/S3\n#";
			s3["selteren.s3.avatar_bucket"] = "# Avatar bucket.";
			s3["selteren.s3.media_bucket"] = "# Media bucket.";
			s3["selteren.s3.backup_bucket"] = "# Backup bucket.";
			s3["selteren.s3.history_bucket"] = "# History bucket.";
			s3["selteren.s3.access_key"] = "# Access key.";
			s3["selteren.s3.secret"] = "# Secret.";

			m_comments["server"] = server;
			m_comments["ldap"] = ldap;
			m_comments["s3"] = s3;
		}

		public void ReadStream(Stream a_stream)
		{
			using (StreamReader reader = new StreamReader(a_stream, UTF8Encoding.UTF8))
			{
				while (!reader.EndOfStream)
				{
					string line = reader.ReadLine();

					// Lines beginning with '#' are skipped, so comments written by WriteStream are
					// dropped on read and regenerated on write.
					if (line.StartsWith("#"))
						continue;

					// A line splits at its first space. Repeated keys accumulate values in file
					// order, and lines without a space are ignored.
					int pos = line.IndexOf(' ');
					if (pos != -1)
					{
						string left = line.Substring(0, pos);
						string right = line.Substring(pos + 1);
						left = left.ToLower();
						if ( m_config.ContainsKey(left ) )
							m_config[left].Add(right);
						else
							m_config[left] = new List<string>{ right };
					}
				}
			}
		}

		public void RemoveValue( string a_key )
		{
			if ( m_config.ContainsKey( a_key ) )
				m_config.Remove(a_key);
		}

		public void SetValue(string a_key, int a_value, bool a_write)
		{
			SetValue(a_key, a_value.ToString(), a_write);
		}

		public void SetValues(string a_key, List<string> a_values, bool a_write)
		{
			a_key = a_key.ToLower();
			m_config[a_key] = a_values;

			if (a_write)
				Write();
		}

		public void SetValue(string a_key, string a_value, bool a_write)
		{
			a_key = a_key.ToLower();

			// Skips the write when the stored first value already matches. This lookup does not
			// lowercase again, which relies on a_key having been lowercased above.
			if (m_config.ContainsKey(a_key) && Value(a_key, null).Equals(a_value))
				return;

			m_config[a_key] = new List<string>{ a_value };

			if (a_write)
				Write();
		}

		public int Value( string a_key, int a_default )
		{
			a_key = a_key.ToLower();
			if (m_config.ContainsKey(a_key))
				return Convert.ToInt32(m_config[a_key].First());
			return a_default;
		}

		public List<string> Values( string a_key, string a_default )
		{
			a_key = a_key.ToLower();
			if (m_config.ContainsKey(a_key))
				return m_config[a_key];
			return new List<string>{a_default};
		}

		/// <summary>
		/// Unlike the other getters, this does not lowercase the key, so callers must pass it
		/// lowercase.
		/// </summary>
		public string Value(string a_key, string a_default)
		{
			if (m_config.ContainsKey(a_key))
				return m_config[a_key].First();
			return a_default;
		}

		public event WriteRequestHandler WriteRequest;

		public void Read()
		{
			try
			{
				// FileShare.ReadWrite lets the file be read while another process holds it open
				// for writing.
				using (FileStream stream = File.Open(m_file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					ReadStream(stream);
				}
			}
			catch ( Exception e )
			{
				if ( DebugLog != null && System.IO.File.Exists(m_file) )
					DebugLog.Add(DebugLog.Error, "Unable to read from file " + m_file + " (" + e + ")");
			}
		}

		public override string ToString()
		{
			using (MemoryStream stream = new MemoryStream())
			{
				WriteStream(stream);
				return new UTF8Encoding().GetString(stream.ToArray());
			}
		}

		public void Write()
		{
			// If we don't have a file then there is a problem
			// writing a file is the way we determine problems
			// so now that we have a problem we let eveyrhting
			// hear about this problem.
			if (m_file == null)
			{
				if( WriteRequest != null )
					WriteRequest(this, null);
				return;
			}

			// As long as we have more than 10 free we
			// attempt to write to disk.  If we get an error
			// we do nothing and expect the upper layers
			// to notice the error message when we finish
			// attempting to write to disk.

			// Note: not the best implementation due to a possible
			// race case.  We check the free space and then we
			// write to disk.  Something else might come along
			// between the two and fill the drive.  Not my 
			// problem.  It'll try the next time.
			long minimum = 10 * 1024 * 1024;
			bool good = false;
			DriveInfo[] allDrives = DriveInfo.GetDrives();

			foreach (DriveInfo d in allDrives)
			{
				// The drive is matched by comparing the config directory's root with each drive
				// root, ignoring case. The full path gives a bare file name its folder.
				DirectoryInfo info = new DirectoryInfo( Path.GetDirectoryName(Path.GetFullPath(m_file)) );
				if (info.Root.ToString().ToLower().Equals(d.RootDirectory.ToString().ToLower()))
				{
					if (d.IsReady == true) 
					{
						if (d.TotalFreeSpace > 0 && d.TotalFreeSpace < minimum)
						{
							if (DebugLog != null)
								DebugLog.Add(DebugLog.Error, "Unable to write to file " + m_file + " (Total space: " + Utilities.FileSizePrint(d.TotalFreeSpace) + ")");
							return;
						}
						else if (d.TotalFreeSpace <= 0)
						{
							if (DebugLog != null)
								DebugLog.Add(DebugLog.Error, "Unable to write to file " + m_file + " (Drive is full)");
							return;
						}
						else
						{
							good = true;
							break;
						}
					}
					else
					{
						if (DebugLog != null)
							DebugLog.Add(DebugLog.Error, "Unable to write to file " + m_file + " (Drive is not ready)");
						return;
					}
				}
			}

			// good stays false if no drive root matched, and the write is abandoned.
			if (!good)
			{
				if (DebugLog != null)
					DebugLog.Add(DebugLog.Error, "Unable to write to file " + m_file + " (Unable to find drive)");
				return;
			}

			try
			{
				// Write to a temp file and then copy it over
				// This allows us to make sure that writting the file
				// didn't generate a partial or bad file (for whatever
				// reason.
				string tempFile = m_file + ".temporary";
				using (FileStream stream = File.Open(tempFile, FileMode.Create, FileAccess.Write, FileShare.None))
				{
					WriteStream(stream);
				}

				string fileHash = "";
				string memoryHash = "";
				string fileText = "";

				// Calculate the sha1 of the temporary file
				using (FileStream stream = File.OpenRead(tempFile))
				using( StreamReader reader = new StreamReader(stream, UTF8Encoding.UTF8) )
				{
					fileText = reader.ReadToEnd();

					byte[] bs = System.Text.Encoding.UTF8.GetBytes(fileText);
					SHA1 sha1 = SHA1.Create();
					byte[] hash = sha1.ComputeHash(bs);
					fileHash = BitConverter.ToString(hash).Replace("-", string.Empty);
				}

				using (MemoryStream stream = new MemoryStream())
				{
					// Calculate the SHA1 of the config written to memory
					WriteStream(stream);
					// Decoding and re-encoding makes both hashes pass through the same UTF-8 round
					// trip as the file read.
					byte[] bs = System.Text.Encoding.UTF8.GetBytes(UTF8Encoding.UTF8.GetString(stream.ToArray()));
					SHA1 sha1 = SHA1.Create();
					byte[] hash = sha1.ComputeHash(bs);
					memoryHash = BitConverter.ToString(hash).Replace("-", string.Empty);
				}

				if ( fileHash != memoryHash )
				{
					if (DebugLog != null)
						DebugLog.Add(DebugLog.Error, "Unable to move temporary config file into place due to sha1 mismatch.  (" + tempFile + ":" + fileHash + ", " + memoryHash + ")");
					return;
				}

				// The copy overwrites the target and happens before the delete, so a failed delete
				// leaves the temporary file behind while the live file is already updated.
				File.Copy(tempFile, m_file, true);
				File.Delete(tempFile);
				return;
			}
			catch (Exception e)
			{
				if ( DebugLog != null )
					DebugLog.Add(DebugLog.Error, "Unable to write to file " + m_file + " (" + e + ")");
			}
		}

		public void WriteStream(Stream a_stream)
		{
			Byte[] data = null;

			// The header is written only when the type names a known section.
			if (m_comments.ContainsKey(m_type) && m_comments[m_type].ContainsKey("header"))
			{
				data = new UTF8Encoding().GetBytes(m_comments[m_type]["header"] + "\n");
				a_stream.Write(data, 0, data.Length);
			}

			List<string> names = new List<string>();
			foreach (KeyValuePair<string, List<string>> i in m_config)
			{
				names.Add(i.Key);
			}
			// Sorting gives a stable key order regardless of insertion order.
			names.Sort();

			foreach (string key in names)
			{
				string comment = "#";
				// Per-key comments are emitted only for file-backed configs. Keys without a known
				// comment get a bare "#" line.
				if (m_file != null)
				{
					if (m_comments.ContainsKey(m_type) && m_comments[m_type].ContainsKey(key))
						comment = m_comments[m_type][key];
					data = new UTF8Encoding().GetBytes("\n" + comment + "\n");
					a_stream.Write(data, 0, data.Length);
				}

				foreach (string value in m_config[key])
				{
					string line = key + " " + value + "\n";
					data = new UTF8Encoding().GetBytes(line);
					a_stream.Write(data, 0, data.Length);
				}
			}
		}
	}
}
