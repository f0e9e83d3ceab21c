namespace QuateTec
{
	using Briderix.Sockets;

	/// <summary>
	/// Provides data for the <see cref="Manager.Walk"/> event.
	/// </summary>
	public class WalkEventArgs : UserStateEventArgs
	{
		/// <summary>
		/// Gets the marshaled <see cref="VariableList"/>.
		/// </summary>
		public readonly VariableList Variables;
		/// <summary>
		/// Gets the enterprise OID.
		/// </summary>
		public readonly string Oid;

		/// <summary>
		/// Creates a new instance of the <see cref="WalkEventArgs"/> class.
		/// </summary>
		/// <param name="oid">Enterprise OID.</param>
		/// <param name="variables">Variables to pass with the event.</param>
		/// <param name="message">Aribitrary string.</param>
		/// <param name="state">A reference to application state.</param>
		internal WalkEventArgs( string oid, VariableList variables, string message, object state )
			: base( message, state )
		{
			// The list reference is stored as given; handlers see whatever the caller passed,
			// including null.
			Variables = variables;
			Oid = oid;
		}
	}

	/// <summary>
	/// Provides data for the marshaling a pseudo table variable.
	/// </summary>
	public class TableEventArgs : UserStateEventArgs
	{
		/// <summary>
		/// Gets the enclosed variables.
		/// </summary>
		public readonly Variable[,] Table;
		/// <summary>
		/// Gets the enclosing enterprise OID.
		/// </summary>
		public readonly string Oid;

		/// <summary>
		/// Creates a new instance of the <see cref="TableEventArgs"/> class.
		/// </summary>
		/// <param name="oid">Enterprise OID.</param>
		/// <param name="table">A two-dimension variable array.</param>
		/// <param name="message">Aribitrary string.</param>
		/// <param name="state">A reference to application state.</param>
		internal TableEventArgs( string oid, Variable[,] table, string message, object state )
			: base( message, state )
		{
			// The array is kept by reference, so later changes by the caller show through to
			// handlers.
			Table = table;
			Oid = oid;
		}
	}
}
