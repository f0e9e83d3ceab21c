/*
 * Holds the local authoritative engine: its identity, boot count and clock from Engine, a user
 * table keyed by name, and six counters addressed by dotted object identifiers. When a request
 * carries a report flag, CreateReport picks the matching counter, increments it and builds a
 * report message that carries it. For unknown-engine and time-window reports it also stamps this
 * engine's id, boots and time. Clone builds a separate engine with a copied id, boot count, start
 * time, user entries and counters.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace QuateTec
{
    [Serializable]
    public class AuthoritativeEngine : Engine
    {
        /// <summary>
        /// Keyed by user name. The indexer and Add go through SafeDictionary's lock.
        /// </summary>
        public SafeDictionary<string, User> Users = new SafeDictionary<string, User>();

        public const string UnsupportedSecLevelId = "1.3.6.1.6.3.15.1.1.1.0";
        public const string NotInTimeWindowId = "1.3.6.1.6.3.15.1.1.2.0";
        public const string UnknownUserNameId = "1.3.6.1.6.3.15.1.1.3.0";
        public const string UnknownEngineIdId = "1.3.6.1.6.3.15.1.1.4.0";
        public const string AuthenticationFailedId = "1.3.6.1.6.3.15.1.1.5.0";
        public const string DecryptionErrorsId = "1.3.6.1.6.3.15.1.1.6.0";
        /// <summary>
        /// Both constructors seed all six counters at 0. GetReportMessage looks each one up by its
        /// identifier string, so they must exist before any report is built.
        /// </summary>
        public VariableList UsmStats = new VariableList();

        /// <summary>
        /// The default id is the ASCII bytes of a fixed string. Boots start at 1 and time at 0,
        /// which sets the start time to now.
        /// </summary>
        public AuthoritativeEngine()
            : base(Encoding.ASCII.GetBytes("Briderix.PowerSNMP"), 1, 0)
        {
            this.UsmStats.Add(new Variable(UnsupportedSecLevelId, new SimpleType.Integer(0)));
            this.UsmStats.Add(new Variable(NotInTimeWindowId, new SimpleType.Integer(0)));
            this.UsmStats.Add(new Variable(UnknownUserNameId, new SimpleType.Integer(0)));
            this.UsmStats.Add(new Variable(UnknownEngineIdId, new SimpleType.Integer(0)));
            this.UsmStats.Add(new Variable(AuthenticationFailedId, new SimpleType.Integer(0)));
            this.UsmStats.Add(new Variable(DecryptionErrorsId, new SimpleType.Integer(0)));
        }

        public AuthoritativeEngine(byte[] id)
            : base(id, 1, 0)
        {
            this.UsmStats.Add(new Variable(UnsupportedSecLevelId, new SimpleType.Integer(0)));
            this.UsmStats.Add(new Variable(NotInTimeWindowId, new SimpleType.Integer(0)));
            this.UsmStats.Add(new Variable(UnknownUserNameId, new SimpleType.Integer(0)));
            this.UsmStats.Add(new Variable(UnknownEngineIdId, new SimpleType.Integer(0)));
            this.UsmStats.Add(new Variable(AuthenticationFailedId, new SimpleType.Integer(0)));
            this.UsmStats.Add(new Variable(DecryptionErrorsId, new SimpleType.Integer(0)));
        }

        /// <summary>
        /// Replaces the counter's value with a new Integer one higher, so a counter at 4 becomes 5.
        /// It then adds that variable to the report, so the report carries the count after this
        /// increment.
        /// </summary>
        ReportMessage GetReportMessage(RequestMessage request, string oid)
        {
            ReportMessage report = new ReportMessage(request);
            Variable var = this.UsmStats[oid];
            var.Value = new SimpleType.Integer((var.Value as SimpleType.Integer).Value + 1);
            report.Variables.Add(var);
            return report;
        }

        /// <summary>
        /// Returns null when the report flag matches none of the six cases, so callers must handle
        /// a null result.
        /// </summary>
        internal ReportMessage CreateReport(RequestMessage request)
        {
            ReportMessage report = null;

            switch (request.Security.ReportFlag)
            {
                // The unknown-engine and time-window cases are the only ones that fill in this
                // engine's id, time and boots, giving the sender the values to discover or align
                // with this engine.
                case ReportType.UnknownEngineId:
                    report = GetReportMessage(request, UnknownEngineIdId);
                    report.Security.EngineId = Id;
                    report.Security.EngineTime = Time;
                    report.Security.EngineBoots = Boots;
                    // Both protocols are set to None on the report's user, so the report is built
                    // without authentication or privacy.
                    report.Security.User.AuthenticationProtocol = AuthenticationProtocol.None;
                    report.Security.User.PrivacyProtocol = PrivacyProtocol.None;
                    break;
                case ReportType.NotInTimeWindow:
                    report = GetReportMessage(request, NotInTimeWindowId);
                    report.Security.EngineId = Id;
                    report.Security.EngineTime = Time;
                    report.Security.EngineBoots = Boots;
                    // Only privacy is cleared here. The authentication protocol stays as the
                    // report was constructed from the request.
                    report.Security.User.PrivacyProtocol = PrivacyProtocol.None;
                    break;
                case ReportType.UnsupportedSecurityLevel:
                    report = GetReportMessage(request, UnsupportedSecLevelId);
                    report.Security.User.AuthenticationProtocol = AuthenticationProtocol.None;
                    report.Security.User.PrivacyProtocol = PrivacyProtocol.None;
                    break;
                case ReportType.AuthenticationFailed:
                    report = GetReportMessage(request, AuthenticationFailedId);
                    report.Security.User.AuthenticationProtocol = AuthenticationProtocol.None;
                    report.Security.User.PrivacyProtocol = PrivacyProtocol.None;
                    break;
                case ReportType.UnknownUsername:
                    report = GetReportMessage(request, UnknownUserNameId);
                    report.Security.User.AuthenticationProtocol = AuthenticationProtocol.None;
                    report.Security.User.PrivacyProtocol = PrivacyProtocol.None;
                    break;
                case ReportType.DecryptionFailed:
                    report = GetReportMessage(request, DecryptionErrorsId);
                    // As with the time-window case, only privacy is switched off.
                    report.Security.User.PrivacyProtocol = PrivacyProtocol.None;
                    break;
            }

            return report;
        }

        /// <summary>
        /// Declared with 'new' rather than overriding, so a call through an Engine-typed reference
        /// runs Engine.Clone and returns a plain Engine.
        /// </summary>
        public new AuthoritativeEngine Clone()
        {
            AuthoritativeEngine clone = new AuthoritativeEngine((byte[])this.Id.Clone());
            clone.Boots = Boots;
            // The base constructor set the clone's start time to now. Copying StartTime makes the
            // clone's Time match this engine's.
            clone.StartTime = StartTime;

            foreach (string username in this.Users.Keys)
            {
                clone.Users.Add(username, Users[username]);
            }

            // The constructor already added six zero counters. Clearing them leaves only the
            // copies made below.
            clone.UsmStats.Clear();

            foreach (Variable var in this.UsmStats.Values)
            {
                clone.UsmStats.Add(var.CreateCopy() as Variable);
            }

            return clone;
        }

    }
}
