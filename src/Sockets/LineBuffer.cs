namespace Weldatia.Net.Sockets
{
	using System;
	using System.Net.Sockets;

	internal class LineBuffer
	{
		#region Member Variables

		string _stringBuffer;
		protected string terminator;

		#endregion

		#region Constructors

		public LineBuffer()
		{
			terminator = "\r\n";
		}

		#endregion

		#region Instance Methods

		public void Append(string data)
		{
			// Append the given string to the end of the internal
			// string buffer
			_stringBuffer += data;
		}

		/// <summary>
		/// Returns null while no full line is buffered and keeps the partial text. "220 ok\r\n33"
		/// returns "220 ok" and leaves "33". Calling this before any Append throws, because the
		/// buffer starts null.
		/// </summary>
		public string ReadLine()
		{
			string line;

			// This method returns from the internal string buffer
			// a line that has been delimited by the terminator.

			int index = _stringBuffer.IndexOf(terminator);

			if (index == -1)
			{
				// -1 indicates end of string was reached without
				// finding line delimiter.
				return null;
			}
			else
			{
				// Grab line segment
				line = _stringBuffer.Substring(0, index);

				// Remove line from string buffer
				_stringBuffer = _stringBuffer.Substring(index + terminator.Length);

				return line;
			}
		}

		#endregion

		#region Properties

		/// <summary>
		/// Sets or Gets the delimiter string
		/// used to split the string buffer into lines.
		/// </summary>

		public string Terminator
		{
			get
			{
				return terminator;
			}
			// A new terminator also applies to text that is already buffered.
			set
			{
				terminator = value;
			}
		}

	}

	#endregion
}
