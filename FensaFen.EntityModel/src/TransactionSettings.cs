using System;
using System.Runtime.Serialization;
using System.Transactions;
using FensaFen.Core;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Hold setting for <see cref="EntityManager.SaveChanges"/> <see cref="T:System.Transactions.Transaction"/>. 
  /// </summary>
  [DataContract]
  public class TransactionSettings {

    public TransactionSettings() {
      // Defaults are ReadCommitted, a one minute timeout and a TransactionScope.
      IsolationLevel = IsolationLevel.ReadCommitted;
      Timeout = TimeSpan.FromMinutes(1);
      UseTransactionScope = true;
    }

    /// <summary>
    /// useTransactionScope defaults to true, the same as the parameterless constructor.
    /// </summary>
    public TransactionSettings(IsolationLevel isolationLevel, TimeSpan timeout, Boolean useTransactionScope = true) {
      IsolationLevel = isolationLevel;
      Timeout = timeout;
      UseTransactionScope = useTransactionScope;
    }

    /// <summary>
    /// If true (the default) the <see cref="EntityManager.SaveChanges"/> method will use a <see cref="TransactionScope"/> to participate in an existing
    /// or new distributed transaction.  If set to false, the save operation will run under the current local transaction.
    /// </summary>
    [DataMember]
    public Boolean UseTransactionScope { get; internal set; }

    /// <summary>
    ///  The <see cref="IsolationLevel"/> for a <see cref="TransactionScope"/> that will be used if and when an <b>EntityManager</b> executes any <b>save</b> operation. 
    /// The default value is <b>ReadCommitted</b>.
    /// <remarks>
    /// Although there are many usages of TransactionScopes within the msdn documentation, the primary purpose of a transaction is ultimately to
    /// preserve the concurrency model of a system.  As soon as more than one database client is involved, the need to decide on a particular style 
    /// of optimistic vs pessimistic locking within the database becomes a problem that must be addressed.  The problems associated with concurrently running
    /// transactions can be characterized according to their ability to avoid Dirty Reads, Unrepeatable Reads or Phantom Reads.  TransactionScopes
    /// provide additional flexibility by supporting six different IsolationLevels as detailed below.  For a read only operation that is run outside 
    /// the scope of a transaction the IsolationLevel probably makes no difference, but once we are writing to a database, the decision to 
    /// use a (relatively) relaxed IsolationLevel (like <b>ReadUncommitted</b>) versus a much more stringent level (like <b>Serializable</b>)
    /// becomes an important one both from the stand point of optimizing performance as well as guarding data consistency.
    /// <list type="bullets">
    ///   <item>
    ///   <term>Chaos</term>
    ///   <description>The pending changes from more highly isolated transactions cannot be overwritten. </description>
    ///   </item>
    ///   <item>
    ///   <term>ReadUncommitted</term>
    ///   <description>Allows you to read uncommitted records from other transactions.</description>
    ///   </item>
    ///   <item>
    ///   <term>ReadCommitted</term>
    ///   <description>Ensures that you are not reading uncommitted records from other transactions.</description>
    ///   </item>
    ///   <item>
    ///   <term>RepeatableRead</term>
    ///   <description>
    /// Ensures that you get the same records that were present in the first read during any subsequent reads 
    /// that occur over the commit scope.
    /// </description>
    ///   </item>
    ///   <item>
    ///   <term>Serializable</term>
    ///   <description>
    /// Ensures that you get the same records with every read over the commit scope.
    /// </description>
    ///   </item>
    ///   <item>
    ///   <term>Snapshot</term>
    ///   <description> You always get your own set of records 
    /// from the database. You could say that in this isolation level you work with private instances 
    /// of returned records and your changes do not block any other transactions.</description>
    ///   </item>
    /// </list>
    /// </remarks>
    /// </summary>
    [DataMember]
    public IsolationLevel IsolationLevel { get; internal set; }

    /// <summary>
    /// The <see cref="TimeSpan"/> that will be used if and when an <b>EntityManager</b> executes any <b>save</b> operation. 
    /// The default value is 1 minute.
    /// </summary>
    [DataMember]
    public TimeSpan Timeout { get; internal set; }

    /// <summary>
    /// Copies only isolation level and timeout; UseTransactionScope is not part of
    /// TransactionOptions.
    /// </summary>
    public TransactionOptions ToTransactionOptions() {
      return new TransactionOptions {IsolationLevel = IsolationLevel, Timeout = Timeout};
    }

    /// <summary>
    /// Gets or sets the default settings. Assigning null restores the default values.
    /// </summary>
    public static TransactionSettings Default {
      // The lock makes reads wait for a setter that is copying values.
      get {
        lock (_default) {
          return _default;
        }
      }
      // Values are copied into the existing instance rather than replacing it, so the lock object
      // and any held reference stay the same.
      set {
        lock (_default) {
          // mimic transactions behavior of assigning of null creates default value for us
          var newDefault = value ?? new TransactionSettings();
          _default.IsolationLevel = newDefault.IsolationLevel;
          _default.Timeout = newDefault.Timeout;
          _default.UseTransactionScope = newDefault.UseTransactionScope;
        }
      }
    }
    /// <summary>
    /// Also serves as the lock object, so it must never be reassigned.
    /// </summary>
    private static TransactionSettings _default = new TransactionSettings();

    public override bool Equals(object obj) {
      if (obj == null) {
        return false;
      }

      var otherSettings = obj as TransactionSettings;
      if (otherSettings == null) {
        return false;
      }

      // All three settings must match; the hash code below combines the same three values.
      if (otherSettings.IsolationLevel.Equals(IsolationLevel)) {
        if (otherSettings.Timeout.Equals(Timeout)) {
          return (otherSettings.UseTransactionScope.Equals(UseTransactionScope));
        } 
      }
      return false;
    }

    public override int GetHashCode() {
      return IsolationLevel.GetHashCode() ^ Timeout.GetHashCode() ^ UseTransactionScope.GetHashCode();
    }
  }

}
