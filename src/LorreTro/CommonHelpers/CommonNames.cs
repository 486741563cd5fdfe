using System;

namespace LorreTro.CommonHelpers.CommonNames
{
    /// <summary>
    /// The kind of traffic a rule applies to.
    /// </summary>
    public enum RuleTypeName
    {
        /// <summary>ARP traffic.</summary>
        ARP,
        /// <summary>IP traffic.</summary>
        IP,
        /// <summary>Broadcast traffic.</summary>
        Broadcast
    }

    /// <summary>
    /// The protocol a rule applies to.
    /// </summary>
    public enum ProtocolName
    {
        /// <summary>No protocol, as for ARP rules.</summary>
        Undefined,
        /// <summary>TCP.</summary>
        TCP,
        /// <summary>UDP.</summary>
        UDP,
        /// <summary>ICMP.</summary>
        ICMP
    }

    /// <summary>
    /// What a rule does with the traffic it matches.
    /// </summary>
    public enum RuleAction
    {
        /// <summary>The traffic passes.</summary>
        Allow,
        /// <summary>The traffic is dropped.</summary>
        Deny
    }

    /// <summary>
    /// The direction of the traffic a rule applies to.
    /// </summary>
    public enum TrafficDirection
    {
        /// <summary>Traffic to the VM.</summary>
        Inbound,
        /// <summary>Traffic from the VM.</summary>
        Outbound,
        /// <summary>Traffic both ways.</summary>
        Both
    }

    /// <summary>
    /// The protection states of a VM.
    /// </summary>
    [Flags]
    public enum VMStates
    {
        /// <summary>No state is set.</summary>
        None = 0,
        /// <summary>The VM is monitored.</summary>
        Enabled = 1,
        /// <summary>The anti-malware protection of the VM is on.</summary>
        AVEnabled = 2
    }
}
