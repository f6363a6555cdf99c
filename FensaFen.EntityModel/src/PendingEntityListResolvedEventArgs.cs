using System;

namespace FensaFen.EntityModel {
  /// <summary>
  /// Event args for when pending entity list have been resolved.
  /// </summary>
  /// <typeparam name="T">The entity type of the list.</typeparam>
  public class PendingEntityListResolvedEventArgs<T> : EventArgs where T : class {
    /// <summary>
    /// Initializes a new instance of the <see cref="PendingEntityListResolvedEventArgs&lt;T&gt;"/> class.
    /// </summary>
    /// <param name="resolvedEntities">The resolved entities.</param>
    public PendingEntityListResolvedEventArgs(RelatedEntityList<T> resolvedEntities) {
      // The list is stored as given, without a copy or null check, so handlers see the same
      // instance the resolver passed in.
      ResolvedEntities = resolvedEntities;
    }

    /// <summary>
    /// Gets the resolved entities.
    /// </summary>
    public RelatedEntityList<T> ResolvedEntities { get; private set; }
  }
}
