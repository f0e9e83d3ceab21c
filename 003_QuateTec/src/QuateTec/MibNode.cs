namespace QuateTec
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Represents part of an SNMP MIB module or trap definition.
    /// </summary>
    [Serializable]
    public class MibNode : MibDefinition
    {
        /// <summary>
        /// Notification or Trap definitions are required to specify at least one must-object. To avoid allocating and filling a list
        /// that is rarely used and isn't part of the SMI, this string is used with reflection to hold the string list of Objects.
        /// </summary>
        public readonly string Objects;

        /// <summary>Access is valid for Object nodes only.</summary>
        public readonly Access Access;

        /// <summary>Augments is valid for Object nodes only.</summary>
        public readonly string Augments;

        /// <summary>Usage contains the basic1type of the containing definition.</summary>
        public readonly Usage Usage;

        /// <summary>DefVal is valid for Object nodes only.</summary>
        public readonly string DefVal;

        /// <summary>DisplayHint is valid for Object nodes only.</summary>
        public string DisplayHint;

        /// <summary>Index is valid for Object nodes only.</summary>
        public readonly string Index;

        /// <summary>Notifications is valid for Module nodes only.</summary>
        public readonly string Notifications;

        /// <summary>Oid must be a dotted integer string.</summary>
        public readonly string Oid;

        /// <summary>Status is valid for Object nodes only.</summary>
        public readonly Status Status;

        /// <summary>Syntax is valid for Object nodes only.</summary>
        public readonly string Syntax;

        /// <summary>Units is valid for Object nodes only.</summary>
        public readonly string Units;

        /// <summary>ValueType is the .NET type the agent serialized for scalar objects. It may be a scalar or a list.</summary>
        public readonly Type ValueType;

        /// <summary>
        /// ComposedSyntax is Usage specific and contains field names that when taken in aggregate contain all of the information
        /// needed to reconstruct the source MIB row of a Sequence.
        /// </summary>
        public readonly string ComposedSyntax;

        /// <summary>Do not use.</summary>
        internal MibNode()
        {
        }

        /// <summary>Construct a MibNode.</summary>
        public MibNode(Usage usage, string oid, string syntax, Access access, Status status, string description, string name, Type valueType, string units, string defVal, string index, string augments, string objects, string notifications, string module, string composedsyntax, string displayHint)
            : base(description, name, module)
        {
            this.Usage = usage;
            this.Oid = oid;
            this.Syntax = syntax;
            this.Access = access;
            this.Status = status;
            this.Units = units;
            this.DefVal = defVal;
            this.Index = index;
            this.Augments = augments;
            this.Objects = objects;
            this.Notifications = notifications;
            this.ValueType = valueType;
            this.ComposedSyntax = composedsyntax;
            // DisplayHint is the only field left writable after construction, so it can be set
            // later even though the other attributes are fixed here.
            this.DisplayHint = displayHint;
        }

        /// <summary>Construct a MibNode.</summary>
        public MibNode(Usage usage, string oid, string syntax, Access access, Status status, string description, string name, Type valueType, string units, string defVal, string index, string augments, string objects, string notifications, string module, string composedsyntax)
            : base(description, name, module)
        {
            this.Usage = usage;
            this.Oid = oid;
            this.Syntax = syntax;
            this.Access = access;
            this.Status = status;
            this.Units = units;
            this.DefVal = defVal;
            this.Index = index;
            this.Augments = augments;
            this.Objects = objects;
            this.Notifications = notifications;
            this.ValueType = valueType;
            this.ComposedSyntax = composedsyntax;
            // This overload stores an empty string rather than null, so ToString leaves out the
            // Display-Hint line for nodes built without one.
            this.DisplayHint = "";
        }

        /// <summary>
        /// Returns the parent instance ID of the specified instance ID.
        /// </summary>
        public static string GetOid(string iid)
        {
            // For "1.3.6.1.2.1.1.1.0" this returns "1.3.6.1.2.1.1.1". An id with no dot gives -1
            // here, and Substring then throws ArgumentOutOfRangeException.
            return iid.Substring(0, iid.LastIndexOf('.'));
        }

        /// <summary>
        /// Derives the full path from the root of the mib tree.
        /// </summary>
        public string GetFullName(MibNodes Mib)
        {
            // The name is built right to left, inserting each arc's label in front, so the
            // finished string begins with a dot.
            var oidsofar = new StringBuilder();
            // Each pass strips the last arc from the key, so for "1.3.6" the keys tried are
            // "1.3.6", then "1.3", then "1".
            var key = this.Oid;
            while (true)
            {
                MibNode node;
                // TryGetValue leaves node null when the key is absent, which sends the pass to the
                // fallback branch below.
                Mib.keyToMib.TryGetValue(key, out node);
                if (node != null)
                {
                    oidsofar.Insert(0, node.Name);
                }
                else
                {
                    oidsofar.Insert(0, key.Substring(key.LastIndexOf('.') + 1));
                }

                oidsofar.Insert(0, ".");

                // A key with no dot is the root arc, and this is the last pass; every shorter
                // prefix has already been handled.
                if (key.LastIndexOf('.') < 0)
                {
                    break;
                }
                else
                {
                    key = key.Remove(key.LastIndexOf('.'));
                }
            }

            return oidsofar.ToString();
        }

        /// <summary>Gets the single instance ID for scalar objects.</summary>
        public string GetIid()
        {
            // Only Object nodes have instances. Every other usage is rejected rather than yielding
            // an id the agent would not recognize.
            if (this.Usage != Usage.Object)
            {
                throw new ArgumentException("A scalar instance ID is not available for " + this.Usage.ToString());
            }

            // A scalar object has exactly one instance, addressed by appending arc 0 to its Oid,
            // for example "1.3.6.1.2.1.1.1" becomes "1.3.6.1.2.1.1.1.0".
            return this.Oid + ".0";
        }

        /// <summary>Gets an instance ID for table objects.</summary>
        public string GetIid(string indexer)
        {
            if (this.Usage != Usage.Object)
            {
                throw new ArgumentException("An instance ID is not available for usage " + this.Usage.ToString());
            }

            // An empty indexer would make this return the bare Oid, which names the column, not a
            // row instance.
            if (string.IsNullOrEmpty(indexer))
            {
                throw new ArgumentException("indexer is required");
            }

            // The leading dot is optional for callers, so "5" and ".5" both give Oid + ".5".
            if (!indexer.StartsWith("."))
            {
                indexer = "." + indexer;
            }

            return this.Oid + indexer;
        }

        /// <summary>Returns a string that represents the current object.</summary>
        public override string ToString()
        {
            var s = new StringBuilder();

            s.AppendLine("Name: " + this.Name);
            s.AppendLine("Oid: " + this.Oid);
            s.AppendLine("Module: " + this.Module);
            s.AppendLine("Usage: " + Enum.GetName(typeof(Usage), this.Usage));

            if (this.ValueType != null)
            {
                s.AppendLine("Type: " + this.ValueType.ToString());
            }

            // Each optional attribute is printed only when it differs from the empty string.
            // Absent attributes are expected to be stored as empty strings.
            if (this.Objects != string.Empty)
            {
                s.AppendLine("Objects: " + this.Objects);
            }

            if (this.Notifications != string.Empty)
            {
                s.AppendLine("Notifications: " + this.Notifications);
            }

            if (this.Units != string.Empty)
            {
                s.AppendLine("Units: " + this.Units);
            }

            if (this.Syntax != string.Empty)
            {
                s.AppendLine("Syntax: " + this.Syntax);
            }

            if (this.DisplayHint != string.Empty)
            {
                s.AppendLine("Display-Hint: " + this.DisplayHint);
            }

            // The "none" member marks an unset Access or Status, and no line is printed for it.
            if (this.Access != Access.Uninitialized)
            {
                s.AppendLine("Access: " + Enum.GetName(typeof(Access), this.Access));
            }

            if (this.Status != Status.Uninitialized)
            {
                s.AppendLine("Status: " + Enum.GetName(typeof(Status), this.Status));
            }

            if (this.Description != string.Empty)
            {
                s.AppendLine("Description: " + this.Description);
            }

            if (this.DefVal != string.Empty)
            {
                s.AppendLine("DefVal: " + this.DefVal);
            }

            if (this.Index != string.Empty)
            {
                s.AppendLine("Index: " + this.Index);
            }

            if (this.Augments != string.Empty)
            {
                s.AppendLine("Augments: " + this.Augments);
            }

            return s.ToString();
        }
    }
}
