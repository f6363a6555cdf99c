using System;
using System.Collections;
using System.ComponentModel;

namespace FensaFen.Verification {

  /// <summary>
  /// Configurations args for list verifiers
  /// </summary>
  [Serializable]
  public class ListVerifierArgs : PropertyValueVerifierArgs {
    /// <summary>
    /// The reference is stored as given, so later changes to the source collection change what
    /// passes.
    /// </summary>
    private readonly IEnumerable mList;

    /// <summary>
    /// List of values to  check against for inclusion
    /// </summary>
    public IEnumerable List => mList;

    /// <summary>
    /// Constructs a new instance
    /// </summary>
    /// <param name="pType">Type whose property to verify</param>
    /// <param name="pPropertyName">Name of the property that will be verified.</param>
    /// <param name="pIsRequired">Whether or not the property is required to be non-null</param>
    /// <param name="pDisplayName">User readable display name</param>
    /// <param name="pList">List of values to include in the search</param>
    public ListVerifierArgs(Type pType, String pPropertyName, Boolean pIsRequired, String pDisplayName, IEnumerable pList) : base(pType, pPropertyName, pIsRequired, pDisplayName) {
      mList = pList;
    }

    /// <summary>
    /// Constructs a new instance
    /// </summary>
    /// <param name="pPropertyDescriptor">Descriptor object for a property that will be verified</param>
    /// <param name="pIsRequired">Whether or not the property is required to be non-null</param>
    /// <param name="pDisplayName">User readable display name</param>
    /// <param name="pList">List of values to include in the search</param>
    public ListVerifierArgs(PropertyDescriptor pPropertyDescriptor, Boolean pIsRequired, String pDisplayName, IEnumerable pList) : base(pPropertyDescriptor, pIsRequired, pDisplayName) {
      mList = pList;
    }

    /// <summary>
    /// Constructs a copy of another instance
    /// </summary>
    /// <param name="pArgs">Configuration details for the verifier</param>
    public ListVerifierArgs(ListVerifierArgs pArgs) : base(pArgs) {
      mList = pArgs.mList;
    }

    /// <summary>
    /// Constructs a new instance (for internal use only)
    /// </summary>
    /// <param name="pElement">Config element data to configure an instance of this class.</param>
    public ListVerifierArgs(VerifierElement pElement) : base(pElement) {
      // The config value named "list" becomes the membership set.
      mList = pElement.GetValue<IEnumerable>("list");
    }
  }
}
