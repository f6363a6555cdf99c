using System;
using System.Collections.Generic;

namespace FensaFen.Persistence {
  /// <summary>
  /// Defines a context for validating an entity.
  /// </summary>
  [Serializable]
  public class EntityValidationContext {
    /// <summary>
    /// A free-form value passed to validation handlers. It may be null.
    /// </summary>
    private object mValidationParameter;

    /// <summary>Defines the property that provides the validation parameter.</summary>
    /// <value>An <see cref="Object"/>.</value>
    public object ValidationParameter {
      get { return mValidationParameter; }
      set { mValidationParameter = value; }
    }

    /// <summary>
    /// Constructor which takes a validation parameter.
    /// </summary>
    /// <param name="pValidationParameter">A validation parameter.</param>
    public EntityValidationContext(object pValidationParameter) {
      mValidationParameter = pValidationParameter;
    }

    /// <summary>
    /// A static constructor which can be used as a placeholder if no validation parameter is being used.
    /// </summary>
    public static readonly EntityValidationContext Empty = new EntityValidationContext(null);
  }

  /// <summary>
  /// Represents information about an entity used during its validation
  /// </summary>
  [Serializable]
  public class EntityValidationInfo {
    private bool mIsValid;
    private string mMessage;
    private Entity mEntity;

    /// <summary>Defines the property that provides to the entity being validated.</summary>
    /// <value>An <see cref="Entity"/>.</value>
    /// <remarks>This property is always set in the validation events and should never be set by a handler.</remarks>
    public Entity Entity {
      get { return mEntity; }
      set { mEntity = value; }
    }

    /// <summary>Defines the property indicating if the entity is valid.</summary>
    /// <value>A boolean.</value>
    public bool IsValid {
      // Validity is fixed at construction. Only Entity and Message can change later.
      get { return mIsValid; }
    }

    /// <summary>
    /// Defines a validation message
    /// </summary>
    public string Message {
      get { return mMessage; }
      set { mMessage = value; }
    }

    /// <summary>
    /// A static constructor which can be used as a placeholder when no entity is valid.
    /// </summary>
    public static readonly EntityValidationInfo Valid = new EntityValidationInfo(null,true, string.Empty);

    /// <summary>
    /// Constructor which takes indication of validity and a message
    /// </summary>
    /// <param name="pIsValid">Boolean indicating if the entity is valid</param>
    /// <param name="pMessage">The message associated with the validity.</param>
    public EntityValidationInfo(bool pIsValid, string pMessage)
      : this(null, pIsValid, pMessage) {
    }


    /// <summary>
    /// Constructor which takes the entity, boolean indicating validity and a message
    /// </summary>
    /// <param name="pEntity">Entity being validated</param>
    /// <param name="pIsValid">Boolean indicating if the entity is valid</param>
    /// <param name="pMessage">The message associated with the validity.</param>
    public EntityValidationInfo(Entity pEntity, bool pIsValid, string pMessage) {
      mEntity = pEntity;
      mIsValid = pIsValid;
      mMessage = pMessage;
    }

  }

  /// <summary>
  /// Provides event data for the <see cref="PersistenceManager.GetEntitiesCompleted"/> event.
  /// </summary>
  public class GetEntitiesCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {

    private System.Collections.IList mEntities;
    private int mTimerInterval;

    /// <summary>
    /// Contains the Entities from a <see cref="PersistenceManager.BeginGetEntities(EntityQuery, string)"/> call.
    /// </summary>
    public System.Collections.IList Entities {
      get { 
        // If the call failed, this throws a TargetInvocationException wrapping Error. If it was
        // canceled, it throws InvalidOperationException. Either way it happens before the entities
        // are returned.
        RaiseExceptionIfNecessary();
        return mEntities;
      }
    }

    /// <summary>Returns the <see cref="FensaFenConfig.PersistenceQueryExecutionCheckInterval"/></summary>
    public int TimerInterval {
      get { return mTimerInterval; }
      set { mTimerInterval = value; }
    }

    /// <summary>
    /// Constructor for <see cref="GetEntitiesCompletedEventArgs"/>
    /// </summary>
    /// <param name="pEntities"></param>
    /// <param name="pTimerInterval"></param>
    /// <param name="pException"></param>
    /// <param name="pCanceled"></param>
    /// <param name="pUserState"></param>
    public GetEntitiesCompletedEventArgs(System.Collections.IList pEntities, int pTimerInterval, Exception pException, bool pCanceled, object pUserState)
      : base(pException, pCanceled, pUserState) {
      mEntities = pEntities;
      // The interval is stored as given. No unit or range is applied here.
      mTimerInterval = pTimerInterval;
    }
  }


}
