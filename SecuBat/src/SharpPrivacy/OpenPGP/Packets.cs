using System;
using System.Collections;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg.Sig;
using SharpPrivacy.OpenPGP.Signature;

namespace SharpPrivacy.OpenPGP
{
	/// <summary>
	/// OpenPGP signature types (RFC 4880, 5.2.1) that the key report names.
	/// </summary>
	public enum SignatureTypes
	{
		GenericKeyCertification = 0x10,
		PersonalKeyCertification = 0x11,
		CasualKeyCertification = 0x12,
		PositiveKeyCertification = 0x13
	}

	/// <summary>
	/// OpenPGP signature subpacket types (RFC 4880, 5.2.3.1) that the key report names.
	/// </summary>
	public enum SignatureSubPacketTypes
	{
		TrustSignature = 5
	}

	public class UserIDPacket
	{
		private string _userID;

		public UserIDPacket(string userID)
		{
			_userID = userID;
		}

		public string UserID
		{
			get { return _userID; }
		}
	}

	public class PublicKeyPacket
	{
		internal PgpPublicKey Key;

		public PublicKeyPacket(PgpPublicKey key)
		{
			Key = key;
		}

		public ulong KeyID
		{
			get { return (ulong) Key.KeyId; }
		}
	}

	public class SecretKeyPacket
	{
		private PublicKeyPacket _publicKey;

		public SecretKeyPacket(PgpSecretKey key)
		{
			_publicKey = new PublicKeyPacket(key.PublicKey);
		}

		public PublicKeyPacket PublicKey
		{
			get { return _publicKey; }
		}
	}

	public class SignaturePacket
	{
		internal PgpSignature Signature;
		/// <summary>
		/// A key expiration subpacket counts from the creation of the key it binds.
		/// </summary>
		internal DateTime KeyCreationTime;
		private SignatureStatusTypes _signatureStatus = SignatureStatusTypes.Not_Verified;

		public SignaturePacket(PgpSignature signature)
		{
			Signature = signature;
			KeyCreationTime = signature.CreationTime;
		}

		public SignatureTypes SignatureType
		{
			get { return (SignatureTypes) Signature.SignatureType; }
		}

		public ulong KeyID
		{
			get { return (ulong) Signature.KeyId; }
		}

		public ArrayList HashedSubPackets
		{
			get { return SubPackets(Signature.GetHashedSubPackets()); }
		}

		public ArrayList UnhashedSubPackets
		{
			get { return SubPackets(Signature.GetUnhashedSubPackets()); }
		}

		/// <summary>
		/// Not_Verified until the ring's verifySignatures checks the signature.
		/// </summary>
		public SignatureStatusTypes SignatureStatus
		{
			get { return _signatureStatus; }
			set { _signatureStatus = value; }
		}

		/// <summary>
		/// The key expiration, else the signature expiration; throws "never" when it has neither.
		/// </summary>
		public DateTime FindExpirationTime()
		{
			PgpSignatureSubpacketVector hashed = Signature.GetHashedSubPackets();
			long seconds = hashed.GetKeyExpirationTime();
			DateTime from = KeyCreationTime;
			if (seconds == 0)
			{
				seconds = hashed.GetSignatureExpirationTime();
				from = Signature.CreationTime;
			}
			if (seconds == 0)
				throw new Exception("never");
			return from.AddSeconds(seconds).ToLocalTime();
		}

		private static ArrayList SubPackets(PgpSignatureSubpacketVector vector)
		{
			ArrayList list = new ArrayList();
			if (vector != null)
			{
				foreach (SignatureSubpacket subpacket in vector.ToArray())
					list.Add(new SignatureSubPacket(subpacket));
			}
			return list;
		}
	}

	public class SignatureSubPacket
	{
		private SignatureSubpacket _subpacket;

		public SignatureSubPacket(SignatureSubpacket subpacket)
		{
			_subpacket = subpacket;
		}

		public SignatureSubPacketTypes Type
		{
			get { return (SignatureSubPacketTypes) _subpacket.SubpacketType; }
		}

		public int TrustLevel
		{
			get { return ((TrustSignature) _subpacket).Depth; }
		}

		public int TrustAmount
		{
			get { return ((TrustSignature) _subpacket).TrustAmount; }
		}
	}
}

namespace SharpPrivacy.OpenPGP.Signature
{
	public enum SignatureStatusTypes
	{
		Not_Verified,
		Valid,
		Invalid
	}
}

namespace SharpPrivacy.OpenPGP.SignaturePackets
{
	/// <summary>
	/// A user id is Invalid when no valid self-certification binds it to its key.
	/// </summary>
	public enum ValidityStatus
	{
		Not_Verified,
		Valid,
		Invalid
	}
}
