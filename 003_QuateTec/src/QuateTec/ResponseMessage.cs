using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using QuateTec.SimpleType;

namespace QuateTec
{
    /// <summary>
    /// The '<b>ResponseMessage</b>' class represents an SNMP response
    /// to a request message.
    /// (For example: a response to a <see cref="GetMessage"/>,
    /// <see cref="GetBulkMessage"/> or <see cref="SetMessage"/>)
    /// </summary>
    /// <seealso cref="Message"/>
    /// <seealso cref="Trap1Message"/>
    [Serializable()]
    public class ResponseMessage : StandardMessage
    {

        /// <summary>
        ///  Initializes a new instance of the Response class.
        /// </summary>
        public ResponseMessage()
            : base()
        {
        }

        /// <summary>
        /// Initializes an empty response message that can
        /// be used to response to the given <see cref="RequestMessage"/>.
        /// The system will use the variable bindings from
        /// the given request and updates values.
        /// </summary>
        /// <remarks>
        /// This version of the response also supports
        /// no-such-name, read-only, bad-value and wrong-type translation.
        /// These translation are only applied if the given request is a
        /// <see cref="SetMessage"/> and the given entity is a type Of <see cref="Agent"/>.
        /// No-such-name translation is done when the set request contains a variable
        /// that has no definition in the entity (SNMP Version 1).
        /// Read-only is done for Set Variables with MibNodes that indicate 
        /// the variables are not writeable.
        /// (This only matters in SNMP Version 1)
        /// Bad-value or wrong-type translation is performed if any of the Set variables are of a
        /// different type than in the variables in the entity.
        /// When response message is constructed as a response for a request message,
        /// it make sense to call the Encode() method immediately after constructing
        /// the response to the request.  Otherwise, the contents of this response message
        /// object may be changed by different threads before the message is actually
        /// sent.  Even if it is not altered, the result will be the same, but by
        /// calling Encode immediately after construction, it is more likely that the
        /// context of this response message will not be changed.
        /// </remarks>
        /// <exception cref="ArgumentNullException">
        /// The given request is null or the given entity is a null.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The given entity does not match the type of <see cref="Agent"/> for the given request.
        /// </exception>
        /// <exception cref="OutOfMemoryException">
        /// There is insufficient memory available.
        /// </exception>
        /// <seealso cref="Agent.Variables" />
        public ResponseMessage(RequestMessage request, SnmpBase entity)
            : base()
        {
            if (request == null)
                throw new ArgumentNullException("request");
            // Request is checked before entity, so a null request throws ArgumentNullException; a
            // null entity with a non-inform, non-TSM, non-Get request throws ArgumentException
            // here, not ArgumentNullException.
            if (!(request is InformMessage) && !(entity is Agent) &&
                request.Security.Model != SecurityModel.TSM &&
                !(request is GetMessage))
                throw new ArgumentException("The entity parameter must be of type " +
                    "Agent when request is a SetMessage, GetMessage, GetNextMessage or" +
                    " GetBulkMessage.");
            if (entity == null)
                throw new ArgumentNullException("entity");


            // The header must be copied first: the version and security read below come from the
            // request through this copy.
            CopyHeaderFrom(request);
            // A TSM request with an empty context id gets the entity's engine id, so the reply
            // names a concrete context.
            if (request.Security.Model == SecurityModel.TSM && request.Security.ContextId.Length == 0)
            {
                Security.ContextId = entity.Security.AuthoritativeEngine.Id;
            }
            // Only SNMPv3 carries engine time; v1 and v2 replies leave it untouched.
            if (Version == SnmpVersion.Three)
                Security.EngineTime = entity.Security.AuthoritativeEngine.Time;
           

            // Exactly one branch runs; a request of any other kind leaves the variables empty and
            // still goes through the size check.
            if (request is SetMessage)
                BuildResponse((SetMessage)request, entity as Agent);
            else if (request is GetMessage)
                BuildResponse((GetMessage)request, entity);
            else if (request is GetNextMessage)
                BuildResponse((GetNextMessage)request, entity as Agent);
            else if (request is GetBulkMessage)
                BuildResponse((GetBulkMessage)request, entity as Agent);
            else if (request is InformMessage)
                base.Variables = request.Variables.CreateCopy() as VariableCollection;

            // Replies over 65536 encoded bytes are trimmed. Encode runs once here and again for
            // each removal, so a large reply costs several encodings.
            if (this.Encode().Length > 65536)
            {
                // GetBulk may return a partial answer, so trailing bindings are dropped one at a
                // time until the reply fits; with no bindings left the loop stops even if it still
                // does not fit.
                if( request is GetBulkMessage )
                {
                    do
                    {
                        Variables.Values.RemoveAt(Variables.Values.Count - 1);
                        if (this.Encode().Length <= 65536)
                            break;
                    } while (Variables.Values.Count != 0);
                }
                else
                {
                    // Other request kinds cannot be cut down, so the reply becomes an empty tooBig
                    // error.
                    BuildResponse(request);
                }
            }
            
        }


