/*
 * Caches a remote SNMP engine's id and boots and extrapolates its engine time from the local
 * clock; Discovered is set only when the engine reported time zero.
 */
using System;

namespace QuateTec
{

	public class DiscoveredEngine
	{
		readonly DateTime boottime;
		internal readonly bool Discovered;
		public readonly byte[] Id;
		public readonly int Boots;

		internal DiscoveredEngine(byte[] id, int time, int boots)
		{
			this.Id = id;
			boottime = DateTime.Now.Subtract(new TimeSpan(0, 0, time));
			this.Boots = boots;
			this.Discovered = time == 0;
		}


		/// <summary>
		/// Computes the value of SnmpEngine.Time on the remote system
		/// </summary>
		public int Time
		{
			get
			{
				TimeSpan ts = DateTime.Now.Subtract(this.boottime);
				// Created with time 100 and read 30 seconds later, this returns 130.
				return (int) ts.TotalSeconds;
			}
		}
	}
}
