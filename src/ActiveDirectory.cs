/*
 * Imports users and groups from an LDAP directory for one domain, and keeps that domain's
 * connection settings in the shared config. The constructor reads the domain's settings line and
 * decrypts the stored account name and password with the supplied keys; Write saves them back in
 * the same space-separated format. GenerateUserList drives an import: it loads every group and
 * organizational unit into a cache keyed by distinguished name and by relative ID, links each
 * group to its parent, and builds its slash-separated path. It then walks the users DN, expanding
 * group members recursively. The group cache must be filled before users are read, because user
 * group lookup and sorting rely on it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.DirectoryServices;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Linq;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;

namespace DorriTor
{
    /// <summary>
    /// Holds one domain's connection settings plus the result and flags of the latest import.
    /// ContainsPotentialEmailUsernames and ContainsEmailUsernamesThatDuplicate are cleared at the
    /// start of each GenerateUserList run and set while users are processed.
    /// </summary>
    public class ActiveDirectory
    {
        /// <summary>
        /// When the config has no matching line, these defaults apply: anonymous bind, port 389,
        /// and users and groups both under CN=Users. a_aesKey and a_hmacKey must be the keys Write
        /// uses, or the stored credentials cannot be decrypted.
        /// </summary>
        public ActiveDirectory(Config a_config, DebugLog a_log, string a_domain, byte[] a_aesKey, byte[] a_hmacKey)
        {
            ContainsEmailUsernamesThatDuplicate = false;
            ContainsPotentialEmailUsernames = false;
            Loading = false;
            Loaded = false;
            // Config is still null here, so these two setters change only their fields. The later
            // assignments inside the Config block also write the values they read back to the
            // config.
            NestedGroups = false;
            ImportsUPN = true;
            Config = a_config;
            DebugLog = a_log;
            DomainName = a_domain;
            Username = "";
            Password = "";
            Date = "Never";
            Server = "";
            ServerPort = 389;
            UsersDN = "CN=Users";
            GroupsDN = "CN=Users";
            AESKey = a_aesKey;
            HMACKey = a_hmacKey;

            if (Config != null)
            {
                // Any exception while reading, such as bad base64, a failed decryption or a
                // non-numeric port, is swallowed, and the properties already set keep their
                // values.
                try
                {
                    // Config is set by now, so the NestedGroups and ImportsUPN setters save these
                    // values straight back to the config. No users are loaded yet, so their loops
                    // do nothing.
                    NestedGroups = (Config.Value("selteren.ldap.nested_groups", 0) == 1);
                    ImportsUPN = (Config.Value("selteren.ldap.username_attribute", "upn").ToLower() == "upn"); 

                    // Each value has the form "domain user password server port usersDN
                    // [groupsDN]", with the credentials as base64 of encrypted data and the DNs
                    // escaped as EscapeBaseDN writes them. A line is applied only if its first
                    // item equals DomainName, ignoring case. If several lines match, the last one
                    // wins.
                    foreach (string val in Config.Values("selteren.ldap.domain", ""))
                    {
                        if (val.Length > 0)
                        {
                            string[] items = val.Split(' ');
                            // Lines with any other item count are ignored. A 6-item line has no
                            // groups DN, so GroupsDN falls back to UsersDN.
                            if (items.Length == 6 || items.Length == 7)
                            {
                                if (DomainName.ToLower() == items[0].ToLower())
                                {
                                    byte[] encryptedUsername = Convert.FromBase64String(items[1]);
                                    byte[] encryptedPassword = Convert.FromBase64String(items[2]);
                                    Username = Utilities.ValidateAndDecryptAndUncompress(encryptedUsername, AESKey, HMACKey);
                                    Password = Utilities.ValidateAndDecryptAndUncompress(encryptedPassword, AESKey, HMACKey);
                                    Server = items[3];
                                    ServerPort = Convert.ToInt32(items[4]);
                                    // EscapeBaseDN turned spaces into %20 so that a DN fits in one
                                    // item; unescaping restores them, e.g. OU=My%20Team becomes
                                    // OU=My Team.
                                    UsersDN = Uri.UnescapeDataString(items[5]);

                                    if (items.Length == 7)
                                    {
                                        GroupsDN = Uri.UnescapeDataString(items[6]);
                                    }
                                    else
                                    {
                                        GroupsDN = UsersDN;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        
        /// <summary>
        /// Gives the same DN as DomainNameToAD but with the last DC= component replaced. For
        /// example, corp.example.com gives DC=corp,DC=example,DC=local, and a single label such as
        /// corp gives DC=local.
        /// </summary>
        public static string DomainNameToADLocal(string a_domainName)
        {
            string retVal = DomainNameToAD(a_domainName);

            // replace last DC= items with DC=local
            int last = retVal.LastIndexOf("DC=");
            if (last != -1)
            {
                retVal = retVal.Substring(0, last) + "DC=local";
            }

            return retVal;
        }

        /// <summary>
        /// Turns a dotted DNS name into a DN with one DC= component per label, in the same order:
        /// corp.example.com gives DC=corp,DC=example,DC=com. A name without dots gives a single
        /// component, and an empty string gives "DC=". An empty label, such as the one after a
        /// trailing dot in corp., comes out as an empty "DC=" component.
        /// </summary>
        public static string DomainNameToAD(string a_domainName)
        {
            string retVal = "";
            int lastIndex = 0;

            // Split a UTF domain name (DNS records) into a domain name
            while (true)
            {
                int index = a_domainName.IndexOf(".", lastIndex);
                if (index == -1)
                {
                    break;
                }
                if (retVal.Length > 0)
                {
                    retVal = retVal + ",";
                }
                retVal = retVal + "DC=" + a_domainName.Substring(lastIndex, index - lastIndex);
                lastIndex = index + 1;
            }

            if (retVal.Length > 0)
            {
                retVal = retVal + ",";
            }
            // The text after the last dot becomes the final component; when there is no dot, the
            // whole name does.
            retVal = retVal + "DC=" + a_domainName.Substring(lastIndex, a_domainName.Length - lastIndex);

            return retVal;
        }

        /// <summary>
        /// Fills a_groupCacheList with every group and organizational unit under a_directory. Two
        /// more passes then set each group's member groups, pending parent group and PathName.
        /// Entries already in the dictionary are kept and included in those passes. Progress is
        /// reported with percentage 0 and the running count as the user state, which sets it apart
        /// from the user pass, which reports 1.
        /// </summary>
        public void GenerateGroupList(BackgroundWorker a_worker, DirectoryEntry a_directory, Dictionary<string, Group> a_groupCacheList)
        {
            DirectorySearcher search = new DirectorySearcher(a_directory);
            search.Filter = "(|(objectClass=group)(objectClass=organizationalUnit))";
            int count = 0;
            foreach (SearchResult result in search.FindAll())
            {
                a_worker.ReportProgress(0, ++count);

                DirectoryEntry entry = result.GetDirectoryEntry();
                List<string> memberOf = new List<string>();

                string distinguishedName = entry.Properties.Contains("distinguishedName") ? (string)entry.Properties["distinguishedName"][0] : null;
                int primaryID = entry.Properties.Contains("primarygroupid") ? (int)entry.Properties["primarygroupid"][0] : -1;
                byte[] objectSID = entry.Properties.Contains("objectsid") ? (byte[])entry.Properties["objectsid"][0] : null;
                string displayName = entry.Properties.Contains("name") ? (string)entry.Properties["name"][0] : null;

                foreach (string item in entry.Properties["memberOf"])
                {
                    memberOf.Add(item);
                }

                // Add the parent OU to the memberof array
                if (distinguishedName != null && distinguishedName.ToLower().IndexOf("ou=") > 0)
                {
                    // The parent OU is the DN suffix starting at the first "ou=", so
                    // CN=Admins,OU=East,DC=corp,DC=com gets OU=East,DC=corp,DC=com as an extra
                    // parent. The match must not be at index 0, so an OU whose own DN starts with
                    // OU= gets no parent this way.
                    string parentOU = distinguishedName.Substring(distinguishedName.ToLower().IndexOf("ou="));
                    memberOf.Add(parentOU);
                }

                // objectSid holds the binary SID. Its string form ends in the relative ID after
                // the last dash, and that relative ID is what primarygroupid values refer to.
                string sid = null;
                if (objectSID != null)
                {
                    try
                    {
                        SecurityIdentifier aSID = new SecurityIdentifier(objectSID, 0);
                        sid = aSID.ToString();
                    }
                    catch (Exception err)
                    {
                        DebugLog.Add(DebugLog.Error, "Unable to convert sid to string: " + err);
                    }
                }

                // Entries without a distinguished name are only logged, named by display name or
                // SID when one is available.
                if (distinguishedName != null)
                {
                    Group aGroup = new Group(DebugLog)
                    {
                        Name = distinguishedName,
                        DisplayName = displayName,
                        ActiveDirectoryGroupsIDs = memberOf, 
                        ObjectSID = sid,
                        ActiveDirectoryPrimaryID = primaryID,
                        ShowFullPath = NestedGroups
                    };
                    // A later entry with the same DN replaces an earlier one.
                    a_groupCacheList[distinguishedName] = aGroup;

                    // This will allow us to track both by group id and dn strings..
                    if (sid != null)
                    {
                        // For a SID ending in -512, the same group is also stored under the key
                        // "512", so a primary group ID can be looked up directly. A group can
                        // therefore appear under two keys, and the later passes visit it once per
                        // key.
                        int last = sid.LastIndexOf('-');
                        if (last != -1)
                        {
                            string rid = sid.Substring(last + 1);
                            a_groupCacheList[rid] = aGroup;
                        }
                    }
                }
                else if (displayName != null)
                {
                    DebugLog.Add(DebugLog.Error, "Invalid group found in active directory: " + displayName);
                }
                else if (sid != null)
                {
                    DebugLog.Add(DebugLog.Error, "Invalid group found in active directory: " + sid);
                }
                else
                {
                    DebugLog.Add(DebugLog.Error, "Invalid group found in active directory");
                }
            }

            // Second pass: each group not yet linked has its memberOf DNs and parent OU resolved
            // to cached groups, and any missing ones are logged. The null check means a group
            // already given a list under one key is not redone under its other key.
            foreach (string key in a_groupCacheList.Keys)
            {
                Group aGroup = a_groupCacheList[key];
                if (aGroup.ActiveDirectoryGroups == null)
                {
                    Group pending = null;
                    List<Group> memberGroups = new List<Group>();

                    foreach (string group in aGroup.ActiveDirectoryGroupsIDs)
                    {
                        if (!a_groupCacheList.ContainsKey(group))
                        {
                            DebugLog.Add(DebugLog.Normal, "Unable to find member group (" + group + ") for group " + aGroup.Name + ".");
                        }
                        else
                        {
                            Group getGroup = a_groupCacheList[group];
                            // A parent that matches this group's primary ID becomes the pending
                            // group; if several match, the last one wins.
                            if (getGroup.MatchesActiveDirectoryPrimaryID(aGroup.ActiveDirectoryPrimaryID))
                            {
                                pending = getGroup;
                            }
                            memberGroups.Add(getGroup);
                        }
                    }

                    // The primary ID is looked up by its RID key only when no parent matched and
                    // an ID is known. If that key is missing, the group is skipped here and is
                    // left without the lists assigned below.
                    if (pending == null && aGroup.ActiveDirectoryPrimaryID != -1)
                    {
                        if (!a_groupCacheList.ContainsKey(Convert.ToString(aGroup.ActiveDirectoryPrimaryID)))
                        {
                            DebugLog.Add(DebugLog.Normal, "Unable to find primary group (" + aGroup.ActiveDirectoryPrimaryID + ") for group " + aGroup.Name + ".");
                            continue;
                        }
                        else
                        {
                            pending = a_groupCacheList[Convert.ToString(aGroup.ActiveDirectoryPrimaryID)];
                            memberGroups.Add(pending);
                        }
                    }

                    // Otherwise the first resolved parent becomes pending, in memberOf order with
                    // the parent OU last, or null when none resolved.
                    if (pending == null)
                    {
                        pending = memberGroups.Count == 0 ? null : memberGroups.First();
                    }

                    aGroup.ActiveDirectoryGroups = memberGroups;
                    aGroup.PendingActiveDirectoryGroup = pending;
                }
            }

            // This third pass runs after every pending link is set, because a path follows the
            // chain of pending groups upward.
            foreach (string key in a_groupCacheList.Keys)
            {
                Group aGroup = a_groupCacheList[key];
                aGroup.PathName = PathNameForGroup(aGroup, a_groupCacheList);
            }
        }

        /// <summary>
        /// Builds the slash-separated path of display names from the topmost reachable pending
        /// ancestor down to a_group. For example, East with no pending group and Sales with pending
        /// group East give East/Sales. Recursion stops at a group with no pending group, at one
        /// already on the path, or when the pending group is not a value in the cache.
        /// </summary>
        protected string PathNameForGroup(Group a_group, Dictionary<string, Group> a_groupCacheList, HashSet<Group> a_path = null)
        {
            // a_path holds the groups already on this path, so groups whose pending groups
            // lead back to each other end the path where it would repeat.
            a_path = a_path ?? new HashSet<Group>();
            a_path.Add(a_group);
            if (a_group.PendingActiveDirectoryGroup == null || a_path.Contains(a_group.PendingActiveDirectoryGroup))
            {
                return a_group.DisplayName;
            }

            foreach (string key in a_groupCacheList.Keys)
            {
                Group aGroup = a_groupCacheList[key];
                if (aGroup == a_group.PendingActiveDirectoryGroup)
                {
                    return PathNameForGroup(aGroup, a_groupCacheList, a_path) + "/" + a_group.DisplayName;
                }
            }

            return a_group.DisplayName;
        }

        /// <summary>
        /// Undoes ChangeCNtoOU, and does nothing if that was never called. The DN setters call
        /// Reset, which clears Error, so Error has to be restored after them.
        /// </summary>
        public void ChangeBack()
        {
            if (OriginalUsersDN != null)
            {
                UsersDN = OriginalUsersDN;
                GroupsDN = OriginalGroupsDN;
                Error = OriginalError;
            }
        }

        /// <summary>
        /// Replaces every CN= in both DNs with OU=, ignoring case, e.g. CN=Users,DC=corp becomes
        /// OU=Users,DC=corp. Error is saved before the setters run, because their Reset clears it;
        /// ChangeBack can then restore the earlier values. A second call overwrites the saved
        /// values with the already changed ones.
        /// </summary>
        public void ChangeCNtoOU()
        {
            OriginalUsersDN = UsersDN;
            OriginalGroupsDN = GroupsDN;
            OriginalError = Error;

            UsersDN = Regex.Replace(UsersDN, "CN=", "OU=", RegexOptions.IgnoreCase);
            GroupsDN = Regex.Replace(GroupsDN, "CN=", "OU=", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Imports every person under a_directory into a_list and expands any group found there
        /// into its members by recursion. a_count is passed by reference, so the progress count
        /// keeps rising across nested calls. a_dnCacheList holds every DN already handled, user or
        /// group, and is what stops repeated or circular membership. GenerateGroupList must have
        /// filled a_groupCacheList first, because group lookups and the PathName sort depend on it.
        /// </summary>
        public void GenerateUsersFromDN(ref int a_count, BackgroundWorker a_worker, DirectoryEntry a_directory, List<User> a_list,
            Dictionary<string, Group> a_groupCacheList, Dictionary<string, int> a_emailCacheList, Dictionary<string, bool> a_dnCacheList)
        {
            DirectorySearcher search = new DirectorySearcher(a_directory);
            // Groups are matched as well as people so that their members can be followed.
            search.Filter = "(| (&(objectClass=user)(objectCategory=person)) (objectClass=group) )";
            search.PropertiesToLoad.Add("userControl");
            search.PropertiesToLoad.Add("givenName");
            search.PropertiesToLoad.Add("sn");
            search.PropertiesToLoad.Add("whenCreated");
            search.PropertiesToLoad.Add("sAMAccountName");
            search.PropertiesToLoad.Add("userPrincipalName");
            search.PropertiesToLoad.Add("thumbnailPhoto");
            search.PropertiesToLoad.Add("jpegPhoto");
            search.PropertiesToLoad.Add("mail");

            foreach (SearchResult result in search.FindAll())
            {
                DirectoryEntry entry = result.GetDirectoryEntry();

                // If objectClass attribute is available and this is a group, recursively
                // search that group's children
                PropertyValueCollection objectClassCollection = entry.Properties.Contains("objectClass") ? entry.Properties["objectClass"] : null;
                if (objectClassCollection != null)
                {
                    if (objectClassCollection.Contains("group"))
                    {
                        // Group results are not imported themselves. Their members are searched
                        // recursively, using the same credential rule as the root. The group's
                        // own DN is cached first, so a member group that lists it back is not
                        // searched again.
                        if (entry.Properties.Contains("distinguishedName"))
                        {
                            a_dnCacheList[(string)entry.Properties["distinguishedName"][0]] = true;
                        }
                        // Each member DN is opened on the same server and port and searched as its
                        // own root. A member that is a user therefore yields itself, and a member
                        // group is expanded in turn.
                        foreach (string n in entry.Properties["member"])
                        {
                            // Check dn cache list, otherwise we could have an infinite loop (circular references)    
                            if (!a_dnCacheList.ContainsKey(n))
                            {
                                DirectoryEntry nextEntry;
                                // Credentials are passed only when both the account name and the
                                // password are non-empty; otherwise the bind uses the security
                                // context of the running process.
                                if (Username.Length > 0 && Password.Length > 0)
                                {
                                    nextEntry = new DirectoryEntry("LDAP://" + Server + ":" + ServerPort + "/" + n, Username, Password);
                                }
                                else
                                {
                                    nextEntry = new DirectoryEntry("LDAP://" + Server + ":" + ServerPort + "/" + n);
                                }
                                string dn = entry.Properties.Contains("distinguishedName") ? (string)entry.Properties["distinguishedName"][0] : null;
                                DebugLog.Add(DebugLog.Normal, "Searching DN: " + n + " which is a member of " + (dn == null ? "unknown" : dn) + ".");
                                GenerateUsersFromDN(ref a_count, a_worker, nextEntry, a_list, a_groupCacheList, a_emailCacheList, a_dnCacheList);
                                nextEntry.Close();
                            }
                        }
                    }
                    else
                    {
                        // Percentage 1 marks the user pass; the state is the running count across
                        // all nested calls.
                        a_worker.ReportProgress(1, ++a_count);

                        // If we're hear, this is assumed to be a user object.
                        bool deleted = false;
                        int userControl = entry.Properties.Contains("userAccountControl") ? (int)entry.Properties["userAccountControl"][0] : 0;
                        // Bit 0x02 of userAccountControl is the account-disabled flag. Such
                        // accounts are still imported, but are marked Deleted.
                        if ((userControl & 0x02) == 0x02)
                        {
                            deleted = true;
                        }

                        string distinguishedName = entry.Properties.Contains("distinguishedName") ? (string)entry.Properties["distinguishedName"][0] : null;
                        string firstName = entry.Properties.Contains("givenName") ? (string)entry.Properties["givenName"][0] : null;
                        string lastName = entry.Properties.Contains("sn") ? (string)entry.Properties["sn"][0] : null;
                        string sAMAccountName = entry.Properties.Contains("sAMAccountName") ? (string)entry.Properties["sAMAccountName"][0] + "@" + DomainName : null;
                        string username = entry.Properties.Contains("userPrincipalName") ? (string)entry.Properties["userPrincipalName"][0] : null;
                        string email = entry.Properties.Contains("mail") ? (string)entry.Properties["mail"][0] : null;
                        DateTime created = entry.Properties.Contains("whenCreated") ? (DateTime)entry.Properties["whenCreated"][0] : new DateTime();
                        byte[] bytes = entry.Properties.Contains("thumbnailPhoto") ? (byte[])entry.Properties["thumbnailPhoto"][0] : new byte[0];
                        if (bytes.Length == 0)
                        {
                           bytes = entry.Properties.Contains("jpegPhoto") ? (byte[])entry.Properties["jpegPhoto"][0] : new byte[0]; 
                        }
                        int primaryID = entry.Properties.Contains("primarygroupid") ? (int)entry.Properties["primarygroupid"][0] : -1;

                        // Entries with neither a UPN nor an account name are skipped without
                        // logging.
                        if (username != null || sAMAccountName != null)
                        {
                            // If the distinguised name is available, we can skip folks who are listed more than once..
                            if (distinguishedName != null)
                            {
                                // A user reached both directly and through a group, or through two
                                // groups, is imported once. Entries without a DN cannot be checked
                                // and may be added more than once.
                                if (a_dnCacheList.ContainsKey(distinguishedName))
                                {
                                    continue;
                                }
                                a_dnCacheList[distinguishedName] = true;
                            }

                            // Assume everything is lower case...
                            if (sAMAccountName != null)
                            {
                                sAMAccountName = sAMAccountName.ToLower();
                            }

                            if (username != null)
                            {
                                username = username.ToLower();    
                            }
                            
                            if (email != null)
                            {
                                email = email.ToLower();    
                            }

                            // If a username does not have an @domain tag, assume it is simply a generic UPN or LDAP which only includes a username. Add the domain tag.
                            if (username != null && username.Length > 0)
                            {
                                int position = username.IndexOf("@");
                                if (position > 0)
                                {
                                    username = username.Substring(0, position) + "@" + DomainName;
                                }
                                else
                                {
                                    username = null;
                                }
                            }

                            // If a valid username doesn't exist, use the sAMAccountName 
                            if (username == null || username.Length == 0)
                            {
                                username = sAMAccountName;
                            }

                            // Images of 30000 bytes or more are logged and dropped, and the user
                            // is imported without one.
                            if (bytes.Length >= 30000)
                            {
                                DebugLog.Add(DebugLog.Error, "Username " + username + " has an image that is too large (" + bytes.Length + " bytes).");
                                bytes = new byte[0];
                            }

                            // Make sure string lengths are correct
                            if (firstName != null && firstName.Length >= 32)
                            {
                                // Names of 32 characters or more are cut to their first 32.
                                firstName = firstName.Substring(0, 32);
                            }
                            if (lastName != null && lastName.Length >= 32)
                            {
                                lastName = lastName.Substring(0, 32);
                            }

                            Group activeDirectoryGroup = null;
                            List<Group> memberGroups = new List<Group>();
                            // A memberOf group that matches the user's primary group ID becomes
                            // the pending group. Unknown groups are logged and skipped.
                            foreach (string group in entry.Properties["memberOf"])
                            {
                                if (!a_groupCacheList.ContainsKey(group))
                                {
                                    DebugLog.Add(DebugLog.Normal, "Unable to find member group (" + group + ") for user " + username + ".");
                                }
                                else
                                {
                                    Group getGroup = a_groupCacheList[group];
                            
                                    // If matching primary, store in set aside spot as pending (in case of partial load)
                                    if (getGroup.MatchesActiveDirectoryPrimaryID(primaryID))               
                                    {
                                        activeDirectoryGroup = getGroup;
                                    }

                                    memberGroups.Add(getGroup);
                                }
                            }

                            // Search through the DN for OU's that exist on this dn that match a group..
                            if (distinguishedName != null && distinguishedName.ToLower().IndexOf("ou=") != -1)
                            {
                                // The OU containing the user, which is the DN suffix from the
                                // first "ou=", is added as a member group and replaces any pending
                                // group found above, so the OU takes priority. For example,
                                // CN=Jo,OU=Sales,DC=corp looks up OU=Sales,DC=corp.
                                string parentOU = distinguishedName.Substring(distinguishedName.ToLower().IndexOf("ou="));
                                if (!a_groupCacheList.ContainsKey(parentOU))
                                {
                                    DebugLog.Add(DebugLog.Normal, "Unable to find ou group (" + parentOU + ") for user " + username + ".");
                                }
                                else
                                {
                                    Group aGroup = a_groupCacheList[parentOU];
                                    activeDirectoryGroup = aGroup;
                                    memberGroups.Add(aGroup);
                                }
                            }

                            // If match is not found and we have a primary, check if it's in the list..
                            if (activeDirectoryGroup == null && primaryID != -1)
                            {
                                // This RID-key lookup runs only when neither step above chose a
                                // pending group.
                                if (!a_groupCacheList.ContainsKey(Convert.ToString(primaryID)))
                                {
                                    DebugLog.Add(DebugLog.Normal, "Unable to find primary group (" + primaryID + ") for user " + username + ".");
                                }
                                else
                                {
                                    activeDirectoryGroup = a_groupCacheList[Convert.ToString(primaryID)];
                                    memberGroups.Add(activeDirectoryGroup);
                                }
                            }

                            if (activeDirectoryGroup == null)
                            {
                                // Fallback: the first member group in insertion order, before the
                                // sort below.
                                activeDirectoryGroup = memberGroups.Count == 0 ? null : memberGroups.First();
                            }

                            // 64 random bytes give 88 base64 characters, and the first 32 become
                            // the user's initial password.
                            byte[] randomBytes = new byte[64];
                            RNGCryptoServiceProvider random = new RNGCryptoServiceProvider();
                            random.GetBytes(randomBytes);
                            string randomPassword = Convert.ToBase64String(randomBytes).Substring(0, 32);


                            // Sort by display path..
                            if (memberGroups != null)
                            {
                                // Sorting needs PathName on every cached group, which the third
                                // pass of GenerateGroupList sets.
                                memberGroups.Sort((a_group1, a_group2) => a_group1.PathName.CompareTo(a_group2.PathName));
                            }
                            
                            // Generate duplicate username in case we go with email..
                            if (email == null || email.Length == 0)
                            {
                                // The username then takes part in the duplicate check below like
                                // any other address.
                                email = username;
                            }

                            // Handle emails that contain duplicates
                            if (a_emailCacheList.ContainsKey(email.ToLower()))
                            {
                                // The first user with an address keeps it. Each later user with
                                // the same lowercased address is counted and flagged, and gets
                                // their username as email instead.
                                a_emailCacheList[email.ToLower()] = a_emailCacheList[email.ToLower()] + 1;
                                ContainsEmailUsernamesThatDuplicate = true;
                                DebugLog.Add(DebugLog.Warning, "Email address is bound to multiple UPNs: " + email.ToLower());
                                email = username;
                            }
                            else
                            {
                                // Only add unique email addresses..
                                a_emailCacheList[email.ToLower()] = 1;
                            }

                            // Generate the username..
                            string newUsername = UsernameOrEmail(username, email);
                            // UsernameOrEmail may also set ContainsPotentialEmailUsernames. When
                            // the chosen username differs from the UPN, ignoring case, the UPN is
                            // kept as the alternate name.
                            string newAltUsername = null;

                            // Generate and assign our alt name..
                            if (username.ToLower() != newUsername.ToLower())
                            {
                                newAltUsername = username;
                            }

                            // Each user keeps both the UPN and the email, so ImportsUPN can later
                            // recompute the username from them.
                            User aUser = new User(DebugLog)
                            {
                                CreatedAt = created,
                                FirstName = firstName,
                                LastName = lastName,
                                Password = randomPassword,
                                Image = bytes,
                                Username = newUsername,
                                UPN = username,
                                Email = email,
                                Deleted = deleted,
                                ActiveDirectoryGroups = memberGroups,
                                PendingActiveDirectoryGroup = activeDirectoryGroup,
                                ActiveDirectoryPrimaryID = primaryID,
                                ActiveDirectoryContact = true,
                                AltName = newAltUsername
                            };

                            // Users whose username fails ValidUsername are logged and left out.
                            if (aUser.ValidUsername())
                            {
                                a_list.Add(aUser);
                            }
                            else
                            {
                                DebugLog.Add(DebugLog.Error, "Invalid username found in active directory: " + aUser.Username);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs a full import on a BackgroundWorker that reports progress; set the server, DNs and
        /// credentials first. Each run starts with fresh caches, so the duplicate and DN checks
        /// apply only within one run. On success Users is replaced and Loaded is true.
        /// </summary>
        public void GenerateUserList(BackgroundWorker a_worker)
        {
            Loading = true;
            Loaded = false;
            Error = null;
            ContainsPotentialEmailUsernames = false;
            ContainsEmailUsernamesThatDuplicate = false;
            
            Dictionary<string, Group> groupCacheList = new Dictionary<string, Group>();
            List<User> userList = new List<User>();
            Dictionary<string, int> emailCacheList = new Dictionary<string, int>();
            Dictionary<string, bool> dnCacheList = new Dictionary<string, bool>();

            try
            {
                string usersDN = UsersDN;


                DirectoryEntry root;
                if (Username.Length > 0 && Password.Length > 0)
                {
                    root = new DirectoryEntry("LDAP://" + Server + ":" + ServerPort + "/" + usersDN, Username, Password);
                }
                else
                {
                    root = new DirectoryEntry("LDAP://" + Server + ":" + ServerPort + "/" + usersDN);
                }

                // If user and groups DN are the same, do it once.
                if (UsersDN.Equals(GroupsDN))
                {
                    // Groups are loaded before users because user group resolution reads the
                    // filled cache. When both DNs are equal, the users root entry is reused and
                    // stays open for the user pass.
                    GenerateGroupList(a_worker, root, groupCacheList);
                }
                else
                {
                    DirectoryEntry rootGroupEntry;
                    if (Username.Length > 0 && Password.Length > 0)
                    {
                        rootGroupEntry = new DirectoryEntry("LDAP://" + Server + ":" + ServerPort + "/" + GroupsDN, Username, Password);
                    }
                    else
                    {
                        rootGroupEntry = new DirectoryEntry("LDAP://" + Server + ":" + ServerPort + "/" + GroupsDN);
                    }
                    GenerateGroupList(a_worker, rootGroupEntry, groupCacheList);
                    rootGroupEntry.Close();
                }

                int count = 0;
                DebugLog.Add(DebugLog.Normal, "Searching DN: " + usersDN + ".");
                GenerateUsersFromDN(ref count, a_worker, root, userList, groupCacheList, emailCacheList, dnCacheList);

                root.Close();

                // Users is assigned only after the whole walk, so it holds either the earlier list
                // or the complete new one.
                Users = userList;
                Loading = false;
                Loaded = true;
            }
            catch (Exception err)
            {
                // On failure, Users is null and Loaded stays false. Loading ends here too.
                Error = err.Message.Trim();
                Users = null;
                Loading = false;
            }
        }

        /// <summary>
        /// Each connection setter calls this, so changing a setting marks the import as not loaded
        /// and clears Error. Users itself is left as it was.
        /// </summary>
        public void Reset()
        {
            Loading = false;
            Loaded = false;
            Error = null;
        }

        /// <summary>
        /// Saves this domain's settings as one 7-item line in the format the constructor parses,
        /// with the credentials compressed and encrypted under AESKey and HMACKey and the DNs
        /// escaped. The new line comes first, followed by the existing values for other domains.
        /// Config is used directly, so it must not be null here.
        /// </summary>
        public void Write()
        {
            byte[] encryptedUsername = Utilities.CompressAndEncrypt(Username, AESKey, HMACKey);
            byte[] encryptedPassword = Utilities.CompressAndEncrypt(Password, AESKey, HMACKey);

            string line = DomainName.ToLower() + " " + Convert.ToBase64String(encryptedUsername) + " " + Convert.ToBase64String(encryptedPassword) + " " + Server
                + " " + ServerPort + " " + EscapeBaseDN(UsersDN) + " " + EscapeBaseDN(GroupsDN);

            List<string> strings = new List<string>();
            strings.Add(line);

            foreach (string val in Config.Values("selteren.ldap.domain", ""))
            {
                string[] items = val.Split(' ');

                // We may have multiple instances with different servers, but not the same domain. Don't overwrite those..
                if (!(items.Length > 2 && items[0].ToLower() == DomainName.ToLower()))
                {
                    // Values with two items or fewer are kept whatever their first item.
                    strings.Add(val);
                }
            }

            Config.SetValues("selteren.ldap.domain", strings, true);
        }

        /// <summary>
        /// Turns a DN into one token with no spaces: trims it, removes spaces next to commas, then
        /// encodes the remaining spaces as %20. The loop repeats until nothing changes, because one
        /// Replace pass removes only one space from a run: "a  ,b" becomes "a ,b" and then "a,b".
        /// So " OU=My Team , DC=corp " becomes OU=My%20Team,DC=corp.
        /// </summary>
        public string EscapeBaseDN(string a_baseDN)
        {
            a_baseDN = a_baseDN.Trim();
            string last;
            do
            {
                last = a_baseDN;
                a_baseDN = a_baseDN.Replace(" ,", ",");
                a_baseDN = a_baseDN.Replace(", ", ",");
            } while (last != a_baseDN);
            return a_baseDN.Replace(" ", "%20");
        }

        /// <summary>
        /// Each of these setters calls Reset, so the constructor's assignments and ChangeCNtoOU
        /// also reset the load state.
        /// </summary>
        public string Server { get { return m_server; } set { m_server = value; Reset(); } }
        public string UsersDN { get { return m_usersDN; } set { m_usersDN = value; Reset(); } }
        public string GroupsDN { get { return m_groupsDN; } set { m_groupsDN = value; Reset(); } }
        public string Username { get { return m_username; } set { m_username = value; Reset(); } }
        public string Password { get { return m_password; } set { m_password = value; Reset(); } }
        public string DomainName { get { return m_domainName; } set { m_domainName = value; Reset(); } }
        /// <summary>
        /// Saves the value to the config when Config is set, and pushes ShowFullPath to the groups
        /// of every loaded user. Cached groups not referenced by a loaded user are not updated.
        /// </summary>
        public bool NestedGroups
        { 
            get { return m_nestedGroups; } 
            set 
            { 
                m_nestedGroups = value;
                if (Config != null)
                {
                    Config.SetValue("selteren.ldap.nested_groups", NestedGroups ? 1 : 0, true);
                }
                if (Users != null)
                {
                    foreach (User user in Users)
                    {
                        if (user.ActiveDirectoryGroups != null)
                        {
                            foreach (Group group in user.ActiveDirectoryGroups)
                            {
                                group.ShowFullPath = m_nestedGroups;
                            }
                        }
                    }
                } 
            } 
        }
        /// <summary>
        /// Saves the username attribute, "upn" or "email", when Config is set, and recomputes each
        /// loaded user's Username with UsernameOrEmail. AltName is set to the UPN when the new
        /// username differs from it.
        /// </summary>
        public bool ImportsUPN
        {
            get { return m_importsUPN; }
            set
            {
                m_importsUPN = value;
                if (Config != null)
                {
                    Config.SetValue("selteren.ldap.username_attribute", m_importsUPN ? "upn" : "email", true);
                }
                if (Users != null)
                {
                    foreach (User user in Users)
                    {
                        user.Username = UsernameOrEmail(user.UPN, user.Email);
                        if (user.UPN.ToLower() != user.Username.ToLower())
                        {
                            user.AltName = user.UPN;
                        }
                    }
                }
            }
        }

        public string UsernameOrEmail(string a_upn, string a_email)
        {
            int found1 = 0;
            int found2 = 0;

            if (m_importsUPN)
            {
                if (a_email != null && a_email.Length > 0 && a_email.ToLower() != a_upn.ToLower() && User.Validate(a_email))
                {
                    // Note that this will indicate some potential false positives
                    found1 = a_upn.IndexOf('@');
                    found2 = a_email.IndexOf('@');
                    // The compared suffix includes the @, and both @ signs must come after the
                    // first character.
                    if (found1 > 0 && found2 > 0 && a_upn.Substring(found1).ToLower() == a_email.Substring(found2).ToLower())
                    {
                        ContainsPotentialEmailUsernames = true;
                    }
                }

                return a_upn;
            }
            else
            {
                if (a_email == null || a_email.Length == 0)
                {
                    return a_upn;
                }

                if (User.Validate(a_email))
                {
                    // Valid emails should have the same domain name as the original UPN
                    found1 = a_upn.IndexOf('@');
                    found2 = a_email.IndexOf('@');
                    if (found1 > 0 && found2 > 0 && a_upn.Substring(found1).ToLower() == a_email.Substring(found2).ToLower())
                    {
                        return a_email;
                    }
                }
            }

            // Reached in email mode when the email fails validation or its domain differs.
            return a_upn;
        }

        public string Date { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Set by ChangeCNtoOU; ChangeBack restores only when OriginalUsersDN is non-null.
        /// </summary>
        public string OriginalUsersDN { get; set; }
        public string OriginalGroupsDN { get; set; }
        public string OriginalError { get; set; }

        // Users is an array of imported active directory users
        public List<User> Users { get; set; }
        public DebugLog DebugLog { get; set; }
        public Config Config { get; set; }
        /// <summary>
        /// Defaults to 389, the standard LDAP port. Unlike the other connection settings, setting
        /// it does not call Reset.
        /// </summary>
        public int ServerPort { get; set; }
        /// <summary>
        /// Loading is true only while GenerateUserList runs. Loaded becomes true only after a run
        /// finishes without an exception.
        /// </summary>
        public bool Loading { get; set; }
        public bool Loaded { get; set; }
        public bool ContainsPotentialEmailUsernames { get; set; }
        public bool ContainsEmailUsernamesThatDuplicate { get; set; }

        /// <summary>
        /// The keys used to decrypt the stored credentials in the constructor and to encrypt them
        /// in Write, so both must stay the same between the two.
        /// </summary>
        public byte[] AESKey { get; set; }
        public byte[] HMACKey { get; set; }

        /// <summary>
        /// Backing fields for properties whose setters have side effects. Assigning a field
        /// directly skips Reset and the config updates. UsernameOrEmail reads m_importsUPN
        /// directly.
        /// </summary>
        private bool m_nestedGroups;
        private bool m_importsUPN;
        private string m_server;
        private string m_usersDN;
        private string m_groupsDN;
        private string m_username;
        private string m_password;
        private string m_domainName;
    }
}
