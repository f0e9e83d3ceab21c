namespace QuateTec
{
	/// <summary>
	/// Included v1 traps derived from snmpModules 1.3.6.1.6.3.1.1.5.
	/// </summary>
	namespace Trap
	{
		/// <summary>
		/// V1 coldStart trap type
		/// </summary>
		public class coldStart : TrapMessage
		{
			/// <summary>
			/// Generic-trap value constant.
			/// </summary>
			public const int GenericTrapConst = 0;
			/// <summary>
			/// Specific-trap value constant.
			/// </summary>
			public const int SpecificTrapConst = 0;
            /// <summary>
            /// Initialises the coldStart trap.
            /// </summary>
            /// <param name="enterpriseId">Agent enterpriseId OID.</param>
			public coldStart(string enterpriseId) : base(GenericTrapConst, SpecificTrapConst, enterpriseId)
            {
            }
        }

		/// <summary>
		/// V1 warmStart trap type
		/// </summary>
        public class warmStart : TrapMessage
        {
			/// <summary>
			/// Generic-trap value constant.
			/// </summary>
			public const int GenericTrapConst = 1;
			/// <summary>
			/// Specific-trap value constant.
			/// </summary>
			public const int SpecificTrapConst = 0;
            /// <summary>
            /// Initialises the warmStart trap.
            /// </summary>
            /// <param name="enterpriseId">Agent enterpriseId OID.</param>
			public warmStart(string enterpriseId) : base(GenericTrapConst, SpecificTrapConst, enterpriseId)
			{
			}
		}

		/// <summary>
		/// V1 linkDown trap type.
		/// Note: A linkDown trap requires the addition of a specific-data variable:<br/>
		/// <b>ifIndex</b>: 1.3.6.1.2.1.2.2.1.1.0 <i>Set the value</i>.
		/// </summary>
		public class linkDown : TrapMessage
		{
			/// <summary>
			/// Generic-trap value constant.
			/// </summary>
			public const int GenericTrapConst = 2;

			/// <summary>
			/// Specific-trap value constant.
			/// </summary>
			public const int SpecificTrapConst = 0;

            /// <summary>
            /// Initialises the linkDown trap.
            /// </summary>
            /// <param name="enterpriseId">Agent enterpriseId OID.</param>
			/// <refer ref="ifIndex"/>
			public linkDown(string enterpriseId) : base(GenericTrapConst, SpecificTrapConst, enterpriseId)
			{
				// The specific-trap variable required by the linkDown type.
				this.Variables.Add(new Variable("1.3.6.1.2.1.2.2.1.1.0",
					new SimpleType.Empty()));
			}

			/// <summary>
			/// ifIndex variable value.
			/// </summary>
			public int ifIndex
			{
				// Variables[0] is the ifIndex variable added in the constructor; the getter throws
				// if its value is not yet an Integer.
				get
				{
					return (this.Variables[0].Value as SimpleType.Integer).Value;
				}
				set
				{
					this.Variables[0].Value = new SimpleType.Integer(value);
				}
			}
		}

		/// <summary>
		/// V1 linkUp trap type.
		/// Note: A linkUp trap requires the addition of a specific-data variable:<br/>
		/// <b>ifIndex</b>: 1.3.6.1.2.1.2.2.1.1.0 <i>Set the value</i>.
		/// </summary>
		public class linkUp : TrapMessage
		{
			/// <summary>
			/// Generic-trap value constant.
			/// </summary>
			public const int GenericTrapConst = 3;

			/// <summary>
			/// Specific-trap value constant.
			/// </summary>
			public const int SpecificTrapConst = 0;

            /// <summary>
            /// Initialises the linkUp trap.
            /// </summary>
            /// <param name="enterpriseId">Agent enterpriseId OID.</param>
			/// <refer ref="ifIndex"/>
			public linkUp(string enterpriseId) : base(GenericTrapConst, SpecificTrapConst, enterpriseId)
			{
				// The specific-trap variable required by the linkUp type.
				this.Variables.Add(new Variable("1.3.6.1.2.1.2.2.1.1.0",
					new SimpleType.Empty()));
			}

            /// <summary>
            /// ifIndex variable value.
            /// </summary>
            public int ifIndex
			{
				get
				{
					return (this.Variables[0].Value as SimpleType.Integer).Value;
				}
				set
				{
					this.Variables[0].Value = new SimpleType.Integer(value);
				}
			}
		}

		/// <summary>
		/// V1 authenticationFailure trap type
		/// </summary>
		public class authenticationFailure : TrapMessage
		{
			/// <summary>
			/// Generic-trap value constant.
			/// </summary>
			public const int GenericTrapConst = 4;
			/// <summary>
			/// Specific-trap value constant.
			/// </summary>
			public const int SpecificTrapConst = 0;
            /// <summary>
            /// Initialises the authenticationFailure trap.
            /// </summary>
            /// <param name="enterpriseId">Agent enterpriseId OID.</param>
			public authenticationFailure(string enterpriseId) : base(GenericTrapConst, SpecificTrapConst, enterpriseId)
            {
            }
        }

		/// <summary>
		/// V1 egpNeighborLoss trap type.
		/// Note: An egpNeighborLoss trap requires the addition of a specific-data variable:<br/>
		/// <b>egpNeighAddr</b>: 1.3.6.1.2.1.8.5.1.2.0 <i>Set the value</i>.
		/// </summary>
		public class egpNeighborLoss : TrapMessage
		{
			/// <summary>
			/// Generic-trap value constant.
			/// </summary>
			public const int GenericTrapConst = 5;

			/// <summary>
			/// Specific-trap value constant.
			/// </summary>
			public const int SpecificTrapConst = 0;

			/// <summary>
			/// Initialises the egpNeighborLoss trap.
			/// </summary>
            /// <param name="enterpriseId">Agent enterpriseId OID.</param>
			/// <refer ref="egpNeighAddr"/>
			public egpNeighborLoss(string enterpriseId) : base(GenericTrapConst, SpecificTrapConst, enterpriseId)
			{
				// The specific-trap variable required by the egpNeighborLoss type.
				this.Variables.Add(new Variable("1.3.6.1.2.1.8.5.1.2.0",
					new SimpleType.Empty()));
			}

			/// <summary>
			/// egpNeighAddr variable value.
			/// </summary>
			public SimpleType.IpAddress egpNeighAddr
			{
				// Returns null until the value has been set to an IpAddress.
				get
				{
					return this.Variables[0].Value as SimpleType.IpAddress;
				}
				set
				{
					this.Variables[0].Value = value;
				}
			}
		}

		/// <summary>
		/// V1 specificTrap trap type.
		/// Note: A specificTrap trap takes its specific-trap value in the constructor.
		/// </summary>
		public class SpecificTrap : TrapMessage
		{
			/// <summary>
			/// Generic-trap value constant.
			/// </summary>
			public const int GenericTrapConst = 6;

			/// <summary>
			/// Initialises the specificTrap trap.
			/// </summary>
			/// <param name="specificTrap">Specific value.</param>
			/// <param name="enterpriseId">Agent enterpriseId OID.</param>
			public SpecificTrap(int specificTrap, string enterpriseId) : base(
				GenericTrapConst, specificTrap, enterpriseId)
			{
			}
		}
	}
}