        /// <summary>
        /// Initializes a response that copies the header of the given request.
        /// </summary>
        internal ResponseMessage(RequestMessage request)
        {
            if (request == null)
            throw new ArgumentNullException("request");

            CopyHeaderFrom(request);
        }

        /// <summary>
        /// Returns the error status stored in this message.
        /// This value may be updated by this class to comply
        /// with the SNMP standards.
        /// </summary>
        /// <seealso cref="ErrorIndex"/>
        public ErrorStatus ErrorStatus
        {
            // Pdu slot 1 holds the error status; it must already be an Integer or the cast throws.
            get { return (ErrorStatus)((Integer)Pdu[1]).Value; }
            set
            {
                Pdu[1] = new Integer((int)value);
            }
        }


        /// <summary>
        /// Returns the error index indicating which variables 
        /// caused errors.
        /// </summary>
        /// <remarks>
        /// If error index is 2, it means variable 2 in the <see cref="Message.Variables"/>
        /// array caused the error.
        /// This value may be updated by this class to comply
        /// with the SNMP standards.
        /// </remarks>
        /// <seealso cref="ErrorStatus"/>
        public int ErrorIndex
        {
            get
            {
                // Pdu slot 2 holds the error index 1-based, as on the wire, while this property is
                // 0-based: a stored 2 reads as 1.
                return ((QuateTec.SimpleType.Integer)Pdu[2]).Value - 1;
            }
            set
            {
                // Adds one back when storing, so setting 0 writes 1, naming the first binding.
                Pdu[2] = new QuateTec.SimpleType.Integer(value + 1);
            }
        }

        /// <summary>
        /// Standard Object.ToString() override which will give a nice string
        /// representation of the message.
        /// </summary>
        public override string ToString()
        {
            StringBuilder ret = new StringBuilder(base.ToString());
            if (ErrorStatus != 0)
            {
                ret.AppendLine("Error Index: " + ErrorIndex.ToString());
                ret.AppendLine("Error Status: " + this.ErrorStatus.ToString());
            }
            return ret.ToString();
        }


        private void BuildResponse(RequestMessage request)
        {
            // Index 0 is stored as 1 on the wire through the ErrorIndex setter.
            ErrorIndex = 0;
            this.ErrorStatus = ErrorStatus.TooBig;
            this.Variables.Clear();
        }

        private void BuildResponse(SetMessage request, Agent entity)
        {
            // The validate-then-apply pair runs under the agent's variable lock, so no other
            // thread sees a partly applied set.
            lock (entity.Variables.SyncRoot)
            {
                base.Variables = request.Variables.CreateCopy() as VariableCollection;
                // A set is all or nothing: if any binding fails validation, none are written.
                ValidateSetVariables(entity.Variables);
                if (ErrorStatus != ErrorStatus.Success)
                    return;
                foreach (Variable var in Variables)
                {
                    // Existing ids get the new value in place; unknown ids that passed validation
                    // are added as new variables.
                    if (entity.Variables.ContainsKey(var.Id)) 
                        entity.Variables[var.Id].Value = var.Value;
                    else entity.Variables.Add(var);
                }
            }
        }

