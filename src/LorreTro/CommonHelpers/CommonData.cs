using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using LorreTro.CommonHelpers.CommonNames;

namespace LorreTro.CommonHelpers.CommonData
{
    /// <summary>
    /// A firewall rule of a VM.
    /// </summary>
    [DataContract]
    public class Rule
    {
        /// <summary>Gets or sets the rule id.</summary>
        [DataMember]
        public Guid Id { get; set; }

        /// <summary>Gets or sets the id of the VM the rule belongs to.</summary>
        [DataMember]
        public Guid VMId { get; set; }

        /// <summary>Gets or sets the kind of traffic the rule applies to.</summary>
        [DataMember]
        public RuleTypeName RuleType { get; set; }

        /// <summary>Gets or sets the name of the rule.</summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>Gets or sets the description of the rule.</summary>
        [DataMember]
        public string Description { get; set; }

        /// <summary>Gets or sets what the rule does with the traffic it matches.</summary>
        [DataMember]
        public RuleAction Action { get; set; }

        /// <summary>Gets or sets the direction of the traffic.</summary>
        [DataMember]
        public TrafficDirection Direction { get; set; }

        /// <summary>Gets or sets the protocol.</summary>
        [DataMember]
        public ProtocolName Protocol { get; set; }

        /// <summary>Gets or sets the local ports.</summary>
        [DataMember]
        public List<Port> LocalPorts { get; set; }

        /// <summary>Gets or sets the remote ports.</summary>
        [DataMember]
        public List<Port> RemotePorts { get; set; }

        /// <summary>Gets or sets the IP addresses.</summary>
        [DataMember]
        public List<IPAddressEndpoint> IPAddresses { get; set; }

        /// <summary>Gets or sets the ids of the remote VMs.</summary>
        [DataMember]
        public List<Guid> RemoteVMIds { get; set; }

        /// <summary>Gets or sets the MAC addresses.</summary>
        [DataMember]
        public List<MACAddressEndpoint> MACAddresses { get; set; }

        /// <summary>Gets or sets the priority; rules are applied in its order.</summary>
        [DataMember]
        public int Priority { get; set; }
    }

    /// <summary>
    /// An IP address a rule applies to.
    /// </summary>
    [DataContract]
    public class IPAddressEndpoint
    {
        /// <summary>Gets or sets the address.</summary>
        [DataMember]
        public string Address { get; set; }
    }

    /// <summary>
    /// A MAC address a rule applies to.
    /// </summary>
    [DataContract]
    public class MACAddressEndpoint
    {
        /// <summary>Gets or sets the address.</summary>
        [DataMember]
        public string Address { get; set; }
    }

    /// <summary>
    /// A port a rule applies to.
    /// </summary>
    [DataContract]
    public class Port
    {
        /// <summary>Gets or sets the port number.</summary>
        [DataMember]
        public int Number { get; set; }
    }

    /// <summary>
    /// An event of the filtering log.
    /// </summary>
    [DataContract]
    public class VFWEvent
    {
        /// <summary>Gets or sets the time of the event.</summary>
        [DataMember]
        public DateTime Time { get; set; }

        /// <summary>Gets or sets the VM id; empty for an event of no single VM.</summary>
        [DataMember]
        public Guid VMId { get; set; }

        /// <summary>Gets or sets the rule id.</summary>
        [DataMember]
        public Guid RuleId { get; set; }

        /// <summary>Gets or sets the message.</summary>
        [DataMember]
        public string Message { get; set; }
    }

    /// <summary>
    /// The protection states of a VM.
    /// </summary>
    [DataContract]
    public class VMState
    {
        /// <summary>Gets or sets the VM id.</summary>
        [DataMember]
        public Guid VMId { get; set; }

        /// <summary>Gets or sets the states that are set.</summary>
        [DataMember]
        public VMStates States { get; set; }
    }

    /// <summary>
    /// The settings of a VM.
    /// </summary>
    [DataContract]
    public class VMSettings
    {
        /// <summary>Gets or sets the VM id.</summary>
        [DataMember]
        public Guid VMId { get; set; }

        /// <summary>Gets or sets the settings as name/value pairs.</summary>
        [DataMember]
        public Dictionary<string, string> Parameters { get; set; }
    }

    /// <summary>
    /// A record of the anti-malware log.
    /// </summary>
    [DataContract]
    public class AVLogRecord
    {
        /// <summary>Gets or sets the time of the record.</summary>
        [DataMember]
        public DateTime Time { get; set; }

        /// <summary>Gets or sets the id of the VM or host.</summary>
        [DataMember]
        public Guid VMId { get; set; }

        /// <summary>Gets or sets the text of the record.</summary>
        [DataMember]
        public string RecordBody { get; set; }
    }

    /// <summary>
    /// A scheduled anti-malware command.
    /// </summary>
    [DataContract]
    public class Schedule
    {
        private static readonly DataContractSerializer Serializer = new DataContractSerializer(typeof(Schedule));

        /// <summary>Gets or sets the schedule id.</summary>
        [DataMember]
        public Guid Id { get; set; }

        /// <summary>Gets or sets the VM id.</summary>
        [DataMember]
        public Guid VMId { get; set; }

        /// <summary>Gets or sets the time at which the command is pushed.</summary>
        [DataMember]
        public DateTime StartTime { get; set; }

        /// <summary>Gets or sets the anti-malware command.</summary>
        [DataMember]
        public string Command { get; set; }

        /// <summary>
        /// Packs the schedule into a string.
        /// </summary>
        /// <returns>The XML of the schedule.</returns>
        public string Pack()
        {
            using (var writer = new StringWriter())
            {
                using (var xmlWriter = XmlWriter.Create(writer))
                {
                    Serializer.WriteObject(xmlWriter, this);
                }
                return writer.ToString();
            }
        }

        /// <summary>
        /// Unpacks a schedule from a string made by <see cref="Pack"/>.
        /// </summary>
        /// <param name="packed">The packed schedule.</param>
        /// <returns>The schedule.</returns>
        /// <exception cref="SerializationException">The string is not a packed schedule.</exception>
        public static Schedule Unpack(string packed)
        {
            using (var reader = XmlReader.Create(new StringReader(packed)))
            {
                return (Schedule)Serializer.ReadObject(reader);
            }
        }
    }
}
