/*
 * Creates and checks four storage buckets on Amazon S3 by writing hand-built, signed HTTP requests
 * over a TLS socket to s3.amazonaws.com and reading the full reply. BucketName gives each bucket
 * its name. It reuses a name saved in Config or else makes and saves a random one, so
 * CreateBuckets and Validate use the same names when they share a Config. CreateBuckets stores the
 * credentials and region, then creates the avatars, backup, history and media buckets in that
 * order and stops at the first failure. Validate lists the account's buckets and records the
 * outcome in Validated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace DorriTor
{
    class S3
    {
        public S3()
        {
            Validated = false;
        }

        /// <summary>
        /// Compares by exact, case-sensitive equality. Validate stores only the key and secret, and
        /// Region is set only in CreateBuckets, so this returns false until CreateBuckets has run.
        /// </summary>
        public bool Matches(string a_accessKey, string a_secretKey, string a_region)
        {
            if ((AccessKey == null) || (SecretKey == null) || (Region == null))
                return false;
            if (AccessKey.Equals(a_accessKey) && SecretKey.Equals(a_secretKey) && Region.Equals(a_region))
                return true;
            return false;
        }

        public string ErrorMessage { get; set; }

        /// <summary>
        /// A non-empty saved value always wins. With a null Config nothing is saved, so each call
        /// returns a new random name.
        /// </summary>
        string BucketName(string a_prefix, string a_type, Config a_config, string a_key)
        {
            if(a_config != null)
            {
                string configResult = a_config.Value(a_key, "");
                if (configResult.Length > 0)
                    return configResult;
            }

            using (SHA1 sha1 = new SHA1CryptoServiceProvider())
            {
                // Random bytes make each new name unique to this install. Mixing in the type keeps
                // the four names distinct. The result is the prefix plus 20 lowercase hex
                // characters, e.g. "selteren.media.3f9a…" at 35 characters.
                byte[] rnd = new byte[32];
                RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
                rng.GetBytes(rnd);

                byte[] appType = new UTF8Encoding().GetBytes(a_type);
                byte[] combos = new byte[rnd.Length + appType.Length];
                System.Buffer.BlockCopy(rnd, 0, combos, 0, rnd.Length);
                System.Buffer.BlockCopy(appType, 0, combos, rnd.Length, appType.Length);

                byte[] hash = sha1.ComputeHash(combos);
                // BitConverter writes the 20-byte hash as "3F-9A-…". Removing the hyphens and
                // lowercasing gives 40 hex characters, and only the first 20 are kept below.
                string hashString = BitConverter.ToString(hash).Replace("-", "").ToLower();
                
                string bucketName = a_prefix + hashString.Substring(0, 20);
                // Saving the name at once means later calls with the same Config reuse it instead
                // of making a new one.
                if (a_config != null)
                    a_config.SetValue(a_key, bucketName, true);
                return bucketName;
            }
        }

        /// <summary>
        /// Sends one PUT that creates a private bucket. It returns true when the response's status
        /// line is 200, and otherwise stores the service's error message in ErrorMessage when one
        /// can be parsed.
        /// </summary>
        public bool CreateBucket(DebugLog a_debugLog, string a_key, string a_secret, byte[] a_aesKey, string a_region, string a_bucketName)
        {
            a_debugLog.Add(DebugLog.Normal, "S3 Bucket Create Start: " + a_bucketName + " (" + a_region + ")");

            // This path-style resource is only for signing. The request line itself is "PUT /".
            string resource = "/" + a_bucketName + "/";
            // Format "r" gives an RFC 1123 date. The same string is used in the signature and in
            // the Date header, and the two must match exactly.
            string date = DateTime.UtcNow.ToString("r");
            string contents = "";
            // With a region, the body carries a location constraint. With an empty region, no body
            // is sent.
            if (a_region.Length > 0)
            {
                contents = "<CreateBucketConfiguration xmlns=\"http://s3.amazonaws.com/doc/2006-03-01/\">\n" +
                           "<LocationConstraint>" + a_region + "</LocationConstraint>\n" +
                           "</CreateBucketConfiguration>\n";
            }
            // The string to sign holds, line by line: the verb, an empty Content-MD5, the
            // Content-Type, the date, the x-amz-acl header and the resource. The Content-Type line
            // says "text/plain" only when a body is sent, so it matches the headers written below.
            string stringToSign = "PUT\n" +
                                  "\n" +
                                  "text/plain\n" +
                                  date + "\n" +
                                  "x-amz-acl:private\n" +
                                  resource;
            if (contents.Length == 0)
            {
                stringToSign = "PUT\n" +
                                  "\n" +
                                  "\n" +
                                  date + "\n" +
                                  "x-amz-acl:private\n" +
                                  resource;
            }

            byte[] key = new UTF8Encoding().GetBytes(a_secret);
            byte[] stringBytes = new UTF8Encoding().GetBytes(stringToSign);

            // Initialize the keyed hash object.
            using (HMACSHA1 hmacsha1 = new HMACSHA1(key))
            {
                // The base64 HMAC-SHA1 of the string to sign, keyed by the secret, becomes the
                // "AWS key:signature" credential.
                string signature = Convert.ToBase64String(hmacsha1.ComputeHash(stringBytes));

                string headers = "PUT / HTTP/1.1\n" +
                                         "Host: " + a_bucketName + "\n" +
                                         "Date: " + date + "\n" +
                                         "x-amz-acl: private\n" +
                                         "Authorization: AWS " + a_key + ":" + signature;
                if (contents.Length > 0)
                {
                    headers += "\n" +
                               "Content-Type: text/plain" + "\n" +
                               "Content-Length: " + contents.Length + "\n" +
                               "Connection: Close\n" +
                               "\n" +
                               contents;
                }
                else
                    headers += "\n" +
                               "Connection: Close\n\n";

                byte[] headerBytes = new UTF8Encoding().GetBytes(headers);
                // Opens a new connection on each call. "Connection: Close" makes the server close
                // it after replying, which lets ReadToEnd return.
                using (TcpClient tcpClient = new TcpClient("s3.amazonaws.com", 443))
                {
                    using (SslStream netStream = new SslStream(tcpClient.GetStream()))
                    {
                        netStream.AuthenticateAsClient("s3.amazonaws.com");
                        netStream.Write(headerBytes, 0, headerBytes.Length);

                        StreamReader sr = new StreamReader(netStream);
                        // Blocks until the server closes the stream. The result includes the
                        // status line and headers as well as the body.
                        string response = sr.ReadToEnd();

                        // Only the status line counts, as "200" may stand elsewhere in a failure.
                        if (Regex.IsMatch(response, "^HTTP/[0-9.]+ 200 "))
                        {
                            a_debugLog.Add(DebugLog.Normal, "S3 Bucket Create Success: " + a_bucketName + " (" + a_region + ")");
                            return true;
                        }
                        else
                        {
                            a_debugLog.Add(DebugLog.Normal, "S3 Bucket Create Failure: " + a_bucketName + " (" + a_region + "): " + response);

                            // The Error element is cut out of the raw reply. Its length is
                            // errorEndIndex - errorIndex plus 8 for "</Error>", so the text parses
                            // as a standalone XML document.
                            var errorIndex = response.IndexOf("<Error");
                            var errorEndIndex = response.IndexOf("</Error>");
                            if ((errorIndex != -1) && (errorEndIndex != -1))
                            {
                                try
                                {
                                    XmlDocument doc = new XmlDocument();
                                    doc.LoadXml(response.Substring(errorIndex, errorEndIndex - errorIndex + "</Error>".Length));
                                    XmlNode errorMessage = doc.SelectSingleNode("/Error/Message");
                                    if (errorMessage != null)
                                    {
                                        ErrorMessage = errorMessage.InnerText.Trim();
                                    }
                                }
                                catch (System.Exception)
                                {
                                }
                            }
                        }
                    }
                }
            }

            // Reached on every non-200 reply. ErrorMessage changes only when an Error message was
            // parsed, so otherwise it keeps its earlier value.
            return false;
        }

        /// <summary>
        /// ErrorMessage is cleared first, so after a false result it holds the failing bucket's
        /// message or stays null. Buckets created before a failure remain. A retry with the same
        /// Config reuses their saved names.
        /// </summary>
        public bool CreateBuckets(DebugLog a_debugLog, Config a_s3Config, string a_key, string a_secret, byte[] a_aesKey, string a_region)
        {
            AccessKey = a_key;
            SecretKey = a_secret;
            Region = a_region;
            ErrorMessage = null;
            Dictionary<string, bool> buckets = new Dictionary<string, bool>();
            if (!CreateBucket(a_debugLog, a_key, a_secret, a_aesKey, a_region, BucketName("selteren.avatars.", "avatars", a_s3Config, "selteren.s3.avatar_bucket")))
                return false;
            if (!CreateBucket(a_debugLog, a_key, a_secret, a_aesKey, a_region, BucketName("selteren.backup.", "backup", a_s3Config, "selteren.s3.backup_bucket")))
                return false;
            if (!CreateBucket(a_debugLog, a_key, a_secret, a_aesKey, a_region, BucketName("selteren.history.", "history", a_s3Config, "selteren.s3.history_bucket")))
                return false;
            if (!CreateBucket(a_debugLog, a_key, a_secret, a_aesKey, a_region, BucketName("selteren.media.", "media", a_s3Config, "selteren.s3.media_bucket")))
                return false;

            return true;
        }

        /// <summary>
        /// Signs a GET of the account's bucket list. Without a_requireBuckets, a 200 status line
        /// validates the keys. With it, all four named buckets must be listed.
        /// </summary>
        public bool Validate(DebugLog a_debugLog, Config a_s3Config, string a_key, string a_secret, byte[] a_aesKey, bool a_requireBuckets)
        {
            // Validated is reset before any network work, so every failure path leaves it false.
            // Region is left untouched.
            ErrorMessage = null;
            AccessKey = a_key;
            SecretKey = a_secret;
            a_debugLog.Add(DebugLog.Normal, "S3 Bucket Validate Start");
            Validated = false;
            // The dictionary serves as a set of required names, and each listed bucket that is
            // found is removed from it. For example, if the listing holds avatars, backup and
            // media, then history remains, Count is 1 and the result is false.
            Dictionary<string, bool> buckets = new Dictionary<string, bool>();
            buckets[BucketName("selteren.avatars.", "avatars", a_s3Config, "selteren.s3.avatar_bucket")] = true;
            buckets[BucketName("selteren.backup.", "backup", a_s3Config, "selteren.s3.backup_bucket")] = true;
            buckets[BucketName("selteren.history.", "history", a_s3Config, "selteren.s3.history_bucket")] = true;
            buckets[BucketName("selteren.media.", "media", a_s3Config, "selteren.s3.media_bucket")] = true;

            string resource = "/";
            string date = DateTime.UtcNow.ToString("r");
            // A GET with no body leaves the Content-MD5 and Content-Type lines empty. The resource
            // "/" asks for the account's bucket list.
            string stringToSign = "GET\n" +
                                  "\n" +
                                  "\n" +
                                  date + "\n" +
                                  resource;

            byte[] key = new UTF8Encoding().GetBytes(a_secret);
            byte[] stringBytes = new UTF8Encoding().GetBytes(stringToSign);

            // Initialize the keyed hash object.
            using (HMACSHA1 hmacsha1 = new HMACSHA1(key))
            {
                string signature = Convert.ToBase64String(hmacsha1.ComputeHash(stringBytes));

                string headers = "GET " + resource + " HTTP/1.0\n" +
                                         "Host: s3.amazonaws.com\n" +
                                         "Date: " + date + "\n" +
                                         "Authorization: AWS " + a_key + ":" + signature + "\n" +
                                         "Connection: Close\n\n";
                byte[] headerBytes = new UTF8Encoding().GetBytes(headers);
                using (TcpClient tcpClient = new TcpClient("s3.amazonaws.com", 443))
                {
                    using (SslStream netStream = new SslStream(tcpClient.GetStream()))
                    {
                        netStream.AuthenticateAsClient("s3.amazonaws.com");
                        netStream.Write(headerBytes, 0, headerBytes.Length);

                        StreamReader sr = new StreamReader(netStream);
                        string response = sr.ReadToEnd();

                        // A 200 status line checks only the credentials. The bucket list is read
                        // only when a_requireBuckets is true.
                        if (Regex.IsMatch(response, "^HTTP/[0-9.]+ 200 "))
                        {
                            if (!a_requireBuckets)
                            {
                                Validated = true;
                                return true;
                            }

                            // The result element is sliced out of the raw reply, headers included,
                            // before parsing, the same way as the Error element in CreateBucket.
                            var startIndex = response.IndexOf("<ListAllMyBucketsResult");
                            var endIndex = response.IndexOf("</ListAllMyBucketsResult>");
                            if ((startIndex != -1) && (endIndex != -1))
                            {
                                try
                                {

                                    a_debugLog.Add(DebugLog.Normal, "S3 Bucket Response: " + response);

                                    XmlDocument doc = new XmlDocument();
                                    doc.LoadXml(response.Substring(startIndex, endIndex - startIndex + "</ListAllMyBucketsResult>".Length));
                                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                                    // The list elements are in the S3 namespace, so the XPath
                                    // needs this prefix. Without it, SelectNodes finds nothing.
                                    nsmgr.AddNamespace("s3", "http://s3.amazonaws.com/doc/2006-03-01/");
                                    XmlNodeList bucketNameNodes = doc.SelectNodes("//s3:Buckets/s3:Bucket/s3:Name", nsmgr);
                                    foreach (XmlNode bucketNameNode in bucketNameNodes)
                                    {
                                        // Names are trimmed and must match exactly. Buckets that
                                        // are not required are logged as "Extra" and ignored.
                                        var containsBucket = buckets.ContainsKey(bucketNameNode.InnerText.Trim());
                                        a_debugLog.Add(DebugLog.Normal, "S3 Contains Bucket: " + bucketNameNode.InnerText + " (" + (containsBucket?"Required":"Extra") + ")");
                                        if (containsBucket)
                                            buckets.Remove(bucketNameNode.InnerText.Trim());
                                    }

                                    if (buckets.Count == 0)
                                    {
                                        Validated = true;
                                        return true;
                                    }
                                }
                                catch(System.Exception e)
                                {
                                    // A parse error is only logged, and control falls through to
                                    // return false.
                                    a_debugLog.Add(DebugLog.Normal, "S3 Exception: " + e);
                                }
                            }
                        }
                    }
                }
            }

            // Reached on a non-200 reply, a missing list element, a parse error or a missing
            // required bucket. Validate never sets ErrorMessage, so it stays null here.
            return false;
        }

        /// <summary>
        /// True only after the most recent Validate call succeeded. CreateBuckets does not change
        /// it.
        /// </summary>
        public bool Validated { get; set; }
        private string AccessKey { get; set; }
        private string SecretKey { get; set; }
        private string Region { get; set; }
    }
}
