/*
 * Keeps a serializable list of trap users, searched by engine ID and name while locking SyncRoot.
 */
using System;
using System.Collections.Generic;

namespace QuateTec
{
	[Serializable]
	public class TrapUsers : List<TrapUser>
	{
		internal TrapUser FindUser(byte[] engineId, string name)
		{
			lock (SyncRoot)
			{
				foreach (TrapUser user in this)
				{
					if (Security.kw(engineId, user.EngineId) && name == user.Name)
						return user;
				}
				// Null when no entry matches, including an empty list.
				return null;
			}
		}

		internal TrapUsers()
		{
			SyncRoot = new object();
		}

		public object SyncRoot { get; private set; }
	}
}
