using System;
using Xunit;

namespace DorriTor.Tests
{
    public class DirectoryTests
    {
        [Fact]
        public void DirectoryLineSavesDNsWithoutOuterSpaces()
        {
            using (TempFolder l_folder = new TempFolder())
            {
                byte[] l_aesKey = new byte[32];
                byte[] l_hmacKey = new byte[32];
                new Random(7).NextBytes(l_aesKey);
                new Random(8).NextBytes(l_hmacKey);
                string l_file = l_folder.File("ldap.conf");

                ActiveDirectory l_directory = new ActiveDirectory(new Config(l_file, "ldap", null), null, "example.com", l_aesKey, l_hmacKey);
                l_directory.Server = "dc1.example.com";
                l_directory.UsersDN = "  OU=My Team , DC=example,DC=com ";
                l_directory.Write();

                // Fields: domain, username, password, server, port, users DN, groups DN.
                string[] l_fields = new Config(l_file, "ldap", null).Value("selteren.ldap.domain", "").Split(' ');
                Assert.Equal("OU=My%20Team,DC=example,DC=com", l_fields[5]);
                Assert.Equal("OU=My Team,DC=example,DC=com", new ActiveDirectory(new Config(l_file, "ldap", null), null, "example.com", l_aesKey, l_hmacKey).UsersDN);
            }
        }
    }
}
