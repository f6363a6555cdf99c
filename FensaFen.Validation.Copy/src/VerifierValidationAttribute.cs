using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace FensaFen.Validation {
  /// <summary>
  /// Base for data annotation attributes that run verifiers through one static engine shared by all
  /// attributes.
  /// </summary>
  public abstract class VerifierValidationAttribute : ValidationAttribute  {

    /// <summary>
    /// Custom context markers that tell verifiers whether the call came from property-level or
    /// instance-level validation.
    /// </summary>
    internal const string PropertyCustomContext = "ib:Property";
    internal const string InstanceCustomContext = "ib:Instance";

    public static VerifierEngine VerifierEngine {
      get { 
        lock (__lock) { 
          return __verifierEngine; 
        }
      }
      set { 
        lock (__lock) {
          __verifierEngine = value;
        }
      }
    }

    /// <summary>
    /// Caches one default-constructed instance per type, including null when construction fails, so
    /// a failing type is not retried. Access to the dictionary is locked.
    /// </summary>
    protected static Object GetPrototype(Type type) {
      Object instance = null;

      lock (__instanceMap) {
        if (!__instanceMap.TryGetValue(type, out instance)) {
          try {
            instance = Activator.CreateInstance(type);
          } catch {
            instance = null;
          }
          __instanceMap[type] = instance;
        }
      }

      return instance;

    }

    private static VerifierEngine __verifierEngine = new VerifierEngine();
    private static Object __lock = new object();
    private static Dictionary<Type, Object> __instanceMap = new Dictionary<Type, Object>();
    
  }


}
