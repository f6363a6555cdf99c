/*
 * Generates a domain model's source code, in C# or VB, from an entity data model file during a
 * Visual Studio text-template run. Generate finds the model file that sits beside the template and
 * loads it. It records, as custom attributes on the project items, which model in the project is
 * primary and which is first in its code namespace. It then drives GenerateDomainModel, whose
 * Write methods emit text through the wrapped TextTransformation while a lazily built file manager
 * splits that text into generated files. Declarations are small definition objects (ClassDef,
 * PropertyDef, MethodDef, FieldDef, PropertyFragDef) that render their own opening and closing
 * lines per language, and WriteCodeDef pairs them with indented bodies. Language-specific prefixes
 * are fixed once in the constructor, so CodeGenLanguage is known before any text is written, and
 * almost every step is protected virtual so a subclass chosen by LoadFrom can replace single parts
 * of the output.
 */
using System;
using System.Collections.Generic;
using System.Data.Metadata.Edm;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using EnvDTE;
using FensaFen.EntityModel.Edm.Metadata;
using FensaFen.VisualStudio.DTE;
using Microsoft.VisualStudio.TextTemplating;
using System.CodeDom.Compiler;
using System.Xml.Linq;
using FensaFen.Core;
using EnvDTE80;
using Microsoft.VisualStudio.Shell.Interop;

using Project = EnvDTE.Project;

namespace FensaFen.VisualStudio.OM.CodeGenerator {

  /// <summary>
  /// One instance serves one template run and caches its host, DTE, file items, naming service and
  /// file manager in the private fields at the end of the class.
  /// </summary>
  public class DomainModelTemplate {

    #region Constructor
    /// <summary>
    /// The transformation is stored before InitializeCodeGenLanguage runs because choosing the
    /// language reads TemplateFileName. That read resolves the template item through the host and
    /// the DTE. That first DTE read also creates the helper that WriteToOutputWindow uses, so
    /// output-window messages work from here on.
    /// </summary>
    public DomainModelTemplate(TextTransformation textTransformation) {
      TextTransformation = textTransformation;
      InitializeCodeGenLanguage();
      // Two spaces per level; Indent repeats this string once per requested level.
      IndentText = "  ";
    }
    #endregion

    #region Public Properties

    /// <summary>
    /// The parent TextTransformation. Needed to emit output. Can access better APIs for source code building.
    /// </summary>
    public TextTransformation TextTransformation {
      get { return _textTransformation; }
      // Assigning a transformation re-reads both reflected properties from that object's runtime
      // type, so the cached PropertyInfo objects always belong to the current transformation.
      private set {
        _textTransformation = value;
        var type = _textTransformation.GetType();
        _hostProperty = type.GetProperty("Host");
        // GenerationEnvironment is not public on TextTransformation, so it is looked up with
        // non-public instance binding; the GenerationEnvironment property below reads the output
        // buffer through it.
        _generationEnvironmentProperty = type.GetProperty("GenerationEnvironment", BindingFlags.NonPublic | BindingFlags.Instance);
      }
    }

    /// <summary>
    /// When nothing has been assigned, the name is derived again on every read from the template
    /// file name minus its last extension. For example Model.edmx.tt gives Model.edmx, which
    /// EdmxFileItem then compares with project item names.
    /// </summary>
    public string EdmxShortFileName {
      get {
        if (_edmxShortFileName == null) {
          var edmxShortFileName = Path.GetFileNameWithoutExtension(TemplateFileItem.FileName);
          return edmxShortFileName;
        }
        return _edmxShortFileName;
      }
      set { _edmxShortFileName = value; }
    }

    public string TemplateFileName {
      get {
        return this.TemplateFileItem.FileName;
      }
    }
  
    /// <summary>
    /// Created once, on first use, from CodeGenLanguage, which the constructor has already set.
    /// </summary>
    public NamingService NamingService {
      get {
        if (_namingService == null) {
          _namingService = new NamingService(CodeGenLanguage);
        }
        return _namingService;
      }      
    }

    public string IndentText { get; set; }

    /// <summary>
    /// Stays null when its construction fails in Generate; WriteMetadataAttributes then writes no
    /// metadata-derived attributes at all.
    /// </summary>
    public MetadataTypeHelper MetadataTypeHelper { get; private set; }

    #endregion

    #region Public Methods and Properties

    /// <summary>
    /// The order of steps matters. TemplateSettings must be assigned before GenerateDomainModel
    /// first reads FileManager, because the file manager is built only once from the settings
    /// present at that moment. DefaultNamespace must be set before any VB namespace header is
    /// written, and UpdateIsPrimary must finish before the Write methods test IsPrimaryEdmx or
    /// IsFirstEdmxInNamespace.
    /// </summary>
    public virtual void Generate() {
      var startTime = DateTime.Now;
      // A null item means no file in the template's project has a project item name equal to
      // EdmxShortFileName.
      if (EdmxFileItem == null) {
        throw new OMException("Unable to locate file: " + EdmxShortFileName);
      }

      IEnumerable<CompilerError> errors;
      // Load problems are collected into errors; below they are only reported to the output
      // window, one line per error, and generation goes on.
      var edmx = EdmxWrapper.LoadFrom(EdmxFileItem.FileName, out errors);

      try {
        MetadataTypeHelper = new MetadataTypeHelper(EdmxFileItem.ProjectItem.ContainingProject);
      } catch (Exception e) {
        // Ignore errors; fallback to not adding any MetadataType attributes
        WriteToOutputWindow("Problem with MetadataType resolution: " + e.Message);
      }

      // At this time, we really don't know whether errors are suppressible or not, but treat them all
      // as suppressible
      if (errors != null && errors.Any()) {
        errors.ForEach(e => WriteToOutputWindow(e.ErrorText));
      }

      // Generation stops when the debugger exists and is in any mode other than design mode, for
      // example while a program is running or stopped at a breakpoint.
      if (DTE.Debugger != null && DTE.Debugger.CurrentMode != dbgDebugMode.dbgDesignMode) {
        throw new OMException("Cannot generate code while in debug mode: " + DTE.Debugger.CurrentMode);
      }

      ///// Set a few more things
      edmx.Csdl.CodeGenNamespace = GetCodeGenNamespace();
      // The project's RootNamespace, or an empty string if it cannot be read; VB namespace headers
      // and footers compare against it.
      DefaultNamespace = GetDefaultNamespace();
      // Writes custom attributes onto the model's project item and sets IsPrimaryEdmx and
      // IsFirstEdmxInNamespace on the csdl. Those flags later decide whether the manager
      // constructors, DefaultManager, the license attribute, the injected base class, the GUID
      // attribute and the EntityRelations static constructor are written.
      UpdateIsPrimary(edmx, EdmxFileItem.ProjectItem);

      // Must precede GenerateDomainModel, since the file manager captures these settings when it
      // is first created there.
      TemplateSettings = new TemplateSettings { MaxClassesPerFile = edmx.Csdl.MaxClassesPerFile, ODataEnabled = edmx.Csdl.ODataEnabled };

      GenerateDomainModel(edmx);
      // The embedded ReadMe text is written only after GenerateFiles and PostGenerateActions have
      // run for all generated files.
      var readme = ReflectionFns.GetEmbeddedFile(Assembly.GetExecutingAssembly(), "ReadMe.txt");
      WriteLine(readme);

      var finishTime = DateTime.Now;
      WriteToOutputWindow("Code generation for: " + EdmxFileItem.FileName);
      WriteToOutputWindow("Started at:  " + startTime.ToString("yyyy/MM/dd hh:mm:ss.fff"));
      WriteToOutputWindow("Finished at: " + finishTime.ToString("yyyy/MM/dd hh:mm:ss.fff"));
    }

    /// <summary>
    /// Picks the template class to run from an assembly. A lone type implementing
    /// DomainModelTemplate is used directly; otherwise the type that is not the base type of
    /// another candidate is chosen. For candidates X and Y where Y derives from X, the base types
    /// are X and X's own base, so Except leaves Y; with two unrelated candidates the first one in
    /// enumeration order wins.
    /// </summary>
    public static DomainModelTemplate LoadFrom(Assembly assembly, TextTransformation textTransformation) {
      var types = ReflectionFns.GetTypesImplementing(typeof(DomainModelTemplate), assembly);
      if (types.Length == 0) {
        throw new OMException("Unable to execute DomainModelTemplate.LoadFrom");
      }
      Type type;
      if (types.Length == 1) {
        type = types.First();
      } else {
        // find the derived instance that is most subclassed (i.e the root derived)
        var baseTypes = types.Select(ot => ot.BaseType);
        var roots = types.Except(baseTypes);
        type = roots.First();
      }
      // The transformation is passed to the constructor, which also sets up the code generation
      // language; the private setter caches the reflected Host and GenerationEnvironment properties.
      var dmt = (DomainModelTemplate)Activator.CreateInstance(type, textTransformation);
      dmt.TextTransformation = textTransformation;
      return dmt;
    }

    #endregion

    #region Protected and Private Properties

    /// <summary>
    /// Null until Generate assigns it; FileManager reads it once, when it is first built.
    /// </summary>
    protected TemplateSettings TemplateSettings { get; private set; }

    /// <summary>
    /// The VS host serviceProvider - available during transformation. Needed to find information re: the source files.
    /// </summary>
    protected ITextTemplatingEngineHost Host {
      // Host is not declared on the TextTransformation base type, so it is read through dynamic
      // binding on the runtime object; if that object exposes no Host member, the binder throws at
      // this point.
      get { return (ITextTemplatingEngineHost)((dynamic)TextTransformation).Host; }
    }

    protected StringBuilder GenerationEnvironment {
      // Returns the StringBuilder that collects the transformation's output; the same buffer is
      // handed to T4FileManager.Create.
      get { return (StringBuilder)_generationEnvironmentProperty.GetValue(TextTransformation, null); }
    }
    /// <summary>
    /// Resolved once from the host's template path and the solution's matching project item; the
    /// constructor's language lookup is normally the first caller.
    /// </summary>
    protected OMFileItem TemplateFileItem {
      get {
        if (_templateFileItem == null) {
          var templateFileName = Host.TemplateFile;
          _templateFileItem = new OMFileItem(templateFileName, DTE.Solution.FindProjectItem(templateFileName));
        }
        return _templateFileItem;
      }
    }
    /// <summary>
    /// Built on first use from the host, the output buffer, TemplateSettings and a callback that
    /// names each generated file from its group number through GetGeneratedShortFileName.
    /// </summary>
    protected T4FileManager FileManager {
      get {
        if (_fileManager == null) {
          _fileManager = T4FileManager.Create(Host, GenerationEnvironment, TemplateSettings,
             (i) => GetGeneratedShortFileName(EdmxShortFileName, i, CodeGenLanguage)
          );
        }
        return _fileManager;
      }
    }

    protected Project TemplateProject {
      get { return TemplateFileItem.ProjectItem.ContainingProject; }
    }

    protected string OutputPath {
      get { return Path.GetDirectoryName(Host.TemplateFile); }
    }

