using System;

namespace QuateTec
{
    /// <summary>
    /// The base class for definitions parsed from a Mib.
    /// </summary>
    [Serializable()]
    public class MibDefinition
    {

        /// <summary>
        /// A description of the object.  This string may
        /// contain multilple line feed characters as specified
        /// in the ASN1 specification.
        /// </summary>
        public readonly string Description;


        /// <summary>
        /// Module name form this entry was parsed.
        /// </summary>
        public readonly string Module;

        /// <summary>
        /// A name of the mib tag that is stored as SNMP variable.
        /// </summary>
        public readonly string Name;



        /// <summary>
        /// Leaves Description, Module and Name null, as they are readonly.
        /// </summary>
        internal MibDefinition()
        {

        }



        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="description">Description of Mib Variable</param>
        /// <param name="name">Name of the tag</param>        
        /// <param name="module">Name of the module</param>
        public MibDefinition(string description, string name, string module)
        {
            Description = description;
            Name = name;
            Module = module;
        }
    }


    /// <summary>
    /// A class representing a trap and can be
    /// used within a a <see cref="MibCollection.Traps"/> collection.
    /// </summary>
    [Serializable()]
    public class MibTrap : MibDefinition
    {
        /// <summary>
        /// Indicates the type of trap
        /// </summary>
        public readonly int GenericTrap;

        /// <summary>
        /// Indicates the trap is specific to an enterprise mib as indentified
        /// by the TypeId value = 6.
        /// </summary>
        public readonly int SpecificTrap;



        /// <summary>
        /// Indicates the enterprise that owns the product.
        /// This identifer can be used to cross reference the product
        /// with a distinct <see cref="Mib"/>.
        /// </summary>
        public readonly string Enterprise;


        /// <summary>
        /// Indicates the object -type references for this trap.
        /// Each variable Must exist within the Mib specified by this class.
        /// The variable format typically use a name without any unusual
        /// characters symbols.
        /// </summary>
        public readonly string Variables;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="genericTrap">Generic trap identifier</param>
        /// <param name="specificTrap">Specific trap identifier</param>
        /// <param name="name">Trap name</param>
        /// <param name="enterprise">Enterprise defin-type</param>
        /// <param name="variables">Variables contained in trap</param>
        /// <param name="description">Description of trap</param>
        /// <param name="module">Name of the module</param>
        public MibTrap(int genericTrap, int specificTrap, string name, string enterprise, string variables, string description, string module)
            : base(description, name, module)
        {
            // Values are stored as given, without range checks.
            GenericTrap = genericTrap;
            SpecificTrap = specificTrap;
            Enterprise = enterprise;
            Variables = variables;
        }
    }
}
