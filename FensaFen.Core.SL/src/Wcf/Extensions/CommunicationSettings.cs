using Ionic.Zlib;
namespace FensaFen.Core.Wcf.Extensions {
  /// <summary>
  /// Holds the compression level; Default supplies a shared instance.
  /// </summary>
  public class CommunicationSettings {

    public static CommunicationSettings Default {
      get { lock (_default) { return _default; } }
      // Assigning null installs a fresh instance using CompressionLevel.Default, so Default never
      // returns null.
      set { lock (_default) { _default = value ?? new CommunicationSettings(); } }
    }

    private static CommunicationSettings _default = new CommunicationSettings();

    /// <summary>
    /// Construct a new <see cref="CommunicationSettings"/> instance.
    /// </summary>
    public CommunicationSettings() : this(CompressionLevel.Default) { }

    /// <summary>
    /// Construct a new <see cref="CommunicationSettings"/> instance with the specified <see cref="CompressionLevel"/>.
    /// </summary>
    /// <param name="compressionLevel">The compression level to use</param>
    public CommunicationSettings(CompressionLevel compressionLevel) {
      this.CompressionLevel = compressionLevel;
    }

    public CompressionLevel CompressionLevel { get; set; }

  }


}
