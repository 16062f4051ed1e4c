using System;
using System.Collections;
using System.IO;
using Org.BouncyCastle.Bcpg.OpenPgp;
using SharpPrivacy.OpenPGP;
using SharpPrivacy.OpenPGP.Messages;
using SharpPrivacy.OpenPGP.Signature;
using SharpPrivacy.OpenPGP.SignaturePackets;
using ldapKeyFinder;

namespace SharpPrivacy
{
	/// <summary>
	/// The public key rings of the ring file, one TransportablePublicKey each.
	/// </summary>
	public class PublicKeyRing
	{
		private string _fileName;
		private ArrayList _publicKeys = new ArrayList();

		/// <summary>
		/// A missing file gives an empty ring; Save creates it.
		/// </summary>
		public PublicKeyRing(string fileName)
		{
			_fileName = fileName;
			if (File.Exists(fileName))
			{
				using (Stream input = File.OpenRead(fileName))
				{
					foreach (PgpPublicKeyRing ring in new PgpPublicKeyRingBundle(PgpUtilities.GetDecoderStream(input)).GetKeyRings())
						_publicKeys.Add(new TransportablePublicKey(ring));
				}
			}
		}

		public ArrayList PublicKeys
		{
			get { return _publicKeys; }
		}

		/// <summary>
		/// Keys whose primary key id ends in id (8 or 16 hex digits, 0x optional), or one of whose
		/// user ids contains id, in any case.
		/// </summary>
		public ArrayList FindPublicKeysByID(string id)
		{
			ArrayList found = new ArrayList();
			foreach (TransportablePublicKey key in _publicKeys)
			{
				if (SharpPrivacyLibrary.MatchesID(id, key.Ring.GetPublicKey()))
					found.Add(key);
			}
			return found;
		}

		/// <summary>
		/// The key whose primary key, or with searchSubkeys also a subkey, has keyID; null when
		/// the ring holds none.
		/// </summary>
		public TransportablePublicKey Find(ulong keyID, bool searchSubkeys)
		{
			foreach (TransportablePublicKey key in _publicKeys)
			{
				PgpPublicKey found = key.Ring.GetPublicKey((long) keyID);
				if (found != null && (searchSubkeys || found.IsMasterKey))
					return key;
			}
			return null;
		}

		/// <summary>
		/// A primary key or subkey that carries a revocation signature.
		/// </summary>
		public bool isRevoked(ulong keyID)
		{
			return Find(keyID, true).Ring.GetPublicKey((long) keyID).IsRevoked();
		}

		/// <summary>
		/// Whether signerKeyID revoked its certification of userID on key keyID.
		/// </summary>
		public bool isRevoked(ulong keyID, string userID, ulong signerKeyID)
		{
			foreach (PgpSignature sig in Find(keyID, false).Ring.GetPublicKey().GetSignaturesForId(userID))
			{
				if (sig.SignatureType == PgpSignature.CertificationRevocation && sig.KeyId == (long) signerKeyID)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Checks every user id certification whose signer is in the ring and every subkey
		/// binding. Returns the SignaturePacket of each bad certification, the CertifiedUserID of
		/// each user id without a valid self-certification and the CertifiedPublicSubkey of each
		/// subkey without a valid binding.
		/// </summary>
		public ArrayList verifySignatures(ulong keyID)
		{
			ArrayList invalid = new ArrayList();
			TransportablePublicKey key = Find(keyID, false);
			PgpPublicKey master = key.Ring.GetPublicKey();
			foreach (CertifiedUserID cUid in key.Certifications)
			{
				cUid.CertificationValidityStatus = ValidityStatus.Invalid;
				foreach (SignaturePacket sp in cUid.Certificates)
				{
					TransportablePublicKey signer = Find(sp.KeyID, true);
					if (signer == null)
						continue;
					sp.Signature.InitVerify(signer.Ring.GetPublicKey((long) sp.KeyID));
					sp.SignatureStatus = sp.Signature.VerifyCertification(cUid.UserID.UserID, master)
						? SignatureStatusTypes.Valid : SignatureStatusTypes.Invalid;
					if (sp.SignatureStatus == SignatureStatusTypes.Invalid)
						invalid.Add(sp);
					else if (sp.KeyID == keyID)
						cUid.CertificationValidityStatus = ValidityStatus.Valid;
				}
				if (cUid.CertificationValidityStatus == ValidityStatus.Invalid)
					invalid.Add(cUid);
			}
			foreach (CertifiedPublicSubkey subkey in key.SubKeys)
			{
				SignaturePacket binding = subkey.KeyBindingSignature;
				if (binding != null)
				{
					binding.Signature.InitVerify(master);
					binding.SignatureStatus = binding.Signature.VerifyCertification(master, subkey.Subkey.Key)
						? SignatureStatusTypes.Valid : SignatureStatusTypes.Invalid;
				}
				if (binding == null || binding.SignatureStatus == SignatureStatusTypes.Invalid)
					invalid.Add(subkey);
			}
			return invalid;
		}

		/// <summary>
		/// "KEYID   user id" of each key on the LDAP key server one of whose user ids contains
		/// userID.
		/// </summary>
		public ArrayList FindRemotePublicKeysByUserID(string userID)
		{
			KeyFinder finder = new KeyFinder(SharpPrivacyLibrary.LdapKeyServer, SharpPrivacyLibrary.LdapPort,
				"(pgpUserID=*" + userID + "*)", new string[] { "pgpKeyID", "pgpUserID" });
			return new ArrayList(finder.getKeys());
		}

		/// <summary>
		/// The ASCII-armoured key with that key id on the LDAP key server.
		/// </summary>
		public string FindRemotePublicKeyByKeyID(string keyID)
		{
			KeyFinder finder = new KeyFinder(SharpPrivacyLibrary.LdapKeyServer, SharpPrivacyLibrary.LdapPort,
				"(|(pgpKeyID=" + keyID + ")(pgpCertID=" + keyID + "))", new string[] { "pgpKey" });
			if (finder.getKeys().Length == 0)
				throw new Exception("Key " + keyID + " not found on the key server");
			return finder.getKeys()[0];
		}

		public void Save()
		{
			Save(_fileName, _publicKeys);
		}

		public void Save(string fileName, ulong keyID)
		{
			Save(fileName, new ArrayList(new object[] { Find(keyID, false) }));
		}

		private static void Save(string fileName, ArrayList keys)
		{
			MemoryStream rings = new MemoryStream();
			foreach (TransportablePublicKey key in keys)
				key.Ring.Encode(rings);
			SharpPrivacyLibrary.SaveArmored(fileName, rings.ToArray());
		}

		internal void Add(PgpPublicKeyRing ring)
		{
			_publicKeys.Add(new TransportablePublicKey(ring));
		}

		/// <summary>
		/// Puts key, changed, in place of the key with the same id.
		/// </summary>
		internal void Update(PgpPublicKey key)
		{
			TransportablePublicKey owner = Find((ulong) key.KeyId, true);
			owner.Ring = PgpPublicKeyRing.InsertPublicKey(owner.Ring, key);
		}
	}
}
