using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Reflection;
using FensaFen.Util;
using System.Linq;

namespace FensaFen.UI.WinForms {

  /// <summary>
  /// An abstract class describing a utility object for mapping CLR <see cref="System.Windows.Forms.Control"/> types 
  /// to specific FensaFen UI binders.
  /// </summary>
  public abstract class UIBinderMap {

    private OrderedHashMap mMap = new OrderedHashMap();
    private Dictionary<IUIBinder, IControlConfigurator> mConfiguratorMap = new Dictionary<IUIBinder, IControlConfigurator>();
    private List<string> mSuiteBinderAssemblies = new List<string>();
    private ICollection<Assembly> mControlAssemblies = null;
    private static log4net.ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Clears this <see cref="UIBinderMap"/> of all bindings.
    /// </summary>
    public virtual void Clear() {
      mConfiguratorMap = new Dictionary<IUIBinder, IControlConfigurator>();
      mMap = new OrderedHashMap();
      mSuiteBinderAssemblies.Clear();
      mControlAssemblies = null;
    }

    /// <summary>
    /// Updates the map from all binders in the given assembly.
    /// </summary>
    /// <param name="pAssemblyName">Name of the assembly to bind.</param>
    /// <param name="pBinderBaseType">The base type of <see cref="IUIBinder" /> that child binders must extend 
    /// from to be included.</param>
    public void UpdateMap(string pAssemblyName, Type pBinderBaseType) {
      Assembly lAsm = null;
      if (pAssemblyName.StartsWith("FensaFen.")) {
        lAsm = InternalFns.GetFensaFenAssembly(pAssemblyName, false);
      } else {
        // Load failures are swallowed here and reported by the null check below.
        try {
          lAsm = Assembly.Load(pAssemblyName);
        } catch { }
      }

      if (lAsm == null) {
        Log.Error("Unable to locate assembly: " + pAssemblyName + " for UI binding purposes");
        return;
      }

      UpdateMap(lAsm, pBinderBaseType);
    }
 
    /// <summary>
    /// Updates the map from all binders in the given assembly.
    /// </summary>
    /// <param name="pAssembly">Assembly to bind.</param>
    /// <param name="pBinderBaseType">The base type of <see cref="IUIBinder" /> that child binders must extend 
    /// from to be included.</param>
    public void UpdateMap(Assembly pAssembly, Type pBinderBaseType) {
      string name = pAssembly.GetName().Name;
      // Assemblies are tracked by simple name, so a second assembly with the same name is skipped.
      if (mSuiteBinderAssemblies.Contains(name)) return; // doesn't update map if name already there

      Type[] types = ReflectionFns.GetTypesImplementing(pBinderBaseType, pAssembly);
      if (types.Length == 0) return;
      // The name is recorded only when binder types were found. An assembly with none is scanned
      // again on every call.
      mSuiteBinderAssemblies.Add(name);
      foreach (Type t in types) {
        try {
          UpdateMap(t, false);
        } catch(Exception ex) {
          Log.Error(string.Format("Unable to initialize UI binder for type {0}: {1}", t, ex.Message));
        }
      }

      // remove any null values from any control types without a binder
      foreach (object key in new IterIsolate(mMap.Keys)) {
        if (mMap[key] == null) {
          mMap.Remove(key);
        }
      }
    }

    /// <summary>
    /// Updates the map with an <see cref="IUIBinder" />.
    /// </summary>
    /// <param name="pBinderType">The CLR binder type.  Must implement <see cref="IUIBinder" /></param>
    /// <exception cref="Exception">Thrown if the type specified by <paramref name="pBinderType"/> cannot be 
    /// instantiated as an IUIBinder.</exception>
    public void UpdateMap(Type pBinderType) {
      UpdateMap(pBinderType, true);
    }
    
