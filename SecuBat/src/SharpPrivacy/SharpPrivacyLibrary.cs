using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Text;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Bcpg.Sig;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO;
using SharpPrivacy.OpenPGP.Messages;

namespace SharpPrivacy
{
	/// <summary>
	/// The library's one instance: the public and secret rings of the files named by the
	/// PublicKeyRing and SecretKeyRing settings of the app config, the LDAP key server of the
	/// LdapKeyServer and LdapPort settings, key management, and encryption and signing.
	/// </summary>
	public class SharpPrivacyLibrary
	{
		private static SharpPrivacyLibrary _instance;
		private static readonly SecureRandom Random = new SecureRandom();

		private PublicKeyRing _publicRing;
		private SecretKeyRing _secretRing;

		private SharpPrivacyLibrary()
		{
			_publicRing = new PublicKeyRing(ConfigurationSettings.AppSettings["PublicKeyRing"]);
			_secretRing = new SecretKeyRing(ConfigurationSettings.AppSettings["SecretKeyRing"]);
		}

		public static SharpPrivacyLibrary Instance
		{
			get
			{
				lock (typeof(SharpPrivacyLibrary))
				{
					if (_instance == null)
						_instance = new SharpPrivacyLibrary();
					return _instance;
				}
			}
		}

		public static string LdapKeyServer
		{
			get { return ConfigurationSettings.AppSettings["LdapKeyServer"]; }
		}

		public static int LdapPort
		{
			get { return Int32.Parse(ConfigurationSettings.AppSettings["LdapPort"]); }
		}

		public PublicKeyRing PublicRing
		{
			get { return _publicRing; }
		}

		public SecretKeyRing SecretRing
		{
			get { return _secretRing; }
		}

		#region Key management

		/// <summary>
		/// keyType is the OpenPGP public key algorithm; 1 (RSA) gives an RSA signing primary key
		/// and an RSA encryption subkey of keySize bits, both expiring at expirationTime and
		/// protected by passphrase. The user id is "userID (notation) &lt;email&gt;". The
		/// revocable flags go into the Revocable subpacket of the key's and the subkey's
		/// self-signatures.
		/// </summary>
		public void GenerateKey(int keySize, string passphrase, string userID, string email, string notation,
			DateTime expirationTime, int keyType, bool isRevocableKey, bool isRevocableSubkey)
		{
			if (keyType != (int) PublicKeyAlgorithmTag.RsaGeneral)
				throw new Exception("Key type " + keyType + " is not supported; use 1 (RSA)");
			PgpKeyRingGenerator generator = new PgpKeyRingGenerator(PgpSignature.PositiveCertification,
				NewRsaKeyPair(keySize), FormatUserID(userID, email, notation), SymmetricKeyAlgorithmTag.Aes256,
				HashAlgorithmTag.Sha256, passphrase.ToCharArray(), true,
				KeySubpackets(KeyFlags.CertifyOther | KeyFlags.SignData, expirationTime, isRevocableKey).Generate(), null, Random);
			generator.AddSubKey(NewRsaKeyPair(keySize),
				KeySubpackets(KeyFlags.EncryptComms | KeyFlags.EncryptStorage, expirationTime, isRevocableSubkey).Generate(), null,
				HashAlgorithmTag.Sha256);
			_publicRing.Add(generator.GeneratePublicKeyRing());
			_secretRing.Add(generator.GenerateSecretKeyRing());
		}

		/// <summary>
		/// Adds an RSA encryption subkey of keySize bits to the key primaryKeyID, bound by its
		/// primary key; passphrase unlocks the primary key and protects the subkey.
		/// </summary>
		public void GenerateSubkey(int keySize, string passphrase, ulong primaryKeyID, DateTime expirationTime, bool isRevocableSubkey)
		{
			TransportableSecretKey secKey = _secretRing.Find(primaryKeyID);
			PgpSecretKey master = secKey.Ring.GetSecretKey();
			// The generator binds the new subkey to the primary key; the user id certification it
			// makes as well is not kept.
			PgpKeyRingGenerator generator = new PgpKeyRingGenerator(PgpSignature.PositiveCertification,
				new PgpKeyPair(master.PublicKey, ExtractPrivateKey(master, passphrase)),
				_publicRing.Find(primaryKeyID, false).PrimaryUserID, SymmetricKeyAlgorithmTag.Aes256,
				HashAlgorithmTag.Sha256, passphrase.ToCharArray(), true, null, null, Random);
			generator.AddSubKey(NewRsaKeyPair(keySize),
				KeySubpackets(KeyFlags.EncryptComms | KeyFlags.EncryptStorage, expirationTime, isRevocableSubkey).Generate(), null,
				HashAlgorithmTag.Sha256);
			// Read back from its encoding, the generated subkey knows it is one.
			foreach (PgpSecretKey subkey in new PgpSecretKeyRing(generator.GenerateSecretKeyRing().GetEncoded()).GetSecretKeys())
			{
				if (subkey.KeyId == master.KeyId)
					continue;
				secKey.Ring = PgpSecretKeyRing.InsertSecretKey(secKey.Ring, subkey);
				TransportablePublicKey pubKey = _publicRing.Find(primaryKeyID, false);
				pubKey.Ring = PgpPublicKeyRing.InsertPublicKey(pubKey.Ring, subkey.PublicKey);
			}
		}

