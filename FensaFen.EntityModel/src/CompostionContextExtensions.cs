/*
 * Returns the shared fake backing store for a composition context, or null when the context is not
 * fake, picking a local or remote store by name.
 */
using FensaFen.Core;
using FensaFen.Core.Composition;
using System;

namespace FensaFen.EntityModel {
  public static class CompostionContextExtensions {
    public static IEntityServerFakeBackingStore GetFakeBackingStore(this CompositionContext compositionContext, Boolean? isRemote = null) {

      // The ?? operator binds looser than ||, so an explicit isRemote wins; when it is null, the
      // store is remote if running under Silverlight or if the client settings are distributed.
      var remote = isRemote ?? FensaFenConfig.IsSilverlight || FensaFenConfig.Instance.ObjectServer.ClientSettings.IsDistributed;
      if (!compositionContext.IsFake) return null;

      return !remote
        ? EntityServerFakeBackingStore.Local.GetInstance(compositionContext.Name)
        : EntityServerFakeBackingStore.Remote.GetInstance(compositionContext.Name);
    }
  }
}
