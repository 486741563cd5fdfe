using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using LorreTro.CommonHelpers.CommonData;
using LorreTro.CommonHelpers;
using LorreTro.RulesManagement;
using System.IO;
using System.Reflection;
using LorreTro.CommonHelpers.CommonNames;

namespace LorreTro.VirtualFirewall.vFWWCFLibrary
{
    /// <summary>
    /// Thin WCF facade over RulesManagementAPI. Each operation forwards its arguments and adds no
    /// locking or validation of its own, except the empty-id check in PushAVCommand.
    /// </summary>
    public class SecurityManagerService : ISecurityManagerService
    {
        /// <summary>
        /// Gets the virtual machine rules by machine id
        /// </summary>
        /// <param name="vmId">The VM id.</param>
        /// <returns>List of rules</returns>
        public IEnumerable<Rule> GetVMRules(Guid vmId)
        {
            // Guid.Empty as the rule id means no filter on rule, so every rule of the given VM is
            // returned.
            return RulesManagementAPI.GetRules(vmId, Guid.Empty);
        }

        /// <summary>
        /// Gets the VM rule.
        /// </summary>
        /// <param name="ruleId">The rule id.</param>
        /// <returns></returns>
        public Rule GetVMRule(Guid ruleId)
        {
            // Guid.Empty as the VM id means any VM. FirstOrDefault yields null when no rule has
            // this id, and WCF sends that null to the client.
            return RulesManagementAPI.GetRules(Guid.Empty, ruleId).FirstOrDefault();
        }

        /// <summary>
        /// Adds the ARP rule.
        /// </summary>
        /// <param name="vmId">The VM id.</param>
        /// <param name="ruleId">The rule id.</param>
        /// <param name="ruleName">Name of the rule.</param>
        /// <param name="ruleDescription">The rule description.</param>
        /// <param name="action">The action.</param>
        /// <param name="direction">The direction.</param>
        /// <param name="ipAddresses">The ip addresses.</param>
        /// <param name="remoteVMIds">The remote VM ids.</param>
        /// <param name="macAddresses">The mac addresses.</param>
        /// <param name="applyNow">if set to <c>true</c> [apply now].</param>
        /// <returns></returns>
        public bool AddARPRule(Guid vmId, Guid ruleId, string ruleName, string ruleDescription, RuleAction action,
                               TrafficDirection direction, IEnumerable<IPAddressEndpoint> ipAddresses,
                               IEnumerable<Guid> remoteVMIds, IEnumerable<MACAddressEndpoint> macAddresses, bool applyNow)
        {
            // ARP rules carry no protocol and no ports, so the protocol is Undefined and both port
            // lists are null. The 0 is the priority given to new rules here, as ChangeRule is the
            // only operation that sets one.
            RulesManagementAPI.AddRule(RuleTypeName.ARP, vmId, ruleId, ruleName, ruleDescription, direction, action,
                                       ProtocolName.Undefined, null, null, ipAddresses, remoteVMIds, macAddresses, 0, applyNow);
            // Always true. A failure inside AddRule reaches the client as an exception, never as
            // false.
            return true;
        }

        /// <summary>
        /// Adds the IP rule.
        /// </summary>
        /// <param name="vmId">The VM id.</param>
        /// <param name="ruleId">The rule id.</param>
        /// <param name="ruleName">Name of the rule.</param>
        /// <param name="ruleDescription">The rule description.</param>
        /// <param name="action">The action.</param>
        /// <param name="direction">The direction.</param>
        /// <param name="protocol">The protocol.</param>
        /// <param name="ipAddresses">The ip addresses.</param>
        /// <param name="remoteVMIds">The remote VM ids.</param>
        /// <param name="macAddresses">The mac addresses.</param>
        /// <param name="localPorts">The local ports.</param>
        /// <param name="remotePorts">The remote ports.</param>
        /// <param name="applyNow">if set to <c>true</c> [apply now].</param>
        /// <returns></returns>
        public bool AddIPRule(Guid vmId, Guid ruleId, string ruleName, string ruleDescription, RuleAction action,
                              TrafficDirection direction, ProtocolName protocol, IEnumerable<IPAddressEndpoint>
                              ipAddresses, IEnumerable<Guid> remoteVMIds, IEnumerable<MACAddressEndpoint> macAddresses,
                              IEnumerable<Port> localPorts, IEnumerable<Port> remotePorts, bool applyNow)
        {

            // Priority 0 here as in the other Add methods; only ChangeRule can set it to something
            // else.
            RulesManagementAPI.AddRule(RuleTypeName.IP, vmId, ruleId, ruleName, ruleDescription, direction, action,
                                       protocol, localPorts, remotePorts, ipAddresses, remoteVMIds, macAddresses, 0, applyNow);
            return true;
        }