		/// <summary>
		/// Adds the user id "userID (infos) &lt;email&gt;" to the key primaryKeyID, self-certified
		/// with the primary key unlocked by passphrase; isRevocable goes into the Revocable
		/// subpacket of that certification.
		/// </summary>
		public void AddUserID(string userID, string email, string infos, string passphrase, ulong primaryKeyID, bool isRevocable)
		{
			PgpSignatureSubpacketGenerator hashed = SelfCertificationSubpackets(primaryKeyID);
			hashed.SetRevocable(false, isRevocable);
			SelfCertify(primaryKeyID, FormatUserID(userID, email, infos), passphrase, hashed);
		}

		/// <summary>
		/// Makes cUid the primary user id of the key keyID with a new self-certification that
		/// carries the primary flag.
		/// </summary>
		public void changePrimaryUserID(CertifiedUserID cUid, ulong keyID, string passphrase)
		{
			PgpSignatureSubpacketGenerator hashed = SelfCertificationSubpackets(keyID);
			hashed.SetPrimaryUserId(false, true);
			SelfCertify(keyID, cUid.UserID.UserID, passphrase, hashed);
		}

		/// <summary>
		/// Certifies uid of pubKey with the primary key of secKey (a generic certification),
		/// valid until expirationTime.
		/// </summary>
		public void SignKey(TransportablePublicKey pubKey, CertifiedUserID uid, TransportableSecretKey secKey, string passphrase,
			bool exportable, DateTime expirationTime, bool isRevocable)
		{
			PgpSignatureSubpacketGenerator hashed = ExportableSubpackets(exportable);
			hashed.SetSignatureExpirationTime(false, SecondsUntil(expirationTime));
			hashed.SetRevocable(false, isRevocable);
			Certify(secKey.Ring.GetSecretKey(), passphrase, PgpSignature.DefaultCertification, hashed, pubKey.PrimaryKey.KeyID, uid.UserID.UserID);
		}

		/// <summary>
		/// A trust signature on uid of the key keyID by the secret key trusterKeyID: a
		/// certification whose Trust Signature subpacket holds trustLevel and trustAmount.
		/// </summary>
		public void setUserIDTrust(ulong keyID, CertifiedUserID uid, ulong trusterKeyID, string passphrase, int trustLevel, int trustAmount)
		{
			PgpSignatureSubpacketGenerator hashed = new PgpSignatureSubpacketGenerator();
			hashed.SetTrust(false, trustLevel, trustAmount);
			Certify(_secretRing.Find(trusterKeyID).Ring.GetSecretKey(), passphrase, PgpSignature.DefaultCertification, hashed, keyID, uid.UserID.UserID);
		}

		public void RevokeKey(ulong keyID, TransportableSecretKey revoker, string passphrase, bool exportable)
		{
			PgpPublicKey master = _publicRing.Find(keyID, false).Ring.GetPublicKey();
			PgpSignature revocation = NewSignatureGenerator(revoker.Ring.GetSecretKey(), passphrase, PgpSignature.KeyRevocation,
				ExportableSubpackets(exportable)).GenerateCertification(master);
			_publicRing.Update(PgpPublicKey.AddCertification(master, revocation));
		}

		public void RevokeSubKey(ulong subkeyID, TransportableSecretKey revoker, string passphrase, bool exportable)
		{
			PgpPublicKeyRing ring = _publicRing.Find(subkeyID, true).Ring;
			PgpPublicKey subkey = ring.GetPublicKey((long) subkeyID);
			PgpSignature revocation = NewSignatureGenerator(revoker.Ring.GetSecretKey(), passphrase, PgpSignature.SubkeyRevocation,
				ExportableSubpackets(exportable)).GenerateCertification(ring.GetPublicKey(), subkey);
			_publicRing.Update(PgpPublicKey.AddCertification(subkey, revocation));
		}

