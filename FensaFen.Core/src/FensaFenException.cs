using System;
using System.Runtime.Serialization;

namespace FensaFen.Core
{
    /// <summary>
    /// General purpose FensaFen exception.  Should be thrown any time an exception needs to be
    /// thrown and no more specific exception type is applicable.
    /// </summary>
    [Serializable()]
    public class FensaFenException : System.Exception
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public FensaFenException() { }

        /// <summary>
        /// Creates an <see cref="FensaFenException"/>.
        /// </summary>
        /// <param name="pMessage">Error message.</param>
        public FensaFenException(string pMessage) : base(pMessage) { }

        /// <summary>
        /// Creates an <see cref="FensaFenException"/>.
        /// </summary>
        /// <param name="pMessage">Error message with formatting variables.</param>
        /// <param name="pMessageArgs">Formatting arguments.</param>
        public FensaFenException(string pMessage, params object[] pMessageArgs) : base(string.Format(pMessage, pMessageArgs)) { }


        /// <summary>
        /// Creates an <see cref="FensaFenException"/>.
        /// </summary>
        /// <param name="pMessage">Error message.</param>
        /// <param name="pInnerException">Exception that was caught whilst handling the error.</param>
        public FensaFenException(string pMessage, Exception pInnerException) : base(pMessage, pInnerException)
        { }


        /// <summary>
        /// Serialization constructor.
        /// </summary>
        /// <param name="pInfo">SerializationInfo.</param>
        /// <param name="pContext">StreamingContext.</param>
        protected FensaFenException(SerializationInfo pInfo, StreamingContext pContext) : base(pInfo, pContext) { }
    }
}
