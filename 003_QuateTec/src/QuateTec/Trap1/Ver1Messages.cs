using System;
using QuateTec.SimpleType;

namespace QuateTec.Trap1
{
	/// <summary>
	/// Generic trap code 0 with specific code 0. The private parameterless constructor forces
	/// callers to supply an enterprise id and an up time.
	/// </summary>
	public class coldStart : Trap1Message
	{
		public const int GenericTrapConst = 0;
		public const int SpecificTrapConst = 0;
		private coldStart() {}

		/// <summary>
		/// Creates a 'coldStart' trap.
		/// </summary>
		/// <param name="enterpriseId">The object identifier.</param>
		/// <param name="sysUpTime">Up time.</param>
		public coldStart(string enterpriseId, long sysUpTime) : base(GenericTrapConst, SpecificTrapConst, enterpriseId, sysUpTime) {}
	}

	public class warmStart : Trap1Message
	{
		public const int GenericTrapConst = 1;
		public const int SpecificTrapConst = 0;
		private warmStart() {}

		/// <summary>
		/// Creates a 'warmStart' trap.
		/// </summary>
		/// <param name="enterpriseId">The object identifier.</param>
		/// <param name="sysUpTime">Up time.</param>
		public warmStart(string enterpriseId, long sysUpTime) : base(GenericTrapConst, SpecificTrapConst, enterpriseId, sysUpTime) {}
	}

	public class linkDown : Trap1Message
	{
		public const int GenericTrapConst = 2;
		public const int SpecificTrapConst = 0;
		private linkDown() {}

		/// <summary>
		/// Creates a 'linkDown' trap.
		/// </summary>
		/// <param name="enterpriseId">The object identifier.</param>
		/// <param name="sysUpTime">Up time.</param>
		public linkDown(string enterpriseId, long sysUpTime)
			: base(GenericTrapConst, SpecificTrapConst, enterpriseId, sysUpTime)
		{
			// The ifIndex binding is added as an Empty placeholder and must stay at index 0,
			// because ifIndex reads and writes Variables[0].
			Variables.Add(new Variable("1.3.6.1.2.1.2.2.1.1.0", new Empty()));
		}

		/// <summary>
		/// Index of interface.
		/// </summary>
		public int ifIndex
		{
			get
			{
				// Until a value is assigned, Value is Empty, so the "as" cast gives null and this
				// getter throws.
				return (Variables[0].Value as Integer).Value;
			}
			set
			{
				Variables[0].Value = new Integer(value);
			}
		}
	}

	public class linkUp : Trap1Message
	{
		public const int GenericTrapConst = 3;
		public const int SpecificTrapConst = 0;
		private linkUp() {}

		/// <summary>
		/// Creates a 'linkUp' trap.
		/// </summary>
		/// <param name="enterpriseId">The object identifier.</param>
		/// <param name="sysUpTime">Up time.</param>
		public linkUp(string enterpriseId, long sysUpTime)
			: base(GenericTrapConst, SpecificTrapConst, enterpriseId, sysUpTime)
		{
			// Same layout as linkDown: the ifIndex binding sits at index 0 and starts out Empty.
			Variables.Add(new Variable("1.3.6.1.2.1.2.2.1.1.0", new Empty()));
		}

		/// <summary>
		/// Index of interface.
		/// </summary>
		public int ifIndex
		{
			get
			{
				// Throws until ifIndex has been set, because the placeholder is not an Integer.
				return (Variables[0].Value as Integer).Value;
			}
			set
			{
				Variables[0].Value = new Integer(value);
			}
		}
	}

	/// <summary>
	/// Carries no variable bindings.
	/// </summary>
	public class authenticationFailure : Trap1Message
	{
		public const int GenericTrapConst = 4;
		public const int SpecificTrapConst = 0;
		private authenticationFailure() {}

		/// <summary>
		/// Creates a 'authenticationFailure' trap.
		/// </summary>
		/// <param name="enterpriseId">The object identifier.</param>
		/// <param name="sysUpTime">Up time.</param>
		public authenticationFailure(string enterpriseId, long sysUpTime)
			: base(GenericTrapConst, SpecificTrapConst, enterpriseId, sysUpTime)
		{
		}
	}

	public class egpNeighborLoss : Trap1Message
	{
		public const int GenericTrapConst = 5;
		public const int SpecificTrapConst = 0;
		private egpNeighborLoss() {}

		/// <summary>
		/// Creates a 'egpNeighborLoss' trap.
		/// </summary>
		/// <param name="enterpriseId">The object identifier.</param>
		/// <param name="sysUpTime">Up time.</param>
		public egpNeighborLoss(string enterpriseId, long sysUpTime)
			: base(GenericTrapConst, SpecificTrapConst, enterpriseId, sysUpTime)
		{
			// The neighbour address binding sits at index 0 and starts out Empty, so the getter
			// returns null until a value is set.
			Variables.Add(new Variable("1.3.6.1.2.1.8.5.1.2.0",  new Empty()));
		}

		public IpAddress egpNeighAddr
		{
			get
			{
				return Variables[0].Value as IpAddress;
			}
			set
			{
				Variables[0].Value = value;
			}
		}
	}

	/// <summary>
	/// Generic code 6 marks an enterprise-specific trap. The caller-supplied specificTrap is the
	/// code that distinguishes it.
	/// </summary>
	public class SpecificTrap :  Trap1Message
	{
		public const int GenericTrapConst = 6;

		private SpecificTrap() {}

		/// <summary>
		/// Creates a 'SpecificTrap' trap, an enterprise specific trap message.
		/// </summary>
		/// <param name="specificTrap">The code to use for 'specific-trap'.</param>
		/// <param name="enterpriseId">The object identifier.</param>
		/// <param name="sysUpTime">Up time.</param>
		public SpecificTrap(int specificTrap, string enterpriseId, long sysUpTime)
			: base(GenericTrapConst, specificTrap, enterpriseId, sysUpTime)
		{
		}
	}
}