        /// <summary>
        /// Adds the broadcast rule.
        /// </summary>
        /// <param name="vmId">The VM id.</param>
        /// <param name="ruleId">The rule id.</param>
        /// <param name="ruleName">Name of the rule.</param>
        /// <param name="ruleDescription">The rule description.</param>
        /// <param name="action">The action.</param>
        /// <param name="direction">The direction.</param>
        /// <param name="ipAddresses">The ip addresses.</param>
        /// <param name="remoteVMIds">The remote VM ids.</param>
        /// <param name="macAddresses">The mac addresses.</param>
        /// <param name="applyNow">if set to <c>true</c> [apply now].</param>
        /// <returns></returns>
        public bool AddBroadcastRule(Guid vmId, Guid ruleId, string ruleName, string ruleDescription, RuleAction action,
                                     TrafficDirection direction, IEnumerable<IPAddressEndpoint> ipAddresses,
                                     IEnumerable<Guid> remoteVMIds, IEnumerable<MACAddressEndpoint> macAddresses, bool applyNow)
        {
            // Broadcast rules are always added as UDP without ports, whatever the caller wants.
            RulesManagementAPI.AddRule(RuleTypeName.Broadcast, vmId, ruleId, ruleName, ruleDescription, direction, action,
                                    ProtocolName.UDP, null, null, ipAddresses, remoteVMIds, macAddresses, 0, applyNow);
            return true;
        }

        /// <summary>
        /// Gets the filtering log.
        /// </summary>
        /// <param name="vmId">The VM id.</param>
        /// <returns>Filtering log.</returns>
        public IEnumerable<VFWEvent> GetFilteringLog(Guid vmId)
        {
            return RulesManagementAPI.GetLogEvents(vmId);
        }

        /// <summary>
        /// Gets the filtering log with filter.
        /// </summary>
        /// <param name="vmId">The VM id.</param>
        /// <param name="startDate">The start date.</param>
        /// <param name="maxCount">The max count.</param>
        /// <returns>Filtering log.</returns>
        public IEnumerable<VFWEvent> GetFilteringLogWithFilter(Guid vmId, DateTime startDate, int maxCount)
        {
            // The whole log is read and then filtered in memory, so the cost grows with the log
            // and not with maxCount.
            var vfwEvents = RulesManagementAPI.GetLogEvents(vmId);
            // Newest events come first. A maxCount of -1 means no limit (Take of the full count).
            // Other negative values and 0 give an empty result. Example: 500 events with maxCount
            // 20 returns the 20 most recent events at or after startDate.
            return vfwEvents.Where(o => o.Time >= startDate).OrderByDescending(o => o.Time).Take(
                maxCount == -1 ? vfwEvents.Count() : maxCount);
        }

        /// <summary>
        /// Changes the rule.
        /// </summary>
        /// <param name="ruleId">The rule id.</param>
        /// <param name="ruleName">Name of the rule.</param>
        /// <param name="ruleDescription">The rule description.</param>
        /// <param name="action">The action.</param>
        /// <param name="direction">The direction.</param>
        /// <param name="protocol">The protocol.</param>
        /// <param name="ipAddresses">The ip addresses.</param>
        /// <param name="remoteVMIds">The remote VM ids.</param>
        /// <param name="macAddresses">The mac addresses.</param>
        /// <param name="localPorts">The local ports.</param>
        /// <param name="remotePorts">The remote ports.</param>
        /// <param name="priority">The priority.</param>
        /// <param name="applyNow">if set to <c>true</c> [apply now].</param>
        /// <returns></returns>
        public bool ChangeRule(Guid ruleId, string ruleName, string ruleDescription, RuleAction? action,
                               TrafficDirection? direction, ProtocolName? protocol, IEnumerable<IPAddressEndpoint> ipAddresses,
                               IEnumerable<Guid> remoteVMIds, IEnumerable<MACAddressEndpoint> macAddresses,
                               IEnumerable<Port> localPorts, IEnumerable<Port> remotePorts, int priority, bool applyNow)
        {

            // ChangeRule takes direction before action, the reverse of this method's own parameter
            // order. The nullable action, direction and protocol are passed on as given; what null
            // means is up to RulesManagementAPI.
            RulesManagementAPI.ChangeRule(ruleId, ruleName, ruleDescription, direction, action, protocol,
                                          localPorts, remotePorts, ipAddresses, remoteVMIds, macAddresses,
                                          priority, applyNow);
            return true;
        }

