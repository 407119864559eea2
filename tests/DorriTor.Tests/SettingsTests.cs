/*
 * Tests the settings classes without a server: LicenseKey validity, Config reading and writing of
 * its file, creation and checking of a Certificate, ActiveDirectory's encrypted credential line
 * and group paths, and DebugLog's masking and level filter. Each test works in its own TempFolder,
 * which is deleted at the end. Encryption and HMAC keys come from a seeded Random, so every test
 * in a run uses the same two keys, and swapping them gives a pair that does not match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace DorriTor.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Seeds 7 and 8 give two different 32-byte keys. Passing them in swapped order, as the
        /// last check of the credentials test does, yields a pair that cannot read the line.
        /// </summary>
        private static readonly byte[] s_aesKey = Key(7);
        private static readonly byte[] s_hmacKey = Key(8);

        /// <summary>
        /// With a fixed seed, Random returns the same bytes on every call, so each field built with
        /// the same seed holds the same key.
        /// </summary>
        private static byte[] Key(int a_seed)
        {
            byte[] l_key = new byte[32];
            new Random(a_seed).NextBytes(l_key);
            return l_key;
        }

        private static ActiveDirectory Directory(string a_file, byte[] a_aesKey, byte[] a_hmacKey)
        {
            // Uses the lower-case domain; the credentials test writes with "Example.com" and reads
            // through this helper.
            return new ActiveDirectory(new Config(a_file, "ldap", null), null, "example.com", a_aesKey, a_hmacKey);
        }

        [Fact]
        public void LicenseKeyParseRefusesKeysNotMadeForTheDomain()
        {
            // Well formed, but its HMAC was not made with this domain.
            Assert.False(new LicenseKey("ABCDE-FGHIJ-KLMNO-PQRST-UVWXY", "example.com").Valid);
            // Characters outside the alphabet, a wrong length, no key at all.
            Assert.False(new LicenseKey("ABCDE-FGH1J-KLM0O-PQRST-UVW8Y", "example.com").Valid);
            // Only four groups of five characters instead of five.
            Assert.False(new LicenseKey("ABCDE-FGHIJ-KLMNO-PQRST", "example.com").Valid);
            Assert.False(new LicenseKey("", "example.com").Valid);
        }

        [Fact]
        public void ConfigWritesValuesToItsFileAndReadsThemBack()
        {
            using (TempFolder l_folder = new TempFolder())
            {
                string l_file = l_folder.File("selterenserver.conf");
                Config l_config = new Config(l_file, "server", null);
                // Written as "selteren.Language" but read back below as "selteren.language", so
                // the test requires keys to match without regard to case.
                l_config.SetValue("selteren.Language", "de", true);
                l_config.SetValue("selteren.log_level", 2, true);
                l_config.SetValues("selteren.license_key", new List<string> { "a.com KEY-1", "b.com KEY-2" }, true);

                string l_text = File.ReadAllText(l_file);
                Assert.Contains("# Language.", l_text);
                // No leftover ".temporary" file may remain beside the config once a write has
                // finished.
                Assert.False(File.Exists(l_file + ".temporary"));

                Config l_read = new Config(l_file, "server", null);
                Assert.Equal("de", l_read.Value("selteren.language", ""));
                Assert.Equal(2, l_read.Value("selteren.log_level", 0));
                // Values returns every entry of the list key, in the order it was written.
                Assert.Equal(new List<string> { "a.com KEY-1", "b.com KEY-2" }, l_read.Values("selteren.license_key", ""));
                // A key that was never written yields the given default.
                Assert.Equal("none", l_read.Value("selteren.database", "none"));
            }

            // A bare file name, with no folder, is written in the working folder.
            string l_bare = "dorritor-" + Guid.NewGuid().ToString("N") + ".conf";
            try
            {
                new Config(l_bare, "server", null).SetValue("selteren.language", "de", true);
                Assert.Equal("de", new Config(l_bare, "server", null).Value("selteren.language", ""));
            }
            finally
            {
                File.Delete(l_bare);
            }
        }

        [Fact]
        public void CertificateCreatedIsValidAndJudgedByItsNames()
        {
            using (TempFolder l_folder = new TempFolder())
            {
                DebugLog l_log = new DebugLog(l_folder.Path);
                string l_file = l_folder.File("tls.pem");
                Certificate l_certificate = new Certificate();

                // The third name differs from the first only in case; the Description below lists
                // two names, so such duplicates are expected to be dropped.
                Assert.True(l_certificate.Create(l_log, new List<string> { "example.com", "*.example.com", "EXAMPLE.com" }, l_file));
                Assert.True(Certificate.Validate(l_file, l_log));
                Assert.Equal("example.com, *.example.com (Self-Signed)", l_certificate.Description);
                // Signed with SHA-256 and RSA.
                Assert.Equal("1.2.840.113549.1.1.11", System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificateFromFile(l_file).SignatureAlgorithm.Value);
                // The domain is matched without regard to case, and the certificate counts as a
                // wildcard for example.com because it holds *.example.com.
                Assert.True(l_certificate.IsWildcardForDomain("Example.com"));
                Assert.False(l_certificate.IsWildcardForDomain("other.com"));

                // Not a .pem path, and a .pem file that holds no certificate.
                Assert.False(Certificate.Validate(l_folder.File("tls.crt"), l_log));
                File.WriteAllText(l_folder.File("empty.pem"), "nothing here");
                Assert.False(Certificate.Validate(l_folder.File("empty.pem"), l_log));
                l_certificate.File = l_folder.File("empty.pem");
                // DescriptionUpdate rereads the file now assigned, which holds no certificate.
                l_certificate.DescriptionUpdate(l_log);
                Assert.Equal("Invalid Certificate", l_certificate.Description);
            }
        }

        [Fact]
        public void DirectoryCredentialsComeBackOnlyUnchanged()
        {
            using (TempFolder l_folder = new TempFolder())
            {
                string l_file = l_folder.File("ldap.conf");
                ActiveDirectory l_directory = new ActiveDirectory(new Config(l_file, "ldap", null), null, "Example.com", s_aesKey, s_hmacKey);
                l_directory.Username = "admin@example.com";
                // An empty password must come back as empty, not as null or as another value.
                l_directory.Password = "";
                l_directory.Server = "dc1.example.com";
                l_directory.ServerPort = 636;
                l_directory.UsersDN = "OU=Staff,DC=example,DC=com";
                l_directory.GroupsDN = "OU=Groups,DC=example,DC=com";
                l_directory.Write();
                // The username is stored only in encrypted form.
                Assert.DoesNotContain("admin@example.com", File.ReadAllText(l_file));

                ActiveDirectory l_read = Directory(l_file, s_aesKey, s_hmacKey);
                Assert.Equal("admin@example.com", l_read.Username);
                Assert.Equal("", l_read.Password);
                Assert.Equal("dc1.example.com", l_read.Server);
                Assert.Equal(636, l_read.ServerPort);
                Assert.Equal("OU=Groups,DC=example,DC=com", l_read.GroupsDN);

                // One byte of the username's ciphertext changed: its HMAC no longer fits.
                Config l_changed = new Config(l_file, "ldap", null);
                // Field 1 after splitting on spaces is the Base64 ciphertext of the username,
                // following the field order given in the test below.
                string[] l_fields = l_changed.Value("selteren.ldap.domain", "").Split(' ');
                byte[] l_cipher = Convert.FromBase64String(l_fields[1]);
                // XOR with 1 flips the lowest bit of byte 20 of that ciphertext.
                l_cipher[20] ^= 1;
                l_fields[1] = Convert.ToBase64String(l_cipher);
                l_changed.SetValue("selteren.ldap.domain", string.Join(" ", l_fields), false);
                // A mismatched HMAC gives an empty Username rather than an exception or garbled
                // text.
                Assert.Equal("", new ActiveDirectory(l_changed, null, "example.com", s_aesKey, s_hmacKey).Username);
                // Another key pair reads nothing either.
                Assert.Equal("", Directory(l_file, s_hmacKey, s_aesKey).Username);
            }
        }

        [Fact]
        public void DirectoryLineSavesDNsWithoutOuterSpaces()
        {
            using (TempFolder l_folder = new TempFolder())
            {
                string l_file = l_folder.File("ldap.conf");
                ActiveDirectory l_directory = Directory(l_file, s_aesKey, s_hmacKey);
                l_directory.Server = "dc1.example.com";
                // The spaces inside "My Team" stay, while those at both ends and around the comma
                // are removed; the space that remains is saved as %20 because the fields of the
                // line are split on spaces.
                l_directory.UsersDN = "  OU=My Team , DC=example,DC=com ";
                l_directory.Write();

                // Fields: domain, username, password, server, port, users DN, groups DN.
                string[] l_fields = new Config(l_file, "ldap", null).Value("selteren.ldap.domain", "").Split(' ');
                Assert.Equal("OU=My%20Team,DC=example,DC=com", l_fields[5]);
                Assert.Equal("OU=My Team,DC=example,DC=com", Directory(l_file, s_aesKey, s_hmacKey).UsersDN);
            }
        }

        private class PathNames : ActiveDirectory
        {
            /// <summary>
            /// A subclass gives the test a route to PathNameForGroup, which it calls from inside
            /// ActiveDirectory's own type.
            /// </summary>
            public PathNames() : base(new Config(""), null, "example.com", s_aesKey, s_hmacKey)
            {
            }

            public string Of(Group a_group, params Group[] a_groups)
            {
                Dictionary<string, Group> l_cache = new Dictionary<string, Group>();
                foreach (Group l_group in a_groups)
                {
                    // The lookup is keyed by DisplayName, so each group passed in must have a
                    // distinct name.
                    l_cache[l_group.DisplayName] = l_group;
                }
                return PathNameForGroup(a_group, l_cache);
            }
        }

        [Fact]
        public void GroupPathNamesFollowTheParentsAndEndWhereTheyMeetAgain()
        {
            Group l_company = new Group(null) { DisplayName = "Company" };
            // PendingActiveDirectoryGroup serves as the parent, and the path lists the root first.
            Group l_sales = new Group(null) { DisplayName = "Sales", PendingActiveDirectoryGroup = l_company };
            Assert.Equal("Company/Sales", new PathNames().Of(l_sales, l_company, l_sales));

            // Two groups that are members of each other.
            Group l_east = new Group(null) { DisplayName = "East" };
            Group l_west = new Group(null) { DisplayName = "West", PendingActiveDirectoryGroup = l_east };
            l_east.PendingActiveDirectoryGroup = l_west;
            // Starting at East, its parent West is prepended, giving "West/East"; West's parent is
            // East again, which is already on the path, so the walk stops there instead of
            // looping.
            Assert.Equal("West/East", new PathNames().Of(l_east, l_east, l_west));
        }

        [Fact]
        public void DebugLogMasksPasswordsAndKeepsToItsLevel()
        {
            using (TempFolder l_folder = new TempFolder())
            {
                DebugLog l_log = new DebugLog(l_folder.Path);
                // The masked value keeps its length: "Secret1" has seven characters and becomes
                // seven asterisks, and the rest of the query after & is kept.
                l_log.Add(DebugLog.Normal, "PUT /users/?im=a@b.com&newpassword=Secret1&x=1");
                // At the end of the text the whole value is masked: "Tail" becomes four asterisks.
                l_log.Add(DebugLog.Normal, "POST password=Tail");
                // Level 2 drops Normal and keeps Warning; level 1 then drops Warning and keeps
                // Error, so a lower level lets fewer messages through.
                l_log.LogLevel = 2;
                l_log.Add(DebugLog.Normal, "dropped at warning level");
                l_log.Add(DebugLog.Warning, "kept warning");
                l_log.LogLevel = 1;
                l_log.Add(DebugLog.Warning, "dropped at error level");
                l_log.Add(DebugLog.Error, "kept error");

                // The log is read from the path that TempFolder.LogFile gives for a DebugLog of
                // this folder.
                string l_text = File.ReadAllText(l_folder.LogFile);
                Assert.Contains("newpassword=*******&x=1", l_text);
                Assert.Contains("password=****", l_text);
                Assert.DoesNotContain("Secret1", l_text);
                Assert.DoesNotContain("Tail", l_text);
                Assert.DoesNotContain("dropped", l_text);
                Assert.Contains("WARNING : ", l_text);
                Assert.Contains("kept error", l_text);
                // The log file begins with its header line.
                Assert.Contains("Selteren Server log file", l_text);
            }
        }
    }
}
