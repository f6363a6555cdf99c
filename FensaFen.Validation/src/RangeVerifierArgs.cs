using System;
using System.Runtime.Serialization;
using FensaFen.Core;
using FensaFen.Core.Configuration;
using FensaFen.Util;

namespace FensaFen.Validation
{
  /// <summary>
  /// Parameter class for the <see cref="RangeVerifier{T}"/>.
  /// </summary>
  [DataContract]      
  public class RangeVerifierArgs<T> : PropertyValueVerifierArgs  where T : struct {
                 
    /// <summary>
    /// A null bound means that side of the range is open.
    /// </summary>
    private T?   _minValue;
    private T?   _maxValue;                            
    private bool _includeMinEndpoint;
    private bool _includeMaxEndpoint;

    /// <summary>
    /// Constructor for an instance of this type.
    /// </summary>
    /// <param name="applicableType"></param>
    /// <param name="propertyName"></param>
    /// <param name="isRequired"></param>
    /// <param name="displayName"></param>
    /// <param name="minValue"></param>
    /// <param name="includeMinEndpoint"></param>
    /// <param name="maxValue"></param>
    /// <param name="includeMaxEndpoint"></param>
    /// <param name="shouldTreatEmptyStringAsNull"></param>
    public RangeVerifierArgs(Type applicableType, string propertyName, bool isRequired, string displayName,
     T? minValue, bool includeMinEndpoint, T? maxValue, bool includeMaxEndpoint,       
     bool? shouldTreatEmptyStringAsNull = default(bool?))
      :
      base(applicableType, propertyName, isRequired,displayName, shouldTreatEmptyStringAsNull) {
           
      _minValue           = minValue;
      _maxValue           = maxValue;
      _includeMinEndpoint = includeMinEndpoint;
      _includeMaxEndpoint = includeMaxEndpoint;
        
    }

    /// <summary>
    /// Constructor that accepts args of this type.
    /// </summary>
    /// <param name="args"></param>
    public RangeVerifierArgs(RangeVerifierArgs<T> args) : base(args) {

      _minValue = args.MinValue;
      _maxValue = args.MaxValue;
      _includeMinEndpoint = args._includeMinEndpoint;
      _includeMaxEndpoint = args._includeMaxEndpoint;

    }

    public RangeVerifierArgs(VerifierElement element)
      : base(element) {
      // The bounds in configuration are optional and become null when absent.
      _minValue = (T?)element.GetValue("minValue", typeof(T?));

      _maxValue = (T?)element.GetValue("maxValue", typeof(T?));

      // A missing endpoint flag means inclusive. An endpoint is excluded only when the
      // configuration sets it to false.
      _includeMinEndpoint = (element["includeMinEndpoint"] == null) ||
        element.GetValue<bool>("includeMinEndpoint");

      _includeMaxEndpoint = (element["includeMaxEndpoint"] == null) ||
        element.GetValue<bool>("includeMaxEndpoint");
    }

    /// <summary>
    /// Minimum inclusive value that the validator will allow.
    /// </summary>
    [DataMember]        
    public T? MinValue {
      get { return _minValue; }
      set { _minValue = value; }
    }

    /// <summary>
    /// Maximum inclusive value that the validator will allow.
    /// </summary>
    [DataMember]        
    public T? MaxValue {
      get { return _maxValue; }
      set { _maxValue = value; }
    }

    /// <summary>
    /// Whether to include the <see cref="RangeVerifierArgs{T}.MinValue"/> endpoint.
    /// </summary>
    [DataMember]
    public bool IncludeMinEndpoint        
    {
      // With no minimum, this reports false whatever was stored. That does not change what is
      // accepted, because there is no bound.
      get { return (MinValue == null) ? false : _includeMinEndpoint;   }
      set { _includeMinEndpoint = value; }
    }

    /// <summary>
    /// Whether to include the <see cref="RangeVerifierArgs{T}.MaxValue"/> endpoint.
    /// </summary>
    [DataMember]
    public bool IncludeMaxEndpoint {
      // With no maximum, this reports false whatever was stored.
      get { return (MaxValue == null) ? false : _includeMaxEndpoint; }
      set { _includeMaxEndpoint = value; }
    }
  }
}
