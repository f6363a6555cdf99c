using System;
using System.Runtime.Serialization;
using FensaFen.Core ;


namespace FensaFen.EntityModel.Edm.Metadata {
  /// <summary>
  /// Represents errors that occurs during metadata operations.
  /// </summary>
  [Serializable()]
  public class EdmMetadataException : FensaFenException {

    /// <summary>
    /// Initializes a new instance of the <see cref="EdmMetadataException" /> class.
    /// </summary>
    public EdmMetadataException() { }

    /// <summary>
    /// Initializes a new instance of the <see cref="EdmMetadataException" /> class.
    /// </summary>
    /// <param name="pMessage">A <see cref="String" /> containing the text of the debugging error message.</param>
    public EdmMetadataException(string pMessage) : base(pMessage) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="EdmMetadataException" /> class with an inner exception.
    /// </summary>
    /// <param name="pMessage">A <see cref="String" /> containing the text of the debugging error message.</param>
    /// <param name="pException">Exception to be wrapped in this exception</param>
    public EdmMetadataException(string pMessage, Exception pException) : base(pMessage, pException) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="EdmMetadataException" /> class with a formatted message.
    /// </summary>
    /// <param name="pMessage">A <see cref="String" /> containing the text of the debugging error message. May contain "{0}" type markers for message arguments.</param>
    /// <param name="pMessageArgs">String format parameters to the message. In processing the {0} items in the message, any object's ToString method will be invoked to a string, including the exception object that the constructor accepts.</param>
    public EdmMetadataException(string pMessage, params object[] pMessageArgs) : base(string.Format(pMessage, pMessageArgs)) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="EdmMetadataException" /> class with serialized data.
    /// </summary>
    /// <param name="pInfo">The <see cref="SerializationInfo" /> that holds the serialized object data about the exception being thrown.</param>
    /// <param name="pContext">The <see cref="StreamingContext" /> that contains contextual information about the source or destination.</param>
    protected EdmMetadataException(SerializationInfo pInfo, StreamingContext pContext) : base(pInfo, pContext) { }
  }
}
