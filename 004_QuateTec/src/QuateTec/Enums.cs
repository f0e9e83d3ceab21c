/*
 * Defines enums for MIB node status, access, usage and code-generation language, plus the internal
 * TagByte values that identify encoded element types.
 */
using System;

namespace QuateTec
{
	public enum Status
	{
		Uninitialized = 0,
		Current = 1,
		Mandatory = 2,
		Optional = 3,
		Obsolete = 4,
		Deprecated = 5
	}

	public enum Access
	{
		Uninitialized = 0,
		NotAccessible = 1,
		ReadOnly = 2,
		WriteOnly = 3,
		ReadWrite = 4,
		AccessibleForNotify = 5,
		ReadCreate = 6
	}

	public enum Usage
	{
		Identifier = 0,
		Object = 1,
		Table = 2,
		TableEntry = 3,
		TableColumn = 4,
		Group = 5,
		Notification = 6
	}

	public enum Language
	{
		CSharp = 0,
		VisualBasic = 1,
		Cpp = 2
	}

	/// <summary>
	/// Some names share a value: Application and IpAddress are both 0x40, and ContextSpecific and
	/// NoSuchObject are both 0x80, so a cast byte can show either name. PDU tags combine bits; for
	/// example, Get 0xa0 is ContextSpecific 0x80 | Constructed 0x20.
	/// </summary>
	internal enum TagByte
	{
		//UNIVERSAL CLASS
		Uninitialized = 0x00,
		Constructed = 0x20,
		Application = 0x40,
		ContextSpecific = 0x80,
		Int = 0x02,
		OctetString = 0x04,
		Null = 0x05,
		Id = 0x06,
		Sequence = 0x30,
		SetOf = 0x31,

		//APPLICATION CLASS
		IpAddress = 0x40,
		Counter = 0x41,
		Gauge = 0x42,
		TimeTicks = 0x43,
		Opaque = 0x44,
		Nsap = 0x45,
		Counter64 = 0x46,
		UInt = 0x47,

		//CONTEXT SPECIFIC
		Get = 0xa0,
		GetNext = 0xa1,
		Response = 0xa2,
		Set = 0xa3,
		Trap = 0xa4,
		GetBulk = 0xa5,
		Inform = 0xa6,
		Notification = 0xa7,
		Report = 0xa8,

		//NULL SPECIFIC
		NoSuchObject = 0x80,
		NoSuchInstance = 0x81,
		EndOfMibView = 0x82
	}
}
