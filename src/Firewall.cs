/*
 * Ensures the firewall holds an enabled inbound TCP allow rule on local ports 443 and 3158 for a
 * fixed-named executable in the entry assembly's folder. It uses the Windows Firewall COM objects
 * created from their ProgIDs and looks up an existing rule by name. It then adds the rule, enables
 * a disabled one, or leaves an enabled one alone. Every outcome, including any exception, goes to
 * the debug log passed in and nothing is thrown.
 */
using System;
using System.Reflection;
using System.IO;

namespace DorriTor
{
    class Firewall
    {
        static public void AddRule(DebugLog a_log)
        {
            try
            {
                string file_path = Assembly.GetEntryAssembly().Location;
                string folder_path = Path.GetDirectoryName(file_path);
                string exe_path = Path.Combine(folder_path, "selterenserverservice.exe");

                NetFwTypeLib.INetFwRule rule = (NetFwTypeLib.INetFwRule)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
                rule.Action = NetFwTypeLib.NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                rule.Description = "Inbound TCP rule to allow IMPP, the protocol used by Selteren clients to communicate with Selteren Server.";
                // 6 is the IANA protocol number for TCP.
                rule.Protocol = 6;
                rule.ApplicationName = exe_path;
                rule.Direction = NetFwTypeLib.NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
                rule.Enabled = true;
                rule.InterfaceTypes = "All";
                rule.Name = "Selteren Server (IMPP-In)";
                rule.LocalPorts = "443,3158";


                NetFwTypeLib.INetFwPolicy2 policy = (NetFwTypeLib.INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                NetFwTypeLib.INetFwRule existing_rule = null;
                try
                {
                    // Rules.Item throws when no rule has this name; the empty catch turns that
                    // into a null existing_rule, which leads to adding the rule.
                    existing_rule = policy.Rules.Item("Selteren Server (IMPP-In)");
                }
                catch
                {
                }

                if (existing_rule == null)
                {
                    policy.Rules.Add(rule);
                    a_log.Add(DebugLog.Normal, "Firewall rule success");
                }
                else
                {
                    // A rule found by name keeps its own ports, program and other settings; only
                    // Enabled is changed.
                    if (existing_rule.Enabled == false)
                    {
                        existing_rule.Enabled = true;
                        a_log.Add(DebugLog.Normal, "Firewall rule already added.  Enabling.");
                    }
                    else
                    {
                        a_log.Add(DebugLog.Normal, "Firewall rule already added and enabled");
                    }
                }
            }
            catch (Exception firewall_e)
            {
                a_log.Add(DebugLog.Error, "Firewall rule add: " + firewall_e);
            }
        }
    }
}