        /// <summary>
        /// Stops at the first failing binding and records its 0-based position in ErrorIndex;
        /// ErrorStatus stays NoError when all pass.
        /// </summary>
        internal void ValidateSetVariables(VariableList list)
        {
            int i = 0;

            // Check various criteria for set of variables.
            foreach (Variable var in this.Variables)
            {
                MibNode node = var.Definition;

                // If the MibNode is null at this point, an existing
                // variable of the same type may be set.
                if (node == null && list.ContainsKey(var.Id))
                {
                    // Without a definition only the ASN tag is compared, so an existing undefined
                    // variable can be set only to a value of the same tag.
                    if (list[var.Id].Value.Tag == var.Value.Tag)
                        continue;
                    // v1 has no wrongType, so badValue is reported instead.
                    this.ErrorStatus = (Version == SnmpVersion.One) ? ErrorStatus.BadValue : ErrorStatus.WrongType;
                    this.ErrorIndex = i;
                    break;
                }

                // No such OID exists at all
                if (node == null)
                {
                    // An unknown id with no definition is noSuchName in v1 and noAccess in later
                    // versions.
                    this.ErrorStatus = (Version == SnmpVersion.One) ? ErrorStatus.NoSuchName : ErrorStatus.NoAccess;
                }

                // Check to see if object allows access
                else if (node.Access == Access.NotAccessible)
                    this.ErrorStatus = ErrorStatus.NoAccess;

                // Check to see if object is read-only
                else if (node.Access == Access.ReadOnly)
                {
                    // In v2 and later, a read-only object that exists is notWritable; one that
                    // does not exist is noCreation.
                    if (Version != SnmpVersion.One && list.ContainsKey(var.Id))
                        this.ErrorStatus = ErrorStatus.NotWritable;
                    else
                        this.ErrorStatus = (Version == SnmpVersion.One) ? ErrorStatus.ReadOnly : ErrorStatus.NoCreation;
                }

                else if (node.ValueType != var.Value.GetType())
                {
                    // The value's runtime type must match the definition's declared type exactly;
                    // a subclass does not pass.
                    this.ErrorStatus = (Version == SnmpVersion.One) ? ErrorStatus.BadValue : ErrorStatus.WrongType;
                }
                else if (Version != SnmpVersion.One && !list.ContainsKey(var.Id) && node.Access != Access.ReadCreate)
                {
                    // In v2 and later, only read-create objects may be created by a set.
                    this.ErrorStatus = ErrorStatus.NoCreation;
                }


                // Break out for the loop if we encounter any set criteria errors
                if (this.ErrorStatus != ErrorStatus.Success)
                {
                    this.ErrorIndex = i;
                    break;
                }
                else
                {
                    i++;
                }
            }
        }

        private void BuildResponse(GetNextMessage request, Agent entity)
        {
            // Holds the agent lock for the whole walk so successive GetNext calls see one
            // consistent tree.
            lock (entity.Variables.SyncRoot)
            {
                int i = 0;
                // For each variable in the request, 
                // Find the next entity and add the
                // value to the variable. 
                foreach (Variable var in request.Variables)
                {
                    Variable next = entity.Variables.GetNext(var.Id);

                    // Go through all GetNext calls until we get a variable we can return.
                    while (next != null)
                    {
                        // Stops at the first successor that has a value and is readable; any
                        // other successor is skipped.
                        if( next.Value != null && IsReadable(next))
                            break;                        
                        next = entity.Variables.GetNext(next.Id);
                    }

                    // Copy variable result to this message
                    if (next != null)
                    {
                        // If the walk jumped over sysUpTime, sysUpTime is returned in its place.
                        next = ResolveSysUpTime(request.Variables[i], next, entity.SysUpTime);
                    }
                    if (next != null)
                    {
                        Variables.Add(next.CreateCopy() as Variable);
                    }
                    // No unprocessed variables where left for this request. Show an error.
                    else
                    {
                        // v1 fails the whole request with noSuchName and echoes the original
                        // bindings, as that version requires.
                        if (request.Version == SnmpVersion.One)
                        {
                            this.ErrorStatus = ErrorStatus.NoSuchName;
                            this.ErrorIndex = i;
                            base.Variables = request.Variables.CreateCopy() as VariableCollection;
                            break;
                        }
                        else
                        {
                            // v2 and later mark the end of the tree per binding and go on with the
                            // rest.
                            Variables.Add(new Variable(var.Id, new EndOfMibView()));
                        }
                    }
                    i++;
                } // foreach
            }
        }

