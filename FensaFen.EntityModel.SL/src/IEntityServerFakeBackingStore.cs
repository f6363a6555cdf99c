/*
 * Declares the contract for a named store that stands in for a server data source. It can be
 * cleared, removed, snapshotted as an EntityCacheState, saved to a file or stream, and restored
 * from a file, a stream or a snapshot. Every operation except Remove has an asynchronous twin that
 * returns an InvokeServerMethodOperation and takes an optional completion callback.
 */
using System;
using System.IO;

namespace FensaFen.EntityModel {
  public interface IEntityServerFakeBackingStore {
    String CompositionContextName { get; }
    
    void Clear();
    void Remove();
    EntityCacheState GetEntityCacheState();
    void Save(String fileName);
    void Save(Stream stream, Boolean useBinaryFormat = true);
    /// <summary>
    /// The defaults are shouldReplace true and OverwriteChanges, so a Restore given only a source
    /// asks for full replacement that overwrites local changes.
    /// </summary>
    void Restore(String fileName,
      Boolean shouldReplace = true, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges);
    void Restore(Stream stream,
      Boolean shouldReplace = true, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges, Boolean useBinaryFormat = true);
    void Restore(EntityCacheState entityCacheState,
      Boolean shouldReplace = true, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges);

    /// <summary>
    /// The callback may be left null; the returned operation can be kept to follow the call
    /// instead.
    /// </summary>
    InvokeServerMethodOperation ClearAsync(Action<InvokeServerMethodOperation> onCompletedAction = null);
    InvokeServerMethodOperation GetEntityCacheStateAsync(Action<InvokeServerMethodOperation> onCompletedAction = null);
    InvokeServerMethodOperation SaveAsync(String fileName, Action<InvokeServerMethodOperation> onCompletedAction = null);
    InvokeServerMethodOperation SaveAsync(Stream stream, Boolean useBinaryFormat = true, Action<InvokeServerMethodOperation> onCompletedAction = null);
    InvokeServerMethodOperation RestoreAsync(String fileName, Boolean shouldReplace = true, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges,
      Action<InvokeServerMethodOperation> onCompletedAction = null);
    InvokeServerMethodOperation RestoreAsync(Stream stream, Boolean shouldReplace = true, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges, Boolean useBinaryFormat = true,
      Action<InvokeServerMethodOperation> onCompletedAction = null);
    InvokeServerMethodOperation RestoreAsync(EntityCacheState entityCacheState, Boolean shouldReplace = true, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges,
      Action<InvokeServerMethodOperation> onCompletedAction = null);
  }
}
