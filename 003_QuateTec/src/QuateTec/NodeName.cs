/*
 * Names SNMP MIB nodes as one flat list of 310 members, grouped by comments into node, scalar,
 * table, entry, column, trap and group blocks. No member has an explicit value, so each number is
 * its position: iso is 0, sysDescr 43, ifTable 154 and usmMIBBasicGroup 309. Names keep the MIB
 * descriptors' spelling and case. Inserting or reordering a member anywhere but the end shifts the
 * value of every member after it.
 */
namespace QuateTec
{
    /// <summary>
    /// Node name.
    /// </summary>
    public enum NodeName
    {
        /*
         * Iso nodes.
         */
        iso,
        /// <summary>
        /// Numbers count list position only: org is 1 and dod 2, unrelated to the arcs of the
        /// object identifiers these nodes name.
        /// </summary>
        org,
        dod,
        internet,
        directory,
        mgmt,
        experimental,
        /// <summary>
        /// The @ lets the keyword private serve as a member name; its text form, as from ToString
        /// or Enum.Parse, is private without the @. Its value is 7.
        /// </summary>
        @private,
        enterprises,
        /*
         * Mib Ii nodes.
         */
        mib_2,
        /// <summary>
        /// system is 10; the block under the Mib Ii heading runs from mib_2 at 9 to snmp at 19,
        /// eleven members.
        /// </summary>
        system,
        interfaces,
        at,
        ip,
        icmp,
        tcp,
        udp,
        egp,
        transmission,
        snmp,
        /*
         * Experimental Mib nodes.
         */
        snmpV2,
        /// <summary>
        /// snmpV2 is 20 and snmpModules 23; security alone forms the next block at 24.
        /// </summary>
        snmpDomains,
        snmpProxys,
        snmpModules,
        /*
         * Security Mib nodes.
         */
        security,
        /*
         * SnmpV2-Mib
         */
        snmpMIB,
        /// <summary>
        /// snmpTrap (27) and snmpTraps (28) differ by one letter but are separate members with
        /// separate values.
        /// </summary>
        snmpMIBObjects,
        snmpTrap,
        snmpTraps,
        snmpSet,
        snmpMIBConformance,
        snmpMIBCompliances,
        snmpMIBGroups,
        snmpBasicCompliance,
        snmpBasicComplianceRev2,
        /*
         * SnmpV2-Tm
         */
        snmpv2tm,
        /// <summary>
        /// snmpv2tm is 35 and the five domain names follow at 36 to 40.
        /// </summary>
        snmpUDPDomain,
        snmpCLNSDomain,
        snmpCONSDomain,
        snmpDDPDomain,
        snmpIPXDomain,
        /*
         * SnmpV2-Proxy
         */
        rfc1157Proxy,
        /// <summary>
        /// rfc1157Proxy is 41 and rfc1157Domain 42, the last value before the scalars.
        /// </summary>
        rfc1157Domain,
        /*
         * Scalars.
         */
        sysDescr,
        /// <summary>
        /// Scalars run from sysDescr at 43 to snmpSetSerialNo at 153, 111 members; sysUpTime is 44.
        /// </summary>
        sysUpTime,
        sysObjectID,
        sysContact,
        sysName,
        sysLocation,
        sysServices,
        ifNumber,
        ipForwarding,
        ipDefaultTTL,
        ipInReceives,
        ipInHdrErrors,
        ipInAddrErrors,
        ipForwDatagrams,
        ipInUnknownProtos,
        ipInDiscards,
        ipInDelivers,
        ipOutRequests,
        ipOutDiscards,
        ipOutNoRoutes,
        ipReasmTimeout,
        ipReasmReqds,
        ipReasmOKs,
        ipReasmFails,
        ipFragOKs,
        ipFragFails,
        ipFragCreates,
        ipRoutingDiscards,
        icmpInMsgs,
        icmpInErrors,
        icmpInDestUnreachs,
        icmpInTimeExcds,
        icmpInParmProbs,
        icmpInSrcQuenchs,
        icmpInRedirects,
        icmpInEchos,
        icmpInEchoReps,
        icmpInTimestamps,
        icmpInTimestampReps,
        icmpInAddrMasks,
        icmpInAddrMaskReps,
        icmpOutMsgs,
        icmpOutErrors,
        icmpOutDestUnreachs,
        icmpOutTimeExcds,
        icmpOutParmProbs,
        icmpOutSrcQuenchs,
        icmpOutRedirects,
        icmpOutEchos,
        icmpOutEchoReps,
        icmpOutTimestamps,
        icmpOutTimestampReps,
        icmpOutAddrMasks,
        icmpOutAddrMaskReps,
        tcpRtoAlgorithm,
        tcpRtoMin,
        tcpRtoMax,
        tcpMaxConn,
        tcpActiveOpens,
        tcpPassiveOpens,
        tcpAttemptFails,
        tcpEstabResets,
        tcpCurrEstab,
        tcpInSegs,
        tcpOutSegs,
        tcpRetransSegs,
        tcpInErrs,
        tcpOutRsts,
        udpInDatagrams,
        udpNoPorts,
        udpInErrors,
        udpOutDatagrams,
        egpInMsgs,
        egpInErrors,
        egpOutMsgs,
        egpOutErrors,
        egpAs,
        snmpInPkts,
        snmpOutPkts,
        snmpInBadVersions,
        snmpInBadCommunityNames,
        snmpInBadCommunityUses,
        snmpInASNParseErrs,
        snmpInTooBigs,
        snmpInNoSuchNames,
        snmpInBadValues,
        snmpInReadOnlys,
        snmpInGenErrs,
        snmpInTotalReqVars,
        snmpInTotalSetVars,
        snmpInGetRequests,
        snmpInGetNexts,
        snmpInSetRequests,
        snmpInGetResponses,
        snmpInTraps,
        snmpOutTooBigs,
        snmpOutNoSuchNames,
        snmpOutBadValues,
        snmpOutGenErrs,
        snmpOutGetRequests,
        snmpOutGetNexts,
        snmpOutSetRequests,
        snmpOutGetResponses,
        snmpOutTraps,
        snmpEnableAuthenTraps,
        sysORLastChange,
        snmpSilentDrops,
        snmpProxyDrops,
        snmpTrapOID,
        snmpTrapEnterprise,
        snmpSetSerialNo,
        /*
         * Tables.
         */
        ifTable,
        /// <summary>
        /// ifTable is 154, atTable 155 and sysORTable, the ninth table, 162.
        /// </summary>
        atTable,
        ipAddrTable,
        ipRouteTable,
        ipNetToMediaTable,
        tcpConnTable,
        udpTable,
        egpNeighTable,
        sysORTable,
        /*
         * Table entries.
         */
        ifEntry,
        /// <summary>
        /// atEntry is 164 against atTable's 155: tables (154 to 162) and entries (163 to 171) list
        /// nine names in the same order, so each entry's value is its table's plus 9.
        /// </summary>
        atEntry,
        ipAddrEntry,
        ipRouteEntry,
        ipNetToMediaEntry,
        tcpConnEntry,
        udpEntry,
        egpNeighEntry,
        sysOREntry,
        /*
         * Table columns.
         */
        ifIndex,
        /// <summary>
        /// Columns run from ifIndex at 172 to sysORUpTime at 244, grouped by table in the table
        /// order above; the if columns take 172 to 193.
        /// </summary>
        ifDescr,
        ifType,
        ifMtu,
        ifSpeed,
        ifPhysAddress,
        ifAdminStatus,
        ifOperStatus,
        ifLastChange,
        ifInOctets,
        ifInUcastPkts,
        ifInNUcastPkts,
        ifInDiscards,
        ifInErrors,
        ifInUnknownProtos,
        ifOutOctets,
        ifOutUcastPkts,
        ifOutNUcastPkts,
        ifOutDiscards,
        ifOutErrors,
        ifOutQLen,
        ifSpecific,
        atIfIndex,
        atPhysAddress,
        atNetAddress,
        ipAdEntAddr,
        ipAdEntIfIndex,
        ipAdEntNetMask,
        ipAdEntBcastAddr,
        ipAdEntReasmMaxSize,
        ipRouteDest,
        ipRouteIfIndex,
        ipRouteMetric1,
        ipRouteMetric2,
        ipRouteMetric3,
        ipRouteMetric4,
        ipRouteNextHop,
        ipRouteType,
        ipRouteProto,
        ipRouteAge,
        ipRouteMask,
        ipRouteMetric5,
        ipRouteInfo,
        ipNetToMediaIfIndex,
        ipNetToMediaPhysAddress,
        ipNetToMediaNetAddress,
        ipNetToMediaType,
        tcpConnState,
        tcpConnLocalAddress,
        tcpConnLocalPort,
        tcpConnRemAddress,
        tcpConnRemPort,
        udpLocalAddress,
        udpLocalPort,
        egpNeighState,
        egpNeighAddr,
        egpNeighAs,
        egpNeighInMsgs,
        egpNeighInErrs,
        egpNeighOutMsgs,
        egpNeighOutErrs,
        egpNeighInErrMsgs,
        egpNeighOutErrMsgs,
        egpNeighStateUps,
        egpNeighStateDowns,
        egpNeighIntervalHello,
        egpNeighIntervalPoll,
        egpNeighMode,
        egpNeighEventTrigger,
        sysORIndex,
        sysORID,
        sysORDescr,
        sysORUpTime,
        /*
         * Trap definitions.
         */
        coldStart,
        /// <summary>
        /// coldStart is 245 and egpNeighborLoss 250; TrapName declares the same six names from 0,
        /// so casting a value between the two enums does not keep the name.
        /// </summary>
        warmStart,
        linkDown,
        linkUp,
        authenticationFailure,
        egpNeighborLoss,
        /*
         * SnmpV2-MIB Groups
         */
        snmpGroup,
        /// <summary>
        /// Groups take 251 (snmpGroup) to 258 (snmpObsoleteGroup).
        /// </summary>
        snmpCommunityGroup,
        snmpSetGroup,
        systemGroup,
        snmpBasicNotificationsGroup,
        snmpWarmStartNotificationGroup,
        snmpNotificationGroup,
        snmpObsoleteGroup,

