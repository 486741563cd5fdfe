// Stand-in for the virtual firewall's filter driver in the Hyper-V virtual switch, a device that
// can't be had here. It keeps the rules applied to each VM and logs what it is told, in memory; it
// filters no traffic. RulesManagementAPI calls it under its own lock.
using System;
using System.Collections.Generic;
using System.Linq;
using LorreTro.CommonHelpers.CommonData;

namespace LorreTro.Stubs
{
    /// <summary>
    /// Stand-in for the filter driver.
    /// </summary>
    public static class FilterDriver
    {
        private static readonly Dictionary<Guid, List<Rule>> activeRules = new Dictionary<Guid, List<Rule>>();
        private static readonly List<VFWEvent> events = new List<VFWEvent>();

        /// <summary>
        /// Makes a rule set the active rules of a VM, logging an event for each rule.
        /// </summary>
        /// <param name="vmId">The VM id.</param>
        /// <param name="rules">The rules, in the order they are applied.</param>
        public static void ApplyRules(Guid vmId, IEnumerable<Rule> rules)
        {
            activeRules[vmId] = rules.ToList();
            foreach (Rule rule in activeRules[vmId])
            {
                events.Add(new VFWEvent
                    {
                        Time = DateTime.Now,
                        VMId = vmId,
                        RuleId = rule.Id,
                        Message = String.Format("Rule '{0}' applied: {1} {2}", rule.Name, rule.Action, rule.Direction)
                    });
            }
        }

        /// <summary>
        /// Logs that the global settings changed.
        /// </summary>
        public static void NotifyGlobalSettingsChanged()
        {
            events.Add(new VFWEvent { Time = DateTime.Now, VMId = Guid.Empty, Message = "Global settings changed" });
        }

        /// <summary>
        /// Gets the logged events of a VM.
        /// </summary>
        /// <param name="vmId">The VM id; Guid.Empty for every event.</param>
        /// <returns>The events, oldest first.</returns>
        public static List<VFWEvent> GetEvents(Guid vmId)
        {
            return events.Where(o => vmId == Guid.Empty || o.VMId == vmId).ToList();
        }
    }
}
