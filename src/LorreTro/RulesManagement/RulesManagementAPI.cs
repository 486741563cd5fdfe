using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using LorreTro.CommonHelpers;
using LorreTro.CommonHelpers.CommonData;
using LorreTro.CommonHelpers.CommonNames;
using LorreTro.Stubs;

namespace LorreTro.RulesManagement
{
    /// <summary>
    /// Keeps the rules, VM states, VM settings and schedules in RulesManagement.xml beside this
    /// assembly, and hands work to the filter driver and the anti-malware agent. One lock guards the
    /// store and both parts, as WCF calls arrive on several threads.
    /// </summary>
    public static class RulesManagementAPI
    {
        /// <summary>
        /// The scan states with whose names the anti-malware agent answers.
        /// </summary>
        public enum VFAVState
        {
            /// <summary>No scan runs.</summary>
            Stopped,
            /// <summary>A scan runs.</summary>
            Running,
            /// <summary>A scan is paused.</summary>
            Paused
        }

        /// <summary>
        /// What RulesManagement.xml holds.
        /// </summary>
        [DataContract]
        private class Store
        {
            [DataMember]
            public List<Rule> Rules = new List<Rule>();

            [DataMember]
            public Dictionary<Guid, VMState> States = new Dictionary<Guid, VMState>();

            [DataMember]
            public Dictionary<Guid, VMSettings> Settings = new Dictionary<Guid, VMSettings>();

            [DataMember]
            public List<Schedule> Schedules = new List<Schedule>();
        }

        private static readonly object sync = new object();
        private static readonly string directory = Path.GetDirectoryName(typeof(RulesManagementAPI).Assembly.Location);
        private static readonly string storePath = Path.Combine(directory, "RulesManagement.xml");
        private static readonly string configurationPath = Path.Combine(directory, "Configuration.xml");
        private static readonly DataContractSerializer serializer = new DataContractSerializer(typeof(Store));
        private static Store store;

        /// <summary>
        /// Gets the store, loading it at first use. Called under the lock.
        /// </summary>
        private static Store Data
        {
            get
            {
                if (store == null)
                {
                    store = new Store();
                    if (File.Exists(storePath))
                    {
                        using (FileStream stream = File.OpenRead(storePath))
                        {
                            store = (Store)serializer.ReadObject(stream);
                        }
                    }
                }
                return store;
            }
        }

        /// <summary>
        /// Writes the store to its file. Called under the lock.
        /// </summary>
        private static void Save()
        {
            using (FileStream stream = File.Create(storePath))
            {
                serializer.WriteObject(stream, store);
            }
        }

        /// <summary>
        /// Hands the rules of a VM, ordered by priority, to the filter driver. Called under the lock.
        /// </summary>
        /// <param name="vmId">The VM id.</param>
        private static void Apply(Guid vmId)
        {
            FilterDriver.ApplyRules(vmId, Data.Rules.Where(o => o.VMId == vmId).OrderBy(o => o.Priority));
        }

        /// <summary>
        /// Gets the rules.
        /// </summary>
        /// <param name="vmId">The VM id; Guid.Empty for any VM.</param>
        /// <param name="ruleId">The rule id; Guid.Empty for any rule.</param>
        /// <returns>The rules that match both.</returns>
        public static List<Rule> GetRules(Guid vmId, Guid ruleId)
        {
            lock (sync)
            {
                return Data.Rules.Where(o => (vmId == Guid.Empty || o.VMId == vmId) &&
                                             (ruleId == Guid.Empty || o.Id == ruleId)).ToList();
            }
        }

        /// <summary>
        /// Adds a rule.
        /// </summary>
        /// <exception cref="ArgumentException">A rule with this id is already stored.</exception>
        public static void AddRule(RuleTypeName ruleType, Guid vmId, Guid ruleId, string name, string description,
                                   TrafficDirection direction, RuleAction action, ProtocolName protocol,
                                   IEnumerable<Port> localPorts, IEnumerable<Port> remotePorts,
                                   IEnumerable<IPAddressEndpoint> ipAddresses, IEnumerable<Guid> remoteVMIds,
                                   IEnumerable<MACAddressEndpoint> macAddresses, int priority, bool applyNow)
        {
            lock (sync)
            {
                if (Data.Rules.Any(o => o.Id == ruleId))
                {
                    throw new ArgumentException("A rule with this id already exists", "ruleId");
                }
                Data.Rules.Add(new Rule
                    {
                        Id = ruleId,
                        VMId = vmId,
                        RuleType = ruleType,
                        Name = name,
                        Description = description,
                        Direction = direction,
                        Action = action,
                        Protocol = protocol,
                        LocalPorts = (localPorts ?? new Port[0]).ToList(),
                        RemotePorts = (remotePorts ?? new Port[0]).ToList(),
                        IPAddresses = (ipAddresses ?? new IPAddressEndpoint[0]).ToList(),
                        RemoteVMIds = (remoteVMIds ?? new Guid[0]).ToList(),
                        MACAddresses = (macAddresses ?? new MACAddressEndpoint[0]).ToList(),
                        Priority = priority
                    });
                Save();
                if (applyNow)
                {
                    Apply(vmId);
                }
            }
        }