        private void BuildResponse(GetMessage request, SnmpBase entity)
        {
            base.Variables = request.Variables.CreateCopy() as VariableCollection;
            // A TSM request for the local context asking for the engine id is answered directly
            // from the entity, without the agent's table.
            if (request.Security.Model == SecurityModel.TSM && 
                ByteArrayEqualityComparer.AreEqual(StandardMessage.localEngineId, request.Security.ContextId) && 
                Variables.Count > 0)
            {
                
                if (Variables[0].Id.StartsWith(StandardMessage.snmpEngineIdOid))
                {
                    Variables[0].Value = new OctetString(entity.Security.AuthoritativeEngine.Id);
                    return;
                }
                
            }
            // After the engine-id shortcut only an agent can answer a Get; a manager throws.
            if (entity is Manager)
                throw new ArgumentException("The entity parameter must be of type " +
                    "Agent when request is a SetMessage, GetMessage, GetNextMessage or" +
                    " GetBulkMessage.");
            this.BuildResponse(request, entity as Agent);
        }
        /// <summary>
        /// Builds a response to a GetMessage to an agent by
        /// filling the requested variables with the agent's values.
        /// </summary>
        private void BuildResponse(GetMessage request, Agent entity)
        {

            lock (entity.Variables.SyncRoot)
            {
                base.Variables = request.Variables.CreateCopy() as VariableCollection;
                if (request.Security.Model == SecurityModel.TSM && 
                    ByteArrayEqualityComparer.AreEqual(StandardMessage.localEngineId, request.Security.ContextId) &&
                    Variables.Count > 0)
                {
                    if (Variables[0].Id.StartsWith(StandardMessage.snmpEngineIdOid))
                    {
                        Variables[0].Value = new OctetString(entity.Security.AuthoritativeEngine.Id);
                        return;                        
                    }
                }
                int i = 0;
                // For each variable in the request, 
                // find the entity and add the value to the variable. 
                foreach (Variable var in Variables)
                {
                    // sysUpTime comes from the agent's live uptime, not a stored value.
                    if (var.Id.StartsWith(sysUpTimeOid))
                        var.Value = new TimeTicks(entity.SysUpTime);
                    else
                    {
                        Variable target;
                        entity.Variables.TryGetValue(var.Id, out target);
                        if (target != null && IsReadable(target) && target.Value != null)
                            var.Value = target.Value;
                        else
                        {
                            // v1 stops at the first missing binding; the copy made above is left
                            // as the original request.
                            if (request.Version == SnmpVersion.One)
                            {
                                this.ErrorStatus = ErrorStatus.NoSuchName;
                                this.ErrorIndex = i;
                                // RFC1157 - No such name error must return
                                // the original message in the response.
                                break;
                            }
                            else
                            {                       
                                if (target == null)
                                {       
                                    var.Value = new QuateTec.SimpleType.NoSuchObject();
                                    // If the parent id is a known MIB node, the object exists and
                                    // only this instance is missing, so noSuchInstance replaces
                                    // noSuchObject. For example, a missing 1.3.6.1.2.1.1.5.9 with
                                    // a known 1.3.6.1.2.1.1.5 gives noSuchInstance.
                                    int parent = var.Id.LastIndexOf('.');
                                    if (parent != -1)
                                    { 
                                        string searchId = var.Id.Substring(0, parent);
                                        if (entity.Mib.keyToMib.ContainsKey(searchId))
                                            var.Value = new QuateTec.SimpleType.NoSuchInstance();
                                    }
                                }
                                else if( target.Value == null )
                                {
                                    var.Value = new NoSuchObject();
                                }
                            }
                        }
                    }
                    i++;
                }
            }
        }



