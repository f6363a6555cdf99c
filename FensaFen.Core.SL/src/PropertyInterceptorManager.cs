/*
 * Keeps a process-wide registry of interceptor actions, grouped per target type, and of registered
 * property interceptors, so actions can be looked up per property name and mode and the affected
 * interceptors are reset when actions change. Actions come either from AddAction or from methods
 * marked with PropertyInterceptorAttribute, found by reflection the first time a type is touched.
 * Each type gets one TargetGroup linked to its base type's group, so action lookups climb the
 * inheritance chain. Registered interceptors sit in a TypeInterceptorMap whose per-type
 * collections link down to subclasses, so a change on a base type reaches interceptors of derived
 * types. Each public instance method and Register take the instance lock before touching either
 * map.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace FensaFen.Core {
  public sealed class PropertyInterceptorManager {
    /// <summary>
    /// __lock is assigned before the first instance is created, and the static constructor runs
    /// before CurrentInstance can be read.
    /// </summary>
    static PropertyInterceptorManager() {
      __lock = new Object();
      __instance = new PropertyInterceptorManager();
    }

    private PropertyInterceptorManager() {
    }

    public static PropertyInterceptorManager CurrentInstance {
      get { lock (__lock) { return __instance; } }
      set {
        lock (__lock) {
          // Assigning null installs a fresh empty manager; the outgoing instance is dropped
          // without resetting its interceptors.
          if (value == null) {
            __instance = new PropertyInterceptorManager();
          } else {
            // Calls Reset on every interceptor registered with the outgoing instance before the
            // new instance replaces it.
            __instance.ResetAllActions();
            __instance = value;
          }
        }
      }
    }

    public void DiscoverInterceptorsFromAttributes(Type typeContainingInterceptors) {
      // A null type is ignored here, whereas GetActions throws for a null type.
      if (typeContainingInterceptors == null) return;
      // Runs attribute discovery for this type (and its base types) only the first time the type
      // is seen; later calls do nothing. Like the other public methods, it takes the instance
      // lock.
      lock (_lock) {
        GetTargetGroup(typeContainingInterceptors);
      }
    }

    public void AddAction(PropertyInterceptorAction interceptorAction) {
      if (interceptorAction == null) return;
      lock (_lock) {
        // Getting the group can run attribute discovery first, so the duplicate-key check in
        // TargetGroup.AddAction also sees keys declared through attributes.
        var targetGroup = GetTargetGroup(interceptorAction.TargetType);
        targetGroup.AddAction(interceptorAction);
        // Resets interceptors registered for the action's TargetType or any subclass whose
        // direction matches the mode; an action without a TargetName resets all such interceptors
        // regardless of name.
        ResetRelatedInterceptors(interceptorAction);
      }
    }

    public bool RemoveAction(PropertyInterceptorAction interceptorAction) {
      if (interceptorAction == null) return false;
      lock (_lock) {
        var targetGroup = GetTargetGroup(interceptorAction.TargetType);
        // Only the group of the action's own TargetType is searched, by key, and interceptors are
        // reset only when something was actually removed.
        if (targetGroup.RemoveAction(interceptorAction)) {
          ResetRelatedInterceptors(interceptorAction);
          return true;
        } else {
          return false;
        }
      }
    }

    /// <summary>
    /// Returns a new list each call, so callers can hold it after the lock is released.
    /// </summary>
    public IList<PropertyInterceptorAction<TArgs>> GetActions<TArgs>(Type targetType, string targetName, PropertyInterceptorMode mode)
        where TArgs : class, IPropertyInterceptorArgs {
      if (targetType == null) throw new ArgumentNullException("targetType");
      lock (_lock) {
        var targetGroup = GetTargetGroup(targetType);
        return targetGroup.GetActions<TArgs>(targetName, mode);
      }
    }

    private void ResetAllActions() {
      // Takes no instance lock; its only caller, the CurrentInstance setter, holds the static
      // lock.
      _interceptorMap.GetAllPropertyInterceptors().ForEach(pi => pi.Reset());
    }

    internal void Register(PropertyInterceptor propertyInterceptor) {
      lock (_lock) {
        _interceptorMap.Add(propertyInterceptor);
      }
    }

    private void ResetRelatedInterceptors(PropertyInterceptorAction interceptorAction) {
      var interceptors = _interceptorMap.GetPropertyInterceptors(interceptorAction);
      interceptors.ForEach(pi => pi.Reset());
    }

    /// <summary>
    /// Callers hold _lock. The TargetGroup constructor first builds the base type groups
    /// recursively; the group is stored before discovery runs, so discovery that targets this same
    /// type again finds the stored group instead of recursing.
    /// </summary>
    private TargetGroup GetTargetGroup(Type targetType) {
      TargetGroup targetGroup;
      if (!_targetMap.TryGetValue(targetType, out targetGroup)) {
        targetGroup = new TargetGroup(this, targetType);
        _targetMap[targetType] = targetGroup;
        targetGroup.DiscoverInterceptorsFromAttributes(this);
      }
      return targetGroup;
    }

    internal class TypeInterceptorMap {
      /// <summary>
      /// Set false by the first Add and never reset, so lookups short-circuit only until something
      /// is registered.
      /// </summary>
      private bool _isEmpty = true;
      private Dictionary<Type, PropertyInterceptorCollection> _map
        = new Dictionary<Type, PropertyInterceptorCollection>();

      public TypeInterceptorMap() {
      }

      public void Add(PropertyInterceptor pi) {
        _isEmpty = false;
        var pic = GetPropertyInterceptorCollection(pi.TargetType);
        pic.PropertyInterceptors.Add(pi);
      }

      static IEnumerable<PropertyInterceptor> EmptyPropertyInterceptors = Enumerable.Empty<PropertyInterceptor>();
      public IEnumerable<PropertyInterceptor> GetPropertyInterceptors(PropertyInterceptorAction interceptorAction) {
        // Without this early return the lookup below would create collections for the action's
        // type and all its base types.
        if (_isEmpty) return EmptyPropertyInterceptors;
        var pic = GetPropertyInterceptorCollection(interceptorAction.TargetType);
        return pic.GetPropertyInterceptors(interceptorAction.TargetName, interceptorAction.Mode.GetPropertyDirection());
      }

      public IEnumerable<PropertyInterceptor> GetAllPropertyInterceptors() {
        return _map.Values.SelectMany(pic => pic.PropertyInterceptors);
      }

      /// <summary>
      /// Creating a collection also creates one for every base type and links the new one under its
      /// base. Example: the first Add for C deriving from B leaves entries for C, B and Object,
      /// linked Object to B to C.
      /// </summary>
      private PropertyInterceptorCollection GetPropertyInterceptorCollection(Type type) {
        if (!_map.TryGetValue(type, out PropertyInterceptorCollection pic)) {
          pic = new PropertyInterceptorCollection(this, type);
          _map[type] = pic;
          var baseType = type.BaseType;
          if (baseType != null) {
            var baseClassPICollection = GetPropertyInterceptorCollection(baseType);
            if (baseClassPICollection != null) {
              baseClassPICollection.SubclassCollections.Add(pic);
            }
          }
        }
        return pic;
      }

    }

    internal class PropertyInterceptorCollection {

      public PropertyInterceptorCollection(TypeInterceptorMap parentMap, Type targetType) {
        TargetType = targetType;
        PropertyInterceptors = new List<PropertyInterceptor>();
        SubclassCollections = new List<PropertyInterceptorCollection>();
      }

      public Type TargetType { get; private set; }

      public List<PropertyInterceptor> PropertyInterceptors { get; private set; }

      public List<PropertyInterceptorCollection> SubclassCollections { get; private set; }

      /// <summary>
      /// Yields this type's matching interceptors first, then recurses into subclasses; a null
      /// targetName matches every name, but direction must always match.
      /// </summary>
      public IEnumerable<PropertyInterceptor> GetPropertyInterceptors(string targetName, PropertyDirection direction) {
        foreach (var pi in PropertyInterceptors) {
          if (pi.PropertyDirection != direction) continue;
          if (targetName == null) {
            yield return pi;
          } else if (pi.TargetName == targetName) {
            yield return pi;
          }
        }
        foreach (var pic in SubclassCollections) {
          foreach (var pi in pic.GetPropertyInterceptors(targetName, direction)) {
            yield return pi;
          }
        }
      }
    }

    /// <summary>
    /// A TargetGroup is the group of all PropertyInterceptorActions that apply to a 
    /// particular Type. The 'real' TargetType targetted can of course
    /// be a subclass of this base class.
    /// </summary>
    internal class TargetGroup {

      /// <summary>
      /// Builds or reuses the base type's group through the manager, so each group's chain of base
      /// groups exists before it is stored.
      /// </summary>
      public TargetGroup(PropertyInterceptorManager manager, Type targetType) {
        TargetType = targetType;
        NamedTargets = new List<NamedTargetItem>();
        UnnamedTargets = new List<UnnamedTargetItem>();
        var baseType = targetType.BaseType;
        if (baseType != null) {
          BaseTargetGroup = manager.GetTargetGroup(baseType);
        }
      }

      public Type TargetType { get; private set; }

      public void AddAction(PropertyInterceptorAction interceptorAction) {
        // Only keys in this group are checked, not those of base groups, so a subclass may reuse a
        // base class key.
        if (GetAllKeys().Any(k => k.Equals(interceptorAction.Key))) {
          throw BuildKeyException(interceptorAction.Key);
        }
        if (interceptorAction.TargetName == null) {
          UnnamedTargets.Add(new UnnamedTargetItem(interceptorAction));
        } else {
          NamedTargets.Add(new NamedTargetItem(interceptorAction));
        }
      }

      public bool RemoveAction(PropertyInterceptorAction interceptorAction) {
        if (interceptorAction.TargetName == null) {
          var unti = UnnamedTargets.FirstOrDefault(ut => ut.Matches(interceptorAction));
          if (unti != null) {
            UnnamedTargets.Remove(unti);
            return true;
          }
        } else {
          var nti = NamedTargets.FirstOrDefault(nt => nt.Matches(interceptorAction));
          if (nti != null) {
            NamedTargets.Remove(nti);
            return true;
          }
        }
        return false;
      }

      /// <summary>
      /// Order before sorting is this group's named actions, then its unnamed ones, then the base
      /// groups' already sorted result. Example: derived named Order 0 and base unnamed Order -1
      /// give the base action first.
      /// </summary>
      public IList<PropertyInterceptorAction<TArgs>> GetActions<TArgs>(string targetName, PropertyInterceptorMode mode) where TArgs : class, IPropertyInterceptorArgs {
        var namedActions = GetNamedActions<TArgs>(targetName, mode);
        var unnamedActions = GetUnnamedActions<TArgs>(mode);
        IList<PropertyInterceptorAction<TArgs>> result;
        if (BaseTargetGroup != null) {
          var baseActions = BaseTargetGroup.GetActions<TArgs>(targetName, mode);
          result = namedActions.Concat(unnamedActions).Concat(baseActions).ToList();
        } else {
          result = namedActions.Concat(unnamedActions).ToList();
        }
        if (result.Count > 1) {
          // The sort is stable, so equal Order values keep the concatenation order: named before
          // unnamed, derived before base.
          StableSortFns.Sort(result, ListSortDirection.Ascending, (x, y) => x.Order.CompareTo(y.Order));
        }
        return result;
      }

      public void DiscoverInterceptorsFromAttributes(PropertyInterceptorManager manager) {
        // Takes every method declared on the type itself, of any visibility, plus the methods of
        // its public nested types.
        var methods = GetMethods(TargetType)
        .Concat(TargetType.GetNestedTypes(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public).SelectMany(t => GetMethods(t)));

        var targetedMethods = methods.SelectMany(mi => GetPiAttributes(mi).Select(attr => new { Method = mi, Attribute = attr })).ToList();
        // Attributes with no TargetType, or this group's own type, attach here.
        targetedMethods.Where(pair => pair.Attribute.TargetType == null || pair.Attribute.TargetType == this.TargetType)
        .ForEach(pair => AddMethod(pair.Method, pair.Attribute));
        // Attributes naming another type attach to that type's group, which is created and
        // discovered on demand.
        targetedMethods.Where(pair => pair.Attribute.TargetType != null && pair.Attribute.TargetType != this.TargetType)
        .ForEach(pair => {
          var targetType = pair.Attribute.TargetType;
          var targetGroup = manager.GetTargetGroup(targetType);
          targetGroup.AddMethod(pair.Method, pair.Attribute);
        });
      }

      private TargetGroup BaseTargetGroup { get; set; }

      private List<NamedTargetItem> NamedTargets { get; set; }
      private List<UnnamedTargetItem> UnnamedTargets { get; set; }

      private IEnumerable<String> GetAllKeys() {
        return NamedTargets.Select(nt => nt.Key).Concat(UnnamedTargets.Select(ut => ut.Key));
      }

      /// <summary>
      /// Unlike AddAction, this path does no duplicate-key check.
      /// </summary>
      private void AddMethod(MethodInfo method, PropertyInterceptorAttribute attr) {
        if (IsNamedTarget(attr)) {
          NamedTargets.Add(new NamedTargetItem(TargetType, method, attr));
        } else {
          UnnamedTargets.Add(new UnnamedTargetItem(TargetType, method, attr));
        }
      }

      private Exception BuildKeyException(string key) {
        var message = String.Format("Unable to add interceptorAction for TargetType: '{0}' with Key: '{1}'. All PropertyInterceptorActions for each TargetType must have a unique key.", TargetType.ToString(), key);
        return new PropertyInterceptorException(message);
      }

      private IEnumerable<MethodInfo> GetMethods(Type t) {
        return t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
      }

      private IEnumerable<PropertyInterceptorAttribute> GetPiAttributes(MethodInfo method) {
        return method.GetCustomAttributes(typeof(PropertyInterceptorAttribute), false).Cast<PropertyInterceptorAttribute>();
      }

      private bool IsNamedTarget(PropertyInterceptorAttribute attr) {
        return attr.TargetName != null;
      }

      private IEnumerable<PropertyInterceptorAction<TArgs>> GetNamedActions<TArgs>(string targetName, PropertyInterceptorMode mode) where TArgs : class, IPropertyInterceptorArgs {
        // A null targetName matches no named item, since string.Equals(null) is false, so only
        // unnamed and base actions remain.
        return NamedTargets.Where<NamedTargetItem>(nti => nti.TargetName.Equals(targetName) && nti.Mode == mode)
        .Select(nti => nti.GetInterceptorAction<TArgs>());
      }

      private IEnumerable<PropertyInterceptorAction<TArgs>> GetUnnamedActions<TArgs>(PropertyInterceptorMode mode) where TArgs : class, IPropertyInterceptorArgs {
        return UnnamedTargets.Where(uti => uti.Mode == mode)
        .Select(uti => uti.GetInterceptorAction<TArgs>());
      }

    }

    /// <summary>
    /// Holds one action either given directly, with Method and Attribute null, or described by a
    /// method and attribute and built lazily, with InterceptorAction null.
    /// </summary>
    internal abstract class TargetItem {
      protected TargetItem(PropertyInterceptorAction interceptorAction) {
        TargetType = interceptorAction.TargetType;
        InterceptorAction = interceptorAction;
        Mode = interceptorAction.Mode;
        Key = interceptorAction.Key;
        Attribute = null;
        Method = null;
      }
      protected TargetItem(Type targetType, MethodInfo method, PropertyInterceptorAttribute attr) {
        // A null target type falls back to Object.
        TargetType = (targetType == null) ? typeof(Object) : targetType;
        InterceptorAction = null;
        Mode = attr.Mode;
        // A null or empty attribute key falls back to the method name, so two attributes on one
        // method without keys share a key.
        Key = String.IsNullOrEmpty(attr.Key) ? method.Name : attr.Key;
        Attribute = attr;
        Method = method;
      }
      public Type TargetType { get; private set; }
      public PropertyInterceptorAction InterceptorAction { get; protected set; }
      public PropertyInterceptorMode Mode { get; private set; }
      public String Key { get; private set; }
      public PropertyInterceptorAttribute Attribute { get; protected set; }
      public MethodInfo Method { get; protected set; }

      public Boolean Matches(PropertyInterceptorAction interceptorAction) {
        // Compares keys only; RemoveAction relies on this together with the named or unnamed list
        // it searches.
        return interceptorAction.Key.Equals(Key);
      }

    }

    internal class NamedTargetItem : TargetItem {
      public NamedTargetItem(PropertyInterceptorAction interceptorAction) : base(interceptorAction) {
        TargetName = interceptorAction.TargetName;
      }
      public NamedTargetItem(Type targetType, MethodInfo methodInfo, PropertyInterceptorAttribute attr)
          : base(targetType, methodInfo, attr) {
        TargetName = attr.TargetName;
      }
      public String TargetName { get; private set; }

      /// <summary>
      /// The first call fixes the args type: a method-based item builds its action for that TArgs,
      /// and a later call with a different TArgs throws.
      /// </summary>
      public PropertyInterceptorAction<TArgs> GetInterceptorAction<TArgs>() where TArgs : class, IPropertyInterceptorArgs {
        if (InterceptorAction == null) {
          InterceptorAction = PropertyInterceptorAction.BuildInterceptorAction<TArgs>(TargetType, Method, Attribute);
        } else if (InterceptorAction.ArgsType != typeof(TArgs)) {
          throw new Exception("Unexpected InterceptorAction generic type. Expected: " + typeof(TArgs).ToString() + " but got: " + InterceptorAction.ArgsType.ToString());
        }
        return (PropertyInterceptorAction<TArgs>)InterceptorAction;
      }
    }

    internal class UnnamedTargetItem : TargetItem {
      /// <summary>
      /// Caches one converted or built action per args type, so an unnamed item can serve several
      /// TArgs.
      /// </summary>
      private Dictionary<Type, PropertyInterceptorAction> _interceptorActionMap
        = new Dictionary<Type, PropertyInterceptorAction>();
      public UnnamedTargetItem(PropertyInterceptorAction interceptorAction) : base(interceptorAction) {
        // Seeds the cache with the given action under its own args type, so requesting that type
        // returns it unconverted.
        _interceptorActionMap[interceptorAction.ArgsType] = interceptorAction;
      }
      public UnnamedTargetItem(Type targetType, MethodInfo method, PropertyInterceptorAttribute attr)
          : base(targetType, method, attr) {
      }

      public PropertyInterceptorAction<TArgs> GetInterceptorAction<TArgs>() where TArgs : class, IPropertyInterceptorArgs {
        if (!_interceptorActionMap.TryGetValue(typeof(TArgs), out PropertyInterceptorAction pi)) {
          if (Method == null) {
            // happens when an InterceptorAction is added directly.
            pi = InterceptorAction.ConvertTo<TArgs>();
          } else {
            // Each new args type builds a separate action from the same method and attribute.
            pi = PropertyInterceptorAction.BuildInterceptorAction<TArgs>(TargetType, Method, Attribute);
          }
          _interceptorActionMap[typeof(TArgs)] = pi;
        }
        return (PropertyInterceptorAction<TArgs>)pi;
      }

    }

    /// <summary>
    /// Guards __instance only; the instance maps use _lock.
    /// </summary>
    private static object __lock;
    private static PropertyInterceptorManager __instance;

    /// <summary>
    /// One TargetGroup per type seen so far, filled by GetTargetGroup and never emptied.
    /// </summary>
    private readonly Dictionary<Type, TargetGroup> _targetMap = new Dictionary<Type, TargetGroup>();
    /// <summary>
    /// Interceptors added through Register, used to find which ones to reset.
    /// </summary>
    private readonly TypeInterceptorMap _interceptorMap = new TypeInterceptorMap();
    private readonly object _lock = new object();
  }
}
