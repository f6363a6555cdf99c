using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using FensaFen.Core.Configuration;


namespace FensaFen.Validation {
  /// <summary>
  /// Parameter class for the <see cref="ListVerifier"/>.
  /// </summary>
  [DataContract]
  public class ListVerifierArgs : PropertyValueVerifierArgs {

    /// <summary>
    /// Holds the approved values as given, so later changes to that collection change what is
    /// accepted.
    /// </summary>
    IEnumerable _list;

    public ListVerifierArgs(Type type, string propertyName, bool isRequired, string displayName,  IEnumerable list,       
      bool? shouldTreatEmptyStringAsNull = default(bool?))
      : base(type, propertyName, isRequired, displayName, shouldTreatEmptyStringAsNull) {
        _list = list;     
      }

    /// <summary>
    /// Constructor that accepts args of this type.
    /// </summary>
    /// <param name="args"></param>
    public ListVerifierArgs(ListVerifierArgs args) : base(args) {
      // The copy constructor shares the list reference with the source args rather than copying
      // it.
      _list = args._list;
    }

    /// <summary>
    /// Builds the args from a configuration element whose approved values are read from the "list"
    /// entry.
    /// </summary>
    public ListVerifierArgs(VerifierElement element)
      : base(element) {
      _list = element.GetValue<IEnumerable>("list");
    }

    /// <summary>
    /// The list of approved values.
    /// </summary>
    [DataMember]
    public IEnumerable List {
      get { return _list; }
    }
  }
}
