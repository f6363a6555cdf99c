/*
 * Serializable exception for this package, built from no message, a plain message, or a formatted
 * one.
 */
using System;
using System.Runtime.Serialization;

namespace FensaFen.VisualStudio.OM {
    [Serializable]
    public class OMException : Exception {
        public OMException() {
        }

        public OMException(string message)
            : base(message) {
        }

        /// <summary>
        /// The message is run through string.Format, so its placeholders must match messageArgs or
        /// a FormatException is thrown.
        /// </summary>
        public OMException(string message, params object[] messageArgs)
            : base(string.Format(message, messageArgs)) {
        }

        protected OMException(SerializationInfo pInfo, StreamingContext pContext)
            : base(pInfo, pContext) {
        }
    }
}
