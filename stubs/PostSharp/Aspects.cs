// Stand-in for PostSharp (PostSharp.Aspects): the aspect base class and the interception arguments
// used by FensaFen.Aop. No weaving takes place; a host or test sets Instance and calls the advices.
namespace PostSharp.Aspects {
  using System;
  using PostSharp.Reflection;

  /// <summary>Stand-in: an aspect with one instance per instance of the target class.</summary>
  [Serializable]
  public abstract class InstanceLevelAspect : Attribute {

    /// <summary>The target object this aspect instance belongs to (set by the weaver in PostSharp).</summary>
    public object Instance { get; set; }

    /// <summary>Called when the aspect is initialized for a target instance.</summary>
    public virtual void RuntimeInitializeInstance() {
    }

    /// <summary>Build-time validation of the target type.</summary>
    public virtual bool CompileTimeValidate(Type type) {
      return true;
    }
  }

  /// <summary>Stand-in: indexer arguments of a location (null for properties without index).</summary>
  public class Arguments {
  }

  /// <summary>Stand-in: arguments of a property get/set interception.</summary>
  public class LocationInterceptionArgs {

    public LocationInterceptionArgs(object instance, string locationName, ILocationBinding binding) {
      Instance = instance;
      LocationName = locationName;
      Binding = binding;
    }

    public object Instance { get; set; }
    public string LocationName { get; private set; }
    public ILocationBinding Binding { get; private set; }
    public Arguments Index { get; set; }
    public object Value { get; set; }

    /// <summary>Reads the location through its binding into <see cref="Value"/>.</summary>
    public void ProceedGetValue() {
      var instance = Instance;
      Value = Binding.GetValue(ref instance, Index);
      Instance = instance;
    }

    /// <summary>Writes <see cref="Value"/> to the location through its binding.</summary>
    public void ProceedSetValue() {
      var instance = Instance;
      Binding.SetValue(ref instance, Index, Value);
      Instance = instance;
    }
  }
}
