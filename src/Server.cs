/*
 * Sets up and drives a local server installation from a WPF window. Setup picks a root directory
 * (common application data, or a registry override), creates the directory tree, and copies
 * changed config files into hash-named backups. It then loads the configs and makes sure the
 * database, AES key and HMAC key settings exist. Domain data comes asynchronously from a loopback
 * HTTPS endpoint as XML, and completion is reported to the MainWindow. Setup and import flows
 * build ordered lists of ImportEvent requests, which a BackgroundWorker sends one at a time,
 * stopping at the first failure. A domain policy learned from one run is kept so a retry of the
 * same list can reuse it.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Security.Cryptography;
using System.Net;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using System.Security.Policy;
using Microsoft.Win32;

namespace DorriTor
{
    /// <summary>
    /// Built once with the main window. The constructor runs the whole directory, config and key
    /// setup, so every directory property, Config, DebugLog and key array is set before any other
    /// member is used.
    /// </summary>
    public class Server
    {
        // Configuration
        private Config                                  m_serverConfig;

        // Domains from selterenserver.conf
        private Dictionary<string, LicenseKey>          m_domainLicenseKeys;

        // Windows
        private MainWindow                              m_mainWindow;

        // The domain's policy from an import's "Update Domain" reply, for a retry or skip of that list
        private List<ImportEvent>                       m_importDomainList;
        /// <summary>
        /// Holds the policy number parsed from a domain reply. ProcessList uses it only when it is
        /// handed the very same list object stored in m_importDomainList; the comparison is by
        /// reference, so a new list with equal contents does not pick it up.
        /// </summary>
        private int                                     m_importDomainPolicy;

        // Errors
        public Exception                                ValidationException;
        public Exception                                CopyException;

        // Constructor - Called at initial program load.
        public Server(MainWindow a_mainWindow)
        {
            // Must be created before UpdateDirectoryInformation runs, because that method ends by
            // filling this dictionary from the license_key entries. Moving this line below the
            // call would throw a NullReferenceException there.
            m_domainLicenseKeys     = new Dictionary<string, LicenseKey>();

            m_mainWindow            = a_mainWindow;
            // Loading starts true so the window treats the server as still loading. It is cleared
            // once DomainsDownloaded finds no domains, or once DomainInformationUpdated sees every
            // domain loaded.
            Loading                 = true;
            Error                   = false;
            // All directory creation, backups, config loading and key generation happen
            // synchronously here. None of the IO or registry calls in that method are wrapped, so
            // a failure there propagates out of the constructor.
            UpdateDirectoryInformation();

            MaxUsers                = 10;
            MaxDomains              = 1;

            // Service and Domains are created after the directory setup. DomainsDownloaded calls
            // Domains.Clear, and Restart uses Service, so both must exist before RequestDomains or
            // any import list runs.
            Service                 = new Service();
            Domains                 = new List<Domain>();
        }

        // Migration from previous directory structure
        public void MigrateFromOriginalDirectory(string a_rootDirectory)
        {
            // Verify we've got the right path
            if (a_rootDirectory == null || a_rootDirectory.Length == 0 || a_rootDirectory.ToLower().EndsWith("\\selteren server\\") == false)
            {
                // The path must end with the expected folder name followed by a backslash,
                // compared in lower case. The same path without the trailing backslash is
                // rejected, and the method does nothing.
                return;
            }

            // One try block covers every step. The first call that fails (a folder that is missing
            // or not empty, a file in use, a name clash in the backup folder) skips all later
            // steps, and the error is only logged, so a partial migration is left as it is and the
            // caller cannot tell.
            try
            {
                // Joins the old root with relative folder names that end in a backslash, the same
                // layout UpdateDirectoryInformation builds for the current root.
                string l_logDirectory           = Path.Combine(a_rootDirectory, "logs\\");
                string l_configurationDirectory = Path.Combine(a_rootDirectory, "config\\");
                string l_backupConfigDir        = Path.Combine(a_rootDirectory, "config\\backups\\");
                string l_pluginsDir             = Path.Combine(a_rootDirectory, "config\\plugins\\");
                string l_ldapConfig             = Path.Combine(a_rootDirectory, "config\\plugins\\ldap\\");
                string l_sqliteDirectory        = Path.Combine(a_rootDirectory, "config\\plugins\\sqlite\\");
                string l_s3Config               = Path.Combine(a_rootDirectory, "config\\plugins\\s3\\");
                string l_octopusDirectory       = Path.Combine(a_rootDirectory, "config\\plugins\\octopus\\");
                string l_glacierDirectory       = Path.Combine(a_rootDirectory, "config\\plugins\\glacier\\");

                // Backup files
                foreach (string l_filename in Directory.GetFiles(l_backupConfigDir))
                {
                    // Moves into BackupDirectory of the current root, so
                    // UpdateDirectoryInformation must already have run. File.Move throws if a file
                    // of the same name is already there, which ends the whole migration through
                    // the catch.
                    File.Move(l_filename, Path.Combine(BackupDirectory, Path.GetFileName(l_filename)));
                }
                // Removes the one known file in the log folder so the non-recursive delete below
                // can succeed on an otherwise empty folder.
                File.Delete(l_logDirectory + "dorritor.debug.log");

                // Unused directories here, but not deleted by old manager.
                Directory.Delete(l_logDirectory, false);
                // Every delete passes recursive=false, so each throws if its folder still holds
                // anything. Leaf plugin folders are removed before the plugins folder, and the
                // plugins folder before the config folder, so each parent is empty when its turn
                // comes.
                Directory.Delete(l_glacierDirectory, false);
                Directory.Delete(l_ldapConfig, false);
                Directory.Delete(l_octopusDirectory, false);
                Directory.Delete(l_s3Config, false);
                Directory.Delete(l_sqliteDirectory, false);
                Directory.Delete(l_pluginsDir, false);

                // Used directories here, but transferred.
                Directory.Delete(l_backupConfigDir, false);
                // selterenserver.conf is deleted here without being copied. The config folder can
                // only be removed once that file is gone.
                File.Delete(l_configurationDirectory + "selterenserver.conf");
                // Reached only after backups, plugins and the config file are gone, since the
                // non-recursive delete needs an empty folder.
                Directory.Delete(l_configurationDirectory, false);

                // Doesn't exist, so hopefully deleted...
                Directory.Delete(a_rootDirectory, false);
            }
            catch (Exception e)
            {
                // The full exception text goes to the error log, and the exception is not
                // rethrown.
                DebugLog.Add(DorriTor.DebugLog.Error, "Exception during migration: " + e);
                // Ignore
            }
        }

        // Directory information (changes after successful installation)
        public void UpdateDirectoryInformation()
        {
            // Directory structure
            RootDirectory           = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Selteren Server\\");

            // Look in the registry to see if we've got a different location
            RegistryKey l_registryKey = Registry.LocalMachine.OpenSubKey("Software\\Selteren Server");
            // OpenSubKey returns null when the key is absent, leaving the default root under
            // common application data.
            if (l_registryKey != null)
            {
                // A value of any registry type is accepted, because it is turned into text with
                // ToString.
                if (l_registryKey.GetValue("ConfigurationDirectory") != null)
                {
                    string l_registryLocation = l_registryKey.GetValue("ConfigurationDirectory").ToString();
                    // An empty registry value is treated like a missing one and keeps the default
                    // root.
                    if (l_registryLocation.Length > 0)
                    {
                        // The same folder name as the default is appended to the registry
                        // location, so a value of D:\Data gives D:\Data\ followed by that folder
                        // and a trailing backslash.
                        RootDirectory = Path.Combine(l_registryLocation, "Selteren Server\\");
                    }
                }
                l_registryKey.Close();
            }

            // Every directory path ends with a backslash. Later code relies on this by appending
            // file names with + rather than Path.Combine, for example ConfigurationDirectory +
            // "tls\\tls.pem".
            ConfigurationDirectory  = Path.Combine(RootDirectory, "config\\");
            LdapDirectory           = Path.Combine(RootDirectory, "config\\plugins\\ldap\\");
            SQLiteDirectory         = Path.Combine(RootDirectory, "config\\plugins\\sqlite\\");
            S3Directory             = Path.Combine(RootDirectory, "config\\plugins\\s3\\");
            OctopusDirectory        = Path.Combine(RootDirectory, "config\\plugins\\octopus\\");
            GlacierDirectory        = Path.Combine(RootDirectory, "config\\plugins\\glacier\\");
            LogDirectory            = Path.Combine(RootDirectory, "logs\\");
            BackupDirectory         = Path.Combine(RootDirectory, "config\\backups\\");

            // CreateDirectory also creates missing parents and leaves existing directories alone,
            // so repeated calls of this method change nothing on disk.
            Directory.CreateDirectory(RootDirectory);
            Directory.CreateDirectory(ConfigurationDirectory);
            Directory.CreateDirectory(LdapDirectory);
            Directory.CreateDirectory(SQLiteDirectory);
            Directory.CreateDirectory(S3Directory);
            Directory.CreateDirectory(LogDirectory);
            Directory.CreateDirectory(OctopusDirectory);
            Directory.CreateDirectory(GlacierDirectory);
            Directory.CreateDirectory(BackupDirectory);

            // Created only once LogDirectory exists. A later call of this method replaces DebugLog
            // with a new instance that writes to the new location.
            DebugLog                = new DebugLog(LogDirectory);

            // Backups are taken before any Config is loaded or written. The snapshot therefore
            // shows the files as they were on disk, before the key generation below can rewrite
            // selterenserver.conf.
            BackupConfigurationFiles();

            // Load Configurations
            m_serverConfig          = new Config(ConfigurationDirectory + "selterenserver.conf", "server", DebugLog);
            // Each Config gets its file path, a section name and the log. All three are replaced
            // on every call of this method, so later reads use the files under the current root.
            LDAPConfig              = new Config(LdapDirectory + "ldap.conf", "ldap", DebugLog);
            S3Config                = new Config(S3Directory  + "s3.conf", "s3", DebugLog);

            // Certificate
            Certificate             = new Certificate();
            // The same fixed path that CopyCertificate writes, so the description loaded here
            // matches what was copied there.
            Certificate.File        = ConfigurationDirectory + "tls\\tls.pem";
            Certificate.DescriptionUpdate(DebugLog);

            // Set global var
            DebugLog.LogLevel       = LogLevel;

            // Generate keys as necessary
            if (m_serverConfig.Value("selteren.database", "").Length == 0)
            {
                // Each key setting is filled only when it is absent or empty; a value already in
                // the file is never overwritten.
                m_serverConfig.SetValue("selteren.database", "sqlite", true);
            }
            if (m_serverConfig.Value("selteren.crypto_aes_key", "").Length == 0)
            {
                // 32 bytes gives a 256-bit key.
                byte[] l_aesKey = new byte[32];
                
                // Protect against renaming config files
                if (AESKey != null)
                {
                    // AESKey is null on the first call, so a random key is generated. On a later
                    // call, for example after the root moves, the key already in memory is written
                    // into the new config. Data encrypted with it, such as the S3 credentials, can
                    // then still be decrypted.
                    l_aesKey = AESKey;
                }
                else
                {
                    // Fills all 32 bytes from the operating system's cryptographic random
                    // generator.
                    RNGCryptoServiceProvider l_RNG = new RNGCryptoServiceProvider();
                    l_RNG.GetBytes(l_aesKey);
                }

                // Stored as Base64: 32 bytes become 11 four-character groups, 44 characters ending
                // in one '=' pad.
                m_serverConfig.SetValue("selteren.crypto_aes_key", Convert.ToBase64String(l_aesKey), true);
            }
            if (m_serverConfig.Value("selteren.crypto_hmac_key", "").Length == 0)
            {
                // Same scheme as the AES key, but with its own 32 random bytes or the HMAC key
                // already in memory.
                byte[] l_hmacKey = new byte[32];

                // Protect against renaming config files
                if (HMACKey != null)
                {
                    l_hmacKey = HMACKey;
                }
                else
                {
                    RNGCryptoServiceProvider l_RNG = new RNGCryptoServiceProvider();
                    l_RNG.GetBytes(l_hmacKey);
                }

                m_serverConfig.SetValue("selteren.crypto_hmac_key", Convert.ToBase64String(l_hmacKey), true);
            }
            // Both keys are read back from the config rather than taken from the local arrays, so
            // a value already in the file decides the key. Malformed Base64 makes FromBase64String
            // throw, and nothing here catches it.
            AESKey = Convert.FromBase64String(m_serverConfig.Value("selteren.crypto_aes_key", ""));
            HMACKey = Convert.FromBase64String(m_serverConfig.Value("selteren.crypto_hmac_key", ""));

            // License Keys
            foreach (string l_value in m_serverConfig.Values("selteren.license_key", ""))
            {
                // Each entry is "domain key" split on single spaces. For example "example.com
                // ABCD1234" maps domain example.com to key ABCD1234. An entry that splits into any
                // count other than two is skipped without logging. The dictionary is not cleared,
                // so on a repeated call later entries overwrite earlier ones and domains missing
                // from the new file stay.
                string[] l_parts = l_value.Split(' ');
                if (l_parts.Length == 2)
                {
                    // LicenseKey takes the key first and the domain second, the reverse of their
                    // order in the config line.
                    m_domainLicenseKeys[l_parts[0]] = new LicenseKey(l_parts[1], l_parts[0]);
                }
            }
        }

        // Copy a certificate into the configuration directory, rewriting it first if it doesn't validate.
        public bool CopyCertificate(string a_certificate)
        {
            // Get started on our test right away.
            if (a_certificate == null || a_certificate.Length == 0)
            {
                // Either returns true or throws; it never returns false. A null or empty path and
                // a missing file both throw FileNotFoundException with no message.
                throw new FileNotFoundException();
            }
            
            if (File.Exists(a_certificate) == false)
            {
                throw new FileNotFoundException();
            }

            // Basic validation (better than dying)
            string l_generatedFileToCleanup = null;
            // The current Certificate object checks an arbitrary file, so CopyCertificate needs
            // the Certificate set up by UpdateDirectoryInformation.
            if (Certificate.Validate(a_certificate, DebugLog) == false)
            {
                // Try rewriting
                string l_rewrittenFilename = Path.Combine(Path.GetTempPath(), "tls.pem");
                l_generatedFileToCleanup = l_rewrittenFilename;
                // When rewriting fails, or the rewritten file still does not validate, the temp
                // file is removed and ArgumentException signals an invalid certificate, as opposed
                // to FileNotFoundException for a bad path or a failed copy.
                if (Certificate.RewritePEM(a_certificate, l_rewrittenFilename))
                {
                    a_certificate = l_rewrittenFilename;
                    if (Certificate.Validate(a_certificate, DebugLog) == false)
                    {
                        if (File.Exists(l_generatedFileToCleanup))
                        {
                            File.Delete(l_generatedFileToCleanup);
                        }
                        throw new ArgumentException();
                    }
                }
                else
                {
                    // Something just not right, no point going any further.
                    if (File.Exists(l_generatedFileToCleanup))
                    {
                        File.Delete(l_generatedFileToCleanup);
                    }
                    throw new ArgumentException();
                }
            }

            // Validate the server certificate configuration directory.
            string l_tlsDirectory = ConfigurationDirectory + "tls\\";
            // A failure here is only logged. File.Copy below then fails on the missing folder and
            // turns that into a FileNotFoundException.
            try
            {
                Directory.CreateDirectory(l_tlsDirectory);
            }
            catch (Exception x)
            {
                DebugLog.Add(DorriTor.DebugLog.Error, "Exception creating directory for certificate: " + x);
                // Ignore... didn't handle in old manager anyway, so the below will probably throw an exception we handle
            }
            string l_targetFilename = ConfigurationDirectory + "tls\\tls.pem";

            // Check to see if the user is clever and is doing a rewrite
            if (a_certificate.Equals(l_targetFilename))
            {
                // Only an exact, case-sensitive string match counts as the target file. In that
                // case nothing is copied and the existing Certificate object and its description
                // are kept.
                return true;
            }
            
            // Copy the certificate verbatim
            try
            {
                // The overwrite flag replaces any tls.pem already in place.
                File.Copy(a_certificate, l_targetFilename, true);
            }
            catch (Exception e)
            {
                DebugLog.Add(DorriTor.DebugLog.Error, "Exception copying certificate: " + e);
                if (File.Exists(l_generatedFileToCleanup))
                {
                    File.Delete(l_generatedFileToCleanup);
                }
                // Any copy error, such as access denied or a locked file, reaches the caller as
                // FileNotFoundException after the temp file is removed; the real cause is only in
                // the log.
                throw new FileNotFoundException();
            }

            // Generate description
            Certificate = new Certificate();
            Certificate.File = l_targetFilename;
            Certificate.DescriptionUpdate(DebugLog);

            // Successful all-around!
            if (File.Exists(l_generatedFileToCleanup))
            {
                // When no rewrite was needed, the cleanup path is null; File.Exists(null) returns
                // false, so this branch is skipped without error.
                File.Delete(l_generatedFileToCleanup);
            }
            return true;
        }

        // Create a backup files of the files
        public void BackupConfigurationFiles()
        {
            // Paths are built by concatenation, which relies on each directory property ending in
            // a backslash.
            string l_serverConfig   = ConfigurationDirectory + "selterenserver.conf";
            string l_ldapConfig     = LdapDirectory          + "ldap.conf";
            string l_s3Config       = S3Directory             + "s3.conf";
            string l_tls            = ConfigurationDirectory + "tls\\" + "tls.pem";

            // Each file is handled on its own; missing files and per-file errors are handled
            // inside the helper, so one failure does not stop the others.
            BackupIfDifferent(l_serverConfig);
            BackupIfDifferent(l_ldapConfig);
            BackupIfDifferent(l_s3Config);
            BackupIfDifferent(l_tls);
        }

        // Private helper for the configuration files
        private void BackupIfDifferent(string a_file)
        {
            // Filename
            string l_filenamePrefix = Path.GetFileNameWithoutExtension(a_file);
            // For ldap.conf the prefix is "ldap" and the suffix ".conf", giving a backup name of
            // "ldap." plus 40 hex characters plus ".conf".
            string l_filenameSuffix = Path.GetExtension(a_file);
            string l_newHash        = "";
            string l_file           = "";

            // Valid test
            if (File.Exists(a_file) == false)
            {
                return;
            }

            try
            {
                // Read
                using (FileStream l_fs = File.OpenRead(a_file))
                {
                    using (StreamReader l_sr = new StreamReader(l_fs, Encoding.UTF8))
                    {
                        // The file is decoded as UTF-8 text and re-encoded before hashing, so the
                        // hash covers the decoded text, not the raw bytes. StreamReader drops a
                        // leading byte-order mark, so two files differing only in that mark hash
                        // the same.
                        l_file = l_sr.ReadToEnd();

                        // Calculate the hash
                        byte[] l_hash = SHA1.Create().ComputeHash(new UTF8Encoding().GetBytes(l_file));
                        // SHA-1 yields 20 bytes. BitConverter renders them as 20 hex pairs joined
                        // by dashes (59 characters), and removing the dashes and lowering the case
                        // leaves 40 lowercase hex characters.
                        l_newHash = BitConverter.ToString(l_hash).Replace("-", String.Empty).ToLower();

                        // Final file
                        string l_backupFile = l_filenamePrefix + "." + l_newHash + l_filenameSuffix;
                        string l_fullPath   = Path.Combine(BackupDirectory, l_backupFile);
                        // The content hash in the name is what makes the copy conditional. Content
                        // seen before, even long ago, already has a backup and is not stored
                        // again, so each distinct content is kept once.
                        if (File.Exists(l_fullPath) == false)
                        {
                            // File.Copy copies the original bytes, not the decoded text that was
                            // hashed.
                            File.Copy(a_file, l_fullPath);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Guards calls made while no DebugLog exists, so a backup failure then is dropped
                // without a log entry.
                if (DebugLog != null)
                {
                    DebugLog.Add(DorriTor.DebugLog.Error, "Unable to backup file " + a_file + " (" + e + ")");
                }
            }
        }
        // License Key(s)
        public void WriteLicenseKeys()
        {
            // Writes the reverse of the parsing in UpdateDirectoryInformation: one "domain key"
            // string per dictionary entry. A domain or key containing a space splits into more
            // than two parts and is skipped when read back.
            List<string> l_values = new List<string>();
            foreach (string l_domain in m_domainLicenseKeys.Keys)
            {
                l_values.Add(l_domain + " " + m_domainLicenseKeys[l_domain].Key);
            }
            // Replaces the whole set of license_key entries, so keys only in memory, including
            // empty ones added by CurrentLicenseKey, end up in the file.
            m_serverConfig.SetValues("selteren.license_key", l_values, true);
        }
        public LicenseKey FirstLicenseKey
        {
            get
            {
                if (m_domainLicenseKeys.Count == 0)
                {
                    return null;
                }
                // Returns whichever entry the dictionary enumerates first; .NET does not define a
                // Dictionary's enumeration order.
                return m_domainLicenseKeys.First().Value;
            }
        }
        public void SetLicenseKey(string a_domain, string a_key)
        {
            if (m_domainLicenseKeys.ContainsKey(a_domain) == false)
            {
                // A new domain gets a new LicenseKey. An existing one is updated in place, so any
                // holder of that LicenseKey object sees the new key. Nothing reaches the config
                // until WriteLicenseKeys runs.
                m_domainLicenseKeys[a_domain] = new LicenseKey(a_key, a_domain);
            }
            else
            {
                m_domainLicenseKeys[a_domain].Key = a_key;
            }
        }
        public LicenseKey CurrentLicenseKey
        {
            get
            {
                // Maybe domain key missing
                if (m_domainLicenseKeys.ContainsKey(CurrentDomain.DomainName) == false)
                {
                    // Reading this property can change state: when the current domain has no
                    // entry, an empty LicenseKey is added and later written out by
                    // WriteLicenseKeys. CurrentDomain must be set, or this throws
                    // NullReferenceException.
                    m_domainLicenseKeys[CurrentDomain.DomainName] = new LicenseKey();
                }
                return m_domainLicenseKeys[CurrentDomain.DomainName];
            }
        }
        
        // Load domain data from server
        public void RequestDomains()
        {
            // Initial state
            Loading                 = true;

            // Just reset the error here for the user
            Error                   = false;
            // The download is only started here; DomainsDownloaded runs when it completes, and
            // Loading stays true in the meantime.
            using (WebClient l_client = new WebClient())
            {
                // Fixed loopback HTTPS address; the service must be running for this request to
                // succeed.
                Uri l_serverURI = new Uri("https://127.0.0.1/domains/");
                DebugLog.Add(DorriTor.DebugLog.Normal, "Domain Request: " + l_serverURI);
                // The handler is attached before the download starts, so completion cannot be
                // missed.
                l_client.DownloadDataCompleted +=  new DownloadDataCompletedEventHandler(DomainsDownloaded);
                l_client.DownloadDataAsync(l_serverURI);
            }
        }
        private void DomainsDownloaded(object sender, DownloadDataCompletedEventArgs e)
        {
            try
            {
                // Reading e.Result throws when the download failed or was cancelled, so network
                // errors land in the catch below.
                string l_responseString           = Encoding.UTF8.GetString(e.Result);
                // The list is cleared only after Result was read, so a failed request leaves the
                // previous domains in place.
                Domains.Clear();

                // Parse out the XML
                XmlDocument l_document  = new XmlDocument();
                l_document.LoadXml(l_responseString);
                // The expected shape is a response element holding domain elements, each with a
                // name attribute and company, policy and createdAt children. A missing child
                // throws partway through, and the domains added before it stay in the list.
                XmlNodeList l_xmlDomainList = l_document.SelectNodes("/response/domain");

                // Loop through, create domains
                foreach (XmlNode l_xmlDomain in l_xmlDomainList)
                {
                    string l_name           = l_xmlDomain.Attributes["name"].Value;
                    string l_company        = l_xmlDomain.SelectSingleNode("company").InnerText;
                    string l_policy         = l_xmlDomain.SelectSingleNode("policy").InnerText;
                    string l_createdAt      = l_xmlDomain.SelectSingleNode("createdAt").InnerText;
                    // createdAt is read as seconds since the Unix epoch; for example "86400" gives
                    // 2 January 1970. The DateTime kind is left Unspecified.
                    DateTime l_date         = new DateTime(1970, 1, 1);
                    int l_unixTimestamp     = Convert.ToInt32(l_createdAt);
                    l_date                  = l_date.AddSeconds(l_unixTimestamp); 

                    // Each Domain gets this Server, the current LDAPConfig and both keys, so the
                    // keys must already be set by UpdateDirectoryInformation.
                    Domain l_domain         = new Domain(this, l_name, l_company, Convert.ToInt32(l_policy), l_date, LDAPConfig, AESKey, HMACKey);

                    Domains.Add(l_domain);
                }
                DebugLog.Add(DorriTor.DebugLog.Normal, "Domain Response: " + Domains.Count + " domains.");

                // With no domains, loading ends here. Otherwise Loading stays true until
                // DomainInformationUpdated sees every domain loaded.
                if (Domains.Count == 0)
                {
                    Loading             = false;
                    m_mainWindow.DomainsLoaded();
                }
            }
            catch (Exception x)
            {
                DebugLog.Add(DorriTor.DebugLog.Error, "Domain Exception: " + x);

                // Control this from here...
                if (Domains.Count == 0)
                {
                    // After an exception with an empty list, Error is set and Loading cleared only
                    // when the sqlite db folder exists; otherwise Loading stays true. If some
                    // domains were already added before the exception, neither flag changes and
                    // the window is not notified here.
                    string l_sqliteDir = Path.Combine(RootDirectory, "config\\plugins\\sqlite\\db\\");
                    if (Directory.Exists(l_sqliteDir))
                    {
                        Loading     = false;
                        Error       = true;
                    }
                    m_mainWindow.DomainsLoaded();
                }
            }
        }

        // All domains loaded all the way
        public void DomainInformationLoaded(Domain a_domain)
        {
            // Called by DomainInformationUpdated once the last domain reports Loaded; the domain
            // argument is not read.
            Loading                 = false;
            m_mainWindow.DomainsLoaded();
        }

        // All domains updated
        public void DomainInformationUpdated(Domain a_domain)
        {
            // Are we still loading?
            if (Loading)
            {
                // Verify that all of the domains are loaded
                foreach (Domain l_domain in Domains)
                {
                    // Any domain not yet loaded ends the call without notifying. With three
                    // domains, the first two updates return here and the third completes loading.
                    if (l_domain.Loaded == false)
                    {
                        return;
                    }
                }
                DomainInformationLoaded(a_domain);
            }
            else
            {
                // Once loading has finished, every later domain update is passed to the window as
                // a refresh.
                m_mainWindow.DomainsUpdated();
            }
        }

        // Helper for other parts of selection process
        public void AddParentGroupImportEvents(Group a_group, Domain a_domain, Dictionary<Group, bool> a_dictionary, string a_domainName, List<ImportEvent> a_importEvents, bool a_nestedGroups)
        {
            // Basic validation
            if (a_group == null)
            {
                // Dictionary values: a key present means the group has been handled. False means
                // it matched an existing server group and needs no request; true means an event
                // was queued. Parents are visited before the child's own event is added, so a
                // parent's request comes earlier in the list and its ID is set by the time the
                // child is sent.
                return;
            }

            // Peform our recursive step
            if (a_group.PendingActiveDirectoryGroup != null)
            {
                // Parent chains are considered only when nested groups are on; otherwise a group
                // is handled as if it had no parent.
                if (a_nestedGroups)
                {
                    bool l_groupExists = false;
                    if (a_domain != null)
                    {
                        foreach (Group l_group in a_domain.Groups)
                        {
                            // Names are compared in lower case, so "Sales" and "sales" match the
                            // same server group.
                            if (l_group.Name.ToLower().Equals(a_group.PendingActiveDirectoryGroup.Name.ToLower()))
                            {
                                // The pending parent takes the existing server group's ID and
                                // policy, so later events send that ID as the parent.
                                a_group.PendingActiveDirectoryGroup.ID          = l_group.ID;
                                a_group.PendingActiveDirectoryGroup.Policy      = l_group.Policy;
                                l_groupExists                                   = true;
                                // The parent is marked as existing, and the walk stops here; its
                                // own parents are not visited.
                                a_dictionary[a_group.PendingActiveDirectoryGroup]           = false;
                                break;
                            }
                        }
                    }
                    if (l_groupExists == false)
                    {
                        // Recursive check
                        AddParentGroupImportEvents(a_group.PendingActiveDirectoryGroup, a_domain, a_dictionary, a_domainName, a_importEvents, a_nestedGroups);
                    }
                }
            }

            // Make sure it hasn't been dealt with
            if (a_dictionary.ContainsKey(a_group))
            {
                // A group already handled adds nothing. With two users in group G, the first call
                // queues "Add Group - G" and the second returns here.
                return;
            }

            // Add the groups (ignore duplicates)
            string l_url, l_method, l_data;
            l_url                     = null;
            l_method                  = null;
            l_data                    = null;
            if (a_domain != null)
            {
                foreach (Group l_group in a_domain.Groups)
                {
                    if (l_group.Name.ToLower().Equals(a_group.Name.ToLower()))
                    {
                        // The pending object takes the server group's ID and policy, so user
                        // events that point at it send the existing ID.
                        a_group.ID                              = l_group.ID;
                        a_group.Policy                          = l_group.Policy;
                        a_dictionary[a_group]                   = false;

                        // Check the parent
                        if (a_group.PendingActiveDirectoryGroup != null && a_nestedGroups != false)
                        {
                            // An update is queued when the server parent differs from the pending
                            // parent's ID, or when the server group is top level. For example, a
                            // server parent of 0 and a pending parent with ID 7 queues an update,
                            // as does a pending parent still at ID 0 because it is added earlier
                            // in the same list.
                            if (l_group.Parent != a_group.PendingActiveDirectoryGroup.ID || l_group.Parent == 0)
                            {
                                // Update the group to have the group's ID
                                l_group.PendingActiveDirectoryGroup = a_group.PendingActiveDirectoryGroup;

                                // Update
                                l_url                       = "https://127.0.0.1/groups/";
                                l_method                    = "PUT";
                                // The body carries only the domain and group ID; the parent and
                                // policy are appended when the event is sent.
                                l_data                      = "domain="  + Uri.EscapeDataString(a_domainName) + "&group=" + a_group.ID;
                                a_importEvents.Add(new ImportEvent { Event = "Update Group - " + a_group.DisplayName, Group = l_group, URL = l_url, Method = l_method, Data = l_data });

                                a_dictionary[a_group]       = true;
                            }
                        }
                        else if (a_nestedGroups == false)
                        {
                            // Without nested groups, an existing group that has any parent gets a
                            // PUT; the parent and policy fields are added when it is sent.
                            if (l_group.Parent != 0)
                            {
                                l_url                       = "https://127.0.0.1/groups/";
                                l_method                    = "PUT";
                                l_data                      = "domain="  + Uri.EscapeDataString(a_domainName) + "&group=" + a_group.ID;
                                a_importEvents.Add(new ImportEvent { Event = "Update Group - " + a_group.DisplayName, Group = l_group, URL = l_url, Method = l_method, Data = l_data });
                                a_dictionary[a_group]       = true;
                            }
                        }
                        // A matched group always returns here, whether or not an event was queued,
                        // so the POST below is reached only for names not found in the domain.
                        return;
                    }
                }
            }
            l_url                     = "https://127.0.0.1/groups/";
            l_method                  = "POST";
            // Name and display name are escaped separately. The parent and policy are left out
            // here and appended at send time, once the parent's ID is known.
            l_data                    = "domain=" + Uri.EscapeDataString(a_domainName) + "&name=" + Uri.EscapeDataString(a_group.Name) + "&displayname=" + Uri.EscapeDataString(a_group.DisplayName);
            a_importEvents.Add(new ImportEvent { Event = "Add Group - " + a_group.DisplayName, Group = a_group, URL = l_url, Method = l_method, Data = l_data });

            // Prevents duplicates
            a_dictionary[a_group]     = true;
        }

        // Add group from Active Directory to domain
        public List<ImportEvent> AddGroupFromActiveDirectoryToDomain(Domain a_domain, List<User> a_userList, Window a_window)
        {
            // Locals
            Dictionary<Group, bool> l_dictionary    = new Dictionary<Group, bool>();
            // The dictionary is shared across all users in this call, so each group gets at most
            // one event however many users belong to it.
            List<ImportEvent> l_importList          = new List<ImportEvent>();

            // Add Groups & User accounts
            foreach (User l_user in a_userList)
            {
                if (l_user.PendingActiveDirectoryGroup != null)
                {
                    // The nested setting comes from the domain's own directory settings rather
                    // than from a parameter.
                    AddParentGroupImportEvents(l_user.PendingActiveDirectoryGroup, a_domain, l_dictionary, a_domain.DomainName, l_importList, a_domain.ActiveDirectory.NestedGroups);
                    // A user is updated when their group was queued in this call (value true),
                    // because the group's ID may only be known after its reply. Otherwise the user
                    // is updated only when the group's existing ID differs from the user's current
                    // group. Users with no pending group get no event.
                    if (l_dictionary.ContainsKey(l_user.PendingActiveDirectoryGroup) && l_dictionary[l_user.PendingActiveDirectoryGroup])
                    {
                        string l_url                        = "https://127.0.0.1/users/";
                        string l_method                     = "PUT";
                        string l_data                       = "im=" + Uri.EscapeDataString(l_user.Username);
                        l_importList.Add(new ImportEvent { Event = "Update User - " + l_user.Username, User = l_user, URL = l_url, Method = l_method, Data = l_data, AddGroup = true });
                    }
                    else if (l_user.PendingActiveDirectoryGroup.ID != l_user.Group)
                    {
                        string l_url                        = "https://127.0.0.1/users/";
                        string l_method                     = "PUT";
                        string l_data                       = "im=" + Uri.EscapeDataString(l_user.Username);
                        l_importList.Add(new ImportEvent { Event = "Update User - " + l_user.Username, User = l_user, URL = l_url, Method = l_method, Data = l_data, AddGroup = true });
                    }
                }
            }

            // Processing is started in the background and the list is returned at once. The
            // caller's view of these events changes as the worker updates their status.
            ProcessActiveDirectoryGroupAddList(l_importList, a_domain, a_window);
            return l_importList;
        }

        // Process a Group or User addition to an existing domain (cannot create the domain, the user is probably lost)
        public void ProcessActiveDirectoryGroupAddList(List<ImportEvent> a_list, Domain a_domain, Window a_window)
        {
            // Bool (in variable due to C#'s inline nature being bad)
            bool                l_error = false;

            // Our background worker
            BackgroundWorker    l_worker = new BackgroundWorker();
            l_worker.WorkerReportsProgress = true;
            l_worker.DoWork += (object s, DoWorkEventArgs args) =>
            {
                // Loop through the array and successively submit in the background.
                int l_event = 0;
                // Every event in the list is sent in order, whatever its IsWaiting state, and the
                // loop stops at the first failure.
                foreach (ImportEvent l_importEvent in a_list)
                {
                    using (WebClient l_client = new WebClient())
                    {
                        // Our data
                        string l_data = l_importEvent.Data != null ? l_importEvent.Data : "";

                        // IMPORTANT: We only define the parent/policy for the *group*, since its the only one that truly reflect the current state in AD.
                        if (l_importEvent.Group != null)
                        {
                            // The policy starts as the domain's and is replaced by the pending
                            // parent's policy when that is non-zero. The event's group records the
                            // chosen policy before sending.
                            int l_domainPolicy                    = a_domain.Policy;
                            int l_parent                          = 0;
                            if (l_importEvent.Group.PendingActiveDirectoryGroup != null)
                            {
                                // The parent ID is read at send time. A parent posted earlier in
                                // this list already has its ID from that reply, so a child sends
                                // it: a parent answered with id 12 gives "&parent=12".
                                l_parent                          = l_importEvent.Group.PendingActiveDirectoryGroup.ID;
                                if (l_importEvent.Group.PendingActiveDirectoryGroup.Policy != 0)
                                {
                                    l_domainPolicy                = l_importEvent.Group.PendingActiveDirectoryGroup.Policy;
                                }
                            }
                            l_importEvent.Group.Policy            = l_domainPolicy;
                            l_data                                = l_data + "&parent=" + l_parent + "&policy=" + l_domainPolicy;
                        }
                        if (l_importEvent.AddGroup && l_importEvent.User != null)
                        {
                            // 0 is sent when the user has no pending group, and the same value is
                            // written to the user's local Group.
                            int l_group                         = 0;
                            if (l_importEvent.User.PendingActiveDirectoryGroup != null)
                            {
                                l_group                        = l_importEvent.User.PendingActiveDirectoryGroup.ID;
                            }
                            l_data                              = l_data + "&group=" + l_group;
                            l_importEvent.User.Group            = l_group;
                        }

                        // Log it
                        DebugLog.Add(DorriTor.DebugLog.Normal, "Import Event #" + (++l_event) + ": " + l_importEvent.Method + ": " + l_importEvent.URL + " (" + l_data + ")");

                        // Update
                        l_importEvent.IsWaiting              = false;
                        l_importEvent.IsPending              = true;
                        l_importEvent.Status                 = "Pending";
                        try
                        {
                            // Create the account, and read out the ID
                            byte[] l_response           = l_client.UploadData(new Uri(l_importEvent.URL), l_importEvent.Method, new UTF8Encoding().GetBytes(l_data));
                            string l_responseString     = Encoding.UTF8.GetString(l_response);
                            
                            // Parse out the XML
                            XmlDocument l_document      = new XmlDocument();
                            l_document.LoadXml(l_responseString);

                            // Group
                            XmlNode l_xmlGroup          = l_document.SelectSingleNode("/response/group");
                            // Only group replies are parsed here; other reply shapes only mark the
                            // event as successful.
                            if (l_xmlGroup != null)
                            {
                                int l_id                = Convert.ToInt32(l_xmlGroup.Attributes["id"].Value);
                                string l_name           = l_xmlGroup.SelectSingleNode("name").InnerText;
                                string l_displayName    = l_xmlGroup.SelectSingleNode("displayname").InnerText;
                                int l_parent            = Convert.ToInt32(l_xmlGroup.SelectSingleNode("parent").InnerText);
                                int l_policy            = Convert.ToInt32(l_xmlGroup.SelectSingleNode("policy").InnerText);
                                // The group built from the reply is what gets added to the domain.
                                // For an Add event, the pending object is not in the domain's
                                // list, so this reply object is added in its place.
                                Group l_group           = new Group(DebugLog);
                                l_group.ID              = l_id;
                                l_group.Name            = l_name;
                                l_group.DisplayName     = l_displayName;
                                l_group.Policy          = l_policy;
                                l_group.Parent          = l_parent;
                                l_group.DomainName      = a_domain.DomainName;
                                l_group.WriteChanges    = true;
                                // A group the domain already holds ("Update Group") is not added again.
                                if (a_domain.Groups.IndexOf(l_importEvent.Group) == -1)
                                {
                                    a_domain.Groups.Add(l_group);
                                }

                                // Just in case
                                l_importEvent.Group.ID  = l_id;
                                l_importEvent.Group.Parent = l_parent;
                            }

                            // Update it
                            l_importEvent.IsDone = true;
                            l_importEvent.Status = "Success";
                        }
                        catch (Exception x)
                        {
                            // l_error is captured by both lambdas. It is set on the worker thread
                            // and read in RunWorkerCompleted, which runs after DoWork has
                            // returned.
                            l_error = true;
                            l_importEvent.IsPending = false;
                            l_importEvent.IsError   = true;
                            l_importEvent.Status    = "Error";
                            // Progress is the share of events processed, for example event 3 of 8
                            // gives 37. A user state of -1 marks a failure, though this worker's
                            // ProgressChanged handler does nothing with it.
                            l_worker.ReportProgress((int)((double)l_event / a_list.Count * 100.0), -1);

                            DebugLog.Add(DorriTor.DebugLog.Error, "Import Event Exception (" + l_importEvent.URL + " - " + l_data + "): " + x);
                            // Events after the failed one are not sent and keep their earlier
                            // state.
                            break;
                        }

                        // Tick
                        l_worker.ReportProgress((int)((double)l_event / a_list.Count * 100.0), l_event);
                    }
                }
            };
            l_worker.ProgressChanged += (object s, ProgressChangedEventArgs args) =>
            {
            };
            l_worker.RunWorkerCompleted += (object s, RunWorkerCompletedEventArgs args) =>
            {
                // We do this regardless (let the Groups/Roster tell the user)
                a_domain.UsersAndPoliciesAndGroupsUpdated();
                if (l_error == false)
                {
                    a_window.Close();
                }
                else
                {
                    a_window.Close();
                }
            };
            l_worker.RunWorkerAsync();
        }

        // Add domain with Active Directory / User accounts
        public List<ImportEvent> AddDomainWithActiveDirectory(string a_domainName, string a_companyName, List<User> a_userList, ListView a_listView, ProgressBar a_progressBar, bool a_nestedGroups)
        {
            // Locals
            List<ImportEvent> l_list                = new List<ImportEvent>();
            List<User> l_userList                   = new List<User>();

            // First validate the server's usernames
            foreach (User l_user in a_userList)
            {
                // Validate each username
                try
                {
                    // Users whose name fails validation, or whose check throws, are left out and
                    // logged. Only the remaining users are changed and imported.
                    if (l_user.ValidUsername() == false)
                    {
                        DebugLog.Add(DorriTor.DebugLog.Normal, "Not importing invalid user " + l_user.Username + ".");
                        continue;
                    }
                }
                catch (Exception e)
                {
                    DebugLog.Add(DorriTor.DebugLog.Error, "Exception when importing user: " + e);
                    continue;
                }

                // Lower case
                l_user.Username = l_user.Username.ToLower();

                // Ready
                l_userList.Add(l_user);
            }

            // Make sure there's some users left to add
            if (l_userList.Count == 0)
            {
                // With no valid user, nothing is queued and null is returned instead of a list, so
                // callers must check for null.
                return null;
            }

            // First restart the service to ensure it's running
            l_list.Add(new ImportEvent { Event = "Service - Restart", Service = true });

            // Lower case
            a_domainName                           = a_domainName.ToLower();

            // First add the first user account
            {
                // The first valid user becomes the initial account. It is posted before any group
                // exists and is attached to its group by a PUT near the end of the list. Order of
                // the list: service restart, initial user, domain name, groups, then users.
                User l_firstUser                    = l_userList.First();
                {
                    // Register the first user via a POST
                    string l_url                        = "https://127.0.0.1/users/";
                    string l_method                     = "POST";
                    // The username doubles as the email. Optional fields are added only when
                    // non-null, and the image goes in as Base64 that is then URL-escaped; a 3-byte
                    // image gives 4 Base64 characters.
                    string l_data                       = "im=" + Uri.EscapeDataString(l_firstUser.Username) + "&email=" + Uri.EscapeDataString(l_firstUser.Username);
                    if (l_firstUser.Password != null)   l_data  = l_data + "&password=" + Uri.EscapeDataString(l_firstUser.Password);
                    if (l_firstUser.FirstName != null)  l_data  = l_data + "&firstname=" + Uri.EscapeDataString(l_firstUser.FirstName);
                    if (l_firstUser.LastName != null)   l_data  = l_data + "&lastname=" + Uri.EscapeDataString(l_firstUser.LastName);
                    if (l_firstUser.Image != null)      l_data  = l_data + "&avatar="   + Uri.EscapeDataString(Convert.ToBase64String(l_firstUser.Image));
                    if (l_firstUser.AltName != null)    l_data  = l_data + "&altname="  + Uri.EscapeDataString(l_firstUser.AltName);
                    // The initial user's event has no User, so the user-linking step in
                    // ProcessList never matches it.
                    l_list.Add(new ImportEvent { Event = "Add Initial User - " + l_firstUser.Username, URL = l_url, Method = l_method, Data = l_data });

                    // Second, create the name of the domain
                    l_url  = "https://127.0.0.1/domains/";
                    l_method = "PUT";
                    l_data = "name=" + Uri.EscapeDataString(a_domainName) + "&company=" + Uri.EscapeDataString(a_companyName);
                    // The reply to this request is where ProcessList learns the domain policy used
                    // by every group and user event after it.
                    l_list.Add(new ImportEvent { Event = "Update Domain - " + a_domainName, URL = l_url, Method = l_method, Data = l_data });

                    // Third, all groups
                    if (l_userList != null)
                    {
                        Dictionary<Group, bool> l_dictionary   = new Dictionary<Group, bool>();
                        foreach (User l_user in l_userList)
                        {
                            Group l_group = l_user.PendingActiveDirectoryGroup;
                            if (l_group != null)
                            {
                                try
                                {
                                    // Recursively add groups
                                    AddParentGroupImportEvents(l_group, null, l_dictionary, a_domainName, l_list, a_nestedGroups);
                                }
                                catch (Exception x)
                                {
                                    DebugLog.Add(DorriTor.DebugLog.Error, "Exception when adding group import event: " + x);
                                }
                            }
                        }

                        // Finally, add all of the user accounts that we're not the first for..
                        foreach (User l_user in l_userList)
                        {
                            try
                            {
                                // The first user already exists from the initial POST, so it only
                                // needs the group assignment.
                                if (l_userList.First() == l_user)
                                {
                                    l_url = "https://127.0.0.1/users/";
                                    l_method = "PUT";
                                    l_data = "im=" + Uri.EscapeDataString(l_user.Username);
                                    l_list.Add(new ImportEvent { Event = "Update User - " + l_user.Username, User = l_user, URL = l_url, Method = l_method, Data = l_data, AddGroup = true });
                                }
                                else
                                {
                                    l_url = "https://127.0.0.1/users/";
                                    l_method = "POST";
                                    l_data = "im=" + Uri.EscapeDataString(l_user.Username) + "&email=" + Uri.EscapeDataString(l_user.Username);
                                    if (l_user.Password != null) l_data = l_data + "&password=" + Uri.EscapeDataString(l_user.Password);
                                    if (l_user.FirstName != null) l_data = l_data + "&firstname=" + Uri.EscapeDataString(l_user.FirstName);
                                    if (l_user.LastName != null) l_data = l_data + "&lastname=" + Uri.EscapeDataString(l_user.LastName);
                                    if (l_user.Image != null) l_data = l_data + "&avatar=" + Uri.EscapeDataString(Convert.ToBase64String(l_user.Image));
                                    if (l_user.AltName != null) l_data = l_data + "&altname=" + Uri.EscapeDataString(l_user.AltName);
                                    l_list.Add(new ImportEvent { Event = "Add User - " + l_user.Username, User = l_user, URL = l_url, Method = l_method, Data = l_data, AddGroup = true });

                                    // Disable if required
                                    if (l_user.Deleted)
                                    {
                                        l_url = "https://127.0.0.1/users/";
                                        l_method = "PUT";
                                        l_data = "im=" + Uri.EscapeDataString(l_user.Username);
                                        l_list.Add(new ImportEvent { Event = "Disable User - " + l_user.Username, User = l_user, URL = l_url, Method = l_method, Data = l_data, AddFlags = true });
                                    }
                                }                        
                            }
                            catch (Exception x)
                            {
                                DebugLog.Add(DorriTor.DebugLog.Error, "Exception when adding user import event: " + x);
                            }
                        }
                    }

                    // The completion callback runs through RunWorkerCompleted, on the thread that
                    // started the worker. On failure the same list object goes to the retry view,
                    // so a later ProcessList call with it reuses the stored domain policy and
                    // skips events whose IsWaiting is already false.
                    ProcessList(l_list, a_listView, a_progressBar, (a_error) =>
                    {
                        if (a_error == false)
                        {
                            m_mainWindow.WizardFinish();
                        }
                        else
                        {
                            // Show retry
                            m_mainWindow.WizardShowRetry(l_list);
                        }
                    });
                    return l_list;
                }
            }
        }

        // ImportFinishedHandler is provided this bool (for if there was an error)
        public delegate void ImportFinishedHandler(bool a_error);

        // Hide password values before data is written to the log
        private static string MaskPasswords(string a_data)
        {
            // Replaces a password value at the start of the data or after a raw '&'. For example
            // "im=a&password=x%26y&firstname=b" becomes "im=a&password=***&firstname=b"; the
            // escaped %26 holds no raw '&', so the whole value is masked.
            return System.Text.RegularExpressions.Regex.Replace(a_data, "(^|&)password=[^&]*", "$1password=***");
        }

        // Support for a new (background) version of ProcessList
        public void ProcessList(List<ImportEvent> a_list, ListView a_listView, ProgressBar a_progressBar, ImportFinishedHandler a_importFinished)
        {
            // Bool (in variable due to C#'s inline nature being bad)
            bool                l_error             = false;

            // These are the values we update
            bool                l_domainSet         = false;
            int                 l_domainPolicy      = 0;
            // Policy source: CurrentDomain first, then the policy stored for this same list
            // object, and otherwise none until a domain reply arrives during the run. Until one is
            // known, group events get no parent or policy and user events get no group.
            if (CurrentDomain != null)
            {
                l_domainSet = true;
                l_domainPolicy = CurrentDomain.Policy;
            }
            else if (a_list == m_importDomainList)
            {
                l_domainSet = true;
                l_domainPolicy = m_importDomainPolicy;
            }

            // Our background worker
            BackgroundWorker    l_worker            = new BackgroundWorker();
            l_worker.WorkerReportsProgress          = true;
            // l_domainSet and l_domainPolicy are captured by the lambda, so a domain reply partway
            // through the loop affects every later event in the same run.
            l_worker.DoWork += (object s, DoWorkEventArgs args) =>
            {
                // Loop through the array and successively submit in the background.
                int l_event = 0;
                foreach (ImportEvent l_importEvent in a_list)
                {
                    // Events already started in an earlier run are skipped but still counted, so
                    // numbering and percentages keep matching list positions.
                    if (l_importEvent.IsWaiting == false)
                    {
                        ++l_event;
                        continue;
                    }

                    // Service
                    if (l_importEvent.Service)
                    {
                        // Log it
                        DebugLog.Add(DorriTor.DebugLog.Normal, "Import Event #" + (++l_event) + ": Service restart.");

                        // Update
                        l_importEvent.IsWaiting                     = false;
                        l_importEvent.IsPending                     = true;
                        l_importEvent.Status                        = "Pending";

                        // Restart the service
                        Restart();

                        // Check success
                        if (Service.IsRunning())
                        {
                            l_importEvent.IsDone = true;
                            l_importEvent.Status = "Success";
                            // continue also skips the progress tick at the bottom, so a successful
                            // service restart reports no progress.
                            continue;
                        }
                        else
                        {
                            // A service that is not running after the restart ends the run, and no
                            // request below is sent.
                            l_error                                     = true;
                            l_importEvent.IsPending                     = false;
                            l_importEvent.IsError                       = true;
                            l_importEvent.Status                        = "Error";
                            l_worker.ReportProgress((int)((double)l_event / a_list.Count * 100.0), -1);

                            DebugLog.Add(DorriTor.DebugLog.Error, "Import Event Error: Service not started.");
                            break;
                        }
                    }
                    else
                    {
                        using (WebClient l_client = new WebClient())
                        {
                            // Ready to copy data
                            string l_data = l_importEvent.Data != null ? l_importEvent.Data : "";

                            // IMPORTANT: We only define the parent/policy for the *group*, since its the only one that truly reflect the current state in AD.
                            if (l_importEvent.Group != null)
                            {
                                // Set the appropriate parent and policy if we have a pending Active Directory Group
                                if (l_domainSet)
                                {
                                    // Same parent and policy rule as for group imports into an
                                    // existing domain, but here the chosen policy is only sent,
                                    // not written back to the group.
                                    int l_parent                             = 0;
                                    int l_domainLocalPolicy                  = l_domainPolicy;
                                    if (l_importEvent.Group.PendingActiveDirectoryGroup != null)
                                    {
                                        l_parent                            = l_importEvent.Group.PendingActiveDirectoryGroup.ID;
                                        if (l_importEvent.Group.PendingActiveDirectoryGroup.Policy != 0)
                                        {
                                            l_domainLocalPolicy              = l_importEvent.Group.PendingActiveDirectoryGroup.Policy;
                                        }
                                    }
                                    l_data  = l_data + "&parent=" + l_parent + "&policy=" + l_domainLocalPolicy;
                                }
                            }
                            if (l_importEvent.AddGroup && l_importEvent.User != null)
                            {
                                if (l_domainSet)
                                {
                                    // Falls back to the user's current Group when there is no
                                    // pending group. An event whose stored data already has a
                                    // group field keeps it rather than adding a second one.
                                    int l_group                             = l_importEvent.User.Group;
                                    if (l_importEvent.User.PendingActiveDirectoryGroup != null)
                                    {
                                        l_group                             = l_importEvent.User.PendingActiveDirectoryGroup.ID;
                                    }
                                    if (!l_data.Contains("&group="))
                                    {
                                        l_data                              = l_data + "&group=" + l_group;
                                    }
                                }
                            }
                            // Only events built with AddFlags reach this check, and every one of
                            // them carries a User. The deleted bit is ORed into the user's
                            // existing flags.
                            if (l_importEvent.AddFlags && l_importEvent.User.Deleted)
                            {
                                l_data  = l_data + "&flags=" + (l_importEvent.User.Flags | User.FlagDeleted);
                            }

                            // Log it
                            DebugLog.Add(DorriTor.DebugLog.Normal, "Import Event #" + (++l_event) + ": " + l_importEvent.Method + ": " + l_importEvent.URL + " (" + MaskPasswords(l_data) + ")");

                            // Update
                            l_importEvent.IsWaiting                         = false;
                            l_importEvent.IsPending                         = true;
                            l_importEvent.Status                            = "Pending";
                            try
                            {
                                // Create the account, and read out the ID
                                byte[] l_response                           = l_client.UploadData(new Uri(l_importEvent.URL), l_importEvent.Method, new UTF8Encoding().GetBytes(l_data));
                                string l_responseString                     = Encoding.UTF8.GetString(l_response);
                            
                                // Parse out the XML
                                XmlDocument l_document                      = new XmlDocument();
                                l_document.LoadXml(l_responseString);
                            
                                // Update local variables (in case we get them back, we should already have them though)
                                XmlNode l_xmlDomain                         = l_document.SelectSingleNode("/response/domain");
                                if (l_xmlDomain != null)
                                {
                                    string l_name                           = l_xmlDomain.Attributes["name"].Value;
                                    string l_company                        = l_xmlDomain.SelectSingleNode("company").InnerText;
                                    string l_policy                         = l_xmlDomain.SelectSingleNode("policy").InnerText;
                                    string l_createdAt                      = l_xmlDomain.SelectSingleNode("createdAt").InnerText;

                                    // Only the policy is kept
                                    l_domainSet                             = true;
                                    l_domainPolicy                          = Convert.ToInt32(l_policy);
                                    // Remembering the list object alongside the policy lets a
                                    // retry of this same list, even without a CurrentDomain, send
                                    // parent and policy values.
                                    m_importDomainList                      = a_list;
                                    m_importDomainPolicy                    = l_domainPolicy;
                                }

                                // Group
                                XmlNode l_xmlGroup                          = l_document.SelectSingleNode("/response/group");
                                if (l_xmlGroup != null)
                                {
                                    // ID and parent go onto the event's group, which for an Add
                                    // event is the pending object that children and users point
                                    // at.
                                    int l_id        = Convert.ToInt32(l_xmlGroup.Attributes["id"].Value);
                                    int l_parent    = Convert.ToInt32(l_xmlGroup.SelectSingleNode("parent").InnerText);
                                    l_importEvent.Group.ID          = l_id;
                                    l_importEvent.Group.Parent      = l_parent;
                                    // With no CurrentDomain, as during the new-domain wizard, the
                                    // group is not added to any local domain.
                                    if (CurrentDomain != null && CurrentDomain.Groups.IndexOf(l_importEvent.Group) == -1)
                                    {
                                        CurrentDomain.AddGroupFromXML(l_xmlGroup);
                                    }
                                }

                                // User
                                XmlNode l_xmlUser                           = l_document.SelectSingleNode("/response/user");
                                // User replies are applied only when there is a CurrentDomain to
                                // hold the user.
                                if (l_xmlUser != null && CurrentDomain != null)
                                {
                                    // A user not yet in the domain is created from the reply, and
                                    // every other event holding the same User object is switched
                                    // to the new one. An "Add User - bob" followed by "Disable
                                    // User - bob" share one User, so after the add reply the
                                    // disable event points at the domain's new User with Deleted
                                    // set.
                                    if (CurrentDomain.Users.IndexOf(l_importEvent.User) == -1)
                                    {
                                        // User doesn't exist yet (or didn't at the time).
                                        User l_user = CurrentDomain.AddUserFromXML(l_xmlUser);

                                        // Attach it to any potential other imports (like xxx@server, vs. xxx@otherserver)
                                        foreach (ImportEvent l_otherEvent in a_list)
                                        {
                                            // The initial user's event carries no User, so no other event shares it.
                                            if (l_otherEvent != l_importEvent && l_importEvent.User != null && l_otherEvent.User == l_importEvent.User)
                                            {
                                                // Make it the same (so we can update it later)
                                                l_otherEvent.User               = l_user;

                                                // Update Flags
                                                if (l_importEvent.User.Deleted)
                                                {
                                                    // WriteChanges is switched off only for the Deleted
                                                    // assignment and then set back to its earlier value.
                                                    // The existing-user branch below uses the same
                                                    // pattern.
                                                    bool l_priorWriteChanges    = l_otherEvent.User.WriteChanges;
                                                    l_otherEvent.User.WriteChanges = false;
                                                    l_otherEvent.User.Deleted = true;
                                                    l_otherEvent.User.WriteChanges = l_priorWriteChanges;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A known user takes its flags, group and policy from the
                                        // reply. If any of those nodes is missing, the event is
                                        // marked as an error even though the request itself
                                        // succeeded.
                                        string l_flags = l_xmlUser.SelectSingleNode("flags").InnerText;
                                        string l_group = l_xmlUser.SelectSingleNode("group").InnerText;
                                        string l_policy = l_xmlUser.SelectSingleNode("policy").InnerText;
                                        bool l_priorWriteChanges = l_importEvent.User.WriteChanges;
                                        l_importEvent.User.WriteChanges = false;
                                        l_importEvent.User.Flags = Convert.ToInt32(l_flags);
                                        l_importEvent.User.Group = Convert.ToInt32(l_group);
                                        l_importEvent.User.Policy = Convert.ToInt32(l_policy);
                                        l_importEvent.User.WriteChanges = l_priorWriteChanges;
                                    }
                                }

                                // Update it
                                l_importEvent.IsDone                        = true;
                                l_importEvent.Status                        = "Success";
                            }
                            catch (Exception x)
                            {
                                // Set on the worker thread and read by the completion handler
                                // after DoWork ends.
                                l_error                                     = true;
                                l_importEvent.IsPending                     = false;
                                l_importEvent.IsError                       = true;
                                l_importEvent.Status                        = "Error";
                                // The -1 user state tells ProgressChanged to recolour the bar; the
                                // percentage is that of the failed event's position.
                                l_worker.ReportProgress((int)((double)l_event / a_list.Count * 100.0), -1);

                                DebugLog.Add(DorriTor.DebugLog.Error, "Import Event Exception (" + l_importEvent.URL + " - " + MaskPasswords(l_data) + "): " + x);
                                // Events after the failure stay waiting, which is what lets a
                                // retry of the same list pick them up.
                                break;
                            }
                        }

                        // Tick
                        l_worker.ReportProgress((int)((double)l_event / a_list.Count * 100.0), l_event);
                    }
                }
            };
            l_worker.ProgressChanged += (object s, ProgressChangedEventArgs args) =>
            {
                // Both ReportProgress calls pass an int, so the unboxing cast holds. Once the
                // failure brush is set, nothing here sets it back.
                if ((int)args.UserState == -1)
                {
                    a_progressBar.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#BF0A00");
                }
                a_progressBar.Value = args.ProgressPercentage;

                // Scroll
                if (a_listView.Items.Count > 1)
                {
                    // Scrolls slightly ahead of the proportional position. With 10 items at 40%, 9
                    // × 0.4 = 3.6 truncates to 3, plus 2 gives 5, and the minimum with 9 keeps it
                    // at 5.
                    int l_index = (int)(((double)a_listView.Items.Count - 1) * (args.ProgressPercentage / 100.0));
                    l_index = l_index + 2;
                    l_index = Math.Min(a_listView.Items.Count - 1, l_index);
                    a_listView.ScrollIntoView(a_listView.Items.GetItemAt(l_index));
                }
            };
            l_worker.RunWorkerCompleted += (object s, RunWorkerCompletedEventArgs args) =>
            {
                // Runs on the thread that started the worker, so the handler can touch WPF
                // controls.
                a_importFinished(l_error);
            };
            l_worker.RunWorkerAsync();
        }

        // Add domain with Local Directory
        public List<ImportEvent> AddDomainWithLocalDirectory(string a_domainName, string a_companyName, string a_username, string a_password, string a_firstName, string a_lastName, ListView a_listView, ProgressBar a_progressBar)
        {
            // Locals
            List<ImportEvent> l_list                = new List<ImportEvent>();

            // First restart the service to ensure it's running
            l_list.Add(new ImportEvent { Event = "Service - Restart", Service = true });

            // First add the first user account
            string l_url                            = "https://127.0.0.1/users/";
            string l_method                         = "POST";
            // Every argument is passed to Uri.EscapeDataString, which throws on null, so all must
            // be non-null. An empty password is still sent as "password=".
            string l_data                           = "im=" + Uri.EscapeDataString(a_username) + "&email=" + Uri.EscapeDataString(a_username) + "&password=" + Uri.EscapeDataString(a_password) + "&firstname=" + Uri.EscapeDataString(a_firstName) + "&lastname=" + Uri.EscapeDataString(a_lastName);
            // This flow has only the restart, the initial user and the domain name; no group or
            // user events follow, so the domain reply only stores the policy.
            l_list.Add(new ImportEvent { Event = "Add Initial User - " + a_username, URL = l_url, Method = l_method, Data = l_data });

            // Second, create the name of the domain
            l_url       = "https://127.0.0.1/domains/";
            l_method    = "PUT";
            l_data      = "name=" + Uri.EscapeDataString(a_domainName) + "&company=" + Uri.EscapeDataString(a_companyName);
            l_list.Add(new ImportEvent { Event = "Update Domain - " + a_domainName, URL = l_url, Method = l_method, Data = l_data });

            ProcessList(l_list, a_listView, a_progressBar, (a_error) =>
            {
                if (a_error == false)
                {
                    m_mainWindow.WizardFinish();
                }
                else
                {
                    // Show retry
                    m_mainWindow.WizardShowRetry(l_list);
                }
            });
            return l_list;
        }

        // Controlling server
        public void Restart()
        {
            // Stop then Start with no wait in between here; ProcessList checks IsRunning right
            // after this returns.
            Service.Stop();
            Service.Start();
        }

        // Properties
        public int LogLevel
        {
            get
            {
                // Defaults to 2 when unset. A non-numeric stored value makes Convert.ToInt32 throw
                // to the caller.
                return Convert.ToInt32(m_serverConfig.Value("selteren.log_level", "2"));
            }
            set
            {
                // The new level is written to the config and applied to the live log at once.
                m_serverConfig.SetValue("selteren.log_level", Convert.ToString(value), true);
                DebugLog.LogLevel = value;
            }
        }
        public bool GlacierS3
        {
            get
            {
                // Only the exact value "s3" counts as on; any other stored value reads as off, and
                // turning it off writes "none".
                string l_value = m_serverConfig.Value("selteren.glacier", "s3");
                if (l_value == "s3") return true;
                return false;
            }
            set
            {
                if (value)  m_serverConfig.SetValue("selteren.glacier", "s3", true);
                else        m_serverConfig.SetValue("selteren.glacier", "none", true);
            }
        }
        public int LogSize { get { return 0; } }
        public string Language { get { return m_serverConfig.Value("selteren.language", "en"); } set { m_serverConfig.SetValue("selteren.language", value, true); } }
        public bool ActiveDirectoryManaged
        {
            get
            {
                // Only the exact, case-sensitive value "impp" means not managed; "ldap" or any
                // other value reads as managed.
                string l_value = m_serverConfig.Value("selteren.authentication_mechanism", "impp");
                if (l_value.Equals("impp")) return false;
                return true;
            }
            set
            {
                m_serverConfig.SetValue("selteren.authentication_mechanism", value ? "ldap" : "impp", true);
            }
        }
        public string S3AccessKey
        {
            get
            {
                try
                {
                    // Base64-decodes the stored value, then validates and decrypts it with both
                    // keys. Any exception returns an empty string, so an unset value and one that
                    // fails validation look the same.
                    return Utilities.ValidateAndDecryptAndUncompress(Convert.FromBase64String(S3Config.Value("selteren.s3.access_key", "")), AESKey, HMACKey);
                }
                catch (Exception)
                {
                    return "";
                }
            }
            set
            {
                try
                {
                    // The value is encrypted and Base64-encoded before it is written. A failure is
                    // ignored and nothing is stored, but the validation flags below are still
                    // reset.
                    S3Config.SetValue("selteren.s3.access_key", Convert.ToBase64String(Utilities.CompressAndEncrypt(value, AESKey, HMACKey)), true);
                }
                catch (Exception)
                {
                }
                // Changing a credential clears all three validation flags, so earlier results no
                // longer apply.
                S3Validating        = false;
                S3ValidateSuccess   = false;
                S3ValidateError     = false;
            }
        }
        public string S3Secret
        {
            get
            {
                try
                {
                    // Same decode and validate path as the access key, keyed by the secret's own
                    // setting.
                    return Utilities.ValidateAndDecryptAndUncompress(Convert.FromBase64String(S3Config.Value("selteren.s3.secret", "")), AESKey, HMACKey);
                }
                catch (Exception)
                {
                    return "";
                }
            }
            set
            {
                try
                {
                    S3Config.SetValue("selteren.s3.secret", Convert.ToBase64String(Utilities.CompressAndEncrypt(value, AESKey, HMACKey)), true);
                }
                catch (Exception)
                {
                }
                // Same reset as for the access key, so either credential change calls for
                // validation again.
                S3Validating        = false;
                S3ValidateSuccess   = false;
                S3ValidateError     = false;
            }
        }
        public bool ValidateServicePrerequisites()
        {
            return true;
        }
        public bool S3Validating        { get; set; }
        public bool S3ValidateSuccess   { get; set; }
        public bool S3ValidateError     { get; set; }

        // Properties (from Selteren Server config)
        public bool Loading             { get; set; }
        public bool Error               { get; set; }
        public bool ServiceNeedsRestarting { get; set; }
        public int MaxDomains           { get; set; }
        public int MaxUsers             { get; set; }
        public long MediaFileSizeLimit  { get; set; }

        // Properties (for other queries)
        public bool NoDomains           { get { if (Domains.Count == 0) return true; return false; } }
        /// <summary>
        /// Null unless there is exactly one domain, so zero domains and several domains look the
        /// same here.
        /// </summary>
        public Domain OneDomain         { get { if (Domains.Count != 1) return null; return Domains.First(); } }

        // Properties for object members
        public Domain CurrentDomain     { get; set; }
        public DebugLog DebugLog        { get; set; }
        public Service Service          { get; set; }
        public List<Domain> Domains     { get; set; }
        public Config LDAPConfig        { get; set; }
        public Config S3Config          { get; set; }
        public Certificate Certificate  { get; set; }

        // Properties for directories
        public string ConfigurationDirectory    { get; set; }
        public string LdapDirectory             { get; set; }
        public string LogDirectory              { get; set; }
        public string SQLiteDirectory           { get; set; }
        public string RootDirectory             { get; set; }
        public string S3Directory               { get; set; }
        public string OctopusDirectory          { get; set; }
        public string GlacierDirectory          { get; set; }

        // Properties for keys
        public byte[] AESKey                    { get; set; }
        /// <summary>
        /// Both key arrays are null until UpdateDirectoryInformation sets them. Their values carry
        /// over into later calls, where they seed a config that has no keys yet.
        /// </summary>
        public byte[] HMACKey                   { get; set; }
        public string BackupDirectory           { get; set; }
    }
}
