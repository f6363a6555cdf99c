using System;
using System.Collections.Generic;
using System.Linq;

namespace FensaFen.Core {

  /// <summary>
  /// The interception point of one property in one direction (get or set). Runs the
  /// <see cref="PropertyInterceptorAction"/>s that the <see cref="PropertyInterceptorManager"/> holds for
  /// the property: the 'before' actions, then the default action, then the 'after' actions.
  /// </summary>
  public abstract class PropertyInterceptor {

    protected PropertyInterceptor(Type targetType, string targetName, PropertyDirection propertyDirection) {
      TargetType = targetType;
      TargetName = targetName;
      PropertyDirection = propertyDirection;
      PropertyInterceptorManager.CurrentInstance.Register(this);
    }

    /// <summary>Type declaring the property.</summary>
    public Type TargetType { get; private set; }

    /// <summary>Name of the property.</summary>
    public string TargetName { get; private set; }

    /// <summary>Whether this interceptor handles the getter or the setter.</summary>
    public PropertyDirection PropertyDirection { get; private set; }

    /// <summary>
    /// Drops the cached actions; called by the manager when actions of this property change.
    /// </summary>
    public abstract void Reset();
  }

  /// <summary>
  /// A strongly typed <see cref="PropertyInterceptor"/>.
  /// </summary>
  /// <typeparam name="TInstance">Type declaring the property</typeparam>
  /// <typeparam name="TValue">Type of the property</typeparam>
  /// <typeparam name="TArgs">Args handed to each action</typeparam>
  public class PropertyInterceptor<TInstance, TValue, TArgs> : PropertyInterceptor
    where TArgs : PropertyInterceptorArgs<TInstance, TValue> {

    /// <param name="targetName">Name of the property</param>
    /// <param name="propertyDirection">Get or Set</param>
    /// <param name="defaultAction">The action that really reads or writes the value</param>
    /// <param name="argsFactory">Builds the args from the instance and a caller supplied context</param>
    public PropertyInterceptor(string targetName, PropertyDirection propertyDirection,
      Action<TArgs> defaultAction, Func<TInstance, object, TArgs> argsFactory)
      : base(typeof(TInstance), targetName, propertyDirection) {
      DefaultAction = defaultAction;
      ArgsFactory = argsFactory;
    }

    public Action<TArgs> DefaultAction { get; private set; }

    public Func<TInstance, object, TArgs> ArgsFactory { get; private set; }

    /// <summary>
    /// Runs the getter chain and returns the value it leaves in the args.
    /// </summary>
    public TValue GetValue(TInstance instance, object context = null) {
      var args = ArgsFactory(instance, context);
      Execute(instance, args, PropertyInterceptorMode.BeforeGet, PropertyInterceptorMode.AfterGet);
      return args.Value;
    }

    /// <summary>
    /// Runs the setter chain with the value to set.
    /// </summary>
    public void SetValue(TInstance instance, TValue value, object context = null) {
      var args = ArgsFactory(instance, context);
      args.Value = value;
      Execute(instance, args, PropertyInterceptorMode.BeforeSet, PropertyInterceptorMode.AfterSet);
    }

    public override void Reset() {
      lock (_lock) {
        _actions.Clear();
      }
    }

    private void Execute(TInstance instance, TArgs args, PropertyInterceptorMode beforeMode, PropertyInterceptorMode afterMode) {
      // An action that reads or writes this same property again only reaches the default action,
      // unless the manager allows recursive interceptors.
      if (IsRunning(instance) && !PropertyInterceptorManager.CurrentInstance.AllowRecursiveInterceptors) {
        DefaultAction(args);
        return;
      }
      __running.Add(new KeyValuePair<PropertyInterceptor, object>(this, instance));
      try {
        foreach (var action in GetActions(beforeMode)) {
          action.Action(args);
          if (args.Cancel) return;
        }
        DefaultAction(args);
        if (args.Cancel) return;
        foreach (var action in GetActions(afterMode)) {
          action.Action(args);
          if (args.Cancel) return;
        }
      } catch (Exception e) {
        if (args.ExceptionAction == null) throw;
        args.ExceptionAction(e);
      } finally {
        __running.RemoveAt(__running.Count - 1);
      }
    }

    private bool IsRunning(TInstance instance) {
      if (__running == null) __running = new List<KeyValuePair<PropertyInterceptor, object>>();
      return __running.Any(kv => kv.Key == this && ReferenceEquals(kv.Value, instance));
    }

    private IList<PropertyInterceptorAction<TArgs>> GetActions(PropertyInterceptorMode mode) {
      lock (_lock) {
        IList<PropertyInterceptorAction<TArgs>> actions;
        if (!_actions.TryGetValue(mode, out actions)) {
          actions = PropertyInterceptorManager.CurrentInstance.GetActions<TArgs>(TargetType, TargetName, mode);
          _actions[mode] = actions;
        }
        return actions;
      }
    }

    private readonly object _lock = new object();
    private readonly Dictionary<PropertyInterceptorMode, IList<PropertyInterceptorAction<TArgs>>> _actions =
      new Dictionary<PropertyInterceptorMode, IList<PropertyInterceptorAction<TArgs>>>();

    [ThreadStatic]
    private static List<KeyValuePair<PropertyInterceptor, object>> __running;
  }
}
