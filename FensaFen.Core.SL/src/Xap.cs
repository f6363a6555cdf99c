using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows;
using System.Windows.Resources;
using System.Xml.Linq;

namespace FensaFen.Core {
  public abstract class Xap {
    /// <summary>
    /// Provides access to the collection of all assemblies contained within 
    /// the Xap file. 
    /// </summary>
    public AssemblyPartCollection Parts { get; protected set; }
    /// <summary>
    /// Indicates whether the assemblies contained within the Xap have been 
    /// loaded. When true, they are available as Assembly instances via the 
    /// Assemblies properties.
    /// </summary>
    public bool IsLoaded { get; protected set; }

    /// <summary>
    /// Provides access to all assemblies contained within the Xap, loading
    /// them on first access.
    /// </summary>
    public ReadOnlyCollection<Assembly> Assemblies {
      get {
        // Loads lazily on first access; a Xap with no parts always returns the empty list without
        // loading.
        if (Parts.Count > 0 && _assemblyList.Count == 0) 
          LoadAssemblies();
        return _assemblyList;
      }
    }

    /// <summary>
    /// Loads a specific assembly specific by name.
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public Assembly LoadAssembly(string name) {
      var srcName = name;
      // Appends ".dll" unless present, then matches the part source ignoring case, so "Foo" and
      // "foo.DLL" both find Foo.dll.
      if (!srcName.ToLower().EndsWith(".dll")) {
        srcName += ".dll";
      }
      var part = Parts.FirstOrDefault(p => string.Compare(p.Source, srcName, StringComparison.OrdinalIgnoreCase) == 0);
      if (part != null) {
        return LoadPart(part);
      }
      return null;
    }

    public object GetInstanceFromXap( string fqTypeName) {
      var type = GetTypeFromXap(fqTypeName);
      return Activator.CreateInstance(type);
    }

    public Type GetTypeFromXap( string fqTypeName) {
      string aName = null;
      string typeName = null;
      // Accepts "Type, Assembly", or a dotted name whose first segment is taken as the assembly,
      // e.g. "Acme.Models.Order" loads assembly Acme.
      var arr = fqTypeName.Split(',');
      if (arr.Count() == 2) {
        typeName = arr[0].Trim();
        aName = arr[1].Trim();
      } else {
        arr = fqTypeName.Split('.');
        if (arr.Count() > 1) {
          aName = arr[0];
          typeName = fqTypeName;
        }
      }
      if (aName == null) {
        throw new ArgumentException("Parameter should contain a fully-qualified type name", "fqTypeName");
      }
      var asm = LoadAssembly(aName);
      if (asm == null) {
        throw new ArgumentException(string.Format("Assembly {0} not found", aName));
      }
      // Returns null if the assembly lacks the type; GetInstanceFromXap then fails in
      // Activator.CreateInstance.
      return asm.GetType(typeName);
    }

    /// <summary>
    /// Loads an AssemblyPart into an instance of said AssemblyPart.
    /// </summary>
    /// <param name="part"></param>
    /// <returns></returns>
    protected abstract Assembly LoadPart(AssemblyPart part);


    private void LoadAssemblies() {
      var list = new List<Assembly>();
      foreach (var part in Parts) {
        list.Add(LoadPart(part));
      }
      _assemblyList = list.AsReadOnly();
    }

    private ReadOnlyCollection<Assembly> _assemblyList = new List<Assembly>().AsReadOnly();
  }
  /// <summary>
  /// Represents the currently executing Xap.
  /// </summary>
  public class CurrentXap : Xap {

    public CurrentXap() {
      // The running package is already in memory, so it counts as loaded from construction.
      Parts = Deployment.Current.Parts;
      IsLoaded = true;
    }

    /// <summary>
    /// Loads an AssemblyPart into an instance of said AssemblyPart.
    /// </summary>
    /// <param name="part"></param>
    /// <returns></returns>
    protected override Assembly LoadPart(AssemblyPart part) {
      var streamResource = Application.GetResourceStream(new Uri(part.Source, UriKind.Relative));
      using (var stream = streamResource.Stream) {
        return part.Load(stream);
      }
    }
  }
  /// <summary>
  /// Represents a Xap not currently running. Can be loaded from
  /// a Uri or from a istream.
  /// </summary>
  public class DynamicXap : Xap {

    public DynamicXap(Uri uri) {
      Initialize();
      LoadFromUri(uri);
    }

    public DynamicXap(Stream xapStream) {
      Initialize();
      LoadFromStream(xapStream);
    }

    /// <summary>
    /// A handler added after loading runs immediately and is not stored, so it never runs twice.
    /// </summary>
    public event EventHandler Loaded {
      // if already loaded when event subscription occurs, invoke event directly
      add {
        if (IsLoaded) {
          value(this, EventArgs.Empty);
        } else {
          this._loaded += value;
        }
      }
      remove {
        _loaded -= value;
      }
    }

    /// <summary>
    /// Initializes a new Xap instance; called by constructors.
    /// </summary>
    private void Initialize() {
      IsLoaded = false;
      Parts = new AssemblyPartCollection();
    }

    private void LoadFromUri(Uri uri) {
      var wc = new WebClient();
      // The completion handler runs later, so a failure cannot reach the constructor's caller; it
      // goes to the Loaded subscribers instead.
      wc.OpenReadCompleted += (o, e) => {
        if (e.Cancelled) return;
        if (e.Error != null) {
          OnLoaded(new FensaFenException("Error loading DynamicXap: " + e.Error.Message, e.Error));
          return;
        }
        LoadFromStream(e.Result);
      };
      wc.OpenReadAsync(uri);
    }

    private void LoadFromStream(Stream xapStream) {
      // Unpack the list of AssemblyParts (Parts) from the XAP manifest.
      var manifestXml = string.Empty;
      try {
        // The manifest is read from the package stream itself; any failure, including a missing
        // AppManifest.xaml, is rethrown as FensaFenException.
        manifestXml = new StreamReader(Application.GetResourceStream(new StreamResourceInfo(xapStream, null), new Uri("AppManifest.xaml", UriKind.Relative)).Stream).ReadToEnd();
      } catch (Exception e) {
        throw new FensaFenException("AppManifest not found in XAP: " + e.Message, e);
      }
      var root = XDocument.Parse(manifestXml).Root;
      // Parse the XML for <AssemblyPart> elements
      var assemblyParts = root.Elements().Elements().Where(e => e.Name.LocalName == "AssemblyPart");
      foreach (var ae in assemblyParts) {
        var source = ae.Attribute("Source").Value;
        var asmPart = new AssemblyPart { Source = source };
        Parts.Add(asmPart);
      }
      // Save the XAP Stream for the LoadAssembly method
      _assemblyStreamInfo = new StreamResourceInfo(xapStream, "application/binary");

      OnLoaded();
    }



    private void OnLoaded(Exception error = null) {
      this.IsLoaded = error == null;
      EventHandler evt = this._loaded;
      if (evt != null) {
        evt(this, error == null ? EventArgs.Empty : new DynamicXapLoadedEventArgs(error));
      }
    }

    /// <summary>
    /// Loads an AssemblyPart into an instance of said AssemblyPart.
    /// </summary>
    /// <param name="part"></param>
    /// <returns></returns>
    protected override Assembly LoadPart(AssemblyPart part) {
      var streamResource = Application.GetResourceStream(_assemblyStreamInfo, new Uri(part.Source, UriKind.Relative));
      using (var stream = streamResource.Stream) {
        return part.Load(stream);
      }
    }

    private StreamResourceInfo _assemblyStreamInfo;
    private event EventHandler _loaded;
  }
}