        /// <summary>
        /// Gets all VMs states.
        /// </summary>
        /// <returns>Dictionary Of VMs states. Key is a VM Id, 
        /// Value is a VM state.</returns>
        public Dictionary<Guid, VMState> GetAllVMStates()
        {
            // Constant.AllMachinesId asks for every VM, and the result is keyed by VM id.
            return RulesManagementAPI.GetVMStates(Constant.AllMachinesId);
        }

        /// <summary>
        /// Gets the state of the VM.
        /// </summary>
        /// <param name="vmId">The VM id.</param>
        /// <returns>VMState instance.</returns>
        public VMState GetVMState(Guid vmId)
        {
            return RulesManagementAPI.GetVMState(vmId);
        }

        /// <summary>
        /// Gets the config parameter.
        /// </summary>
        /// <param name="parameterName">Name of the parameter.</param>
        /// <returns></returns>
        public String GetConfigParameter(String parameterName)
        {
            return RulesManagementAPI.GetServiceParameter(parameterName);

        }

        /// <summary>
        /// Sets the config parameter.
        /// </summary>
        /// <param name="parameterName">Name of the parameter.</param>
        /// <param name="parameterValue">The parameter value.</param>
        /// <param name="applyNow">if set to <c>true</c> [apply now].</param>
        /// <returns></returns>
        public bool SetConfigParameter(String parameterName, String parameterValue, bool applyNow)
        {
            // The parameter is written even when applyNow is false; it only affects whether the
            // change is announced now.
            bool result = RulesManagementAPI.SetServiceParameters(new Dictionary<string, string> { { parameterName, parameterValue } });

            if (applyNow)
            {
                // The notification is sent even if the write returned false, and its failure does
                // not change the value returned.
                RulesManagementAPI.SendGlobalSettingsChangedNotification();
            }

            return result;
        }

        /// <summary>
        /// Gets the schedules.
        /// </summary>
        /// <param name="vmId">The VM id.</param>
        /// <returns></returns>
        public List<string> GetSchedules(Guid vmId)
        {
            // Each schedule goes over the wire as a string made by Pack; SetSchedule turns it back
            // with Unpack, so both must use the same format.
            return RulesManagementAPI.GetSchedules(vmId).Select(o => o.Pack()).ToList();
        }

        /// <summary>
        /// Sets the schedule.
        /// </summary>
        /// <param name="scheduleSerialized">The schedule serialized.</param>
        /// <returns></returns>
        public bool SetSchedule(String scheduleSerialized)
        {
            // A malformed string fails here, before anything is stored.
            Schedule schedule = Schedule.Unpack(scheduleSerialized);
            RulesManagementAPI.SetSchedule(schedule);
            return true;
        }

        /// <summary>
        /// Removes the schedule.
        /// </summary>
        /// <param name="scheduleId">The schedule id.</param>
        /// <returns></returns>
        public bool RemoveSchedule(Guid scheduleId)
        {
            RulesManagementAPI.RemoveSchedules(scheduleId);
            return true;
        }

        /// <summary>
        /// Gets the VM settings.
        /// </summary>
        /// <param name="vmId">The VM id.</param>
        /// <returns></returns>
        public VMSettings GetVMSettings(Guid vmId)
        {
            return RulesManagementAPI.GetVMSetting(vmId);
        }

