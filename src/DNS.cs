/*
 * Wraps the Windows dnsapi calls DnsQuery_W and DnsRecordListFree for two jobs: checking whether a
 * name has A records, and turning its SRV records into PodServer entries. Both public queries use
 * standard options. They free the native record list only after a zero status; a nonzero status
 * returns early. GetSRVRecords walks the linked native list through pNext, copying each node into
 * the SRVRecord layout. It resolves each SRV target with Dns.GetHostAddresses and keeps only
 * targets that have a non-IPv6 address. TLDList is a separate lookup table that is rebuilt on
 * every read.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;

namespace DorriTor
{
    class DNS
    {
        /// <summary>
        /// Flags for DnsQuery's options argument; both queries here pass only DNS_QUERY_STANDARD,
        /// which is zero, so no other flag is ever set.
        /// </summary>
        private enum QueryOptions
        {
            DNS_QUERY_ACCEPT_TRUNCATED_RESPONSE = 1,
            DNS_QUERY_BYPASS_CACHE = 8,
            DNS_QUERY_DONT_RESET_TTL_VALUES = 0x100000,
            DNS_QUERY_NO_HOSTS_FILE = 0x40,
            DNS_QUERY_NO_LOCAL_NAME = 0x20,
            DNS_QUERY_NO_NETBT = 0x80,
            DNS_QUERY_NO_RECURSION = 4,
            DNS_QUERY_NO_WIRE_QUERY = 0x10,
            DNS_QUERY_RESERVED = -16777216,
            DNS_QUERY_RETURN_MESSAGE = 0x200,
            DNS_QUERY_STANDARD = 0x0,
            DNS_QUERY_TREAT_AS_FQDN = 0x1000,
            DNS_QUERY_USE_TCP_ONLY = 2,
            DNS_QUERY_WIRE_ONLY = 0x100
        }

        /// <summary>
        /// Record type codes passed as wType, and compared against each returned record's wType
        /// field while the result list is walked.
        /// </summary>
        private enum QueryTypes
        {
            DNS_TYPE_A = 0x0001,
            DNS_TYPE_NS = 0x0002,
            DNS_TYPE_CNAME = 0x0005,
            DNS_TYPE_SOA = 0x0006,
            DNS_TYPE_PTR = 0x000c,
            DNS_TYPE_HINFO = 0x000d,
            DNS_TYPE_MX = 0x000f,
            DNS_TYPE_TXT = 0x0010,
            DNS_TYPE_AAAA = 0x001c,
            DNS_TYPE_SRV = 0x0021
        }

        /// <summary>
        /// Free modes for DnsRecordListFree; both callers pass DnsFreeRecordList to release the
        /// whole linked list that DnsQuery returned.
        /// </summary>
        private enum DnsFreeType
        {
            DnsFreeFlat = 0,
            DnsFreeRecordList = 1,
            DnsFreeParsedMessageFields = 2
        }

        /// <summary>
        /// The name is marshalled by reference as a Unicode string, and aipServers and pReserved
        /// are passed as zero. On success ppQueryResults receives the head of a record list that
        /// the caller must release with DnsRecordListFree. The return value is a status code where
        /// zero means success.
        /// </summary>
        [DllImport("dnsapi", EntryPoint = "DnsQuery_W", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int DnsQuery([MarshalAs(UnmanagedType.VBByRefStr)] ref string pszName, QueryTypes wType, QueryOptions options, int aipServers, ref IntPtr ppQueryResults, int pReserved);

        /// <summary>
        /// After this call, no pointer read from the released list may be dereferenced.
        /// </summary>
        [DllImport("dnsapi", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern void DnsRecordListFree(IntPtr pRecordList, int FreeType);

        /// <summary>
        /// Each read allocates and fills a new dictionary mapping upper-case labels to true, so
        /// repeated lookups should keep one instance. The default comparer is case-sensitive: "COM"
        /// is found, "com" is not.
        /// </summary>
        public static Dictionary<string, bool> TLDList { get { return new Dictionary<string, bool>()
        {
            {"AC", true},
            {"AD", true},
            {"AE", true},
            {"AERO", true},
            {"AF", true},
            {"AG", true},
            {"AI", true},
            {"AL", true},
            {"AM", true},
            {"AN", true},
            {"AO", true},
            {"AQ", true},
            {"AR", true},
            {"ARPA", true},
            {"AS", true},
            {"ASIA", true},
            {"AT", true},
            {"AU", true},
            {"AW", true},
            {"AX", true},
            {"AZ", true},
            {"BA", true},
            {"BB", true},
            {"BD", true},
            {"BE", true},
            {"BF", true},
            {"BG", true},
            {"BH", true},
            {"BI", true},
            {"BIZ", true},
            {"BJ", true},
            {"BM", true},
            {"BN", true},
            {"BO", true},
            {"BR", true},
            {"BS", true},
            {"BT", true},
            {"BV", true},
            {"BW", true},
            {"BY", true},
            {"BZ", true},
            {"CA", true},
            {"CAT", true},
            {"CC", true},
            {"CD", true},
            {"CF", true},
            {"CG", true},
            {"CH", true},
            {"CI", true},
            {"CK", true},
            {"CL", true},
            {"CM", true},
            {"CN", true},
            {"CO", true},
            {"COM", true},
            {"COOP", true},
            {"CR", true},
            {"CU", true},
            {"CV", true},
            {"CW", true},
            {"CX", true},
            {"CY", true},
            {"CZ", true},
            {"DE", true},
            {"DJ", true},
            {"DK", true},
            {"DM", true},
            {"DO", true},
            {"DZ", true},
            {"EC", true},
            {"EDU", true},
            {"EE", true},
            {"EG", true},
            {"ER", true},
            {"ES", true},
            {"ET", true},
            {"EU", true},
            {"FI", true},
            {"FJ", true},
            {"FK", true},
            {"FM", true},
            {"FO", true},
            {"FR", true},
            {"GA", true},
            {"GB", true},
            {"GD", true},
            {"GE", true},
            {"GF", true},
            {"GG", true},
            {"GH", true},
            {"GI", true},
            {"GL", true},
            {"GM", true},
            {"GN", true},
            {"GOV", true},
            {"GP", true},
            {"GQ", true},
            {"GR", true},
            {"GS", true},
            {"GT", true},
            {"GU", true},
            {"GW", true},
            {"GY", true},
            {"HK", true},
            {"HM", true},
            {"HN", true},
            {"HR", true},
            {"HT", true},
            {"HU", true},
            {"ID", true},
            {"IE", true},
            {"IL", true},
            {"IM", true},
            {"IN", true},
            {"INFO", true},
            {"INT", true},
            {"IO", true},
            {"IQ", true},
            {"IR", true},
            {"IS", true},
            {"IT", true},
            {"JE", true},
            {"JM", true},
            {"JO", true},
            {"JOBS", true},
            {"JP", true},
            {"KE", true},
            {"KG", true},
            {"KH", true},
            {"KI", true},
            {"KM", true},
            {"KN", true},
            {"KP", true},
            {"KR", true},
            {"KW", true},
            {"KY", true},
            {"KZ", true},
            {"LA", true},
            {"LB", true},
            {"LC", true},
            {"LI", true},
            {"LK", true},
            {"LR", true},
            {"LS", true},
            {"LT", true},
            {"LU", true},
            {"LV", true},
            {"LY", true},
            {"MA", true},
            {"MC", true},
            {"MD", true},
            {"ME", true},
            {"MG", true},
            {"MH", true},
            {"MIL", true},
            {"MK", true},
            {"ML", true},
            {"MM", true},
            {"MN", true},
            {"MO", true},
            {"MOBI", true},
            {"MP", true},
            {"MQ", true},
            {"MR", true},
            {"MS", true},
            {"MT", true},
            {"MU", true},
            {"MUSEUM", true},
            {"MV", true},
            {"MW", true},
            {"MX", true},
            {"MY", true},
            {"MZ", true},
            {"NA", true},
            {"NAME", true},
            {"NC", true},
            {"NE", true},
            {"NET", true},
            {"NF", true},
            {"NG", true},
            {"NI", true},
            {"NL", true},
            {"NO", true},
            {"NP", true},
            {"NR", true},
            {"NU", true},
            {"NZ", true},
            {"OM", true},
            {"ORG", true},
            {"PA", true},
            {"PE", true},
            {"PF", true},
            {"PG", true},
            {"PH", true},
            {"PK", true},
            {"PL", true},
            {"PM", true},
            {"PN", true},
            {"POST", true},
            {"PR", true},
            {"PRO", true},
            {"PS", true},
            {"PT", true},
            {"PW", true},
            {"PY", true},
            {"QA", true},
            {"RE", true},
            {"RO", true},
            {"RS", true},
            {"RU", true},
            {"RW", true},
            {"SA", true},
            {"SB", true},
            {"SC", true},
            {"SD", true},
            {"SE", true},
            {"SG", true},
            {"SH", true},
            {"SI", true},
            {"SJ", true},
            {"SK", true},
            {"SL", true},
            {"SM", true},
            {"SN", true},
            {"SO", true},
            {"SR", true},
            {"ST", true},
            {"SU", true},
            {"SV", true},
            {"SX", true},
            {"SY", true},
            {"SZ", true},
            {"TC", true},
            {"TD", true},
            {"TEL", true},
            {"TF", true},
            {"TG", true},
            {"TH", true},
            {"TJ", true},
            {"TK", true},
            {"TL", true},
            {"TM", true},
            {"TN", true},
            {"TO", true},
            {"TP", true},
            {"TR", true},
            {"TRAVEL", true},
            {"TT", true},
            {"TV", true},
            {"TW", true},
            {"TZ", true},
            {"UA", true},
            {"UG", true},
            {"UK", true},
            {"US", true},
            {"UY", true},
            {"UZ", true},
            {"VA", true},
            {"VC", true},
            {"VE", true},
            {"VG", true},
            {"VI", true},
            {"VN", true},
            {"VU", true},
            {"WF", true},
            {"WS", true},
            {"XXX", true},
            {"YE", true},
            {"YT", true},
            {"ZA", true},
            {"ZM", true},
            {"ZW", true}}; 
        } }

        /// <summary>
        /// Returns true whenever an A-record query for the name finishes with status zero, and
        /// false on any nonzero status.
        /// </summary>
        public static bool HasRecords(string a_domain)
        {
            IntPtr ppQueryResults = IntPtr.Zero;
            int nRet;
            nRet = DnsQuery(ref a_domain, QueryTypes.DNS_TYPE_A, QueryOptions.DNS_QUERY_STANDARD, 0, ref ppQueryResults, 0);
            if (nRet != 0)
            {
                // The failure path returns before DnsRecordListFree, so the list is freed only
                // after a zero status.
                return false;
            }
            // Only the status matters here, so the records are never read and the list is released
            // at once.
            DnsRecordListFree(ppQueryResults, (int)DnsFreeType.DnsFreeRecordList);
            return true;
       }

        /// <summary>
        /// Managed mirror of a native DNS record: the common header fields up to dwReserved, then
        /// the SRV data. PtrToStructure copies native memory into this layout field by field, so
        /// field order and sizes must not change.
        /// </summary>
        private struct SRVRecord
        {
            /// <summary>
            /// Pointer to the next record in the native list, zero at the end; GetSRVRecords
            /// follows it to walk the list.
            /// </summary>
            public IntPtr pNext;
            public string pName;
            public short wType;
            public short wDataLength;
            public int flags;
            public int dwTtl;
            public int dwReserved;

            /* Record Data */
            public IntPtr pNameTarget;
            /// <summary>
            /// Priority, weight and port are unsigned 16-bit values stored in signed shorts, so
            /// readers must reinterpret them as unsigned.
            /// </summary>
            public short wPriority;
            public short wWeight;
            public short wPort;
            public short Pad;
        }

        /// <summary>
        /// Returns one PodServer per SRV record whose target resolves to at least one non-IPv6
        /// address, in native list order. A failed query gives an empty list rather than null.
        /// </summary>
        public static List<PodServer> GetSRVRecords(string a_domain)
        {
            IntPtr ppQueryResults = IntPtr.Zero;
            IntPtr pRecord = IntPtr.Zero;
            List<PodServer> result = new List<PodServer>();
            int nRet;
            nRet = DnsQuery(ref a_domain, QueryTypes.DNS_TYPE_SRV, QueryOptions.DNS_QUERY_STANDARD, 0, ref ppQueryResults, 0);
            if (nRet != 0)
            {
                return result;
            }
            // Walks from the head: each node is copied out, handled, then left through its pNext
            // until the pointer is zero.
            pRecord = ppQueryResults;
            while (!pRecord.Equals(IntPtr.Zero))
            {
                var record = (SRVRecord)Marshal.PtrToStructure(pRecord, typeof(SRVRecord));
                // Records of any other type are skipped, but the walk still moves on through their
                // pNext.
                if (record.wType == (int)QueryTypes.DNS_TYPE_SRV)
                {
                    // Casting through UInt16 first keeps values above 32767 positive. A port of
                    // 50000 arrives as the short -15536, becomes 50000 as UInt16 and stays 50000
                    // as UInt32. Casting the short straight to UInt32 would give 4294951760.
                    var priority = (UInt32)(UInt16)record.wPriority;
                    var port = (UInt32)(UInt16)record.wPort;
                    // The target name is copied into a managed string here, so the PodServer keeps
                    // no pointer into the native list that is freed later.
                    var target = Marshal.PtrToStringAuto(record.pNameTarget);
                    // Targets containing "::" are dropped without any resolution attempt.
                    if (!target.Contains("::"))
                    {
                        try
                        {
                            // Any exception from resolving the target is swallowed by the empty
                            // catch below, so an unresolvable target just drops that record.
                            var addresses = Dns.GetHostAddresses(target);
                            var ipv4Addresses = new List<IPAddress>();
                            foreach (var address in addresses)
                            {
                                // Every address that is not IPv6 is kept, so IPAddresses ends up
                                // holding only non-IPv6 addresses.
                                if (address.AddressFamily != AddressFamily.InterNetworkV6)
                                    ipv4Addresses.Add(address);
                            }

                            if (ipv4Addresses.Count > 0)
                            {
                                // Type is the queried name up to its first dot, e.g.
                                // "abc.example.org" gives "abc"; a name with no dot is used whole.
                                var type = a_domain;
                                var dotIndex = type.IndexOf('.');
                                if (dotIndex != -1)
                                    type = type.Substring(0, dotIndex);

                                result.Add(new PodServer() { Type = type, Priority = priority, Port = port, Server = target, IPAddresses = ipv4Addresses.ToArray() });
                            }
                        }
                        catch
                        {
                        }
                    }
                    
                }
                pRecord = record.pNext;
            }
            // Freed only after the loop, because every record and its pNext chain live inside this
            // native list.
            DnsRecordListFree(ppQueryResults, (int)DnsFreeType.DnsFreeRecordList);
            return result;
        }
    }
}
