/*
 * Wraps Bouncy Castle key rings in the views the rest of the library reads: public keys with their
 * user ids, certifications and subkeys, and secret keys with their user ids. Each view keeps its
 * ring in the internal Ring field, which PublicKeyRing.Update and SharpPrivacyLibrary replace with
 * an updated ring after adding certifications or subkeys. CertifiedUserID and
 * CertifiedPublicSubkey copy their signatures when built, and verifySignatures writes its results
 * into their status fields.
 */
using System;
using System.Collections;
using Org.BouncyCastle.Bcpg.OpenPgp;
using SharpPrivacy.OpenPGP.SignaturePackets;

namespace SharpPrivacy.OpenPGP.Messages
{
	/// <summary>
	/// A public key ring: primary key, user ids with their certifications, subkeys. The views are
	/// built from Ring on every call, so they show the ring's latest state.
	/// </summary>
	public class TransportablePublicKey
	{
		/// <summary>
		/// Writable so an updated ring can be swapped in; every property then reads the new ring
		/// without a new wrapper.
		/// </summary>
		internal PgpPublicKeyRing Ring;

		public TransportablePublicKey(PgpPublicKeyRing ring)
		{
			Ring = ring;
		}

		public PublicKeyPacket PrimaryKey
		{
			get { return new PublicKeyPacket(Ring.GetPublicKey()); }
		}

		/// <summary>
		/// The user id with the newest self-certification that carries the primary flag; the
		/// first user id when none does.
		/// </summary>
		public string PrimaryUserID
		{
			get
			{
				PgpPublicKey key = Ring.GetPublicKey();
				string first = null;
				string primary = null;
				DateTime newest = DateTime.MinValue;
				foreach (string userID in key.GetUserIds())
				{
					if (first == null) first = userID;
					foreach (PgpSignature sig in key.GetSignaturesForId(userID))
					{
						// Only the key's own signatures count, so a primary flag set by another
						// signer is ignored. With >=, a later signature of equal time wins; with
						// flagged self-certifications at t1 < t2, the user id of t2 is returned.
						if (sig.KeyId == key.KeyId && sig.GetHashedSubPackets().IsPrimaryUserId() && sig.CreationTime >= newest)
						{
							primary = userID;
							newest = sig.CreationTime;
						}
					}
				}
				return primary != null ? primary : first;
			}
		}

		/// <summary>
		/// Throws "never" for a key without expiration.
		/// </summary>
		public DateTime KeyExpirationTime
		{
			get
			{
				PgpPublicKey key = Ring.GetPublicKey();
				long seconds = key.GetValidSeconds();
				// Zero valid seconds means no expiration. A key created at 10:00 UTC with 3600
				// seconds gives 11:00 UTC, returned in local time.
				if (seconds == 0)
					throw new Exception("never");
				return key.CreationTime.AddSeconds(seconds).ToLocalTime();
			}
		}

		public ArrayList Certifications
		{
			get
			{
				// New CertifiedUserID objects each call, so their validity status starts as
				// Not_Verified every time.
				ArrayList list = new ArrayList();
				PgpPublicKey key = Ring.GetPublicKey();
				foreach (string userID in key.GetUserIds())
					list.Add(new CertifiedUserID(key, userID));
				return list;
			}
		}

		public ArrayList SubKeys
		{
			get
			{
				ArrayList list = new ArrayList();
				foreach (PgpPublicKey key in Ring.GetPublicKeys())
				{
					// Skips the primary key, leaving only subkeys.
					if (!key.IsMasterKey)
						list.Add(new CertifiedPublicSubkey(key));
				}
				return list;
			}
		}
	}

	public class TransportableSecretKey
	{
		internal PgpSecretKeyRing Ring;

		public TransportableSecretKey(PgpSecretKeyRing ring)
		{
			Ring = ring;
		}

		public SecretKeyPacket PrimaryKey
		{
			get { return new SecretKeyPacket(Ring.GetSecretKey()); }
		}

		public ArrayList UserIDs
		{
			get
			{
				ArrayList list = new ArrayList();
				// The user ids come from the public part of the primary secret key.
				foreach (string userID in Ring.GetPublicKey().GetUserIds())
					list.Add(new UserIDPacket(userID));
				return list;
			}
		}
	}

	public class CertifiedUserID
	{
		private UserIDPacket _userID;
		private ArrayList _certificates = new ArrayList();
		private ValidityStatus _certificationValidityStatus = ValidityStatus.Not_Verified;

		public CertifiedUserID(PgpPublicKey key, string userID)
		{
			_userID = new UserIDPacket(userID);
			foreach (PgpSignature sig in key.GetSignaturesForId(userID))
				_certificates.Add(new SignaturePacket(sig));
		}

		public UserIDPacket UserID
		{
			get { return _userID; }
		}

		public ArrayList Certificates
		{
			get { return _certificates; }
		}

		public ValidityStatus CertificationValidityStatus
		{
			get { return _certificationValidityStatus; }
			set { _certificationValidityStatus = value; }
		}
	}

	public class CertifiedPublicSubkey
	{
		private PublicKeyPacket _subkey;
		private SignaturePacket _keyBindingSignature;

		/// <summary>
		/// The binding signature is the newest subkey binding; null when the subkey has none.
		/// </summary>
		public CertifiedPublicSubkey(PgpPublicKey subkey)
		{
			_subkey = new PublicKeyPacket(subkey);
			foreach (PgpSignature sig in subkey.GetSignaturesOfType(PgpSignature.SubkeyBinding))
			{
				if (_keyBindingSignature == null || sig.CreationTime >= _keyBindingSignature.Signature.CreationTime)
				{
					_keyBindingSignature = new SignaturePacket(sig);
					// Makes FindExpirationTime count a key expiration from the subkey's creation,
					// not the signature's.
					_keyBindingSignature.KeyCreationTime = subkey.CreationTime;
				}
			}
		}

		public PublicKeyPacket Subkey
		{
			get { return _subkey; }
		}

		public SignaturePacket KeyBindingSignature
		{
			get { return _keyBindingSignature; }
		}
	}
}
