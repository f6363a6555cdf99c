using System;
using FensaFen.Core.Composition;

namespace FensaFen.Portable.Interfaces {
  /// <summary>
  /// A container that tells when its parts have been recomposed.
  /// </summary>
  public interface IRecomposableContainer {
    event EventHandler<RecomposedEventArgs> Recomposed;
  }
}
