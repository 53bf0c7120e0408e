/*
 * Wraps the Windows Firewall COM API to report whether the firewall is present and on, and to add
 * or remove TCP allow rules for a port or a program. A single lazily created instance holds two
 * COM objects: the manager, used for the installed and enabled checks, and the policy object, used
 * to list and change rules. The constructor stops quietly at its first failure, so either field
 * can stay null. The read-only properties allow for that, but AddRule and RemoveRule use fwPolicy2
 * directly. Removal finds exactly one matching rule and deletes it by its name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NetFwTypeLib;

namespace InstallWizard
{
    public class FirewallHelper
    {
        INetFwMgr fwMgr;
        INetFwPolicy2 fwPolicy2;

        /// <summary>
        /// The policy object is only created after the manager succeeds, so fwPolicy2 is null
        /// whenever fwMgr is.
        /// </summary>
        private FirewallHelper()
        {
            var type = Type.GetTypeFromProgID("HNetCfg.FwMgr", false);
            if (type == null) return;
            try
            {
                fwMgr = (INetFwMgr)Activator.CreateInstance(type);
            }
            catch (Exception)
            {
                return;
            }
            var t = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (t == null) return;
            try
            {
                fwPolicy2 = (INetFwPolicy2)Activator.CreateInstance(t);
            }
            catch (Exception)
            {
            }
        }

        private static FirewallHelper instance;
        /// <summary>
        /// Built on first access; later calls return the same object, and its COM fields are never
        /// retried.
        /// </summary>
        public static FirewallHelper Instance =>
            instance ?? (instance = new FirewallHelper());


        /// <summary>
        /// Any null along the manager, local policy or current profile chain yields false rather
        /// than an exception.
        /// </summary>
        public bool IsFirewallInstalled =>
            fwMgr?.LocalPolicy?.CurrentProfile != null;

        /// <summary>
        /// The &amp;&amp; short-circuit guarantees the unguarded chain on the right only runs after
        /// IsFirewallInstalled has found it non-null.
        /// </summary>
        public bool IsFirewallEnabled =>
            IsFirewallInstalled
            && fwMgr.LocalPolicy.CurrentProfile.FirewallEnabled;

        /// <summary>
        /// Builds a new list on every read, or an empty one when the policy object is missing;
        /// editing the list does not change the firewall.
        /// </summary>
        public List<INetFwRule> Rules =>
	        (fwPolicy2?.Rules?.OfType<INetFwRule>()
             ?? new List<INetFwRule>()).ToList();

        /// <summary>
        /// The profile flags are summed, so Domain (1) plus Private (2) gives 3; passing no types
        /// gives 0.
        /// </summary>
        public INetFwRule AddRule(int port, string name, params NET_FW_PROFILE_TYPE2_[] types)
        {
            var portRule = (INetFwRule)Activator.CreateInstance(
                Type.GetTypeFromProgID("HNetCfg.FWRule"));
            portRule.Enabled = true;
            portRule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
            portRule.Protocol = (int)NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
            portRule.LocalPorts = port.ToString();
            portRule.Name = name;
            var cpt = fwPolicy2.CurrentProfileTypes;
            portRule.Profiles = types.Sum(x => (int)x);
            // Adding to the policy collection is what puts the rule into effect; the same object
            // is returned.
            fwPolicy2.Rules.Add(portRule);
            return portRule;
        }

        /// <summary>
        /// Like the port overload, but the rule is bound to a program path and sets no local port.
        /// </summary>
        public INetFwRule AddRule(string path, string name, params NET_FW_PROFILE_TYPE2_[] types)
        {
            var appRule = (INetFwRule)Activator.CreateInstance(
                Type.GetTypeFromProgID("HNetCfg.FWRule"));
            appRule.Enabled = true;
            appRule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
            appRule.Protocol = (int)NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
            appRule.ApplicationName = path;
            appRule.Name = name;
            var cpt = fwPolicy2.CurrentProfileTypes;
            appRule.Profiles = types.Sum(x => (int)x);
            fwPolicy2.Rules.Add(appRule);
            return appRule;
        }

        public bool RemoveRule(int port)
        {
            // LocalPorts is split on commas and compared as text, so "80,443" matches 443 but
            // "8080" does not match 80; rules with no LocalPorts are skipped.
            var rule = Instance.Rules
            .Where(x => x.LocalPorts?.Split(',').Contains(port.ToString()) ?? false);
            // Each Count() re-runs the query, rebuilding Rules from the firewall. No match counts
            // as success; more than one throws.
            if (rule.Count() == 0) return true;
            if (rule.Count() > 1)
                throw new Exception("Keine eindeutige Regel für diesen Port gefunden.");
            fwPolicy2.Rules.Remove(rule.FirstOrDefault().Name);
            return true;
        }

        public bool RemoveRule(string path)
        {
            // Exact, case-sensitive comparison against the rule's program path.
            var rule = Instance.Rules
            .Where(x => x.ApplicationName == path);
            if (rule.Count() == 0) return true;
            if (rule.Count() > 1)
                throw new Exception("Keine eindeutige Regel für diesen Port gefunden.");
            fwPolicy2.Rules.Remove(rule.FirstOrDefault().Name);
            return true;
        }
    }
}