    /// <summary>
    /// Placeholder null entries are kept until the whole assembly is processed, so a base-type
    /// binder registered later in the same batch fills its placeholder. That placeholder already
    /// sits after its derived types.
    /// </summary>
    private void UpdateMap(Type pBinderType, bool pRemovedUnused) {
      // ignore abstract classes and interfaces
      if (pBinderType.IsAbstract || pBinderType.IsInterface) return;

      // This needs a public parameterless constructor. Failures propagate here and are only logged
      // in the per-assembly path.
      IUIBinder lBinder = (IUIBinder)Activator.CreateInstance(pBinderType);

      // A custom binder class is specified for each type
      if (mMap.ContainsKey(lBinder.ControlType)) {
        mMap[lBinder.ControlType] = lBinder;
        return;
      } else {
        // Register the control's base types (without binders) at the front of mMap,
        // skipping any already present, then the control type itself.
        Type[] lBaseTypes = ReflectionFns.GetBaseTypes(lBinder.ControlType, typeof(Control));
        Array.Reverse(lBaseTypes);

        // Base types with no binder are added as null placeholders so their position is fixed
        // before any binder for them arrives. Any one already present is skipped.
        foreach (Type tControlType in lBaseTypes)
        {
          if (mMap.ContainsKey(tControlType)) continue;
          mMap.Insert(0, tControlType, null);
        }

        // The control type goes to index 0, ahead of its base types. GetBinder scans keys in
        // order, so the most derived registered type matches first.
        mMap.Insert(0, lBinder.ControlType, lBinder);

        // remove any null values from any control types without a binder
        if (pRemovedUnused) {
          foreach (object key in new IterIsolate(mMap.Keys)) {
            if (mMap[key] == null) {
              mMap.Remove(key);
            }
          }
        }
      }
      mControlAssemblies = null;
    }

