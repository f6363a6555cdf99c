using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data.Entity.Core.Metadata.Edm;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.VisualStudio.TextTemplating;
using FensaFen.Core;
using FensaFen.Core.Reflection;
using FensaFen.EntityModel.Edm.Metadata;
using FensaFen.VisualStudio.DTE;
using EnvDTE;
using EnvDTE80;
using ProjectItem = EnvDTE.ProjectItem;

namespace FensaFen.VisualStudio.OM.CodeGenerator {
  /// <summary>
  /// Class for generating domain model classes based on the Entity Framework's CSDL.  Derived classes 
  /// specialize this class to handle different ORM code generation. 
  ///   
  /// Use the LoadFrom method in this class to instantiate a derived class.
  /// 
  /// </summary>
  public class BaseDomainModelTemplate {

    /// <summary>
    /// Loads an instance of a <see cref="BaseDomainModelTemplate"/> from an assembly that may contain
    /// other derived <see cref="BaseDomainModelTemplate"/> classes.  This method also initializes the instance
    /// and returns it.
    /// </summary>
    /// <typeparam name="T">A type derived from <see cref="BaseDomainModelTemplate"/></typeparam>
    /// <param name="assembly">The assembly that contains the requested <see cref="BaseDomainModelTemplate"/></param>
    /// <param name="textTransformation">The T4 <see cref="TextTransformation"/> from the calling template.</param>
    /// <returns>An instance of <see cref="BaseDomainModelTemplate"/></returns>
    /// <exception cref="OMException"> The <see cref="BaseDomainModelTemplate"/> type was not found in the assembly</exception>
    public static T LoadFrom<T>(Assembly assembly, TextTransformation textTransformation) where T : BaseDomainModelTemplate {
      // With one candidate, that type is used. With several, any candidate that is the base type
      // of another is dropped, so the most derived type wins: {Base, Derived : Base} leaves
      // Derived. Among unrelated leaf types, the first in enumeration order wins.
      var candidates = ReflectionFns.GetTypesImplementing(typeof(T), assembly);
      if (candidates.Length == 0) {
        throw new OMException("Unable to execute " + typeof(T).ToString() + " LoadFrom method");
      } else if (candidates.Length == 1) {
        var first = candidates.First();
        // Created with the transformation as its only argument, so the chosen type needs a public
        // constructor that takes it.
        var template = (T) Activator.CreateInstance(first, textTransformation);
        template.TextTransformation = textTransformation;
        return template;
      } else {
        // sorts out derived types from base types
        var types = candidates.Select(ot => ot.BaseType);
        var diff = candidates.Except(types);
        var first = diff.First();
        var template = (T) Activator.CreateInstance(first, textTransformation);
        template.TextTransformation = textTransformation;
        return template;
      }

    }

    /// <summary>
    /// Class ctor. Do not use.
    /// </summary>
    /// <param name="textTransformation"></param>
    public BaseDomainModelTemplate(TextTransformation textTransformation) {
      // Order matters: InitializeCodeGenLanguage reaches the template file through Host, which
      // comes from TextTransformation.
      TextTransformation = textTransformation;
      InitializeCodeGenLanguage();
      IndentText = "  ";
    }

    private TextTransformation _textTransformation;
    // sets the value of the template and some derived values as well
    /// <summary>
    /// The T4 <see cref="TextTransformation"/> associated with this class.
    /// </summary>
    public TextTransformation TextTransformation {
      get => _textTransformation;
      private set {
        _textTransformation = value;
        // A null transformation throws here. The PropertyInfo objects come from the
        // transformation's runtime type, so they are refreshed whenever it changes.
        var type = _textTransformation.GetType();
        _hostProperty = type.GetProperty("Host");
        _generationEnvironmentProperty = type.GetProperty("GenerationEnvironment", BindingFlags.NonPublic | BindingFlags.Instance);
      }
    }

    /// <summary>
    /// The name of the current EDMX file - without any path.  
    /// </summary>
    public string EdmxShortFileName {
      get {
        // GetFileNameWithoutExtension removes only the last extension. A template at
        // "...\Model.edmx.tt" therefore yields "Model.edmx", which is the project item name
        // EdmxFileItem looks for.
        return _edmxShortFileName ?? Path.GetFileNameWithoutExtension(TemplateFileItem.FileName);
      }
      set { _edmxShortFileName = value; }
    }

    /// <summary>
    /// The current template's default namespace.
    /// </summary>
    public string DefaultNamespace {
      get {
        // Only a non-empty result is cached; an empty one is looked up again on the next access.
        if (string.IsNullOrEmpty(_defaultNamespace)) {
          _defaultNamespace = GetDefaultNamespace();
        }
        return _defaultNamespace;
      }
    }

    /// <summary>
    /// The current template's file name - without any path
    /// </summary>
    public string TemplateFileName {
      get { return TemplateFileItem.FileName; }
    }

    /// <summary>
    /// The <see cref="NamingService"/>
    /// </summary>
    /// <remarks>
    /// Used extensively in this class for type name resolution.
    /// </remarks>
    public NamingService NamingService {
      get {
        if (_namingService == null) {
          _namingService = new NamingService(CodeGenLanguage);
        }
        return _namingService;
      }
    }

    private NamingService _namingService;

    /// <summary>
    /// The standard unit of indent used by this class - usually two characters.   Used 
    /// when doing manual indenting. Most text is indented automatically through the use of the 
    /// <see cref="Indent"/> class. ( implementation of IDisposable )
    /// </summary>
    public string IndentText { get; set; }

    /// <summary>
    /// Provides type resolution for custom attribute annotations produced by the VS Attribute Manager
    /// </summary>
    public MetadataTypeHelper MetadataTypeHelper { get; protected set; }

    /// <summary>
    /// Overall settings for this template - null unless the <see cref="Generate" /> method 
    /// is in progress.
    /// </summary>
    protected TemplateSettings TemplateSettings {
      get;
      set;
    }

    /// <summary>
    /// The T4 <see cref="ITextTemplatingEngineHost"/> of this T4 
    /// </summary>
    protected ITextTemplatingEngineHost Host {
      get {
        // Host exists only on the transformation class generated for a host-specific template, not
        // on TextTransformation itself, so it is read dynamically.
        dynamic tt = TextTransformation;
        return tt.Host;
      }
    }

    /// <summary>
    /// The current <see cref="StringBuilder"/>.
    /// </summary>
    protected StringBuilder GenerationEnvironment {
      get {
        // GenerationEnvironment is protected on TextTransformation, hence the reflection lookup
        // cached when TextTransformation is set.
        return (StringBuilder)_generationEnvironmentProperty.GetValue(TextTransformation, null);
      }
    }

    protected OMFileItem TemplateFileItem {
      get {
        if (_templateFileItem == null) {
          string fileName = Host.TemplateFile;
          var projectItem = DTE.Solution.FindProjectItem(fileName);
          _templateFileItem = new OMFileItem(fileName, projectItem);
        }
        return _templateFileItem;
      }
    }

    protected T4FileManager FileManager {
      get {
        if (_fileManager == null) {
          // Created on first access and kept, so TemplateSettings must already be set at that
          // moment; Generate assigns it just before GenerateDomainModel. The naming callback reads
          // EdmxShortFileName and ShouldGenerateDeveloperClasses each time a file is named, not
          // when the manager is created.
          _fileManager = T4FileManager.Create(Host, GenerationEnvironment, this.TemplateSettings, (i, s) =>
            GetGeneratedShortFileName(EdmxShortFileName, i, s, CodeGenLanguage, GeneratedFileNameSuffix, ShouldGenerateDeveloperClasses) );
        }
        return _fileManager;
      }
    }

    protected Project TemplateProject {
      get {
        return TemplateFileItem.ProjectItem.ContainingProject;
      }
    }

    protected string OutputPath {
      get {
        return Path.GetDirectoryName(Host.TemplateFile);
      }
    }

