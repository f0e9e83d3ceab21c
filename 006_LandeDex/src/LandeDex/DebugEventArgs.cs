/*
 * Carries one logged read or write to Debug event subscribers. A DebugData record holds the
 * direction, raw packet bytes, packet type, id and a message; DebugEventArgs wraps it behind the
 * COM-described IDebugEventArgs interface, and DebugEventHandler gives the event its delegate
 * shape.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

#pragma warning disable 1591

namespace LandeDex
{
	public class DebugData
	{
		public readonly DataDirection Direction;
		public byte[] Packet;
		public PacketType PacketType;
		public uint	Id;
		public string Message;
		
		internal DebugData(DataDirection direction, byte[] packet, PacketType packetType, uint id, string message)
		{
			this.Direction = direction;
			this.Packet = packet;
			this.PacketType = packetType;
			this.Id = id;
			this.Message = message;
		}

		public override string ToString()
		{
			// Any direction other than read is printed with the sent arrow, followed by id, packet
			// type and message.
			return ( Direction == DataDirection.read ? "<-Recv- " : "-Sent-> " ) + Id + " " + PacketType + " " + Message;
		}
	}

	[Description("Provides data for the Debug event.")]
	[Guid("6D711909-8F00-4cb7-B73F-5844EB68FCFA")]
	public interface IDebugEventArgs
	{

		[Description("Gets debug data associated with a read or write.")]
		[DispId(01)]
		DebugData Data
		{
			[Description("Gets debug data associated with a read or write.")] get;
		}
	}
	
	/// <summary>
	/// Inside namespace LandeDex the base EventArgs resolves to LandeDex.EventArgs, not
	/// System.EventArgs.
	/// </summary>
	[Guid("9BC0C320-A677-494e-823C-1067464A6013")]
	[ClassInterface(ClassInterfaceType.None)]
	public class DebugEventArgs : EventArgs, IDebugEventArgs
	{
		private DebugData	debugData;

		internal DebugEventArgs(DebugData data)
		{
			debugData = data;
		}
		
		public DebugData Data
		{
			get
			{
				return debugData;
			}
		}
	}
	
	public delegate void DebugEventHandler(object sender, DebugEventArgs e);
}
