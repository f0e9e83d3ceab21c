/*
 * Declares three interfaces for COM interop: progress during a copy operation, the outcome of a
 * remove operation, and a session running one remote program. The Guid attribute on each interface
 * fixes its interface identity, each DispId gives a member a fixed dispatch number, and each
 * Description supplies readable text for the member.
 */
namespace LandeDex
{
	using System;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Collections.Generic;
	using System.Windows.Forms;

	using System.ComponentModel;

	/// <summary>
	/// Provides progress information to the user as a copy operation proceeds.
	/// </summary>
	[GuidAttribute("4048F9F7-CDC4-4523-8140-7C7B76FC9735")]
	[Description("Provides progress information to the user as a copy operation proceeds.")]
	public interface IProgressEventArgs 
	{
		/// <summary>
		/// Dispatch numbers do not follow declaration order, so List is 2 and Item is 1; late-bound
		/// callers depend on these numbers, not on the order of members.
		/// </summary>
		[DispId(2)][Description("Gets progress for the entire copy operation.")]
		ListProgress List { get; }
		
		[DispId(1)][Description("Gets progress for the current file or directory in the copy operation.")]
		CopyResult Item { get; }
	}

	/// <summary>
	/// Used to report the result of a file remove operation to a user.
	/// </summary>
	[Description("Provides the results of a requested remove operation.")]
	[GuidAttribute("4FC552F6-329E-45a6-A414-904AE837EB7E")]
	public interface IRemoveResult
	{
		[DispId(3)][Description("Gets the absolute path of the file on the server.")]
		string RemotePath {get;}
		[DispId(2)][Description("Returns true if the item is a directory.")]
		bool IsDirectory {get;}
		/// <summary>
		/// This is exposed as a method rather than a property, unlike the other members here.
		/// </summary>
		[DispId(1)][Description("Gets any Exception that occurred during the operation.")]
		Exception GetException();
	}

	/// <summary>
	/// Interface for a remote session.
	/// </summary>
	[Description("Session over which a single program is remotely executed.")]
	[GuidAttribute("AD5B5191-3DED-4d90-A792-A3C4830DDED2")]
	public interface ISession
	{
		[Description("Executes a command on the remote machine.")]
		[DispId(2)]void ExecCommand(string cmd);
        [Description("Closes this session.")]
		[DispId(1)]void Close();
        [Description("Starts a subsystem on the remote machine.")]
		[DispId(4)]void StartSubSystem(string name);
		[Description("Carries data written by the remote process to the STDERR filedescriptor.")]
		[DispId(5)]Stream Stderr {get;}
		/// <summary>
		/// Both character-cell and pixel sizes are sent in a single call.
		/// </summary>
		[Description("Informs the server that the local terminal dimensions have changed.")]
		[DispId(6)]void WindowDimensionChange(int term_width_characters, int term_height_characters, int term_width_pixels, int term_height_pixels);
		/// <summary>
		/// The cookie is passed as raw bytes; singleConnection corresponds to the SSH X11 request
		/// flag that permits only one forwarded connection.
		/// </summary>
		[Description("Requests X11 forwarding for the current session.")]
		[DispId(3)]void RequestX11Forwarding(string hostname, int port, Byte[] cookie, bool singleConnection);
	}

}
