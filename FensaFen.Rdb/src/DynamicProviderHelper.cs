using System;
using System.Data;
using System.Data.Common;
using System.Reflection;
using FensaFen.Util;


namespace FensaFen.Rdb {
  /// <summary>
  /// <para>
  /// An AdoProviderHelper implementation that uses General .Net Provider infrastructure 
  /// to provide connection access. This class is designed to simplify coding various 
  /// ADO.Net providers that support the General Provider infrastructure. 
  /// </para>
  /// <para>
  /// The core class in this area is DbProvider.DbProviderFactories. 
  /// This class is used to discover all installed providers in the machine.config file. 
  /// DynamicProviderHelper derived classes use DbProviderFactories class 
  /// to determine the assembly name and the type name of the provider. Once it 
  /// has this information, it can use .Net assembly reflection to load this 
  /// provider at run time. The result is that a single class (as opposed to two) 
  /// can be used to access an ADO.Net provider.
  /// </para>
  /// </summary>
  public abstract class DynamicProviderHelper : AdoProviderHelper {

    #region Protected virtual members

    /// <summary>
    /// The name of the provider parameter type to find through reflection.
    /// Each derived class must override.
    /// </summary>
    protected abstract string ParameterTypeName { get; }


    /// <summary>
    /// The assembly name for the underlying provider.
    /// This property can be set for specific providers handled by derived classes.
    /// </summary>
    public string AssemblyName {
      get { return mAssemblyName; }
      set { mAssemblyName = value; }
    }

    /// <summary>
    /// The assembly version for the underlying provider.
    /// This property can be set for specific providers handled by derived classes.
    /// </summary>
    public string AssemblyVersion {
      get { return mAssemblyVersion; }
      set { mAssemblyVersion = value; }
    }

    /// <summary>
    /// The assembly culture for the underlying provider.
    /// This property can be set for specific providers handled by derived classes.
    /// </summary>
    public string AssemblyCulture {
      get { return mAssemblyCulture; }
      set { mAssemblyCulture = value; }
    }

    /// <summary>
    /// The assembly PublicKeyToken for the underlying provider.
    /// This property can be set for specific providers handled by derived classes.
    /// </summary>
    public string AssemblyPublicKeyToken {
      get { return mAssemblyPublicKeyToken; }
      set { mAssemblyPublicKeyToken = value; }
    }

    /// <summary>
    /// The assembly display name for the underlying provider.
    /// </summary>
    public string AssemblyDisplayName {
      get {
        string name = AssemblyName;
        if (AssemblyVersion != null) {
          name = name + ", Version=" + AssemblyVersion;
        }
        if (AssemblyCulture != null) {
          name = name + ", Culture=" + AssemblyCulture;
        }
        if (AssemblyPublicKeyToken != null) {
          name = name + ", PublicKeyToken=" + AssemblyPublicKeyToken;
        }
        return name;
      }
    }

    /// <summary>
    /// The assembly the underlying provider.
    /// </summary>
    public Assembly ProviderAssembly {
      get {
        // A failed load is not cached, so the next access tries again.
        if (mAssembly == null) {
          try {
            mAssembly = Assembly.Load(AssemblyDisplayName);
          } catch (Exception e) {
            string errorMessage = "Unable to load assembly: " + AssemblyDisplayName;
            Log.Error(errorMessage, e);
            throw new FensaFenException(errorMessage, e);
          }
        }
        return mAssembly;
      }
      // Setting an assembly here skips Assembly.Load and the display name entirely.
      set { mAssembly = value; }
    }

    /// <summary>
    /// The MethodInfo that represents the static method DeriveParameters in 
    /// the underlying provider.
    /// </summary>
    protected virtual MethodInfo DeriveParametersMethodInfo {
      get {
        if (mDeriveParametersMethodInfo == null) {
          foreach (Type type in ProviderAssembly.GetTypes()) {
            // The first concrete DbCommandBuilder subclass wins; if there is none, this stays null
            // and DeriveParameters fails on the null method.
            if (!type.IsInterface && type.IsSubclassOf(typeof(DbCommandBuilder))) {
              mDeriveParametersMethodInfo = type.GetMethod("DeriveParameters",
                BindingFlags.Static | BindingFlags.Public);
              break;
            }
          }
        }
        return mDeriveParametersMethodInfo;
      }
    }

    /// <summary>
    /// The provider parameter type
    /// </summary>
    protected virtual Type ParameterType {
      get {
        if (mParameterType == null) {
          foreach (Type type in ProviderAssembly.GetTypes()) {
            // Matched by simple name only, taking the first hit; when nothing matches, this stays
            // null and QualifyParameter leaves every parameter unchanged.
            if (type.Name == ParameterTypeName) {
              mParameterType = type;
              break;
            }
          }
        }
        return mParameterType;
      }
    }