        /// <summary>
        /// Changes a rule. A null argument keeps the current value; the priority is always set.
        /// </summary>
        /// <exception cref="ArgumentException">No rule has this id.</exception>
        public static void ChangeRule(Guid ruleId, string name, string description, TrafficDirection? direction,
                                      RuleAction? action, ProtocolName? protocol, IEnumerable<Port> localPorts,
                                      IEnumerable<Port> remotePorts, IEnumerable<IPAddressEndpoint> ipAddresses,
                                      IEnumerable<Guid> remoteVMIds, IEnumerable<MACAddressEndpoint> macAddresses,
                                      int priority, bool applyNow)
        {
            lock (sync)
            {
                Rule rule = Data.Rules.FirstOrDefault(o => o.Id == ruleId);
                if (rule == null)
                {
                    throw new ArgumentException("No rule has this id", "ruleId");
                }
                rule.Name = name ?? rule.Name;
                rule.Description = description ?? rule.Description;
                rule.Direction = direction ?? rule.Direction;
                rule.Action = action ?? rule.Action;
                rule.Protocol = protocol ?? rule.Protocol;
                rule.LocalPorts = localPorts == null ? rule.LocalPorts : localPorts.ToList();
                rule.RemotePorts = remotePorts == null ? rule.RemotePorts : remotePorts.ToList();
                rule.IPAddresses = ipAddresses == null ? rule.IPAddresses : ipAddresses.ToList();
                rule.RemoteVMIds = remoteVMIds == null ? rule.RemoteVMIds : remoteVMIds.ToList();
                rule.MACAddresses = macAddresses == null ? rule.MACAddresses : macAddresses.ToList();
                rule.Priority = priority;
                Save();
                if (applyNow)
                {
                    Apply(rule.VMId);
                }
            }
        }

        /// <summary>
        /// Removes a rule.
        /// </summary>
        /// <param name="ruleId">The rule id.</param>
        /// <param name="applyNow">If true, the rules left to the VM reach the filter driver now.</param>
        /// <returns>True when the rule was removed; false when no rule has this id.</returns>
        public static bool RemoveRule(Guid ruleId, bool applyNow)
        {
            lock (sync)
            {
                Rule rule = Data.Rules.FirstOrDefault(o => o.Id == ruleId);
                if (rule == null)
                {
                    return false;
                }
                Data.Rules.Remove(rule);
                Save();
                if (applyNow)
                {
                    Apply(rule.VMId);
                }
                return true;
            }
        }

        /// <summary>
        /// Gets the events of the filter driver.
        /// </summary>
        /// <param name="vmId">The VM id; Guid.Empty for every event.</param>
        /// <returns>The events, oldest first.</returns>
        public static List<VFWEvent> GetLogEvents(Guid vmId)
        {
            lock (sync)
            {
                return FilterDriver.GetEvents(vmId);
            }
        }

        /// <summary>
        /// Gets the state of a VM.
        /// </summary>
        /// <param name="vmId">The VM id.</param>
        /// <returns>The stored state, or one with no state set.</returns>
        public static VMState GetVMState(Guid vmId)
        {
            lock (sync)
            {
                VMState state;
                return Data.States.TryGetValue(vmId, out state) ? state : new VMState { VMId = vmId };
            }
        }

        /// <summary>
        /// Gets the stored states.
        /// </summary>
        /// <param name="vmId">The VM id; <see cref="Constant.AllMachinesId"/> for every VM.</param>
        /// <returns>The states keyed by VM id.</returns>
        public static Dictionary<Guid, VMState> GetVMStates(Guid vmId)
        {
            lock (sync)
            {
                return Data.States.Where(o => vmId == Constant.AllMachinesId || o.Key == vmId)
                           .ToDictionary(o => o.Key, o => o.Value);
            }
        }

        /// <summary>
        /// Sets or clears a state of a VM.
        /// </summary>
        /// <param name="vmId">The VM id.</param>
        /// <param name="newState">True to set the state, false to clear it.</param>
        /// <param name="state">The state.</param>
        public static void SetState(Guid vmId, bool newState, VMStates state)
        {
            lock (sync)
            {
                VMState vmState = GetVMState(vmId);
                vmState.States = newState ? vmState.States | state : vmState.States & ~state;
                Data.States[vmId] = vmState;
                Save();
            }
        }

