namespace FensaFen.EntityModel {

   /// <summary> Enum describing how save of POCOs will be handled. </summary>
   public enum PocoSaveMode {
    /// <summary>
    /// Default handling.
    /// </summary>
    Default,
     /// <summary>
     /// Use an EntitySaveAdapter.
     /// </summary>
     UseEntitySaveAdapter,

     /// <summary>
     /// Use methods discovered via a naming convention for Server side save.
     /// </summary>
     UseMethodsDiscoveredViaConvention
   }
}
