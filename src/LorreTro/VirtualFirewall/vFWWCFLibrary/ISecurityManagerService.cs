using System;
using System.Collections.Generic;
using System.ServiceModel;
using LorreTro.CommonHelpers.CommonData;
using LorreTro.CommonHelpers.CommonNames;

namespace LorreTro.VirtualFirewall.vFWWCFLibrary
{
    /// <summary>
    /// Service contract shared with clients. Renaming or reordering operation parameters breaks
    /// clients that already exist. IEnumerable results are serialized in full before being sent.
    /// </summary>
    [ServiceContract]
    public interface ISecurityManagerService
    {
        /// <summary>
        /// Gets the virtual machine rules by machine id
        /// </summary>
        /// <param name="vmId">The VM id.</param>
        /// <returns>List of rules</returns>
        [OperationContract]
        IEnumerable<Rule> GetVMRules(Guid vmId);

        /// <summary>
        /// Gets the VM rule.
        /// </summary>
        /// <param name="ruleId">The rule id.</param>
        /// <returns></returns>
        [OperationContract]
        Rule GetVMRule(Guid ruleId);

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
        [OperationContract]
        bool AddARPRule(Guid vmId, Guid ruleId, string ruleName, string ruleDescription,
                        RuleAction action, TrafficDirection direction, IEnumerable<IPAddressEndpoint> ipAddresses,
                        IEnumerable<Guid> remoteVMIds, IEnumerable<MACAddressEndpoint> macAddresses,
                        bool applyNow);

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
        [OperationContract]
        bool AddIPRule(Guid vmId, Guid ruleId, string ruleName, string ruleDescription,
                       RuleAction action, TrafficDirection direction,
                       ProtocolName protocol, IEnumerable<IPAddressEndpoint> ipAddresses,
                       IEnumerable<Guid> remoteVMIds, IEnumerable<MACAddressEndpoint> macAddresses,
                       IEnumerable<Port> localPorts, IEnumerable<Port> remotePorts, bool applyNow);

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
        [OperationContract]
        bool AddBroadcastRule(Guid vmId, Guid ruleId, string ruleName, string ruleDescription,
                              RuleAction action, TrafficDirection direction, IEnumerable<IPAddressEndpoint> ipAddresses,
                              IEnumerable<Guid> remoteVMIds, IEnumerable<MACAddressEndpoint> macAddresses, bool applyNow);

        /// <summary>
        /// Gets the filtering log.
        /// </summary>
        /// <param name="vmId">The VM id.</param>
        /// <returns>Filtering log.</returns>
        [OperationContract]
        IEnumerable<VFWEvent> GetFilteringLog(Guid vmId);

        /// <summary>
        /// Gets the filtering log with filter.
        /// </summary>
        /// <param name="vmId">The VM id.</param>
        /// <param name="startDate">The start date.</param>
        /// <param name="maxCount">The max count.</param>
        /// <returns>Filtering log.</returns>
        [OperationContract]
        IEnumerable<VFWEvent> GetFilteringLogWithFilter(Guid vmId,
                                                        DateTime startDate, int maxCount);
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
        [OperationContract]
        bool ChangeRule(Guid ruleId, string ruleName, string ruleDescription,
                        RuleAction? action, TrafficDirection? direction,
                        ProtocolName? protocol, IEnumerable<IPAddressEndpoint> ipAddresses,
                        IEnumerable<Guid> remoteVMIds, IEnumerable<MACAddressEndpoint> macAddresses,
                        IEnumerable<Port> localPorts, IEnumerable<Port> remotePorts,
                        int priority, bool applyNow);

        /// <summary>
        /// Gets the state of the VM.
        /// </summary>
        /// <param name="vmId">The VM id.</param>
        /// <returns>VMState instance.</returns>
        [OperationContract]
        VMState GetVMState(Guid vmId);

        /// <summary>
        /// Gets all VMs states.
        /// </summary>
        /// <returns>Dictionary Of VMs states. Key is a VM Id, 
        /// Value is a VM state.</returns>
        [OperationContract]
        Dictionary<Guid, VMState> GetAllVMStates();

        /// <summary>
        /// Gets the config parameter.
        /// </summary>
        /// <param name="parameterName">Name of the parameter.</param>
        /// <returns></returns>
        [OperationContract]
        String GetConfigParameter(String parameterName);

        /// <summary>
        /// Sets the config parameter.
        /// </summary>
        /// <param name="parameterName">Name of the parameter.</param>
        /// <param name="parameterValue">The parameter value.</param>
        /// <param name="applyNow">if set to <c>true</c> [apply now].</param>
        /// <returns></returns>
        [OperationContract]
        bool SetConfigParameter(String parameterName, String parameterValue, bool applyNow);

        /// <summary>
        /// Gets the VM settings.
        /// </summary>
        /// <param name="vmId">The VM id.</param>
        /// <returns></returns>
        [OperationContract]
        VMSettings GetVMSettings(Guid vmId);

        /// <summary>
        /// Pushes the AV command.
        /// </summary>
        /// <param name="targetId">Id of target.</param>
        /// <param name="isHost">If AV on host</param>
        /// <param name="avCommand">The av command.</param>
        /// <returns></returns>
        [OperationContract]
        String PushAVCommand(Guid targetId, bool isHost, String avCommand);

        /// <summary>
        /// Removes the rule.
        /// </summary>
        /// <param name="ruleId">The rule id.</param>
        /// <param name="applyNow">If true, rule will be applyed immediately</param>
        /// <returns></returns>
        [OperationContract]
        bool RemoveRule(Guid ruleId, bool applyNow);

        /// <summary>
        /// Gets the schedules.
        /// </summary>
        /// <param name="vmId">The VM id.</param>
        /// <returns></returns>
        [OperationContract]
        List<string> GetSchedules(Guid vmId);

        /// <summary>
        /// Removes the schedule.
        /// </summary>
        /// <param name="scheduleId">The schedule id.</param>
        /// <returns></returns>
        [OperationContract]
        bool RemoveSchedule(Guid scheduleId);

        /// <summary>
        /// Sets the schedule.
        /// </summary>
        /// <param name="scheduleSerialized">The schedule serialized.</param>
        /// <returns></returns>
        [OperationContract]
        bool SetSchedule(String scheduleSerialized);

        /// <summary>
        /// Sets the AV state of VM.
        /// </summary>
        /// <param name="vmId">The VM id.</param>
        /// <param name="newState">if set to <c>true</c> [new state].</param>
        /// <returns></returns>
        [OperationContract]
        bool SetVMAVState(Guid vmId, bool newState);

        /// <summary>
        /// Sets the VM monitoring state.
        /// </summary>
        /// <param name="vmId">The VM id.</param>
        /// <param name="newState">if set to <c>true</c> [new state].</param>
        /// <returns></returns>
        [OperationContract]
        bool SetVMMonitoringState(Guid vmId, bool newState);

        /// <summary>
        /// Sets the VM settings.
        /// </summary>
        /// <param name="vmId">The updated VM id.</param>
        /// <param name="settings">The updated settings.</param>
        [OperationContract]
        bool SetVMSettings(Guid vmId, VMSettings settings);

        /// <summary>
        /// Gets the AV log.
        /// </summary>
        /// <param name="targetId">Id of target.</param>
        /// <returns>VM AV log</returns>
        [OperationContract]
        AVLogRecord GetAVLog(Guid targetId);
    }
}