        /// <summary>
        /// Advances each request binding one step in place and appends the result; returns true if
        /// any binding found a successor, so bulk repetition stops once every column is exhausted.
        /// </summary>
        private bool BuildResponse(VariableCollection requestVars, Agent entity)
        {
            bool valid = false;


            // For each variable in the request, 
            // Find the next entity and add the
            // value to the variable. 
            foreach (Variable var in requestVars)
            {
                Variable next = entity.Variables.GetNext(var.Id);

                while (next != null && !IsReadable(next))
                    next = entity.Variables.GetNext(next.Id);

                if (next == null)
                {
                    var.Value = new EndOfMibView();
                    Variables.Add(var);
                }
                else
                {
                    next = ResolveSysUpTime(var, next, entity.SysUpTime);
                    // Moving the request binding's id forward makes the next repetition continue
                    // from this result.
                    var[0] = next[0];
                    Variables.Add(next);

                    // If one of the variable bindings succeeded, the bulk get
                    // is valid; if all the variables are out of the view,
                    // no further repetitions are made.
                    valid = true;
                }
            }
            return valid;
        }

        private void BuildResponse(GetBulkMessage request, Agent entity)
        {
            lock (entity.Variables.SyncRoot)
            {
                // Non-repeaters are clamped to 0 through the binding count; for example a count of
                // 5 with 3 bindings gives 3 non-repeaters and no repeaters.
                int NonRepeaters = Math.Max(Math.Min(request.NonRepeaters, request.Variables.Count), 0);     // New GetBulk Stuff, see RFC1905
                // A negative max-repetitions is treated as 0.
                int max = Math.Max(request.Repetitions, 0);                                                     // New GetBulk Stuff, see RFC1905
                VariableCollection vars = new VariableCollection();                                             // New GetBulk Stuff, see RFC1905

                for (int i = 0; i < NonRepeaters; i++)
                    vars.Add(request.Variables[i]);

                VariableCollection RepeaterVars = new VariableCollection();                                        // New GetBulk Stuff, see RFC1905
                for (int j = NonRepeaters; j < request.Variables.Count; j++)                                             // New GetBulk Stuff, see RFC1905
                    RepeaterVars.Add(request.Variables[j]);                                             // New GetBulk Stuff, see RFC1905

                BuildResponse(vars, entity);                                                                        // New GetBulk Stuff, see RFC1905

                bool Valid = true;                                                                                  // New GetBulk Stuff, see RFC1905
                // Each pass adds one row per repeater; with max 100 and 2 repeaters that is up to
                // 200 bindings before any size trimming.
                while (max > 0 && Valid)                                                                            // New GetBulk Stuff, see RFC1905
                {                                                                                                   // New GetBulk Stuff, see RFC1905
                    Valid = BuildResponse(RepeaterVars, entity);                                                    // New GetBulk Stuff, see RFC1905
                    max--;                                                                                          // New GetBulk Stuff, see RFC1905
                }
            }
        }

        internal override AsnTag PduKind
        {
            get { return AsnTag.Response; }
        }

        /// <summary>
        /// Assigns the given request.id to response.id and <br />
        /// response.version =  request.version and response.community = request.community<br />
        /// and response.security = a copy of request.security.
        /// </summary>
        internal void CopyHeaderFrom(RequestMessage request)
        {
            Id = request.Id;
            // Security is copied, so later changes to the reply do not alter the request.
            Security = request.Security.Copy();
            Version = request.Version;
            Community = request.Community;
        }

        /// <summary>
        /// Returns true/false indicating that variable should be 
        /// processed by the Agent.
        /// </summary>
        internal bool IsReadable(Variable var)
        {
            // A defined variable is readable unless not-accessible or write-only; an undefined one
            // only when it has a value.
            bool valid = false;
            if (var.Definition != null)
            {
                if (var.Definition.Access != Access.NotAccessible && var.Definition.Access != Access.WriteOnly)
                    valid = true;
            }
            else if (var.Value != null)
            {
                valid = true;
            }
            return valid;
        }

        internal Variable ResolveSysUpTime(Variable request, Variable response, long sysUpTime)
        {
            IdComparer com = new IdComparer();
            // Substitutes sysUpTime when the request sits before sysUpTime and the found successor
            // lies after it, so a walk never skips it.
            if (response.Value != null &&
                com.Compare(request.Id, StandardMessage.sysUpTimeOid) < 0 &&
                com.Compare(response.Id, sysUpTimeOid) > 0)
                response = new Variable(StandardMessage.sysUpTime, sysUpTime.ToString());

            return response;
        }
    }
}