    /// <summary>
    /// Searches every file of the template's project, nested items included, for the first one
    /// whose project item name equals EdmxShortFileName, ignoring case. A miss leaves the field
    /// null, so the search runs again on the next read.
    /// </summary>
    protected OMFileItem EdmxFileItem {
      get {
        if (_edmxFileItem == null) {
          _edmxFileItem = GetFileItems(TemplateProject, fi => fi.Name.Equals(EdmxShortFileName, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();
        }
        return _edmxFileItem;
      }
    }

    /// <summary>
    /// Generate the entire model.
    ///  A mini MVC...
    /// </summary>
    protected virtual void GenerateDomainModel(EdmxWrapper edmx) {

      // MODEL: order is significant 
      var csdl = edmx.Csdl;
      // Everything written by this call gets the standard header and footer that WriteDomainModel
      // registers on the file manager.
      WriteDomainModel(csdl);


      // GENERATOR: DTO-DTG 
      // not sensitive to inheritance so it may go after all relations
      if (csdl.ShouldGenerateDeveloperClasses) {
        // Clearing the header and footer keeps the banner, standard usings, license attribute and
        // namespace opening out of the developer files, which write their own usings and
        // namespace.
        FileManager.HeaderAction = null;
        FileManager.FooterAction = null;
        foreach (var entity in csdl.EntityTypes) {
          WriteDeveloperEntityClass(entity);
        }
      }

      // The OData step also clears header and footer and adds one customizable file for the
      // manager.
      if (csdl.ODataEnabled) {
        WriteODataFiles(csdl);
      }

      // GenerateFiles comes after every Write call so each block is complete when files are
      // produced, and PostGenerateActions runs on the finished set.
      FileManager.GenerateFiles();
      FileManager.PostGenerateActions();
    }

    /// <summary>
    /// Flags associations that have no referential constraint and are not many-to-many. When any
    /// exist, their names go to the output window and an #error directive is written into the
    /// current output, so the generated code will not compile; the method then returns false,
    /// otherwise true.
    /// </summary>
    private bool CheckThatForeignKeysAreIncluded(CsdlWrapper csdl) {
      var badAssocs = csdl.AssociationTypes.Where(at => at.ReferentialConstraint == null && !at.IsManyToManyAssociation).ToList();
      if (badAssocs.Any())  {
        // Take(10) caps the list, so a model with twenty such associations still names only ten of
        // them.
        var names = badAssocs.Select(at => at.Name).Take(10).ToAggregateString(", ");
        var msg = String.Format("The following associations were not set up with foreign key associations enabled: {0}", names);
        WriteToOutputWindow(msg);
        this.WriteLine("");
        this.WriteLine("#error DevForce requires that foreign key columns be included in the model. This must be set when the EDMX is first created. If you are upgrading from DevForce 2009, you cannot use the old model and should recreate it using the Entity Framework for .NET 4.0.  " + msg);        
        return false;
      } else {
        return true;
      }
    }

    #endregion

    #region Inner Class - PrimaryCandidate
    /// <summary>
    /// Snapshot of one model file in the project. It pairs the values stored in its project item's
    /// custom attributes (the Pi fields) with values computed from the model and its template (the
    /// Edmx fields), so UpdateIsPrimary can compare models with each other.
    /// </summary>
    internal class PrimaryCandidate {
      /// <summary>
      /// Stored as the namespace value by the first model when its template has no custom tool
      /// namespace, which keeps a stored "first" value from ever being empty.
      /// </summary>
      public const string CodeGenNamespaceDefaultName = "__default__";
      public const string CodeGenNamespaceAttributeName = "CodeGenNamespace";
 
      public ProjectItem EdmxProjectItem;
      public string PiEntityManagerName;
      public string PiCodeGenNamespace;
      public string EdmxEntityManagerName;
      public string EdmxCodeGenNamespace;
   
      public PrimaryCandidate(OMFileItem edmxOmItem) {
          
        EdmxProjectItem = edmxOmItem.ProjectItem;
        var baseFileName = edmxOmItem.BaseFileName;
        var project = EdmxProjectItem.ContainingProject;
        // The matching template is the first .tt file whose file name starts with the model's file
        // name, ignoring case, for example Model.edmx.tt for Model.edmx; with none, the namespace
        // is empty.
        var piTtFile = GetFileItems(project, om => om.IsMatchingTtFile(edmxOmItem)).FirstOrDefault();
        var txtCodeGenNamespace = piTtFile != null ? piTtFile.CustomToolNamespace : String.Empty;
        // An empty custom tool namespace becomes __default__, the same value
        // SetAsFirstEdmxInNamespace stores for the first model without a namespace.
        EdmxCodeGenNamespace = String.IsNullOrEmpty(txtCodeGenNamespace) ? CodeGenNamespaceDefaultName :  txtCodeGenNamespace;
        // Built as namespace, dot, manager name, the same shape SetAsPrimary stores, for example
        // Sales.OrdersManager; with no namespace the value starts with a bare dot.
        EdmxEntityManagerName = txtCodeGenNamespace + "." + GetEdmxEntityManagerName(edmxOmItem.FileName);
        PiEntityManagerName = GetPiEntityManagerName(edmxOmItem.ProjectItem);
        PiCodeGenNamespace = GetPiCodeGenNamespace(edmxOmItem.ProjectItem);        
      }

      /// <summary>
      /// True when this model's project item already records this model's qualified manager name,
      /// which SetAsPrimary writes only for a primary model.
      /// </summary>
      public bool IsAlreadyPrimaryEdmx {
        get {
          return PiEntityManagerName == EdmxEntityManagerName;
        }
      }

      /// <summary>
      /// True when the stored namespace attribute equals this model's namespace.
      /// SetAsFirstEdmxInNamespace writes that value only for the first model; an empty stored
      /// value never matches, because EdmxCodeGenNamespace is never empty.
      /// </summary>
      public bool IsFirstEdmxInNamespace {
        get {
          return PiCodeGenNamespace == EdmxCodeGenNamespace;
        }
      }

      private static string GetPiEntityManagerName(ProjectItem projectItem) {
        return FensaFen.VisualStudio.DTE.DTEHelper.GetCustomAttribute(projectItem, "EntityManagerName");
      }
  
      private static string GetPiCodeGenNamespace(ProjectItem projectItem) {
        return FensaFen.VisualStudio.DTE.DTEHelper.GetCustomAttribute(projectItem, CodeGenNamespaceAttributeName);
      }

      /// <summary>
      /// Loads the model XML and takes the first EntityContainer element in the model schema
      /// namespace. It prefers that element's EntityManagerName attribute from the extension
      /// namespace and falls back to its Name attribute; First throws when the file has no such
      /// container at all.
      /// </summary>
      private string GetEdmxEntityManagerName(string edmxFileName) {
        var edmxText = XElement.Load(edmxFileName, LoadOptions.None);
        var ns1 = XName.Get("EntityContainer", "http://schemas.microsoft.com/ado/2008/09/edm");
        var entityContainer = (XElement)edmxText.Descendants(ns1).First();
        var xName = XName.Get("EntityManagerName", "http://www.fensafen.com/edm/2010");
        var aName = entityContainer.Attribute(xName);
        if (aName == null) {
          aName = entityContainer.Attribute("Name");
        }
        if (aName == null) {
          throw new OMException("Unable to retrieve either a 'EntityManagerName' or a 'Name' attribute for this edmx's EntityContainer element");
        }
        var edmxEntityManagerName = aName.Value;
        return edmxEntityManagerName;
      }
    }
    #endregion

    #region Inner Classes - CodeDef, MemberDef, PropertyDef, MethodDef, FieldDef

    /// <summary>
    /// Renders a declaration in two halves for WriteCodeDef: ToDecl gives the opening line or
    /// lines, and ToEndDecl gives the closing line, which may be null when nothing closes the
    /// declaration.
    /// </summary>
    public interface ICodeDef {
      IList<String> ToDecl(DotNetLanguage language);
      string ToEndDecl(DotNetLanguage language);
    }

    /// <summary>
    /// An abstraction representing a class definition
    /// </summary>
    public class ClassDef : ICodeDef {
      public ClassDef(string name, string baseTypeName)
        : this(name, baseTypeName, AccessType.Public) {
      }

      public ClassDef(string name, string baseTypeName, AccessType accessType) {
        Name = name;
        BaseTypeName = baseTypeName;
        AccessType = accessType;
      }

      public string VBMemberTypeName {
        get {
          return "Class";
        }
      }
      /// <summary>
      /// The class name.
      /// </summary>
      public string Name { get; set; }
      /// <summary>
      /// Base type name.
      /// </summary>
      public string BaseTypeName { get; private set; }

      public AccessType AccessType { get; private set; }

      public bool IsStatic { get; private set; }

      public bool IsAbstract { get; private set; }

      public bool IsPartial { get; private set; }

      public bool IsNew { get; private set; }

      /// <summary>
      /// When set, VB renders the base with Implements instead of Inherits; C# writes the same
      /// colon form either way.
      /// </summary>
      public bool BaseTypeIsInterface { get; set; }

      /// <summary>
      /// Each Set method returns the instance, so flags can be chained, as in
      /// SetAbstract(true).SetPartial(true).
      /// </summary>
      public ClassDef SetStatic(bool isStatic) {
        IsStatic = isStatic;
        return this;
      }

      public ClassDef SetAbstract(bool isAbstract) {
        IsAbstract = isAbstract;
        return this;
      }

      public ClassDef SetPartial(bool isPartial) {
        IsPartial = isPartial;
        return this;
      }

      public ClassDef SetNew(bool isNew) {
        IsNew = isNew;
        return this;
      }

      /// <summary>
      /// VB yields one line, or two when a base type is named: the class line and then an Inherits
      /// or Implements line. C# yields a single line that also opens the brace. The modifier order
      /// is access, abstract, static, new, partial, so a public partial class Customer with base
      /// IbEm.Entity comes out in C# as the access text followed by partial class Customer :
      /// IbEm.Entity {.
      /// </summary>
      public IList<string> ToDecl(DotNetLanguage language) {
        var accessStr = AccessType.ToString(language) + " ";
        string decl;
        if (language.IsVB) {
          var partialStr = IsPartial ? "Partial " : "";
          var staticStr = IsStatic ? "Shared " : "";
          var abstractStr = IsAbstract ? "MustInherit " : "";
          var newStr = IsNew ? "Shadows " : "";
          decl = accessStr + abstractStr + staticStr + newStr + partialStr + "Class " + Name;
          if (String.IsNullOrEmpty(BaseTypeName)) {
            return new string[] { decl };
          } else {
            if (BaseTypeIsInterface) {
              return new string[] { decl, "Implements " + BaseTypeName };
            } else {
              return new string[] { decl, "Inherits " + BaseTypeName };
            }
          }
        } else {
          var partialStr = IsPartial ? "partial " : "";
          var staticStr = IsStatic ? "static " : "";
          var abstractStr = IsAbstract ? "abstract " : "";
          var newStr = IsNew ? "new " : "";
          var baseStr = String.IsNullOrEmpty(BaseTypeName) ? "" : (" : " + BaseTypeName);
          decl = accessStr + abstractStr + staticStr + newStr + partialStr + "class " + Name + baseStr + " {";
          return new string[] { decl };
        }
      }

      /// <summary>
      /// Closing line that pairs with ToDecl's opening line in each language.
      /// </summary>
      public string ToEndDecl(DotNetLanguage language) {
        if (language.IsVB) {
          return "End Class";
        } else {
          return "}";
        }
      }
    }

    /// <summary>
    /// Shared state for properties, methods and fields. The Set methods keep modifier flags from
    /// contradicting each other, and among conflicting setters the one called last wins.
    /// </summary>
    public abstract class MemberDef : ICodeDef {
      public abstract IList<String> ToDecl(DotNetLanguage language);
      public abstract string ToEndDecl(DotNetLanguage language);

      public MemberDef(string name, string typeName, AccessType accessType) {
        Name = name;
        TypeName = typeName;
        AccessType = accessType;
      }
      public string TypeName { get; set; }

      public string Name { get; set; }

      public AccessType AccessType { get; set; }

      public bool IsStatic { get; private set; }

      public bool IsReadOnly { get; private set; }

      public bool IsNew { get; private set; }

      // applies to methods, methods can have 1 of 3 organizations
      public bool IsVirtual { get; private set; }

      public bool IsOverride { get; private set; }

      public bool IsAbstract { get; private set; }

      /// <summary>
      /// Any language other than C# gets the VB form: for type int and name id, C# yields int id
      /// and VB yields ByVal id As int. The type text is used exactly as given.
      /// </summary>
      public static string GetParameterDeclaration(string parameterTypeName, string parameterName, DotNetLanguage language) {

        if (language == DotNetLanguage.CSharp) {
          return parameterTypeName + " " + parameterName;
        } else {
          return "ByVal " + parameterName + " As " + parameterTypeName;
        }
      }

      /// <summary>
      /// Static excludes virtual and abstract, so turning it on clears both; turning it off changes
      /// nothing else.
      /// </summary>
      public MemberDef SetStatic(bool isStatic) {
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

      /// <summary>
      /// Virtual clears override, static and abstract, so SetAbstract(true) followed by
      /// SetVirtual(true) leaves only IsVirtual set.
      /// </summary>
      public MemberDef SetVirtual(bool isVirtual) {
        IsVirtual = isVirtual;
        if (IsVirtual) {
          IsOverride = false;
          IsStatic = false;
          IsAbstract = false;
        }
        return this;
      }
      /// <summary>
      /// Override clears only virtual, so override can coexist with abstract or static if those
      /// were set earlier.
      /// </summary>
      public MemberDef SetOverride(bool isOverride) {
        IsOverride = isOverride;
        if (IsOverride) {
          IsVirtual = false;
        }

        return this;
      }

      /// <summary>
      /// Abstract clears virtual and static but leaves override as it was.
      /// </summary>
      public MemberDef SetAbstract(bool isAbstract) {
        IsAbstract = isAbstract;
        if (IsAbstract) {
          IsVirtual = false;
          IsStatic = false;
        }
        return this;
      }

      /// <summary>
      /// Appends the delimiter to every element except the last, which gets endOfLastLine instead;
      /// in VB the delimiter also gets a line continuation. For a and b with a comma and a closing
      /// parenthesis, C# gives the lines "a," and "b)" and VB gives "a, _" and "b)". An empty list
      /// yields no lines.
      /// </summary>
      public IList<string> GetMultilineDecl(IList<string> parameters, string delim, string endOfLastLine, DotNetLanguage language) {
        int n = parameters.Count - 1;
        delim = language.IsCSharp ? delim : delim + " _";
        var results = parameters.Select((s, i) => i == n ? s + endOfLastLine : s + delim).ToList();
        return results;
      }

    }

    public class PropertyDef : MemberDef {
      public PropertyDef(string name, string typeName) : base(name, typeName, AccessType.Public) {
      }

      public PropertyDef(string name, string typeName, AccessType accessType)
        : base(name, typeName, accessType) {
      }
      /// <summary>
      /// C# writes no read-only keyword on properties; a read-only property simply gets no setter
      /// from its caller. VB puts ReadOnly before Property and adds an empty parameter list, as in
      /// ReadOnly Property Name() As String.
      /// </summary>
      public override IList<string> ToDecl(DotNetLanguage language) {
        var accessStr = AccessType.ToString(language) + " ";
        string decl;
        if (language.IsVB) {
          string overrideStr = IsOverride ? "Overrides " : "";
          string virtualStr = IsVirtual ? "Overridable " : "";
          string abstractStr = IsAbstract ? "MustOverride " : "";
          string staticStr = IsStatic ? "Shared " : "";
          string newStr = IsNew ? "Shadows " : "";
          string readOnlyStr = IsReadOnly ? "ReadOnly " : "";
          decl = accessStr + overrideStr + virtualStr + abstractStr + staticStr + newStr + readOnlyStr + "Property " + Name + "() As "  + TypeName;
        } else {
          string newStr = IsNew ? "new " : "";
          string staticStr = IsStatic ? "static " : "";
          string virtualStr = IsVirtual ? "virtual " : "";
          string overrideStr = IsOverride ? "override " : "";
          string abstractStr = IsAbstract ? "abstract " : "";
          // The C# order is access, new, static, virtual, override, abstract, then type, name and
          // an opening brace.
          decl = accessStr + newStr + staticStr + virtualStr + overrideStr + abstractStr + TypeName + " " + Name + " {";
        }
        return new String[] { decl };
      }
      public override string ToEndDecl(DotNetLanguage language) {
        if (language.IsVB) {
          return "End Property";
        } else {
          return "}";
        }
      }
    }

    public class MethodDef : MemberDef {
      public MethodDef(string name, string returnTypeName, AccessType accessType,
         IEnumerable<string> parameterTypeNames, IEnumerable<string> parameterNames)
         : base(name, returnTypeName, accessType) {
        // The parameter sequences are copied into arrays here, so later changes to the source
        // sequences do not affect the declaration.
        ParameterTypeNames = parameterTypeNames.ToArray();
        ParameterNames = parameterNames.ToArray();
      }

      /// <summary>
      /// Only VB uses this flag, rendering it as Overloads; C# output ignores it.
      /// </summary>
      public bool IsOverload { get; set; }

      public MethodDef SetOverload(bool isOverload) {
        IsOverload = isOverload;
        return this;
      }

      public string[] ParameterTypeNames { get; private set; }

      public string[] ParameterNames { get; private set; }

      /// <summary>
      /// Parameter types and names are paired by position with Zip, which stops at the shorter
      /// list. An empty TypeName means no return value: VB writes Sub without an As clause, and C#
      /// writes void. For name Find, return type Customer and one int parameter id, C# gives the
      /// access text followed by Customer Find(int id) {.
      /// </summary>
      public override IList<string> ToDecl(DotNetLanguage language) {
        var accessStr = AccessType.ToString(language) + " ";
        string decl;
        var parms = ParameterTypeNames.Zip(ParameterNames, (t, n) => GetParameterDeclaration(t, n, language)).ToAggregateString(", ");
        if (language.IsVB) {
          string overloadStr = IsOverload ? "Overloads " : "";
          string overrideStr = IsOverride ? "Overrides " : "";
          string virtualStr = IsVirtual ? "Overridable " : "";
          string abstractStr = IsAbstract ? "MustOverride " : "";
          string staticStr = IsStatic ? "Shared " : "";
          string newStr = IsNew ? "Shadows " : "";
          // VBMemberTypeName already ends with a space, so it joins directly to the method name.
          decl = accessStr + overloadStr + overrideStr + virtualStr + abstractStr + staticStr + newStr + VBMemberTypeName + Name + "(" + parms + ")";
          if (!String.IsNullOrEmpty(TypeName)) {
            decl = decl + " As " + TypeName;
          }
        } else {
          string newStr = IsNew ? "new " : "";
          string staticStr = IsStatic ? "static " : "";
          string virtualStr = IsVirtual ? "virtual " : "";
          string overrideStr = IsOverride ? "override " : "";
          string abstractStr = IsAbstract ? "abstract " : "";
          var typeName = String.IsNullOrEmpty(TypeName) ? "void " : TypeName + " ";
          decl = accessStr + newStr + staticStr + virtualStr + overrideStr + abstractStr + typeName + Name + "(" + parms + ") {";
        }
        return new String[] { decl };
      }

      /// <summary>
      /// Closes with End Sub or End Function, keeping the trailing space that VBMemberTypeName
      /// carries.
      /// </summary>
      public override string ToEndDecl(DotNetLanguage language) {
        if (language.IsVB) {
          return "End " + VBMemberTypeName;
        } else {
          return "}";
        }
      }

      private string VBMemberTypeName {
        get {
          return String.IsNullOrEmpty(TypeName) ? "Sub " : "Function ";
        }
      }
    }

    /// <summary>
    /// A field declaration with an optional constructor initializer; it has no closing line, so
    /// WriteCodeDef writes only ToDecl's lines for it.
    /// </summary>
    public class FieldDef : MemberDef {
      public FieldDef(string name, string typeName) : base(name, typeName, AccessType.Public) {
      }
      public FieldDef(string name, string typeName, AccessType accessType) : base(name, typeName, accessType) {
      }

      /// <summary>
      /// Stays null until a SetInitialValues overload runs; ToDecl then emits only the left-hand
      /// side with no initializer.
      /// </summary>
      public string NewTypeName { get; private set; }
      public string[] NewParameterValues { get; private set; }
      public bool IsMultiline { get; private set; }

      /// <summary>
      /// Reuses the declared field type as the type constructed in the initializer.
      /// </summary>
      public void SetInitialValues(IEnumerable<string> newParameterValues) {
        this.NewTypeName = this.TypeName;
        this.NewParameterValues = newParameterValues.ToArray();
      }

      public void SetInitialValues(string newTypeName, IEnumerable<string> newParameterValues) {
        this.NewTypeName = newTypeName;
        this.NewParameterValues = newParameterValues.ToArray();
      }

      /// <summary>
      /// Multiline output puts each initializer argument on its own line below the declaration
      /// line.
      /// </summary>
      public void SetMultiline(bool isMultiline) {
        IsMultiline = isMultiline;
      }

      /// <summary>
      /// Single-line C# output looks like access static readonly T Name = new T(a, b);. Multiline
      /// output ends the first line at the open parenthesis and lets FmtMultilineStatement add the
      /// commas, the closing parenthesis and, in C#, the semicolon to the argument lines. VB uses
      /// As New T(...) instead of an assignment.
      /// </summary>
      public override IList<string> ToDecl(DotNetLanguage language) {

        var results = new List<string>();
        var accessStr = AccessType.ToString(language) + " ";
        if (language.IsVB) {
          string overrideStr = IsOverride ? "Overrides " : "";
          string virtualStr = IsVirtual ? "Overridable " : "";
          string abstractStr = IsAbstract ? "MustOverride " : "";
          string staticStr = IsStatic ? "Shared " : "";
          string newStr = IsNew ? "Shadows " : "";
          string readOnlyStr = IsReadOnly ? "ReadOnly " : "";
          string lhs = accessStr + overrideStr + virtualStr + abstractStr + staticStr + newStr + readOnlyStr + Name;

          var firstPart = " As New " + NewTypeName + "(";
          if (String.IsNullOrEmpty(NewTypeName)) {
              results.Add(lhs);
          } else {
          if (!IsMultiline) {
            results.Add(lhs + firstPart + NewParameterValues.ToAggregateString(", ") + ")");
          } else {
            // In VB the line that ends with the open parenthesis needs a continuation marker, so
            // the argument lines that follow belong to the same statement.
            results.Add(lhs + firstPart + " _");
            var lines = FmtMultilineStatement(NewParameterValues, ",", ")", language);
            results.AddRange(lines);
          }
          }
        } else {
          string newStr = IsNew ? "new " : "";
          string staticStr = IsStatic ? "static " : "";
          string virtualStr = IsVirtual ? "virtual " : "";
          string overrideStr = IsOverride ? "override " : "";
          string abstractStr = IsAbstract ? "abstract " : "";
          string readOnlyStr = IsReadOnly ? "readonly " : "";
          string lhs = accessStr + newStr + staticStr + virtualStr + overrideStr + abstractStr + readOnlyStr + NewTypeName + " " + Name;
          var firstPart = " = new " + NewTypeName + "(";

          if (String.IsNullOrEmpty(NewTypeName)) {
            results.Add(lhs + ";");
          } else {
          if (!IsMultiline) {
            results.Add(lhs + firstPart + NewParameterValues.ToAggregateString(", ") + ");");
          } else {
            results.Add(lhs + firstPart);
            var lines = FmtMultilineStatement(NewParameterValues, ",", ")", language);
            results.AddRange(lines);
          }
          }
        }
        return results;
      }

      /// <summary>
      /// Null tells WriteCodeDef that no closing line follows this field.
      /// </summary>
      public override string ToEndDecl(DotNetLanguage language) {
        return null;
      }
    }

    #endregion

    #region FragDef Stuff
    /// <summary>
    /// Renders one get or set accessor. AccessType.None writes no access text; callers use it when
    /// the accessor's accessibility matches the property's. Any other value is written before get
    /// or set, as for a protected setter on a public property.
    /// </summary>
    protected class PropertyFragDef : ICodeDef {
      public PropertyFragDef(FragType fragType) {
        this.FragType = fragType;
        this.AccessType = AccessType.None;
      }

      public PropertyFragDef(FragType fragType, AccessType accessType) {
        this.FragType = fragType;
        this.AccessType = accessType;
      }

      public FragType FragType { get; private set; }

      public AccessType AccessType { get; private set; }

      /// <summary>
      /// C# opens with get { or set {, and VB with Get or Set, each preceded by the access text
      /// when there is one.
      /// </summary>
      public IList<string> ToDecl(DotNetLanguage language) {
        var accessStr = GetAccessText(language);
        var s = accessStr + GetPrefix(language);
        return new string[] { s };
      }

      public string ToEndDecl(DotNetLanguage language) {
        return GetSuffix(language);
      }



      private string GetAccessText(DotNetLanguage language) {
        if (AccessType != AccessType.None) {
          return AccessType.ToString(language) + " ";
        } else {
          return "";
        }
      }

      private string GetPrefix(DotNetLanguage language) {

        if (FragType == FragType.Get) {
          return language.IsCSharp ? "get {" : "Get";
        } else {
          return language.IsCSharp ? "set {" : "Set";
        }

      }
      /// <summary>
      /// C# closes with a brace, VB with End Get or End Set.
      /// </summary>
      private string GetSuffix(DotNetLanguage language) {
        if (FragType == FragType.Get) {
          if (language.IsCSharp) {
            return "}";
          } else {
            return "End Get";
          }
        } else {
          if (language.IsCSharp) {
            return "}";
          } else {
            return "End Set";
          }
        }
      }
    }
    #endregion

    #region Inner Class - Indent

    /// <summary>
    /// Pushes one indent string when constructed and pops it on Dispose. It must be used in a using
    /// block to keep pushes and pops paired; nested using blocks stack their indents.
    /// </summary>
    public class Indent : IDisposable {
      public Indent(DomainModelTemplate parent)
        : this(parent, 1) {
      }
      /// <summary>
      /// depth copies of IndentText are joined into one pushed string. Depth 2 with two-space text
      /// pushes four spaces, and a single PopIndent removes all of them.
      /// </summary>
      public Indent(DomainModelTemplate parent, int i)
        : base() {
        this.Parent = parent;
        PushIndent(i);
      }
      public DomainModelTemplate Parent { get; set; }
      void IDisposable.Dispose() {
        Parent.PopIndent();
      }

      private void PushIndent(int depth) {
        String s = Enumerable.Repeat(IndentText, depth).ToAggregateString("");
        Parent.PushIndent(s);
      }
      public string IndentText {
        get {
          return Parent.IndentText;
        }
      }
    }
    #endregion

    #region Inner Class - OMFileItem

    /// <summary>
    /// Pairs a file path with its project item; a project item with several files yields one
    /// OMFileItem per file, all sharing that item.
    /// </summary>
    public class OMFileItem {
      public OMFileItem(string fileName, ProjectItem projectItem) {
        FileName = fileName;
        ProjectItem = projectItem;
      }

      /// <summary>
      /// Name comes from the project item, so every file of one item reports the same name, while
      /// FileName and BaseFileName come from the path.
      /// </summary>
      public string Name {
        get {
          return ProjectItem.Name;
        }
      }

      public string FileName { get; private set; }

      public string BaseFileName {
        get {
          return Path.GetFileName(FileName);
        }
      }

      /// <summary>
      /// A template file matches when its own file name, extension included, starts with the other
      /// file's file name, ignoring case; Model.edmx.tt therefore matches Model.edmx.
      /// </summary>
      public bool IsMatchingTtFile(OMFileItem omItem) {
        if (!IsTtFile) {
          return false;
        }
        return BaseFileName.StartsWith(omItem.BaseFileName, StringComparison.OrdinalIgnoreCase);
      }

      private bool IsTtFile {
        get {
          return FileName.EndsWith(".tt", StringComparison.OrdinalIgnoreCase);
        }
      }

      public ProjectItem ProjectItem { get; private set; }

      /// <summary>
      /// Reads the item's CustomToolNamespace property; a null property object yields an empty
      /// string.
      /// </summary>
      public string CustomToolNamespace {
        get {
          var prop = ProjectItem.Properties.Item("CustomToolNamespace");
          if (prop == null) {
            return String.Empty;
          } else {
            return (string)prop.Value;
          }
        }
      }
    }
    #endregion

    #region Class Generation Methods

    protected virtual void WriteDomainModel(CsdlWrapper csdl) {
      // Header and footer actions are registered on the file manager before any class is started.
      // The header writes the banner, the usings and the namespace opening; the footer closes the
      // namespace.
      FileManager.HeaderAction = () => {

        WriteStandardHeader(csdl);
      };
      FileManager.FooterAction = () => {
        WriteStandardFooter(csdl);
      };

      // Adds one indent level to every class written below; the PopIndent at the end undoes it, so
      // pushes and pops stay balanced.
      PushIndent(IndentText);

      // GENERATOR: EM
      WriteEntityManagerClass(csdl);

      // GENERATOR: EDM EntityObjects in a namespace
      // not sensitive to inheritance so it may go after all relations
      WriteEntityClasses(csdl);

      WriteInjectedBaseClass(csdl);

      // GENERATOR: EntityRelations class
      WriteEntityRelationsClass(csdl);

      PopIndent();
    }

    /// <summary>
    /// VB output gets Option Infer On before its imports. The module-level license attribute is
    /// written only for the primary model, and only into the block the file manager reports as the
    /// first one.
    /// </summary>
    protected virtual void WriteStandardHeader(CsdlWrapper csdl) {
      WriteComment("------------------------------------------------------------------------------");
      WriteComment("DO NOT MODIFY THIS CLASS - AutoGenerated Code");
      WriteComment("   Any changes made to this code will be lost the next time this ");
      WriteComment("   code is regenerated.");
      WriteComment("");
      WriteComment("   Generated at: " + DateTime.Now);
      WriteComment("   DevForce version: " + typeof(FensaFenGuidAttribute).Assembly.GetName().Version.ToString());
      WriteComment("   Template version: " + FensaFenGuidAttribute.CurrentTemplateVersion);
      WriteComment("------------------------------------------------------------------------------");
      if (CodeGenLanguage.IsVB) {
        WriteLine("Option Infer On");
      }
      WriteStandardUsings(csdl);
      if (csdl.IsPrimaryEdmx && FileManager.CurrentBlock.IsFirst) {
        WriteLine("");
        WriteAttribute("module: IbCore.FensaFenLicense(" + Quote(csdl.LicenseKey) + ")");
      }
      WriteLine("");
      // The namespace opens last in the header; WriteStandardFooter closes it with the same
      // namespace text, so the VB root-namespace test gives the same answer both times.
      WriteNamespaceHeader(csdl.CodeGenNamespace);
    }

    protected virtual void WriteStandardFooter(CsdlWrapper csdl) {
      WriteNamespaceFooter(csdl.CodeGenNamespace);
    }

    /// <summary>
    /// The IbEm, IbCore and IbVal aliases declared here are what every generated attribute and type
    /// reference uses. The two data services imports appear only with OData enabled, together with
    /// the DataServiceKey, ETag and IgnoreProperties attributes written in that case.
    /// </summary>
    protected virtual void WriteStandardUsings(CsdlWrapper csdl) {
      WriteUsing("System");
      WriteUsing("System.Collections.Generic");
      WriteUsing("System.ComponentModel");
      WriteUsing("System.ComponentModel.DataAnnotations");
      if (csdl.ODataEnabled) {
        WriteUsing("System.Data.Services");
        WriteUsing("System.Data.Services.Common");
      }
      WriteUsing("System.Linq");
      WriteUsing("System.Linq.Expressions");
      WriteUsing("System.Reflection");
      WriteUsing("System.Runtime.Serialization");
      WriteUsing("IbEm   = FensaFen.EntityModel");
      WriteUsing("IbCore = FensaFen.Core");
      WriteUsing("IbVal  = FensaFen.Validation");
    }

    #endregion

    #region EntityManager Generation Methods


    /// <summary>
    /// Starting a new class block first puts the foreign-key #error, the documentation and the
    /// attributes into the same block as the manager class.
    /// </summary>
    protected void WriteEntityManagerClass(CsdlWrapper csdl) {

      FileManager.StartNewClass();

      CheckThatForeignKeysAreIncluded(csdl);
      WriteEntityManagerDocs(csdl);

      WriteEntityManagerAttributes(csdl);

      // The manager derives from IbEm.EntityManager and is partial; its body holds constructors,
      // DefaultManager, entity queries and stored procedure queries, in that order.
      var classDef = new ClassDef(csdl.EntityManagerName, "IbEm.EntityManager");
      classDef.SetPartial(true);
      WriteCodeDef(classDef, () => {
        WriteEntityManagerCtors(csdl);
        WriteEntityManagerDefaultManager(csdl);
        WriteEntityManagerEntityQueries(csdl);
        WriteEntityManagerOtherQueries(csdl);
      });
    }

    protected virtual void WriteEntityManagerDocs(CsdlWrapper csdl) {
      WriteSummary(() => {
        WriteXComment("The domain-specific EntityManager for your domain model.");
      });
    }

    protected virtual void WriteEntityManagerAttributes(CsdlWrapper csdl) {
      var keyName = csdl.DataSourceKeyName;
      // An empty data source key name becomes Default; SafeQuote makes the literal verbatim in C#
      // and doubles embedded quotes in VB.
      keyName = string.IsNullOrEmpty(keyName) ? "Default" : keyName;
      WriteAttribute("IbEm.DataSourceKeyName(" + SafeQuote(keyName) + ")");
    }

    protected virtual void WriteEntityManagerCtors(CsdlWrapper csdl) {
      // Non-primary models get no constructors here, and therefore no static constructor either.
      if (!csdl.IsPrimaryEdmx) return;
      var stringTypeName = NamingService.FmtPrimitiveTypeName(typeof(string));
      var boolTypeName = NamingService.FmtPrimitiveTypeName(typeof(bool));

      WriteRegion("Constructors", () => {
        // a parameterless ctor is required for the OData framework to instantiate the entity manager
        if (csdl.ODataEnabled) {
          // Three empty arrays: no parameters, no base arguments and no defaults.
          WriteCtor(AccessType.Public, csdl.EntityManagerName, "IbEm.EntityManager", new string[0], new string[0], new string[0]);
        }

        // ctor for standard default service
        var defaultValue = FmtBool(true);
        // With OData enabled in VB the first parameter gets no default, so it is written without
        // Optional and only the remaining three are optional; in C# all four get defaults,
        // shouldConnect=true among them.
        if (csdl.ODataEnabled && CodeGenLanguage == DotNetLanguage.VB) defaultValue = string.Empty;

        // In C# this comes out as the access text and the manager name with four parameters (the
        // formatted bool and string type names), defaults true, null,
        // IbEm.EntityServiceOption.UseDefaultService and null, followed by : base(shouldConnect,
        // dataSourceExtension, entityServiceOption, compositionContextName) {}.
        WriteCtor(AccessType.Public, csdl.EntityManagerName, "IbEm.EntityManager",
          new[] { boolTypeName, stringTypeName, "IbEm.EntityServiceOption", stringTypeName },
          new[] { "shouldConnect", "dataSourceExtension", "entityServiceOption", "compositionContextName" },
          new[] { defaultValue, FmtNull(), "IbEm.EntityServiceOption.UseDefaultService", FmtNull() });

        // ctor that accepts an entity manager context
        WriteCtor(AccessType.Public, csdl.EntityManagerName, "IbEm.EntityManager", 
          new[] { "IbEm.EntityManagerContext" }, new[]  { "entityManagerContext" });

        // ctors that accept a dependent entity manager (compositions)
        WriteCtor(AccessType.Public, csdl.EntityManagerName, "IbEm.EntityManager",
           new[] { "IbEm.EntityManager", boolTypeName, stringTypeName, "IbEm.EntityServiceOption", stringTypeName },
           new[] { "entityManager", "shouldConnect", "dataSourceExtension", "entityServiceOption", "compositionContextName" },
           new[] { null, null, FmtNull(), "IbEm.EntityServiceOption.UseDefaultService", FmtNull() });

        // A null entry in a defaults array marks a required parameter. The manager argument is
        // required in both dependent-manager constructors, shouldConnect is required in the
        // previous one, and the context defaults to null here.
        WriteCtor(AccessType.Public, csdl.EntityManagerName, "IbEm.EntityManager",
          new[] { "IbEm.EntityManager", "IbEm.EntityManagerContext" }, 
          new[] { "entityManager", "entityManagerContext" }, new[]  { null, FmtNull() });

        // The static constructor is written inside the Constructors region, after all instance
        // constructors.
        WriteEntityManagerStaticCtor(csdl);
      });
    }

    /// <summary>
    /// The emitted static constructor calls IbEm.EntityRelation.InitializeEntityRelations with the
    /// executing assembly, which at run time is the assembly the generated code is compiled into.
    /// </summary>
    protected virtual void WriteEntityManagerStaticCtor(CsdlWrapper csdl) {
      WriteLine("");
      if (CodeGenLanguage.IsCSharp) {
        WriteLine("static " + csdl.EntityManagerName + "() {");
        using (new Indent(this)) {
          WriteLine("IbEm.EntityRelation.InitializeEntityRelations(System.Reflection.Assembly.GetExecutingAssembly());");
        }
        WriteLine("}");
      } else {
        WriteLine("Shared Sub New()");
        using (new Indent(this)) {
          WriteLine("IbEm.EntityRelation.InitializeEntityRelations(System.Reflection.Assembly.GetExecutingAssembly())");
        }
        WriteLine("End Sub");
      }
    }

    protected virtual void WriteEntityManagerDefaultManager(CsdlWrapper csdl) {
      // Only the primary model's manager gets DefaultManager; the property is static and read-only
      // and is marked new, which hides any inherited member of that name.
      if (!csdl.IsPrimaryEdmx) return;

      WriteRegion("DefaultManager", () => {
        WriteSummary("Gets the default manager.");
        var propDef = new PropertyDef("DefaultManager", csdl.EntityManagerName);
        propDef.SetNew(true).SetReadOnly(true).SetStatic(true);
        WriteCodeDef(propDef, () => {
          WriteEntityManagerDefaultManagerCore(csdl);
        });
      });
    }

    /// <summary>
    /// Writes a single getter that returns GetDefaultEntityManager with the manager type as generic
    /// argument. In C# WriteCodeDef puts the whole accessor on one line; in VB it spans three
    /// lines.
    /// </summary>
    protected virtual void WriteEntityManagerDefaultManagerCore(CsdlWrapper csdl) {
      
      var frag = new PropertyFragDef(FragType.Get);
      var statement = "return " + FmtGenericMethodName("GetDefaultEntityManager", csdl.EntityManagerName) + "()";
      WriteCodeDef(frag, FmtStatement(statement));
    }

    protected virtual void WriteEntityManagerEntityQueries(CsdlWrapper csdl) {

      WriteRegion("EntityQueries", () => {
        foreach (var entitySet in csdl.EntityContainer.EntitySets) {
          WriteEntityManagerEntityQuery(entitySet);
        }
      });
    }

    /// <summary>
    /// Each entity set becomes a read-only property named after the set and typed as
    /// IbEm.EntityQuery of the set's entity type, using the set's get accessibility. A set
    /// Customers of Customer therefore yields an EntityQuery of Customer named Customers.
    /// </summary>
    protected virtual void WriteEntityManagerEntityQuery(EntitySetWrapper entitySet) {
      WriteSummary("Gets the <see cref=\"T:IbEm.EntityQuery\"/> associated with the given EntitySet name.");
      var retType = FmtGenericTypeName("IbEm.EntityQuery", FmtName(entitySet.EntityType.Name));
      var memberDef = new PropertyDef(FmtName(entitySet.Name), retType, entitySet.AccessibilityForGet).SetReadOnly(true);
      WriteCodeDef(memberDef, () => {
        WriteEntityManagerEntityQueryCore(entitySet);
      });
    }

    protected virtual void WriteEntityManagerEntityQueryCore(EntitySetWrapper entitySet) {
      string genType = FmtGenericTypeName("IbEm.EntityQuery", FmtName(entitySet.EntityType.Name));
      var frag = new PropertyFragDef(FragType.Get);
      // The query is built from the quoted set name and this manager, for example new EntityQuery
      // of Customer with arguments "Customers" and this.
      var statement = "return new " + genType + "(" + Quote(FmtName(entitySet.Name)) + ", " + FmtThis() + ")";
      WriteCodeDef(frag, FmtStatement(statement));
    }

    protected virtual void WriteEntityManagerOtherQueries(CsdlWrapper csdl) {

      var functions = csdl.EntityContainer.EdmFunctions;
      // A model without functions gets no StoredProcQueries region at all.
      if (!functions.Any()) return;

      WriteRegion("StoredProcQueries", () => {
        foreach (var func in functions) {
          WriteEntityManagerEdmFunctionQuery(func);
        }
      });
    }

    /// <summary>
    /// Each function gets a region with two methods: one named after the function, which runs it
    /// and returns its results, and one with a Query suffix, which only builds the
    /// IbEm.StoredProcQuery. The first calls the second.
    /// </summary>
    protected virtual void WriteEntityManagerEdmFunctionQuery(EdmFunctionWrapper edmFunction) {
      WriteRegion(edmFunction.Name + "StoredProcQuery", () => {
        WriteSummary(() => {
          WriteXComment("Constructs and executes the <see cref=\"T:IbEm.StoredProcQuery\"/>");
          WriteXComment("associated with the given stored procedure.");
        });
        WriteEdmFunctionExecuteDefinition(edmFunction);
        WriteSummary(() => {
          WriteXComment("Constructs and returns the <see cref=\"T:IbEm.StoredProcQuery\"/>");
          WriteXComment("associated with the given stored procedure.");
        });
        IEnumerable<string> parmTypes = edmFunction.FunctionParameters.Select(p => FmtParameterTypeName(p));
        IEnumerable<string> parmNames = edmFunction.FunctionParameters.Select(p => FmtName(p.Name));
        // Both methods take the same parameter list, so the execute method can pass its arguments
        // straight through to the Query method.
        var memberDef = new MethodDef(edmFunction.Name + "Query", "IbEm.StoredProcQuery", edmFunction.Accessibility, parmTypes, parmNames);
        WriteCodeDef(memberDef, () => {
          WriteEntityManagerStoredProcQueryCore(edmFunction);
        });
      });
    }

    /// <summary>
    /// Emits the parameter wrappers first, then builds the query from this manager, typeof the
    /// element return type, the quoted function name and one name-plus-Parameter argument per
    /// function parameter, one argument per line. For a function GetOrders with parameter id
    /// returning Order, C# writes var query = new IbEm.StoredProcQuery( followed by the lines this,
    /// typeof(Order), "GetOrders", and idParameter);.
    /// </summary>
    protected virtual void WriteEntityManagerStoredProcQueryCore(EdmFunctionWrapper edmFunction) {
      WriteParameterDefs(edmFunction.FunctionParameters);

      // In VB the line continuation keeps the constructor call open across the argument lines
      // written below.
      WriteLine(FmtVar() + "query = new IbEm.StoredProcQuery(" + FmtLineContinuation());
      using (new Indent(this)) {
        var frags = new List<string> { FmtThis(), FmtTypeOf(FmtReturnParameterTypeName(edmFunction.ReturnParameter)), Quote(edmFunction.Name) };
        frags.AddRange(edmFunction.FunctionParameters.Select(p => p.Name + "Parameter"));
        var lines = FmtMultilineStatement(frags, ",", ")");
        lines.ForEach(s => WriteLine(s));
      }
      // The query takes the model's data source key name, verbatim-quoted in C#.
      WriteStatement("query.DataSourceKeyName = " + SafeQuote(edmFunction.Csdl.DataSourceKeyName));
      WriteStatement("return query");
    }

    /// <summary>
    /// The return type follows three rules: an empty name means no return value and stays empty, a
    /// scalar keeps its own type, and anything else becomes IEnumerable of the element type. A
    /// function returning Order rows therefore returns IEnumerable of Order.
    /// </summary>
    protected virtual void WriteEdmFunctionExecuteDefinition(EdmFunctionWrapper edmFunction) {
      var retTypeName = FmtReturnParameterTypeName(edmFunction.ReturnParameter);
      // do not wrap a scalar or a null return value
      if (!String.IsNullOrEmpty(retTypeName) && !edmFunction.IsReturnTypeScalar) {
        retTypeName = FmtGenericTypeName(typeof(IEnumerable<>), retTypeName);
      }
      IEnumerable<string> parmTypes = edmFunction.FunctionParameters.Select(p => FmtParameterTypeName(p));
      IEnumerable<string> parmNames = edmFunction.FunctionParameters.Select(p => FmtName(p.Name));
      var memberDef = new MethodDef(edmFunction.Name, retTypeName, edmFunction.Accessibility, parmTypes, parmNames);
      WriteCodeDef(memberDef, () => {
        WriteEdmFunctionExecuteDefinitionCore(edmFunction);
      });
    }

    /// <summary>
    /// Matches the three return shapes chosen in WriteEdmFunctionExecuteDefinition. No result runs
    /// ExecuteQueryForObject and returns nothing. A scalar casts that call's object result. Rows
    /// run ExecuteQuery and Cast the results to the element type.
    /// </summary>
    protected virtual void WriteEdmFunctionExecuteDefinitionCore(EdmFunctionWrapper edmFunction) {
      var parmNames = edmFunction.FunctionParameters.Select(p => p.Name).ToAggregateString(", ");
      var retTypeName = FmtReturnParameterTypeName(edmFunction.ReturnParameter);
      if (CodeGenLanguage.IsCSharp) {
        WriteLine("var query = " + edmFunction.Name + "Query(" + parmNames + ");");

        if (String.IsNullOrEmpty(retTypeName)) {
          WriteLine("this.ExecuteQueryForObject(query);");
          WriteLine("return;");
        } else if (edmFunction.IsReturnTypeScalar) {
          WriteLine("return ( " + retTypeName + " ) this.ExecuteQueryForObject(query);");
        } else {
          WriteLine("return this.ExecuteQuery(query).Cast<" + retTypeName + " >();");
        }
      } else {
        WriteLine("Dim query = " + edmFunction.Name + "Query(" + parmNames + ")");
        if (String.IsNullOrEmpty(retTypeName)) {
          WriteLine("Me.ExecuteQueryForObject(query)");
          WriteLine("Return");
        } else if (edmFunction.IsReturnTypeScalar) {
          WriteLine("Return CType(Me.ExecuteQueryForObject(query), " + retTypeName + ")");
        } else {
          WriteLine("Return Me.ExecuteQuery(query).Cast(Of " + retTypeName + " )()");
        }
      }
    }

    /// <summary>
    /// For every function parameter, declares a name-plus-Parameter local. It fills the local with
    /// a QueryParameter built from the argument when one was given, or from the parameter's type
    /// when the argument is null or has no value. Value-type parameters are tested with HasValue,
    /// so the emitted code compiles only if the formatted parameter type is nullable.
    /// </summary>
    protected virtual void WriteParameterDefs(IEnumerable<FunctionParameterWrapper> parameters) {
      if (CodeGenLanguage.IsCSharp) {
        foreach (var p in parameters) {
          var parmName = FmtName(p.Name);
          WriteLine("IbEm.QueryParameter " + parmName + "Parameter;");
          if (p.IsValueType) {
            WriteLine("if ( " + parmName + ".HasValue) { ");
            var s = "  {0}Parameter = new IbEm.QueryParameter(\"{0}\", {0});";
            WriteLine(String.Format(s, parmName));
            WriteLine("} else {");
            s = "  {0}Parameter = new IbEm.QueryParameter(\"{0}\", typeof({1}));";
            WriteLine(String.Format(s, parmName, FmtParameterTypeName(p)));
            WriteLine("}");
          } else {
            WriteLine("if ( " + parmName + " != null ) { ");
            var s = "  {0}Parameter = new IbEm.QueryParameter(\"{0}\", {0});";
            WriteLine(String.Format(s, parmName));
            WriteLine("} else {");
            s = "  {0}Parameter = new IbEm.QueryParameter(\"{0}\", typeof({1}));";
            WriteLine(String.Format(s, parmName, FmtParameterTypeName(p)));
            WriteLine("}");
          }
        }
      } else {
        foreach (var p in parameters) {
          var parmName = FmtName(p.Name);
          WriteLine("Dim " + parmName + "Parameter As IbEm.QueryParameter ");
          if (p.IsValueType) {
            WriteLine("If ( " + parmName + ".HasValue) Then ");
            var s = "  {0}Parameter = New IbEm.QueryParameter(\"{0}\", {0})";
            WriteLine(String.Format(s, parmName));
            WriteLine("Else ");
            s = "  {0}Parameter = New IbEm.QueryParameter(\"{0}\", GetType({1}))";
            WriteLine(String.Format(s, parmName, FmtParameterTypeName(p)));
            WriteLine("End If");
          } else {
            // VB tests reference-type arguments with Is Nothing; otherwise both branches mirror
            // the C# output line for line.
            WriteLine("If Not " + parmName + " Is Nothing Then ");
            var s = "  {0}Parameter = new IbEm.QueryParameter(\"{0}\", {0})";
            WriteLine(String.Format(s, parmName));
            WriteLine("Else ");
            s = "  {0}Parameter = New IbEm.QueryParameter(\"{0}\", GetType({1}))";
            WriteLine(String.Format(s, parmName, FmtParameterTypeName(p)));
            WriteLine("End If");
          }
        }
      }
    }
    protected string FmtName(string name) {
      return NamingService.FmtName(name);
    }

    public string FmtPropertyTypeName(EdmPropertyWrapper property) {
      var typeUsage = property.Value.TypeUsage;
      var type = NamingService.FmtTypeName(typeUsage);
      return type;
    }
    /// <summary>
    /// A parameter with a null Value means the function returns nothing; this is signalled by an
    /// empty string that callers turn into void, Sub or typeof(void). Otherwise the type usage
    /// passes through MetadataHelper.GetElementType before it is formatted.
    /// </summary>
    public string FmtReturnParameterTypeName(FunctionParameterWrapper parameter) {
      if (parameter.Value == null) {
        return String.Empty;
      }
      var typeUsage = parameter.Value.TypeUsage;
      var elementTypeUsage = MetadataHelper.GetElementType(typeUsage);
      var type = NamingService.FmtTypeName(elementTypeUsage);
      return type;
    }

    public string FmtParameterTypeName(FunctionParameterWrapper parameter) {
      var typeUsage = parameter.Value.TypeUsage;
      var type = NamingService.FmtTypeName(typeUsage);
      return type;
    }

    protected string FmtGenericTypeName(Type genericType, params string[] argTypeNames) {
      return NamingService.FmtGenericTypeName(genericType, argTypeNames);
    }

    protected string FmtGenericTypeName(string genericTypeName, params string[] argTypeNames) {
      return NamingService.FmtGenericTypeName(genericTypeName, argTypeNames);
    }


    protected string FmtGenericMethodName(string genericMethodName, params string[] argTypeNames) {
      return NamingService.FmtGenericMethodName(genericMethodName, argTypeNames);
    }

    /// <summary>
    /// Array suffix per language, for example IbEm.DataEntityProperty[] in C# and
    /// IbEm.DataEntityProperty() in VB.
    /// </summary>
    protected virtual string FmtArrayDecl(string s) {
      if (CodeGenLanguage.IsCSharp) {
        return s + "[]";
      } else {
        return s + "()";
      }
    }

    /// <summary>
    /// An empty type name stands for no return value and becomes typeof(void) or GetType(Void).
    /// </summary>
    protected virtual string FmtTypeOf(string s) {
      if (CodeGenLanguage.IsCSharp) {
        if (string.IsNullOrEmpty(s)) s = "void";
        return "typeof(" + s + ")";
      } else {
        if (string.IsNullOrEmpty(s)) s = "Void";
        return "GetType(" + s + ")";
      }
    }

    protected virtual string FmtThis() {
      return (CodeGenLanguage == DotNetLanguage.CSharp) ? "this" : "Me";
    }

    protected virtual string FmtVar() {
      return (CodeGenLanguage == DotNetLanguage.CSharp) ? "var " : "Dim ";
    }

    protected virtual string FmtBool(bool value) {
      if (CodeGenLanguage.IsCSharp) {
        return value ? "true" : "false";
      }
      return value ? "True" : "False";
    }

    protected virtual string FmtNull() {
      return CodeGenLanguage.IsCSharp ? "null" : "Nothing";
    }

    /// <summary>
    /// Empty in C#; in VB a space and an underscore, so the statement continues on the next line.
    /// </summary>
    protected virtual string FmtLineContinuation() {
      return CodeGenLanguage.IsCSharp ? "" : " _";
    }

    /// <summary>
    /// Only C# gets the semicolon, so callers pass statements without one.
    /// </summary>
    protected virtual string FmtStatement(string s) {
      return CodeGenLanguage.IsCSharp ? s + ";" : s;
    }

    protected virtual IList<string> FmtMultilineStatement(IList<string> frags, string delim, string endOfLastLine) {
      return FmtMultilineStatement(frags, delim, endOfLastLine, this.CodeGenLanguage);
    }

    /// <summary>
    /// Works like GetMultilineDecl, but in C# a semicolon also follows endOfLastLine so the last
    /// line closes the statement. For this and id with a comma and a closing parenthesis, C# yields
    /// "this," and "id);" and VB yields "this, _" and "id)". An empty list gives no lines.
    /// </summary>
    public static IList<string> FmtMultilineStatement(IList<string> frags, string delim, string endOfLastLine, DotNetLanguage language) {
      var n = frags.Count - 1;
      delim = language.IsCSharp ? delim : delim + " _";
      var endOfStatement = language.IsCSharp ? ";" : "";
      var results = frags.Select((s, i) => i == n ? s + endOfLastLine + endOfStatement : s + delim).ToList();
      return results;
    }

    /// <summary>
    /// Wraps the text in double quotes without escaping anything; SafeQuote is the escaping form.
    /// </summary>
    protected virtual string Quote(string val) {
      return "\"" + val + "\"";
    }

    /// <summary>
    /// C# gets a verbatim literal, so a backslash stays literal, as in @"C:\data". VB doubles
    /// embedded quotes, so a"b becomes "a""b".
    /// </summary>
    protected virtual string SafeQuote(string val) {
      if (CodeGenLanguage.IsCSharp) {
        return "@" + Quote(val);
      } else {
        // escape quote ala VB
        val = val.Replace("\"", "\"\"");
        return Quote(val);
      }
    }


    #endregion

    #region Static and Common Properties / Methods

    /// <summary>
    /// GetFileNameWithoutExtension strips the model extension, and a group number of 1 or more is
    /// written as two digits. With a C# extension of cs, Model.edmx and group 3 give
    /// Model.IB.Designer_03.cs, while a null or zero group gives Model.IB.Designer.cs.
    /// </summary>
    public static string GetGeneratedShortFileName(string EdmxFileName, int? groupNumber, DotNetLanguage codeGenLanguage) {
      var baseFileName = Path.GetFileNameWithoutExtension(EdmxFileName);
      if (groupNumber.HasValue && groupNumber.Value != 0) {
        return String.Format("{0}.IB.Designer_{1:D2}.{2}", baseFileName, groupNumber.Value, codeGenLanguage.CodeFileExtension);
      } else {
        return String.Format("{0}.IB.Designer.{1}", baseFileName, codeGenLanguage.CodeFileExtension);
      }
    }

    /// <summary>
    /// Chooses the code namespace in this order: the template's custom tool namespace, then the
    /// host's namespace hint, then the project's RootNamespace, and finally an empty string.
    /// </summary>
    public string GetCodeGenNamespace() {
      var customNamespace = GetCustomToolNamespace();
      if (!string.IsNullOrEmpty(customNamespace)) return customNamespace;
      return GetVsNamespaceSuggestion();
    }

    /// <summary>
    /// Empty when the template item is missing or has no custom tool namespace.
    /// </summary>
    private string GetCustomToolNamespace() {
      if (TemplateFileItem == null) {
        return string.Empty;
      }

      var codeGenNamespace = TemplateFileItem.CustomToolNamespace;

      if (string.IsNullOrEmpty(codeGenNamespace)) {
        return string.Empty;
      }
      return codeGenNamespace;
    }

    private string GetVsNamespaceSuggestion() {
      // first try to get it from the VS host, else return default.
      var namespaceHint = Host.ResolveParameterValue("directiveId", "namespaceDirectiveProcessor", "namespaceHint");
      if (!string.IsNullOrEmpty(namespaceHint)) return namespaceHint;
      return GetDefaultNamespace();
    }

    /// <summary>
    /// Any failure while reading RootNamespace, including a missing model item, yields an empty
    /// string instead of stopping generation.
    /// </summary>
    private string GetDefaultNamespace() {
      try {
        var defaultNamespace = (string)(EdmxFileItem.ProjectItem.ContainingProject.Properties.Item("RootNamespace").Value);
        return defaultNamespace;
      } catch {
        return string.Empty;
      }
    }

    /// <summary>
    /// The same search as EdmxFileItem, but with an exact, case-sensitive name comparison and no
    /// caching.
    /// </summary>
    protected OMFileItem GetEdmxFileItem() {
      return GetFileItems(TemplateProject, fi => fi.Name == EdmxShortFileName).FirstOrDefault();
    }

    /// <summary>
    /// Flattens every file of every project item, nested items included, and filters lazily;
    /// nothing is read from the project until the result is enumerated.
    /// </summary>
    protected internal static IEnumerable<OMFileItem> GetFileItems(Project project, Func<OMFileItem, Boolean> predicate) {
      var ItemsEnum = from ProjectItem pi in project.ProjectItems
                      from OMFileItem fi in GetFileItems(pi)
                      select fi;
      return ItemsEnum.Where(predicate);
    }

    /// <summary>
    /// Yields the item's own files first, then recurses depth-first into its child items, so the
    /// files nested under an item follow that item's own files.
    /// </summary>
    protected internal static IEnumerable<OMFileItem> GetFileItems(ProjectItem projectItem) {

      for (short i = 0; i < projectItem.FileCount; i++) {
        yield return new OMFileItem(projectItem.FileNames[i], projectItem);
      }

      foreach (ProjectItem item in projectItem.ProjectItems)
        foreach (var fItem in GetFileItems(item)) {
          yield return fItem;
        }
    }

    public DotNetLanguage CodeGenLanguage { get; private set; }

    /// <summary>
    /// Set in Generate from the project's RootNamespace; VB namespace headers and footers compare
    /// against it.
    /// </summary>
    public string DefaultNamespace { get; private set; }
    private void InitializeCodeGenLanguage() {
      // Falls back to C# when the helper cannot tell the language used in the template's
      // directory. The VB attribute suffix ends in a line continuation, so each attribute stays
      // attached to the declaration on the following line.
      CodeGenLanguage = DTEHelper.GetLanguageUsedInDirectory(TemplateFileName) ?? DotNetLanguage.CSharp;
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
        AttributeSuffix = "> _";
      }
    }

    protected string CommentPrefix { get; private set; }
    protected string XCommentPrefix { get; private set; }
    protected string RegionPrefix { get; private set; }
    protected string RegionSuffix { get; private set; }
    protected string AttributePrefix { get; private set; }
    public string AttributeSuffix { get; private set; }

    #endregion

    #region TextTransformation Wrapper functions

    public void Write(string text) {
      TextTransformation.Write(text);
    }

    public void WriteLine(string text) {
      TextTransformation.WriteLine(text);
    }

    public void WriteLine(string format, params object[] args) {
      TextTransformation.WriteLine(format, args);
    }

    /// <summary>
    /// Indent strings stack, and each PushIndent needs exactly one PopIndent; Indent,
    /// WriteDomainModel and the namespace header and footer each keep their pairs.
    /// </summary>
    public void PushIndent(string indent) {
      TextTransformation.PushIndent(indent);
    }

    public void PopIndent() {
      TextTransformation.PopIndent();
    }
    #endregion

    #region Other Private Methods and Properties


    private void UpdateIsPrimary(EdmxWrapper currentEdmx, ProjectItem projectItem) {
      // Check if this this the "currentEdmx" that is "primary"
      // algorithm is:
      //   - get all edmxOmItems in project.
      //   - convert each edmxOmItem into a PrimaryCandidate - which contains
      //         both the EntityManager name in the associated TT file ("PiEntityManagerName") AND 
      //         the EntityManager name in the edmx file itself - "EdmxEntityManagerName"
      //   - if "self" does not already equal Pi.EntityManagerName for any candidates, then 
      //         "self" should be the primary.
      //      - check if PiEntityManager name was previously UnDefined, if so then self is primary.
      //      - check if from other edmxs - if so then self is NOT primary.
      // NOTE: This scheme will not work if OM decides to use any value in the Pi.EntityManagerName - use a different scheme
      //       to manage this information until that situation can been corrected.
      var csdl = currentEdmx.Csdl;
      // Only files whose names end in .edmx as written count as models. With a single model in the
      // project, it is both primary and first in its namespace without any comparison.
      var edmxOmItems = GetFileItems(TemplateProject, fi => fi.FileName.EndsWith(".edmx")).ToList();
      if (edmxOmItems.Count == 1) {
        SetAsPrimary(csdl, projectItem, true);
        SetAsFirstEdmxInNamespace(csdl, projectItem, true);
        return;
      }
      // First throws if no model file belongs to the given project item.
      PrimaryCandidate self = new PrimaryCandidate(edmxOmItems.First(omItem => omItem.ProjectItem == projectItem));
      var others = edmxOmItems.Where(omItem => omItem.ProjectItem != projectItem).Select(omItem => new PrimaryCandidate(omItem)).ToList();
      // This model is primary unless another model with the same qualified manager name, for
      // example Sales.OrdersManager, already stores that name on its own project item.
      var othersInSameNamespaceWithPrimary = others.Where(pc => pc.EdmxEntityManagerName == self.EdmxEntityManagerName && pc.IsAlreadyPrimaryEdmx);
      var selfIsPrimary = !othersInSameNamespaceWithPrimary.Any();
      SetAsPrimary(csdl, projectItem, selfIsPrimary);

      // Likewise, this model is first in its namespace unless another model with the same
      // namespace already stores that namespace as first.
      var othersInSameNamespaceAndFirst = others.Where(pc => pc.EdmxCodeGenNamespace == self.EdmxCodeGenNamespace && pc.IsFirstEdmxInNamespace);
      var selfIsFirstEdmxInNamespace = !othersInSameNamespaceAndFirst.Any();
      SetAsFirstEdmxInNamespace(csdl, projectItem, selfIsFirstEdmxInNamespace);
    }

    private void SetAsFirstEdmxInNamespace(CsdlWrapper csdl, ProjectItem pi, bool isFirstEdmxInNamespace) {
      // Store the CodeGenNamespace in the T4 custom attribute if isFirstEdmxInNamespace
      // Set the csdl field too.
      csdl.IsFirstEdmxInNamespace = isFirstEdmxInNamespace;
      // This writing is here (rather than in ctor like everything else) b/c we wanted to wait until IsFirstEdmxInNamespace
      // has been set.
      string txtCodeGenNamespace;
      // The first model stores its custom namespace, or __default__ when it has none; every other
      // model stores an empty string, which never equals a computed namespace.
      if (isFirstEdmxInNamespace) {
        var customNamespace = GetCustomToolNamespace();
        txtCodeGenNamespace = string.IsNullOrEmpty(customNamespace) ? "__default__" : customNamespace;
      } else {
        txtCodeGenNamespace = string.Empty;
      }
      DTEHelper.SetCustomAttribute(pi, PrimaryCandidate.CodeGenNamespaceAttributeName, txtCodeGenNamespace);
    }

    private void SetAsPrimary(CsdlWrapper csdl, ProjectItem pi, bool isPrimaryEdmx) {
      csdl.IsPrimaryEdmx = isPrimaryEdmx;
      // Set the namespace even if this is not the "primary edmx" because otherwise multiple edmx
      // managers in a namespace can accidentally clash.
      var txtEntityManagerName = isPrimaryEdmx ? csdl.EntityManagerName : string.Empty;
      // A primary model stores namespace, dot and manager name, for example Sales.OrdersManager;
      // any other model stores Sales. with nothing after the dot, which cannot equal a computed
      // name whose manager part is not empty.
      var longNamespace = GetCustomToolNamespace() + "." + txtEntityManagerName;

      DTEHelper.SetCustomAttribute(pi, "EntityManagerName", longNamespace);

    }

    /// <summary>
    /// Resolved once from the host acting as a service provider. Each read also rebuilds the helper
    /// around it, and that helper is what WriteToOutputWindow uses, so DTE must have been read
    /// before the first output-window message.
    /// </summary>
    private DTE2 DTE {
      get {
        if (_dte == null) {
          var serviceProvider = Host as System.IServiceProvider;
          if (serviceProvider == null) {
            throw new ArgumentNullException("Could not obtain hostServiceProvider");
          }
          _dte = (DTE2)serviceProvider.GetService(typeof(SDTE));
          if (_dte == null) {
            throw new ArgumentNullException("Could not obtain DTE from _host");
          }
        }

        _dteHelper = new FensaFen.VisualStudio.DTE.DTEHelper(_dte);
        return _dte;
      }
    }

    /// <summary>
    /// Writes to a fixed output pane through the helper that the DTE getter creates.
    /// </summary>
    public void WriteToOutputWindow(string message) {
      _dteHelper.WriteToOutputWindow("DevForce", message);
    }

    #endregion

    #region Private Fields
    private TextTransformation _textTransformation;
    private DTE2 _dte;
    private DTEHelper _dteHelper;
    /// <summary>
    /// Reflected each time a transformation is assigned; the GenerationEnvironment property reads
    /// the output buffer through it.
    /// </summary>
    private PropertyInfo _generationEnvironmentProperty;
    private PropertyInfo _hostProperty;
    /// <summary>
    /// Null until FileManager is first read; after that, the same manager serves the whole run.
    /// </summary>
    private T4FileManager _fileManager;
    private NamingService _namingService;
    private OMFileItem _templateFileItem;
    /// <summary>
    /// Null means EdmxShortFileName derives the model name from the template file name.
    /// </summary>
    private string _edmxShortFileName;
    private OMFileItem _edmxFileItem;

    #endregion

    #region Attribute Write Methods

    /// <summary>
    /// With OData enabled, complex types exclude their ComplexAspect property from the data
    /// service.
    /// </summary>
    protected virtual void WriteComplexTypeODataAttributes(ComplexTypeWrapper complexType) {
      if (!complexType.Csdl.ODataEnabled) return;

      WriteAttribute("IgnoreProperties(" + SafeQuote("ComplexAspect") + ")");
    }

    /// <summary>
    /// Only non-derived entity types exclude EntityAspect. DataServiceKey lists the declared key
    /// properties and ETag lists the declared properties with fixed concurrency, each name
    /// verbatim-quoted, for example DataServiceKey(@"Id", @"Code") in C#.
    /// </summary>
    protected virtual void WriteEntityODataAttributes(EntityTypeWrapper entityType) {
      if (!entityType.Csdl.ODataEnabled) return;

      if (!entityType.IsDerived) {
        WriteAttribute("IgnoreProperties(" + SafeQuote("EntityAspect") + ")");
      }

      var edmKeys = entityType.DeclaredEdmProperties.Where(p => p.IsPartOfKey);
      if (edmKeys.Any()) {
        var keys = edmKeys.Select(k => SafeQuote(k.Name)).ToAggregateString(", ");
        WriteAttribute("DataServiceKey(" + keys + ")");
      }

      var eTags = entityType.DeclaredEdmProperties.Where(p => p.ConcurrencyMode == FensaFen.EntityModel.Edm.Metadata.ConcurrencyMode.Fixed);
      if (eTags.Any()) {
        var keys = eTags.Select(k => SafeQuote(k.Name)).ToAggregateString(", ");
        WriteAttribute("ETag(" + keys + ")");
      }
    }

    /// <summary>
    /// Writes one KnownType attribute per navigation property, naming its target entity type
    /// through typeof.
    /// </summary>
    protected virtual void WriteEntityKnownTypeAttributes(EntityTypeWrapper entityType) {
      var navTypes = entityType.NavigationProperties.Select(np => np.ToEntityType);
      navTypes.ForEach(nt => {
        WriteAttribute("KnownType(" + FmtTypeOf(nt.Name) + ")");
      });
    }

    /// <summary>
    /// Looks up metadata attributes by the type's namespace-qualified name and the property name.
    /// Each string found is written as is and marks its matching attribute kinds as suppressed, so
    /// the generator's own Bindable, Display, Editable, ReadOnly, DefaultValue and validation
    /// attributes for that property are skipped afterwards. This works only because the data and
    /// navigation attribute writers call this method first.
    /// </summary>
    protected virtual void WriteMetadataAttributes(IPropertyWrapper property) {
      // Users are allowed to hand-write metadata attributes but these are not managed by the OM nor validated
      if ((property.AttributesToSuppress & AttributeType.MetadataTypeAttribute) > 0) return;
      var parent = (EntityOrComplexTypeWrapper)(property.Parent);

      if (MetadataTypeHelper != null) {
        var attributeStrings = MetadataTypeHelper.GetAttributesAsStrings(parent.Csdl.CodeGenNamespace + "." + parent.Name, property.Name);

        if (attributeStrings.Any()) {
          attributeStrings.ForEach(s => WriteAndSuppressAttribute(property, s));
        }
      }
    }

    /// <summary>
    /// The string is written with isInCSharpFormat false, so VB output gets no = to := rewrite.
    /// Suppression flags come from substring matches of the full names in AttributePairs against
    /// the string before normalization.
    /// </summary>
    private void WriteAndSuppressAttribute(IPropertyWrapper property, string attributeString) {
      WriteAttribute(NormalizeAttribute(attributeString), false);

      var matchingPairs = AttributePairs.Where(ap => attributeString.Contains(ap.Item1));
      matchingPairs.ForEach(pair => {
        property.AttributesToSuppress |= pair.Item2;
      });
    }

    /// <summary>
    /// Shortens full names to the imported aliases. For example,
    /// "System.ComponentModel.DataAnnotations.RequiredAttribute()" becomes "Required", and
    /// "FensaFen.Validation.X" becomes "IbVal.X".
    /// </summary>
    private string NormalizeAttribute(string attributeString) {
      // to normalize and compare, we replace the known namespaces and strip the () if empty:
      // [Display(ResourceType = typeof(MetadataTestSDSchema.EmployeeMetadata.Resources), Name = "FirstName", Description = "Person's first name.", Order = 1)]
      // [System.ComponentModel.DataAnnotations.Display(ResourceType = typeof (MetadataTestSDSchema.EmployeeMetadata.Resources, Name="FirstName."
      // [DefaultValue] || [DefaultValueAttribute] // [DefaultValue("-1")] || [DataObjectField(true)]
      // [IntegerRangeVerifier(2, 4)] || Can't see any logical way to compare this scheme with the IntegerRangeVerifier
      // [System.ComponentModel.ReadOnly(true)]
      // [System.ComponentModel.DataAnnotations.Required()]
      return attributeString
        .Replace("System.ComponentModel.DataAnnotations.", "")
        .Replace("System.ComponentModel.", "")
        .Replace("FensaFen.Validation.", "IbVal.")
        .Replace("Attribute(", "(")
        .Replace("()", "");
    }

    /// <summary>
    /// Maps each full attribute name to the suppression flag it sets. Every validation attribute,
    /// from data annotations or from the validation library, maps to the Required flag, so any one
    /// of them turns off both generated validation writers for that property.
    /// </summary>
    private List<Tuple<String, AttributeType>> AttributePairs = new List<Tuple<string, AttributeType>> {
      Tuple.Create("System.ComponentModel.BindableAttribute", AttributeType.Bindable),
      Tuple.Create("System.ComponentModel.DefaultValueAttribute", AttributeType.DefaultValue),
      Tuple.Create("System.ComponentModel.DataAnnotations.EditableAttribute", AttributeType.Editable),
      Tuple.Create("System.ComponentModel.DataAnnotations.DisplayAttribute", AttributeType.Display),
      Tuple.Create("System.ComponentModel.ReadOnlyAttribute", AttributeType.ReadOnly),
      Tuple.Create("System.ComponentModel.DataAnnotations.RequiredAttribute", AttributeType.Required),
      Tuple.Create("System.ComponentModel.DataAnnotations.StringLengthAttribute", AttributeType.Required),
      Tuple.Create("System.ComponentModel.DataAnnotations.RangeAttribute", AttributeType.Required),
      Tuple.Create("System.ComponentModel.DataAnnotations.RegularExpressionAttribute", AttributeType.Required),
      Tuple.Create("FensaFen.Validation.StringLengthVerifierAttribute", AttributeType.Required),
      Tuple.Create("FensaFen.Validation.RequiredValueVerifierAttribute", AttributeType.Required),
      Tuple.Create("FensaFen.Validation.DateTimeRangeVerifierAttribute", AttributeType.Required),
      Tuple.Create("FensaFen.Validation.DecimalRangeVerifierAttribute", AttributeType.Required),
      Tuple.Create("FensaFen.Validation.DoubleRangeVerifierAttribute", AttributeType.Required),
      Tuple.Create("FensaFen.Validation.Int32RangeVerifierAttribute", AttributeType.Required),
      Tuple.Create("FensaFen.Validation.Int64RangeVerifierAttribute", AttributeType.Required),
      Tuple.Create("FensaFen.Validation.RegexVerifierAttribute", AttributeType.Required)
    };

    /// <summary>
    /// Foreign key properties get Bindable(false). Otherwise the TwoWay and OneWay modes give
    /// Bindable(true) with that direction, and mode None writes nothing.
    /// </summary>
    protected virtual void WriteEntityDataPropertyBindableAttribute(EdmPropertyWrapper property) {
      if ((property.AttributesToSuppress & AttributeType.Bindable) > 0) return;

      // no bindable property for FK columns as foreign entity key is a relation property
      if (property.FkNavigationProperty != null) {
        WriteAttribute("Bindable(false)");
      } else if (property.BindableMode == BindableMode.TwoWay) {
        WriteAttribute("Bindable(true, BindingDirection.TwoWay)");
      } else if (property.BindableMode == BindableMode.OneWay) {
        WriteAttribute("Bindable(true, BindingDirection.OneWay)");
      }
    }

    protected virtual void WriteEntityDataPropertyDisplayNameAttribute(EdmPropertyWrapper property) {
      if ((property.AttributesToSuppress & AttributeType.Display) > 0) return;

      // Foreign keys and unbindable properties get AutoGenerateField=false and every other
      // property gets true; in VB the = signs become := when the attribute is written.
      if (property.FkNavigationProperty != null || property.BindableMode == BindableMode.None) {
        WriteAttribute(String.Format("Display(Name=\"{0}\", AutoGenerateField=false)", property.DisplayName));
      } else if (property.BindableMode != BindableMode.None) {
        WriteAttribute(String.Format("Display(Name=\"{0}\", AutoGenerateField=true)", property.DisplayName));
      }
    }

    // right now only a boolean true or false but we do have access to the statement itself and so could create
    // more complex eitable attribute strings as neccessary
    protected virtual void WriteEntityDataPropertyEditableAttribute(EdmPropertyWrapper property) {
      if ((property.AttributesToSuppress & AttributeType.Editable) > 0) return;

      // Editable(true) needs two-way binding and a public setter, while one-way binding or any
      // non-public setter gives Editable(false). A property with binding mode None and a public
      // setter gets neither.
      if (property.BindableMode == BindableMode.TwoWay && property.AccessibilityForSet == AccessType.Public) {
        WriteAttribute("Editable(true)");
      } else if (property.BindableMode == BindableMode.OneWay || property.AccessibilityForSet != AccessType.Public) {
        WriteAttribute("Editable(false)");
      }
    }

    protected virtual void WriteEntityDataPropertyReadOnlyAttribute(EdmPropertyWrapper property) {
      if ((property.AttributesToSuppress & AttributeType.ReadOnly) > 0) return;

      if (property.IsReadOnly) {
        // VB needs the brackets because ReadOnly is a keyword in that language.
        string attString = CodeGenLanguage.IsCSharp ? "ReadOnly(true)" : "[ReadOnly](true)";
        WriteAttribute(attString);
      }
    }

    /// <summary>
    /// Strings are quoted and booleans use the language's literal. DateTime values use the
    /// type-plus-string DefaultValue form, typeof(System.DateTime) followed by the quoted text.
    /// Every other value is written through ToString.
    /// </summary>
    protected virtual void WriteEntityDataPropertyDefaultValueAttribute(EdmPropertyWrapper property) {
      if ((property.AttributesToSuppress & AttributeType.DefaultValue) > 0) return;

      var defValue = property.DefaultValue;
      if (defValue != null) {
        string val;
        if (property.IsStringType) {
          val = Quote(defValue.ToString());
        } else if (defValue.GetType() == typeof(bool)) {
          val = FmtBool((bool)property.DefaultValue);
        } else if (defValue.GetType() == typeof(DateTime)) {
          val = FmtTypeOf("System.DateTime") + "," + Quote(defValue.ToString());
        } else {
          // for FrameworkNumber EdmPropertyWrapper.DefaultValue returns a double that cannot be directly assigned to decimal and similar are not really necessary - EFDAT-11
          val = defValue.ToString();
        }

        WriteAttribute("DefaultValue(" + val + ")");
      }
    }

    protected virtual void WriteEntityDataPropertyDataMemberAttribute(EdmPropertyWrapper property) {
      WriteAttribute("DataMember");
    }

    protected virtual void WriteEntityDataPropertyForeignKeyAttribute(EdmPropertyWrapper property) {
      // Names the navigation property that this foreign key column backs.
      if (property.FkNavigationProperty != null) {
        WriteAttribute(String.Format("IbEm.ForeignKey(\"{0}\")", property.FkNavigationProperty.Name));
      }
    }

    /// <summary>
    /// Writes at most one verifier per property. A string with a finite MaxLength gets
    /// StringLengthVerifier, with IsRequired following nullability; a non-nullable Customer.Name of
    /// length 50 gives MaxValue=50, IsRequired=true and resource name Customer_Name. A string whose
    /// MaxLength is Int32.MaxValue, or a property that is not a string, gets RequiredValueVerifier
    /// only when it is not nullable.
    /// </summary>
    protected virtual void WriteEntityDataPropertyVerificationAttributes(EdmPropertyWrapper property) {
      if ((property.AttributesToSuppress & AttributeType.Required) > 0) return;

      if (property.IsComplexType) { return; }

      var maxLength = property.MaxLength;
      var isNullable = property.IsNullable;

      // Only generates for "Edm.String" since property.MaxLength will be "null" otherwise
      if (property.IsStringType && maxLength.HasValue) {
        if (maxLength != Int32.MaxValue || maxLength == null) {
          if (isNullable) {
            WriteAttribute(String.Format("IbVal.StringLengthVerifier(MaxValue={0}, IsRequired=false, ErrorMessageResourceName=\"{1}\")", maxLength, property.ParentType.Name + "_" + property.Name));
          } else {
            WriteAttribute(String.Format("IbVal.StringLengthVerifier(MaxValue={0}, IsRequired=true, ErrorMessageResourceName=\"{1}\")", maxLength, property.ParentType.Name + "_" + property.Name));
          }
        } else if (!isNullable) {
          WriteAttribute(String.Format("IbVal.RequiredValueVerifier( ErrorMessageResourceName=\"{0}\")", property.ParentType.Name + "_" + property.Name));
        }
      } else if (!isNullable) {
        WriteAttribute(String.Format("IbVal.RequiredValueVerifier( ErrorMessageResourceName=\"{0}\")", property.ParentType.Name + "_" + property.Name));
      }
    }

    /// <summary>
    /// The same decision tree with data annotations: a finite string length gives StringLength,
    /// preceded by Required() when the property is not nullable, and an unlimited string or a
    /// property that is not a string gets Required only when it is not nullable.
    /// </summary>
    protected virtual void WriteEntityDataPropertyDotNetValidationAttributes(EdmPropertyWrapper property) {
      if ((property.AttributesToSuppress & AttributeType.Required) > 0) return;

      if (property.IsComplexType) { return; }

      var maxLength = property.MaxLength;
      var isNullable = property.IsNullable;

      // Only generates for "Edm.String" since property.MaxLength will be "null" otherwise
      if (property.IsStringType && maxLength.HasValue) {
        if (maxLength != Int32.MaxValue || maxLength == null) {
          if (isNullable) {
            WriteAttribute(String.Format("StringLength({0})", maxLength));
          } else {
            WriteAttribute("Required()");
            WriteAttribute(String.Format("StringLength({0})", maxLength));
          }
        } else if (!isNullable) {
          WriteAttribute("Required");
        }
      } else if (!isNullable) {
        WriteAttribute("Required");
      }
    }
    #endregion

    #region Entity Class Write Methods

    protected virtual void WriteEntityClasses(CsdlWrapper csdl) {
      // Every entity and complex type in the model goes through WriteEntityClass, each as its own
      // class block.
      foreach (var entityType in csdl.AllEntityOrComplexTypes) {
        WriteEntityClass(entityType);
      }
    }

    protected virtual void WriteEntityClass(EntityOrComplexTypeWrapper entityOrComplexType) {

      // Marks a class boundary for the file manager before anything belonging to this class is
      // written. Inside the class, members come in a fixed order: PathFor, data properties,
      // navigation properties, the PropertyMetadata class and the EntityPropertyNames class.
      FileManager.StartNewClass();

      WriteRegion(entityOrComplexType.Name + " class", () => {

        WriteEntityDocumentation(entityOrComplexType);

        WriteEntityAttributes(entityOrComplexType);

        var classDef = GetEntityClassDef(entityOrComplexType);
        WriteCodeDef(classDef, () => {
          WriteEntityPathForMethod(entityOrComplexType);
          WriteEntityDataProperties(entityOrComplexType);
          WriteEntityNavigationProperties(entityOrComplexType);
          WriteEntityPropertyDefinitions(entityOrComplexType);
          WriteEntityPropertyNamesInnerClass(entityOrComplexType);

        });
      });
    }

    protected virtual void WriteEntityDocumentation(EntityOrComplexTypeWrapper entityOrComplexType) {
      // Uses the model's documentation when it has a summary, otherwise a default sentence naming
      // the class.
      WriteDocumentation(entityOrComplexType.Documentation, "The auto-generated " + FmtName(entityOrComplexType.Name) + " class.");
    }

    /// <summary>
    /// Entities are serialized as references and get known types, data source key, default entity
    /// set, client permissions and OData attributes. Complex types are serialized by value and get
    /// only the key and their OData attribute. An empty key name becomes Default, as for the
    /// manager.
    /// </summary>
    protected virtual void WriteEntityAttributes(EntityOrComplexTypeWrapper entityOrComplexType) {
      var csdl = entityOrComplexType.Csdl;
      var keyName = csdl.DataSourceKeyName;
      keyName = string.IsNullOrEmpty(keyName) ? "Default" : keyName;

      var entityType = entityOrComplexType as EntityTypeWrapper;
      if (entityType != null) {
        WriteAttribute("DataContract(IsReference=true)");
        WriteEntityKnownTypeAttributes(entityType);
        WriteAttribute("IbEm.DataSourceKeyName(" + SafeQuote(keyName) + ")");
        WriteAttribute("IbEm.DefaultEntitySetName(" + SafeQuote(entityType.DefaultEntitySet.ContainerQualifiedName) + ")");
        WriteEntityAuthorizationAttributes(entityType);
        WriteEntityODataAttributes(entityType);
      } else {
        WriteAttribute("DataContract(IsReference=false)");
        WriteAttribute("IbEm.DataSourceKeyName(" + SafeQuote(keyName) + ")");
        WriteComplexTypeODataAttributes(entityOrComplexType as ComplexTypeWrapper);
      }
    }

    private void WriteEntityAuthorizationAttributes(EntityTypeWrapper entityType) {
      // Default leaves a permission unwritten; any other value writes the flag, for example
      // ClientCanSave(false).
      if (entityType.ClientCanQuery != TriStateBoolean.Default) {
        WriteAttribute("IbEm.ClientCanQuery(" + FmtBool(entityType.ClientCanQuery.AsBoolean().Value) + ")");
      }
      if (entityType.ClientCanSave != TriStateBoolean.Default) {
        WriteAttribute("IbEm.ClientCanSave(" + FmtBool(entityType.ClientCanSave.AsBoolean().Value) + ")");
      }
    }
    /// <summary>
    /// Every class gets a static PathFor method that takes an expression from the class to object
    /// and returns the path string. Derived entity types mark it as an overload, which only VB
    /// renders, as Overloads.
    /// </summary>
    protected virtual void WriteEntityPathForMethod(EntityOrComplexTypeWrapper entityOrComplexType) {
      WriteSummary("Returns the property path for the given expression.");
      WriteXComment("<example>");
      WriteXComment("Usage:");
      WriteXComment("<code>");
      WriteXComment("   var r = Employee.PathFor(e => e.Manager.City); // returns \"Manager.City\"");
      WriteXComment("</code>");
      WriteXComment("</example>");
      var objTypeName = NamingService.FmtPrimitiveTypeName(typeof(object));
      var returnType = FmtGenericTypeName(typeof(Func<>), entityOrComplexType.Name, objTypeName);
      var exprType = FmtGenericTypeName(typeof(Expression<>), returnType);
      var strType = NamingService.FmtPrimitiveTypeName(typeof(String));
      var memberDef = new MethodDef("PathFor", strType, AccessType.Public, new[] { exprType }, new[] { "expr" });
      memberDef.SetStatic(true);
      var entityType = entityOrComplexType as EntityTypeWrapper;
      if (entityType != null) {
        memberDef.SetOverload(entityType.IsDerived);
      }
      WriteCodeDef(memberDef, () => {
        WriteEntityPathForMethodCore(entityOrComplexType);
      });
    }

    protected virtual void WriteEntityPathForMethodCore(EntityOrComplexTypeWrapper entityOrComplexType) {
      // Delegates to IbCore.PropertyPath.For with the class as the generic argument.
      var statement = "return " + FmtGenericMethodName("IbCore.PropertyPath.For", entityOrComplexType.Name) + "(expr)";
      WriteLine(FmtStatement(statement));
    }

    protected virtual void WriteEntityDataProperties(EntityOrComplexTypeWrapper entityOrComplexType) {
      WriteRegion("Properties", () => {
        foreach (var entityDataProperty in entityOrComplexType.DeclaredEdmProperties) {
          WriteEntityDataProperty(entityDataProperty);
        }
      });
    }
    protected virtual void WriteEntityDataProperty(EdmPropertyWrapper property) {
      WriteRegion(FmtName(property.Name) + " property", () => {
        WriteEntityDataPropertyDocumentation(property);

        WriteEntityDataPropertyAttributes(property);
        WriteEntityDataPropertyDefinition(property);
      });
    }

    protected virtual void WriteEntityDataPropertyDocumentation(EdmPropertyWrapper property) {
      // Read-only properties are documented as "Gets the Name." and all others as "Gets or sets
      // the Name."
      var getSet = property.IsReadOnly ? "" : " or sets";
      var defaultMsg = string.Format("Gets{0} the {1}.", getSet, property.Name);
      WriteDocumentation(property.Documentation, defaultMsg);
    }

    /// <summary>
    /// Attribute order matters, because metadata attributes come first so they can suppress the
    /// generated ones. Binding attributes depend on the model's binding setting and validation
    /// attributes on its validation mode, while DefaultValue, DataMember and ForeignKey follow in
    /// every mode.
    /// </summary>
    protected virtual void WriteEntityDataPropertyAttributes(EdmPropertyWrapper property) {
      WriteMetadataAttributes(property);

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

      WriteEntityDataPropertyDefaultValueAttribute(property);
      WriteEntityDataPropertyDataMemberAttribute(property);
      WriteEntityDataPropertyForeignKeyAttribute(property);
    }

    protected virtual void WriteEntityDataPropertyDefinition(EdmPropertyWrapper property) {
      var typeName = FmtPropertyTypeName(property);
      // Declared with the property's overall accessibility and marked read-only when it has no
      // setter; accessor-level accessibility is handled in WriteEntityDataPropertyCore.
      var memberDef = new PropertyDef(FmtName(property.Name), typeName, property.Accessibility).SetReadOnly(property.IsReadOnly);

      WriteCodeDef(memberDef, () => {
        WriteEntityDataPropertyCore(property);
      });
    }

    /// <summary>
    /// Both accessors delegate to the static PropertyMetadata field of the same name. An accessor
    /// whose accessibility equals the property's gets no access text, while a differing one, such
    /// as a protected setter on a public property, gets it. A get accessibility of None leaves the
    /// getter out, and read-only properties get no setter. In C# each accessor fits on one line, as
    /// in get { return PropertyMetadata.Name.GetValue(this); }.
    /// </summary>
    protected virtual void WriteEntityDataPropertyCore(EdmPropertyWrapper property) {

      if (property.AccessibilityForGet != AccessType.None) {
        WriteEntityDataPropertyGetAttributes(property);

        var accessType = (property.Accessibility == property.AccessibilityForGet) ? AccessType.None : property.AccessibilityForGet;
        var frag = new PropertyFragDef(FragType.Get, accessType);
        var statement = CodeGenLanguage.IsCSharp ? "return PropertyMetadata." + FmtName(property.Name) + ".GetValue(this);" : "Return PropertyMetadata." + FmtName(property.Name) + ".GetValue(Me)";
        WriteCodeDef(frag, statement);
      }
      if (!property.IsReadOnly) {
        WriteEntityDataPropertySetAttributes(property);
        var accessType = (property.Accessibility == property.AccessibilityForSet) ? AccessType.None : property.AccessibilityForSet;
        var frag = new PropertyFragDef(FragType.Set, accessType);
        var statement = CodeGenLanguage.IsCSharp ? "PropertyMetadata." + FmtName(property.Name) + ".SetValue(this, value);" : "PropertyMetadata." + FmtName(property.Name) + ".SetValue(Me, value)";
        WriteCodeDef(frag, statement);
      }
    }

    /// <summary>
    /// Empty hook for subclasses that need attributes just before the getter; the setter has a
    /// matching hook below.
    /// </summary>
    protected virtual void WriteEntityDataPropertyGetAttributes(EdmPropertyWrapper property) {
    }

    protected virtual void WriteEntityDataPropertySetAttributes(EdmPropertyWrapper property) {
    }

    #endregion

    #region Navigation Entity Property Methods

    protected virtual void WriteEntityNavigationProperties(EntityOrComplexTypeWrapper baseEntity) {
      var entity = baseEntity as EntityTypeWrapper;
      // Complex types have no navigation properties, so they get no navigation region at all.
      if (entity == null) return;
      WriteRegion("Navigation properties", () => {
        foreach (var entityNavigationProperty in entity.DeclaredNavigationProperties) {
          WriteEntityNavigationProperty(entityNavigationProperty);
        }
      });
    }



    protected virtual void WriteEntityNavigationProperty(NavigationPropertyWrapper navProperty) {

      WriteRegion(navProperty.Name + " property", () => {
        WriteEntityNavigationPropertyDocumentation(navProperty);

        WriteEntityNavigationPropertyAttributes(navProperty);
        WriteEntityNavigationPropertyDefinition(navProperty);
      });
    }

    protected virtual void WriteEntityNavigationPropertyDocumentation(NavigationPropertyWrapper navProperty) {
      // Only a writable scalar navigation is documented as settable; collection navigations are
      // always read-only.
      var getSet = (!navProperty.IsReadOnly && navProperty.IsScalar) ? " or sets" : "";
      var defaultMsg = string.Format("Gets{0} the {1}.", getSet, navProperty.Name);
      WriteDocumentation(navProperty.Documentation, defaultMsg);
    }


    protected virtual void WriteEntityNavigationPropertyAttributes(NavigationPropertyWrapper navProperty) {
      // Same order rule as for data properties: metadata first, then binding attributes when
      // enabled, and DataMember and RelationProperty in every case.
      WriteMetadataAttributes(navProperty);

      if (navProperty.Csdl.ShouldGenerateBindingAttributes) {
        WriteEntityNavigationPropertyBindableAttribute(navProperty);
        WriteEntityNavigationPropertyDisplayNameAttribute(navProperty);
      }

      WriteEntityNavigationPropertyDataMemberAttribute(navProperty);

      WriteEntityNavigationPropertyRelationPropertyAttribute(navProperty);
    }


    protected virtual void WriteEntityNavigationPropertyBindableAttribute(NavigationPropertyWrapper property) {
      if ((property.AttributesToSuppress & AttributeType.Bindable) > 0) return;

      WriteAttribute("Bindable(false)");
    }

    protected virtual void WriteEntityNavigationPropertyDisplayNameAttribute(NavigationPropertyWrapper property) {
      if ((property.AttributesToSuppress & AttributeType.Display) > 0) return;

      WriteAttribute(String.Format("Display(Name=\"{0}\", AutoGenerateField=false)", property.DisplayName));
    }

    protected virtual void WriteEntityNavigationPropertyDataMemberAttribute(NavigationPropertyWrapper navProperty) {
      WriteAttribute("DataMember");
    }

    protected virtual void WriteEntityNavigationPropertyRelationPropertyAttribute(NavigationPropertyWrapper navProperty) {
      // Names the association and uses the association direction's enum name as the
      // IbEm.QueryDirection member.
      var str = String.Format("IbEm.RelationProperty(\"{0}\", IbEm.QueryDirection.{1})", navProperty.AssociationType.Name, navProperty.AssociationDirection);
      WriteAttribute(str);
    }

    protected virtual void WriteEntityNavigationPropertyDefinition(NavigationPropertyWrapper navProperty) {
      // Scalar navigations are typed as the target entity, collection navigations as
      // IbEm.RelatedEntityList of the target, and collections are always declared read-only.
      string typeName = navProperty.IsScalar ? FmtName(navProperty.ToEntityType.Name) : FmtGenericTypeName("IbEm.RelatedEntityList", navProperty.ToEntityType.Name);
      var memberDef = new PropertyDef(navProperty.Name, typeName, navProperty.Accessibility).SetReadOnly(navProperty.IsReadOnly || !navProperty.IsScalar);

      WriteCodeDef(memberDef, () => {
        WriteEntityNavigationPropertyCore(navProperty);
      });
    }

    /// <summary>
    /// Mirrors WriteEntityDataPropertyCore, except that a setter exists only for writable scalar
    /// navigations.
    /// </summary>
    protected virtual void WriteEntityNavigationPropertyCore(NavigationPropertyWrapper navProperty) {
      if (navProperty.AccessibilityForGet != AccessType.None) {
        WriteEntityNavigationPropertyGetAttributes(navProperty);
        var accessType = (navProperty.Accessibility == navProperty.AccessibilityForGet) ? AccessType.None : navProperty.AccessibilityForGet;
        var frag = new PropertyFragDef(FragType.Get, accessType);
        var statement = CodeGenLanguage.IsCSharp ? "return PropertyMetadata." + navProperty.Name + ".GetValue(this);" : "Return PropertyMetadata." + navProperty.Name + ".GetValue(Me)";
        WriteCodeDef(frag, statement);
      }
      if (!navProperty.IsReadOnly && navProperty.IsScalar) {
        WriteEntityNavigationPropertySetAttributes(navProperty);
        var accessType = (navProperty.Accessibility == navProperty.AccessibilityForSet) ? AccessType.None : navProperty.AccessibilityForSet;
        var frag = new PropertyFragDef(FragType.Set, accessType);
        var statement = CodeGenLanguage.IsCSharp ? "PropertyMetadata." + navProperty.Name + ".SetValue(this, value);" : "PropertyMetadata." + navProperty.Name + ".SetValue(Me, value)";
        WriteCodeDef(frag, statement);
      }
    }

    protected virtual void WriteEntityNavigationPropertyGetAttributes(NavigationPropertyWrapper navProperty) {
    }

    protected virtual void WriteEntityNavigationPropertySetAttributes(NavigationPropertyWrapper navProperty) {
    }

    #endregion

    #region Entity Property Definition Methods



    /// <summary>
    /// Writes a nested partial PropertyMetadata class that holds one static field per declared data
    /// and navigation property. For a derived entity it extends the base type's PropertyMetadata
    /// and is marked new, so Employee's version inherits Person.PropertyMetadata; root entities and
    /// complex types get no base.
    /// </summary>
    protected virtual void WriteEntityPropertyDefinitions(EntityOrComplexTypeWrapper entityOrComplexType) {
      String baseName = null;
      var entityType = entityOrComplexType as EntityTypeWrapper;
      if (entityType != null && entityType.BaseType != null) {
        baseName = entityType.BaseType.Name + ".PropertyMetadata";
      }
      WriteRegion("EntityProperty definitions", () => {
        var classDef = new ClassDef("PropertyMetadata", baseName);
        classDef.SetPartial(true).SetNew(!String.IsNullOrEmpty(baseName));

        WriteCodeDef(classDef, () => {
          foreach (var edmProp in entityOrComplexType.DeclaredEdmProperties) {
            WriteDataEntityPropertyDefinition(edmProp);
          }

          if (entityType != null) {
            foreach (var navProp in entityType.DeclaredNavigationProperties) {
              WriteNavigationEntityPropertyDefinition(navProp);
            }
          }
        });
      });
    }

    /// <summary>
    /// Emits a static read-only DataEntityProperty field typed by the owning type and the property
    /// type. Its initializer holds the quoted name, lower-case flags for nullable and key, the
    /// concurrency strategy and a lower-case store-generated flag; lower-case true and false are
    /// valid in both languages. The field is marked new when the property is not declared on the
    /// parent.
    /// </summary>
    protected virtual void WriteDataEntityPropertyDefinition(EdmPropertyWrapper property) {
      WriteSummary("The " + property.Name + " <see cref=\"T:IbEm.DataEntityProperty\"/>.");
      EntityOrComplexTypeWrapper typeWrapper = (EntityOrComplexTypeWrapper)property.Parent;
      string s1 = typeWrapper.Name;
      string s2 = FmtPropertyTypeName(property);
      string new_type_name = FmtGenericTypeName("IbEm.DataEntityProperty", s1, s2);
      var fieldDef = new FieldDef(FmtName(property.Name), new_type_name);
      fieldDef.SetStatic(true).SetReadOnly(true);
      fieldDef.SetNew(!property.IsDeclaredOnParent);

      fieldDef.SetInitialValues(new_type_name,
          new string[] {
        Quote(property.Name),
        property.IsNullable.ToString().ToLower(),
        property.IsPartOfKey.ToString().ToLower(),
        "IbEm.ConcurrencyStrategy." + property.ConcurrencyStrategy,
        property.IsStoreGenerated.ToString().ToLower() }
      );
      WriteCodeDef(fieldDef, (Action)null);
    }

    /// <summary>
    /// Scalar and collection navigations get different generic property types. The initializer
    /// holds the name, a literal true, the association name and the direction, and read-only
    /// collections get one more true at the end.
    /// </summary>
    protected virtual void WriteNavigationEntityPropertyDefinition(NavigationPropertyWrapper navProperty) {
      WriteSummary("The " + navProperty.Name + " <see cref=\"T:IbEm.NavigationEntityProperty\"/>.");
      string parentTypeName = navProperty.ParentEntityType.Name;

      string newTypeName;
      if (navProperty.IsScalar) {
        newTypeName = FmtGenericTypeName("IbEm.NavigationScalarEntityProperty", parentTypeName, navProperty.ToEntityType.Name);
      } else {
        newTypeName = FmtGenericTypeName("IbEm.NavigationListEntityProperty", parentTypeName, navProperty.ToEntityType.Name);
      }
      var fieldDef = new FieldDef(FmtName(navProperty.Name), newTypeName);
      fieldDef.SetStatic(true).SetReadOnly(true);
      fieldDef.SetNew(!navProperty.IsDeclaredOnParent);

      var initValues = new List<String>() {
        Quote(navProperty.Name),
        "true",
        Quote(navProperty.AssociationType.Name),
        "IbEm.QueryDirection." + navProperty.AssociationDirection
      };
      if (!navProperty.IsScalar) {
        if (navProperty.IsCollectionReadOnly)
          initValues.Add(FmtBool(true));
      }

      fieldDef.SetInitialValues(newTypeName, initValues);

      WriteCodeDef(fieldDef, (Action)null);
    }

    /// <summary>
    /// Writes a nested partial class of string constants, one per declared property name, always
    /// extending the base type's EntityPropertyNames and marked new. Root entities extend
    /// IbEm.Entity or the injected base, root complex types extend IbEm.ComplexObject, and other
    /// types extend their base type.
    /// </summary>
    protected virtual void WriteEntityPropertyNamesInnerClass(EntityOrComplexTypeWrapper entityOrComplexType) {
      WriteRegion("EntityPropertyNames", () => {
        var entityType = entityOrComplexType as EntityTypeWrapper;
        string baseTypeName;
        if (entityType != null) {
          baseTypeName = GetEntityBaseTypeName(entityType);
        } else {
          var complexType = (ComplexTypeWrapper)entityOrComplexType;
          if (complexType.BaseType == null) {
            baseTypeName = "IbEm.ComplexObject";
          } else {
            baseTypeName = complexType.BaseType.Name;
          }
        }
        var classDef = new ClassDef("EntityPropertyNames", FmtName(baseTypeName + ".EntityPropertyNames"));
        classDef.SetPartial(true).SetNew(true);

        WriteCodeDef(classDef, () => {
          foreach (var edmProp in entityOrComplexType.DeclaredEdmProperties) {
            WriteEntityPropertyNamesInnerClassCore(edmProp.Name);
          }

          if (entityType != null) {
            foreach (var navProp in entityType.DeclaredNavigationProperties) {
              WriteEntityPropertyNamesInnerClassCore(navProp.Name);
            }
          }
        });
      });
    }

    protected virtual void WriteEntityPropertyNamesInnerClassCore(string propertyName) {
      // For a property Name, C# gets public const String Name = "Name"; and VB gets Public Const
      // Name As String = "Name".
      var s = CodeGenLanguage.IsCSharp ? "public const String {0} = \"{0}\";" : "Public Const {0} As String = \"{0}\"";
      WriteLine(String.Format(s, FmtName(propertyName)));
    }

    #endregion

    #region EntityRelations Generation Methods

    protected virtual void WriteInjectedBaseClass(CsdlWrapper csdl) {
      // Only the primary model writes the injected base class, and only when its name is set and
      // contains no dot; a dotted name produces nothing here. The class is abstract, partial and
      // empty and derives from IbEm.Entity, and root entities use it as their base through
      // GetEntityBaseTypeName.
      if (!csdl.IsPrimaryEdmx) return;

      var injectedBaseTypeName = csdl.InjectedBaseTypeName;
      if (string.IsNullOrEmpty(injectedBaseTypeName) || injectedBaseTypeName.Contains(".")) return;

      FileManager.StartNewClass();

      WriteRegion("Injected base classes", () => {
        WriteAttribute("DataContract(IsReference=true)");
        WriteAttribute("IbEm.DiscoverableType(IbEm.DiscoverableTypeMode.KnownType)");
        var classDef = new ClassDef(injectedBaseTypeName, "IbEm.Entity");
        classDef.SetPartial(true);
        classDef.SetAbstract(true);
        WriteCodeDef(classDef, () => {
        });
      });
    }

    protected virtual void WriteEntityRelationsClass(CsdlWrapper csdl) {
      // Written for every model, but only the primary model adds the GUID attribute with the
      // model's Guid and the template version. The class implements IbEm.IEntityRelations, so VB
      // renders the base with Implements.
      FileManager.StartNewClass();

      WriteRegion("EntityRelations", () => {
        WriteSummary(() => {
          WriteXComment("A generated class that returns the relations between entities in this model.");
        });
        if (csdl.IsPrimaryEdmx) {
          WriteAttribute(String.Format("IbCore.FensaFenGuid(\"{0}\", \"{1}\")", csdl.Guid, FensaFenGuidAttribute.CurrentTemplateVersion));
        }
        var classDef = new ClassDef("EntityRelations", "IbEm.IEntityRelations");
        classDef.BaseTypeIsInterface = true;
        classDef.SetPartial(true);

        WriteCodeDef(classDef, () => {
          // Every model in a namespace contributes to the same partial EntityRelations class, so
          // only the first one writes the static constructor, which a class may declare only once.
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
      WriteLine("");
      WriteXComment("Explicit static constructor ensures static fields are initialized.");
      if (CodeGenLanguage.IsCSharp) {
        WriteLine("static EntityRelations() {}");
      } else {
        WriteLine("Shared Sub New()");
        WriteLine("End Sub");
      }
    }

    /// <summary>
    /// Writes one static EntityRelation field per association, initialized over several lines. The
    /// arguments are typeof the to and from entity types, then the to and from key arrays, then
    /// both multiplicities, both delete modes and the quoted association name. For to property
    /// Order.CustomerId and from property Customer.Id, the arrays read {
    /// Order.PropertyMetadata.CustomerId} and { Customer.PropertyMetadata.Id}.
    /// </summary>
    protected virtual void WriteEntityRelationDefinition(AssociationTypeWrapper assoc) {
      WriteSummary(() => {
        WriteXComment("Represents the relationship between ");
        WriteXComment(String.Format("<see cref=\"{0}\"/> and <see cref=\"{1}\"/>.", assoc.ToEnd.EntityType.Name, assoc.FromEnd.EntityType.Name));
      });
      var fieldDef = new FieldDef(assoc.Name, "IbEm.EntityRelation");
      fieldDef.SetStatic(true);

      var initValues = new List<String>() {
         FmtTypeOf(FmtName(assoc.ToEnd.EntityType.Name)), FmtTypeOf(FmtName(assoc.FromEnd.EntityType.Name))
      };

      // if RelationshipMultiplicity is want Many on EACH side, then skip "IbEm.DataEntityProperty[]," (i.e Temp hack) 
      if (assoc.ReferentialConstraint != null) {
        // The key arrays are left out only when both ends are Many, and also whenever the
        // association has no referential constraint.
        if ((assoc.ToEnd.RelationshipMultiplicity != RelationshipMultiplicity.Many) ||
            (assoc.FromEnd.RelationshipMultiplicity != RelationshipMultiplicity.Many)) {
          var toProps = assoc.ReferentialConstraint.ToProperties;
          var toEntityString = toProps.Select(ep => FmtName(ep.ParentType.Name) + ".PropertyMetadata." + FmtName(ep.Name)).ToAggregateString(", ");
          initValues.Add(" new " + FmtArrayDecl("IbEm.DataEntityProperty") + " { " + toEntityString + "}");
          var fromProps = assoc.ReferentialConstraint.FromProperties;
          var fromEntityString = fromProps.Select(ep => FmtName(ep.ParentType.Name) + ".PropertyMetadata." + FmtName(ep.Name)).ToAggregateString(", ");
          initValues.Add(" new " + FmtArrayDecl("IbEm.DataEntityProperty") + " { " + fromEntityString + "}");
        }
      }
      initValues.Add("IbEm.Multiplicity." + assoc.ToEnd.RelationshipMultiplicity);
      initValues.Add("IbEm.Multiplicity." + assoc.FromEnd.RelationshipMultiplicity);
      initValues.Add("IbEm.OnDeleteMode." + assoc.ToEnd.DeleteBehavior.ToString());
      initValues.Add("IbEm.OnDeleteMode." + assoc.FromEnd.DeleteBehavior.ToString());
      initValues.Add(Quote(assoc.Name));
      fieldDef.SetInitialValues(initValues);
      fieldDef.SetMultiline(true);

      WriteCodeDef(fieldDef, (Action)null);
    }

    #endregion

    #region Developer Class Generation

    /// <summary>
    /// Each entity gets a customizable file named after it, for example Customer.cs, with its own
    /// usings and namespace instead of the standard header. The class declaration matches the
    /// generated one, which is also partial, and its body is left to
    /// WriteDeveloperEntitySuggestedCustomization.
    /// </summary>
    protected virtual void WriteDeveloperEntityClass(EntityTypeWrapper entity) {
      var entityFile = GetEntityShortFileName(entity.Name, CodeGenLanguage);
      FileManager.StartNewFile(entityFile, OMFileType.CustomizableCode);

      WriteUsing("System");
      WriteUsing("System.Linq");
      WriteUsing("IbEm   = FensaFen.EntityModel");
      WriteUsing("FensaFen.Core");
      WriteLine("");

      WriteNamespace(entity.Csdl.CodeGenNamespace, () => {
        WriteComment("The FensaFen DevForce Object Mapping Tool generates this class once ");
        WriteComment("and will not overwrite any changes you make.  You can place your custom ");
        WriteComment("application-specific business logic in this file. Generated: " + DateTime.Now);
        WriteComment("");
        WriteComment("This partial class is the companion to the class regenerated by the ");
        WriteComment("Object Mapping tool whenever the model changes. ");
        var classDef = GetEntityClassDef(entity);
        WriteCodeDef(classDef, () =>  {        
          WriteDeveloperEntitySuggestedCustomization(entity);
        });
      });
    }

    /// <summary>
    /// Loads the embedded IUpdatable source for the current language, replaces the manager-name
    /// placeholder and writes the result inside the model namespace. The output goes to a
    /// non-linked customizable file named after the manager, such as OrdersManager_IUpdatable.cs.
    /// </summary>
    private void WriteODataFiles(CsdlWrapper csdl) {
      FileManager.HeaderAction = null;
      FileManager.FooterAction = null;

      var fileName = (CodeGenLanguage == DotNetLanguage.CSharp) ? "IUpdatable.cs" : "IUpdatable.vb";
      var odata = ReflectionFns.GetEmbeddedFile(Assembly.GetExecutingAssembly(), fileName);
      odata = odata.Replace("$entitymanagername$", csdl.EntityManagerName);

      var baseFileName = string.Format("{0}_IUpdatable", csdl.EntityManagerName);
      var entityFile = GetEntityShortFileName(baseFileName, CodeGenLanguage);
      FileManager.StartNewFile(entityFile, OMFileType.NonLinkedCustomizableCode);

      WriteNamespace(csdl.CodeGenNamespace, () => {
          WriteLine(odata);
      });
    }

    /// <summary>
    /// Entity or base name plus a dot and the language's code file extension.
    /// </summary>
    protected static string GetEntityShortFileName(string entityName, DotNetLanguage language) {
      return entityName + "." + language.CodeFileExtension;
    }

    /// <summary>
    /// Empty hook; subclasses can place starter code for developer classes here.
    /// </summary>
    protected virtual void WriteDeveloperEntitySuggestedCustomization(EntityTypeWrapper entity) {
    }

    #endregion

    #region Write Methods

    /// <summary>
    /// A model summary is written line by line with the documentation prefix, and a long
    /// description, when present, follows inside a LongDescription element.
    /// </summary>
    protected virtual void WriteDocumentation(DocumentationWrapper doc, string defaultMsg) {
      if (String.IsNullOrEmpty(doc.Summary)) {
        WriteSummary(defaultMsg);
      } else {
        WriteSummary(() => { WriteLines(doc.Summary, XCommentPrefix); });
      }
      if (!String.IsNullOrEmpty(doc.LongDescription)) {
        WriteXComment("<LongDescription>");
        WriteLines(doc.LongDescription, XCommentPrefix);
        WriteXComment("</LongDescription>");
      }
    }

    protected virtual void WriteNamespace(string namespaceTxt, Action action) {
      WriteNamespaceHeader(namespaceTxt);
      // The action runs between header and footer, so any indent pushed by the header applies to
      // everything it writes.
      action();
      WriteNamespaceFooter(namespaceTxt);
    }

    /// <summary>
    /// C# always opens a namespace block and indents. VB skips the Namespace line when the
    /// namespace equals DefaultNamespace, and the footer repeats the same test, so PushIndent and
    /// PopIndent stay paired.
    /// </summary>
    protected virtual void WriteNamespaceHeader(string namespaceTxt) {
      if (CodeGenLanguage.IsCSharp) {
        WriteLine("namespace " + namespaceTxt + " { ");
        PushIndent(IndentText);
      } else {
        if (!String.Equals(DefaultNamespace, namespaceTxt)) {
          WriteLine("Namespace " + namespaceTxt);
          PushIndent(IndentText);
        }
      }
    }


    protected virtual void WriteNamespaceFooter(string namespaceTxt) {
      if (CodeGenLanguage.IsCSharp) {
        PopIndent();
        WriteLine("}");
      } else {
        if (!String.Equals(DefaultNamespace, namespaceTxt)) {
          PopIndent();
          WriteLine("End Namespace");
        }
      }
    }

    /// <summary>
    /// Entities use GetEntityBaseTypeName and their own abstract flag, while complex types always
    /// derive from IbEm.ComplexObject and are never abstract. The class is always partial and
    /// carries the type's accessibility.
    /// </summary>
    protected virtual ClassDef GetEntityClassDef(EntityOrComplexTypeWrapper entityOrComplexType) {
      string baseTypeName;
      bool isAbstract;
      var entityType = entityOrComplexType as EntityTypeWrapper;
      if (entityType != null) {
        baseTypeName = GetEntityBaseTypeName(entityType);
        isAbstract = entityType.IsAbstract;
      } else {
        baseTypeName = "IbEm.ComplexObject";
        isAbstract = false;
      }
      var classDef = new ClassDef(FmtName(entityOrComplexType.Name), FmtName(baseTypeName), entityOrComplexType.Accessibility).SetAbstract(isAbstract).SetPartial(true);
      return classDef;
    }



    /// <summary>
    /// A root entity derives from the injected base type when one is named, otherwise from
    /// IbEm.Entity; a derived entity uses its base type's name.
    /// </summary>
    protected static string GetEntityBaseTypeName(EntityTypeWrapper entityType) {
      if (entityType.BaseType == null) {
        var injectedBaseTypeName = entityType.Csdl.InjectedBaseTypeName;
        var baseName = string.IsNullOrEmpty(injectedBaseTypeName) ? "IbEm.Entity" : injectedBaseTypeName;
        return baseName;
      } else {
        return entityType.BaseType.Name;
      }
    }

    /// <summary>
    /// VB region names are quoted and the closing line carries no name, while C# repeats the name
    /// after #endregion. A blank line precedes every region.
    /// </summary>
    protected virtual void WriteRegion(string regionName, Action action) {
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

    /// <summary>
    /// Attributes are written in C# syntax and converted for VB by turning every = into :=, so
    /// Display(Name="X") becomes Display(Name:="X") inside angle brackets followed by a line
    /// continuation. Callers pass false for text that is already in final form.
    /// </summary>
    protected virtual void WriteAttribute(string attribute, bool isInCSharpFormat = true) {
      Write(AttributePrefix);
      if (CodeGenLanguage.IsVB && isInCSharpFormat) {
        attribute = attribute.Replace("=", ":=");
      }
      Write(attribute);
      WriteLine(AttributeSuffix);
    }

    /// <summary>
    /// Single-line summary: a blank line, then the summary tags around the text on one
    /// documentation-comment line.
    /// </summary>
    protected virtual void WriteSummary(string summary) {
      WriteLine("");
      WriteXComment("<summary>" + summary + " </summary>");
    }

    /// <summary>
    /// Multi-line summary: the action writes its own documentation lines between the opening and
    /// closing tags.
    /// </summary>
    protected virtual void WriteSummary(Action action) {
      WriteLine("");
      WriteXComment("<summary>");
      action();
      WriteXComment("</summary>");
    }

    protected virtual void WriteComment(string comment) {
      Write(CommentPrefix);
      WriteLine(comment);
    }

    protected virtual void WriteXComment(string comment) {
      Write(XCommentPrefix);
      WriteLine(comment);
    }


    /// <summary>
    /// Takes a namespace or an alias assignment such as IbEm = followed by a namespace; C# wraps it
    /// in using and a semicolon, VB in Imports.
    /// </summary>
    protected virtual void WriteUsing(string assemblyName) {
      if (CodeGenLanguage.IsCSharp) {
        WriteLine("using " + assemblyName + ";");
      } else {
        WriteLine("Imports " + assemblyName);
      }

    }


    protected void WriteStatement(string s) {
      // Not generalized because variadic uses of WriteLine will not round trip through a virtual WriteLine method.
      if (CodeGenLanguage.IsCSharp) {
        Write(s);
        WriteLine(";");
      } else {
        WriteLine(s);
      }
    }

    /// <summary>
    /// Writes a constructor that passes all of its parameters straight to the base constructor,
    /// preceded by a summary that cites the base constructor by its parameter types. A null
    /// parameterValues means no parameter gets a default.
    /// </summary>
    protected virtual void WriteCtor(AccessType accessType, string name, string baseClassName,
             string[] parameterTypes, string[] parameterNames, string[] parameterValues = null) {
      if (parameterValues == null) {
        parameterValues = parameterNames.Select(p => default(string)).ToArray();
      }
      var accessStr = accessType.ToString(CodeGenLanguage);
      var baseArgs = parameterNames.ToAggregateString(", ");
      var parmTypes = parameterTypes.ToAggregateString(", ");
      var summary = String.Format("See <see cref=\"M:{0}.#ctor({1})\"/>.", baseClassName, parmTypes);
      WriteSummary(summary);
      if (CodeGenLanguage.IsCSharp) {
        var parms = parameterTypes.Zip(parameterNames, (t, n) => t + " " + n);
        // Values are matched to parameters by position, and an empty or null value leaves that
        // parameter without a default. Zip drops parameters beyond the end of the values list, so
        // callers pass one value per parameter.
        string parmDef = parameterValues.Zip(parms, (v, d) => d + ((String.IsNullOrEmpty(v)) ? String.Empty : "=" + v)).ToAggregateString(", ");
        var text = String.Format("{0} {1}({2}) : base({3}) {{}}", accessStr, name, parmDef, baseArgs);
        WriteLine(text);
      } else {
        var parms = parameterTypes.Zip(parameterNames, (t, n) => "ByVal " + n + " As " + t);
        // VB marks defaulted parameters Optional and writes the body as a MyBase.New call on its
        // own indented line.
        string parmDef = parameterValues.Zip(parms, (v, d) => ((String.IsNullOrEmpty(v)) ? String.Empty : "Optional ") + d + ((String.IsNullOrEmpty(v)) ? String.Empty : "=" + v)).ToAggregateString(", ");

        WriteLine(accessStr + " Sub New (" + parmDef + ")");
        using (new Indent(this)) {
          WriteLine("MyBase.New(" + baseArgs + ")");
        }
        WriteLine("End Sub");
      }
    }

    protected virtual void WriteLines(string txt, String prefix) {
      // A backslash followed by n in the text counts as a line break, just like a real newline,
      // and every resulting line gets the prefix. A summary reading first, backslash, n, second
      // therefore becomes the two lines "/// first" and "/// second" in C#.
      string[] lines = (prefix + txt).Replace("\\n", "\n").Replace("\n", "\n" + prefix).Split(new string[] { "\n" }, StringSplitOptions.None);
      lines.ForEach(s => WriteLine(s));
    }

    #endregion

    /// <summary>
    /// C# collapses the whole definition onto one line: the declaration lines joined by spaces, the
    /// body text and the closing text, as in get { return x; }. VB falls back to the multi-line
    /// overload with the text as the only body line.
    /// </summary>
    protected virtual void WriteCodeDef(ICodeDef def, string s) {
      if (CodeGenLanguage.IsCSharp) {
        var decl = def.ToDecl(CodeGenLanguage);
        var endDecl = def.ToEndDecl(CodeGenLanguage);
        endDecl = string.IsNullOrEmpty(endDecl) ? "" : endDecl;
        WriteLine(decl.ToAggregateString(" ") + " " + s + " " + endDecl);
      } else {
        WriteCodeDef(def, () => WriteLine(s));
      }
    }

    /// <summary>
    /// Writes the first declaration line, then, inside one extra indent level, any further
    /// declaration lines (such as a VB Inherits line or FieldDef's argument lines) and the body.
    /// The closing line follows at the original indent unless the definition has none, as with
    /// fields.
    /// </summary>
    protected virtual void WriteCodeDef(ICodeDef def, Action bodyAction) {
      var decl = def.ToDecl(CodeGenLanguage);
      WriteLine(decl.First());
      using (new Indent(this)) {
        decl.Skip(1).ForEach(s => WriteLine(s));
        if (bodyAction != null) {
          bodyAction();
        }
      }
      var endDecl = def.ToEndDecl(CodeGenLanguage);
      if (!String.IsNullOrEmpty(endDecl)) {
        WriteLine(endDecl);
      }
    }

    /// <summary>
    /// Chooses between getter and setter rendering in PropertyFragDef.
    /// </summary>
    public enum FragType {
      Get, Set
    }
  }
}
