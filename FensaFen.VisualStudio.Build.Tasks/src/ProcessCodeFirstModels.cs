/*
 * Builds entity model metadata from the code-first entity types in a compiled assembly.
 * ModelMetadataGenerator loads the assembly and points the current AppDomain at a .config file. It
 * then gets one context builder per context type, creates a design-time context for each with a
 * connection string from that config, and turns each context's metadata workspace into an
 * EntityModelMetadata. Progress and problems go into the Messages, Warnings and Errors lists
 * instead of being thrown to the caller. WriteModels saves every result through SerializationFns,
 * while ModelMetadataInfo can write a single result as indented XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Reflection;
using FensaFen.EntityModel;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using FensaFen.Core;
using FensaFen.Core.Reflection;
using System.Configuration;
using FensaFen.EntityModel.Edm;
using System.Runtime.Serialization;

namespace FensaFen.VisualStudio.Build.Tasks
{
  /// <summary>
  /// Deriving from MarshalByRefObject lets a caller create this generator in a separate AppDomain
  /// and use it through a proxy.
  /// </summary>
  public class ModelMetadataGenerator : System.MarshalByRefObject
  {
    public ModelMetadataGenerator(string asmFileName, string configFolder = null)
    {
      _assemblyFileName = asmFileName;
      // An empty or null folder falls back to the assembly's own directory, e.g.
      // "C:\build\bin\App.dll" gives "C:\build\bin"; SetConfig looks for web.config there.
      _configFolder = String.IsNullOrEmpty(configFolder) ? Path.GetDirectoryName(asmFileName) : configFolder;
      Messages = new List<string>();
      Warnings = new List<string>();
      Errors = new List<string>();
    }

    public List<string> Messages { get; private set; }
    public List<string> Warnings { get; private set; }
    public List<string> Errors { get; private set; }

    private string _assemblyFileName;
    private Assembly _assembly;
    private string _configFolder;

    /// <summary>
    /// The first model is saved to rootFileName itself and each later one to a numbered name. The
    /// returned array lists the paths written and is empty when GenerateModels finds nothing.
    /// </summary>
    public string[] WriteModels(string rootFileName)
    {
      var infos = GenerateModels();

      var rootFile = Path.GetFileNameWithoutExtension(rootFileName);
      var ext = Path.GetExtension(rootFileName);
      var fileName = rootFileName;
      var emittedFiles = new List<string>();

      var i = 0;
      foreach (var info in infos) {
        SerializationFns.Save(info.Metadata, fileName);
        emittedFiles.Add(fileName);
        fileName = rootFileName + "." + i.ToString() + "." + ext;
        i++;
      }

      return emittedFiles.ToArray();
    }

    public List<ModelMetadataInfo> GenerateModels()
    {
      // Set before any of the assembly's types are loaded or instantiated, so the flag is already
      // in place when context code runs.
      Core.AppEnv.DesignTimeExecution = true;

      Messages.Add(String.Format("Trying model metadata discovery for {0}", _assemblyFileName));
      var infos = new List<ModelMetadataInfo>();
      _assembly = GetAssembly(_assemblyFileName);
      if (_assembly == null) {
        return infos;
      }

      var codeFirstTypes = EdmHelperFns.GetCodeFirstEntityTypesByName(_assembly);
      if (codeFirstTypes.Count == 0) {
        Messages.Add("No CodeFirst models found in assembly");
        return infos;
      }

      // The resolve handler and the config switch must come before builders are created, because
      // creating contexts loads dependent assemblies and reads connection strings.
      AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
      SetConfig();
      IList<IDbContextBuilder> builders;
      string providerName;
      bool requiresValidation;

      // One try wraps the whole loop, so an exception from any builder stops the remaining
      // builders; models gathered before it are still returned.
      try {

        builders = DbContextBuilderFactory
          .GetBuildersInAssembly(_assembly, codeFirstTypes);

        if (builders.Count == 0) {
          Warnings.Add("CodeFirst entities were found in this assembly, but an EntityManager or DbContext was not.  There are two ways to clear this warning:  1) If this project contains base classes for your Code First model, remove the *.cf file to clear this warning.  2) Otherwise, define either an EntityManager or DbContext so that an ibmmx file can be generated.");
          return infos;
        }

        foreach (var builder in builders) {
          Messages.Add(String.Format("Creating metadata from {0} '{1}'", (builder.IsDynamicBuilder ? "EntityManager" : "DbContext"), builder.SourceType.Name));
          var dsKeyName = GetDsKeyName(builder.SourceType);
          var connectionString = GetConnectionString(dsKeyName, out providerName, out requiresValidation);
          var context = builder.CreateInstance(connectionString, providerName);
          if (context == null) {
            Errors.Add(String.Format("A design-time DbContext could not be created for {0}.  Check that it has a default constructor or implement an IDbContextFactory.", builder.SourceType.Name));
            continue;
          }

          // True only when no named connection string was found and the key name itself is being
          // used as the connection string.
          if (requiresValidation) {
            ValidateConnectionString(connectionString);
          }

          DisableDatabaseGeneration(context);

          var info = CreateMetadataResource(dsKeyName, context);
          infos.Add(info);
        }

      }
      catch (System.Reflection.TargetInvocationException ex2) {
        // Reflective invocation wraps the real exception, so the loop walks InnerException down to
        // the innermost one and reports its message.
        Exception ex;
        for (ex = ex2; ex.InnerException != null; ex = ex.InnerException) {
        } // find the root cause
        Errors.Add(String.Format("An error occurred during metadata generation and a metadata file could not be created.  Error: {0}", ex.Message));
      } catch (Exception ex) {
        Errors.Add(String.Format("An error occurred during metadata generation and a metadata file could not be created.  Error: {0}", ex.Message));
      } 

      return infos;

    }

    private ModelMetadataInfo CreateMetadataResource(string dsKeyName, object context)
    {
      // Reads the ObjectContext property through the IObjectContextAdapter type found by
      // reflection, then takes its MetadataWorkspace dynamically.
      var mi = EFCodeFirstTypes.IObjectContextAdapter.GetProperty("ObjectContext");
      var objectContext = mi.GetValue(context, null);
      dynamic mdws = ((dynamic)objectContext).MetadataWorkspace;

      var modelMetadata = EntityMetadataBuilder.BuildEntityModelMetadata(mdws) as EntityModelMetadata;
      // The exception propagates to GenerateModels, which records it in Errors and stops
      // processing further builders.
      if (!modelMetadata.EntityMetadataCollection.Any()) {
        throw new FensaFenException("Code First entities were found in this project, but metadata was not available.  This can occur if you are using a DbContext but do not have any DbSets defined.");
      }

      // A key name of "Sales" gives the logical name "Sales.ibmmx"; nothing is written to disk
      // here.
      var fileName = String.Format("{0}.ibmmx", dsKeyName);

      Messages.Add(String.Format("Model metadata created for {0}", dsKeyName));
      var info = new ModelMetadataInfo
      {
        LogicalName = fileName,
        Metadata = modelMetadata
      };
      return info;
    }

    private Assembly GetAssembly(string asmFileName)
    {
      if (File.Exists(asmFileName) == false) {
        Warnings.Add(String.Format("Assembly '{0}' not found.  DevForce metadata discovery was not performed.  If this assembly contains a CodeFirst model, be sure to build it first.", asmFileName));
        return null;
      }

      Assembly asm = null;
      try {
        var asmName = AssemblyName.GetAssemblyName(asmFileName);
        // Any load failure becomes a warning, and the null return makes GenerateModels return an
        // empty list.
        asm = Assembly.Load(asmName);
      }
      catch (Exception ex) {
        Warnings.Add(String.Format("Error loading {0}: {1}", asmFileName, ex.Message));
        return null;
      }
      return asm;
    }

    /// <summary>
    /// Looks first for "&lt;assembly&gt;.config" beside the assembly, then for web.config in the
    /// config folder; if neither exists, the domain's config is left unchanged.
    /// </summary>
    private void SetConfig()
    {
      // try for an app.config first
      var configFile = _assemblyFileName + ".config";
      if (File.Exists(configFile) == false) {
        // try a web.config
        configFile = Path.Combine(_configFolder, "web.config");
        if (File.Exists(configFile) == false) {
          Messages.Add("A .config file was not found.  Metadata discovery may generate incorrect results or fail without the correct .config file.");
          return;
        }
      }
      // GetConnectionString reads connection strings through ConfigurationManager, so it depends
      // on this call having run first.
      AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", configFile);

    }

    private void DisableDatabaseGeneration(object dbc)
    {
      // minimizes extraneous "create db" messages that could appear and cause confusion after the output
      MethodInfo method = TypeFns.FindMethod(EFCodeFirstTypes.Database, "SetInitializer",
        BindingFlags.Public | BindingFlags.Static, new Type[] { dbc.GetType() },
        new Type[] { EFCodeFirstTypes.IDatabaseInitializer.GetGenericTypeDefinition().MakeGenericType(dbc.GetType()) });
      // Invokes the closed generic SetInitializer for the context's type with a null initializer,
      // so no database initializer runs for that context type.
      method.Invoke(null, new object[] { null });
    }

    // Helper fns

    private string GetDsKeyName(Type type)
    {
      // Without a data source key, the type name is used, so a context class named "ShopContext"
      // gives "ShopContext".
      var dsKeyName = EntityMetadata.GetDataSourceKeyName(type);
      if (String.IsNullOrEmpty(dsKeyName)) {
        dsKeyName = type.Name;
      }
      return dsKeyName;
    }

    private string GetConnectionString(string dsKeyName, out string providerName, out bool requiresValidation)
    {
      providerName = null;
      requiresValidation = false;

      var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

      var csSettingsList = config.ConnectionStrings.ConnectionStrings.Cast<ConnectionStringSettings>();
      // The name match is exact and case-sensitive; if several entries share the name, the first
      // one wins.
      var csSettings = csSettingsList.FirstOrDefault(s => s.Name == dsKeyName);

      var message = String.Format("Searching for connectionString named '{0}': {1}", dsKeyName, csSettings == null ? "not found" : "found");
      Messages.Add(message);

      if (csSettings != null) {
        providerName = csSettings.ProviderName;
        return csSettings.ConnectionString;
      }

      // the dsKeyName will be used as the connection string to create the context, which will put it into "EF-mode" instead 
      //   of "Create-DB-mode", and even if there is no connection string, the required database will be discovered through
      //   the default convention for the same database, e.g., .\SQLEXPRESS
      requiresValidation = true;
      return dsKeyName;
    }

    private void ValidateConnectionString(string dsKeyName)
    {
      dynamic connFactory = EFCodeFirstTypes.DefaultConnectionFactory;
      // A SqlConnectionFactory whose base string contains ".\sqlexpress" in any letter case counts
      // as the default; any other factory type or base string counts as overridden and only logs a
      // message.
      bool isDefaultFactory = connFactory.GetType().Name == "SqlConnectionFactory" && connFactory.BaseConnectionString.ToUpper().Contains(@"\SQLEXPRESS");

      if (!isDefaultFactory) {
        Messages.Add(String.Format("A connection string was not found but metadata discovery has detected that the DefaultConnectionFactory is overridden."));
        return;
      }

      const string vmsg = "A connectionString was not found. Please see the DevForce Resource Center 'Advanced Database Connections' topic for more information. ";
      if (IsSqlExpressInstalled()) {
        Messages.Add(String.Format(vmsg + "Metadata discovery conventions assume that a SQLExpress database will be used.  If this is not wanted then be sure that this project contains a .config file with a connectionString named '{0}'.  Providing a connection string at build time ensures that the correct model metadata is generated.", dsKeyName));
      } else {
        var msg = String.Format(vmsg + "Since SQLExpress is not installed DevForce metadata discovery cannot continue.  Add a .config file with a connectionString named '{0}' to this project.  Providing a connection string at build time ensures that the correct model metadata is generated.", dsKeyName);
        throw new InvalidOperationException(msg);
      }

    }

    private static bool IsSqlExpressInstalled()
    {
      var keyName = @"SOFTWARE\Microsoft\Microsoft SQL Server\SQLEXPRESS";
      // Only the key's existence is checked; its values are never read.
      var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyName);
      return key != null;
    }

    Assembly CurrentDomain_AssemblyResolve(Object sender, ResolveEventArgs args)
    {
      var asmShortName = args.Name.Split(',').FirstOrDefault();
      if (String.IsNullOrEmpty(asmShortName)) {
        return null;
      }

      asmShortName = asmShortName + ".dll";
      try {
        // Any failure returns null, so the runtime treats the assembly as unresolved by this
        // handler instead of receiving an exception.
        var asm = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(_assemblyFileName), asmShortName));
        return asm;
      } catch {
        return null;
      }


    }
  }

  public class ModelMetadataInfo
  {
    public string LogicalName { get; set; }
    public EntityModelMetadata Metadata { get; set; }
    public string FileName { get; set; }

    /// <summary>
    /// FileName must be set before this is called; if the file exists, it is checked out and made
    /// writable before being overwritten.
    /// </summary>
    public void WriteFormattedOutput()
    {
      if (File.Exists(FileName)) {
        TryTFSCheckout(FileName);
        MakeWritable(FileName);
      } 

      // FileMode.Create truncates any existing file, and FileShare.None blocks other access while
      // writing.
      var stream = new FileStream(FileName, FileMode.Create, FileAccess.Write, FileShare.None);
      // TypeWrapper is registered as a known type, the object graph size is unlimited, and object
      // references are preserved so shared instances are written once.
      var dcs = new DataContractSerializer(typeof(EntityModelMetadata),
        new Type[] { typeof(Core.TypeWrapper) },
        int.MaxValue, false, true, null);
      // CloseOutput is true, so closing the writer in the finally block also closes the file
      // stream.
      XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings() { Indent = true, CloseOutput = true });
      try {
        dcs.WriteObject(writer, Metadata);
        writer.Flush();
      }
      finally {
        writer.Close();
      }
    }

    private bool TryTFSCheckout(string fileName)
    {
      return TfsTypes.Checkout(fileName);
    }

    private void MakeWritable(string fileName)
    {
      // Attributes of ReadOnly plus Archive become Archive only; every other flag is kept.
      var attributes = File.GetAttributes(fileName);
      if (attributes.HasFlag(FileAttributes.ReadOnly)) {
        // Remove ReadOnly attribute
        attributes = attributes & ~FileAttributes.ReadOnly;
        File.SetAttributes(fileName, attributes);
      }
    }
  }
}
