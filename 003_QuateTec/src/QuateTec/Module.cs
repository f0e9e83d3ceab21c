using System.Collections.Generic;

namespace QuateTec
{

    /// <summary>
    /// Represents an ASN1 Module defintion.
    /// </summary>
    [System.Serializable()]
    public class Module
    {
        /// <summary>
        /// A dictionary of node names to their definitions.
        /// </summary>
        public Dictionary<string, string> NodeNameDefinitions = new Dictionary<string, string>();

        /// <summary>
        /// A dictionary of imported modules that can be lookup up based on the
        /// node name that was imported.
        /// </summary>
        public Dictionary<string, string> ImportedModuleNames = new Dictionary<string, string>();

        /// <summary>
        /// Stores a list of object identifiers found in this module.
        /// </summary>
        internal List<MibParser.MibEntryEventArgs> Identifiers = new List<MibParser.MibEntryEventArgs>();
        

        /// <summary>
        /// Stores a list of scalar objects found in this module.
        /// </summary>
        internal List<MibParser.ObjectTypeEventArgs> Objects = new List<MibParser.ObjectTypeEventArgs>();

        /// <summary>
        /// Stores a list of group objecs found in this module.
        /// </summary>
        internal List<MibParser.ObjectGroupEventArgs> Groups = new List<MibParser.ObjectGroupEventArgs>();

        /// <summary>
        /// Stores a list of notification objects found in this
        /// module.
        /// </summary>
        internal List<MibParser.NotificationTypeEventArgs> Notifications = new List<MibParser.NotificationTypeEventArgs>();

        /// <summary>
        /// Stores a list of trap objects found in this module.
        /// </summary>
        internal List<MibParser.TrapTypeEventArgs> Traps = new List<MibParser.TrapTypeEventArgs>();

        /// <summary>
        /// Stores the name of this module
        /// </summary>
        internal readonly string Name = "";


        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="name"></param>
        internal Module(string name)
        {
            // Name is readonly and can be set only here; the empty constructor leaves it empty.
            this.Name = name;
        }

        /// <summary>
        /// Empty default constructor.
        /// </summary>
        internal Module()
        {

        }
    }
}
