namespace Briderix.Ftp
{
	using System;
	using System.Globalization;

	/// <summary>
	///   Represents a reply from a FTP server or proxy: its text and its three-digit code.
	/// </summary>
	[Serializable()]
	public class Response
	{
		internal Response(string command, string text)
		{
			this.Command = command;
			this.Text = text;

			// The code is the first three characters of the text; a text without them has code 0.
			int code;
			if (text.Length >= 3 && int.TryParse(text.Substring(0, 3), NumberStyles.None, CultureInfo.InvariantCulture, out code))
			{
				this.Code = code;
			}
		}

		/// <summary>
		///   The command the reply answers, or an empty string.
		/// </summary>
		public string Command { get; private set; }

		/// <summary>
		///   The reply's three-digit code, such as 220 or 331.
		/// </summary>
		public int Code { get; private set; }

		/// <summary>
		///   The reply as received.
		/// </summary>
		public string Text { get; private set; }
	}
}