		/// <summary>
		/// Revokes the revoker's certification of uid on the key keyID.
		/// </summary>
		public void RevokeKeyCertificate(ulong keyID, CertifiedUserID uid, TransportableSecretKey revoker, string passphrase, bool exportable)
		{
			Certify(revoker.Ring.GetSecretKey(), passphrase, PgpSignature.CertificationRevocation, ExportableSubpackets(exportable),
				keyID, uid.UserID.UserID);
		}

		#endregion

		#region Encryption and signing

		/// <summary>
		/// For each file writes, ASCII-armoured and beside it, file.asc (encrypted to the
		/// recipients when encrypt, signed by signingKey when sign) or, when sign alone without
		/// embed, the detached signature file.sig.
		/// </summary>
		public void EncryptFiles(string[] paths, TransportableSecretKey signingKey, ArrayList recipients, string passphrase,
			bool encrypt, bool sign, bool embed)
		{
			// The recipients' keys are looked up before any file is written.
			ArrayList encryptionKeys = new ArrayList();
			if (encrypt)
				foreach (TransportablePublicKey recipient in recipients)
					encryptionKeys.Add(EncryptionKey(recipient));
			foreach (string path in paths)
			{
				byte[] data = File.ReadAllBytes(path);
				PgpSignatureGenerator signer = sign
					? NewSignatureGenerator(signingKey.Ring.GetSecretKey(), passphrase, PgpSignature.BinaryDocument, null) : null;
				bool detached = sign && !encrypt && !embed;
				using (Stream output = File.Create(path + (detached ? ".sig" : ".asc")))
				using (ArmoredOutputStream armor = new ArmoredOutputStream(output))
				{
					if (detached)
					{
						signer.Update(data);
						signer.Generate().Encode(armor);
						continue;
					}
					Stream target = armor;
					PgpEncryptedDataGenerator encrypter = null;
					if (encrypt)
					{
						encrypter = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Aes256, true, Random);
						foreach (PgpPublicKey key in encryptionKeys)
							encrypter.AddMethod(key);
						target = encrypter.Open(armor, new byte[1 << 16]);
					}
					PgpCompressedDataGenerator compressor = new PgpCompressedDataGenerator(CompressionAlgorithmTag.Zip);
					Stream compressed = compressor.Open(target);
					if (sign)
						signer.GenerateOnePassVersion(false).Encode(compressed);
					PgpLiteralDataGenerator literal = new PgpLiteralDataGenerator();
					Stream content = literal.Open(compressed, PgpLiteralData.Binary, Path.GetFileName(path), data.Length, DateTime.UtcNow);
					content.Write(data, 0, data.Length);
					literal.Close();
					if (sign)
					{
						signer.Update(data);
						signer.Generate().Encode(compressed);
					}
					compressor.Close();
					if (encrypter != null)
						encrypter.Close();
				}
			}
		}

		/// <summary>
		/// Decrypts file when it is encrypted (with the ring's secret key it is for, unlocked by
		/// passphrase), writes its content to outputFile and returns the signature report.
		/// </summary>
		public string DecryptAndVerifyFile(string file, string passphrase, string outputFile)
		{
			using (Stream input = PgpUtilities.GetDecoderStream(File.OpenRead(file)))
			{
				PgpObjectFactory factory = new PgpObjectFactory(input);
				PgpObject message = factory.NextPgpObject();
				PgpPublicKeyEncryptedData encrypted = null;
				if (message is PgpEncryptedDataList)
				{
					PgpPrivateKey key = null;
					foreach (PgpEncryptedData data in ((PgpEncryptedDataList) message).GetEncryptedDataObjects())
					{
						TransportableSecretKey secKey = _secretRing.Find((ulong) ((PgpPublicKeyEncryptedData) data).KeyId);
						if (secKey != null)
						{
							encrypted = (PgpPublicKeyEncryptedData) data;
							key = ExtractPrivateKey(secKey.Ring.GetSecretKey(encrypted.KeyId), passphrase);
							break;
						}
					}
					if (encrypted == null)
						throw new Exception("No secret key of the ring can decrypt " + file);
					factory = new PgpObjectFactory(encrypted.GetDataStream(key));
					message = factory.NextPgpObject();
				}
				if (message is PgpCompressedData)
				{
					factory = new PgpObjectFactory(((PgpCompressedData) message).GetDataStream());
					message = factory.NextPgpObject();
				}
				bool signed = message is PgpOnePassSignatureList;
				if (signed)
					message = factory.NextPgpObject();
				byte[] content = Streams.ReadAll(((PgpLiteralData) message).GetInputStream());
				if (encrypted != null && encrypted.IsIntegrityProtected() && !encrypted.Verify())
					throw new Exception("The encrypted content of " + file + " was changed");
				File.WriteAllBytes(outputFile, content);
				if (!signed)
					return "File " + file + " is not signed.";
				return VerifyReport(((PgpSignatureList) factory.NextPgpObject())[0], content);
			}
		}