        /// <summary>
        /// Gets the settings of a VM.
        /// </summary>
        /// <param name="vmId">The VM id.</param>
        /// <returns>The settings as last set, or empty settings.</returns>
        public static VMSettings GetVMSetting(Guid vmId)
        {
            lock (sync)
            {
                VMSettings settings;
                return Data.Settings.TryGetValue(vmId, out settings)
                           ? settings
                           : new VMSettings { VMId = vmId, Parameters = new Dictionary<string, string>() };
            }
        }

        /// <summary>
        /// Sets the settings of a VM.
        /// </summary>
        /// <param name="vmId">The VM id.</param>
        /// <param name="settings">The settings.</param>
        public static void SetVMSettings(Guid vmId, VMSettings settings)
        {
            lock (sync)
            {
                settings.VMId = vmId;
                Data.Settings[vmId] = settings;
                Save();
            }
        }

        /// <summary>
        /// Gets a service parameter from Configuration.xml.
        /// </summary>
        /// <param name="name">Name of the parameter.</param>
        /// <returns>The value, or null where the file has no such parameter.</returns>
        public static string GetServiceParameter(string name)
        {
            lock (sync)
            {
                return ConfigHelper.GetSecurityManagerConfiguration(configurationPath)[name];
            }
        }

        /// <summary>
        /// Writes service parameters into Configuration.xml.
        /// </summary>
        /// <param name="parameters">The parameters by name.</param>
        /// <returns>False when the file can't be written.</returns>
        public static bool SetServiceParameters(Dictionary<string, string> parameters)
        {
            lock (sync)
            {
                SecurityManagerConfiguration configuration = ConfigHelper.GetSecurityManagerConfiguration(configurationPath);
                foreach (KeyValuePair<string, string> parameter in parameters)
                {
                    configuration[parameter.Key] = parameter.Value;
                }
                try
                {
                    configuration.Save(configurationPath);
                }
                catch (IOException)
                {
                    return false;
                }
                catch (UnauthorizedAccessException)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Tells the filter driver that the global settings changed.
        /// </summary>
        public static void SendGlobalSettingsChangedNotification()
        {
            lock (sync)
            {
                FilterDriver.NotifyGlobalSettingsChanged();
            }
        }

        /// <summary>
        /// Gets the schedules.
        /// </summary>
        /// <param name="vmId">The VM id; Guid.Empty for every VM.</param>
        /// <returns>The schedules.</returns>
        public static List<Schedule> GetSchedules(Guid vmId)
        {
            lock (sync)
            {
                return Data.Schedules.Where(o => vmId == Guid.Empty || o.VMId == vmId).ToList();
            }
        }

        /// <summary>
        /// Adds a schedule, or replaces the one with its id.
        /// </summary>
        /// <param name="schedule">The schedule.</param>
        public static void SetSchedule(Schedule schedule)
        {
            lock (sync)
            {
                Data.Schedules.RemoveAll(o => o.Id == schedule.Id);
                Data.Schedules.Add(schedule);
                Save();
            }
        }

        /// <summary>
        /// Removes a schedule.
        /// </summary>
        /// <param name="scheduleId">The schedule id.</param>
        public static void RemoveSchedules(Guid scheduleId)
        {
            lock (sync)
            {
                Data.Schedules.RemoveAll(o => o.Id == scheduleId);
                Save();
            }
        }

        /// <summary>
        /// Sends an anti-malware command to the agent on a VM.
        /// </summary>
        /// <param name="vmId">The VM id.</param>
        /// <param name="command">The command.</param>
        /// <param name="args">The scan options.</param>
        /// <returns>The name of a <see cref="VFAVState"/>, or null where the agent gives no answer.</returns>
        public static string PerformAVAction(Guid vmId, string command, string[] args)
        {
            lock (sync)
            {
                return AntiMalwareAgent.Execute(vmId, command, args);
            }
        }

        /// <summary>
        /// Sends an anti-malware command to the agent on the Hyper-V host.
        /// </summary>
        /// <param name="hostId">The host id.</param>
        /// <param name="command">The command.</param>
        /// <param name="args">The scan options.</param>
        /// <returns>The name of a <see cref="VFAVState"/>, or null where the agent gives no answer.</returns>
        public static string PerformHostAVAction(Guid hostId, string command, string[] args)
        {
            lock (sync)
            {
                return AntiMalwareAgent.Execute(hostId, command, args);
            }
        }

        /// <summary>
        /// Gets the anti-malware log records of a VM or host.
        /// </summary>
        /// <param name="targetId">The id of the VM or host.</param>
        /// <returns>The records, oldest first.</returns>
        public static List<AVLogRecord> GetAVLogRecord(Guid targetId)
        {
            lock (sync)
            {
                return AntiMalwareAgent.GetLog(targetId);
            }
        }
    }
}