    #endregion

    /// <summary>
    /// Constructor for this dynamic provider
    /// </summary>
    public DynamicProviderHelper() {
      // LoadInfo is virtual and runs here, before any derived constructor body has run.
      LoadInfo();
    }

    #region AdoProviderHelper members

    /// <summary>
    /// <para>
    /// Derives the parameter information for stored procedure parameters.
    /// DeriveParameters implementation for dynamic providers uses DeriveParameters
    /// method of the underlying provider.
    /// </para>
    /// </summary>
    /// <param name="pCommand">An IDbCommand for the stored procedure including a live connnection.</param>
    public override void DeriveParameters(IDbCommand pCommand) {
      // The target is null because DeriveParameters is static; exceptions raised inside the
      // provider come back wrapped in TargetInvocationException.
      DeriveParametersMethodInfo.Invoke(null, new object[] { pCommand });
    }

    /// <summary>
    /// Provide the provider a chance to do some additional work to 
    /// the parameter to make sure it fits in well with the underlying database.
    /// Only parameters of the provider parameter type are handled.
    /// </summary>
    /// <param name="pParameter">The parameter to qualify.</param>
    /// <param name="pSchemaRow">The current DataRow from the schemaTable that is being used to add parameters to the SelectCommand.</param>
    public override void QualifyParameter(IDbDataParameter pParameter, DataRow pSchemaRow) {
      // Read the "ColumnSize" element from the DataRow.
      // This is the column size as defined in the target table.  
      if (pParameter != null && ParameterType != null
        && pParameter.GetType().FullName == ParameterType.FullName) {
        // Set the parameter Size to the column size, so the parameter will be the same size as the column.
        pParameter.Size = (int) pSchemaRow["ColumnSize"];
      }
    }

    #endregion

    #region Protected virtual

    /// <summary>
    /// Loads the assembly information of the underlying provider.
    /// </summary>
    /// <returns>True: successfully loaded.</returns>
    protected virtual bool LoadInfo() {
      foreach (DataRow dataRow in DbProviderFactories.GetFactoryClasses().Rows) {
        string providerName = dataRow["InvariantName"].ToString();
        if (string.Equals(DataProvider, providerName, StringComparison.InvariantCultureIgnoreCase)) {
          string[] typeInfo = dataRow["AssemblyQualifiedName"].ToString().Split(new char[] { ',' }, 3);
          // With no assembly part, the loop ends and false is returned; with a name but no
          // attributes, the name alone is kept and false is returned as well.
          if (typeInfo.Length < 2) break;
          // Only fields still null are filled, so names a derived LoadInfo sets before calling this
          // take precedence over the registered provider entry.
          if (mAssemblyName == null)
            AssemblyName = typeInfo[1].Trim();
          if (typeInfo.Length < 3) break;
          string assemblyInfo = typeInfo[2].Trim();
          if (mAssemblyVersion == null)
            AssemblyVersion = GetAssemblyInfoString(assemblyInfo, "Version=");
          if (mAssemblyCulture == null)
            AssemblyCulture = GetAssemblyInfoString(assemblyInfo, "Culture=");
          if (mAssemblyPublicKeyToken == null)
            AssemblyPublicKeyToken = GetAssemblyInfoString(assemblyInfo, "PublicKeyToken=");
          // Returns on the first provider whose InvariantName matches case-insensitively; a
          // missing attribute leaves its field null.
          return true;
        }
      }
      return false;
    }

    private string GetAssemblyInfoString(string source, string key) {
      int start = source.IndexOf(key);
      if (start < 0) return null;
      string[] strings = source.Substring(start + key.Length).Split(new char[] { ',' });
      if (strings.Length < 1) return null;
      return strings[0].Trim();
    }

    #endregion

    #region Private

    /// <summary>
    /// The logger is named after the declaring type, DynamicProviderHelper, not after the derived
    /// class.
    /// </summary>
    private static log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

    private string mAssemblyName;
    private string mAssemblyCulture;
    private string mAssemblyVersion;
    private string mAssemblyPublicKeyToken;

    private Assembly mAssembly;

    /// <summary>
    /// These caches are per helper, so each derived helper keeps its own provider assembly,
    /// parameter type and DeriveParameters method.
    /// </summary>
    private Type mParameterType;

    private MethodInfo mDeriveParametersMethodInfo;

    #endregion

  }
}
