/*
 * Describes one entry from a directory listing for COM callers. It exposes the entry's SFTP
 * attributes, its relative name, an ls-style long line and its absolute path, all read-only.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Timers;


namespace LandeDex
{
	#region Interface IListEntry
	[
	Guid("46BFD3C3-935C-4174-888A-7025B7C13285"),
	Description("A ListEntry returned by a List command.")
	]
	public interface IListEntry
	{
		/// <summary>
		/// Late-bound clients resolve these properties by number, so renumbering any DispId would
		/// break them.
		/// </summary>
		[DispId(1)]
		[Description("The entry attributes.")]
		SftpFileAttributes Attributes {[Description("The entry attributes.")]get;}

		[DispId(2)]
		[Description("A relative name within the directory.")]
		string FileName {[Description("A relative name within the directory.")]get;}
		
		[DispId(3)]
		[Description("An expanded filename format, similar to what is returned by 'ls -l' on Unix systems.")]
		string LongEntry {[Description("An expanded filename format, similar to what is returned by 'ls -l' on Unix systems.")]get;}

		[DispId(4)]
		[Description("The absolute path location of the entry.")]
		string Path {[Description("The absolute path location of the entry.")]get;}
	}
	#endregion
}