        /// <summary>
        /// Pushes the AV command.
        /// </summary>
        /// <param name="targetId">Id of target.</param>
        /// <param name="isHost">If AV on host</param>
        /// <param name="avCommand">The av command.</param>
        /// <returns></returns>
        public String PushAVCommand(Guid targetId, bool isHost, String avCommand)
        {
            String resp = String.Empty;
            // Checked before any configuration is read, so an empty id never reaches the host or
            // VM call.
            if (targetId == Guid.Empty)
            {
                throw new ArgumentException("VMId or HVId required to process command");
            }

            string path = Assembly.GetExecutingAssembly().Location;
            string dir = Path.GetDirectoryName(path);
            // Configuration.xml is read from the folder of this assembly, not from the process
            // working directory, and it is re-read on every call.
            path = Path.Combine(dir, "Configuration.xml");
            SecurityManagerConfiguration configuration = ConfigHelper.GetSecurityManagerConfiguration(path);

            string strExtensionsForScan = configuration["ExtensionsForScan"];
            string strScanAll = configuration["ScanAll"];
            bool bScanAll = false;
            if (Boolean.TryParse(strScanAll, out bScanAll))
            {
                if (bScanAll)
                {
                    // A ScanAll value that parses as true clears the extension list; an empty list
                    // stands for scanning all files. A missing or unparsable ScanAll leaves the
                    // list as configured.
                    strExtensionsForScan = String.Empty;
                }
            }
            string removeSnapshot = configuration["RemoveSnapshot"];
            // The AV action reads this array by position: extensions, RemoveSnapshot, then two
            // fixed flags. Keep this order.
            String[] aExtensionsForScan = new String[] { strExtensionsForScan, removeSnapshot, "False", "True" };


            String respScanResult = null;
            if (isHost)
                respScanResult = RulesManagementAPI.PerformHostAVAction(targetId, avCommand, aExtensionsForScan);
            else
                respScanResult = RulesManagementAPI.PerformAVAction(targetId, avCommand, aExtensionsForScan);

            // A null or empty reply is mapped to -1, which matches neither Running nor Paused. A
            // reply that is not a VFAVState name throws here.
            RulesManagementAPI.VFAVState vfAvState = !String.IsNullOrEmpty(respScanResult)
                                                          ? (RulesManagementAPI.VFAVState)Enum.Parse(typeof(RulesManagementAPI.VFAVState), respScanResult)
                                                          : (RulesManagementAPI.VFAVState)(-1);

            string statusDescription = "Anti-Malware Scan is not running";
            switch (vfAvState)
            {
                case RulesManagementAPI.VFAVState.Running:
                    statusDescription = "Anti-Malware Scan is running.";
                    break;
                case RulesManagementAPI.VFAVState.Paused:
                    statusDescription = "Anti-Malware Scan is paused.";
                    break;
            }

            // A null or empty reply is reported as a time-out, whatever the state text says.
            if (String.IsNullOrEmpty(respScanResult))
            {
                resp = "Failed to perform operation. Time-out expired.";
            }
            else
            {
                resp = statusDescription;
            }

            return resp;
        }

        /// <summary>
        /// Removes the rule.
        /// </summary>
        /// <param name="ruleId">The rule id.</param>
        /// <param name="applyNow">If true, rule will be applyed immediately</param>
        /// <returns></returns>
        public bool RemoveRule(Guid ruleId, bool applyNow)
        {
            return RulesManagementAPI.RemoveRule(ruleId, applyNow);
        }

        /// <summary>
        /// Sets the AV state of VM.
        /// </summary>
        /// <param name="vmId">The VM id.</param>
        /// <param name="newState">if set to <c>true</c> [new state].</param>
        /// <returns></returns>
        public bool SetVMAVState(Guid vmId, bool newState)
        {
            RulesManagementAPI.SetState(vmId, newState, VMStates.AVEnabled);
            return true;
        }

        /// <summary>
        /// Sets the VM monitoring state.
        /// </summary>
        /// <param name="vmId">The VM id.</param>
        /// <param name="newState">if set to <c>true</c> [new state].</param>
        /// <returns></returns>
        public bool SetVMMonitoringState(Guid vmId, bool newState)
        {
            RulesManagementAPI.SetState(vmId, newState, VMStates.Enabled);
            return true;
        }

        /// <summary>
        /// Sets the VM settings.
        /// </summary>
        /// <param name="vmId">The updated VM id.</param>
        /// <param name="settings">The updated settings.</param>
        public bool SetVMSettings(Guid vmId, VMSettings settings)
        {
            RulesManagementAPI.SetVMSettings(vmId, settings);
            return true;
        }

        /// <summary>
        /// Gets the AV log.
        /// </summary>
        /// <param name="targetId">Id of target.</param>
        /// <returns>VM AV log</returns>
        public AVLogRecord GetAVLog(Guid targetId)
        {
            AVLogRecord avLog = null;
            var rawLog = RulesManagementAPI.GetAVLogRecord(targetId);
            // When there are records, only the last one in the returned order is sent back.
            if (rawLog != null && rawLog.Count() != 0)
            {
                avLog = rawLog.LastOrDefault();
            }
            else
            {
                // When there is no log, a placeholder record dated now is returned instead of
                // null, so clients always get a record.
                avLog = new AVLogRecord
                    {
                        Time = DateTime.Now,
                        VMId = targetId,
                        RecordBody = "Log is empty"
                    };
            }

            return avLog;
        }

    }
}
