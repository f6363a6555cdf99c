using System;
using System.Runtime.Serialization;
namespace FensaFen.Core
{
    /// <summary>
    /// Created to describe failed assertions within FensaFen components.
    /// </summary>
    [Serializable]
    public class AssertionException : FensaFenException
    {
        /// <summary>Constructs a new instance.</summary>
        public AssertionException() { }
        /// <summary>Constructs a new instance.</summary>
        /// <param name="pMessage">The error message.</param>
        public AssertionException(string pMessage) : base(pMessage) { }
        /// <summary>Constructs a new instance.</summary>
        /// <param name="pMessage">The error message.</param>
        /// <param name="pException">The inner exception.</param>
        public AssertionException(string pMessage, Exception pException) : base(pMessage, pException) { }
        /// <summary>Constructs a new instance.</summary>
        /// <param name="pMessage">The error message.</param>
        /// <param name="pMessageArgs">Arguments for formatting of the message.</param>
        public AssertionException(string pMessage, params object[] pMessageArgs) : base(string.Format(pMessage, pMessageArgs)) { }
        /// <summary>Constructs a new instance.</summary>
        /// <param name="pInfo">Serialize information.</param>
        /// <param name="pContext">Serialization context.</param>
        protected AssertionException(SerializationInfo pInfo, StreamingContext pContext) : base(pInfo, pContext) { }
    }
}
