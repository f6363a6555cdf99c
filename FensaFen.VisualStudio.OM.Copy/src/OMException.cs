/*
 * Serializable exception type whose constructors can format the message from composite-format
 * arguments.
 */
using System;
using System.Runtime.Serialization;

namespace FensaFen.VisualStudio.OM
{
	[Serializable]
	public class OMException : Exception
	{
		public OMException()
		{
		}

		public OMException(String message) :
			base(message)
		{
		}

		/// <summary>
		/// Formatting happens before the base constructor runs, so a placeholder beyond messageArgs
		/// throws FormatException instead.
		/// </summary>
		public OMException(String message, params object[] messageArgs) :
			base(String.Format(message, messageArgs))
		{
		}

		protected OMException(SerializationInfo pInfo, StreamingContext pContext) :
			base(pInfo, pContext)
		{
		}
	}
}
