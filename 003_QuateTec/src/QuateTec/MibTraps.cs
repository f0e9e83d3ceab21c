using System;
using System.Collections.Generic;

namespace QuateTec
{
    /// <summary>
    /// Keys returned by this dictionary (and values passed to indexer to get specific values) are expected to 
    /// be of type 'string' and contain trap names like "coldStart" and "warmStart".
    /// </summary>
    [Serializable]
    public class MibTraps : Dictionary<string, MibTrap>
    {
        /// <summary>
        /// Get trap object by trap name.
        /// </summary>
        /// <param name="trapName">TrapName.Coldstart for example.</param>
        /// <returns></returns>
        public MibTrap GetByTrapName(Enum trapName)
        {
            // The enum member's name is the dictionary key, so an enum value not stored here
            // throws KeyNotFoundException.
            return this[trapName.ToString()];
        }

        /// <summary>
        /// Find trap object by trap attributes.
        /// </summary>
        /// <param name="genericTrap"></param>
        /// <param name="specificTrap"></param>
        /// <param name="enterprise"></param>
        /// <returns></returns>
        public MibTrap GetByTrapAttributes(int genericTrap, int specificTrap, string enterprise)
        {
            // Scan order follows the dictionary's key order, so with duplicate attribute sets
            // which entry is returned is not fixed by this method.
            foreach (string key in Keys)
            {
                MibTrap mibTrap = this[key];

                // Generic codes 0-5 are matched on the generic code alone, so the first entry with
                // that code wins and specific code and enterprise are ignored; only 6 and above
                // compare all three.
                if (genericTrap < 6)
                    if (genericTrap != mibTrap.GenericTrap)
                        continue;
                    else return mibTrap;

                if (genericTrap != mibTrap.GenericTrap)
                    continue;

                if (specificTrap != mibTrap.SpecificTrap)
                    continue;

                // Enterprise is compared with ordinal string equality, so identifiers must match
                // exactly, including case.
                if (enterprise != mibTrap.Enterprise)
                    continue;

                return mibTrap;
            }
            // Null means no entry matched; callers must check before use.
            return null;
        }

        /// <summary>
        /// Given a trap name (See TrapName enum in Trap class), return an instance of 'Trap1Message'
        /// that is ready to be sent to a destination (provided agent and net addresses are set beforehand).
        /// </summary>
        /// <param name="trapName">TrapName.Coldstart for example.</param>
        /// <param name="enterprise">Enterprise identifier</param>
        /// <param name="sysUpTime">Each timeticks is 1/100 of a second.</param>
        /// <returns></returns>
        public Trap1Message CreateGenericTrapMessage(TrapName trapName, string enterprise, long sysUpTime)
        {
            MibTrap mibTrap = GetByTrapName(trapName);

            // Only the codes come from the stored trap; the caller's enterprise replaces the
            // stored one.
            Trap1Message trap1Message = new Trap1Message(mibTrap.GenericTrap, mibTrap.SpecificTrap, enterprise, sysUpTime);

            return trap1Message;
        }

        /// <summary>
        /// Given a trap name (See TrapName enum in Trap class), return an instance of 'Trap1Message'
        /// that is ready to be sent to a destination (provided agent and net addresses are set beforehand).
        /// </summary>
        /// <param name="trapName">TrapName.Coldstart for example.</param>
        /// <param name="sysUpTime"></param>
        /// <returns></returns>
        public Trap1Message CreateSpecificTrapMessage(Enum trapName, long sysUpTime)
        {
            MibTrap mibTrap = GetByTrapName(trapName);

            // Here the stored enterprise is used, so the trap entry must carry one.
            Trap1Message trap1Message = new Trap1Message(mibTrap.GenericTrap, mibTrap.SpecificTrap, mibTrap.Enterprise, sysUpTime);

            return trap1Message;
        }
    }

    [Serializable]
    internal struct TextualConvention
    {
        public string DisplayHint;
        public string Syntax;

        /// <summary>
        /// Argument order is syntax then display hint, the reverse of the field order.
        /// </summary>
        public TextualConvention(string syntax, string displayHint)
        {
            DisplayHint = displayHint;
            Syntax = syntax;
        }
    }
}