		/// <summary>
		/// Checks the detached signature in signatureFile over file and returns the report.
		/// </summary>
		public string FileSignatureVerify(string file, string signatureFile)
		{
			using (Stream input = PgpUtilities.GetDecoderStream(File.OpenRead(signatureFile)))
			{
				PgpSignatureList signatures = (PgpSignatureList) new PgpObjectFactory(input).NextPgpObject();
				return VerifyReport(signatures[0], File.ReadAllBytes(file));
			}
		}

		/// <summary>
		/// Signs text as a clear-signed message does: SHA1 over the canonical text (each line
		/// without trailing blanks, lines joined by CR LF). Returns the armoured signature block,
		/// or with fullMessage the whole clear-signed message.
		/// </summary>
		public string ClearTextSign(string text, TransportableSecretKey secretKey, string passphrase, bool fullMessage)
		{
			PgpSignatureGenerator signer = NewSignatureGenerator(secretKey.Ring.GetSecretKey(), passphrase,
				PgpSignature.CanonicalTextDocument, null, HashAlgorithmTag.Sha1);
			string[] lines = text.Replace("\r\n", "\n").Split('\n');
			StringBuilder dashEscaped = new StringBuilder();
			for (int i = 0; i < lines.Length; i++)
			{
				string line = lines[i].TrimEnd(' ', '\t');
				signer.Update(Encoding.UTF8.GetBytes(i < lines.Length - 1 ? line + "\r\n" : line));
				dashEscaped.Append((line.StartsWith("-") ? "- " : "") + line + "\r\n");
			}
			MemoryStream signature = new MemoryStream();
			using (ArmoredOutputStream armor = new ArmoredOutputStream(signature))
				signer.Generate().Encode(armor);
			string block = Encoding.ASCII.GetString(signature.ToArray());
			return fullMessage ? "-----BEGIN PGP SIGNED MESSAGE-----\r\nHash: SHA1\r\n\r\n" + dashEscaped + block : block;
		}

		#endregion

		#region Helpers

		/// <summary>
		/// Whether the key's id ends in id (8 or 16 hex digits, 0x optional) or one of its user
		/// ids contains id, in any case.
		/// </summary>
		internal static bool MatchesID(string id, PgpPublicKey key)
		{
			string hex = id.StartsWith("0x") ? id.Substring(2) : id;
			if ((hex.Length == 8 || hex.Length == 16) && FormatKeyID(key.KeyId).EndsWith(hex.ToUpperInvariant()))
				return true;
			foreach (string userID in key.GetUserIds())
			{
				if (userID.IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0)
					return true;
			}
			return false;
		}

		internal static void SaveArmored(string fileName, byte[] data)
		{
			using (Stream output = File.Create(fileName))
			using (ArmoredOutputStream armor = new ArmoredOutputStream(output))
				armor.Write(data, 0, data.Length);
		}

		private string VerifyReport(PgpSignature signature, byte[] content)
		{
			TransportablePublicKey signer = _publicRing.Find((ulong) signature.KeyId, true);
			if (signer == null)
				return "Signed by key " + FormatKeyID(signature.KeyId) + ", which is not in the public ring; the signature cannot be checked.";
			signature.InitVerify(signer.Ring.GetPublicKey(signature.KeyId));
			signature.Update(content);
			return (signature.Verify() ? "Good" : "BAD") + " signature from \"" + signer.PrimaryUserID + "\" (key "
				+ FormatKeyID(signature.KeyId) + "), made " + signature.CreationTime.ToLocalTime();
		}

		/// <summary>
		/// The newest encryption key of the recipient that is not revoked; a revoked primary key
		/// revokes them all.
		/// </summary>
		private static PgpPublicKey EncryptionKey(TransportablePublicKey recipient)
		{
			PgpPublicKey found = null;
			foreach (PgpPublicKey key in recipient.Ring.GetPublicKeys())
			{
				if (key.IsEncryptionKey && !key.IsRevoked() && !recipient.Ring.GetPublicKey().IsRevoked())
					found = key;
			}
			if (found == null)
				throw new Exception("Key " + FormatKeyID(recipient.Ring.GetPublicKey().KeyId) + " has no usable encryption key");
			return found;
		}

