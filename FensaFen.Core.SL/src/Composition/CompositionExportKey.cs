/*
 * Holds the metadata key under which exports mark themselves fake or real.
 */
using System.ComponentModel.Composition;

namespace FensaFen.Core.Composition {
  internal class CompositionExportKey {
    public CompositionExportKey() {
    }

    public static string IsFake = "IsFake";

  }
}
