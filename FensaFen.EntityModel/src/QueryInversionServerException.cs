using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace FensaFen.EntityModel
{
  /// <summary>
  /// An exception resulting from errors that occur during query rewriting on the server.
  /// </summary>
  /// <remarks>An internal exception is never returned to the client.</remarks>
  [Serializable]
  public class QueryInversionServerException : EntityServerException
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="QueryInversionServerException"/> class.
    /// </summary>
    public QueryInversionServerException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="QueryInversionServerException"/> class.
    /// </summary>
    /// <param name="message">The text of a message that describes the error.</param>
    public QueryInversionServerException(string message)
      : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="QueryInversionServerException"/> class.
    /// </summary>
    /// <param name="message">The text of a message that describes the error.</param>
    /// <param name="innerException">An <see cref="System.Exception"/> representing the error that occurred.</param>
    public QueryInversionServerException(string message, Exception innerException)
      : base(message, innerException, PersistenceOperation.Other, PersistenceFailure.Other)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="QueryInversionServerException"/> class
    /// with serialized data.
    /// </summary>
    /// <param name="info"></param>
    /// <param name="context"></param>
    protected QueryInversionServerException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
    }

    ///<summary>
    ///Overridden. Sets the <see cref="T:System.Runtime.Serialization.SerializationInfo" /> with information about the exception.
    ///</summary>
    ///<param name="info">The <see cref="T:System.Runtime.Serialization.SerializationInfo" /> that holds the serialized object data about the exception being thrown.</param>
    ///<param name="context">The <see cref="T:System.Runtime.Serialization.StreamingContext" /> that contains contextual information about the source or destination.</param>
    ///<exception cref="T:System.ArgumentNullException">The <paramref name="info" /> parameter is a null reference (Nothing in Visual Basic).</exception>
    ///<PermissionSet><IPermission class="System.Security.Permissions.FileIOPermission, mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" version="1" Unrestricted="true" /><IPermission class="System.Security.Permissions.SecurityPermission, mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" version="1" Flags="SerializationFormatter" /></PermissionSet>
    [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      // No fields are added, so the base data is all that must round-trip.
      base.GetObjectData(info, context);
    }
  }
}
