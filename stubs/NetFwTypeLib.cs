// Stand-in for the Windows Firewall COM type library (NetFwTypeLib), which this build can't
// reference. It declares only the members Firewall.cs uses and is not a COM interop assembly:
// on Windows the firewall's COM objects don't cast to these interfaces, so Firewall.AddRule
// logs the failure and no rule is added.
namespace NetFwTypeLib
{
    public enum NET_FW_ACTION_
    {
        NET_FW_ACTION_BLOCK = 0,
        NET_FW_ACTION_ALLOW = 1
    }

    public enum NET_FW_RULE_DIRECTION_
    {
        NET_FW_RULE_DIR_IN = 1,
        NET_FW_RULE_DIR_OUT = 2
    }

    public interface INetFwRule
    {
        string Name { get; set; }
        string Description { get; set; }
        string ApplicationName { get; set; }
        int Protocol { get; set; }
        string LocalPorts { get; set; }
        NET_FW_RULE_DIRECTION_ Direction { get; set; }
        string InterfaceTypes { get; set; }
        bool Enabled { get; set; }
        NET_FW_ACTION_ Action { get; set; }
    }

    public interface INetFwRules
    {
        void Add(INetFwRule a_rule);
        INetFwRule Item(string a_name);
    }

    public interface INetFwPolicy2
    {
        INetFwRules Rules { get; }
    }
}
