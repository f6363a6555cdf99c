using System;
using System.Data;
using System.Data.OleDb;
using System.Transactions;
using FensaFen.Util;

namespace FensaFen.Persistence
{
	/// <summary>
	/// Represents the settings to use for transaction.
	/// </summary>
	[Serializable]
	public class TransactionSettings
	{
		#region Internal Fields

		/// <summary>
		/// Predefined normal serializable transaction level.
		/// </summary>
		internal static TransactionSettings Default = new TransactionSettings(UseDTCOption.UseConfigurationSetting);

		/// <summary>
		/// Predefined transaction level for serializable transactions that do not use DTC.
		/// </summary>
		internal static TransactionSettings DefaultWithoutDTC = new TransactionSettings(UseDTCOption.False);

		/// <summary>
		/// Predefined transaction level for serializable transactions that use DTC.
		/// </summary>
		internal static TransactionSettings DefaultWithDTC = new TransactionSettings(UseDTCOption.True);

		#endregion
		#region Private Fields

		private readonly UseDTCOption mUseDTCOption;
		private readonly System.Transactions.IsolationLevel mIsolationLevel;
		private readonly TimeSpan mTimeout;

		#endregion
		#region Properties

		/// <summary>
		/// Gets a value indicating whether the transaction uses a DTC transaction, based on default states and
		/// app.config setting.
		/// </summary>
		public bool UseDTC
		{
			get
			{
				// True forces DTC, False forbids it, and any other option defers to the
				// configuration's UseDTC. Whenever the result is DTC, reading this property
				// requires the DTC authorization right.
				bool useDTC = mUseDTCOption != UseDTCOption.False &&
				              (mUseDTCOption == UseDTCOption.True || FensaFenConfig.Instance.UseDTC);

				// Ensure permission.
				if (useDTC)
				{
					// Primary check.
					AuthHelper.Instance.FailIfNotAuthorized(AuthorizationRight.DTC);
				}

				return useDTC;
			}
		}

		/// <summary>
		/// Gets the <see cref="UseDTCOption"/> for the transaction.
		/// </summary>
		public UseDTCOption UseDTCOption => mUseDTCOption;

		/// <summary>
		/// Gets the <see cref="System.Transactions.IsolationLevel"/> for the transaction.
		/// </summary>
		public System.Transactions.IsolationLevel IsolationLevel => mIsolationLevel;

		/// <summary>
		/// Gets the timeout for the transaction.
		/// </summary>
		public TimeSpan Timeout => mTimeout;

		#endregion
		#region Constructor / Factory

		/// <summary>
		/// Initializes a <see cref="TransactionSettings"/> instance.
		/// </summary>
		/// <param name="pUseDTC">State of DTC usage for this transaction.</param>
		public TransactionSettings(UseDTCOption pUseDTC)
		{
			mUseDTCOption = pUseDTC;
			// Without DTC, isolation is Unspecified and the timeout is zero. Otherwise it is
			// Serializable with a one-minute (60 second) timeout.
			if (mUseDTCOption == UseDTCOption.False)
			{
				mIsolationLevel = System.Transactions.IsolationLevel.Unspecified;
				mTimeout = TimeSpan.Zero;
			}
			else
			{
				mIsolationLevel = System.Transactions.IsolationLevel.Serializable;
				mTimeout = new TimeSpan(0, 1, 0);
			}
		}

		/// <summary>
		/// Initializes a <see cref="TransactionSettings"/> instance.
		/// </summary>
		/// <param name="pUseDTC">State of DTC usage for this transaction.</param>
		/// <param name="pIsolationLevel"><see cref="System.Transactions.IsolationLevel"/> for this transaction.</param>
		/// <param name="pTimeout">Timeout for this transaction, Timeout.Infinity implies no timeout.</param>
		public TransactionSettings(UseDTCOption pUseDTC, System.Transactions.IsolationLevel pIsolationLevel, TimeSpan pTimeout)
		{
			mUseDTCOption = pUseDTC;
			mIsolationLevel = pIsolationLevel;
			mTimeout = pTimeout;
		}
		#endregion
		#region Public Methods

		/// <summary>
		/// Creates a <see cref="System.Transactions.TransactionOptions"/> object matching the current 
		/// <see cref="TransactionSettings"/> instance.
		/// </summary>
		/// <returns>A <see cref="System.Transactions.TransactionOptions"/> object.</returns>
		public System.Transactions.TransactionOptions ToTransactionOptions()
		{
			// Only isolation level and timeout carry over; TransactionOptions has no DTC setting.
			return new System.Transactions.TransactionOptions {IsolationLevel = IsolationLevel, Timeout = Timeout};
		}

		/// <summary>
		/// Overrides the <c>Object.Equals(Object)</c> method.
		/// </summary>
		/// <param name="pObject">The second object.</param>
		/// <returns><c>True</c> if the two objects are equal, <c>false</c> otherwise.</returns>
		public override bool Equals(object pObject)
		{
			if (pObject == null)
			{
				return false;
			}

			TransactionSettings settings = pObject as TransactionSettings;
			if (settings == null)
			{
				return false;
			}
			// All three fields must match. The UseDTC property is not read, so comparing settings
			// never triggers the authorization check.
			return settings.mUseDTCOption.Equals(mUseDTCOption)
					&& settings.mIsolationLevel.Equals(mIsolationLevel)
					&& settings.mTimeout.Equals(mTimeout);
		}

		/// <summary>
		/// Overrides the <c>Object.GetHashCode()</c> method.
		/// </summary>
		public override int GetHashCode()
		{
			// Uses the same three fields as Equals, so equal settings hash alike.
			return (int)mUseDTCOption ^ IsolationLevel.GetHashCode() ^ Timeout.GetHashCode();
		}

		#endregion
	}
}
