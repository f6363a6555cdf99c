using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Metadata.Edm;
using FensaFen.Core;

namespace FensaFen.EntityModel.Edm.Metadata {
  /// <summary>
  /// Defines possible values for how FensaFen should handle the concurrency on
  /// properties for which the mode is Fixed. They are completely ignored for all
  /// other properties.
  /// </summary>
  /// <remarks>None, AutoGuid, AutoDateTime, AutoIncrement, ServerCallback, ClientImplemented</remarks>
  public class ConcurrencyStrategy : EnumClass {

    protected ConcurrencyStrategy(string name) : base(name,name){
      
    }

    protected ConcurrencyStrategy(string name, string description) : base(name,description){
      
    }

    /// <summary>
    /// The first argument is the parse key and the second is a display text with spaces.
    /// </summary>
    public static ConcurrencyStrategy AutoGuid = new ConcurrencyStrategy("AutoGuid", "Auto Guid");
    public static ConcurrencyStrategy AutoDateTime = new ConcurrencyStrategy("AutoDateTime", "Auto DateTime");
    public static ConcurrencyStrategy AutoIncrement = new ConcurrencyStrategy("AutoIncrement", "Auto Increment");
    public static ConcurrencyStrategy ServerCallback = new ConcurrencyStrategy("ServerCallback", "Server Callback");
    /// <summary>
    /// This instance parses from "Client", not "ClientImplemented".
    /// </summary>
    public static ConcurrencyStrategy ClientImplemented = new ConcurrencyStrategy("Client");
    public static ConcurrencyStrategy None = new ConcurrencyStrategy("None");
    public static ConcurrencyStrategy Default = None;
    /// <summary>
    /// A const string is needed where a compile-time value is required, so it has to match
    /// Default's name by hand.
    /// </summary>
    public const string DefaultValueName = "None";

    public static IEnumerable<ConcurrencyStrategy> GetInstances() {
      return EnumClass.GetInstances<ConcurrencyStrategy>();
    }


  }
}
