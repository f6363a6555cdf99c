/*
 * Controls an entity store tied to a composition context name. It can be cleared, removed,
 * captured as an EntityCacheState, saved to a file or stream, and restored from a file, a stream
 * or an EntityCacheState. Every operation except Remove has an Async counterpart. Each Async
 * counterpart returns an InvokeServerMethodOperation and takes an optional completion callback.
 */
using System;
using System.IO;

namespace FensaFen.EntityModel {
	public interface IEntityServerFakeBackingStore {
		string CompositionContextName { get; }
		void Clear();
		void Remove();
		EntityCacheState GetEntityCacheState();
		void Save(string fileName);
		/// <summary>
		/// Stream overloads of Save and Restore default useBinaryFormat to true.
		/// </summary>
		void Save(Stream stream, bool useBinaryFormat = true);
		/// <summary>
		/// Restore overloads default shouldReplace to true and mergeStrategy to
		/// MergeStrategy.OverwriteChanges.
		/// </summary>
		void Restore(string fileName, bool shouldReplace = true, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges);
		void Restore(Stream stream, bool shouldReplace = true, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges, bool useBinaryFormat = true);
		void Restore(EntityCacheState entityCacheState, bool shouldReplace = true, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges);
    /// <summary>
    /// In each Async method, onCompletedAction is the last parameter and defaults to null.
    /// </summary>
    InvokeServerMethodOperation ClearAsync(Action<InvokeServerMethodOperation> onCompletedAction = null);
    InvokeServerMethodOperation GetEntityCacheStateAsync(Action<InvokeServerMethodOperation> onCompletedAction = null);
    InvokeServerMethodOperation SaveAsync(string fileName, Action<InvokeServerMethodOperation> onCompletedAction = null);
    InvokeServerMethodOperation SaveAsync(Stream stream, bool useBinaryFormat = true, Action<InvokeServerMethodOperation> onCompletedAction = null);
    InvokeServerMethodOperation RestoreAsync(string fileName, bool shouldReplace = true, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges, Action<InvokeServerMethodOperation> onCompletedAction = null);
    InvokeServerMethodOperation RestoreAsync(Stream stream, bool shouldReplace = true, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges, bool useBinaryFormat = true, Action<InvokeServerMethodOperation> onCompletedAction = null);
    InvokeServerMethodOperation RestoreAsync(EntityCacheState entityCacheState, bool shouldReplace = true, MergeStrategy mergeStrategy = MergeStrategy.OverwriteChanges, Action<InvokeServerMethodOperation> onCompletedAction = null);
    }
}
