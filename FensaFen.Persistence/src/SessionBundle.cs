using System;
using System.IO;
using FensaFen.Util;
using System.Security.Cryptography;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace FensaFen.Persistence
{
	/// <summary>
	/// A class for containing the session id of a PM session.
	/// </summary>
	/// <remarks>
	/// You should not have to use this class for typical multi-tier development.
	/// Use this class only if you are looking for a more direct way to manage
	/// a PersistenceManager session, for example on a server.
	/// </remarks>
	/// <example>This example shows how to recreate a PersistenceManager using a SessionBundle:
	/// <code>
	/// // On the server, create a SessionBundle and serialize to byte array
	/// SessionBundle bundle = new SessionBundle(...);
	/// byte[] bytes = bundle.ToBytes();
	/// 
	/// // On client, deserialize from byte array and pass to the 
	/// // PersistenceManager constructor.
	/// SessionBundle bundle = SessionBundle.FromBytes(bytes);
	/// PersistenceManager pm = new PersistenceManager(null, bundle);
	/// </code>
	/// </example>
	[Serializable]
	public class SessionBundle
	{
		#region Private fields
		private Guid mSessionId; // this is serialized
		/// <summary>
		/// No member of this class reads or writes this field; it remains part of the serialized
		/// field set.
		/// </summary>
		Guid mSubscriberCompanyId; //legacy: here for serialization
		private string mEncryptedCredential;   // this is serialized
		#endregion

		#region Properties

		/// <summary>
		/// A Guid which uniquely identifies the session to Envios SessionManagment
		/// </summary>
		public Guid SessionId
		{
			get { return mSessionId; }
		}

		/// <summary>
		/// The userId/soleProprietorId
		/// </summary>
		public Guid UserId { get; internal set; }

		/// <summary>
		/// Whether the session is for an authenticated user.
		/// </summary>
		public bool IsAuthenticated
		{
			// Guid.Empty means anonymous, so a bundle from the parameterless constructor is never
			// authenticated.
			get { return this.UserId != Guid.Empty; }
		}

		/// <summary>
		/// The encrypted user credentials.
		/// </summary>
		public string EncryptedCredential
		{
			get { return mEncryptedCredential; }
		}

		#endregion Properties

		#region Constructors

		/// <summary>
		/// Create a SessionBundle to be passed to a PersistenceManager constructor.
		/// </summary>
		/// <remarks>
		/// Only required when designing multi-threaded client applications and wanting to use the same
		/// authenticated session from two or more PersistenceManagers.
		/// Please note that the second and any following PMs should always be constructed using this constructor
		/// </remarks>
		public SessionBundle()
		{
		}

		/// <summary>
		/// Create a SessionBundle to be passed to a PersistenceManager constructor.
		/// </summary>
		/// <param name="pSessionKey">In SimpleSecurity, the session ID that was passed back to the client
		/// when the session was established.</param>
		/// <param name="pUserId">The authenticated user ID, if any.</param>
		public SessionBundle(Guid pSessionKey, Guid pUserId)
		{
			mSessionId = pSessionKey;
			this.UserId = pUserId;
			mEncryptedCredential = null;
		}

		#endregion Constructors

		#region Public methods

		/// <summary>
		/// Not used
		/// </summary>
		/// <param name="pCredential"></param>
		/// <param name="pEncryptionKey"></param>
		public void Encrypt(ILoginCredential pCredential, string pEncryptionKey)
		{
			// A null credential leaves any earlier encrypted value unchanged.
			if (pCredential != null)
			{
				// Exactly 30 characters for each part regardless of length of string.
				string creds = pCredential.UserName.PadRight(30, ' ') + 
				               pCredential.Password.PadRight(30, ' ') + 
				               pCredential.Domain.PadRight(30, ' ');
				// Each part is padded to at least 30 characters, so the plaintext is at least 90
				// characters. For example, "ann" becomes "ann" followed by 27 spaces. Decrypt
				// relies on the offsets 0, 30 and 60.
				mEncryptedCredential = CryptoFns.SimpleDESEncrypt(creds, pEncryptionKey);
			}
		}

		/// <summary>
		/// Not used
		/// </summary>
		/// <param name="pEncryptionKey"></param>
		/// <returns></returns>
		public LoginCredential Decrypt(string pEncryptionKey)
		{
			// Meaningful only after Encrypt has set a credential with the same key.
			string unencryptedCreds = CryptoFns.SimpleDESDecrypt(mEncryptedCredential, pEncryptionKey);

			// Exactly 30 characters for each part.  Need to remove any leading/trailing whitespace padding.
			string userName = unencryptedCreds.Substring(0, 30).TrimEnd(new char[] { });
			// An empty trim array makes TrimEnd strip trailing whitespace, which removes the
			// padding along with any trailing spaces in the real value.
			string password = unencryptedCreds.Substring(30, 30).TrimEnd(new char[] { });
			string domain = unencryptedCreds.Substring(60, 30).TrimEnd(new char[] { });
			
			return new LoginCredential(userName, password, domain);
		}

		/// <summary>
		/// Convert SessionBundle to byte array
		/// </summary>
		/// <param name="pCompress"></param>
		public Byte[] ToBytes(Boolean pCompress)
		{
			IFormatter formatter = new BinaryFormatter();
			Byte[] bytes;
			using (var source = new MemoryStream())
			{
				formatter.Serialize(source, this);
				// The flag is not recorded in the bytes, so FromBytes must be called with the same
				// value for pDecompress.
				if (pCompress)
				{
					// The cast requires Compression.Compress to return a MemoryStream; any other
					// stream type throws InvalidCastException.
					using (MemoryStream target = (MemoryStream)Compression.Compress(source))
					{
						bytes = target.ToArray();
					}
				}
				else
				{
					bytes = source.ToArray();
				}
			}
			return bytes;
		}

		/// <summary>
		/// Hydrates serialized SessionBundle from byte array
		/// </summary>
		/// <param name="pBytes"></param>
		/// <param name="pDecompress"></param>
		public static SessionBundle FromBytes(Byte[] pBytes, Boolean pDecompress)
		{
			// The binder admits only SessionBundle and Guid. Adding a field of any other type to
			// this class would make every FromBytes call throw.
			IFormatter formatter = new BinaryFormatter { Binder = new SessionBundleBinder() };
			SessionBundle pmBundle;
			using (var source = new MemoryStream(pBytes))
			{
				if (pDecompress)
				{
					using (MemoryStream decompressedStream = (MemoryStream) Compression.Decompress(source))
					{
						pmBundle = (SessionBundle) formatter.Deserialize(decompressedStream);
					}
				}
				else
				{
					pmBundle = (SessionBundle)formatter.Deserialize(source);
				}
			}
			return pmBundle;
		}

		#endregion Public methods

		#region Fields
		private static SessionBundle msNullSessionBundle = new SessionBundle();

		#endregion

		/// <summary>
		/// Restricts deserialization to the types a session bundle is made of.
		/// </summary>
		private sealed class SessionBundleBinder : SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				// The assembly name is ignored; only the full type name is compared.
				if (typeName == typeof(SessionBundle).FullName)
				{
					return typeof(SessionBundle);
				}
				if (typeName == typeof(Guid).FullName)
				{
					return typeof(Guid);
				}
				throw new SerializationException("Unexpected type in session bundle: " + typeName);
			}
		}
	}
}
