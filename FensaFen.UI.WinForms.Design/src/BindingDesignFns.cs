/*
 * Design-time helpers for a WinForms binding designer. They gather exported types from the core UI
 * assemblies, the selected project and its references, user assemblies and binder assemblies,
 * cache the result, and filter it into control types that a binder map can configure and converter
 * types that suit a data type. Naming-convention and control-suite settings are read and written
 * as DTE globals through a lazily created DTEHelper, so most members need a running DTE. The type
 * caches are static, shared by all callers, and cleared only by RefreshAssemblies. The suite
 * selection and the preferred suite drive ControlBinderMap.Instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

using EnvDTE;

using FensaFen.DevTools.DTE;
using FensaFen.Util;
using FensaFen.UI;
using FensaFen.UI.WinForms;

namespace FensaFen.UI.WinForms.Design {
  public static class BindingDesignFns {

    /// <summary>
    /// Both caches are cleared because the converter list is built from the type list.
    /// PreLoadSuites still runs at most once per process, since nothing here resets msSuitesLoaded.
    /// </summary>
    public static void RefreshAssemblies() {
      msAssemblyTypes = null;
      msAllConverterTypes = null;
      PreLoadSuites();
      GetAllValidTypes();
    }

    /// <summary>
    /// Returns the cached list instance itself, so a caller that changes it changes the cache for
    /// everyone. An assembly whose exported types cannot be read adds nothing and raises no error.
    /// </summary>
    public static List<Type> GetAllValidTypes() {
      if (msAssemblyTypes != null) return msAssemblyTypes;
      var allTypes = new List<Type>();
      foreach (var asm in GetAllAssemblies()) {
        try { allTypes.AddRange(asm.GetExportedTypes()); }
        catch { /* just don't include types that we cannot browse */ }
      }
      msAssemblyTypes = allTypes;
      return msAssemblyTypes;
    }

    /// <summary>
    /// The flag is set before the loop, so even if a registration throws, later calls do not retry.
    /// Suites without a binders assembly are skipped.
    /// </summary>
    private static void PreLoadSuites() {
      if (msSuitesLoaded) return;
      msSuitesLoaded = true;
      foreach (var suite in ControlSuite.AllSuites) {
        if (suite.BindersAssembly == null) continue;
        ControlBinderMap.Instance.UpdateMap(suite.BindersAssembly, typeof(ControlDataBinder));
      }
    }

    private static void LoadSelectedSuites() {
      foreach (var suite in SelectedControlSuites) {
        ControlBinderMap.Instance.UpdateMap(suite.BindersAssembly, typeof(ControlDataBinder));
      }
    }

    /// <summary>
    /// True only when the binder's type lives in the binders assembly of a selected suite. A binder
    /// from the assembly of an unselected suite gives false.
    /// </summary>
    public static bool IncludeBinder(IUIDataBinder pBinder) {
      foreach (ControlSuite suite in SelectedControlSuites) {
        if (pBinder.GetType().Assembly != suite.BindersAssembly) continue;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Recursion is depth-first, so a control comes before its descendants in the result. Children
    /// of an unsited control are still searched.
    /// </summary>
    public static List<Control> GetBindableControls(Control pParent) {
      var controls = new List<Control>();
      foreach (Control ctrl in pParent.Controls) {
        // Sited controls are controls sitting on the pWin root form/ControlDesigner.
        // Non-sited controls are inside user controls (which are themselves sited).
        if (ctrl.Site != null) controls.Add(ctrl);
        if (ctrl.Controls.Count > 0) controls.AddRange(GetBindableControls(ctrl));
      }
      return controls;
    }

    /// <summary>
    /// A type is kept when it implements IComponent, has a binder in the map, passes the suite
    /// filter and is accepted by its configurator. The result is sorted with TypeComparer.
    /// </summary>
    public static List<Type> GetControlTypes(UIDataBinderMap pBinderMap) {
      var types = new List<Type>();
      foreach (var type in GetAllValidTypes()) {
        if (!IsAssignableFrom(typeof(System.ComponentModel.IComponent), type)) continue;
        var binder = (IUIDataBinder)pBinderMap.GetBinder(type);
        if (binder == null) continue;
        // This is an exact type check, so a map that derives from ControlBinderMap is not filtered
        // by suite.
        if (pBinderMap.GetType() == typeof(ControlBinderMap)) {
          if (!IncludeBinder(binder)) continue;
        }
        var configurator = pBinderMap.GetConfigurator(binder);
        if (!configurator.CanConfigureControl(type)) continue;
        types.Add(type);
      }
      types.Sort(new TypeComparer());
      return types;
    }

    /// <summary>
    /// Only types with a binder that IsSuitableBinder accepts for the declaration are kept, in the
    /// input order.
    /// </summary>
    public static BindableList<Type> GetCompatibleControlTypes(UIDataBinderMap pBinderMap, IList<Type> pValidControlTypes, BindingDeclaration pDecl) {
      var compatableTypes = new BindableList<Type>();
      foreach (var type in pValidControlTypes) {
        var binder = (DataBinder)pBinderMap.GetBinder(type);
        if (binder == null) continue;
        if (!IsSuitableBinder(binder, pDecl)) continue;
        compatableTypes.Add(type);
      }
      return compatableTypes;
    }

    /// <summary>
    /// Built once from the valid type list and kept until RefreshAssemblies. Each entry is a
    /// concrete IDataConverter other than DataConverter itself.
    /// </summary>
    public static List<Type> GetAllConverterTypes() {
      if (msAllConverterTypes == null) {
        msAllConverterTypes = new List<Type>();
        foreach (var type in GetAllValidTypes()) {
          if (!IsAssignableFrom(typeof(IDataConverter), type)) continue;
          if (type.Equals(typeof(DataConverter))) continue;
          if (type.IsAbstract || type.IsInterface) continue;
          msAllConverterTypes.Add(type);
        }
      }
      return msAllConverterTypes;
    }

    /// <summary>
    /// There are three outcomes: an empty list when no control is chosen, only ListConverter for a
    /// list control, and otherwise converters derived from the data type's default converter type,
    /// sorted by name.
    /// </summary>
    public static List<Type> GetConverterTypes(UIBinderMap pBinderMap, Type pDataType, Type pControlType) {
      var types = new List<Type>();
      // Control may not yet be chosen (i.e., still "NONE")
      if (pControlType == null) return types;
      if (IsListControlType(pBinderMap, pControlType)) {
        types.Add(typeof(ListConverter));
        return types;
      }
      var defaultConverter = DataConverter.GetDefaultConverter(pDataType);
      foreach (var type in GetAllConverterTypes()) {
        // For example, if the default converter for the data type is of some base converter type
        // X, only concrete types assignable to X that can be created without arguments remain.
        if (FilterOutConverterType(type, defaultConverter.GetType())) continue;
        types.Add(type);
      }
      types.Sort(new TypeComparer());
      // The insert happens after sorting, so DefaultConverter is always first whatever its name.
      types.Insert(0, typeof(DefaultConverter));      // Add default converter type at top of the list
      return types;
    }

    /// <summary>
    /// The declaration's default converter is tried first. If it fails and the property type is not
    /// an IList, a ListConverter for the property type is tried.
    /// </summary>
    public static bool IsSuitableBinder(DataBinder pBinder, BindingDeclaration pDecl) {
      var converter = DataConverter.GetDefaultConverter(pDecl.DeclaringType, pDecl.PropertyPath);
      if (IsSuitableBinder(pBinder, converter)) return true;

      // Try with list converter if we didn't work out the first time.
      // We exclude property paths ending with an IList because they are definitely going to use a 
      // regular DataConverter, and those ListConverters are only going to work against property paths ending with
      // a single entity.  We should never construct a ListConverter, however explicitly for this case 
      // (it is created internally and wrapped in a ListFunnelConverter when the declaration is actually used), 
      // so we need to make sure we don't pass one along.
      if (typeof(System.Collections.IList).IsAssignableFrom(pDecl.PropertyType)) return false;

      converter = new ListConverter(pDecl.PropertyType);
      if (IsSuitableBinder(pBinder, converter)) return true;
      return false;
    }

    public static bool IsSuitableBinder(DataBinder pBinder, IDataConverter pConverter) {
      // Both the overall fitness and the base fitness must reach at least UIFitness.VeryLow. If
      // either one is below it, the binder is rejected.
      if (pBinder.GetFitness(pConverter) < UIFitness.VeryLow) return false;

      if (pBinder.GetBaseFitnessInternal(pConverter) < UIFitness.VeryLow) return false;
      return true;
    }

    /// <summary>
    /// Writable entity or enum properties get a ListConverter initialized from the descriptor.
    /// Every other property gets the descriptor's default DataConverter.
    /// </summary>
    public static IDataConverter GetDefaultConverter(Type pDeclaringType, string pPropertyName) {
      var pd = PropertyDescriptorFns.GetPropertyDescriptor(pDeclaringType, pPropertyName);
      var dataType = DBDataTypeAttribute.GetPropertyType(pd);
      IDataConverter converter;
      if (UseListConverter(pd)) {
        converter = new ListConverter(dataType);
        converter.InitializeFrom(pd);
      } else {
        converter = DataConverter.GetDefaultConverter(pd);
      }
      return converter;
    }

    /// <summary>
    /// A null control type or a type without a configurator gives false instead of throwing.
    /// </summary>
    public static bool IsListControlType(UIBinderMap pBinderMap, Type pControlType) {
      if (pControlType == null) return false;
      var configurator = pBinderMap.GetConfigurator(pControlType);
      if (configurator == null) return false;
      return configurator.IsListControlType(pControlType);
    }

    /// <summary>
    /// Compares paths exactly and case-sensitively. Each element is cast to BindingDeclaration, so
    /// the list may hold only declarations.
    /// </summary>
    public static bool DeclarationExists(string pPropertyPath, System.Collections.IList pDeclarations) {
      foreach (BindingDeclaration decl in pDeclarations) {
        if (decl.PropertyPath == pPropertyPath) return true;
      }

      return false;
    }

    public static bool Browsable(PropertyDescriptor pDescriptor) {
      var dataType = DBDataTypeAttribute.GetPropertyType(pDescriptor);
      // DataTable-typed properties are hidden whatever their attributes say.
      if (typeof(DataTable).IsAssignableFrom(dataType)) return false;
      return BindingBrowsable(pDescriptor);
    }

    /// <summary>
    /// A property without BindingBrowsableAttribute is browsable by default. A null descriptor is
    /// not browsable.
    /// </summary>
    public static bool BindingBrowsable(PropertyDescriptor pDescriptor) {
      if (pDescriptor == null) return false;
      var attribute = (BindingBrowsableAttribute)pDescriptor.Attributes[typeof(BindingBrowsableAttribute)];
      return attribute == null || attribute.IsBrowsable;
    }

    /// <summary>
    /// Slides a pArea-sized rectangle down by pStride until it overlaps no child of pParent.
    /// Example: start (10,10), stride 30, area 100x20, and one child at (0,0) sized 200x25. The
    /// first target spans Y 10 to 30 and overlaps, while (10,40) spans Y 40 to 60 and is free, so
    /// (10,40) is returned.
    /// </summary>
    public static Point FindOpenLocation(Control pParent, Point pSearchStart, int pStride, Size pArea) {
      var start = pSearchStart;
      while (true) {
        var intersects = false;
        foreach (Control ctrl in pParent.Controls) {
          var intersection = new Rectangle(ctrl.Location, ctrl.Size);
          var target = new Rectangle(start, pArea);
          if (intersection.IntersectsWith(target)) {
            intersects = true;
            break;
          }
        }
        if (!intersects) break;
        // This check runs only after an overlap is found, so a free spot below Y 1000 is still
        // returned. While overlaps continue past that point, the search gives up with (0,0).
        if (start.Y > 1000) {
          start = new Point(0, 0);
          break;
        }
        start += new Size(0, pStride);
      }
      return start;
    }

    /// <summary>
    /// Returns an empty list when no project is selected. The project's own assembly and every
    /// loadable reference are added, and references that cannot be loaded are left out. Sorting by
    /// full name means the project assembly has no fixed position.
    /// </summary>
    public static List<Assembly> GetReferencedAssemblies() {
      var assemblies = new List<Assembly>();
      var proj = DteHelper.SelectedProject;
      if (proj == null) return assemblies;
      var asm = GetAssembly(FensaFen.DevTools.DTE.DTEHelper.GetAssemblyName(proj));
      if (asm != null) assemblies.Add(asm);
      foreach (VSLangProj.Reference pRef in DteHelper.GetReferences(proj)) {
        asm = GetAssembly(pRef);
        if (asm != null) assemblies.Add(asm);
      }
      assemblies.Sort(new AssemblyComparer());
      return assemblies;
    }

    public static bool ReferenceExistsOnCurrentProject(string pReferenceName) {
      return DteHelper.GetReference(DteHelper.SelectedProject, pReferenceName) != null;
    }

    /// <summary>
    /// Adds the reference only when it is missing, so repeated calls do not duplicate it.
    /// </summary>
    public static void AddReferenceToCurrentProject(string pReferenceName, bool specificVersion = true) {
      if (!ReferenceExistsOnCurrentProject(pReferenceName)) DteHelper.AddReference(DteHelper.SelectedProject, pReferenceName, specificVersion);
    }

    public static void RemoveReferenceOnCurrentProject(string pReferenceName) {
      DteHelper.RemoveReference(DteHelper.SelectedProject, pReferenceName);
    }

    public static EnvDTE.Project GetCurrentProject() {
      return DteHelper.SelectedProject;
    }

    /// <summary>
    /// Created on first use and cached. Throws FensaFenException when no DTE is available.
    /// </summary>
    public static DTEHelper DteHelper {
      get {
        if (msDteHelper == null) {
          var dte = FensaFen.DevTools.DTE.DTEHelper.GetCurrentDTE();
          if (dte == null) {
            throw new FensaFenException("Unable to get DTE");
          }
          msDteHelper = new DTEHelper(dte);
        }
        return msDteHelper;
      }
    }

    /// <summary>
    /// Only declarations that are both autopopulated and bound are renamed, and all others keep
    /// their control names.
    /// </summary>
    public static void UpdateNamingConvention(BindingDeclaration pDecl) {
      if (pDecl.IsAutopop && pDecl.Bound)
        pDecl.UIControlName = FormatDesignName(pDecl.PropertyPath, pDecl.UIControlType, NamingConventionFormatString, UseLowerCamelCase);
    }

    /// <summary>
    /// pPropertyName fills {0} and the control type's short name fills {1}. Example: format
    /// "{0}{1}", lowercase on, property "CustomerName" after CamelCase, control TextBox. Here {0}
    /// comes first, so the result is "customerNameTextBox".
    /// </summary>
    public static string FormatDesignName(string pPropertyName, Type pControlType, string pFormatString, bool pStartWithLowerCase) {
      string controlName = pControlType.Name;
      pPropertyName = StringFns.CamelCase(pPropertyName);
      if (pStartWithLowerCase) {
        // Exceptions apply, check specifically for exceptions
        int braceIndex = pFormatString.IndexOf('{');
        // A letter right before the first brace, as in "txt{0}", means the name already starts
        // with a literal prefix, so lowercasing is switched off. A brace at index 0 does not
        // count.
        if (braceIndex > 0 && Char.IsLetter(pFormatString[braceIndex - 1])) pStartWithLowerCase = false;
      }
      if (pStartWithLowerCase) {
        // Whichever placeholder appears first is lowercased. For "{1}_{0}" the control name is
        // lowercased instead of the property name.
        if (pFormatString.IndexOf("{0") < pFormatString.IndexOf("{1")) pPropertyName = ToLowerFirstChar(pPropertyName);
        else controlName = ToLowerFirstChar(controlName);
      }
      return String.Format(pFormatString, pPropertyName, controlName);
    }

    public static string NamingConventionFormatString {
      // Read from the DTE globals on every access and not cached here. "{0}{1}" is used when
      // nothing is stored.
      get { return (string)DteHelper.GetGlobal(NamingConventionKey, "{0}{1}"); }
      set { DteHelper.SetGlobal(NamingConventionKey, value); }
    }

    public static bool UseLowerCamelCase {
      // Lowercase naming is on unless a stored value turns it off.
      get { return (bool)DteHelper.GetGlobal(UseLowerCamelCaseKey, true); }
      set { DteHelper.SetGlobal(UseLowerCamelCaseKey, value); }
    }

    /// <summary>
    /// Fitnesses are reset before the preferred suite's binders assembly is marked. The setter of
    /// PreferredControlSuite calls this after each change.
    /// </summary>
    public static void InitializeControlBinderMap() {
      ControlBinderMap.Instance.ResetAllBinderFitnesses();
      ControlBinderMap.Instance.MarkPreferredAssembly(PreferredControlSuite.BindersAssembly);
    }

    private const string NamingConventionKey = "NamingConvention";
    private const string UseLowerCamelCaseKey = "UseLowerCamelCase";
    private const string PreferredControlSuiteKey = "PreferredControlSuite";
    private const string SelectedControlSuitesKey = "SelectedControlSuites";
    private static ControlSuite msPreferredControlSuite;
    private static List<ControlSuite> msSelectedSuites;
    private static DTEHelper msDteHelper;
    /// <summary>
    /// Null means the exported types have not been collected yet. GetAllValidTypes fills this field
    /// on first use.
    /// </summary>
    private static List<Type> msAssemblyTypes;
    private static List<Type> msAllConverterTypes;
    /// <summary>
    /// Set once by PreLoadSuites and never cleared in this class.
    /// </summary>
    private static bool msSuitesLoaded;
    private const char SuiteSeparator = '|';

    /// <summary>
    /// The stored display name is matched against ControlSuite.AllSuites. A missing or unknown name
    /// leaves ControlSuite.Dotnet. The value is then cached for later calls.
    /// </summary>
    public static ControlSuite PreferredControlSuite {
      get {
        if (msPreferredControlSuite == null) {
          msPreferredControlSuite = ControlSuite.Dotnet;
          // Default preferred suite is uninitialized so that it can be overridded by a new default... we save it first time it is changed.
          var str = (string)DteHelper.GetGlobal(PreferredControlSuiteKey, ControlSuite.Dotnet.DisplayName);
          foreach (var suite in ControlSuite.AllSuites) {
            if (str != suite.DisplayName) continue;
            msPreferredControlSuite = suite;
            break;
          }
        }
        return msPreferredControlSuite;
      }
      set {
        // An unchanged value returns early, which skips both the stored write and the binder map
        // reset.
        if (msPreferredControlSuite == value) return;
        DteHelper.SetGlobal(PreferredControlSuiteKey, value.DisplayName);
        msPreferredControlSuite = value;
        InitializeControlBinderMap();
      }
    }

    /// <summary>
    /// Stored as display names joined by SuiteSeparator. The getter keeps usable suites whose names
    /// appear, falls back to Dotnet when none match, then appends the preferred suite if it is
    /// absent. Example: stored "A|B" where B is not usable gives [A], plus the preferred suite when
    /// that is not A.
    /// </summary>
    public static List<ControlSuite> SelectedControlSuites {
      get {
        if (msSelectedSuites == null) {
          // By default only Dotnet's display name is stored.
          var suites = ((string)DteHelper.GetGlobal(SelectedControlSuitesKey, ControlSuite.Dotnet.DisplayName)).Split('|');
          var selectedSuites = new List<ControlSuite>();
          foreach (var suite in ControlSuite.AllSuites) {
            if (!suites.Contains(suite.DisplayName)) continue;
            if (!suite.IsUsable) continue;
            selectedSuites.Add(suite);
          }
          // Ensure Dotnet suite, so that the user could always switch back to it if a mistake
          // was made... or if the suites weren't yet defined.
          if (selectedSuites.Count == 0) selectedSuites.Add(ControlSuite.Dotnet);
          // Ensure PreferredControlSuite... user might have unchecked it (who knows why) but we need it
          // to be loaded because it controls ControlBinderMap.Instance.PreferredAssembly.
          if (!selectedSuites.Contains(PreferredControlSuite)) selectedSuites.Add(PreferredControlSuite);
          msSelectedSuites = selectedSuites;
        }
        return msSelectedSuites;
      }
      set {
        if (msSelectedSuites == value) return;
        // Assigning the same list instance again returns early, so nothing is written. Otherwise
        // the given list becomes the cache and its names are stored.
        msSelectedSuites = value;
        var str = CollectionFns.ToString(value, SuiteSeparator.ToString());
        DteHelper.SetGlobal(SelectedControlSuitesKey, str);
      }
    }

    #region Internal

    public static bool IsAssignableFrom(Type pBaseType, Type pCandidateType) {
      return pBaseType.IsAssignableFrom(pCandidateType);
    }

    /// <summary>
    /// Assemblies are gathered in this order: the two core UI assemblies, the project and its
    /// references, user assemblies, then binder-related assemblies.
    /// </summary>
    private static ICollection<Assembly> GetAllAssemblies() {
      var finder = new Set<Assembly>();
      finder.Add(UIAssemblyFns.LoadQualified("FensaFen.UI"));
      finder.Add(UIAssemblyFns.LoadQualified("FensaFen.UI.WinForms"));
      finder.AddRange(GetReferencedAssemblies());
      finder.AddRange(FensaFen.Core.ReflectionFns.GetUserAssemblies(true));
      finder.AddRange(ControlBinderMap.Instance.GetAllBinderRelatedAssemblies());
      return finder.Items;
    }

    /// <summary>
    /// Returns true to reject a type. A type survives only if it implements IDataConverter and
    /// derives from the base converter type. It must also either declare its own TypeConverter or
    /// be a type for which ConverterTypeConverter can create an instance descriptor.
    /// </summary>
    private static bool FilterOutConverterType(Type pType, Type pBaseConverterType) {
      // Interface or abstract class
      if (!IsAssignableFrom(typeof(IDataConverter), pType)) return true;
      // Not of the desired base data converter type (i.e., DateTimeBaseConverter)
      if (!IsAssignableFrom(pBaseConverterType, pType)) return true;
      // Cannot construct a default instance
      if (!ConverterHasExplicitTypeConverter(pType) &&
           !ConverterTypeConverter.CanCreateInstanceDescriptorForType(pType)) return true;
      return false;
    }

    /// <summary>
    /// True only when a TypeConverterAttribute exists and names a type other than
    /// ConverterTypeConverter. The two are compared by assembly-qualified name string.
    /// </summary>
    private static bool ConverterHasExplicitTypeConverter(Type pConverterType) {
      var attribute = (TypeConverterAttribute)ReflectionFns.GetAttribute(pConverterType, typeof(TypeConverterAttribute));
      if (attribute == null) return false;
      return attribute.ConverterTypeName != typeof(ConverterTypeConverter).AssemblyQualifiedName;
    }

    private static void ShowAssemblyBrowseError(Assembly pAssembly, Exception pException) {
      MessageBox.Show("Warning: Could not browse assembly " +
                      pAssembly.GetName().Name +
                      ". Recompiling and/or closing and reopening the form you are designing should make the assembly available.\n\n" +
                      pException.Message,
                      "Warning",
                      MessageBoxButtons.OK,
                      MessageBoxIcon.Warning);
    }

    private static bool UseListConverter(PropertyDescriptor pDescriptor) {
      // Read-only properties never get a ListConverter, even when they are entities or enums.
      if (pDescriptor.IsReadOnly) return false;
      return UseListConverterForType(DBDataTypeAttribute.GetPropertyType(pDescriptor));
    }

    private static bool UseListConverterForType(Type pDataType) {
      // Single entity
      if (typeof(FensaFen.Persistence.Entity).IsAssignableFrom(pDataType)) return true;
      // Enum
      if (pDataType.IsEnum) return true;
      return false;
    }

    /// <summary>
    /// An assembly already loaded in the AppDomain is preferred over loading by name. Any failure
    /// returns null.
    /// </summary>
    private static Assembly GetAssembly(string pAssemblyName) {
      try {
        var assembly = FindLoadedAssembly(pAssemblyName);
        if (assembly == null) assembly = Assembly.Load(pAssemblyName);
        return assembly;
      }
      catch (Exception) {
        return null;
      }
    }

    /// <summary>
    /// Builds a full assembly name from the reference's name, version and public key token with
    /// neutral culture. If the lookup or load throws, it falls back to loading the bytes of the
    /// file at the reference's path.
    /// </summary>
    public static Assembly GetAssembly(VSLangProj.Reference pRef) {
      try {
        var assemblyName = String.Format("{0}, Version={1}, Culture=neutral, PublicKeyToken={2}", pRef.Name, pRef.Version, pRef.PublicKeyToken);
        var assembly = FindLoadedAssembly(assemblyName);
        if (assembly == null) assembly = Assembly.Load(assemblyName);
        return assembly;
      }
      catch (Exception) {
        return LoadAssemblyAsBytes(pRef.Path);
      }
    }

    /// <summary>
    /// Matches a case-insensitive prefix of FullName and returns the first loaded assembly in
    /// AppDomain order.
    /// </summary>
    private static Assembly FindLoadedAssembly(string pName) {
      foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) {
        if (asm.FullName.StartsWith(pName, StringComparison.InvariantCultureIgnoreCase)) return asm;
      }
      return null;
    }

    /// <summary>
    /// Loads from an in-memory copy of the file, not from its path. Any IO or load error returns
    /// null.
    /// </summary>
    private static Assembly LoadAssemblyAsBytes(string pFilePath) {
      try {
        byte[] unblockedDLL;
        using (var file = System.IO.File.OpenRead(pFilePath)) {
          unblockedDLL = new byte[file.Length];
          file.Read(unblockedDLL, 0, unblockedDLL.Length);
        }
        return Assembly.Load(unblockedDLL);
      }
      catch (Exception) {
        return null;
      }
    }

    /// <summary>
    /// Probes whether a reference can be added by adding it and then removing it again. The removal
    /// runs whether or not the add threw, but only when the reference was absent at the start, so
    /// an existing reference is left in place.
    /// </summary>
    private static bool ReferenceAvailable(string pReferenceName) {
      bool referenceAvailable;
      if (ReferenceExistsOnCurrentProject(pReferenceName)) {
        referenceAvailable = true;
      }
      else {
        try {
          AddReferenceToCurrentProject(pReferenceName);
          referenceAvailable = true;
        }
        catch (Exception) {
          referenceAvailable = false;
        }
        RemoveReferenceOnCurrentProject(pReferenceName);
      }
      return referenceAvailable;
    }

    private static string ToLowerFirstChar(string pValue) {
      // pValue must be non-empty, because index 0 is read.
      return Char.ToLower(pValue[0]) + pValue.Remove(0, 1);
    }

    #endregion
  }
}
