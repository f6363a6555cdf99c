using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Linq.Expressions;
using FensaFen.Core;
using FensaFen.Core.ComponentModel;
using FensaFen.Validation;
using IDataErrorInfo = System.ComponentModel.IDataErrorInfo;
using INotifyDataErrorInfo = System.ComponentModel.INotifyDataErrorInfo;
using DataErrorsChangedEventArgs = System.ComponentModel.DataErrorsChangedEventArgs;

namespace FensaFen.EntityModel
{
  [DataContract] // DCS

  /// <summary>
  /// A type that is Breeze-manageable but whose instances must be saved or restored as a unit with their owning entity when being serialized.
  /// This type is intended as a base type for types that are sometimes referred to as 'value' or 'mutable' types.  These are types 
  /// whose instances are contained within an instance of an entity, are not themselves entites and may not be found in queries or 
  /// directly saved to the back-end data store.  These types may still have individual properties that may be validated, indicate change  
  /// and restore existing values.  Furthermore, instance of such types may become disconnected from the owning entities they are 
  /// associated with ("detached") and have independent validation and state tracking.
  /// When serialized with an owning entity, they are saved and restored as a unit.
  /// Nested ComplexObject instances within a property of another ComplexObject instance are <b>not</b> currently supported.
  /// </summary>
  public abstract class ComplexObject : IComplexObject, IComplexObjectSvcs, INotifyVerifierResults, 
      INotifyDataErrorInfo, IDataErrorInfo
  {
    /// <summary>
    /// Determines whether the specified System.Object is considered equal to the current ComplexObject instance;
    /// use <b>EntityKey</b> to test entity equality.  
    /// </summary>
    /// <param name="obj">IComplexObject to compare.</param>
    /// <returns>true if obj is considered the same as the current ComplexObject instance; otherwise, false.</returns>
    /// <remarks>This compares the values of all the properties of the two instances.  
    /// The Equals method is overriden for all IComplexObject types.</remarks>
    public bool StructuralEquals(Object obj) {

      // Any argument that is not an IComplexObject, null included, yields false rather than
      // throwing, so callers need no type check first.
      IComplexObject other = obj as IComplexObject;
      if (other == null) return false;
      // Both sides are compared through their aspects, so a ComplexAspect is created on either
      // instance that lacks one.
      return this.ComplexAspect.StructuralEquals(other.ComplexAspect);

    }

    private ComplexAspect _complexAspect;
    /// <summary>
    /// Returns the ComplexAspect associated with this ComplexObject instance.
    /// </summary>
    /// <remarks>
    /// The ComplexAspect class tracks state and container information for this ComplexObject instance.
    /// </remarks>
    [Display(AutoGenerateField = false)]
    public ComplexAspect ComplexAspect
    {
      get
      {
        // The aspect is created lazily on first access, so this getter never returns null, even
        // after SetComplexAspect was given null.
        if (_complexAspect == null)
        {
          _complexAspect = new ComplexAspect(this);
        }
        return _complexAspect;
      }
    }

    /// <summary>
    /// Replaces the aspect outright; the old aspect's state and container links are not carried
    /// over to the new one.
    /// </summary>
    void IComplexObjectSvcs.SetComplexAspect(ComplexAspect complexAspect)
    {
      _complexAspect = complexAspect;
    }

    object IComplexObjectSvcs.ShallowClone()
    {
      // MemberwiseClone copies the _complexAspect reference, so the clone shares this instance's
      // aspect until SetComplexAspect gives it its own.
      return MemberwiseClone();
    }


    #region INotifyVerifierResults Implmentation

    /// <summary>
    /// Every validation and error member below forwards to ComplexAspect, so errors and verifier
    /// results live on the aspect, not on this object.
    /// </summary>
    void INotifyVerifierResults.HandleVerifierResults
      (IEnumerable<VerifierResult> verifierResults, VerifierExecutionModes executionMode) {

      ((INotifyVerifierResults)ComplexAspect).HandleVerifierResults(verifierResults, executionMode);
    }

    IEnumerable INotifyVerifierResults.GetVerifiableChildren()
    {

      return ((INotifyVerifierResults)ComplexAspect).GetVerifiableChildren();

    }

    IEnumerable<string> INotifyVerifierResults.GetPropertyNames(VerifierResult verifierResult) {

      return ((INotifyVerifierResults)ComplexAspect).GetPropertyNames(verifierResult);

    }

    #endregion


    #region INotifyDataErrorInfo Implementation


    bool INotifyDataErrorInfo.HasErrors
    {
      get
      {
        return ((INotifyDataErrorInfo)ComplexAspect).HasErrors;
      }
    }

    /// <summary>
    /// Handlers are attached to the aspect's event; replacing the aspect later leaves them on the
    /// old one.
    /// </summary>
    event EventHandler<DataErrorsChangedEventArgs> INotifyDataErrorInfo.ErrorsChanged
    {
      add
      {
        ((INotifyDataErrorInfo)ComplexAspect).ErrorsChanged += value;
      }
      remove
      {
        ((INotifyDataErrorInfo)ComplexAspect).ErrorsChanged -= value;
      }

    }

    IEnumerable INotifyDataErrorInfo.GetErrors(string propertyName)
    {
      return ((INotifyDataErrorInfo)ComplexAspect).GetErrors(propertyName);
    }

    #endregion

    #region IDataErrorInfo Implementation

    string IDataErrorInfo.Error
    {
      get
      {
        return ((IDataErrorInfo)ComplexAspect).Error;
      }
    }

    // Hook up the errors of all property/verifier pairs.
    string IDataErrorInfo.this[string columnName]
    {
      get
      {
        return ((IDataErrorInfo)ComplexAspect)[columnName];
      }
    }

    #endregion


    #region Serialization - Loading and Restoring graph from DataService

    [OnSerializing]
    internal void OnSerializing(StreamingContext context)
    {

      // The thread-local context is wrapped in a new instance, so state set on it during this
      // object's serialization stays with this object.
      var thisSerializationContext = SerializationContext.ThreadLocalValue;
      if (thisSerializationContext != null)
      {
        SerializationContext = new SerializationContext(thisSerializationContext);
      }
      else
      {
        // The field is cleared so that a context left from an earlier run cannot leak into this
        // one.
        SerializationContext = null;
      }

      // A missing context, or one still marked Deserializing, is replaced by the shared
      // Serializing context, so the aspect always sees the Serializing state here.
      if (SerializationContext == null || SerializationContext.State == SerializationState.Deserializing)
      {
        SerializationContext = SerializationContext.Serializing;
      }

      // Copy the serialization context into the complex aspect.
      ComplexAspect.SerializationContext = SerializationContext;
    }


    [OnSerialized]
    internal void OnSerialized(StreamingContext context)
    {
      // Clearing the field lets the property fall back to the thread-local context on the next
      // run; the aspect is cleared as well so the two stay in step.
      SerializationContext = null;
      ComplexAspect.SerializationContext = null;
    }

    [OnDeserializing]
    internal void OnDeserializingMethod(StreamingContext context)
    {
      // OnDeserializing is the opposite of the Serializing case
      SerializationContext = SerializationContext.Deserializing;
      ComplexAspect.SerializationContext = SerializationContext;
    }

    [OnDeserialized]
    internal void OnDeserializedMethod(StreamingContext context)
    {
      SerializationContext = null;
      ComplexAspect.SerializationContext = null;
    }

    #endregion

    // Checks first _serializationContext
    // Then checks for the thread-static context
    /// <summary>
    /// SerializationContext associated with this complex objects serialization; 
    /// else thread-static context (for de/serialization) or null.
    /// Caller should test for null.
    /// </summary>
    protected internal SerializationContext SerializationContext
    {
      get
      {
        // A context stored on the instance wins over the thread-local one; null is returned only
        // when both are absent.
        if (_serializationContext != null) return _serializationContext;

        var currentContext = SerializationContext.ThreadLocalValue;
        if (currentContext != null)
        {
          return currentContext;
        }

        return null;
      }
      set
      {
        _serializationContext = value;
      }
    }

    public class EntityPropertyNames
    {

    } // End of EntityPropertyNames class

    #region Privates

    private SerializationContext _serializationContext;

    #endregion
  } // end class ComplexObject
}
