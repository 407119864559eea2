/*
 * Builds and checks license keys tied to a domain. Create packs version, created, expired, trial
 * and count into eight bytes, with 16-bit values low byte first. It appends the first seven bytes
 * of an HMAC-SHA1 over them, keyed by the lower-cased domain, then Base32-encodes, adds a random
 * character, swaps characters and inserts dashes. Parse undoes those steps and recomputes the HMAC
 * to set Valid.
 */
using System;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Windows.Threading;
using System.Text;
using System.Security.Cryptography;

namespace DorriTor
{
    public class LicenseKey
    {
        public LicenseKey()
        {
            Key = "";
            Domain = "";
        }

        /// <summary>
        /// Parses immediately, so Valid and the decoded fields are ready once construction ends.
        /// </summary>
        public LicenseKey(string a_key, string a_domain)
        {
            Key = a_key;
            Domain = a_domain;
            Parse();
        }

        public string Swap(string a_string, int a_location1, int a_location2)
        {
            StringBuilder strBldr = new StringBuilder(a_string);
            strBldr[a_location1] = a_string[a_location2];
            strBldr[a_location2] = a_string[a_location1];
            return strBldr.ToString();
        }

        /// <summary>
        /// Expired counts days from 1970-01-01, so a value of 1 means 1970-01-02.
        /// </summary>
        public DateTime ExpirationDate
        {
            get
            {
                DateTime date = new DateTime(1970, 1, 1);
                date = date.AddDays(Expired);
                return date;
            }
        }

        public bool IsExpired
        {
            get
            {
                // The key stays usable through its whole expiry day; it counts as expired only
                // once that day plus one has passed.
                if (ExpirationDate.AddDays(1) < DateTime.Now) 
                    return true;
                return false;
            }
        }

        public bool IsTrial
        {
            get
            {
                if (Trial == 1)
                    return true;
                return false;
            }
        }

        public string Create()
        {
            string keyStr = "";
            byte[] keyData = new byte[15];
            keyData[0] = Version;
            keyData[1] = (byte)(Created & 0xFF);
            keyData[2] = (byte)(Created >> 8);
            keyData[3] = (byte)(Expired & 0xFF);
            keyData[4] = (byte)(Expired >> 8);
            keyData[5] = Trial;
            keyData[6] = (byte)(Count & 0xFF);
            keyData[7] = (byte)(Count >> 8);

            HMACSHA1 hmac = new HMACSHA1(new UTF8Encoding().GetBytes(Domain.ToLower()));
            var b = hmac.ComputeHash(keyData, 0, 8);
            int i;
            for (i = 0; i < 7; i++)
            {
                keyData[8 + i] = b[i];
            }

            keyStr = Base32.ToBase32String(keyData);
            keyStr += Base32.RandomCharacter();

            // Swaps positions 1↔13, 3↔15 and so on up to 11↔23; the pairs are disjoint, so Parse
            // repeating the same swaps restores the order.
            for (i = 1; i < 13; i += 2)
            {
                keyStr = Swap(keyStr, i, 12 + i);
            }
            StringBuilder strBuild = new StringBuilder(keyStr);
            // Dashes are inserted from the highest index down so earlier inserts don't shift later
            // positions, giving five groups of five for 25 characters.
            strBuild.Insert(20, '-');
            strBuild.Insert(15, '-');
            strBuild.Insert(10, '-');
            strBuild.Insert(5, '-');
            return strBuild.ToString();
        }

        public void Parse()
        {
            if (Key.Length == 0 || Domain.Length == 0)
            {
                Valid = false;
                return;
            }

            string keyStr = Key.Replace("-", "");
            // Keys must have exactly 25 characters once dashes are removed.
            if (keyStr.Length != 25)
            {
                Valid = false;
                return;
            }
            
            int i;
            for (i = 1; i < 13; i += 2)
            {
                keyStr = Swap(keyStr, 12 + i, i);
            }
            
            byte[] data = Base32.FromBase32String(keyStr);
            if (data.Length < 15)
            {
                Valid = false;
                return;
            }
            
            Version = data[0];
            // Low byte first: data[1]=0x34 and data[2]=0x12 give 0x1234.
            Created = (UInt16)((data[2] << 8) | data[1]);
            Expired = (UInt16)((data[4] << 8) | data[3]);
            Trial = data[5];
            Count = (UInt16)((data[7] << 8) | data[6]);

            // The domain is lower-cased, so the check ignores its case; only seven HMAC bytes are
            // compared.
            HMACSHA1 hmac = new HMACSHA1(new UTF8Encoding().GetBytes(Domain.ToLower()));
            var b = hmac.ComputeHash(data, 0, 8);
            for (i = 0; i < 7; i++)
            {
                if (data[8 + i] != b[i])
                {
                    Valid = false;
                    return;
                }
            }
            Valid = true;
        }

        public bool Valid { get; set; }
        public UInt16 Created { get; set; }
        public UInt16 Expired { get; set; }
        public Byte Trial { get; set; }
        public UInt16 Count { get; set; }
        public Byte Version { get; set; }
        public string Key { get; set; }
        public string Domain { get; set; }
    }
}
