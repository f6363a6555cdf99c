using FensaFen.Portable.Interfaces;
using System;
using System.Globalization;
using System.Reflection;
using System.Threading;

namespace FensaFen.Core.PlatformServices {
  /// <summary>
  /// Desktop .NET environment: most flags are constants, and only web and design-time detection
  /// inspect the running process.
  /// </summary>
  internal class AppEnvironment : IAppEnvironment {
    private bool? _designTimeExecution;

    /// <summary>
    /// Whether this is a .Net application.
    /// </summary>
    public bool IsNetApplication {
      get { return true; }
    }

    /// <summary>
    /// The platform's version i.e. .NET, Silverlight version, Zune version, etc.
    /// </summary>
    public string PlatformVersion {
      get { return Environment.Version.ToString(); }
    }

    /// <summary>
    /// Whether the current platform defaults to FIPS compliance when using
    /// an algorithm that has an option.
    /// </summary>
    public bool IsFipsCompliantDefault {
      // Constant true, so while this environment is current the parameterless crypto and hash
      // overloads take their FIPS branches.
      get { return true; }
    }

    /// <summary>
    /// Whether the application is a phone application.
    /// </summary>
    public bool IsPhoneApplication {
      get {
        return false;
      }
    }

    /// <summary>
    /// Whether the application is a Silverlight application. Extended Silverlight 
    /// features and security restrictions apply.<para />
    /// The Silverlight Runtime provides significant security restrictions on the
    /// child Sandboxed application, i.e. you application, not the shell.
    /// </summary>
    public bool IsSilverlightApplication {
      get {
        return false;
      }
    }

    /// <summary>
    /// Whether the application is a web-based application.
    /// </summary>
    public bool IsWebApplication {
      get {
        // Based only on the config file name, compared case-insensitively, e.g.
        // "C:\site\Web.config" counts as web and "app.config" does not.
        return FensaFenConfig.ConfigFileName.EndsWith("web.config", StringComparison.OrdinalIgnoreCase);
      }
    }

    /// <summary>
    /// Whether the application is a Windows Store application.
    /// </summary>
    public bool IsWindowsStoreApplication {
      get {
        return false;
      }
    }

    /// <summary>
    /// Whether the application is an Android application.
    /// </summary>
    public bool IsAndroidApplication {
      get {
        return false;
      }
    }

    /// <summary>
    /// Whether the platform supports synchronous operations.
    /// </summary>
    public bool SupportsSync {
      get {
        return true;
      }
    }

    /// <summary>
    /// Whether the application is executing within the Visual Studio IDE, i.e. via a design time contsruct such as
    /// the XAML Editors WYSIWYG window, Silverlight property drop-down values, etc.
    /// </summary>
    /// <remarks>
    /// This property is intended to be set by an advanced developer that has scenarios that determining whether this
    /// property was incorrectly determined by default.<para />
    /// Thread Safety: NO
    /// </remarks>
    public bool DesignTimeExecution {
      get {
        // Detected once and cached; there is no locking, so concurrent first reads may each run
        // the detection.
        if (!_designTimeExecution.HasValue) {
          // ********* ADVANCED ********* //
          // Do not change / override unless you really know it it to be false.
          // Your app crashes in VS if this is incorrect.
          // ********* ADVANCED ********* //
          Func<bool> varDT = () => {
            var appBase =
              AppDomain.CurrentDomain.BaseDirectory.ToLower(CultureInfo.InvariantCulture).Replace('/', '\\');
            var lastChar = appBase[appBase.Length - 1];
            if (lastChar == '\\') {
              // Drops one trailing separator, e.g. "c:\vs\common7\ide\" becomes
              // "c:\vs\common7\ide", so EndsWith sees the folder name last.
              appBase = appBase.Substring(0, appBase.Length - 1);
            }
            if (appBase.EndsWith("\\common7\\ide")) {
              // Visual Studio.
              return true;
            }
            // Contains rather than EndsWith, so any directory below the blend folder also counts.
            if (appBase.Contains("\\microsoft expression\\blend")) {
              // Expression Blend v3 and greater.
              return true;
            }
            return false;
          };
          _designTimeExecution = varDT();
        }
        return _designTimeExecution.Value;
      }
      // A set value replaces any cached result, and detection is never run afterwards.
      set { _designTimeExecution = value; }
    }

    /// <summary>
    /// See <see cref="Assembly.GetEntryAssembly" /># for details.
    /// </summary>
    /// <returns>The entry assembly.</returns>
    public Assembly GetEntryAssembly() {
      return Assembly.GetEntryAssembly();
    }

    /// <summary>
    /// Gets the unique identifier of the current managed thread.
    /// </summary>
    /// <returns>
    /// An integer that represents the unique identifier of this managed thread. This
    /// managed thread id is guaranteed to be unique with respect to all other currently
    /// existing managed threads.
    /// </returns>
    public int GetCurrentThreadId() {
      return Thread.CurrentThread.ManagedThreadId;
    }

    public string  AssemblySuffix {
      get { return string.Empty; }
    }
  }
}
