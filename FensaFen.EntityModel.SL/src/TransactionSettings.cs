using System;
using System.Runtime.Serialization;

namespace FensaFen.EntityModel {

  /// <summary>
  /// This class is used to specify the transaction settings used in the save changes method.
  /// </summary>
  [DataContract]
  public class TransactionSettings {
    /// <summary>
    /// Gets or sets the default transaction settings
    /// </summary>
    public static TransactionSettings Default {
      get {
        // special attention to thread-safety, use a lock for both get and set
        lock (_default) {
          // Returns the shared instance, not a copy; the internal setters keep outside code in
          // other assemblies from changing it.
          return _default;
        }
      }
      set {
        // special attention to thread-safety, use a lock for both get and set
        lock (_default) {
          // Assigning null resets the defaults to ReadCommitted, one minute and
          // UseTransactionScope true.
          var temp = (value == null) ? new TransactionSettings() : value;
          // Fields are copied into the existing object, so references obtained earlier see the new
          // values.
          _default.IsolationLevel = temp.IsolationLevel;
          _default.Timeout = temp.Timeout;
          _default.UseTransactionScope = temp.UseTransactionScope;
        }
      }
    }

    private static readonly TransactionSettings _default = new TransactionSettings();

    /// <summary>
    /// Initializes a new instance of the TransactionSettings class. 
    /// This constructor initializes IsolationLevel, Timeout, and UseTransactionScope
    /// to IsolationLevel.ReadCommitted, 1 minute, and true, respectively.
    /// </summary>
    public TransactionSettings() {
      IsolationLevel = IsolationLevel.ReadCommitted;
      Timeout = new TimeSpan(0, 1, 0);
      UseTransactionScope = true;
    }

    /// <summary>
    /// Initializes a new instance of the TransactionSettings class. 
    /// </summary>
    /// <param name="isolationLevel">The transaction isolation level to use.</param>
    /// <param name="timeout">The maximum lifetime of the transaction.</param>
    /// <param name="useTransactionScope">Whether to use the System.Transactions.TransactionScope
    /// class. <em>Not currently supported</em></param>
    public TransactionSettings(IsolationLevel isolationLevel, TimeSpan timeout, bool useTransactionScope = true) {
      IsolationLevel = isolationLevel;
      Timeout = timeout;
      UseTransactionScope = useTransactionScope;
    }

    /// <summary>
    /// Indicates whether the transaction is managed using the System.Transactions.TransactionScope
    /// class. <em>Not currently supported</em>
    /// </summary>
    [DataMember]
    public Boolean UseTransactionScope { get; internal set; }

    /// <summary>
    /// The transaction isolation level used for the transaction.
    /// </summary>
    [DataMember]
    public IsolationLevel IsolationLevel { get; internal set; }

    /// <summary>
    /// The maximum lifetime of the transaction.
    /// </summary>
    [DataMember]
    public TimeSpan Timeout { get; internal set; }

    /// <summary>
    /// Determines whether the specified Object is equal to the current Object.
    /// </summary>
    /// <param name="obj">The Object to compare with the current Object.</param>
    /// <returns><c>true</c> if the specified Object is equal to the current Object; otherwise, <c>false</c>.</returns>
    public override Boolean Equals(Object obj) {
      if (obj == null) return false;
      var t = obj as TransactionSettings;
      if (t == null) return false;

      return t.IsolationLevel.Equals(IsolationLevel)
        && t.Timeout.Equals(Timeout)
        && t.UseTransactionScope.Equals(UseTransactionScope);
    }

    /// <summary>
    /// Serves as a hash function for a particular type.
    /// </summary>
    /// <returns>A hash code for the current Object.</returns>
    public override int GetHashCode() {
      // Hashes the same three fields that Equals compares.
      return IsolationLevel.GetHashCode() ^ Timeout.GetHashCode() ^ UseTransactionScope.GetHashCode();
    }
  }
}
