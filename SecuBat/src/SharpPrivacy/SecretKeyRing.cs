using System;
using System.Collections;
using System.IO;
using Org.BouncyCastle.Bcpg.OpenPgp;
using SharpPrivacy.OpenPGP.Messages;

namespace SharpPrivacy
{
	/// <summary>
	/// The secret key rings of the ring file, one TransportableSecretKey each.
	/// </summary>
	public class SecretKeyRing
	{
		private string _fileName;
		private ArrayList _secretKeys = new ArrayList();

		/// <summary>
		/// A missing file gives an empty ring; Save creates it.
		/// </summary>
		public SecretKeyRing(string fileName)
		{
			_fileName = fileName;
			if (File.Exists(fileName))
			{
				using (Stream input = File.OpenRead(fileName))
				{
					foreach (PgpSecretKeyRing ring in new PgpSecretKeyRingBundle(PgpUtilities.GetDecoderStream(input)).GetKeyRings())
						_secretKeys.Add(new TransportableSecretKey(ring));
				}
			}
		}

		public ArrayList SecretKeys
		{
			get { return _secretKeys; }
		}

		/// <summary>
		/// Matches as PublicKeyRing.FindPublicKeysByID does.
		/// </summary>
		public ArrayList FindSecretKeysByID(string id)
		{
			ArrayList found = new ArrayList();
			foreach (TransportableSecretKey key in _secretKeys)
			{
				if (SharpPrivacyLibrary.MatchesID(id, key.Ring.GetPublicKey()))
					found.Add(key);
			}
			return found;
		}

		/// <summary>
		/// The key whose primary key or a subkey has keyID; null when the ring holds none.
		/// </summary>
		public TransportableSecretKey Find(ulong keyID)
		{
			foreach (TransportableSecretKey key in _secretKeys)
			{
				if (key.Ring.GetSecretKey((long) keyID) != null)
					return key;
			}
			return null;
		}

		public void Save()
		{
			Save(_fileName, _secretKeys);
		}

		public void Save(string fileName, ulong keyID)
		{
			Save(fileName, new ArrayList(new object[] { Find(keyID) }));
		}

		private static void Save(string fileName, ArrayList keys)
		{
			MemoryStream rings = new MemoryStream();
			foreach (TransportableSecretKey key in keys)
				key.Ring.Encode(rings);
			SharpPrivacyLibrary.SaveArmored(fileName, rings.ToArray());
		}

		internal void Add(PgpSecretKeyRing ring)
		{
			_secretKeys.Add(new TransportableSecretKey(ring));
		}
	}
}
