using System;
using System.Collections.Generic;
namespace FensaFen.Persistence
{
	/// <summary>
	/// Result returned by a PersistenceManager.SaveChanges method.
	/// </summary>
	[Serializable]
	public class SaveResult
	{
		/// <summary>
		/// May be null, as in the predefined NoOperation and Cancelled results; null counts as no
		/// errors.
		/// </summary>
		private IList<Entity> mEntitiesWithErrors;
		/// <summary>
		/// Any exception type can be stored. The public Exception property returns it only when it
		/// is a PersistenceManagerSaveException and returns null otherwise, while Ok still reports
		/// failure.
		/// </summary>
		private Exception mException;
		private SaveOperation mOperation;

		/// <summary>
		/// List of Entities with validation or concurrency errors.
		/// </summary>
		public IList<Entity> EntitiesWithErrors => mEntitiesWithErrors;

		/// <summary>
		/// The exception if any, null otherwise. 
		/// Set only if <see cref="SaveOption.KeepChangesOnFailure">KeepChangesOnFailure</see> does not apply.
		/// </summary>
		internal Exception InternalException
		{
			get => mException;
			set => mException = value;
		}

		/// <summary>
		/// The exception if any. 
		/// Set only if <see cref="SaveOption.KeepChangesOnFailure">KeepChangesOnFailure</see> does not apply.
		/// </summary>
		public PersistenceManagerSaveException Exception => mException as PersistenceManagerSaveException;

		/// <summary>
		/// SaveOperation that generated this SaveResult.
		/// </summary>
		public SaveOperation SaveOperation => mOperation;

		/// <summary>
		/// True if save operation was successful, false otherwise.
		/// </summary>
		public bool Ok
		{
			// Cancellation, a non-empty error list or a stored exception each make the result
			// fail. A NoOperation result with nothing else set counts as Ok.
			get
			{
				// Check if cancelled.
				if (mOperation == SaveOperation.Cancelled)
				{
					return false;
				}

				// Check for entities with errors.
				if (mEntitiesWithErrors != null && mEntitiesWithErrors.Count > 0)
				{
					return false;
				}

				// Check for a save exception.
				if (mException != null)
				{
					return false;
				}

				return true;
			}
		}

		/// <summary>
		/// True if save operation was cancelled, false otherwise.
		/// </summary>
		public bool WasCancelled => mOperation == SaveOperation.Cancelled;

		/// <summary>
		/// Initializes a <see cref="SaveResult"/> object.
		/// </summary>
		/// <param name="pEntitiesWithErrors">Entities that had errors.</param>
		/// <param name="pException">The exception.</param>
		public SaveResult(IList<Entity> pEntitiesWithErrors, Exception pException)
		{
			mEntitiesWithErrors = pEntitiesWithErrors;
			mException = pException;
			// The two-argument form always records a Normal operation.
			mOperation = SaveOperation.Normal;
		}

		/// <summary>
		/// Initializes a <see cref="SaveResult"/> object.
		/// </summary>
		/// <param name="pEntitiesWithErrors">Entities that had errors.</param>
		/// <param name="pException">The exception.</param>
		/// <param name="pOperation">The result for that operation.</param>
		public SaveResult(IList<Entity> pEntitiesWithErrors, Exception pException, SaveOperation pOperation)
		{
			mEntitiesWithErrors = pEntitiesWithErrors;
			mException = pException;
			mOperation = pOperation;
		}

		/// <summary>
		/// Predefined SaveResult object for when a save operation did nothing.
		/// </summary>
		public static SaveResult NoOperation = new SaveResult(null, null, SaveOperation.NoOperation);

		/// <summary>
		/// Predefined SaveResult object for when a save operation was cancelled.
		/// </summary>
		public static SaveResult Cancelled = new SaveResult(null, null, SaveOperation.Cancelled);

		/// <summary>
		/// Returns a string representation of the result.
		/// </summary>
		public override string ToString()
		{
			if (Ok)
			{
				return "Ok - " + SaveOperation.ToString();
			}
			// The message is appended only when an exception is stored, so a failure caused only
			// by cancellation or entity errors shows just the operation.
			string error = mException == null ? "" : " Error: " + mException.Message;
			return "Failed - " + SaveOperation.ToString() + error;
		}
	}
}
