using System;
using FensaFen.Core;

namespace FensaFen.EntityModel
{
  /// <summary>
  /// Provides the FensaFen configuration information from the web.config to the DataService startup.
  /// </summary>
  public class ServiceStartupEventArgs : EventArgs
  {
    private FensaFenConfig _fensaFenConfig;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="config">The associate FensaFen configuration file.</param>
    public ServiceStartupEventArgs(FensaFenConfig config)
    {
      // Stored as given. EntityService passes FensaFenConfig.Instance, so every handler receives
      // that same configuration object.
      _fensaFenConfig = config;
    }
    /// <summary>
    /// Provides the FensaFen configuration information from the web.config or app.config to the DataService.
    /// </summary>
    public FensaFenConfig FensaFenConfig
    {
      get { return _fensaFenConfig; }
    }
  }
}
