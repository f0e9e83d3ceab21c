/*
 * Abstract message base with getters for the origin endpoint and encoded Segment, write-only
 * Variables and Version, and a static SysUpTime setter shared across all messages.
 */
using System;
using System.Net;
using QuateTec.SimpleType;
using Briderix.Common;

namespace QuateTec
{
	public abstract class MessageBase
	{
		public IPEndPoint Origin { get { return null; } }
		public Segment EncodedMessage { get { return null; } }

		public static long SysUpTime { set { } }

		public virtual VariableCollection Variables { set { } }

		public SnmpVersion Version { set { } }
	}
}
