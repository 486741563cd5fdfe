/*
 * Exercises the security manager service end to end through a WCF client taken from a shared
 * HostFixture, so every test talks to the same host and the same stored data. Each test gets its
 * own random vmId, which keeps one test's rules, log entries, states, settings and schedules apart
 * from another's even though the store is shared. The AddIPRule helper builds one fully populated
 * TCP deny rule. The tests then read results back through the getters, compare the filtering log,
 * and expect bad input to come back as a FaultException carrying ExceptionDetail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using LorreTro.CommonHelpers.CommonData;
using LorreTro.CommonHelpers.CommonNames;
using LorreTro.VirtualFirewall.vFWWCFLibrary;
using Xunit;

namespace LorreTro.Tests
{
    /// <summary>
    /// Each operation of the service, called over WCF on the host started as the README starts it.
    /// </summary>
    public class SecurityManagerServiceTests : IClassFixture<HostFixture>
    {
        private readonly HostFixture host;
        /// <summary>
        /// xUnit builds a new class instance for each test, so this id is fresh per test while the
        /// fixture and its data are shared across them.
        /// </summary>
        private readonly Guid vmId = Guid.NewGuid();

        /// <summary>
        /// Initializes a new instance of the <see cref="SecurityManagerServiceTests"/> class.
        /// </summary>
        public SecurityManagerServiceTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// The fixture is read on every access, so after host.Restart the tests use whatever client
        /// the fixture holds at that moment.
        /// </summary>
        private ISecurityManagerService Client
        {
            get { return host.Client; }
        }

        /// <summary>
        /// Every list holds exactly one element (local port 80, remote port 8080, one IP, one MAC,
        /// one random remote VM id), so callers can check each field survives the round trip. The
        /// caller generates the id and returns it, because the tests expect the service to store
        /// the rule under that id.
        /// </summary>
        private Guid AddIPRule(string name, bool applyNow)
        {
            Guid ruleId = Guid.NewGuid();
            Client.AddIPRule(vmId, ruleId, name, "web", RuleAction.Deny, TrafficDirection.Inbound, ProtocolName.TCP,
                             new[] { new IPAddressEndpoint { Address = "127.0.0.1" } }, new[] { Guid.NewGuid() },
                             new[] { new MACAddressEndpoint { Address = "00-15-5D-00-00-01" } },
                             new[] { new Port { Number = 80 } }, new[] { new Port { Number = 8080 } }, applyNow);
            return ruleId;
        }

        [Fact]
        public void Host_OpensConfiguredAddress_AndAnswers()
        {
            // Both the port and the path are fixed here, so a change to the host's configured
            // address fails this assertion first.
            Assert.Equal("http://localhost:8733/SecurityManagerService/", host.Address);
            Assert.NotNull(Client.GetAllVMStates());
        }

        [Fact]
        public void GetVMRules_ReturnsTheVMsRulesAsStored_AndGetVMRuleOneById()
        {
            Guid ruleId = AddIPRule("http", false);
            // This ARP rule belongs to a different random VM. The Single assertion below therefore
            // shows GetVMRules returns only rules for the given VM id.
            Client.AddARPRule(Guid.NewGuid(), Guid.NewGuid(), "other VM", null, RuleAction.Allow, TrafficDirection.Both,
                              null, null, null, false);

            Rule rule = Assert.Single(Client.GetVMRules(vmId));
            Assert.Equal(ruleId, rule.Id);
            Assert.Equal("http", rule.Name);
            Assert.Equal(80, rule.LocalPorts.Single().Number);
            Assert.Equal(8080, rule.RemotePorts.Single().Number);
            Assert.Equal("127.0.0.1", rule.IPAddresses.Single().Address);
            Assert.Equal("00-15-5D-00-00-01", rule.MACAddresses.Single().Address);
            Assert.Single(rule.RemoteVMIds);
            Assert.Equal(ruleId, Client.GetVMRule(ruleId).Id);
            // An unknown id yields null rather than a fault.
            Assert.Null(Client.GetVMRule(Guid.NewGuid()));
        }

        [Fact]
        public void AddRules_StoreTheirType_AndApplyNowSendsTheVMsRulesToTheDriver()
        {
            Guid arpId = Guid.NewGuid();
            Guid broadcastId = Guid.NewGuid();
            Client.AddARPRule(vmId, arpId, "arp", null, RuleAction.Allow, TrafficDirection.Both, null, null, null, false);
            Client.AddBroadcastRule(vmId, broadcastId, "broadcast", null, RuleAction.Deny, TrafficDirection.Outbound,
                                    null, null, null, false);
            // Rules added with applyNow false write nothing to the log. The one apply below then
            // logs an event for each of the VM's three rules, including the two added earlier. The
            // ids are sorted before comparing because their log order is not asserted.
            Assert.Empty(Client.GetFilteringLog(vmId));

            Guid ipId = AddIPRule("ip", true);

            Rule arp = Client.GetVMRule(arpId);
            Assert.Equal(RuleTypeName.ARP, arp.RuleType);
            // Neither add call passes a protocol, yet ARP rules are expected as Undefined and
            // broadcast rules as UDP.
            Assert.Equal(ProtocolName.Undefined, arp.Protocol);
            Assert.Empty(arp.LocalPorts);
            Rule broadcast = Client.GetVMRule(broadcastId);
            Assert.Equal(RuleTypeName.Broadcast, broadcast.RuleType);
            Assert.Equal(ProtocolName.UDP, broadcast.Protocol);
            Assert.Empty(broadcast.RemotePorts);
            Rule ip = Client.GetVMRule(ipId);
            Assert.Equal(RuleTypeName.IP, ip.RuleType);
            // A new rule added without a priority starts at 0.
            Assert.Equal(0, ip.Priority);
            Assert.Equal(new[] { arpId, broadcastId, ipId }.OrderBy(o => o),
                         Client.GetFilteringLog(vmId).Select(o => o.RuleId).OrderBy(o => o));
            // Reusing an existing id faults, even when the new rule is of a different type.
            Assert.Throws<FaultException<ExceptionDetail>>(() => Client.AddARPRule(
                vmId, ipId, "same id", null, RuleAction.Allow, TrafficDirection.Both, null, null, null, false));
        }

        [Fact]
        public void ChangeRule_ChangesGivenFields_KeepsNullOnes_AndAppliesByPriority()
        {
            Guid firstId = AddIPRule("first", false);
            Guid secondId = AddIPRule("second", false);

            // Null arguments keep the stored value. Here only the name, action and remote ports
            // change. Priority -1 sorts this rule ahead of the first one, which stays at 0, so the
            // log lists secondId before firstId.
            Client.ChangeRule(secondId, "renamed", null, RuleAction.Allow, null, null, null, null, null, null,
                              new[] { new Port { Number = 443 } }, -1, true);

            Rule rule = Client.GetVMRule(secondId);
            Assert.Equal("renamed", rule.Name);
            Assert.Equal("web", rule.Description);
            Assert.Equal(RuleAction.Allow, rule.Action);
            Assert.Equal(TrafficDirection.Inbound, rule.Direction);
            Assert.Equal(ProtocolName.TCP, rule.Protocol);
            Assert.Equal(80, rule.LocalPorts.Single().Number);
            Assert.Equal(443, rule.RemotePorts.Single().Number);
            Assert.Equal(-1, rule.Priority);
            Assert.Equal(new[] { secondId, firstId }, Client.GetFilteringLog(vmId).Select(o => o.RuleId));
            Assert.Throws<FaultException<ExceptionDetail>>(() => Client.ChangeRule(
                Guid.NewGuid(), "none", null, null, null, null, null, null, null, null, null, 0, false));
        }

        [Fact]
        public void RemoveRule_RemovesIt_AndIsFalseForAnUnknownId()
        {
            Guid ruleId = AddIPRule("gone", true);

            // A second removal of the same id returns false instead of faulting.
            Assert.True(Client.RemoveRule(ruleId, true));
            Assert.Null(Client.GetVMRule(ruleId));
            Assert.False(Client.RemoveRule(ruleId, true));
        }

        [Fact]
        public void GetFilteringLogWithFilter_GivesTheNewestEventsSinceStartDate()
        {
            AddIPRule("one", true);
            AddIPRule("two", true);
            AddIPRule("three", true);

            List<VFWEvent> log = Client.GetFilteringLog(vmId).ToList();
            // Each applyNow logs every rule the VM holds at that moment: 1 + 2 + 3 = 6 events.
            Assert.Equal(6, log.Count);
            Assert.All(log, o => Assert.Equal(vmId, o.VMId));
            // The start is log[0].Time and the count is 2. The expected result is the two latest
            // times, newest first, so the filter orders descending and caps at the count.
            List<VFWEvent> newest = Client.GetFilteringLogWithFilter(vmId, log[0].Time, 2).ToList();
            Assert.Equal(log.Select(o => o.Time).OrderByDescending(o => o).Take(2), newest.Select(o => o.Time));
            // A count of -1 returns all six events. Starting one tick past log[5].Time returns
            // nothing, which relies on GetFilteringLog listing events oldest first.
            Assert.Equal(6, Client.GetFilteringLogWithFilter(vmId, DateTime.MinValue, -1).Count());
            Assert.Empty(Client.GetFilteringLogWithFilter(vmId, log[5].Time.AddTicks(1), -1));
        }

        [Fact]
        public void VMStates_ReadBackAsSet_ForOneAndForAll()
        {
            // States combine as flags: monitoring sets Enabled and AV sets AVEnabled. Clearing
            // monitoring later leaves AVEnabled in place.
            Assert.Equal(VMStates.None, Client.GetVMState(vmId).States);

            Client.SetVMMonitoringState(vmId, true);
            Client.SetVMAVState(vmId, true);
            Assert.Equal(VMStates.Enabled | VMStates.AVEnabled, Client.GetVMState(vmId).States);

            Client.SetVMMonitoringState(vmId, false);
            Assert.Equal(VMStates.AVEnabled, Client.GetVMState(vmId).States);
            Assert.Equal(VMStates.AVEnabled, Client.GetAllVMStates()[vmId].States);
        }

        [Fact]
        public void VMSettings_ReadBackAsSet()
        {
            // A VM with no stored settings still returns an object with an empty dictionary, not
            // null.
            Assert.Empty(Client.GetVMSettings(vmId).Parameters);

            Client.SetVMSettings(vmId, new VMSettings { Parameters = new Dictionary<string, string> { { "Memory", "2048" } } });

            VMSettings settings = Client.GetVMSettings(vmId);
            Assert.Equal(vmId, settings.VMId);
            Assert.Equal("2048", settings.Parameters["Memory"]);
        }

        [Fact]
        public void ConfigParameter_IsWrittenToConfigurationXml_AndApplyNowNotifiesTheDriver()
        {
            // A random value keeps a value left over from an earlier run from passing the test.
            string value = Guid.NewGuid().ToString();

            Assert.True(Client.SetConfigParameter("TestParameter", value, true));

            Assert.Equal(value, Client.GetConfigParameter("TestParameter"));
            // The file is read straight from disk in the fixture's directory. The value must
            // therefore already be in Configuration.xml, as a root child element named after the
            // parameter, by the time the call returns.
            Assert.Equal(value, XDocument.Load(Path.Combine(HostFixture.Directory, "Configuration.xml")).Root.Element("TestParameter").Value);
            // Global changes are logged under Guid.Empty, with the newest entry last.
            Assert.Equal("Global settings changed", Client.GetFilteringLog(Guid.Empty).Last().Message);
            Assert.Null(Client.GetConfigParameter("NoSuchParameter"));
        }

        [Fact]
        public void PushAVCommand_ReachesTheAgentOnTheVMOrHost_AndRefusesAnEmptyId()
        {
            Assert.Equal("Anti-Malware Scan is running.", Client.PushAVCommand(vmId, false, "Start"));
            Assert.Equal("Anti-Malware Scan is paused.", Client.PushAVCommand(vmId, false, "Pause"));
            Assert.Equal("Anti-Malware Scan is not running", Client.PushAVCommand(vmId, false, "Stop"));
            // The replies must match these strings exactly. An unanswered command comes back as a
            // time-out message, not a fault.
            Assert.Equal("Failed to perform operation. Time-out expired.", Client.PushAVCommand(vmId, false, "Reboot"));
            // With the flag set to true, a random id still gets a reply.
            Assert.Equal("Anti-Malware Scan is running.", Client.PushAVCommand(Guid.NewGuid(), true, "Start"));
            var fault = Assert.Throws<FaultException<ExceptionDetail>>(() => Client.PushAVCommand(Guid.Empty, false, "Start"));
            Assert.Equal("VMId or HVId required to process command", fault.Message);
        }

        [Fact]
        public void GetAVLog_GivesTheLastRecordWithTheScanOptions_OrLogIsEmpty()
        {
            // Before any command runs, the body is this literal text.
            Assert.Equal("Log is empty", Client.GetAVLog(vmId).RecordBody);

            Client.PushAVCommand(vmId, false, "Start");
            // The body joins the command, the state, the extension list and the RemoveSnapshot
            // setting.
            Assert.Equal("Start: Running; extensions 'exe;dll;sys', RemoveSnapshot True", Client.GetAVLog(vmId).RecordBody);

            // Setting ScanAll to True empties the extension list in the record. The finally block
            // sets it back to False, because the configuration is shared and later tests expect
            // the default extensions.
            Client.SetConfigParameter("ScanAll", "True", false);
            try
            {
                Client.PushAVCommand(vmId, false, "Status");
                AVLogRecord record = Client.GetAVLog(vmId);
                Assert.Equal(vmId, record.VMId);
                Assert.Equal("Status: Running; extensions '', RemoveSnapshot True", record.RecordBody);
            }
            finally
            {
                Client.SetConfigParameter("ScanAll", "False", false);
            }
        }

        [Fact]
        public void Schedules_AreStoredListedAndRemoved_AndAMalformedOneIsRefused()
        {
            // Schedules travel as the string Pack produces and are rebuilt with Unpack. A string
            // that cannot be unpacked faults.
            var schedule = new Schedule { Id = Guid.NewGuid(), VMId = vmId, StartTime = DateTime.Today, Command = "Start" };

            Assert.True(Client.SetSchedule(schedule.Pack()));
            Schedule stored = Schedule.Unpack(Assert.Single(Client.GetSchedules(vmId)));
            Assert.Equal(schedule.Id, stored.Id);
            Assert.Equal("Start", stored.Command);

            Assert.True(Client.RemoveSchedule(schedule.Id));
            Assert.Empty(Client.GetSchedules(vmId));
            Assert.Throws<FaultException<ExceptionDetail>>(() => Client.SetSchedule("not a schedule"));
        }

        [Fact]
        public void StoredData_OutlivesARestartOfTheHost()
        {
            // One item of each kind is written before the restart and read after it, so each must
            // be persisted rather than held only in the host's memory.
            Guid ruleId = AddIPRule("kept", false);
            Client.SetVMAVState(vmId, true);
            Client.SetVMSettings(vmId, new VMSettings { Parameters = new Dictionary<string, string> { { "Cores", "2" } } });
            Client.SetSchedule(new Schedule { Id = Guid.NewGuid(), VMId = vmId, Command = "Start" }.Pack());

            host.Restart();

            Assert.Equal("kept", Client.GetVMRule(ruleId).Name);
            Assert.Equal(VMStates.AVEnabled, Client.GetVMState(vmId).States);
            Assert.Equal("2", Client.GetVMSettings(vmId).Parameters["Cores"]);
            Assert.Single(Client.GetSchedules(vmId));
        }
    }
}