		private PgpSignature Certify(PgpSecretKey signer, string passphrase, int signatureType, PgpSignatureSubpacketGenerator hashed,
			ulong keyID, string userID)
		{
			PgpPublicKey master = _publicRing.Find(keyID, false).Ring.GetPublicKey();
			PgpSignature certification = NewSignatureGenerator(signer, passphrase, signatureType, hashed).GenerateCertification(userID, master);
			_publicRing.Update(PgpPublicKey.AddCertification(master, userID, certification));
			return certification;
		}

		/// <summary>
		/// Certifies userID with the key's own primary key, in the public and the secret ring.
		/// </summary>
		private void SelfCertify(ulong keyID, string userID, string passphrase, PgpSignatureSubpacketGenerator hashed)
		{
			TransportableSecretKey secKey = _secretRing.Find(keyID);
			PgpSecretKey master = secKey.Ring.GetSecretKey();
			PgpSignature certification = Certify(master, passphrase, PgpSignature.PositiveCertification, hashed, keyID, userID);
			secKey.Ring = PgpSecretKeyRing.InsertSecretKey(secKey.Ring,
				PgpSecretKey.ReplacePublicKey(master, PgpPublicKey.AddCertification(master.PublicKey, userID, certification)));
		}

		/// <summary>
		/// A new self-certification keeps the key's flags and expiration.
		/// </summary>
		private PgpSignatureSubpacketGenerator SelfCertificationSubpackets(ulong keyID)
		{
			PgpSignatureSubpacketGenerator hashed = new PgpSignatureSubpacketGenerator();
			hashed.SetKeyFlags(false, KeyFlags.CertifyOther | KeyFlags.SignData);
			hashed.SetKeyExpirationTime(false, _publicRing.Find(keyID, false).Ring.GetPublicKey().GetValidSeconds());
			return hashed;
		}

		private static PgpSignatureGenerator NewSignatureGenerator(PgpSecretKey key, string passphrase, int signatureType,
			PgpSignatureSubpacketGenerator hashed, HashAlgorithmTag hash = HashAlgorithmTag.Sha256)
		{
			PgpSignatureGenerator generator = new PgpSignatureGenerator(key.PublicKey.Algorithm, hash);
			generator.InitSign(signatureType, ExtractPrivateKey(key, passphrase), Random);
			if (hashed != null)
				generator.SetHashedSubpackets(hashed.Generate());
			return generator;
		}

		private static PgpPrivateKey ExtractPrivateKey(PgpSecretKey key, string passphrase)
		{
			try
			{
				return key.ExtractPrivateKey(passphrase.ToCharArray());
			}
			catch (PgpException)
			{
				throw new Exception("Wrong passphrase for key " + FormatKeyID(key.KeyId));
			}
		}

		private static PgpKeyPair NewRsaKeyPair(int keySize)
		{
			RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
			generator.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(0x10001), Random, keySize, 25));
			return new PgpKeyPair(PublicKeyAlgorithmTag.RsaGeneral, generator.GenerateKeyPair(), DateTime.UtcNow);
		}

		private static PgpSignatureSubpacketGenerator KeySubpackets(int keyFlags, DateTime expirationTime, bool isRevocable)
		{
			PgpSignatureSubpacketGenerator hashed = new PgpSignatureSubpacketGenerator();
			hashed.SetKeyFlags(false, keyFlags);
			hashed.SetKeyExpirationTime(false, SecondsUntil(expirationTime));
			hashed.SetRevocable(false, isRevocable);
			return hashed;
		}

		private static PgpSignatureSubpacketGenerator ExportableSubpackets(bool exportable)
		{
			PgpSignatureSubpacketGenerator hashed = new PgpSignatureSubpacketGenerator();
			hashed.SetExportable(false, exportable);
			return hashed;
		}

		private static string FormatUserID(string name, string email, string comment)
		{
			return name + (comment.Length > 0 ? " (" + comment + ")" : "") + " <" + email + ">";
		}

		private static string FormatKeyID(long keyID)
		{
			return keyID.ToString("X16");
		}

		private static long SecondsUntil(DateTime time)
		{
			// Counted from the current second, which is what a new key records as its creation.
			long seconds = (long) Math.Ceiling((time.ToUniversalTime() - DateTime.UtcNow).TotalSeconds);
			if (seconds <= 0)
				throw new Exception("The expiration date " + time + " is not in the future");
			return seconds;
		}

		#endregion
	}
}
