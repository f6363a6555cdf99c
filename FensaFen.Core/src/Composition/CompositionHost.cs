/*
 * Resolves instances of a requested contract type from two MEF containers, one for custom parts
 * and one for defaults, both loaded through the platform resolver when the single host is first
 * created. Each public lookup turns its acceptDefault flag or its method name into a CheckDefault
 * mode and a creation policy, then calls a core method. The core method first lets the
 * CompositionContext supply the instance. Otherwise it builds a ZeroOrMore import definition
 * through a wrapper that also runs the cardinality check and tracing, and then queries the
 * containers again via GetExportWrappers. A static lock guards both the lazy creation of the host
 * and the one-time initialized event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using System.Reflection;
using FensaFen.Portable.Interfaces;

namespace FensaFen.Core.Composition
{
  /// <summary>
  /// Process-wide host holding two containers: one for custom parts (the probed application
  /// assemblies) and one for parts marked as defaults. Lookups can read either or both, with custom
  /// exports listed ahead of defaults. The containers come from the platform's ContainerLoader.
  /// </summary>
  public class CompositionHost
  {
    /// <summary>
    /// Double-checked creation: the outer null test skips the lock once the host exists, and the
    /// inner test under the lock stops two threads from both constructing it.
    /// </summary>
    public static CompositionHost Instance
    {
      get
      {
        if (__instance == null)
        {
          bool created = false;
          lock (__lockObject)
          {
            if (__instance == null)
            {
              __instance = new CompositionHost();
              created = true;
            }
          }
          // The created flag means only the thread that built the host raises the initialized
          // event, and it does so after leaving the lock, so handlers that read Instance or
          // subscribe again never run while the lock is held.
          if (created) OnCompositionHostInitialized();
        }
        return __instance;
      }
    }

    /// <summary>
    /// Raised when the parts container has been recomposed (a catalog was added).
    /// </summary>
    public static event EventHandler<RecomposedEventArgs> Recomposed;

    /// <summary>
    /// Raised once, when the host has been created. A handler added later is invoked at once.
    /// </summary>
    public static event EventHandler CompositionHostInitialized
    {
      // Before initialization the handler is queued. Afterwards it is called at once, outside the
      // lock, with the host as sender. OnCompositionHostInitialized flips __initialized and takes
      // the queue under the same lock, so a handler added during startup runs once, either from
      // the queue or here.
      add
      {
        lock (__lockObject)
        {
          if (!__initialized)
          {
            __compositionHostInitialized += value;
            return;
          }
        }
        value(__instance, EventArgs.Empty);
      }
      remove
      {
        lock (__lockObject)
        {
          // Only still-queued handlers can be removed; after initialization the queue has been
          // cleared, so this has nothing left to take out.
          __compositionHostInitialized -= value;
        }
      }
    }

    CompositionHost()
    {
      var resolver = PlatformManager.Current;
      // The loader class and method are named as strings and invoked through the platform
      // resolver. Their results are cast to the two container interfaces, so a result of another
      // type makes this cast throw during the first access to Instance.
      _mainContainer = (IPartsCompositionContainer)resolver.CallStaticMethod("FensaFen.Core.PlatformServices.ContainerLoader", "LoadPartsContainer");
      _defaultContainer = (IDefaultCompositionContainer)resolver.CallStaticMethod("FensaFen.Core.PlatformServices.ContainerLoader", "LoadDefaultContainer");
      // Only a parts container that implements IRecomposableContainer can report recomposition;
      // with any other container the static Recomposed event is never raised.
      var recomposable = _mainContainer as IRecomposableContainer;
      if (recomposable != null) recomposable.Recomposed += PartsContainer_Recomposed;
      // ProbeAssemblies reads _mainContainer, so this check must follow its assignment. An empty
      // probe list only produces a trace warning and does not stop construction.
      if (ProbeAssemblies.Count == 0)
      {
        TraceFns.WriteLine("Warning:  No probe assemblies found - your application may not work correctly.");
      }
      else
      {
        TraceFns.WriteLine("Probe Assemblies: " + ProbeAssemblyNames.ToAggregateString(" :: ") +
          "  If this list is unnecessarily large, use CompositionHost.SearchPatterns to modify the search critieria for probed assemblies. If this list does not contain the assembly(ies) holding your a) domain model, b) custom interface implementations, and c) POCO/known types then your application may not work correctly. Ensure that these assemblies are available in the exe/bin folder, and if using CompositionHost.SearchPatterns that the patterns are set appropriately.");
      }
      // The core lookups call these wrappers rather than GetImportDefSingle and
      // GetImportDefMultiple directly. Every argument, including the context, is part of each
      // call, so a change in any of them gives a distinct lookup.
      _getImportDefSingleMemoized = MemoFns.Memoize<Type, CheckDefault, System.ComponentModel.Composition.Primitives.ImportCardinality, CreationPolicy, CompositionContext, ImportDefinition>(
        (t, use, card, pol, cont) => GetImportDefSingle(t, use, card, pol, cont));
      _getImportDefMultipleMemoized = MemoFns.Memoize<Type, CheckDefault, CreationPolicy, CompositionContext, ImportDefinition>(
        (t, use, pol, cont) => GetImportDefMultiple(t, use, pol, cont));
    }

    public ReadOnlyCollection<Assembly> ProbeAssemblies
    {
      get
      {
        // Returns an empty list rather than null when no parts container was loaded. Otherwise
        // each call returns a new read-only copy, so callers cannot alter the container's own
        // collection.
        if (_mainContainer == null) return new List<Assembly>().AsReadOnly();
        return _mainContainer.ProbedAssemblies.ToList().AsReadOnly();
      }
    }

    public ReadOnlyCollection<string> ProbeAssemblyNames { get { return ProbeAssemblies.Select(a => a.FullName).ToList().AsReadOnly(); } }

    static CompositionHost()
    {
      __lockObject = new object();
      // Default pattern takes any file ending in .dll, in any letter case.
      SearchPatterns = new List<string>() { @".*\.([dD][lL][lL])" };
    }

    public static List<string> SearchPatterns { get; set; }

    /// <summary>
    /// Going through Instance creates the host if needed. Catalogs only ever join the parts
    /// container, never the defaults, and a recomposable container then raises Recomposed through
    /// PartsContainer_Recomposed.
    /// </summary>
    public static void Add(ComposablePartCatalog catalog)
    {
      Instance._mainContainer.Add(catalog);
    }

    /// <summary>
    /// Reads by explicit contract name from the defaults container only, bypassing the context, the
    /// type filter and the cardinality checks.
    /// </summary>
    internal T GetDefaultExportedFunc<T>(string contractName)
    {
      return _defaultContainer.GetExportedValue<T>(contractName);
    }

    /// <summary>
    /// The cardinality argument only drives the check. ExactlyOne throws when nothing matches, and
    /// any value other than ZeroOrMore throws when two or more custom exports match.
    /// </summary>
    public T GetExportedInstance<T>(bool acceptDefault = true, ImportCardinality cardinality = ImportCardinality.ZeroOrOne, CreationPolicy policy = CreationPolicy.Any, CompositionContext context = null)
    {
      // A true acceptDefault searches custom parts and defaults together; false searches custom
      // parts only.
      return GetExportedInstanceCore<T>(ToCheckDefault(acceptDefault), cardinality, policy, context);
    }

    public object GetExportedInstance(Type exportedType, bool acceptDefault = true, ImportCardinality cardinality = ImportCardinality.ZeroOrOne, CreationPolicy policy = CreationPolicy.Any, CompositionContext context = null)
    {
      return GetExportedInstanceCore(exportedType, ToCheckDefault(acceptDefault), cardinality, policy, context);
    }

    /// <summary>
    /// NonShared asks MEF for a fresh instance on each call, instead of one shared instance per
    /// export.
    /// </summary>
    public T GetNewExportedInstance<T>(bool acceptDefault = true, CompositionContext context = null)
    {
      return GetExportedInstanceCore<T>(ToCheckDefault(acceptDefault), ImportCardinality.ZeroOrOne, CreationPolicy.NonShared, context);
    }

    /// <summary>
    /// Searches only the defaults container, so a custom implementation is ignored even when one
    /// exists.
    /// </summary>
    public T GetDefaultInstance<T>(CompositionContext context = null)
    {
      return GetExportedInstanceCore<T>(CheckDefault.useDefaultOnly, ImportCardinality.ZeroOrOne, CreationPolicy.Any, context);
    }

    public object GetDefaultInstance(Type exportedType, CompositionContext context = null)
    {
      return GetExportedInstanceCore(exportedType, CheckDefault.useDefaultOnly, ImportCardinality.ZeroOrOne, CreationPolicy.Any, context);
    }

    public T GetNewDefaultInstance<T>(CompositionContext context = null)
    {
      return GetExportedInstanceCore<T>(CheckDefault.useDefaultOnly, ImportCardinality.ZeroOrOne, CreationPolicy.NonShared, context);
    }

    public object GetNewDefaultInstance(Type exportedType, CompositionContext context = null)
    {
      return GetExportedInstanceCore(exportedType, CheckDefault.useDefaultOnly, ImportCardinality.ZeroOrOne, CreationPolicy.NonShared, context);
    }

    public IEnumerable<T> GetExportedInstances<T>(bool acceptDefault = true, CreationPolicy policy = CreationPolicy.Any, CompositionContext context = null)
    {
      // Materialized so the caller gets a fixed list rather than a query that re-enumerates the
      // casts.
      return GetExportedInstancesCore<T>(ToCheckDefault(acceptDefault), policy, context).ToList();
    }

    /// <summary>
    /// Unlike the generic overload, this returns whatever the core method produced without making
    /// another copy.
    /// </summary>
    public IEnumerable GetExportedInstances(Type exportedType, bool acceptDefault = true, CreationPolicy policy = CreationPolicy.Any, CompositionContext context = null)
    {
      return GetExportedInstancesCore(exportedType, ToCheckDefault(acceptDefault), policy, context);
    }

    public IEnumerable<T> GetNewExportedInstances<T>(bool acceptDefault = true, CompositionContext context = null)
    {
      return GetExportedInstancesCore<T>(ToCheckDefault(acceptDefault), CreationPolicy.NonShared, context);
    }

    public IEnumerable GetNewExportedInstances(Type exportedType, bool acceptDefault = true, CompositionContext context = null)
    {
      return GetExportedInstancesCore(exportedType, ToCheckDefault(acceptDefault), CreationPolicy.NonShared, context);
    }

    CheckDefault ToCheckDefault(bool acceptDefault)
    {
      if (!acceptDefault) return CheckDefault.rejectDefault;
      return CheckDefault.acceptDefault;
    }

    /// <summary>
    /// A null result maps to default(T), which is null for reference types and zero-like for value
    /// types, for example 0 for int.
    /// </summary>
    T GetExportedInstanceCore<T>(CheckDefault useExport, ImportCardinality cardinality, CreationPolicy policy, CompositionContext context = null)
    {
      var result = GetExportedInstanceCore(typeof(T), useExport, cardinality, policy, context);
      if (result != null)
      {
        return (T)result;
      }
      else
      {
        return default(T);
      }
    }

    IEnumerable<T> GetExportedInstancesCore<T>(CheckDefault useExport, CreationPolicy policy, CompositionContext context = null)
    {
      // Cast<T> is lazy, so each element is cast only as the caller enumerates it.
      var result = (IEnumerable)GetExportedInstancesCore(typeof(T), useExport, policy, context);
      return result.Cast<T>();
    }

    object GetExportedInstanceCore(Type type, CheckDefault useExport, ImportCardinality cardinality, CreationPolicy policy, CompositionContext context = null)
    {
      context = context ?? CompositionContext.Default;

      // A context can supply its own instance, which bypasses MEF and the cardinality checks
      // entirely.
      var value = context.GetExportedInstance(type);
      if (value != null) return value;

      // Building the definition is where the cardinality check runs, so two custom exports under
      // ZeroOrOne throw here before any instance is returned.
      var importDef = _getImportDefSingleMemoized(type, useExport, cardinality, policy, context);
      // The containers are queried again with the definition to get the exports actually returned.
      var exportWrappers = GetExportWrappers(type, useExport, context, importDef);

      // With acceptDefault the custom exports come first, so a custom implementation wins over a
      // default.
      var exportWrapper = exportWrappers.FirstOrDefault();
      if (exportWrapper != null)
      {
        // Export.Value creates the instance or returns a shared one, depending on the creation
        // policy.
        return exportWrapper.Export.Value;
      }
      else
      {
        return null;
      }
    }

    IEnumerable GetExportedInstancesCore(Type type, CheckDefault useExport, CreationPolicy policy, CompositionContext context = null)
    {
      context = context ?? CompositionContext.Default;

      var value = context.GetExportedInstances(type);
      // As in the single lookup, an enumerable supplied by the context replaces the containers
      // entirely.
      if (value != null) return value;

      var importDef = _getImportDefMultipleMemoized(type, useExport, policy, context);
      var exportWrappers = GetExportWrappers(type, useExport, context, importDef);

      // ToList evaluates Export.Value for every match at once, so each export is created or
      // fetched before this method returns.
      return exportWrappers.Select(ew => ew.Export.Value).ToList();

    }

    private ImportDefinition GetImportDefSingle(Type type, CheckDefault useExport, ImportCardinality cardinality, CreationPolicy policy, CompositionContext context)
    {
      // The definition always asks for ZeroOrMore so MEF itself never throws on several matches;
      // the caller's cardinality is checked separately by CheckSingleExport.
      var importDef = new ContractBasedImportDefinition(
        AttributedModelServices.GetContractName(type),
        AttributedModelServices.GetTypeIdentity(type),
        Enumerable.Empty<KeyValuePair<string, Type>>(),
        ImportCardinality.ZeroOrMore,
        false, true, policy);

      // This export list serves only the check and the trace; the caller fetches the exports again
      // with the returned definition.
      var exportWrappers = GetExportWrappers(type, useExport, context, importDef);

      CheckSingleExport(type, useExport, cardinality, context, exportWrappers);
      return importDef;
    }

    /// <summary>
    /// No cardinality rule applies here; any number of matches, including none, is accepted and
    /// only traced.
    /// </summary>
    private ImportDefinition GetImportDefMultiple(Type type, CheckDefault useExport, CreationPolicy policy, CompositionContext context)
    {
      var importDef = new ContractBasedImportDefinition(
        AttributedModelServices.GetContractName(type),
        AttributedModelServices.GetTypeIdentity(type),
        Enumerable.Empty<KeyValuePair<string, Type>>(),
        ImportCardinality.ZeroOrMore,
        false, true, policy);

      var exportWrappers = GetExportWrappers(type, useExport, context, importDef);

      CheckMultiExport(type, useExport, context, exportWrappers);

      return importDef;
    }

    /// <summary>
    /// Result order is main-container exports first, then defaults. The context's type filter is
    /// applied after the two are merged.
    /// </summary>
    private List<ExportWrapper> GetExportWrappers(Type type, CheckDefault useExport, CompositionContext context, ImportDefinition importDef)
    {
      IEnumerable<ExportWrapper> exports;
      // useDefaultOnly reads only the defaults container, rejectDefault reads only the parts
      // container, and acceptDefault reads both.
      if (useExport == CheckDefault.useDefaultOnly)
      {
        // Wrappers record where each export came from, so defaults can be left out of the
        // duplicate check.
        exports = _defaultContainer.GetExports(importDef).Select(e => new ExportWrapper(e, true));
      }
      else if (useExport == CheckDefault.rejectDefault)
      {
        exports = _mainContainer.GetExports(importDef).Select(e => new ExportWrapper(e, false));
      }
      else
      {
        exports = _mainContainer.GetExports(importDef).Select(e => new ExportWrapper(e, false));
        var defaults = _defaultContainer.GetExports(importDef).Select(e => new ExportWrapper(e, true));
        // Concat keeps the parts container's exports ahead of the defaults, and FirstOrDefault in
        // the single lookup relies on that order.
        exports = exports.Concat(defaults);
      }
      // Because the filter runs after the merge, rejecting every custom export leaves a default in
      // first place. For example, if one custom and one default export match and the filter
      // rejects the custom one, the default is returned.
      var filter = context.GetTypeFilter(type);
      var exportWrappers = exports.Where(ew => filter(ew.Export)).ToList();
      return exportWrappers;
    }

    private static void CheckSingleExport(Type type, CheckDefault useExport, ImportCardinality cardinality, CompositionContext context, List<ExportWrapper> exportWrappers)
    {
      var exportWrapper = exportWrappers.FirstOrDefault();
      // Names the mode for messages: useDefaultOnly becomes "default", rejectDefault becomes
      // "non-default", and acceptDefault becomes "any".
      var exportName = useExport == CheckDefault.useDefaultOnly ? "default" : useExport == CheckDefault.rejectDefault ?
        "non-default" : "any";

      // get a list of implementations that weren't defaults used for error messages
      var foundImplementations = exportWrappers.Where(ew => !ew.IsDefault).ToList();
      // Only non-default matches count here. One custom export plus one default is allowed, but
      // two custom exports throw unless ZeroOrMore was asked for.
      if (cardinality != ImportCardinality.ZeroOrMore && foundImplementations.Count > 1)
      {
        // Building these names evaluates Export.Value, so each candidate implementation is created
        // just to report the error.
        var implementationNamesAggregated = foundImplementations.Select(ew => ew.Export.Value.GetType().AssemblyQualifiedName).ToAggregateString("\n   ");
        var msgMulti = String.Format("CompositionContext: '{0}' - Probed for {1} '{2}' and found more than one implementation - (Error):\n   {3}", context.Name, exportName, type.Name, implementationNamesAggregated);
        TraceFns.WriteLine(msgMulti);
        throw new FensaFenException(msgMulti);
      }

      // Example: under acceptDefault, one custom and one default export give foundImplementations
      // a count of one, so nothing is thrown, and the trace names the custom type because it is
      // listed first.
      if (exportWrapper != null)
      {
        TraceFns.WriteLine(String.Format("CompositionContext: '{0}' - Probed for {1} '{2}' and found '{3}'.", context.Name, exportName, type.Name, exportWrapper.Export.Value.GetType().FullName));
      }
      else
      {
        // Finding nothing throws only for ExactlyOne; ZeroOrOne just traces and returns null.
        if (cardinality == ImportCardinality.ExactlyOne)
        {
          var msgOne = String.Format("CompositionContext: '{0}' - Probed for {1} '{2}' but found no matching exports - (Error)", context.Name, exportName, type.Name);
          TraceFns.WriteLine(msgOne);
          throw new FensaFenException(msgOne);
        }
        // For ZeroOrOne and ZeroOrMore an empty result is only traced, and the caller later
        // returns null.
        var msgZero = String.Format("CompositionContext: '{0}' - Probed for {1} '{2}' and found no matching exports.", context.Name, exportName, type.Name);
        TraceFns.WriteLine(msgZero);
      }
    }

    private static void CheckMultiExport(Type type, CheckDefault useExport, CompositionContext context, List<ExportWrapper> exportWrappers)
    {
      var exportName = useExport == CheckDefault.useDefaultOnly ? "default" : useExport == CheckDefault.rejectDefault ?
        "non-default" : "any";

      // Each export's value is created or fetched just so its concrete type name can be traced.
      if (exportWrappers.Any())
      {
        foreach (var exportWrapper in exportWrappers)
        {
          var exportValue = exportWrapper.Export.Value;
          TraceFns.WriteLine(String.Format("CompositionContext: '{0}' - Probed for {1} '{2}' and found '{3}'.", context.Name, exportName, type.Name, exportValue.GetType().FullName));
        }
      }
      else
      {
        TraceFns.WriteLine(String.Format("CompositionContext: '{0}' - Probed for {1} '{2}' and found no matching exports.", context.Name, exportName, type.Name));
      }
    }

    private void PartsContainer_Recomposed(object sender, RecomposedEventArgs e)
    {
      // Copying the delegate to a local means a handler removed between the null test and the call
      // cannot leave a null to invoke. The host is passed as sender in place of the container.
      var handler = Recomposed;
      if (handler != null) handler(this, e);
    }

    private static void OnCompositionHostInitialized()
    {
      EventHandler handler;
      lock (__lockObject)
      {
        // Setting the flag and taking the queue under one lock is what lets the add accessor
        // choose between queuing and immediate invocation without missing or repeating a handler.
        __initialized = true;
        handler = __compositionHostInitialized;
        __compositionHostInitialized = null;
      }
      if (handler != null) handler(__instance, EventArgs.Empty);
    }

    /// <summary>
    /// Guards both the creation of __instance and the __initialized flag together with the queued
    /// handlers.
    /// </summary>
    static object __lockObject;
    static CompositionHost __instance;
    /// <summary>
    /// Set only by OnCompositionHostInitialized, after __instance has been assigned, and never
    /// reset.
    /// </summary>
    static bool __initialized;
    static EventHandler __compositionHostInitialized;
    IPartsCompositionContainer _mainContainer;
    IDefaultCompositionContainer _defaultContainer;

    /// <summary>
    /// Selects which containers a lookup reads: both, only the parts container, or only the
    /// defaults.
    /// </summary>
    enum CheckDefault { acceptDefault, rejectDefault, useDefaultOnly }

    Func<Type, CheckDefault, ImportCardinality, CreationPolicy, CompositionContext, ImportDefinition>
      _getImportDefSingleMemoized;
    Func<Type, CheckDefault, CreationPolicy, CompositionContext, ImportDefinition>
      _getImportDefMultipleMemoized;

    /// <summary>
    /// Pairs an export with the container it came from, so that CheckSingleExport counts only
    /// non-default matches as duplicates.
    /// </summary>
    private class ExportWrapper
    {
      public ExportWrapper(Export export, bool isDefault)
      {
        Export = export;
        IsDefault = isDefault;
      }

      public Export Export { get; private set; }
      public bool IsDefault { get; private set; }
    }

  }
}