    protected OMFileItem EdmxFileItem {
      get {
        if (_edmxFileItem == null) {
          // Searches every file of the project, nested items included, and takes the first name
          // match ignoring case. A null result is not cached, so the next access searches again.
          _edmxFileItem = GetFileItems(TemplateProject, fi => fi.Name.Equals(EdmxShortFileName, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();
        }
        return _edmxFileItem;
      }
    }

    /// <summary>
    /// Ensure that we have foreign keys enabled on our associations.  Notify the user, 
    /// write an #error line into the output and return false if this isn't the case.
    /// </summary>
    /// <param name="csdl"></param>
    /// <returns></returns>
    private bool CheckThatForeignKeysAreIncluded(CsdlWrapper csdl) {
      // Many-to-many associations have no foreign key columns of their own, so they are exempt.
      var massocs = csdl.AssociationTypes.Where(at => at.ReferentialConstraint == null && !at.IsManyToManyAssociation).ToList();
      if (massocs.Any()) {
        // Only the first ten association names are listed.
        var msg = String.Format("The following associations were not set up with foreign key associations enabled: {0}", massocs.Select(at => at.Name).Take(10).ToAggregateString(", "));
        WriteToOutputWindow(msg);
        WriteLine("");
        // The #error line makes the generated file fail to compile with this message. It lands in
        // the entity manager block started by the caller.
        WriteLine("#error DevForce requires that foreign key columns be included in the model. This must be set when the EDMX is first created. If you are upgrading from DevForce 2009, you cannot use the old model and should recreate it using the Entity Framework for .NET 4.0.  " + msg);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Called by T4 to initiate domain model class generation.
    /// </summary>
    /// <remarks>
    /// This method is close to being the template for the generated T4 output
    /// and handles most of the generation work. 
    /// </remarks>
    public virtual void Generate() {

      // Generation runs only when the project targets framework 4.5. For any other target the
      // method returns without writing or reporting anything.
      if (!ShouldGenerate()) return;

      var startTime = DateTime.Now;

      if (EdmxFileItem == null) throw new OMException("Unable to locate file: " + EdmxShortFileName);
      IEnumerable<CompilerError> errors;
      var edmx = EdmxWrapper.LoadFrom(EdmxFileItem.FileName, out errors);
      // A model marked DoNotGenerate produces no output at all, not even the readme text.
      if (edmx.Csdl.DevForceTemplate == DevForceTemplate.DoNotGenerate) return;

      // Failures here are reported and generation goes on. If the constructor throws, the property
      // keeps its previous value, and WriteMetadataAttributes skips custom attributes whenever it
      // is null.
      try {
        MetadataTypeHelper = new MetadataTypeHelper(EdmxFileItem.ProjectItem.ContainingProject);
        MetadataTypeHelper.Errors.ForEach(e=>WriteToOutputWindow(e));
      } catch (Exception e) {
        WriteToOutputWindow("Problem with MetadataType resolution: " + e.Message);
      }


      // Load errors go only to the output window; generation continues with whatever model was
      // loaded.
      if (errors != null && errors.Any()) {
        errors.ForEach(e => WriteToOutputWindow(e.ErrorText));
      }

      // Checked after the model is loaded, but before anything is written or recorded on project
      // items.
      if (DTE.Debugger != null && DTE.Debugger.CurrentMode != dbgDebugMode.dbgDesignMode) {
        throw new OMException("Cannot generate code while in debug mode: " + DTE.Debugger.CurrentMode);
      }

      edmx.Csdl.CodeGenNamespace = GetCodeGenNamespace();
      // Read by the FileManager naming callback, so it has to be set before any file is named.
      ShouldGenerateDeveloperClasses = edmx.Csdl.ShouldGenerateDeveloperClasses;
      // Sets IsPrimaryEdmx and IsFirstEdmxInNamespace on the model. These decide the manager
      // constructors, the license attribute, the guid attribute, the injected base class and the
      // EntityRelations static constructor, so this must run before GenerateDomainModel.
      UpdateIsPrimary(edmx, EdmxFileItem.ProjectItem);
      TemplateSettings = new TemplateSettings {
        MaxClassesPerFile = edmx.Csdl.MaxClassesPerFile, ODataEnabled = edmx.Csdl.ODataEnabled
      };
      GenerateDomainModel(edmx);
      var ct = ReflectionFns.GetEmbeddedFile(Assembly.GetExecutingAssembly(), "ReadMe.txt");
      WriteLine(ct);

      var endTime = DateTime.Now;
      WriteToOutputWindow("Code generation for: " + EdmxFileItem.FileName);
      WriteToOutputWindow("Started at:  " + startTime.ToString("yyyy/MM/dd hh:mm:ss.fff"));
      WriteToOutputWindow("Finished at: " + endTime.ToString("yyyy/MM/dd hh:mm:ss.fff"));
    }

    /*
     * Attribute name(all with namespace prefix System.ComponentModel except DataAnnotations)
     */

    List<Tuple<string, AttributeType>> AttributePairs = new List<Tuple<string, AttributeType>>() {
            Tuple.Create("System.ComponentModel.BindableAttribute",  AttributeType.Bindable),
            Tuple.Create("System.ComponentModel.DefaultValueAttribute", AttributeType.DefaultValue),
            Tuple.Create("System.ComponentModel.DataAnnotations.EditableAttribute", AttributeType.Editable),
            Tuple.Create("System.ComponentModel.DataAnnotations.DisplayAttribute", AttributeType.DisplayName),
            Tuple.Create("System.ComponentModel.ReadOnlyAttribute", AttributeType.ReadOnly),
            Tuple.Create("System.ComponentModel.DataAnnotations.RequiredAttribute", AttributeType.Validation),
            Tuple.Create("System.ComponentModel.DataAnnotations.StringLengthAttribute", AttributeType.Validation),
            Tuple.Create("System.ComponentModel.DataAnnotations.RangeAttribute", AttributeType.Validation),
            Tuple.Create("System.ComponentModel.DataAnnotations.RegularExpressionAttribute", AttributeType.Validation),
            Tuple.Create("FensaFen.Validation.StringLengthVerifierAttribute", AttributeType.Validation),
            Tuple.Create("FensaFen.Validation.RequiredValueVerifierAttribute", AttributeType.Validation),
            Tuple.Create("FensaFen.Validation.DateTimeRangeVerifierAttribute", AttributeType.Validation),
            Tuple.Create("FensaFen.Validation.DecimalRangeVerifierAttribute", AttributeType.Validation),
            Tuple.Create("FensaFen.Validation.DoubleRangeVerifierAttribute", AttributeType.Validation),
            Tuple.Create("FensaFen.Validation.Int32RangeVerifierAttribute", AttributeType.Validation),
            Tuple.Create("FensaFen.Validation.Int64RangeVerifierAttribute", AttributeType.Validation),
            Tuple.Create("FensaFen.Validation.RegexVerifierAttribute", AttributeType.Validation)
        };



    /// <summary>
    /// Entry point for the write of a DomainModel.
    /// </summary>
    /// <param name="edmx"></param>
    /// <remarks>
    /// This is essentially the template for the code written by T4 for the DomainModel.
    /// </remarks>
    protected virtual void GenerateDomainModel(EdmxWrapper edmx) {
      var csdl = edmx.Csdl;

      WriteDomainModel(csdl);

      if (csdl.ShouldGenerateDeveloperClasses) {
        // Developer files are not wrapped in the generated header and namespace.
        // WriteDeveloperEntityClass writes its own usings and namespace, so the actions set in
        // WriteDomainModel have to be cleared first.
        FileManager.HeaderAction = null;
        FileManager.FooterAction = null;
        foreach (var entity in csdl.EntityTypes) {
          WriteDeveloperEntityClass(entity);
        }
      }

      if (csdl.ODataEnabled) {
        WriteODataFiles(csdl);
      }

      // writes the accumulated data to files;
      FileManager.GenerateFiles();
      // executes any delayed actions
      FileManager.PostGenerateActions();

    }

    /// <summary>
    /// Writes the DomainModel class - which really consists of 3 classes - an EntityManager class,
    /// an 'EntityRelations' class and an optional 'Injected' class.
    /// </summary>
    /// <param name="csdl"></param>
    protected virtual void WriteDomainModel(CsdlWrapper csdl) {

      // Set before the first StartNewClass, so every generated block gets the header and the
      // closing namespace footer.
      FileManager.HeaderAction = () => WriteStandardHeader(csdl);
      FileManager.FooterAction = () => WriteStandardFooter(csdl);

      // Balanced by the PopIndent below, so everything written here sits one level deeper. The
      // entity manager class is started first. This matters because the license attribute is
      // written only into the first block.
      PushIndent(IndentText);

      // The generated apis.
      WriteEntityManagerClass(csdl);
      WriteEntityClasses(csdl);
      WriteInjectedBaseClass(csdl);
      WriteEntityRelationsClass(csdl);
      PopIndent();
    }

    /// <summary>
    /// Write the standard file header - a warning comment followed by the common header,
    /// the usings and the opening of the namespace.
    /// </summary>
    /// <param name="csdl"></param>
    protected virtual void WriteStandardHeader(CsdlWrapper csdl) {
      WriteComment("------------------------------------------------------------------------------");
      WriteComment("DO NOT MODIFY THIS CLASS - AutoGenerated Code");
      WriteComment("   Any changes made to this code will be lost the next time this ");
      WriteComment("   code is regenerated.");
      WriteStandardHeaderCore(csdl, true);
    }

    /// <summary>
    /// Writes the generation info, the usings, the optional license attribute and the namespace header.
    /// </summary>
    /// <param name="csdl"></param>
    /// <param name="shouldWriteLicense">Whether to write the license attribute into the first file of the primary model.</param>
    protected void WriteStandardHeaderCore(CsdlWrapper csdl, bool shouldWriteLicense) {
      WriteComment("");
      WriteComment("   Generated at: " + DateTime.Now);
      WriteComment("   DevForce version: " + typeof(FensaFenGuidAttribute).Assembly.GetName().Version.ToString());
      WriteComment("   Template version: " + FensaFenGuidAttribute.CurrentTemplateVersion);
      WriteComment("------------------------------------------------------------------------------");
      if (CodeGenLanguage.IsVB) {
        // Generated VB declares locals as "Dim query=..." without a type, which needs type
        // inference. Option statements must come before any Imports.
        WriteLine("Option Infer On");
      }
      WriteStandardUsings(csdl);
      // The license attribute appears once: in the primary model, first block only. A module
      // attribute has to follow the usings and precede the namespace, which is the position here.
      if (csdl.IsPrimaryEdmx && FileManager.CurrentBlock.IsFirst) {
        WriteLine("");
        if (shouldWriteLicense) {
          WriteAttribute("module: IbCore.FensaFenLicense(" + Quote(csdl.LicenseKey) + ")");
        }
      }
      WriteLine("");
      WriteNamespaceHeader(csdl.CodeGenNamespace);
    }

    /// <summary>
    /// Writes the standard set of 'using' statements.
    /// </summary>
    /// <param name="csdl"></param>
    protected virtual void WriteStandardUsings(CsdlWrapper csdl) {
      WriteUsing("System");
      WriteUsing("System.ComponentModel");
      WriteUsing("System.ComponentModel.DataAnnotations");
      if (csdl.ODataEnabled) {
        WriteUsing("System.Data.Services");
        WriteUsing("System.Data.Services.Common");
      }
      WriteUsing("System.Linq");
      WriteUsing("System.Runtime.Serialization");
      WriteUsing("IbEm   = FensaFen.EntityModel");
      WriteUsing("IbCore = FensaFen.Core");
      WriteUsing("IbVal  = FensaFen.Validation");
    }

    /// <summary>
    /// Write the standard file footer.
    /// </summary>
    /// <param name="csdl"></param>
    protected virtual void WriteStandardFooter(CsdlWrapper csdl) {
      WriteNamespaceFooter(csdl.CodeGenNamespace);
    }

    /// <summary>
    /// Writes the domain-specific EntityManager class.
    /// </summary>
    /// <param name="csdl"></param>
    protected virtual void WriteEntityManagerClass(CsdlWrapper csdl) {
      FileManager.StartNewClass(csdl.EntityManagerName);
      CheckThatForeignKeysAreIncluded(csdl);
      WriteEntityManagerClassCore(csdl);
    }

    protected void WriteEntityManagerClassCore(CsdlWrapper csdl) {
      WriteRegion(csdl.EntityManagerName, delegate {
        WriteEntityManagerDocs(csdl);
        WriteEntityManagerAttributes(csdl);
        var def = new ClassDef(csdl.EntityManagerName, "IbEm.EntityManager", csdl.EntityContainer.Accessibility);
        def.SetPartial(true);
        WriteCodeDef(def, () => {
          WriteEntityManagerCtors(csdl);
          WriteEntityManagerEntityQueries(csdl);
          WriteEntityManagerOtherQueries(csdl);
        });
      });
    }

    protected virtual void WriteEntityManagerCtors(CsdlWrapper csdl) {
      // Models that share an EntityManagerName generate parts of one partial manager class. Only
      // the primary model writes the constructors; any other model writing them would duplicate
      // them.
      if (!csdl.IsPrimaryEdmx) return;
      var stringTypeName = NamingService.FmtPrimitiveTypeName(typeof(string));
      var boolTypeName = NamingService.FmtPrimitiveTypeName(typeof(bool));
      WriteRegion("Constructors", () => {
        var name = csdl.EntityManagerName;
        var baseClassName = "IbEm.EntityManager";
        if (csdl.ODataEnabled) {
          WriteCtor(AccessType.Public, name, baseClassName, new string[0], new string[0], new string[0]);
        }
        // In VB with OData the shouldConnect default is dropped. The four-argument constructor
        // then cannot be called without arguments and does not compete with the explicit
        // parameterless one above.
        var shouldConnectValue = FmtBool(true);
        if (csdl.ODataEnabled && CodeGenLanguage == DotNetLanguage.VB) {
          shouldConnectValue = string.Empty;
        }
        WriteCtor(AccessType.Public, name, baseClassName,
          new string[] { boolTypeName, stringTypeName, "IbEm.EntityServiceOption", stringTypeName },
          new string[] { "shouldConnect", "dataSourceExtension", "entityServiceOption", "compositionContextName" },
          new string[] { shouldConnectValue, FmtNull(), "IbEm.EntityServiceOption.UseDefaultService", FmtNull() });
        WriteCtor(AccessType.Public, name, baseClassName,
          new string[] { "IbEm.EntityManagerContext" },
          new string[] { "entityManagerContext" }, null);
        // entityManager and shouldConnect have no defaults; the remaining parameters are optional.
        WriteCtor(AccessType.Public, name, baseClassName,
          new string[] { "IbEm.EntityManager", boolTypeName, stringTypeName, "IbEm.EntityServiceOption", stringTypeName },
          new string[] { "entityManager", "shouldConnect", "dataSourceExtension", "entityServiceOption", "compositionContextName" },
          new string[] { null, null, FmtNull(), "IbEm.EntityServiceOption.UseDefaultService", FmtNull() });
        WriteCtor(AccessType.Public, name, baseClassName,
          new string[] { "IbEm.EntityManager", "IbEm.EntityManagerContext" },
          new string[] { "entityManager", "entityManagerContext" },
          new string[] { null, FmtNull() });
        WriteEntityManagerStaticCtor(csdl);
      });
    }

    protected virtual void WriteEntityManagerEntityQueries(CsdlWrapper csdl) {
      WriteRegion("EntityQueries", () => {
        foreach (var entitySet in csdl.EntityContainer.EntitySets) {
          WriteEntityManagerEntityQuery(entitySet);
        }
      });
    }

    protected virtual void WriteEntityManagerEntityQuery(EntitySetWrapper entitySet) {
      WriteSummary("Gets the <see cref=\"T:IbEm.EntityQuery\"/> associated with the given EntitySet name.");
      var queryTypeName = FmtGenericTypeName("IbEm.EntityQuery", FmtName(entitySet.EntityType.Name));
      var def = new PropertyDef(FmtName(entitySet.Name), queryTypeName, entitySet.AccessibilityForGet).SetReadOnly(true);
      WriteCodeDef(def, () => WriteEntityManagerEntityQueryCore(entitySet));
    }

    protected virtual void WriteEntityManagerEntityQueryCore(EntitySetWrapper entitySet) {
      var queryTypeName = FmtGenericTypeName("IbEm.EntityQuery", FmtName(entitySet.EntityType.Name));
      var def = new PropertyFragDef(FragType.Get);
      // Example: "return new IbEm.EntityQuery<Customer>(\"Customers\", this);".
      var body = "return new " + queryTypeName + "(" + Quote(FmtName(entitySet.Name)) + ", " + FmtThis() + ")";
      WriteCodeDef(def, FmtStatement(body));
    }

    protected virtual void WriteEntityManagerDocs(CsdlWrapper csdl) {
      WriteSummary(() => WriteXComment("The domain-specific EntityManager for your domain model."));
    }

    protected virtual void WriteEntityManagerAttributes(CsdlWrapper csdl) {
    }

    protected virtual void WriteEntityManagerStaticCtor(CsdlWrapper csdl) {
      WriteLine("");
      if (CodeGenLanguage.IsCSharp) {
        WriteLine("static " + csdl.EntityManagerName + "() {");
        using (new Indent(this)) {
          var statement = "IbEm.EntityRelation.InitializeEntityRelations(FensaFen.Core.ReflectionExtensions.GetAssembly(typeof(" + csdl.EntityManagerName + ")));";
          WriteLine(statement);
        }
        WriteLine("}");
      } else {
        WriteLine("Shared Sub New()");
        using (new Indent(this)) {
          var statement = "IbEm.EntityRelation.InitializeEntityRelations(FensaFen.Core.ReflectionExtensions.GetAssembly(GetType(" + csdl.EntityManagerName + ")))";
          WriteLine(statement);
        }
        WriteLine("End Sub");
      }
    }

    protected virtual void WriteEntityManagerOtherQueries(CsdlWrapper csdl) {
      var edmFunctions = csdl.EntityContainer.EdmFunctions;
      if (!edmFunctions.Any()) return;
      WriteRegion("StoredProcQueries", () => {
        foreach (var edmFunction in edmFunctions) {
          WriteEntityManagerEdmFunctionQuery(edmFunction);
        }
      });
    }

    protected virtual void WriteEntityManagerEdmFunctionQuery(EdmFunctionWrapper edmFunction) {
      WriteRegion(edmFunction.Name + "StoredProcQuery", delegate {
        WriteSummary(() => {
          WriteXComment("Constructs and executes the <see cref=\"T:IbEm.StoredProcQuery\"/>");
          WriteXComment("associated with the given stored procedure.");
        });
        WriteEdmFunctionExecuteDefinition(edmFunction);
        WriteSummary(() => {
          WriteXComment("Constructs and returns the <see cref=\"T:IbEm.StoredProcQuery\"/>");
          WriteXComment("associated with the given stored procedure.");
        });
        var parameterTypeNames = edmFunction.FunctionParameters.Select(p => FmtParameterTypeName(p));
        var parameterNames = edmFunction.FunctionParameters.Select(p => FmtName(p.Name));
        var def = new MethodDef(edmFunction.Name + "Query", "IbEm.StoredProcQuery", edmFunction.Accessibility, parameterTypeNames, parameterNames);
        WriteCodeDef(def, () => WriteEntityManagerStoredProcQueryCore(edmFunction));
      });
    }

    protected virtual void WriteEntityManagerStoredProcQueryCore(EdmFunctionWrapper edmFunction) {
      WriteLine(FmtVar() + "query = new IbEm.StoredProcQuery(" + FmtLineContinuation());
      using (new Indent(this)) {
        var frags = new List<string> {
          FmtThis(),
          FmtTypeOf(FmtReturnParameterTypeName(edmFunction.ReturnParameter)),
          Quote(edmFunction.Name)
        };
        frags.AddRange(edmFunction.FunctionParameters.Select(fp => FmtNewQueryParameter(fp)));
        var lines = FmtMultilineStatement(frags, ",", ")");
        lines.ForEach(s => WriteLine(s));
      }
      WriteStatement("query.DataSourceKeyName = " + SafeQuote(edmFunction.Csdl.DataSourceKeyName));
      WriteStatement("return query");
    }

    protected virtual void WriteEdmFunctionExecuteDefinition(EdmFunctionWrapper edmFunction) {
      var returnTypeName = FmtReturnParameterTypeName(edmFunction.ReturnParameter);
      // Non-scalar results are declared as IEnumerable<T>. An empty return type stays empty and
      // becomes void in C# or a Sub in VB.
      if (!string.IsNullOrEmpty(returnTypeName) && !edmFunction.IsReturnTypeScalar) {
        returnTypeName = FmtGenericTypeName(typeof(IEnumerable<>), returnTypeName);
      }
      var parameterTypeNames = edmFunction.FunctionParameters.Select(p => FmtParameterTypeName(p));
      var parameterNames = edmFunction.FunctionParameters.Select(p => FmtName(p.Name));
      var parameterModes = edmFunction.FunctionParameters.Select(p => p.Value.Mode);
      var def = new MethodDef(edmFunction.Name, returnTypeName, edmFunction.Accessibility, parameterTypeNames, parameterNames, parameterModes);
      WriteCodeDef(def, () => WriteEdmFunctionExecuteDefinitionCore(edmFunction));
    }

    protected virtual void WriteEdmFunctionExecuteDefinitionCore(EdmFunctionWrapper edmFunction) {
      var parameterNames = edmFunction.FunctionParameters.Select(p => p.Name).ToAggregateString(", ");
      var returnTypeName = FmtReturnParameterTypeName(edmFunction.ReturnParameter);
      var queryStatement = FmtVarAssignStatement("query", edmFunction.Name + "Query(" + parameterNames + ")");
      WriteLine(queryStatement);
      string executeStatement;
      var returnStatement = FmtStatement("return result");
      // Three shapes. No return type gives a void method that calls ExecuteQueryForObject. A
      // scalar return casts that object. Anything else returns ExecuteQuery(...).Cast<T>(),
      // matching the IEnumerable<T> declared by WriteEdmFunctionExecuteDefinition.
      if (string.IsNullOrEmpty(returnTypeName)) {
        executeStatement = FmtStatement(FmtThis() + ".ExecuteQueryForObject(query)");
        returnStatement = FmtStatement("return");
      } else if (edmFunction.IsReturnTypeScalar) {
        executeStatement = FmtVarAssignStatement("result", FmtCast(FmtThis() + ".ExecuteQueryForObject(query)", returnTypeName));
      } else {
        executeStatement = FmtVarAssignStatement("result", FmtThis() + ".ExecuteQuery(query)." + FmtGenericMethodName("Cast", returnTypeName) + "()");
      }
      WriteLine(executeStatement);
      WriteEdmFunctionOutParameterUpdate(edmFunction);
      WriteLine(returnStatement);
    }

    protected virtual void WriteEdmFunctionOutParameterUpdate(EdmFunctionWrapper edmFunction) {
      edmFunction.FunctionParameters.ForEach((fp, i) => {
        if (fp.Value.Mode == ParameterMode.InOut || fp.Value.Mode == ParameterMode.Out) {
          // Index i lines up only because the QueryParameter arguments are built from
          // FunctionParameters in the same order in WriteEntityManagerStoredProcQueryCore.
          var valueExpr = FmtIndex("query.Parameters", i.ToString()) + ".Value";
          WriteStatement(fp.Name + " = " + FmtCast(valueExpr, FmtParameterTypeName(fp)));
        }
      });
    }

    protected virtual string FmtNewQueryParameter(FunctionParameterWrapper parameter) {
      var name = FmtName(parameter.Name);
      var fmt = "new IbEm.QueryParameter(\"{0}\", {1}, {0})";
      // The parameter name appears twice: once as the query parameter name and once as the
      // argument, e.g. "new IbEm.QueryParameter(\"id\", typeof(int), id)".
      var result = string.Format(fmt, name, FmtTypeOf(FmtParameterTypeName(parameter)));
      return result;
    }

    protected virtual void WriteEntityClasses(CsdlWrapper csdl) {
      foreach (var entityOrComplexType in csdl.AllEntityOrComplexTypes) {
        WriteEntityClass(entityOrComplexType);
      }
      foreach (var enumType in csdl.EnumTypes) {
        WriteEnum(enumType);
      }
    }

    protected virtual void WriteEntityClass(EntityOrComplexTypeWrapper entityOrComplexType) {
      FileManager.StartNewClass(entityOrComplexType.Name);
      WriteRegion(entityOrComplexType.Name + " class", delegate {
        WriteEntityDocumentation(entityOrComplexType);
        WriteEntityAttributes(entityOrComplexType);
        var def = GetEntityClassDef(entityOrComplexType);
        WriteCodeDef(def, () => {
          WriteEntityPathForMethod(entityOrComplexType);
          WriteEntityDataProperties(entityOrComplexType);
          WriteEntityNavigationProperties(entityOrComplexType);
          WriteEntityPropertyDefinitions(entityOrComplexType);
          WriteEntityPropertyNamesInnerClass(entityOrComplexType);
        });
      });
    }

    protected virtual void WriteEnum(EnumTypeWrapper enumType) {
      // Enums mapped to an external type are referenced by that name and not generated here.
      if (!string.IsNullOrEmpty(enumType.ExternalTypeName)) return;
      FileManager.StartNewClass(enumType.Name);
      WriteRegion(enumType.Name + " enum", delegate {
        var underlyingType = enumType.Value.UnderlyingType.ClrEquivalentType;
        var isFlags = enumType.Value.IsFlags;
        var accessType = enumType.Accessibility;
        var def = new EnumDef(FmtName(enumType.Name), underlyingType, isFlags, accessType);
        WriteCodeDef(def, () => WriteEnumMembers(enumType));
      });
    }

    protected virtual void WriteEntityAttributes(EntityOrComplexTypeWrapper entityOrComplexType) {
      var csdl = entityOrComplexType.Csdl;
      var keyName = csdl.DataSourceKeyName;
      // An empty data source key name is written as "Default".
      keyName = string.IsNullOrEmpty(keyName) ? "Default" : keyName;
      var entityType = entityOrComplexType as EntityTypeWrapper;
      if (entityType != null) {
        WriteEntityTypeAttributes(keyName, entityType);
      } else {
        WriteComplexTypeAttributes(keyName, (ComplexTypeWrapper)entityOrComplexType);
      }
    }

    protected virtual void WriteEntityTypeAttributes(string keyName, EntityTypeWrapper entityType) {
      // Entities serialize with IsReference=true; complex types use false.
      WriteAttribute("DataContract(IsReference=true)");
      WriteAttribute("IbEm.DataSourceKeyName(" + SafeQuote(keyName) + ")");
      WriteAttribute("IbEm.DefaultEntitySetName(" + SafeQuote(entityType.DefaultEntitySet.ContainerQualifiedName) + ")");
      WriteEntityAuthorizationAttributes(entityType);
      WriteEntityODataAttributes(entityType);
    }

    protected virtual void WriteComplexTypeAttributes(string keyName, ComplexTypeWrapper complexType) {
      WriteAttribute("DataContract(IsReference=false)");
      WriteAttribute("IbEm.DataSourceKeyName(" + SafeQuote(keyName) + ")");
      WriteComplexTypeODataAttributes(complexType);
    }

    protected virtual void WriteEntityPathForMethod(EntityOrComplexTypeWrapper entityOrComplexType) {
      WriteSummary("Returns the property path for the given expression.");
      WriteXComment("<example>");
      WriteXComment("Usage:");
      WriteXComment("<code>");
      WriteXComment("   var r = Employee.PathFor(e => e.Manager.City); // returns \"Manager.City\"");
      WriteXComment("</code>");
      WriteXComment("</example>");
      var objectTypeName = NamingService.FmtPrimitiveTypeName(typeof(object));
      var funcTypeName = FmtGenericTypeName(typeof(Func<>), entityOrComplexType.Name, objectTypeName);
      var exprTypeName = FmtGenericTypeName(typeof(System.Linq.Expressions.Expression<>), funcTypeName);
      var stringTypeName = NamingService.FmtPrimitiveTypeName(typeof(string));
      var def = new MethodDef("PathFor", stringTypeName, AccessType.Public, new string[] { exprTypeName }, new string[] { "expr" });
      def.SetStatic(true);
      var entityType = entityOrComplexType as EntityTypeWrapper;
      if (entityType != null) {
        // A derived entity's PathFor takes an expression over the derived type. VB needs Overloads
        // for it; C# output ignores this flag.
        def.SetOverload(entityType.IsDerived);
      }
      WriteCodeDef(def, () => WriteEntityPathForMethodCore(entityOrComplexType));
    }

    protected virtual void WriteEntityPathForMethodCore(EntityOrComplexTypeWrapper entityOrComplexType) {
      var statement = "return " + FmtGenericMethodName("IbCore.PropertyPath.For", entityOrComplexType.Name) + "(expr)";
      WriteLine(FmtStatement(statement));
    }

    protected virtual void WriteEntityDocumentation(EntityOrComplexTypeWrapper entityOrComplexType) {
      WriteDocumentation(entityOrComplexType.Documentation, "The auto-generated " + FmtName(entityOrComplexType.Name) + " class.");
    }

    protected void WriteEntityAuthorizationAttributes(EntityTypeWrapper entityType) {
      if (entityType.ClientCanQuery != TriStateBoolean.Default) {
        WriteAttribute("IbEm.ClientCanQuery(" + FmtBool(entityType.ClientCanQuery.AsBoolean().Value) + ")");
      }
      // The projections setting is read only inside this block, so it affects the output only when
      // ClientQueryAllowIncludes is not Default.
      if (entityType.ClientQueryAllowIncludes != TriStateBoolean.Default) {
        var permissions = ClientQueryPermissions.Minimal;
        if (entityType.ClientQueryAllowIncludes.AsBoolean().Value) {
          permissions |= ClientQueryPermissions.AllowIncludes;
        }
        if (entityType.ClientQueryAllowProjections.AsBoolean().Value) {
          permissions |= ClientQueryPermissions.AllowProjections;
        }
        // Enum.Format with "G" on the flags value gives "AllowIncludes, AllowProjections". Spaces
        // are removed and each name is qualified, giving
        // "IbEm.ClientQueryPermissions.AllowIncludes |
        // IbEm.ClientQueryPermissions.AllowProjections". With neither flag set the value is 0 and
        // formats as "Minimal".
        var permissionNames = Enum.Format(typeof(ClientQueryPermissions), permissions, "G").Replace(" ", "");
        var delim = CodeGenLanguage.IsVB ? " OR " : " | ";
        var permissionsText = permissionNames.Split(',').Select(p => "IbEm.ClientQueryPermissions." + p).ToAggregateString(delim);
        WriteAttribute("IbEm.ClientQueryPermissions(" + permissionsText + ")");
      }
      if (entityType.ClientCanSave != TriStateBoolean.Default) {
        WriteAttribute("IbEm.ClientCanSave(" + FmtBool(entityType.ClientCanSave.AsBoolean().Value) + ")");
      }
    }

    protected virtual void WriteEntityODataAttributes(EntityTypeWrapper entityType) {
      if (!entityType.Csdl.ODataEnabled) return;
      // IgnoreProperties is written only on entity types without a base type.
      if (!entityType.IsDerived) {
        WriteEntityTypeIgnorePropertiesAttribute(entityType);
      }
      WriteDataServiceKeyAttribute(entityType);
      WriteETagAttribute(entityType);
    }

    protected virtual void WriteETagAttribute(EntityTypeWrapper entityType) {
      // Only properties declared on this type count, here and in DataServiceKey.
      var properties = entityType.DeclaredEdmProperties.Where(p => p.ConcurrencyMode == FensaFen.EntityModel.Edm.Metadata.ConcurrencyMode.Fixed);
      if (properties.Any()) {
        var names = properties.Select(p => SafeQuote(p.Name)).ToAggregateString(", ");
        WriteAttribute("ETag(" + names + ")");
      }
    }

    protected virtual void WriteDataServiceKeyAttribute(EntityTypeWrapper entityType) {
      var properties = entityType.DeclaredEdmProperties.Where(p => p.IsPartOfKey);
      if (properties.Any()) {
        var names = properties.Select(p => SafeQuote(p.Name)).ToAggregateString(", ");
        WriteAttribute("DataServiceKey(" + names + ")");
      }
    }

    protected virtual void WriteEntityTypeIgnorePropertiesAttribute(EntityTypeWrapper entityType) {
      WriteIgnorePropertiesAttributeCore("EntityAspect");
    }

    protected virtual void WriteComplexTypeODataAttributes(ComplexTypeWrapper complexType) {
      if (!complexType.Csdl.ODataEnabled) return;
      WriteIgnorePropertiesAttributeCore("ComplexAspect");
    }

    protected void WriteIgnorePropertiesAttributeCore(params string[] propertyNames) {
      WriteAttribute("IgnoreProperties(" + string.Join(", ", propertyNames.Select(prop => SafeQuote(prop))) + ")");
    }

    protected virtual void WriteEnumMembers(EnumTypeWrapper enumType) {
      foreach (var member in enumType.Members) {
        WriteEnumMember(member);
      }
    }

    protected virtual void WriteEnumMember(EnumMemberWrapper member) {
      var def = new EnumMemberDef(FmtName(member.Name), member.MemberValue);
      WriteCodeDef(def, string.Empty);
    }

    protected virtual void WriteEntityDataProperties(EntityOrComplexTypeWrapper entityOrComplexType) {
      WriteRegion("Data Properties", () => {
        foreach (var property in entityOrComplexType.DeclaredEdmProperties) {
          WriteEntityDataProperty(property);
        }
      });
    }

    protected virtual void WriteEntityDataProperty(EdmPropertyWrapper property) {
      WriteRegion(string.Empty, () => {
        WriteEntityDataPropertyDocumentation(property);
        WriteEntityDataPropertyAttributes(property);
        WriteEntityDataPropertyDefinition(property);
      });
    }

    protected virtual void WriteEntityDataPropertyDocumentation(EdmPropertyWrapper property) {
      var canSet = !property.IsReadOnly;
      var msg = string.Format("Gets{0} the {1}.", canSet ? " or sets" : string.Empty, property.Name);
      WriteDocumentation(property.Documentation, msg);
    }

    protected virtual void WriteEntityDataPropertyAttributes(EdmPropertyWrapper property) {
      WriteEntityDataPropertyKeyAttribute(property);
      WriteEntityDataPropertyDataMemberAttribute(property);
      WriteEntityDataPropertyConcurrencyStrategyAttribute(property);
      WriteEntityDataPropertyForeignKeyAttribute(property);
      WriteEntityDataPropertyDatabaseGeneratedAttribute(property);
      WriteEntityDataPropertyColumnAttribute(property);
      WriteEntityDataPropertyConcurrencyCheckAttribute(property);
      WriteEntityDataPropertyTimestampAttribute(property);
      // Must stay ahead of the default-value, binding and verification writers below.
      // WriteAndSuppressAttribute sets AttributesToSuppress flags from the attributes found on the
      // metadata type, and those writers return early when their flag is set. Moved after them, a
      // property would get both the generated attribute and the custom one.
      WriteMetadataAttributes(property);
      WriteEntityDataPropertyDefaultValueAttribute(property);
      if (property.Csdl.ShouldGenerateBindingAttributes) {
        WriteEntityDataPropertyBindableAttribute(property);
        WriteEntityDataPropertyEditableAttribute(property);
        WriteEntityDataPropertyReadOnlyAttribute(property);
        WriteEntityDataPropertyDisplayNameAttribute(property);
      }
      if (property.Csdl.ValidationAttributeMode == ValidationAttributeMode.DevForceVerification) {
        WriteEntityDataPropertyVerificationAttributes(property);
      } else if (property.Csdl.ValidationAttributeMode == ValidationAttributeMode.DotNetValidation) {
        WriteEntityDataPropertyDotNetValidationAttributes(property);
      }
    }

    protected virtual void WriteEntityDataPropertyDatabaseGeneratedAttribute(EdmPropertyWrapper property) {
    }

    protected virtual void WriteEntityDataPropertyConcurrencyCheckAttribute(EdmPropertyWrapper property) {
    }

    protected virtual void WriteEntityDataPropertyForeignKeyAttribute(EdmPropertyWrapper property) {
    }

    protected virtual void WriteEntityDataPropertyTimestampAttribute(EdmPropertyWrapper property) {
    }

    protected virtual void WriteEntityDataPropertyColumnAttribute(EdmPropertyWrapper property) {
    }

    protected virtual void WriteEntityDataPropertyDefinition(EdmPropertyWrapper property) {
      var def = new PropertyDef(FmtName(property.Name), FmtPropertyTypeName(property), property.Accessibility).SetReadOnly(property.IsReadOnly);
      WriteCodeDef(def, () => WriteEntityDataPropertyCore(property));
    }

    protected virtual void WriteEntityDataPropertyCore(EdmPropertyWrapper property) {
      if (property.AccessibilityForGet != AccessType.None) {
        WriteEntityDataPropertyGetAttributes(property);
        // C# and VB both reject an accessor modifier equal to the property's own access. So the
        // accessor gets a modifier only when its access differs from the property's.
        var getAccess = property.Accessibility == property.AccessibilityForGet ? AccessType.None : property.AccessibilityForGet;
        var getDef = new PropertyFragDef(FragType.Get, getAccess, false);
        var getBody = CodeGenLanguage.IsCSharp
          ? "return PropertyMetadata." + FmtName(property.Name) + ".GetValue(this);"
          : "Return PropertyMetadata." + FmtName(property.Name) + ".GetValue(Me)";
        WriteCodeDef(getDef, getBody);
      }
      if (!property.IsReadOnly) {
        WriteEntityDataPropertySetAttributes(property);
        // Same rule as the getter: the setter's access is written only when it differs from the
        // property's.
        var setAccess = property.Accessibility == property.AccessibilityForSet ? AccessType.None : property.AccessibilityForSet;
        var setDef = new PropertyFragDef(FragType.Set, setAccess, false);
        var setBody = CodeGenLanguage.IsCSharp
          ? "PropertyMetadata." + FmtName(property.Name) + ".SetValue(this, value);"
          : "PropertyMetadata." + FmtName(property.Name) + ".SetValue(Me, value)";
        WriteCodeDef(setDef, setBody);
      }
    }

    /// <summary>
    /// Writes the attributes found on the associated metadata type for the property.
    /// </summary>
    /// <param name="property"></param>
    protected virtual void WriteMetadataAttributes(IPropertyWrapper property) {
      // A Metadata suppression flag turns off every attribute taken from the metadata type.
      if ((property.AttributesToSuppress & AttributeType.Metadata) > 0) return;
      var parent = (EntityOrComplexTypeWrapper)property.Parent;
      if (MetadataTypeHelper != null) {
        // Looked up by the namespace-qualified type name plus the property name.
        var attributes = MetadataTypeHelper.GetAttributesAsStrings(parent.Csdl.CodeGenNamespace + "." + parent.Name, property.Name);
        if (attributes.Any()) {
          attributes.ForEach(s => WriteAndSuppressAttribute(property, s));
        }
      }
    }

    protected virtual void WriteEntityDataPropertyKeyAttribute(EdmPropertyWrapper property) {
      if ((property.AttributesToSuppress & AttributeType.Key) > 0) return;
      if (property.IsPartOfKey) {
        WriteAttribute("Key");
      }
    }

    protected virtual void WriteEntityDataPropertyBindableAttribute(EdmPropertyWrapper property) {
      if ((property.AttributesToSuppress & AttributeType.Bindable) > 0) return;
      // FK properties are never bindable. With BindableMode None no attribute is written.
      if (property.FkNavigationProperty != null) {
        WriteAttribute("Bindable(false)");
      } else if (property.BindableMode == BindableMode.TwoWay) {
        WriteAttribute("Bindable(true, BindingDirection.TwoWay)");
      } else if (property.BindableMode == BindableMode.OneWay) {
        WriteAttribute("Bindable(true, BindingDirection.OneWay)");
      }
    }

    protected virtual void WriteEntityDataPropertyDisplayNameAttribute(EdmPropertyWrapper property) {
      if ((property.AttributesToSuppress & AttributeType.DisplayName) > 0) return;
      // FK properties and BindableMode None get AutoGenerateField=false; every other property gets
      // true.
      if (property.FkNavigationProperty != null || property.BindableMode == BindableMode.None) {
        WriteAttribute(string.Format("Display(Name=\"{0}\", AutoGenerateField=false)", property.DisplayName));
      } else if (property.BindableMode != BindableMode.None) {
        WriteAttribute(string.Format("Display(Name=\"{0}\", AutoGenerateField=true)", property.DisplayName));
      }
    }

    protected virtual void WriteEntityDataPropertyConcurrencyStrategyAttribute(EdmPropertyWrapper property) {
      if (property.ConcurrencyStrategy != ConcurrencyStrategy.None) {
        WriteAttribute("IbEm.ConcurrencyStrategy(IbEm.ConcurrencyStrategy." + property.ConcurrencyStrategy.Name + ")");
      }
    }

    protected virtual void WriteEntityDataPropertyEditableAttribute(EdmPropertyWrapper property) {
      if ((property.AttributesToSuppress & AttributeType.Editable) > 0) return;
      // TwoWay with a public setter is editable. OneWay or a non-public setter is not. Any other
      // property gets no attribute.
      if (property.BindableMode == BindableMode.TwoWay && property.AccessibilityForSet == AccessType.Public) {
        WriteAttribute("Editable(true)");
      } else if (property.BindableMode == BindableMode.OneWay || property.AccessibilityForSet != AccessType.Public) {
        WriteAttribute("Editable(false)");
      }
    }

    protected virtual void WriteEntityDataPropertyReadOnlyAttribute(EdmPropertyWrapper property) {
      if ((property.AttributesToSuppress & AttributeType.ReadOnly) > 0) return;
      if (property.IsReadOnly) {
        // ReadOnly is a VB keyword, so VB brackets the attribute name.
        var attr = CodeGenLanguage.IsCSharp ? "ReadOnly(true)" : "[ReadOnly](true)";
        WriteAttribute(attr);
      }
    }

    protected virtual void WriteEntityDataPropertyDefaultValueAttribute(EdmPropertyWrapper property) {
      if ((property.AttributesToSuppress & AttributeType.DefaultValue) > 0) return;
      var defaultValue = property.DefaultValue;
      if (defaultValue != null) {
        string valueText;
        if (property.IsStringType) {
          valueText = Quote(defaultValue.ToString());
        } else if (defaultValue.GetType() == typeof(bool)) {
          valueText = FmtBool((bool)defaultValue);
        } else if (defaultValue.GetType() == typeof(DateTime)) {
          // DateTime is not a constant, so the Type-plus-string form of DefaultValue is used, e.g.
          // "DefaultValue(typeof(System.DateTime),\"...\")".
          valueText = FmtTypeOf("System.DateTime") + "," + Quote(defaultValue.ToString());
        } else if (defaultValue.GetType() == typeof(byte[])) {
          var bytes = ((byte[])defaultValue).Select(b => b.ToString()).ToAggregateString(",");
          // Byte arrays are written as an array creation, e.g. " new Byte[] {1,2,3}". Other values
          // go in as their ToString() text.
          valueText = " new " + FmtArrayDecl("Byte") + " {" + bytes + "}";
        } else {
          valueText = defaultValue.ToString();
        }
        WriteAttribute("DefaultValue(" + valueText + ")");
      }
    }

    protected virtual void WriteEntityDataPropertyDataMemberAttribute(EdmPropertyWrapper property) {
      WriteAttribute("DataMember");
    }

    protected virtual void WriteEntityDataPropertyVerificationAttributes(EdmPropertyWrapper property) {
      if ((property.AttributesToSuppress & AttributeType.Validation) > 0) return;
      // Complex-type properties get no verification attributes; the .NET validation variant skips
      // them too.
      if (property.IsComplexType) return;
      var maxLength = property.MaxLength;
      var isNullable = property.IsNullable;
      if (property.IsStringType && maxLength.HasValue) {
        // int.MaxValue marks an unbounded string, which gets only a required check, and only when
        // not nullable. Example: non-nullable Customer.Name with length 40 gives
        // "IbVal.StringLengthVerifier(MaxValue=40, IsRequired=true,
        // ErrorMessageResourceName=\"Customer_Name\")".
        if (maxLength != int.MaxValue) {
          if (isNullable) {
            WriteAttribute(string.Format("IbVal.StringLengthVerifier(MaxValue={0}, IsRequired=false, ErrorMessageResourceName=\"{1}\")", maxLength, property.ParentType.Name + "_" + property.Name));
          } else {
            WriteAttribute(string.Format("IbVal.StringLengthVerifier(MaxValue={0}, IsRequired=true, ErrorMessageResourceName=\"{1}\")", maxLength, property.ParentType.Name + "_" + property.Name));
          }
        } else if (!isNullable) {
          WriteAttribute(string.Format("IbVal.RequiredValueVerifier( ErrorMessageResourceName=\"{0}\")", property.ParentType.Name + "_" + property.Name));
        }
      } else if (!isNullable) {
        WriteAttribute(string.Format("IbVal.RequiredValueVerifier( ErrorMessageResourceName=\"{0}\")", property.ParentType.Name + "_" + property.Name));
      }
    }

    protected virtual void WriteEntityDataPropertyDotNetValidationAttributes(EdmPropertyWrapper property) {
      if ((property.AttributesToSuppress & AttributeType.Validation) > 0) return;
      if (property.IsComplexType) return;
      var maxLength = property.MaxLength;
      var isNullable = property.IsNullable;
      if (property.IsStringType && maxLength.HasValue) {
        // Same rules as the verification variant. Length 40 and not nullable gives "Required()"
        // plus "StringLength(40)". Unbounded strings and non-string properties that are not
        // nullable get only Required.
        if (maxLength != int.MaxValue) {
          if (isNullable) {
            WriteAttribute(string.Format("StringLength({0})", maxLength));
          } else {
            WriteAttribute("Required()");
            WriteAttribute(string.Format("StringLength({0})", maxLength));
          }
        } else if (!isNullable) {
          WriteAttribute("Required");
        }
      } else if (!isNullable) {
        WriteAttribute("Required");
      }
    }

    protected virtual void WriteEntityDataPropertyGetAttributes(EdmPropertyWrapper property) {
    }

    protected virtual void WriteEntityDataPropertySetAttributes(EdmPropertyWrapper property) {
    }

    protected virtual void WriteEntityNavigationProperties(EntityOrComplexTypeWrapper baseEntity) {
      var entity = baseEntity as EntityTypeWrapper;
      if (entity == null) return;
      WriteRegion("Navigation properties", () => {
        foreach (var navProperty in entity.DeclaredNavigationProperties) {
          WriteEntityNavigationProperty(navProperty);
        }
      });
    }

    protected virtual void WriteEntityNavigationProperty(NavigationPropertyWrapper navProperty) {
      WriteRegion(string.Empty, () => {
        WriteEntityNavigationPropertyDocumentation(navProperty);
        WriteEntityNavigationPropertyAttributes(navProperty);
        WriteEntityNavigationPropertyDefinition(navProperty);
      });
    }

    protected virtual void WriteEntityNavigationPropertyAttributes(NavigationPropertyWrapper navProperty) {
      WriteEntityNavigationPropertyDataMemberAttribute(navProperty);
      WriteEntityNavigationPropertyInversePropertyAttribute(navProperty);
      WriteMetadataAttributes(navProperty);
      if (navProperty.Csdl.ShouldGenerateBindingAttributes) {
        WriteEntityNavigationPropertyBindableAttribute(navProperty);
        WriteEntityNavigationPropertyDisplayNameAttribute(navProperty);
      }
    }

    protected virtual void WriteEntityNavigationPropertyDefinition(NavigationPropertyWrapper navProperty) {
      var typeName = navProperty.IsScalar
        ? FmtName(navProperty.ToEntityType.Name)
        : FmtGenericTypeName("IbEm.RelatedEntityList", navProperty.ToEntityType.Name);
      // Collection navigation properties always get a read-only declaration and never a setter.
      var def = new PropertyDef(navProperty.Name, typeName, navProperty.Accessibility).SetReadOnly(navProperty.IsReadOnly || !navProperty.IsScalar);
      WriteCodeDef(def, () => WriteEntityNavigationPropertyCore(navProperty));
    }

    protected virtual void WriteEntityNavigationPropertyCore(NavigationPropertyWrapper navProperty) {
      if (navProperty.AccessibilityForGet != AccessType.None) {
        WriteEntityNavigationPropertyGetAttributes(navProperty);
        var getAccess = navProperty.Accessibility == navProperty.AccessibilityForGet ? AccessType.None : navProperty.AccessibilityForGet;
        var getDef = new PropertyFragDef(FragType.Get, getAccess, false);
        var getBody = CodeGenLanguage.IsCSharp
          ? "return PropertyMetadata." + navProperty.Name + ".GetValue(this);"
          : "Return PropertyMetadata." + navProperty.Name + ".GetValue(Me)";
        WriteCodeDef(getDef, getBody);
      }
      // A setter is written only for scalar navigation properties, matching the read-only flag set
      // in the definition.
      if (!navProperty.IsReadOnly && navProperty.IsScalar) {
        WriteEntityNavigationPropertySetAttributes(navProperty);
        var setAccess = navProperty.Accessibility == navProperty.AccessibilityForSet ? AccessType.None : navProperty.AccessibilityForSet;
        var setDef = new PropertyFragDef(FragType.Set, setAccess, false);
        var setBody = CodeGenLanguage.IsCSharp
          ? "PropertyMetadata." + navProperty.Name + ".SetValue(this, value);"
          : "PropertyMetadata." + navProperty.Name + ".SetValue(Me, value)";
        WriteCodeDef(setDef, setBody);
      }
    }

    protected virtual void WriteEntityNavigationPropertyInversePropertyAttribute(NavigationPropertyWrapper navProperty) {
    }

    protected virtual void WriteEntityNavigationPropertyDocumentation(NavigationPropertyWrapper navProperty) {
      var canSet = !navProperty.IsReadOnly && navProperty.IsScalar;
      var msg = string.Format("Gets{0} the {1}.", canSet ? " or sets" : string.Empty, navProperty.Name);
      WriteDocumentation(navProperty.Documentation, msg);
    }

    protected virtual void WriteEntityNavigationPropertyBindableAttribute(NavigationPropertyWrapper property) {
      if ((property.AttributesToSuppress & AttributeType.Bindable) > 0) return;
      WriteAttribute("Bindable(false)");
    }

    protected virtual void WriteEntityNavigationPropertyDisplayNameAttribute(NavigationPropertyWrapper property) {
      if ((property.AttributesToSuppress & AttributeType.DisplayName) > 0) return;
      WriteAttribute(string.Format("Display(Name=\"{0}\", AutoGenerateField=false)", property.DisplayName));
    }

    protected virtual void WriteEntityNavigationPropertyDataMemberAttribute(NavigationPropertyWrapper navProperty) {
      WriteAttribute("DataMember");
    }

    protected virtual void WriteEntityNavigationPropertyGetAttributes(NavigationPropertyWrapper navProperty) {
    }

    protected virtual void WriteEntityNavigationPropertySetAttributes(NavigationPropertyWrapper navProperty) {
    }

    protected virtual void WriteEntityPropertyNamesInnerClass(EntityOrComplexTypeWrapper entityOrComplexType) {
      WriteEntityPropertyNamesRegion(entityOrComplexType, true);
    }

    protected void WriteEntityPropertyNamesRegion(EntityOrComplexTypeWrapper entityOrComplexType, bool isNew) {
      WriteRegion("EntityPropertyNames", () => {
        var entityType = entityOrComplexType as EntityTypeWrapper;
        string baseTypeName;
        if (entityType != null) {
          baseTypeName = GetEntityBaseTypeName(entityType);
        } else {
          baseTypeName = GetComplexBaseTypeName(entityOrComplexType as ComplexTypeWrapper);
        }
        // The nested names class derives from the base type's own EntityPropertyNames, e.g.
        // "IbEm.Entity.EntityPropertyNames" for a root entity, so inherited names stay reachable.
        // An empty base name gives a class with no base.
        baseTypeName = string.IsNullOrEmpty(baseTypeName) ? string.Empty : FmtName(baseTypeName + ".EntityPropertyNames");
        var def = new ClassDef("EntityPropertyNames", baseTypeName);
        // isNew adds new or Shadows to hide the inherited nested class of the same name.
        def.SetPartial(true).SetNew(isNew);
        WriteCodeDef(def, () => {
          foreach (var property in entityOrComplexType.DeclaredEdmProperties) {
            WriteEntityPropertyNamesInnerClassCore(property.Name);
          }
          if (entityType != null) {
            foreach (var navProperty in entityType.DeclaredNavigationProperties) {
              WriteEntityPropertyNamesInnerClassCore(navProperty.Name);
            }
          }
        });
      });
    }

    protected virtual void WriteEntityPropertyNamesInnerClassCore(string propertyName) {
      // Example: "public const String Name = \"Name\";", i.e. each constant's value is its own
      // property name.
      var fmt = CodeGenLanguage.IsCSharp ? "public const String {0} = \"{0}\";" : "Public Const {0} As String = \"{0}\"";
      WriteLine(string.Format(fmt, FmtName(propertyName)));
    }

    protected virtual void WriteEntityPropertyDefinitions(EntityOrComplexTypeWrapper entityOrComplexType) {
      string baseName = null;
      var entityType = entityOrComplexType as EntityTypeWrapper;
      if (entityType != null && entityType.BaseType != null) {
        baseName = entityType.BaseType.Name + ".PropertyMetadata";
      }
      WriteRegion("EntityProperty definitions", delegate {
        var def = new ClassDef("PropertyMetadata", baseName, AccessType.Public);
        // new or Shadows is added only when an entity base type exists whose PropertyMetadata this
        // class hides.
        def.SetPartial(true).SetNew(!string.IsNullOrEmpty(baseName));
        WriteCodeDef(def, () => {
          WritePropertyMetadataStaticCtor();
          foreach (var property in entityOrComplexType.DeclaredEdmProperties) {
            WriteDataEntityPropertyDefinition(property);
          }
          if (entityType != null) {
            foreach (var navProperty in entityType.DeclaredNavigationProperties) {
              WriteNavigationEntityPropertyDefinition(navProperty);
            }
          }
        });
      });
    }

    protected virtual void WriteDataEntityPropertyDefinition(EdmPropertyWrapper property) {
      WriteSummary("The " + property.Name + " <see cref=\"T:IbEm.DataEntityProperty\"/>.");
      var parent = (EntityOrComplexTypeWrapper)property.Parent;
      var parentTypeName = parent.Name;
      var propertyTypeName = FmtPropertyTypeName(property);
      var typeName = FmtGenericTypeName("IbEm.DataEntityProperty", parentTypeName, propertyTypeName);
      var def = new FieldDef(FmtName(property.Name), typeName);
      def.SetStatic(true).SetReadOnly(true);
      // new or Shadows hides a field with the same name inherited from the base type's
      // PropertyMetadata.
      def.SetNew(!property.IsDeclaredOnParent);
      // Argument order: name, nullable, part of key, concurrency strategy, store generated, then
      // the FK navigation name or null. bool.ToString().ToLower() gives "true" or "false", which
      // VB accepts because it ignores case. Example: ("Id", false, true,
      // IbEm.ConcurrencyStrategy.None, true, null).
      def.SetInitialValues(typeName, new string[] {
        Quote(property.Name),
        property.IsNullable.ToString().ToLower(),
        property.IsPartOfKey.ToString().ToLower(),
        "IbEm.ConcurrencyStrategy." + property.ConcurrencyStrategy,
        property.IsStoreGenerated.ToString().ToLower(),
        property.FkNavigationProperty != null ? Quote(property.FkNavigationProperty.Name) : FmtNull()
      });
      WriteCodeDef(def, (Action)null);
    }

    protected virtual void WriteNavigationEntityPropertyDefinition(NavigationPropertyWrapper navProperty) {
      WriteSummary("The " + navProperty.Name + " <see cref=\"T:IbEm.NavigationEntityProperty\"/>.");
      var parentTypeName = navProperty.ParentEntityType.Name;
      string typeName;
      if (navProperty.IsScalar) {
        typeName = FmtGenericTypeName("IbEm.NavigationScalarEntityProperty", parentTypeName, navProperty.ToEntityType.Name);
      } else {
        typeName = FmtGenericTypeName("IbEm.NavigationListEntityProperty", parentTypeName, navProperty.ToEntityType.Name);
      }
      var def = new FieldDef(FmtName(navProperty.Name), typeName);
      def.SetStatic(true).SetReadOnly(true);
      def.SetNew(!navProperty.IsDeclaredOnParent);
      var initialValues = new List<string> {
        Quote(navProperty.Name),
        "true",
        Quote(navProperty.AssociationType.Name),
        "IbEm.QueryDirection." + navProperty.AssociationDirection
      };
      // The optional trailing true is added only for read-only collection navigation properties;
      // all others use the four-argument form.
      if (!navProperty.IsScalar && navProperty.IsCollectionReadOnly) {
        initialValues.Add(FmtBool(true));
      }
      def.SetInitialValues(typeName, initialValues);
      WriteCodeDef(def, (Action)null);
    }

    protected virtual void WriteEntityRelationsClass(CsdlWrapper csdl) {
      FileManager.StartNewClass("EntityRelations");
      WriteRegion("EntityRelations", delegate {
        WriteSummary(() => WriteXComment("A generated class that returns the relations between entities in this model."));
        // Written only by the primary model, so the partial class carries this attribute once.
        if (csdl.IsPrimaryEdmx) {
          WriteAttribute(string.Format("IbCore.FensaFenGuid(\"{0}\", \"{1}\")", csdl.Guid, FensaFenGuidAttribute.CurrentTemplateVersion));
        }
        var def = new ClassDef("EntityRelations", "IbEm.IEntityRelations");
        def.BaseTypeIsInterface = true;
        def.SetPartial(true);
        WriteCodeDef(def, () => {
          // Every model in the same code-gen namespace emits a part of the same partial
          // EntityRelations class. Only the first one writes the static constructor, because a
          // second one in another part would be a duplicate member.
          if (csdl.IsFirstEdmxInNamespace) {
            WriteEntityRelationsStaticCtor();
          }
          foreach (var assoc in csdl.AssociationTypes) {
            WriteEntityRelationDefinition(assoc);
          }
        });
      });
    }

    protected virtual void WriteEntityRelationsStaticCtor() {
      WriteStaticCtor("EntityRelations");
    }

    protected virtual void WritePropertyMetadataStaticCtor() {
      WriteStaticCtor("PropertyMetadata");
    }

    protected void WriteStaticCtor(string className) {
      WriteLine("");
      // A C# class without a static constructor is marked beforefieldinit, which lets the runtime
      // run field initializers at any point before the first field access. An explicit empty
      // constructor ties initialization to the first use of the class.
      WriteXComment("Explicit static constructor ensures static fields are initialized.");
      if (CodeGenLanguage.IsCSharp) {
        WriteLine("static {0}() {{}}", className);
      } else {
        WriteLine("Shared Sub New()");
        WriteLine("End Sub");
      }
    }

    protected virtual void WriteEntityRelationDefinition(AssociationTypeWrapper assoc) {
      WriteSummary(() => {
        WriteXComment("Represents the relationship between ");
        WriteXComment(string.Format("<see cref=\"{0}\"/> and <see cref=\"{1}\"/>.", assoc.ToEnd.EntityType.Name, assoc.FromEnd.EntityType.Name));
      });
      var def = new FieldDef(assoc.Name, "IbEm.EntityRelation");
      def.SetStatic(true);
      // Argument order: to-end type and from-end type; then, when present, the to and from FK
      // property arrays; then both multiplicities, both delete modes and the association name.
      // Each pair lists the to end first.
      var initialValues = new List<string> {
        FmtTypeOf(FmtName(assoc.ToEnd.EntityType.Name)),
        FmtTypeOf(FmtName(assoc.FromEnd.EntityType.Name))
      };
      if (assoc.ReferentialConstraint != null) {
        // FK property arrays are passed only when a referential constraint exists and the
        // association is not many-to-many on both ends.
        if (assoc.ToEnd.RelationshipMultiplicity != RelationshipMultiplicity.Many || assoc.FromEnd.RelationshipMultiplicity != RelationshipMultiplicity.Many) {
          var toProperties = assoc.ReferentialConstraint.ToProperties
            .Select(ep => FmtName(ep.ParentType.Name) + ".PropertyMetadata." + FmtName(ep.Name))
            .ToAggregateString(", ");
          // Example: " new IbEm.DataEntityProperty[] { Order.PropertyMetadata.CustomerId}" in C#,
          // with "()" instead of "[]" in VB.
          initialValues.Add(" new " + FmtArrayDecl("IbEm.DataEntityProperty") + " { " + toProperties + "}");
          var fromProperties = assoc.ReferentialConstraint.FromProperties
            .Select(ep => FmtName(ep.ParentType.Name) + ".PropertyMetadata." + FmtName(ep.Name))
            .ToAggregateString(", ");
          initialValues.Add(" new " + FmtArrayDecl("IbEm.DataEntityProperty") + " { " + fromProperties + "}");
        }
      }
      initialValues.Add("IbEm.Multiplicity." + assoc.ToEnd.RelationshipMultiplicity);
      initialValues.Add("IbEm.Multiplicity." + assoc.FromEnd.RelationshipMultiplicity);
      initialValues.Add("IbEm.OnDeleteMode." + assoc.ToEnd.DeleteBehavior.ToString());
      initialValues.Add("IbEm.OnDeleteMode." + assoc.FromEnd.DeleteBehavior.ToString());
      initialValues.Add(Quote(assoc.Name));
      def.SetInitialValues(initialValues);
      def.SetMultiline(true);
      WriteCodeDef(def, (Action)null);
    }

    protected virtual void WriteInjectedBaseClass(CsdlWrapper csdl) {
      if (!csdl.IsPrimaryEdmx) return;
      var injectedBaseTypeName = csdl.InjectedBaseTypeName;
      // A dotted name refers to a type defined elsewhere, so no class is generated for it. Only a
      // bare name produces this abstract partial class, and only in the primary model.
      if (string.IsNullOrEmpty(injectedBaseTypeName) || injectedBaseTypeName.Contains(".")) return;
      FileManager.StartNewClass(injectedBaseTypeName);
      WriteRegion("Injected base classes", () => {
        WriteAttribute("DataContract(IsReference=true)");
        WriteAttribute("IbEm.DiscoverableType(IbEm.DiscoverableTypeMode.KnownType)");
        var def = new ClassDef(injectedBaseTypeName, "IbEm.Entity");
        def.SetPartial(true);
        def.SetAbstract(true);
        WriteCodeDef(def, () => { });
      });
    }

    /// <summary>
    /// Called when the user has added new entities to the model. May be overridden to customize the new file.
    /// </summary>
    /// <param name="entity"></param>
    protected virtual void WriteDeveloperEntityClass(EntityTypeWrapper entity) {
      // One editable file per entity, named after it, e.g. "Customer.cs". The class declaration
      // repeats the generated part's base type and abstract modifier, so both partial parts agree.
      var fileName = GetEntityShortFileName(entity.Name, CodeGenLanguage);
      FileManager.StartNewFile(fileName, OMFileType.CustomizableCode);

      WriteUsing("System");
      WriteUsing("System.Linq");
      WriteUsing("IbEm   = FensaFen.EntityModel");
      WriteUsing("FensaFen.Core");
      WriteLine("");

      WriteNamespace(entity.Csdl.CodeGenNamespace, delegate {
        WriteComment("The FensaFen DevForce EDM Designer Extension generates this class once ");
        WriteComment("and will not overwrite any changes you make.  You can place your custom ");
        WriteComment("application-specific business logic in this file. Generated: " + DateTime.Now);
        var def = GetEntityClassDef(entity);
        WriteCodeDef(def, () => {
          WriteDeveloperEntitySuggestedCustomization(entity);
        });
      });

    }

    /// <summary>
    /// Write out the OData IUpdatable file - i.e.  IUpdatable.[cs|vb] on the output.
    /// </summary>
    /// <param name="csdl"></param>
    protected void WriteODataFiles(CsdlWrapper csdl) {
      // Cleared for the same reason: the IUpdatable file gets its own namespace wrapper below and
      // must not get the "do not modify" header.
      FileManager.HeaderAction = null;
      FileManager.FooterAction = null;

      // The embedded resource is chosen by language, and "$entitymanagername$" is replaced with
      // the manager name. The file is named e.g. "MyEntities_IUpdatable.cs".
      var appName = (CodeGenLanguage == DotNetLanguage.CSharp) ? "IUpdatable.cs" : "IUpdatable.vb";
      var odata = ReflectionFns.GetEmbeddedFile(Assembly.GetExecutingAssembly(), appName);
      odata = odata.Replace("$entitymanagername$", csdl.EntityManagerName);
      var entityName = String.Format("{0}_IUpdatable", csdl.EntityManagerName);
      var oFileName = GetEntityShortFileName(entityName, CodeGenLanguage);
      FileManager.StartNewFile(oFileName, OMFileType.NonLinkedCustomizableCode);
      WriteNamespace(csdl.CodeGenNamespace, () => {
        WriteLine(odata);
      });
    }


    protected static string GetEntityShortFileName(string entityName, DotNetLanguage language) {
      return entityName + "." + language.CodeFileExtension;

    }

    /// <summary>
    /// For derived classes only.  Called only when the user has added new entities to the model.
    /// </summary>
    /// <param name="entity">The newly added entity whose developer class file is being generated in this call.</param>
    protected virtual void WriteDeveloperEntitySuggestedCustomization(EntityTypeWrapper entity) {
    }



    /// <summary>
    /// Returns the <see cref="ClassDef"/> to be used to generate an actual DevForce Class.
    /// </summary>
    /// <param name="entityOrComplexType">
    /// The <see cref="EntityOrComplexTypeWrapper"/> to use when generating this class.
    /// </param>
    /// <returns></returns>
    protected virtual ClassDef GetEntityClassDef(EntityOrComplexTypeWrapper entityOrComplexType) {
      // The fallback base type applies only to complex types; entity types resolve theirs through
      // GetEntityBaseTypeName.
      return GetEntityClassDefCore(entityOrComplexType, "IbEm.ComplexObject");
    }

    /// <summary>
    /// Returns the <see cref="ClassDef"/>  for the specified entity.
    /// </summary>
    /// <param name="entityOrComplexType">The <see cref="EntityOrComplexTypeWrapper"/></param>
    /// <param name="baseTypeName">The type name of the class from which this one will be derived.</param>
    /// <returns>The constructed <see cref="ClassDef"/></returns>
    protected ClassDef GetEntityClassDefCore(EntityOrComplexTypeWrapper entityOrComplexType, string baseTypeName) {
      var entityType = entityOrComplexType as EntityTypeWrapper;
      var isAbstract = entityType != null ? entityType.IsAbstract : false;
      var eBaseTypeName = entityType != null ? GetEntityBaseTypeName(entityType) : baseTypeName;
      return new ClassDef(FmtName(entityOrComplexType.Name), FmtName(eBaseTypeName), entityOrComplexType.Accessibility)
        .SetAbstract(isAbstract)
        .SetPartial(true);

    }


    /// <summary>
    /// Returns the base type name that should be used for an entity that does not have an 
    /// explicit base type.
    /// </summary>
    /// <param name="entityType">The entity for which to retrieve the base type.</param>
    /// <returns></returns>
    protected virtual string GetEntityBaseTypeName(EntityTypeWrapper entityType) {
      var rootBaseTypeName = "IbEm.Entity";
      var name = GetEntityBaseTypeNameCore(entityType, rootBaseTypeName);
      if (string.IsNullOrEmpty(name)) return rootBaseTypeName;
      return name;
    }

    /// <summary>
    /// Returns the base type name that should be used for an entity that does not have an 
    /// explicit base type.
    /// </summary>
    /// <param name="entityType">The entity for which to retrieve the base type.</param>
    /// <param name="rootBaseTypeName">The name of the root base type for the model.</param>
    /// <returns></returns>
    protected string GetEntityBaseTypeNameCore(EntityTypeWrapper entityType, string rootBaseTypeName) {
      // Precedence: the model's base type, then the injected base type name, then the root type.
      if (entityType.BaseType == null) {
        var name = entityType.Csdl.InjectedBaseTypeName;
        if (!string.IsNullOrEmpty(name)) return name;
        return rootBaseTypeName;
      }
      return entityType.BaseType.Name;
    }

    /// <summary>
    /// Returns the base type name that should be used for an complex type that does not have an 
    /// explicit base type.
    /// </summary>
    /// <param name="complexType">The entity for which to retrieve the base type.</param>
    /// <returns></returns>
    protected virtual string GetComplexBaseTypeName(ComplexTypeWrapper complexType) {
      return GetComplexBaseTypeNameCore(complexType, "IbEm.ComplexObject");
    }

    /// <summary>
    /// Returns the base type name that should be used for an entity that does not have an 
    /// explicit base type.
    /// </summary>
    /// <param name="complexType">The entity for which to retrieve the base type.</param>
    /// <param name="rootBaseTypeName">The name of the root base type for the model.</param>
    /// <returns></returns>
    protected string GetComplexBaseTypeNameCore(ComplexTypeWrapper complexType, string rootBaseTypeName) {
      if (complexType.BaseType == null) {
        return rootBaseTypeName;
      }
      return complexType.BaseType.Name;
    }

    /// <summary>
    /// Write a ctor - you can decide whether or not to supply the parameterValues and if you do how to handle them.
    /// The new ctor calls the 'baseClassName' ctor with the same parameters.
    /// </summary>
    /// <param name="accessType"></param>
    /// <param name="name"></param>
    /// <param name="baseClassName"></param>
    /// <param name="parameterTypes"></param>
    /// <param name="parameterNames"></param>
    /// <param name="parameterValues"></param>
    protected virtual void WriteCtor(AccessType accessType, string name, string baseClassName,
      string[] parameterTypes, string[] parameterNames, string[] parameterValues = null) {
      // One null per parameter, so no parameter gets a default.
      if (parameterValues == null) {
        parameterValues = parameterNames.Select(p => (string)null).ToArray();
      }

      var accessStr = accessType.ToString(CodeGenLanguage);
      var baseCallParms = parameterNames.ToAggregateString(", ");
      var parmTypes = parameterTypes.ToAggregateString(", ");
      var summaryText = string.Format("See <see cref=\"M:{0}.#ctor({1})\"/>.", baseClassName, parmTypes);
      WriteSummary(summaryText);
      if (CodeGenLanguage.IsCSharp) {

        var parmNames = parameterTypes.Zip(parameterNames, (t, n) => t + " " + n);
        // The three arrays are zipped and must be equally long, since Zip stops at the shortest.
        // Only a non-empty value becomes a default. Defaults must come last, so callers put
        // required parameters first. Example: types {bool, string}, names {a, b}, values {null,
        // "null"} give "public X(bool a, string b=null) : base(a, b) {}".
        var parms = parameterValues.Zip(parmNames, (v, d) => d + (String.IsNullOrEmpty(v) ? string.Empty : "=" + v)).ToAggregateString(", ");
        var ctorText = string.Format("{0} {1}({2}) : base({3}) {{}}", accessStr, name, parms, baseCallParms);
        WriteLine(ctorText);
      } else {
        var parmNames = parameterTypes.Zip(parameterNames, (t, n) => "ByVal " + n + " As " + t);
        // In VB a default also makes the parameter Optional, e.g. "Optional ByVal b As
        // String=Nothing".
        var parms = parameterValues.Zip(parmNames, (v, d) => (String.IsNullOrEmpty(v) ? string.Empty : "Optional ") + d + (String.IsNullOrEmpty(v) ? string.Empty : "=" + v)).ToAggregateString(", ");
        WriteLine(accessStr + " Sub New (" + parms + ")");
        using (new Indent(this)) {
          WriteLine("MyBase.New(" + baseCallParms + ")");
        }
        WriteLine("End Sub");
      }
    }

    /// <summary>
    /// Writes out code defined by a <see cref="ICodeDef"/> using the specified string as the body 
    /// of one element of the <see cref="ICodeDef"/>
    /// </summary>
    /// <param name="def">The <see cref="ICodeDef"/></param>
    /// <param name="s">Part of the definition to be generated by this method.</param>
    protected virtual void WriteCodeDef(ICodeDef def, string s) {
      // Single-line form: always in C#, and in VB only when there is no body. Example: a getter
      // renders as "get { return ...; }". An enum member renders as "Red = 1,", because the end
      // declaration is appended with no space when the body is empty. VB bodies need their own
      // lines, so they go through the Action overload.
      if (CodeGenLanguage.IsCSharp || String.IsNullOrEmpty(s)) {
        var decls = def.ToDecl(CodeGenLanguage);
        var lastDecl = def.ToEndDecl(CodeGenLanguage);
        // FieldDef returns null as its end declaration.
        lastDecl = string.IsNullOrEmpty(lastDecl) ? "" : lastDecl;
        if (!String.IsNullOrEmpty(s)) {
          WriteLine(decls.ToAggregateString(" ") + " " + s + " " + lastDecl);
        } else {
          WriteLine(decls.ToAggregateString(" ") + lastDecl);
        }
        return;
      }

      WriteCodeDef(def, () => WriteLine(s));


    }

    /// <summary>
    /// Writes out code defined by a <see cref="ICodeDef"/> using another <see cref="Action"/> as the body 
    /// of one element of the <see cref="ICodeDef"/>
    /// </summary>
    /// <param name="def">The <see cref="ICodeDef"/></param>
    /// <param name="bodyAction">Part of the definition to be generated by this method.</param>
    protected virtual void WriteCodeDef(ICodeDef def, Action bodyAction) {
      var decls = def.ToDecl(CodeGenLanguage);
      // The first declaration line stays at the current indent. Further lines, such as VB
      // "Inherits" or a multi-line field initializer, are indented together with the body.
      WriteLine(decls.First());
      using (new Indent(this)) {
        decls.Skip(1).ForEach(s => WriteLine(s));
        if (bodyAction != null) {
          bodyAction();
        }
      }
      var lastDecl = def.ToEndDecl(CodeGenLanguage);
      // Null or empty end declarations (fields, VB auto accessors) write nothing.
      if (!string.IsNullOrEmpty(lastDecl)) WriteLine(lastDecl);
    }

    /// <summary>
    /// Writes the documentation for an item as a summary block, using the default message
    /// when the item has no summary, followed by any long description.
    /// </summary>
    /// <param name="doc">The <see cref="DocumentationWrapper"/></param>
    /// <param name="defaultMsg">The text to use when there is no summary.</param>
    protected virtual void WriteDocumentation(DocumentationWrapper doc, string defaultMsg) {

      // doc must not be null. An empty summary falls back to defaultMsg; a long description is
      // written only when present.
      if (string.IsNullOrEmpty(doc.Summary)) {
        WriteSummary(defaultMsg);
      } else {
        WriteSummary(() => WriteLines(doc.Summary, XCommentPrefix));
      }
      if (!string.IsNullOrEmpty(doc.LongDescription)) {
        WriteXComment("<LongDescription>");
        WriteLines(doc.LongDescription, XCommentPrefix);
        WriteXComment("</LongDescription>");
      }
    }

    /// <summary>
    /// Write out a namespace and all it's contents using the namespace prefix and suffux for the
    /// current language.
    /// </summary>
    /// <param name="namespaceTxt">The name of the namespace to be used.</param>
    /// <param name="action">The <see cref="Action"/> to be called and whose contents is written into this namespace.</param>
    protected virtual void WriteNamespace(string namespaceTxt, Action action) {
      WriteNamespaceHeader(namespaceTxt);
      action();
      WriteNamespaceFooter(namespaceTxt);
    }

    /// <summary>
    /// Writes out the header for a namespace using the namespace prefix for the current language.
    /// </summary>
    /// <param name="namespaceTxt">The name of the namespace to be used.</param>
    protected virtual void WriteNamespaceHeader(string namespaceTxt) {
      if (CodeGenLanguage.IsCSharp) {
        WriteLine("namespace " + namespaceTxt + " { ");
        PushIndent(IndentText);
      } else {
        // VB already places all code under the project's root namespace, so a Namespace block
        // equal to it would nest the name twice. Nothing is written and no indent is pushed in
        // that case.
        if (!string.Equals(DefaultNamespace, namespaceTxt)) {
          WriteLine("Namespace " + namespaceTxt);
          PushIndent(IndentText);
        }
      }
    }
    /// <summary>
    /// Writes out the suffix for a namespace using the namespace suffix for the current language.
    /// </summary>
    /// <param name="namespaceTxt">The name of the namespace to be used.</param>
    protected virtual void WriteNamespaceFooter(string namespaceTxt) {
      if (CodeGenLanguage.IsCSharp) {
        PopIndent();
        WriteLine("}");
      } else {
        // Must mirror the test in WriteNamespaceHeader, or the indent pushes and pops fall out of
        // balance.
        if (!string.Equals(DefaultNamespace, namespaceTxt)) {
          PopIndent();
          WriteLine("End Namespace");
        }
      }
    }

    /// <summary>
    /// Write out an <see cref="Action"/> bounded by code folding hotspots.
    /// Does specialization for VB as it includes the name again on the closing statement.
    /// </summary>
    /// <param name="regionName">The name of the code folding region.</param>
    /// <param name="action">The action to perfom.</param>
    protected virtual void WriteRegion(string regionName, Action action) {
      // An empty name writes no region lines at all, only the action's output; the per-property
      // wrappers rely on this.
      if (string.IsNullOrEmpty(regionName)) {
        action();
      } else {
        // VB region names must be string literals, and "#End Region" takes no name. C# repeats the
        // name after #endregion as plain text.
        if (CodeGenLanguage.IsVB) {
          regionName = Quote(regionName);
        }
        WriteLine("");
        WriteLine(RegionPrefix + regionName);
        action();
        if (CodeGenLanguage.IsVB) {
          WriteLine(RegionSuffix);
        } else {
          WriteLine(RegionSuffix + regionName);
        }
      }
    }

    /// <summary>
    /// Writes the given attribute and marks the attribute types it covers as suppressed on the property.
    /// </summary>
    /// <param name="property"></param>
    /// <param name="attributeString"></param>
    private void WriteAndSuppressAttribute(IPropertyWrapper property, string attributeString) {
      var newAttr = NormalizeAttribute(attributeString);
      // Passed as not in C# format, so these strings skip the VB rewrite of "=" to ":=" in
      // WriteAttribute.
      WriteAttribute(newAttr, false);
      // Matching runs on the raw string, before NormalizeAttribute strips the namespaces that
      // AttributePairs are keyed on. It is a substring test, and every matching pair ORs its flag
      // in. So a single custom Range attribute suppresses all generated verification attributes,
      // not just a range check.
      foreach (var pair in AttributePairs.Where(ap => attributeString.Contains(ap.Item1))) {
        property.AttributesToSuppress = property.AttributesToSuppress | pair.Item2;
      }
    }

    private string NormalizeAttribute(string attributeString) {
      // The DataAnnotations namespace must be stripped before the broader System.ComponentModel
      // one, or "DataAnnotations." would be left in front of the name. Example:
      // "System.ComponentModel.DataAnnotations.RequiredAttribute()" becomes "Required", and
      // "System.ComponentModel.DataAnnotations.StringLengthAttribute(40)" becomes
      // "StringLength(40)".
      return attributeString
        .Replace("System.ComponentModel.DataAnnotations.", "")
        .Replace("System.ComponentModel.", "")
        .Replace("FensaFen.Validation.", "IbVal.")
        .Replace("Attribute(", "(")
        .Replace("()", "");
    }

    /// <summary>
    /// Write out an attribute using the attribute prefix and suffix for the current language.
    /// </summary>
    /// <param name="attribute">The attribute text</param>
    /// <param name="isInCSharpFormat">Whether or not the attribute is already in a c# compatible format.</param>
    protected virtual void WriteAttribute(string attribute, bool isInCSharpFormat = true) {
      Write(AttributePrefix);
      if (CodeGenLanguage.IsVB) {
        if (isInCSharpFormat) {
          // VB named attribute arguments use ":=". Every "=" in the text is replaced, e.g.
          // "DataContract(IsReference=true)" becomes "DataContract(IsReference:=true)".
          attribute = attribute.Replace("=", ":=");
        }
      }
      Write(attribute);
      WriteLine(AttributeSuffix);
    }

    /// <summary>
    /// Write out a summary block using the xcomment prefix and suffic for the current language.
    /// </summary>
    /// <param name="summary">The text of the summary.</param>
    protected virtual void WriteSummary(string summary) {
      WriteLine("");
      WriteXComment("<summary>" + summary + " </summary>");
    }

    /// <summary>
    /// Write out a summary block using the xcomment prefix and suffic for the current language.
    /// </summary>
    /// <param name="action">The <see cref="Action"/> to perform that surround the summary text.</param>
    protected virtual void WriteSummary(Action action) {
      WriteLine("");
      WriteXComment("<summary>");
      action();
      WriteXComment("</summary>");
    }
    /// <summary>
    /// Write out a normal comment line using the comment prefix and suffic for the current language.
    /// </summary>
    /// <param name="comment">The text</param>
    protected virtual void WriteComment(string comment) {
      Write(CommentPrefix);
      WriteLine(comment);
    }

    /// <summary>
    /// Write out a documentation comment line using the xcomment prefix and suffic for the current language.
    /// </summary>
    /// <param name="comment"></param>
    protected virtual void WriteXComment(string comment) {
      Write(XCommentPrefix);
      WriteLine(comment);
    }

    /// <summary>
    /// Write out a 'using' statement based on the current language.
    /// </summary>
    /// <param name="assemblyName">The assembly to add to the 'using' statement.</param>
    // called by "WriteStandardUsings" method
    protected virtual void WriteUsing(string assemblyName) {
      if (CodeGenLanguage.IsCSharp) {
        WriteLine("using " + assemblyName + ";");
      } else {
        WriteLine("Imports " + assemblyName);
      }
    }

    /// <summary>
    /// Write out a conditional 'using' statement based on the current language.
    /// </summary>
    /// <param name="condition"></param>
    /// <param name="assemblyName"></param>
    // not currently called.
    protected virtual void WriteIfDefUsing(string condition, string assemblyName) {
      if (CodeGenLanguage.IsCSharp) {
        WriteLine("#if " + condition);
        WriteUsing(assemblyName);
        WriteLine("#endif");
      } else {
        WriteLine("#If " + condition + " Then");
        WriteUsing(assemblyName);
        WriteLine("#End If");
      }

    }


    /// <summary>
    /// Take a string and break it up into a set of lines, each starting with the prefix.
    /// </summary>
    /// <param name="txt"></param>
    /// <param name="prefix"></param>
    protected virtual void WriteLines(string txt, string prefix) {
      ((prefix + txt).Replace("\\n", "\n").Replace("\n", "\n" + prefix).Split(new string[] { "\n" }, StringSplitOptions.None))
        .ForEach(s => WriteLine(s));

    }

    /// <summary>
    /// Write out a statement using the correct language suffix.
    /// </summary>
    /// <param name="s"></param>
    protected void WriteStatement(string s) {
      if (CodeGenLanguage.IsCSharp) {
        Write(s);
        WriteLine(";");
      } else
        WriteLine(s);
    }

    // Formatting functions

    /// <summary>
    /// Convert the 'built-in' type name to the type currently in use.
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    protected string FmtName(string name) {
      return NamingService.FmtName(name);
    }

    /// <summary>
    /// Returns a string that represents the full type name for the specified <see cref="EdmPropertyWrapper"/>.
    /// </summary>
    /// <param name="property">The <see cref="EdmPropertyWrapper"/> for a data property.</param>
    /// <returns></returns>
    public string FmtPropertyTypeName(EdmPropertyWrapper property) {

      var propName = NamingService.FmtTypeName(property.Value.TypeUsage);
      if (!property.IsEnumType) return propName;

      var et = new EnumTypeWrapper(property.Edmx.Csdl, (EnumType)property.Value.TypeUsage.EdmType);
      return NamingService.FmtEnumTypeName(property.Value.TypeUsage, et);
    }

    /// <summary>
    /// Returns a string that represents the full type name for the specified <see cref="NavigationPropertyWrapper"/>.
    /// </summary>
    /// <param name="property">The <see cref="NavigationPropertyWrapper"/> for a navigation property.</param>
    /// <returns></returns>
    public string FmtPropertyTypeName(NavigationPropertyWrapper property) {
      return NamingService.FmtTypeName(property.Value.TypeUsage);
    }

    /// <summary>
    /// Returns a string that represents the return type for the specified
    /// <see cref="EdmFunctionWrapper"/> parameter.
    /// </summary>
    /// <param name="parameter"></param>
    /// <returns></returns>
    public string FmtReturnParameterTypeName(FunctionParameterWrapper parameter) {
      if (parameter.Value == null) {
        // void return
        return string.Empty;
      } else {
        var tu = parameter.Value.TypeUsage;
        var et = MetadataHelper.GetElementType(tu);
        var name = NamingService.FmtTypeName(et);
        return name;
      }
    }

    /// <summary>
    /// Returns a string that represents the parameter type for the specified
    /// <see cref="EdmFunctionWrapper"/> parameter.
    /// </summary>
    /// <param name="parameter"></param>
    /// <returns></returns>
    public string FmtParameterTypeName(FunctionParameterWrapper parameter) {
      return NamingService.FmtTypeName(parameter.Value.TypeUsage);
    }

    /// <summary>
    /// Formats a generic type name if one is required.
    /// </summary>
    /// <param name="genericType">The type for which to retrieve the 'generic' type name.</param>
    /// <param name="argTypeNames">The 'value' part of the generic.</param>
    /// <returns>The formatted type name.</returns>
    protected string FmtGenericTypeName(System.Type genericType, params string[] argTypeNames) {
      return NamingService.FmtGenericTypeName(genericType, argTypeNames);
    }

    /// <summary>
    /// Formats a generic type name if one is required.
    /// </summary>
    /// <param name="genericTypeName">The type for which to retrieve the 'generic' type name.</param>
    /// <param name="argTypeNames">The 'value' part of the generic.</param>
    /// <returns>The formatted type name.</returns>
    protected string FmtGenericTypeName(string genericTypeName, params string[] argTypeNames) {
      return NamingService.FmtGenericTypeName(genericTypeName, argTypeNames);
    }

    /// <summary>
    /// Formats a generic method name if one is required.
    /// </summary>
    /// <param name="genericMethodName">The method for which to retrieve the 'generic' type name.</param>
    /// <param name="argTypeNames">The 'value' part of the generic.</param>
    /// <returns>A method name with the appropriate type parameters.</returns>
    protected string FmtGenericMethodName(string genericMethodName, params string[] argTypeNames) {
      return NamingService.FmtGenericMethodName(genericMethodName, argTypeNames);
    }

    /// <summary>
    /// Format the string into a declaration of an array type.
    /// </summary>
    /// <param name="s"></param>
    /// <returns>A declaration of an array type using the correct syntax for the current language.</returns>
    protected virtual string FmtArrayDecl(string s) {
      if (CodeGenLanguage.IsCSharp) {
        return s + "[]";
      } else {
        return s + "()";
      }
    }

    /// <summary>
    /// Format the <see cref="String"/> s into a var statement with assignment using the correct language syntax. 
    /// </summary>
    /// <param name="var"></param>
    /// <param name="value"></param>
    /// <returns>
    /// A var statement with assignment using the correct syntax for the current language.
    /// </returns>
    /// <example>
    /// C#: "var queries=Queries()"
    /// VB: "Dim queries=Queries"
    /// </example>
    protected virtual string FmtVarAssignStatement(string var, string value) {
      // No type is given in VB, which relies on the Option Infer On written in the header.
      if (CodeGenLanguage.IsCSharp) {
        return "var " + var + "=" + value + ";";
      } else {
        return "Dim " + var + "=" + value;
      }
    }

    /// <summary>
    /// Format the <see cref="String"/>  into a cast expression using the correct syntax.
    /// </summary>
    /// <param name="s"></param>
    /// <param name="toType"></param>
    /// <returns>
    /// A cast expression using the correct syntax for the current language.
    /// </returns>
    /// <example>
    /// C#: "(toType)s"
    /// VB: "CType(s, toType)"
    /// </example>
    // called by 'WriteEdmFunctionExecuteDefinitionCore' method.
    protected virtual string FmtCast(string s, string toType) {
      if (CodeGenLanguage.IsCSharp) {
        return "((" + toType + ")" + s + ")";
      } else {
        return "CType(" + s + ", " + toType + ")";
      }
    }

    /// <summary>
    /// Format <see cref="String"/> s into a 'typeof(s)' expression.
    /// </summary>
    /// <param name="s"></param>
    /// <returns>
    /// A typeOf expression using the correct syntax for the current language.
    /// </returns>
    /// <example>
    /// C#: "typeof(s)"
    /// VB: "GetType(s)"
    /// </example>
    /// <remarks>
    /// If the type is null or empty then the returned type name is the "void" type.
    /// </remarks>
    protected virtual string FmtTypeOf(string s) {
      // An empty type name means void, e.g. for a function without a return value.
      if (CodeGenLanguage.IsCSharp) {
        if (String.IsNullOrEmpty(s)) {
          s = "void";
        }
        return "typeof(" + s + ")";
      } else {
        if (String.IsNullOrEmpty(s)) {
          s = "Void";
        }
        return "GetType(" + s + ")";
      }
    }

    /// <summary>
    /// Format "this" - using the language specific variant.
    /// </summary>
    /// <returns>
    /// "this" in C# or "Me" in VB
    /// </returns>
    protected virtual string FmtThis() {
      return CodeGenLanguage.IsCSharp ? "this" : "Me";
    }

    /// <summary>
    /// Format "var " for the current language. 
    /// </summary>
    /// <returns>
    /// "var " in C# or "Dim " in VB  
    /// </returns>
    // called by the 'WriteEntityManagerStoredProcQueryCore' method.
    protected virtual string FmtVar() {
      return CodeGenLanguage.IsCSharp ? "var " : "Dim ";
    }

    /// <summary>
    /// Format "true" or "false" using the appropriate language based value.
    /// </summary>
    /// <param name="value">The bool value to format based on the current language.</param>
    /// <returns>
    /// In C#: "true" or "false". In VB: "True" or "False"
    /// </returns>
    protected virtual string FmtBool(bool value) {
      return CodeGenLanguage.IsCSharp ? (value ? "true" : "false") : (value ? "True" : "False");
    }

    /// <summary>
    /// Format the <see cref="String"/> as a generic specification.
    /// </summary>
    /// <example>
    /// C# "&lt;string&gt;" - VB "(Of string)"
    /// </example>
    /// <param name="typeName">The type.</param>
    /// <returns>
    /// The formatted string using the correct generic syntax for the current language.
    /// </returns>
    protected virtual string FmtGeneric(string typeName) {
      return CodeGenLanguage.IsCSharp ? "<" + typeName + ">" : "(Of " + typeName + ")";

    }

    /// <summary>
    /// Format an <see cref="String"/> to use an array index.
    /// </summary>
    /// <param name="arrayName">The array.</param>
    /// <param name="index">The index to use.</param>
    /// <returns>
    /// The formatted <see cref="String"/> for an indexed object reference.
    /// </returns>
    /// <remarks>Used for cs[a] or vb(a) formatting.</remarks>
    protected virtual string FmtIndex(string arrayName, string index) {
      return CodeGenLanguage.IsCSharp ? arrayName + "[" + index + "]" : arrayName + "(" + index + ")";
    }

    /// <summary>
    /// Format "null" or "Nothing" based the current language.
    /// </summary>
    /// <returns></returns>
    protected virtual string FmtNull() {
      return CodeGenLanguage.IsCSharp ? "null" : "Nothing";
    }

    /// <summary>
    /// Format string " _" for use in vb line continuation.
    /// </summary>
    /// <returns>" _" for VB or string.Emptyfor C#</returns>
    protected virtual string FmtLineContinuation() {
      return CodeGenLanguage.IsCSharp ? string.Empty : " _";
    }

    /// <summary>
    /// Format string "s;" for C# or string "s" for VB.
    /// </summary>
    /// <param name="s">The string to format.</param>
    /// <returns>Returns s for VB or s + ";" for C#</returns>
    protected virtual string FmtStatement(string s) {
      return CodeGenLanguage.IsCSharp ? s + ";" : s;
    }

    /// <summary>
    /// Formats a collection of strings a a multi-line statement.
    /// </summary>
    /// <param name="frags">A list of strings to format as separate lines.</param>
    /// <param name="delim">The delimiter to use for each line.</param>
    /// <param name="endOfLastLine">The end of the last line.</param>
    /// <returns>An collection of strings where 
    /// each line contains a trailing delimiter and a line continuation character
    /// except for the last line.</returns>
    /// <remarks>
    /// Input is the list of strings, the delimiter portion and the closing portion of the last line,
    /// useful for ctor's or function calls.
    /// </remarks>
    protected virtual IList<string> FmtMultilineStatement(IList<string> frags, string delim, string endOfLastLine) {
      return FmtMultilineStatement(frags, delim, endOfLastLine, CodeGenLanguage);
    }

    /// <summary>
    /// Formats a collection of strings a a multi-line statement.
    /// </summary>
    /// <param name="frags">A list of strings to format as separate lines.</param>
    /// <param name="delim">The delimiter to use for each line.</param>
    /// <param name="endOfLastLine">The end of the last line.</param>
    /// <param name="language">The <see cref="DotNetLanguage"/> in which to process this method.</param>
    /// <returns>An collection of strings where 
    /// each line contains a trailing delimiter and a line continuation character
    /// except for the last line.</returns>
    /// <remarks>
    /// Input is the list of strings, the delimiter portion and the closing portion of the last line,
    /// useful for ctor's or function calls.
    /// </remarks>
    public static IList<string> FmtMultilineStatement(IList<string> frags, string delim, string endOfLastLine, DotNetLanguage language) {
      var lastIx = frags.Count - 1;
      delim = language.IsCSharp ? delim : delim + " _";
      var endOfStatement = language.IsCSharp ? ";" : "";
      // Example in C#: frags {"this", "typeof(X)", "\"P\""} with "," and ")" give "this,",
      // "typeof(X),", "\"P\");". In VB the delimiter gets a line continuation, giving "this, _",
      // and the last line has no semicolon.
      var result = frags.Select((s, ix) => ix == lastIx ? s + endOfLastLine + endOfStatement : s + delim).ToList();
      return result;
    }

    /// <summary>
    /// Quote the string.
    /// </summary>
    /// <param name="val"></param>
    /// <returns>"val" in both C# and VB.NET.</returns>
    protected virtual string Quote(string val) {
      return '\"' + val + '\"';
    }

    /// <summary>
    /// Quote the given string so that it won't cause compile issues.
    /// </summary>
    /// <param name="val"></param>
    /// <returns>"val" for C# and (""val"") for VB.NET.</returns>
    protected virtual string SafeQuote(string val) {
      if (CodeGenLanguage.IsCSharp) {
        // C# gets a verbatim literal, so backslashes in the value are not escapes. VB has no
        // escapes and doubles quotes instead: a"b becomes "a""b".
        return "@" + Quote(val);
      } else {
        val = val.Replace("\"", "\"\"");
        return Quote(val);
      }
    }

    /// <summary>
    /// Constructs the file name to be generated for a class.
    /// </summary>
    /// <param name="edmxFileName"></param>
    /// <param name="groupNumber"></param>
    /// <param name="className"></param>
    /// <param name="codeGenLanguage"></param>
    /// <param name="generatedFileNameSuffix"></param>
    /// <param name="shouldGenerateDeveloperClasses"></param>
    /// <returns></returns>
    /// <remarks>This method is static so it can be cleanly invoked from the T4 code. </remarks>
    public static string GetGeneratedShortFileName(string edmxFileName, int? groupNumber, string className, DotNetLanguage codeGenLanguage, 
      string generatedFileNameSuffix, bool shouldGenerateDeveloperClasses) {
      var fileNameBase = Path.GetFileNameWithoutExtension(edmxFileName);
      var genSuffix = !String.IsNullOrEmpty(generatedFileNameSuffix) ? ("." + generatedFileNameSuffix) : "";
      // Example for "Model.edmx" with the default suffix: group 3 gives "Model.IB.Designer_03.cs",
      // and group 12 gives "Model.IB.Designer_12.cs". Group 0 gives "Model.IB.Designer.cs". A
      // negative group gives a per-class name such as "Customer.IB.Designer.cs".
      if (groupNumber.HasValue && groupNumber.Value > 0) {
        return string.Format("{0}{1}_{2:D2}.{3}", fileNameBase, genSuffix, groupNumber.Value, codeGenLanguage.CodeFileExtension);
      }  else if (groupNumber.Value == 0) {
        return string.Format("{0}{1}.{2}", fileNameBase, genSuffix, codeGenLanguage.CodeFileExtension);
      } else {
        // Without developer classes, the per-class file drops the suffix, e.g. "Customer.cs". With
        // developer classes, that name belongs to the editable file from GetEntityShortFileName,
        // so the suffix keeps the two files apart.
        if (!shouldGenerateDeveloperClasses) genSuffix = "";
        var shortFileName = string.Format("{0}{1}.{2}", className, genSuffix, codeGenLanguage.CodeFileExtension);
        return shortFileName;

      }
      
    }
    
    protected bool ShouldGenerateDeveloperClasses { get; set; }

    /// <summary>
    /// To be overridden by derived classes to customize the generated file name.
    /// This suffix is added after the EdmxFileName, but before the file extension.
    /// </summary>
    protected virtual string GeneratedFileNameSuffix { get { return "IB.Designer"; } }
    
  
    private string _defaultNamespace;
    private bool ShouldGenerate() {
      var targetFramework = TemplateProject.Properties.Item("TargetFrameworkMoniker");
      var targetFrameworkName = new FrameworkName(targetFramework.Value.ToString());
      // Example: ".NETFramework,Version=v4.5" parses to 4.5 and passes. "v4.5.1" also passes,
      // because only major and minor are compared. "v4.0" and "v4.6" do not.
      return targetFrameworkName.Version.Major == 4 && targetFrameworkName.Version.Minor == 5;
    }


    /// <summary>
    /// Gets the value of the DevForce <i>CodeGenNamespace</i> attribute for the linked group or returns the
    /// currently inferred code gen namespace
    /// </summary>
    /// <returns></returns>
    public string GetCodeGenNamespace() {
      // Precedence: the template's custom tool namespace, then the namespace hint from the host,
      // then the project's root namespace.
      var cgNamespace = GetCustomToolNamespace();

      if (!string.IsNullOrEmpty(cgNamespace)) {
        return cgNamespace;
      } else {
        return GetVsNamespaceSuggestion();
      }
    }

    /// <summary>
    /// Get the CustomToolNamespace param for this files TemplateFileItem.ProjectItem
    /// </summary>
    /// <returns>The CustomToolNamespace associated with the current file.</returns>
    protected string GetCustomToolNamespace() {
      if (TemplateFileItem == null) return string.Empty;
      var cgNamespace = TemplateFileItem.CustomToolNamespace;
      return string.IsNullOrEmpty(cgNamespace) ? string.Empty : cgNamespace;
    }
    
    /// <summary>
    /// Gets the namespace that VS wants to apply to the current template file.
    /// </summary>
    /// <returns>The namespace that VS wants to apply to the current template file.</returns>
    private string GetVsNamespaceSuggestion() {
      var csNamespace = Host.ResolveParameterValue("directiveId", "namespaceDirectiveProcessor", "namespaceHint");
      if (!string.IsNullOrEmpty(csNamespace)) {
        return csNamespace;
      } else {
        return GetDefaultNamespace();
      }
    }

    /// <summary>
    /// Get the root namespace for the project of the Project based
    /// on the property found on  the Edmx project item.
    /// </summary>
    /// <returns>The default root namespace for this file.</returns>
    private string GetDefaultNamespace() {
      try {
        // Any failure reading RootNamespace yields an empty string.
        var rootNamespaceText = (string)EdmxFileItem.ProjectItem.ContainingProject.Properties.Item("RootNamespace").Value;
        return rootNamespaceText;
      } catch {
        return string.Empty;
      }
    }

    /// <summary>
    /// Get the <see cref="OMFileItem"/> associated with the current EdmxFile name.
    /// </summary>
    /// <returns>The current <see cref="OMFileItem"/> and null if not found.</returns>
    protected OMFileItem GetEdmxFileItem() {
      var edmxFileItem = GetFileItems(TemplateProject, fi => fi.Name == EdmxShortFileName).FirstOrDefault();
      return edmxFileItem;

    }

    /// <summary>
    /// Recurse through the project items of a given project and return that as an <see cref="IEnumerable{T}"/> of
    /// <see cref="OMFileItem"/>.
    /// </summary>
    /// <param name="project"></param>
    /// <param name="predicate"></param>
    /// <returns>An <see cref="IEnumerable{T}"/> of
    /// <see cref="OMFileItem"/>.</returns>
    internal protected static IEnumerable<OMFileItem> GetFileItems(Project project,  Func<OMFileItem, bool> predicate) {
      // Deferred: every enumeration walks the project tree again, and the predicate runs as items
      // are produced.
      var omItems = project.ProjectItems.Cast<ProjectItem>()
        .SelectMany(pi => GetFileItems(pi));
      return omItems.Where(predicate);
    }

    /// <summary>
    /// Recurse through the project items and return that as an <see cref="IEnumerable{T}"/> of
    /// <see cref="OMFileItem"/>.
    /// </summary>
    /// <param name="projectItem"></param>
    /// <returns>An <see cref="IEnumerable{T}"/> of <see cref="OMFileItem"/>.</returns>
    internal protected static IEnumerable<OMFileItem> GetFileItems(ProjectItem projectItem) {
      // A project item with several files yields one OMFileItem per file, all sharing that
      // ProjectItem.
      for (short i = 0; i < projectItem.FileCount; i++) {
        yield return new OMFileItem(projectItem.get_FileNames(i), projectItem);
      }
      foreach (ProjectItem childItem in projectItem.ProjectItems) {
        foreach (var fileItem in GetFileItems(childItem)) {
          yield return fileItem;
        }
      }
    }

    


    /// <summary>
    /// The current <see cref="DotNetLanguage"/> using for any code generation as determined by the
    /// project containing the template file.
    /// </summary>
    public DotNetLanguage CodeGenLanguage { get; private set; }

    /// <summary>
    /// Initialize the <see cref="CodeGenLanguage"/> based on the project containing the template file.
    /// </summary>
    private void InitializeCodeGenLanguage() {
      CodeGenLanguage = DTEHelper.GetLanguageFromProjectFileName(TemplateFileItem.ProjectItem.ContainingProject.FileName);
      if (CodeGenLanguage.IsCSharp) {
        CommentPrefix = "// ";
        XCommentPrefix = "/// ";
        RegionPrefix = "#region ";
        RegionSuffix = "#endregion ";
        AttributePrefix = "[";
        AttributeSuffix = "]";
      } else {
        CommentPrefix = "'";
        XCommentPrefix = "'''";
        RegionPrefix = "#Region ";
        RegionSuffix = "#End Region ";
        AttributePrefix = "<";
        AttributeSuffix = ">";
      }
    }

    /// <summary>
    /// A <see cref="string"/> containing any possible whitespace for line start - typically ' or //
    /// </summary>
    protected string CommentPrefix { get; private set; }
    /// <summary>
    /// Document comment start prefix.
    /// </summary>
    protected string XCommentPrefix { get; private set; }
    /// <summary>
    /// Starting hotspot prefix
    /// </summary>
    protected string RegionPrefix { get; private set; }
    /// <summary>
    /// Ending hotspot prefix
    /// </summary>
    protected string RegionSuffix { get; private set; }
    /// <summary>
    /// Attribute annotation start token.
    /// </summary>
    protected string AttributePrefix { get; private set; }
    /// <summary>
    /// Attribute annotation end token.
    /// </summary>
    public string AttributeSuffix { get; private set; }

    /// <summary>
    /// Indents the text in the output generated by a DSL base template.
    /// </summary>
    /// <param name="indent">Indent for the next sections of generated text.</param>
    public void PushIndent(string indent) {
      TextTransformation.PushIndent(indent);
    }

    /// <summary>
    /// Restores the indent to its previous setting.
    /// </summary>
    public void PopIndent() {
      TextTransformation.PopIndent();
    }

    /// <summary>
    /// Writes text to the intermediate T4 output.
    /// </summary>
    /// <param name="text">Text to write to the intermediate T4 output.</param>
    public void Write(string text) {
      TextTransformation.Write(text);
    }

    /// <summary>
    /// Writes text to the intermediate T4 output followed by a CR/LF
    /// </summary>
    /// <param name="text"></param>
    public void WriteLine(string text) {
      TextTransformation.WriteLine(text);
    }

    /// <summary>
    /// Writes text to the intermediate T4 output followed by a CR/LF
    /// </summary>
    /// <param name="format">The string format.</param>
    /// <param name="args">Used with the format to add variables, etc.</param>
    public void WriteLine(string format, params object[] args) {
      TextTransformation.WriteLine(format, args);
    }

    ///  Get the active VS integration object.
    internal DTE2 DTE {
      get {
        if (_dte == null) {
          IServiceProvider serviceProvider = Host as IServiceProvider;
          if (serviceProvider == null) {
            throw new ArgumentNullException("Could not obtain hostServiceProvider");
          }
          _dte = (DTE2)serviceProvider.GetService(typeof(Microsoft.VisualStudio.Shell.Interop.SDTE));
          if (_dte == null) {
            throw new ArgumentNullException("Could not obtain DTE from _host");
          }
        }
        // The DTE object is cached, but the helper is rebuilt on every read. WriteToOutputWindow
        // needs the helper, so DTE must have been read at least once before it is called;
        // resolving TemplateFileItem does that.
        _dteHelper = new DTEHelper(_dte);
        return _dte;
      }
    }

    /// <summary>
    /// Writes a message to the DevForce pane of the output window.
    /// </summary>
    /// <param name="message"></param>
    public void WriteToOutputWindow(string message) {
      // Relies on _dteHelper, which only the DTE getter sets.
      _dteHelper.WriteToOutputWindow("DevForce", message);
    }

    /// <summary>
    /// Determines whether the current model is the primary model for its EntityManager and the first
    /// model in its namespace, and records this on the project item.
    /// </summary>
    /// <param name="currentEdmx"></param>
    /// <param name="projectItem"></param>
    protected virtual void UpdateIsPrimary(EdmxWrapper currentEdmx, ProjectItem projectItem) {
      var csdl = currentEdmx.Csdl;
      var edmxOmItems = GetFileItems(TemplateProject, fi => fi.FileName.EndsWith(".edmx")).ToList();
      // With a single model in the project, it is both primary and first in its namespace, and its
      // project item attributes are rewritten to say so.
      if (edmxOmItems.Count == 1) {
        // this is simple if there is only one edmx file;
        SetAsPrimary(csdl, projectItem, true);
        SetAsFirstEdmxInNamespace(csdl, projectItem, true);
      } else {
        // With several models the decision is first-come. This model is primary unless another
        // model with the same namespace-qualified manager name already has that name recorded on
        // its project item, and the namespace works the same way. This model's own recorded values
        // are ignored. The values this method records are what later runs for the other models
        // compare against.
        var self = new PrimaryCandidate(edmxOmItems.First(omItem => omItem.ProjectItem == projectItem));
        var candidates = edmxOmItems.Where(omItem => omItem.ProjectItem != projectItem).Select(omItem => new PrimaryCandidate(omItem)).ToList();

        var existing = candidates.Where(pc => pc.EdmxEntityManagerName == self.EdmxEntityManagerName && pc.IsAlreadyPrimaryEdmx);
        var isPrimary = !existing.Any();
        SetAsPrimary(csdl, projectItem, isPrimary);

        var existingInNamespace = candidates.Where(pc => pc.EdmxCodeGenNamespace == self.EdmxCodeGenNamespace && pc.IsFirstEdmxInNamespace);
        var isFirstInNamespace = !existingInNamespace.Any();
        SetAsFirstEdmxInNamespace(csdl, projectItem, isFirstInNamespace);
      }

    }

    private void SetAsFirstEdmxInNamespace(CsdlWrapper csdl, ProjectItem pi, bool isFirstEdmxInNamespace) {
      csdl.IsFirstEdmxInNamespace = isFirstEdmxInNamespace;
      string value;
      if (isFirstEdmxInNamespace) {
        var customToolNamespace = GetCustomToolNamespace();
        // "__default__" stands for an empty custom tool namespace and matches
        // PrimaryCandidate.CodeGenNamespaceDefaultName, so an empty namespace still compares equal
        // in IsFirstEdmxInNamespace. A model that is not first records an empty string. That never
        // equals a candidate's namespace, because a candidate's namespace is never empty.
        value = string.IsNullOrEmpty(customToolNamespace) ? "__default__" : customToolNamespace;
      } else {
        value = string.Empty;
      }
      DTEHelper.SetCustomAttribute(pi, "CodeGenNamespace", value);
    }

    private void SetAsPrimary(CsdlWrapper csdl, ProjectItem pi, bool isPrimaryEdmx) {
      csdl.IsPrimaryEdmx = isPrimaryEdmx;
      string value;
      if (isPrimaryEdmx) {
        value = csdl.EntityManagerName;
      } else {
        value = string.Empty;
      }
      // The format must match PrimaryCandidate.EdmxEntityManagerName: namespace, dot, manager
      // name, with no "__default__" substitution. Example: namespace "App.Data" and manager
      // "MyEntities" give "App.Data.MyEntities", and an empty namespace gives ".MyEntities". A
      // non-primary model records "App.Data.", which cannot equal a candidate name that has a
      // non-empty manager part.
      var fullValue = GetCustomToolNamespace() + "." + value;
      DTEHelper.SetCustomAttribute(pi, "EntityManagerName", fullValue);
    }



    
    private string _edmxShortFileName;
    private BaseDomainModelTemplate.OMFileItem _templateFileItem;
    private PropertyInfo _generationEnvironmentProperty;
    private PropertyInfo _hostProperty;
    private OMFileItem _edmxFileItem;
    private T4FileManager _fileManager;
    private DTE2 _dte;
    protected DTEHelper _dteHelper;

    [Flags]
    private enum ClientQueryPermissions {
      /// <summary>
      /// Minimal is zero, so it appears in the formatted text only when no other flag is set.
      /// </summary>
      Minimal = 0,
      AllowIncludes = 1,
      AllowProjections = 2
    }

    public class OMFileItem {

      public OMFileItem(string fileName, ProjectItem projectItem) {
        FileName = fileName;
        ProjectItem = projectItem;
      }

      public string Name {
        get {
          return ProjectItem.Name;
        }
      }

      public string FileName {
        get;
        private set;
      }

      public string BaseFileName {
        get {
          return Path.GetFileName(FileName);
        }
      }

      public bool IsMatchingTtFile(OMFileItem omItem) {
        if (!IsTtFile) return false;
        // Prefix match ignoring case, for .tt files only: "Model.edmx.tt" matches "Model.edmx".
        return this.BaseFileName.StartsWith(omItem.BaseFileName, StringComparison.OrdinalIgnoreCase);
      }

      private bool IsTtFile {
        get {
          return this.FileName.EndsWith(".tt", StringComparison.OrdinalIgnoreCase);
        }
      }

      public ProjectItem ProjectItem {
        get;
        private set;
      }

      /// <summary>
      /// The value of the project item's CustomToolNamespace property.
      /// </summary>
      /// <returns>The value as a string.</returns>
      public string CustomToolNamespace {
        get {
          var property = ProjectItem.Properties.Item("CustomToolNamespace");
          // A project item without this property reports an empty namespace.
          if (property == null) return string.Empty;
          return (string)property.Value;
        }
      }

    }

    internal class PrimaryCandidate {

      /// <summary>
      /// Must equal the placeholder that SetAsFirstEdmxInNamespace records for an empty namespace.
      /// </summary>
      public const string CodeGenNamespaceDefaultName = "__default__";
      public const string CodeGenNamespaceAttributeName = "CodeGenNamespace";

      public ProjectItem EdmxProjectItem;
      // current edmx project item attributes..
      // might not be one if being run for first time;
      public string PiEntityManagerName;
      public string PiCodeGenNamespace;
      // candidate edmx edmx attributes..
      public string EdmxEntityManagerName;
      public string EdmxCodeGenNamespace;
      public PrimaryCandidate(OMFileItem edmxOmItem) {
        EdmxProjectItem = edmxOmItem.ProjectItem;
        // The model's template is found by file-name prefix, e.g. "Model.edmx" matches
        // "Model.edmx.tt". The first match in project order is used. No match means an empty
        // custom tool namespace.
        var ttOmItem = GetFileItems(edmxOmItem.ProjectItem.ContainingProject, om => om.IsMatchingTtFile(edmxOmItem))
          .FirstOrDefault();
        var customToolNamespace = ttOmItem != null ? ttOmItem.CustomToolNamespace : string.Empty;
        EdmxCodeGenNamespace = string.IsNullOrEmpty(customToolNamespace) ? CodeGenNamespaceDefaultName : customToolNamespace;
        // Same shape as the value SetAsPrimary records, so IsAlreadyPrimaryEdmx can compare the
        // two as plain strings.
        EdmxEntityManagerName = customToolNamespace + "." + GetEdmxEntityManagerName(edmxOmItem.FileName);
        PiEntityManagerName = GetPiEntityManagerName(edmxOmItem.ProjectItem);
        PiCodeGenNamespace = GetPiCodeGenNamespace(edmxOmItem.ProjectItem);
      }


      /// <summary>
      /// True when the project item already carries this model's qualified manager name, i.e. a run
      /// recorded it as primary.
      /// </summary>
      public bool IsAlreadyPrimaryEdmx {
        get {
          return PiEntityManagerName == EdmxEntityManagerName;
        }
      }

      /// <summary>
      /// True when the namespace recorded on the project item equals the model's own, i.e. a run
      /// recorded it as first in its namespace.
      /// </summary>
      public bool IsFirstEdmxInNamespace {
        get {
          return PiCodeGenNamespace == EdmxCodeGenNamespace;
        }
      }

      private static string GetPiEntityManagerName(ProjectItem projectItem) {
        return DTEHelper.GetCustomAttribute(projectItem, "EntityManagerName");
      }

      private static string GetPiCodeGenNamespace(ProjectItem projectItem) {
        return DTEHelper.GetCustomAttribute(projectItem, CodeGenNamespaceAttributeName);
      }

      private string GetEdmxEntityManagerName(string edmxFileName) {
        var xml = System.Xml.Linq.XElement.Load(edmxFileName, System.Xml.Linq.LoadOptions.None);
        System.Xml.Linq.XNamespace csn = "http://schemas.microsoft.com/ado/2009/11/edm";
        // legacy attribute name
        System.Xml.Linq.XName cn = "Name";
        // new attribute namespace
        System.Xml.Linq.XNamespace cn2 = "http://www.fensafen.com/edm/2012";
        var container = xml.Descendants(csn + "EntityContainer").First();
        // The namespaced EntityManagerName attribute wins, and the container's plain Name is the
        // fallback. Only the first EntityContainer element in the file is read, and a file without
        // one makes First throw.
        var entityManagerAttr = container.Attribute(cn2 + "EntityManagerName") ?? container.Attribute( cn );
        if (entityManagerAttr == null ) throw new OMException("Unable to retrieve either a 'EntityManagerName' or a 'Name' attribute for this edmx's EntityContainer element");
        var saName = entityManagerAttr.Value;
        return saName;

      }
    }

    #region Nested Classes

    /// <summary>
    /// Nested class that helps write indented code.
    /// </summary>
    public class Indent : IDisposable {
      /// <summary>
      /// Use only in a using block. The constructor pushes and Dispose pops, and an unbalanced push
      /// shifts all later output.
      /// </summary>
      public Indent(BaseDomainModelTemplate parent) : this(parent, 1) { }
      public Indent(BaseDomainModelTemplate parent, int i) {
        Parent = parent;
        PushIndent(i);
      }

      public BaseDomainModelTemplate Parent { get; set; }

      void IDisposable.Dispose() {
        Parent.PopIndent();
      }

      private void PushIndent(int depth) {
        // Example: depth 2 with IndentText "  " pushes four spaces as one entry, which Dispose
        // pops in one step.
        var text = Enumerable.Repeat(IndentText, depth).ToAggregateString("");
        Parent.PushIndent(text);
      }

      public string IndentText {
        get {
          return Parent.IndentText;
        }
      }
    }

    /// <summary>
    /// Used to write the code associated with a Class.
    /// This mostly just formats correctly for C# and VB.
    /// </summary>
    /// <example>
    /// Class ClassDef { public partial class Customer : IbEm.Entity {...}}
    /// </example>
    public class ClassDef : ICodeDef {

      public ClassDef(string name, string baseTypeName) : this(name, baseTypeName, AccessType.Public) {
      }

      public ClassDef(string name, string baseTypeName, AccessType accessType) {
        Name = name;
        BaseTypeName = baseTypeName;
        AccessType = accessType;
      }

      /// <summary>
      /// The VB member type name of a class.
      /// </summary>
      /// <returns></returns>
      public string VBMemberTypeName { get { return "Class"; } }


      /// <summary>
      /// The name of the class.
      /// </summary>
      public string Name {
        get;
        set;
      }

      /// <summary>
      /// The full name of the base class.
      /// </summary>
      public string BaseTypeName {
        get;
        private set;
      }

      /// <summary>
      /// The .NET <see cref="AccessType"/>.
      /// </summary>
      public AccessType AccessType {
        get;
        private set;
      }

      /// <summary>
      /// Whether this is a static class or not.
      /// </summary>
      public bool IsStatic {
        get;
        private set;
      }

      /// <summary>
      /// Whether this is an abstract class.
      /// </summary>
      public bool IsAbstract {
        get;
        private set;
      }

      /// <summary>
      /// Whether this is a <c>partial</c> class definition.
      /// </summary>
      public bool IsPartial {
        get;
        private set;
      }

      public bool IsNew {
        get;
        private set;
      }

      /// <summary>
      /// If true, Base type is listed as an interface in a class declaration.
      /// Default is false;
      /// </summary>
      public bool BaseTypeIsInterface {
        get; set;
      }

      /// <summary>
      /// Builder method for setting value of <see cref="IsStatic"/>.
      /// </summary>
      /// <param name="isStatic">The new isStatic value.</param>
      /// <returns>This <see cref="ClassDef"/></returns>
      public ClassDef SetStatic(bool isStatic) {
        IsStatic = isStatic;
        return this;
      }

      /// <summary>
      /// Builder method for setting value of <see cref="IsAbstract"/>.
      /// </summary>
      /// <param name="isAbstract">The new isAbstract value.</param>
      /// <returns>This <see cref="ClassDef"/></returns>
      public ClassDef SetAbstract(bool isAbstract) {
        IsAbstract = isAbstract;
        return this;
      }

      /// <summary>
      /// Builder method for setting value of <see cref="IsPartial"/>.
      /// </summary>
      /// <param name="isPartial">The new isPartial value.</param>
      /// <returns>This <see cref="ClassDef"/></returns>
      public ClassDef SetPartial(bool isPartial) {
        IsPartial = isPartial;
        return this;
      }

      /// <summary>
      /// Builder method for setting value of <see cref="IsNew"/>.
      /// </summary>
      /// <param name="isNew">The new isNew value.</param>
      /// <returns>This <see cref="ClassDef"/></returns>
      public ClassDef SetNew(bool isNew) {
        IsNew = isNew;
        return this;
      }

      /// <summary>
      /// Create the code for a class definition and return as a list of lines of text.
      /// </summary>
      /// <param name="language">The <see cref="DotNetLanguage"/>.</param>
      /// <returns>A list of all the lines of the declaration.</returns>
      public IList<string> ToDecl(DotNetLanguage language) {
        var accessStr = AccessType.ToString(language) + " ";

        if (language.IsVB) {
          // VB needs "Inherits" or "Implements" on its own line after the Class line, hence the
          // second line. C# uses ":" for both base classes and interfaces, so BaseTypeIsInterface
          // matters only for VB.
          var partial = IsPartial ? "Partial " : "";
          var staticStr = IsStatic ? "Shared " : "";
          var abstractStr = IsAbstract ? "MustInherit " : "";
          var newStr = IsNew ? "Shadows " : "";

          var decl = accessStr + abstractStr + staticStr + newStr + partial + "Class " + Name;
          if (string.IsNullOrEmpty(BaseTypeName)) {
            return new[] { decl };
          } else if (BaseTypeIsInterface) {
            return new[] { decl, "Implements " + BaseTypeName };
          } else {
            return new[] { decl, "Inherits " + BaseTypeName };
          }
        } else {
          var partial = IsPartial ? "partial " : "";
          var staticStr = IsStatic ? "static " : "";
          var abstractStr = IsAbstract ? "abstract " : "";
          var newStr = IsNew ? "new " : "";
          var inherits = String.IsNullOrEmpty(BaseTypeName) ? "" : " : " + BaseTypeName;
          // Example: "public abstract partial class Customer : IbEm.Entity {".
          var decl = accessStr + abstractStr + staticStr + newStr + partial + "class " + Name + inherits + " {";
          return new[] { decl };
        }
      }

      /// <summary>
      /// Create the code for the closing of a class definition and return as a string.
      /// </summary>
      /// <param name="language">The <see cref="DotNetLanguage"/></param>
      /// <returns>The closing delimiter for a class definition.</returns>
      public string ToEndDecl(DotNetLanguage language) {
        if (language.IsVB) {
          return "End " + ("Class");
        }
        return "}";

      }
    }

    public interface ICodeDef {

      /// <summary>
      /// Returns the declaration text broken up into lines.
      /// </summary>
      /// <param name="language"></param>
      /// <returns></returns>
      IList<string> ToDecl(DotNetLanguage language);

      /// <summary>
      /// Used for Vb second lines like 'End Property'
      /// </summary>
      /// <param name="language"></param>
      string ToEndDecl(DotNetLanguage language);
    }


    /// <summary>
    /// Base class for generating a VS Code definition.
    /// </summary>
    public abstract class MemberDef : ICodeDef {

      /// <summary>
      /// Returns the declaration text broken up into lines for a defined Member.
      /// </summary>
      /// <param name="language"></param>
      /// <returns></returns>
      public abstract IList<string> ToDecl(DotNetLanguage language);
      /// <summary>
      /// Called if there is a second line such as 'End Property' for VB.
      /// </summary>
      /// <param name="language"></param>
      public abstract string ToEndDecl(DotNetLanguage language);

      public MemberDef(string name, string typeName, AccessType accessType) {
        Name = name;
        TypeName = typeName;
        AccessType = accessType;
      }

      public string TypeName { get; set; }

      public string Name {
        get;
        set;
      }

      public AccessType AccessType { get; set; }
      public bool IsStatic { get; private set; }
      public bool IsReadOnly { get; private set; }
      public bool IsNew { get; private set; }
      public bool IsVirtual { get; private set; }
      public bool IsOverride { get; private set; }
      public bool IsAbstract { get; private set; }

      
      public static string GetParameterDeclaration(string parameterTypeName, string parameterName, ParameterMode mode, DotNetLanguage language) {
        string parmDecl;
        if (language == DotNetLanguage.CSharp) {
          parmDecl = parameterTypeName + " " + parameterName;
          // Both Out and InOut become ref in C# and ByRef in VB.
          if (mode == ParameterMode.InOut || mode == ParameterMode.Out) {
            parmDecl = "ref " + parmDecl;
          }
        } else {
          parmDecl = parameterName + " As " + parameterTypeName;
          if (mode == ParameterMode.InOut || mode == ParameterMode.Out) {
            parmDecl = "ByRef " + parmDecl;
          }
        }

        return parmDecl;
      }


      public MemberDef SetStatic(bool isStatic) {
        // The setters keep modifiers consistent. static clears virtual and abstract. virtual
        // clears override, static and abstract. override clears virtual. abstract clears virtual
        // and static.
        IsStatic = isStatic;
        if (IsStatic) {
          IsVirtual = false;
          IsAbstract = false;
        }
        return this;
      }

      public MemberDef SetReadOnly(bool isReadOnly) {
        IsReadOnly = isReadOnly;
        return this;
      }

      public MemberDef SetNew(bool isNew) {
        IsNew = isNew;
        return this;
      }

      public MemberDef SetVirtual(bool isVirtual) {
        IsVirtual = isVirtual;
        if (IsVirtual) {
          IsOverride = false;
          IsStatic = false;
          IsAbstract = false;
        }
        return this;
      }

      public MemberDef SetOverride(bool isOverride) {
        IsOverride = isOverride;
        if (IsOverride) {
          IsVirtual = false;
        }
        return this;
      }

      public MemberDef SetAbstract(bool isAbstract) {
        IsAbstract = isAbstract;
        if (IsAbstract) {
          IsVirtual = false;
          IsStatic = false;
        }
        return this;
      }


      public IList<string> GetMultilineDecl(
          IList<string> parameters,
          string delim,
          string endOfLastLine,
          DotNetLanguage language) {
        var lastIx = parameters.Count - 1;

        // Same layout as FmtMultilineStatement, but without the C# semicolon on the last line.
        delim = language.IsCSharp ? delim : delim + " _";
        var result = parameters.Select((s, ix) => ix == lastIx ? s + endOfLastLine : s + delim).ToList();
        return result;
      }
    }


    /// <summary>
    /// Used to write a Property Definition.
    /// </summary>
    public class PropertyDef : MemberDef {

      private bool _isAuto;

      public PropertyDef(string name, string typeName, bool isAuto) : base(name, typeName, AccessType.Public) {
        _isAuto = isAuto;
      }

      public PropertyDef(string name, string typeName) : base(name, typeName, AccessType.Public) {
      }

      public PropertyDef(string name, string typeName, AccessType accessType) : base(name, typeName, accessType) {
      }

      public override IList<string> ToDecl(DotNetLanguage language) {
        var accessStr = AccessType.ToString(language) + " ";
        string result;
        if (language.IsVB) {
          var overrideStr = IsOverride ? "Overrides " : "";
          var virtualStr = IsVirtual ? "Overridable " : "";
          var abstractStr = IsAbstract ? "MustOverride " : "";
          var staticStr = IsStatic ? "Shared " : "";
          var newStr = IsNew ? "Shadows " : "";
          // Only VB marks read-only on the declaration. C# read-only properties simply have no set
          // accessor, and WriteEntityDataPropertyCore and WriteEntityNavigationPropertyCore leave
          // that accessor out.
          var readOnly = IsReadOnly ? "ReadOnly " : "";
          result = accessStr + overrideStr + virtualStr + abstractStr + staticStr + newStr + readOnly +
                    "Property " + Name + "() As " + TypeName;
        } else {
          var newStr = IsNew ? "new " : "";
          var staticStr = IsStatic ? "static " : "";
          var virtualStr = IsVirtual ? "virtual " : "";
          var overrideStr = IsOverride ? "override " : "";
          var abstractStr = IsAbstract ? "abstract " : "";
          result = accessStr + newStr + staticStr + virtualStr + overrideStr + abstractStr + TypeName + " " + Name +
                    " {";
        }
        return new[] { result };
      }

      public override string ToEndDecl(DotNetLanguage language) {
        if (language.IsVB) {
          return _isAuto ? string.Empty : "End Property";
        }
        return "}";
      }
    }

    public enum FragType {
      Get,
      Set
    }

    protected class PropertyFragDef : ICodeDef {
      public PropertyFragDef(FragType fragType) {
        FragType = fragType;
        AccessType = AccessType.None;
        IsAuto = false;
      }

      public PropertyFragDef(FragType fragType, AccessType accessType, bool isAuto = false) {
        FragType = fragType;
        AccessType = accessType;
        IsAuto = isAuto;
      }

      public FragType FragType { get; private set; }
      public AccessType AccessType {
        get;
        private set;
      }

      public bool IsAuto {
        get;
        private set;
      }
     
      public IList<string> ToDecl(DotNetLanguage language) {
        var accessText = GetAccessText(language);
        // VB auto accessors cannot carry their own access, so an accessor with an access level is
        // written as a full accessor. ToDecl changes IsAuto, so ToEndDecl must be called after it
        // to match; both WriteCodeDef overloads do so.
        if (language == DotNetLanguage.VB && AccessType != AccessType.None) {
          IsAuto = false;
        }

        var result = IsAuto ? GetAutoPrefix(language, FragType, AccessType) : GetPrefix(language, FragType);
        return new[] { accessText + result };
      }

      private string GetAccessText(DotNetLanguage language) {
        if (AccessType != AccessType.None) {
          return AccessType.ToString(language) + " ";
        }
        return "";
      }

      private string GetPrefix(DotNetLanguage language, FragType fragType) {
        if (fragType == FragType.Get) {
          return language.IsCSharp ? "get {" : "Get";
        } else {
          return language.IsCSharp ? "set {" : "Set";
        }
      }

      private string GetAutoPrefix(DotNetLanguage language, FragType fragType, AccessType accessType) {
        if (fragType == FragType.Get) {
          return language.IsCSharp ? "get;" : string.Empty;
        } else {
          return language.IsCSharp ? "set;" : string.Empty;
        }
      }

      private string GetSuffix(DotNetLanguage language, FragType fragType) {
        if (fragType == FragType.Get) {
          return language.IsCSharp ? "}" : "End Get";
        } else {
          return language.IsCSharp ? "}" : "End Set";
        }
      }

      private string GetAutoSuffix(DotNetLanguage language) {
        return string.Empty;
      }

      public string ToEndDecl(DotNetLanguage language) {
        return IsAuto ? GetAutoSuffix(language) : GetSuffix(language, FragType);
      }
    }

    protected class AutoPropertyFragDef : ICodeDef {
      public AutoPropertyFragDef(PropertyFragDef getterDef, PropertyFragDef setterDef) {
        GetterDef = getterDef;
        SetterDef = setterDef;
      }

      public PropertyFragDef GetterDef { get; private set; }

      public PropertyFragDef SetterDef { get; private set; }

      public IList<string> ToDecl(DotNetLanguage language) {
        var result = new List<string>(GetterDef.ToDecl(language));
        result.AddRange(SetterDef.ToDecl(language));
        return result;
      }

      public string ToEndDecl(DotNetLanguage language) {
        return string.Empty;
      }
    }

    public class MethodDef : MemberDef {

      public MethodDef(
          string name,
          string returnTypeName,
          AccessType accessType,
          IEnumerable<string> parameterTypeNames,
          IEnumerable<string> parameterNames,
          IEnumerable<ParameterMode> parameterModes = null)
        : base(name, returnTypeName, accessType) {
        ParameterTypeNames = parameterTypeNames.ToArray();
        ParameterNames = parameterNames.ToArray();
        if (parameterModes == null) {
          // Without modes, every parameter is In, one per name.
          ParameterModes = Enumerable.Repeat(ParameterMode.In, ParameterNames.Length).ToArray();
        } else {
          ParameterModes = parameterModes.ToArray();
        }
      }

      public bool IsOverload { get; set; }

      public MethodDef SetOverload(bool isOverload) {
        IsOverload = isOverload;
        return this;
      }

      public string[] ParameterTypeNames { get; private set; }

      public string[] ParameterNames { get; private set; }

      public ParameterMode[] ParameterModes { get; private set; }

      public override IList<string> ToDecl(DotNetLanguage language) {
        var accessStr = AccessType.ToString(language) + " ";

        string result;

        // The three arrays are zipped, so they must be equally long; Zip stops at the shortest.
        var parms = ParameterTypeNames.Zip(ParameterNames, (tn, pn) => Tuple.Create(tn, pn)).Zip(ParameterModes, (tpl, pm) => Tuple.Create(tpl.Item1, tpl.Item2, pm));
        var parmDecls = parms.Select(tpl => MemberDef.GetParameterDeclaration(tpl.Item1, tpl.Item2, tpl.Item3, language)).ToAggregateString(", ");

        if (language.IsVB) {
          // IsOverload is used only for VB's Overloads; C# output ignores it.
          var overloadStr = IsOverload ? "Overloads " : "";
          var overrideStr = IsOverride ? "Overrides " : "";
          var virtualStr = IsVirtual ? "Overridable " : "";
          var abstractStr = IsAbstract ? "MustOverride " : "";
          var staticStr = IsStatic ? "Shared " : "";
          var newStr = IsNew ? "Shadows " : "";

          result = accessStr + overloadStr + overrideStr + virtualStr + abstractStr + staticStr + newStr +
                    VBMemberTypeName + Name + "(" + parmDecls + ")";
          if (!String.IsNullOrEmpty(TypeName)) {
            result += " As " + TypeName;
          }
        } else {
          var newStr = IsNew ? "new " : "";
          var staticStr = IsStatic ? "static " : "";
          var virtualStr = IsVirtual ? "virtual " : "";
          var overrideStr = IsOverride ? "override " : "";
          var abstractStr = IsAbstract ? "abstract " : "";
          var returnTypeName = String.IsNullOrEmpty(TypeName) ? "void " : TypeName + " ";

          result = accessStr + newStr + staticStr + virtualStr + overrideStr + abstractStr + returnTypeName + Name +
                    "(" + parmDecls + ") {";
        }
        return new[] { result };
      }

      public override string ToEndDecl(DotNetLanguage language) {
        if (language.IsVB) {
          return "End " + VBMemberTypeName;
        }
        return "}";
      }


      // called by the 'ToDecl' and 'ToEndDecl' methods above.
      private string VBMemberTypeName {
        get {
          // In VB, no return type means Sub, otherwise Function; the trailing space separates the
          // keyword from the name.
          return String.IsNullOrEmpty(TypeName) ? "Sub " : "Function ";
        }
      }
      
    }

    public class FieldDef : MemberDef {

      public FieldDef(string name, string typeName) : base(name, typeName, AccessType.Public) {
      }

      public FieldDef(string name, string typeName, AccessType accessType) : base(name, typeName, accessType) {
      }

      public string NewTypeName { get; private set; }

      public string[] NewParameterValues { get; private set; }

      public bool IsMultiline { get; private set; }

      public void SetInitialValues(IEnumerable<string> newParameterValues) {
        NewTypeName = this.TypeName;
        NewParameterValues = newParameterValues.ToArray();
      }

      public void SetInitialValues(string newTypeName, IEnumerable<string> newParameterValues) {
        NewTypeName = newTypeName;
        NewParameterValues = newParameterValues.ToArray();
      }

      public void SetMultiline(bool isMultiline) {
        IsMultiline = isMultiline;
      }

      public override IList<string> ToDecl(DotNetLanguage language) {
        var result = new List<string>();
        var accessStr = AccessType.ToString(language) + " ";
        if (language.IsVB) {
          var overrideStr = IsOverride ? "Overrides " : "";
          var virtualStr = IsVirtual ? "Overridable " : "";
          var abstractStr = IsAbstract ? "MustOverride " : "";
          var staticStr = IsStatic ? "Shared " : "";
          var newStr = IsNew ? "Shadows " : "";
          var readOnly = IsReadOnly ? "ReadOnly " : "";
          var declStr = accessStr + overrideStr + virtualStr + abstractStr + staticStr + newStr + readOnly + Name;
          var resultStr = " As New " + NewTypeName + "(";
          if (String.IsNullOrEmpty(NewTypeName)) {
            result.Add(declStr);
          } else if (!IsMultiline) {
            result.Add(declStr + resultStr + NewParameterValues.ToAggregateString( ", ") + ")");
          } else {
            // VB multi-line initializer: the first line ends in "( _", and FmtMultilineStatement
            // continues each value line with " _".
            result.Add(declStr + resultStr + " _");
            var multi = FmtMultilineStatement(NewParameterValues, "," , ")", language);
            result.AddRange(multi);
          }
        } else {
          var newStr = IsNew ? "new " : "";
          var staticStr = IsStatic ? "static " : "";
          var virtualStr = IsVirtual ? "virtual " : "";
          var overrideStr = IsOverride ? "override " : "";
          var abstractStr = IsAbstract ? "abstract " : "";
          var readOnly = IsReadOnly ? "readonly " : "";
          // The declared C# type is NewTypeName, not TypeName, so SetInitialValues has to be
          // called before ToDecl; every caller in this class does so.
          var partial = accessStr + newStr + staticStr + virtualStr + overrideStr + abstractStr + readOnly + NewTypeName + " " + Name;
          var trailer = " = new " + NewTypeName + "(";
          if (String.IsNullOrEmpty(NewTypeName)) {
            result.Add(partial + ";");
          } else if (!IsMultiline) {
            result.Add(partial + trailer + NewParameterValues.ToAggregateString(", ") + ");");
          } else {
            // Example for a relation in C#: "public static IbEm.EntityRelation Order_Customer =
            // new IbEm.EntityRelation(", then one line per value ending in ",", with the last line
            // ending in ");".
            result.Add(partial + trailer);
            var multi = FmtMultilineStatement(NewParameterValues, ",", ")", language);
            result.AddRange(multi);
          }
        }
        return result;

      }

      public override string ToEndDecl(DotNetLanguage language) {
        return null;
      }
    }

    public class EnumDef: ICodeDef {

      public EnumDef(string name, System.Type baseType, bool isFlags, AccessType accessType) {
        Name = name;
        DataTypeName = GetDataTypeName(baseType); 
        AccessType = accessType;
        IsFlags = isFlags;
      }

      private static string GetDataTypeName(System.Type baseType) {
        // Int32 is the enum default, so no base clause is written. Int16 and Int64 map to
        // keywords. Any other type uses its lowercased CLR name, e.g. Byte gives "byte", and VB
        // accepts "As byte" because it ignores case.
        if (baseType == typeof(Int16)) {
          return "short";
        } else if (baseType == typeof(Int32)) {
          return String.Empty;
        } else if (baseType == typeof(Int64)) {
          return "long";
        } else {
          return baseType.Name.ToLower();
        }
      }

      public string Name {
        get;
        set;
      }

      public string DataTypeName {
        get;
        private set;
      }

      public AccessType AccessType {
        get;
        private set;
      }


      public bool IsFlags {
        get;
        private set;
      }

      public IList<string> ToDecl(DotNetLanguage language) {
        var accessStr = AccessType.ToString(language) + " ";
        string result;
        if (language.IsVB) {
          result = accessStr + "Enum " + Name;
          if (!string.IsNullOrEmpty(DataTypeName)) {
            result = result + " As " + DataTypeName;
          }
          if (IsFlags) {
            return new[] { "<Flags>", result };
          } else {
            return new[] { result };
          }
        } else {
          var inherits = String.IsNullOrEmpty(DataTypeName) ? "" : " : " + DataTypeName;
          result = accessStr + "enum " + Name + inherits + " {";
          if (IsFlags) {
            return new[] { "[Flags]", result };
          } else {
            return new[] { result }; 
          }
        }

      }

      public string ToEndDecl(DotNetLanguage language) {
        if (language.IsVB) {
          return "End Enum";
        } else {
          return "}";
        }
      }
    }

    public class EnumMemberDef : ICodeDef {
      
      public EnumMemberDef(string name, string value) {
        Name = name;
        Value = value;
      }

      public string Name {
        get;
        set;
      }

      public string Value {
        get;
        private set;
      }

      public IList<string> ToDecl(DotNetLanguage language) {
        var result = Name;
        // No value means implicit numbering from the previous member.
        if (!string.IsNullOrEmpty(Value)) {
          result = result + " = " + Value;
        }
        return new[] { result };
      }

      public string ToEndDecl(DotNetLanguage language) {
        if (language.IsVB) {
          return string.Empty;
        } else {
          // C# members end in "," (a trailing comma after the last member is allowed); VB members
          // need no separator.
          return ",";
        }
      }
    }



    #endregion
  }
}
