/*
 * Plain record of one server entry with port, priority, type, host, resolved addresses and status.
 */
using System;
using System.Net;

namespace DorriTor
{
    class PodServer
    {
        public UInt32 Port { get; set; }
        public UInt32 Priority { get; set; }
        public string Type { get; set; }
        public string Server { get; set; }
        public IPAddress[] IPAddresses { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Returns the first resolved address, or "" when the array is empty. The array must be set
        /// first, or Length throws.
        /// </summary>
        public string IPAddress
        {
            get
            {
                if(IPAddresses.Length>0)
                    return IPAddresses[0].ToString();
                return "";
            }
        }
    }
}
