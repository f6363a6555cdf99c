using System;
using FensaFen.Core.Composition;

namespace FensaFen.EntityModel {

  /// <summary>
  /// Extension methods for <see cref="CompositionContext"/>.
  /// </summary>
  public static class CompostionContextExtensions {

    /// <summary>
    /// Returns the fake backing store for a fake composition context, or null if the context is not fake.
    /// </summary>
    /// <param name="compositionContext">The composition context.</param>
    /// <param name="isRemote">Only the remote fake backing store is available in Silverlight.</param>
    /// <returns>IEntityServerFakeBackingStore.</returns>
    public static IEntityServerFakeBackingStore GetFakeBackingStore(this CompositionContext compositionContext, bool? isRemote = null) {
      // An explicit false throws even for a non-fake context; null and true are both accepted.
      if (isRemote.HasValue && !isRemote.Value) {
        throw new Exception("Only the 'Remote' fake backing store is available in Silverlight.");
      }
      // A real, non-fake context has no fake store, so null is returned.
      if (!compositionContext.IsFake) return null;
      return EntityServerFakeBackingStore.Remote.GetInstance(compositionContext.Name);
    }
  }
}