    /// <summary>
    /// Returns true if any binder in the given assembly 'can design' against a native .NET control.
    /// </summary>
    /// <param name="pAssembly">The dll assembly to search for appropriate binders.</param>
    /// <param name="pBinderType">The binders base type</param>
    public bool IncludesDesignableBindersFrom(Assembly pAssembly, Type pBinderType) {
      if (!mSuiteBinderAssemblies.Contains(pAssembly.GetName().Name)) {
        UpdateMap(pAssembly, pBinderType);
      }

      foreach (IUIBinder lBinder in mMap.Values) {
        // A control type loaded from the global assembly cache counts as a native .NET control.
        if (lBinder.GetType().Assembly.FullName == pAssembly.FullName && lBinder.ControlType.Assembly.GlobalAssemblyCache) {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Returns an <see cref="IControlConfigurator"/> for a given <see cref="IUIBinder" />
    /// </summary>
    /// <param name="pBinder">The binder.</param>
    /// <returns>An control configurator.</returns>
    public IControlConfigurator GetConfigurator(IUIBinder pBinder) {
      IControlConfigurator lConfigurator;
      // Configurators are cached per binder instance, so a replaced binder gets a fresh lookup.
      if (mConfiguratorMap.TryGetValue(pBinder, out lConfigurator)) return lConfigurator;

      Type[] lConfiguratorTypes = ReflectionFns.GetTypesImplementing(typeof(IControlConfigurator), pBinder.GetType().Assembly);
      if (lConfiguratorTypes.Length == 0) {
        // This shared fallback is used when the binder's assembly defines no configurator.
        lConfigurator = BaseControlConfigurator.Instance;
      } else {
        Log.Info(String.Format("Probed for 'IControlConfigurator' and found {0}", lConfiguratorTypes[0]));
        // Only the first configurator type found in the binder's assembly is used, and any others
        // are ignored.
        lConfigurator = (IControlConfigurator)Activator.CreateInstance(lConfiguratorTypes[0]);
      }
      mConfiguratorMap[pBinder] = lConfigurator;
      return lConfigurator;
    }

    /// <summary>
    /// Retrieves the <see cref="IControlConfigurator" /> for the binder of the specified control type.
    /// </summary>
    /// <param name="pControlType">The type of the control whose configurator to retrieve.</param>
    /// <returns>The configurator in question, or null if no binder exists for the control type.</returns>
    public IControlConfigurator GetConfigurator(Type pControlType) {
      IUIBinder lBinder = GetBinder(pControlType);
      if (lBinder == null) return null;
      return GetConfigurator(lBinder);
    }

    /// <summary>
    /// Returns an ICollection of assemblies stored in this map.
    /// </summary>
    public virtual ICollection<Assembly> GetControlAssemblies() {
      // The cache is rebuilt lazily. Registration and Clear reset it to null.
      if (mControlAssemblies == null) {
        Set<Assembly> set = new Set<Assembly>();
        foreach (Type controlType in mMap.Keys) {
          set.Add(controlType.Assembly);
        }
        mControlAssemblies = set.Items;
      }
      return mControlAssemblies;
    }

    /// <summary>
    /// Returns an ICollection of assemblies of all the binders in the UIBinderMaps list of binders.
    /// </summary>
    public virtual ICollection<Assembly> GetBinderAssemblies() {
      Set<Assembly> set = new Set<Assembly>();
      foreach (object binder in mMap.Values) {
        set.Add(binder.GetType().Assembly);
      }
      return set.Items;
    }

    /// <summary>
    /// Returns an ICollectio of all binder and control related assemblies. Control assemblies are gathered explicitly here since
    /// they cannot generally be inferred from the binder list
    /// </summary>
    public virtual ICollection<Assembly> GetAllBinderRelatedAssemblies() {
      Set<Assembly> set = new Set<Assembly>();
      foreach (object binder in mMap.Values) {
        set.Add(binder.GetType().Assembly);
      }
      foreach (Type controlType in mMap.Keys) {
        set.Add(controlType.Assembly);
      }

      return set.Items;
    }

    /// <summary>
    /// Retrieves an <see cref="IUIBinder" /> for the specified control type.
    /// </summary>
    /// <param name="pControlType">The type of control whose binder to retrieve.  A binder registered for 
    /// a base type is used when none is registered for the type itself.</param>
    /// <returns>The binder in question, or null if none is found.</returns>
    public virtual IUIBinder GetBinder(Type pControlType)
    {
      IUIBinder binder = mMap[pControlType] as IUIBinder;
      if (binder != null) return binder;

      foreach(Type controlType in GetControlTypes())
      {
        if (controlType.IsAssignableFrom(pControlType))
        {
          binder = mMap[controlType] as IUIBinder;
          // The resolved binder is cached under the derived type so later lookups hit directly.
          // The derived type then shares that binder instance with its base type.
          mMap.Add(pControlType, binder);
          return binder;
        }
      }
      return null;
    }

    /// <summary>
    /// Retrieves the unique <see cref="IUIBinder" /> of the specified type.  Only one binder of a specific 
    /// type is allowed.
    /// </summary>
    /// <param name="pBinderType">The CLR type of the binder type to retrieve.</param>
    /// <returns>The binder in question</returns>
    /// <exception cref="FensaFenException">Thrown if no binder of the type specified by 
    /// <paramref name="pBinderType"/> is found.</exception>
    public virtual IUIBinder GetBinderOfType(Type pBinderType) {
      foreach (IUIBinder lBoundBinder in GetBinders()) {
        // The match is on the exact type, so subclasses of pBinderType do not count.
        if (lBoundBinder.GetType() == pBinderType) {
          return lBoundBinder;
        }
      }
      string lName = (pBinderType != null) ? pBinderType.Name : "null";
      throw new FensaFenException("Cannot find binder for " + lName);
    }

    /// <summary>
    /// Returns the ordered list of all CLR control types.
    /// </summary>
    public IList GetControlTypes() {
      return new ArrayList(mMap.Keys);
    }

    /// <summary>
    /// Returns a list of unique binders used in this Map.
    /// </summary>
    public IList GetBinders() {
      // The Set collapses the duplicate binder instances that cached derived types add.
      return new ArrayList(new Set(mMap.Values));
    }

  }
}