        /*
         * SMIv2 defs not defined by libsmi smidefs.c.
         */
        snmpFrameworkMIB,
        /// <summary>
        /// snmpFrameworkMIB is 259; this block ends at snmpFrameworkMIBGroups, 267.
        /// </summary>
        snmpFrameworkAdmin,
        snmpFrameworkMIBObjects,
        snmpFrameworkMIBConformance,
        snmpEngine,
        snmpAuthProtocols,
        snmpPrivProtocols,
        snmpFrameworkMIBCompliances,
        snmpFrameworkMIBGroups,
        /* SNMP-USER-MIB OIDs and SMI identifier definitions */
        snmpFrameworkMIBCompliance,
        /// <summary>
        /// snmpFrameworkMIBCompliance is 268 and snmpUsmMIB 269; the block ends at
        /// usmMIBCompliance, 281.
        /// </summary>
        snmpUsmMIB,
        usmMIBObjects,
        usmMIBConformance,
        usmNoAuthProtocol,
        usmHMACMD5AuthProtocol,
        usmHMACSHAAuthProtocol,
        usmNoPrivProtocol,
        usmDESPrivProtocol,
        usmStats,
        usmUser,
        usmMIBCompliances,
        usmMIBGroups,
        usmMIBCompliance,
        /* SNMP-FRAMEWORK-MIB tables, scalars, columns */
        snmpEngineID,
        /// <summary>
        /// snmpEngineID is 282 and snmpEngineMaxMessageSize 285.
        /// </summary>
        snmpEngineBoots,
        snmpEngineTime,
        snmpEngineMaxMessageSize,
        /* SNMP-USER-MIB tables, scalars, columns */
        usmStatsUnsupportedSecLevels,
        /// <summary>
        /// usmStatsUnsupportedSecLevels is 286 and usmUserStatus 307.
        /// </summary>
        usmStatsNotInTimeWindows,
        usmStatsUnknownUserNames,
        usmStatsUnknownEngineIDs,
        usmStatsWrongDigests,
        usmStatsDecryptionErrors,
        usmUserSpinLock,
        usmUserTable,
        usmUserEntry,
        usmUserEngineID,
        usmUserName,
        usmUserSecurityName,
        usmUserCloneFrom,
        usmUserAuthProtocol,
        usmUserAuthKeyChange,
        usmUserOwnAuthKeyChange,
        usmUserPrivProtocol,
        usmUserPrivKeyChange,
        usmUserOwnPrivKeyChange,
        usmUserPublic,
        usmUserStorageType,
        usmUserStatus,
        /* Groups */
        snmpEngineGroup,
        /// <summary>
        /// usmMIBBasicGroup is the last member, 309, with snmpEngineGroup at 308; members added
        /// after it are the only additions that leave every existing value unchanged.
        /// </summary>
        usmMIBBasicGroup
    }
}
