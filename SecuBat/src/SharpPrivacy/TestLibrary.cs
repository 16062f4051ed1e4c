/*
 * Command-line tester for the SharpPrivacyLibrary singleton. It first prints the user IDs of the
 * keys on the public and secret rings and the LDAP key-server setting, then dispatches on args[0]
 * to a single operation. Each option reads its remaining arguments at fixed positions, looks keys
 * up on the rings, and calls the library. Options that change keys then save both rings.
 * Exceptions raised inside the dispatch are printed with their stack trace and followed by the
 * usage text; an unknown option, or a branch whose flags do not match, also ends at the usage
 * text.
 */
using System;
using System.IO;
using System.Collections;

namespace SharpPrivacy
{	
	//////////////////////////////////
	/// <summary>
	/// Class library for test
	/// </summary>
	/// 
	public class TestLibrary
	{		
		//Testing entry point
		[STAThread]
		public static void Main(string[] args)
		{	
			// Instance is read once and shared by every branch below, so the rings listed next are
			// the same ones that later lookups search.
			SharpPrivacyLibrary library = SharpPrivacyLibrary.Instance;
			
			Console.WriteLine("----------------------------------------------------------------------------");
			Console.WriteLine("Public KeyRing keys:");
			Console.WriteLine("----------------------------------------------------------------------------");
			// Only the primary user ID of each public key is printed. The secret-key loop below
			// prints every user ID of each key on one line.
			foreach (OpenPGP.Messages.TransportablePublicKey pubk in library.PublicRing.PublicKeys)
			{
				Console.WriteLine(pubk.PrimaryUserID);
			}
			Console.WriteLine();
			Console.WriteLine("----------------------------------------------------------------------------");
			Console.WriteLine("Private KeyRing keys:");
			Console.WriteLine("----------------------------------------------------------------------------");
			foreach (OpenPGP.Messages.TransportableSecretKey pvtk in library.SecretRing.SecretKeys)
			{
				foreach (OpenPGP.UserIDPacket uid in pvtk.UserIDs)
				{
					Console.Write(uid.UserID + "   ");
				} // for each upid
				Console.Write("\n"); // for style
			}
			
			Console.WriteLine();
			Console.WriteLine("----------------------------------------------------------------------------");
			Console.WriteLine("LDAP Configuration:");
			Console.WriteLine("----------------------------------------------------------------------------");
			Console.WriteLine("LDAP Service: ldap://" + SharpPrivacyLibrary.LdapKeyServer + ":" + SharpPrivacyLibrary.LdapPort);
			Console.WriteLine();
			
			
			// Library debugging area here:

			Console.WriteLine("*****---------Sharp Privacy Library-----Debug 1.0-------*****");
			Console.WriteLine("*****-------------Testing command line utility----------*****");
			
			//----------
			//Testing entry point
			//----------
			if (args.Length == 0)
			{
				// With no arguments, only the key listing and usage are shown. Every branch below
				// indexes args at fixed positions, so a missing position throws
				// IndexOutOfRangeException, which the catch at the end prints.
				printUsage();
				return;
			}  // args check
			
			Console.WriteLine("----------------------------------------------------------------------------");
			Console.WriteLine("Executing requested operation: ");
			Console.WriteLine("----------------------------------------------------------------------------");
			//--------
			// Testing utility routine as command line tester
			// please see printUsage for browsing available options
			// --------
			try
			{
				ArrayList toRecipientsKeys = null;
				OpenPGP.Messages.TransportablePublicKey 
					toRecipientsPublicKey = null;
				OpenPGP.Messages.TransportableSecretKey 
					fromSigningSecretKey = null;
				// One slot is enough because each option handles a single file, but EncryptFiles
				// takes an array.
				String[] paths = new String[1]; //just one file...
				String fileName = "";
				// Stays empty unless a -p flag supplies a passphrase.
				String password = ""; //empty if nothing is inserted
				String secondFile = "";
				
				if (args[0] == "-e")
				{
					// encript file
					// loads public key and check if exists
					try
					{
						// FindPublicKeysByID returns a list and [0] takes the first match. An
						// empty list or a failed cast is replaced by a plain Exception with a
						// fixed message, and the original exception is not kept.
						toRecipientsPublicKey = (OpenPGP.Messages.TransportablePublicKey)
							library.PublicRing.FindPublicKeysByID(args[1])[0];
					}
					catch (Exception)
					{
						throw new Exception("Chiave pubblica non trovata");
					}
					toRecipientsKeys = new ArrayList();
					toRecipientsKeys.Add(toRecipientsPublicKey);
					// check if file has to be signed too
					if (args[2] == "-s")
					{
						try
						{
							fromSigningSecretKey = 
								(OpenPGP.Messages.TransportableSecretKey)
								library.SecretRing.FindSecretKeysByID(args[3])[0];
						}
						catch (Exception)
						{
							throw new Exception("Chiave privata non trovata");
						}
						if (args[4] == "-p")
						{
							// retrieve passphrase
							password = args[5];
						} // password sent
						// The file name is taken from args[6] whether or not args[4] was -p.
						fileName = args[6];
						paths[0] = fileName;
						library.EncryptFiles(paths, 
							fromSigningSecretKey, 
							toRecipientsKeys,
							password, true, true, true);
						return;
					}else{ // we're only encripting
						fileName = args[2];
						paths[0] = fileName;
						// Here fromSigningSecretKey is still null and an empty passphrase is
						// passed. The flags differ from the signed call above only in the middle
						// one.
						library.EncryptFiles(paths, 
							fromSigningSecretKey, 
							toRecipientsKeys,
							"", true, false, true);
						return;
					} // end check if message has to be signed or not
				} else if (args[0] == "-s")
				{
					// signature only
					// loads private key and check if exists
					try
					{
						fromSigningSecretKey = 
							(OpenPGP.Messages.TransportableSecretKey)
							library.SecretRing.FindSecretKeysByID(args[1])[0];
					}
					catch (Exception)
					{
						throw new Exception("Chiave privata non trovata");
					}
					if (args[2] == "-p")
					{
						// retrieve passphrase
						password = args[3];
					} // password sent
					fileName = args[4];
						paths[0] = fileName;
						// toRecipientsKeys is still null because no recipient is named on this
						// path, and the first flag is false, unlike both -e calls.
						library.EncryptFiles(paths, 
							fromSigningSecretKey, 
							toRecipientsKeys,
							password, false, true,
							Boolean.Parse(args[5]));
					return;
				} else if (args[0] == "-d")
				{
					fileName = args[1]; //reading file to process
					if (args[2] == "-p")
					{
						password = args[3];
						if (args[4] == "-o")
						{
							secondFile = args[5];
							string s = 
								library.DecryptAndVerifyFile(fileName,
																password,
																secondFile);
							// DecryptAndVerifyFile returns its report as a string, which is
							// printed as is.
							Console.WriteLine(s);
							return;
						} // if
					} // if
				} else if (args[0] == "-dv")
				{
					fileName = args[1]; //reading file to process
					if (args[2] == "-p")
					{
						password = args[3];
						// When -o is given, this branch returns before the -e path is read. The -e
						// path runs only when args[4] is something other than -o.
						if (args[4] == "-o")
						{
							secondFile = args[5];
							string s = 
								library.DecryptAndVerifyFile(fileName,
								password,
								secondFile);
							Console.WriteLine(s);
							return;
						} // check for signature sent if any
						// This path calls FileSignatureVerify with the input file and the
						// signature file only, so the passphrase read above is not used.
						if (args[4] == "-e")
						{
							secondFile = args[5];
							string s = 
								library.FileSignatureVerify(fileName,
								secondFile);
							Console.WriteLine(s);
							return;
						} // end external signature verify path
					} // if
				}else if (args[0] == "-v")
				{
					fileName = args[1]; //reading file to process
					// Reuses DecryptAndVerifyFile and passes an empty string in place of a
					// passphrase.
					if (args[2] == "-o")
					{
						//only signature (no password is needed)
						secondFile = args[3];
						string s = 
							library.DecryptAndVerifyFile(fileName,
							"",
							secondFile);
						Console.WriteLine(s);
						return;
					} // if
				} // end file decrypt only
				else if (args[0] == "-f")
				{
					// find remote public keys by searching userIDs
					string userKey = args[1];
					// Each entry of the returned list is used as a string and printed as one line
					// under the KeyID/UserID header.
					ArrayList userList = library.PublicRing.FindRemotePublicKeysByUserID(userKey);
					Console.WriteLine();
					Console.WriteLine("KeyID      UserID");
					Console.WriteLine("-------------------------------------------------");
					foreach (string user in userList)
					{
						Console.WriteLine(user);
					}
					Console.WriteLine();
					Console.WriteLine("Hint: Narrow your search if no result is displayed (max result set to 100)");
					return;
				} // end files found out
				else if (args[0] == "-fd")
				{
					// retrieve remote public key by key Id
					string keyID = args[1];
					fileName = args[2];
					// FileMode.Create replaces any existing file. BinaryWriter.Write(string)
					// stores a length prefix followed by the string's UTF-8 bytes.
					string keyRetrieved = library.PublicRing.FindRemotePublicKeyByKeyID(keyID);
					FileStream destFile = new FileStream(fileName, FileMode.Create);
					BinaryWriter destStream = new BinaryWriter(destFile);
					destStream.Write(keyRetrieved);
					destStream.Close();
					destFile.Close();
					Console.WriteLine("Key retrieved.");
					return;
				} // end remote key download
				else if (args[0] == "-vk")
				{
					// verify key signature
					string keyID = args[1];
					// Used directly as the format string for the ulong key IDs. For example, "X"
					// prints 305441741 as 1234ABCD, and an unsupported format throws
					// FormatException.
					string formatKeyID = args[2];
					// Every key matching the ID is reported in turn, not just the first one.
					ArrayList list =  library.PublicRing.FindPublicKeysByID(keyID);
					foreach (OpenPGP.Messages.TransportablePublicKey key in list)
					{
						Console.WriteLine("Verifying Key: " + key.PrimaryKey.KeyID.ToString(formatKeyID));
						try
						{
							// If reading KeyExpirationTime throws, its exception message is
							// printed in place of a date.
							Console.WriteLine("Expires on: " + key.KeyExpirationTime);
						}
						catch (Exception e)
						{
							Console.WriteLine("Expires on: " + e.Message);
						}
						Console.WriteLine("Revoked: " + library.PublicRing.isRevoked(key.PrimaryKey.KeyID));
						foreach(OpenPGP.Messages.CertifiedUserID cUid in key.Certifications) {
							// Primary compares this certified user ID with the key's primary user
							// ID string. The third isRevoked argument is the key whose
							// certification is checked: here the key itself, and below each
							// signer's key ID.
							Console.WriteLine("Certified user id: " + cUid.UserID.UserID + "  Primary: " +
								(cUid.UserID.UserID == key.PrimaryUserID) + "  Revoked: " + library.PublicRing.isRevoked(key.PrimaryKey.KeyID, cUid.UserID.UserID, key.PrimaryKey.KeyID)
								);
							// list certifications
							foreach (OpenPGP.SignaturePacket sp in cUid.Certificates)
							{
								// we are printing only certifying signatures (trust and level of certificate (16, 17, 18, 19))
								if ((sp.SignatureType == OpenPGP.SignatureTypes.GenericKeyCertification) ||
									(sp.SignatureType == OpenPGP.SignatureTypes.PersonalKeyCertification) ||
									(sp.SignatureType == OpenPGP.SignatureTypes.CasualKeyCertification) ||
									(sp.SignatureType == OpenPGP.SignatureTypes.PositiveKeyCertification))
								{
									// The signer's name comes from looking up sp.KeyID on the
									// public ring, and its PrimaryUserID is read directly from the
									// result.
									Console.Write("\tsigner: " + 
												sp.KeyID.ToString(formatKeyID) + " " + 
										library.PublicRing.Find(sp.KeyID, true).PrimaryUserID +
										" Revoked: " + 
										library.PublicRing.isRevoked(key.PrimaryKey.KeyID, cUid.UserID.UserID, sp.KeyID)
										);
									// Trust subpackets are looked for among the hashed subpackets
									// first. The unhashed ones are searched only when no hashed
									// TrustSignature was found.
									bool trustFound = false;
									foreach (OpenPGP.SignatureSubPacket sppHashed in sp.HashedSubPackets)
									{
										if (sppHashed.Type == OpenPGP.SignatureSubPacketTypes.TrustSignature)
										{
											Console.Write("Trust level: " + sppHashed.TrustLevel
												+ " Trust Amount: " + sppHashed.TrustAmount);
											trustFound = true;
										}
									}
									if (!trustFound)
									{
										// scan unhashed packets
										foreach (OpenPGP.SignatureSubPacket sppUnhashed in sp.UnhashedSubPackets)
										{
											if (sppUnhashed.Type == OpenPGP.SignatureSubPacketTypes.TrustSignature)
											{
												Console.Write("Trust level: " + sppUnhashed.TrustLevel
													+ " Trust Amount: " + sppUnhashed.TrustAmount);
												trustFound = true;
											}
										}
									}
									Console.WriteLine();
								}
							}
						}
						// The result is treated as holding SignaturePacket, CertifiedUserID and
						// CertifiedPublicSubkey entries. The loop further down prints each kind by
						// a type test; entries of any other type are counted but not printed.
						ArrayList invalidSigns = 
							library.PublicRing.verifySignatures(key.PrimaryKey.KeyID);
						foreach (OpenPGP.Messages.CertifiedPublicSubkey sk in key.SubKeys)
						{
							try
							{
								// When FindExpirationTime throws, the catch prints the same line
								// with "never" as the expiry.
								Console.WriteLine("Found subkey: " +
									sk.Subkey.KeyID.ToString(formatKeyID) + " Revoked: " + library.PublicRing.isRevoked(sk.Subkey.KeyID)
									+ " Expires on: " + sk.KeyBindingSignature.FindExpirationTime());
							}
							catch (Exception)
							{
								Console.WriteLine("Found subkey: " +
									sk.Subkey.KeyID.ToString(formatKeyID) + " Revoked: " + library.PublicRing.isRevoked(sk.Subkey.KeyID)
									+ " Expires on: never");
							}
						} // end loop
						Console.WriteLine("Invalid Signs: " + invalidSigns.Count);
						for (int i = 0; i < invalidSigns.Count; i++)
						{
							if (invalidSigns[i] is OpenPGP.SignaturePacket)
							{
								OpenPGP.SignaturePacket sp = (OpenPGP.SignaturePacket)invalidSigns[i];
								Console.WriteLine("Signature by " +
									sp.KeyID.ToString(formatKeyID).ToUpper() + " " + sp.SignatureStatus);
							}
							else if (invalidSigns[i] is OpenPGP.Messages.CertifiedUserID)
							{
								OpenPGP.Messages.CertifiedUserID cUid = (OpenPGP.Messages.CertifiedUserID)invalidSigns[i];
								Console.WriteLine("Invalid User ID: " +
									cUid.UserID.UserID + " " + cUid.CertificationValidityStatus);
							}
							else if (invalidSigns[i] is OpenPGP.Messages.CertifiedPublicSubkey)
							{
								OpenPGP.Messages.CertifiedPublicSubkey cSubkey = 
									(OpenPGP.Messages.CertifiedPublicSubkey)invalidSigns[i];
								try
								{
									Console.WriteLine("Invalid Subkey: " + cSubkey.Subkey.KeyID.ToString(formatKeyID).ToUpper() + " "
										+ cSubkey.KeyBindingSignature.SignatureStatus);
								}
								catch (Exception)
								{
									// If reading the binding signature's status throws, the subkey
									// is printed as Revoked.
									Console.WriteLine("Invalid Subkey: " + cSubkey.Subkey.KeyID.ToString(formatKeyID).ToUpper() + " Revoked");
								}
							}
						} // end for each invalid signature
					} // for each public keys matching ID
					return;
				} // end key validation
				else if (args[0] == "-genk")
				{
					// generate key
					library.GenerateKey(Int32.Parse(args[1]), args[2], args[3], args[4], 
						args[5], new DateTime( Int32.Parse(args[6]), Int32.Parse(args[7]), Int32.Parse(args[8])),
						Int32.Parse(args[11]), Boolean.Parse(args[9]), Boolean.Parse(args[10]));
					// GenerateKey receives the key size from args[1], the passphrase, user ID,
					// email and notation from args[2] to args[5], and the expiry year, month and
					// day from args[6] to args[8]. The key type comes from args[11], ahead of the
					// two revocable flags in args[9] and args[10]. Both rings are then saved so
					// the new key persists.
					library.PublicRing.Save();
					library.SecretRing.Save();
					return;
				} // end key generation
				else if (args[0] == "-gensk")
				{
					// generate subkey
					ulong primaryKeyID = ((OpenPGP.Messages.TransportablePublicKey)
						library.PublicRing.FindPublicKeysByID(args[3])[0]).PrimaryKey.KeyID;
					// The primary key is found through args[3], and only its KeyID is passed. The
					// expiry comes from args[4] to args[6], and args[7] is the revocable flag.
					library.GenerateSubkey(Int32.Parse(args[1]), args[2], primaryKeyID,
						new DateTime( Int32.Parse(args[4]), Int32.Parse(args[5]), Int32.Parse(args[6])),
						Boolean.Parse(args[7]));
					library.PublicRing.Save();
					library.SecretRing.Save();
					return;
				} // end subkey generation
				else if (args[0] == "-adduid")
				{
					// add user id
					ulong primaryKeyID = ((OpenPGP.Messages.TransportablePublicKey)
						library.PublicRing.FindPublicKeysByID(args[5])[0]).PrimaryKey.KeyID;
					// The key is chosen by looking up args[5]. args[1] to args[4] are user ID,
					// email, info and passphrase, and args[6] must parse as a Boolean.
					library.AddUserID(args[1], args[2], args[3], args[4], primaryKeyID, Boolean.Parse(args[6]));
					library.PublicRing.Save();
					library.SecretRing.Save();
					return;
				} // end validation
				else if (args[0] == "-cpuid")
				{
					OpenPGP.Messages.CertifiedUserID cUid = null;
					// This key ID is parsed as a decimal ulong rather than looked up with
					// FindPublicKeysByID. The loop keeps the last certification whose user ID
					// equals args[1] exactly.
					ulong keyID = UInt64.Parse(args[2]);
					//obtain certified user id
					foreach (OpenPGP.Messages.CertifiedUserID c in library.PublicRing.Find(keyID, false).Certifications)
					{
						if (c.UserID.UserID == args[1])
						{
							cUid = c;
						} // end if
					} // for each certification
					if (cUid != null)
					{
						// args[3] is the passphrase.
						library.changePrimaryUserID(cUid, keyID, args[3]);
					}else
					{
						// fail!
						throw new Exception("UID not Found");
					}
					library.PublicRing.Save();
					library.SecretRing.Save();
					return;
				} // end change primary user id
				else if (args[0] == "-rkey")
				{
					// revoke key
					ulong primaryKeyID = ((OpenPGP.Messages.TransportablePublicKey)
						library.PublicRing.FindPublicKeysByID(args[1])[0]).PrimaryKey.KeyID;
					// The key to revoke comes from args[1] on the public ring, and the revoking
					// secret key comes from args[2] on the secret ring. args[3] is the passphrase
					// and args[4] the exportable flag.
					OpenPGP.Messages.TransportableSecretKey secKey = 
						(OpenPGP.Messages.TransportableSecretKey)
						library.SecretRing.FindSecretKeysByID(args[2])[0];
					library.RevokeKey(primaryKeyID, secKey, 
						args[3], Boolean.Parse(args[4]));
					library.PublicRing.Save();
					library.SecretRing.Save();
					return;
				} // end key revocation
				else if (args[0] == "-rsubkey")
				{
					// revoke subkey
					ulong subkeyID = UInt64.Parse(args[1]);
					// The subkey ID in args[1] is decimal, matching <decimalkeyID> in the usage
					// text.
					OpenPGP.Messages.TransportableSecretKey secKey = 
						(OpenPGP.Messages.TransportableSecretKey)
						library.SecretRing.FindSecretKeysByID(args[2])[0];
					library.RevokeSubKey(subkeyID, secKey, //revoker
						args[3], Boolean.Parse(args[4]));
					library.PublicRing.Save();
					library.SecretRing.Save();
					return;
				} // end subkey revocation
				else if (args[0] == "-rcert")
				{
					// revoke keycert
					ulong primaryKeyID = ((OpenPGP.Messages.TransportablePublicKey)
						library.PublicRing.FindPublicKeysByID(args[1])[0]).PrimaryKey.KeyID;
					OpenPGP.Messages.TransportablePublicKey pubKey = 
						(OpenPGP.Messages.TransportablePublicKey)
						library.PublicRing.FindPublicKeysByID(args[1])[0];
					OpenPGP.Messages.TransportableSecretKey secKey = 
						(OpenPGP.Messages.TransportableSecretKey)
						library.SecretRing.FindSecretKeysByID(args[3])[0];
					// IndexOf makes this a substring match, so a fragment of the user ID is
					// enough. Only the first matching certification is revoked. If none matches,
					// control falls through to the invalid-option message without saving.
					foreach (OpenPGP.Messages.CertifiedUserID uid in pubKey.Certifications)
					{
						if (uid.UserID.UserID.IndexOf(args[2]) >= 0)
						{
							library.RevokeKeyCertificate(primaryKeyID, uid, secKey,
								args[4], Boolean.Parse(args[5]));
							library.PublicRing.Save();
							library.SecretRing.Save();
							return;
						} // end if
					} // end for each                    
				} // end keyCert revocation
				else if (args[0] == "-sigk")
				{
					OpenPGP.Messages.TransportablePublicKey pubKey = 
						(OpenPGP.Messages.TransportablePublicKey)
						library.PublicRing.FindPublicKeysByID(args[1])[0];
					OpenPGP.Messages.TransportableSecretKey secKey = 
						(OpenPGP.Messages.TransportableSecretKey)
						library.SecretRing.FindSecretKeysByID(args[3])[0];
					foreach (OpenPGP.Messages.CertifiedUserID uid in pubKey.Certifications)
					{
						if (uid.UserID.UserID.IndexOf(args[2]) >= 0)
						{
							// Signs the first user ID that contains args[2]. The signature expiry
							// comes from args[6] to args[8]. If no user ID matches, nothing is
							// signed and the usage text is printed.
							library.SignKey(pubKey, uid, secKey,
								args[4], // passphrase
								Boolean.Parse(args[5]), // exportable
								new DateTime( Int32.Parse(args[6]), Int32.Parse(args[7]), Int32.Parse(args[8])),
								Boolean.Parse(args[9])); // revocable
							library.PublicRing.Save();
							library.SecretRing.Save();
							return;
						} // end if
					} // end for each                                        
				} // end key signature cert
				else if (args[0] == "-st")
				{
					OpenPGP.Messages.TransportablePublicKey pubKey = 
						(OpenPGP.Messages.TransportablePublicKey)
						library.PublicRing.FindPublicKeysByID(args[1])[0];
					foreach (OpenPGP.Messages.CertifiedUserID uid in pubKey.Certifications)
					{
						if (uid.UserID.UserID.IndexOf(args[2]) >= 0)
						{
							// The truster key ID in args[3] is parsed as a decimal ulong and the
							// passphrase is args[4]. Trust level and trust amount come from
							// args[5] and args[6] as ints.
							library.setUserIDTrust(pubKey.PrimaryKey.KeyID, uid,
								UInt64.Parse(args[3]),
								args[4],
								Int32.Parse(args[5]),
								Int32.Parse(args[6]));
							library.PublicRing.Save();
							library.SecretRing.Save();
							return;
						} // end if
					} // end for each                                        
				} // end set user id trust
				else if (args[0] == "-skp")
				{
					OpenPGP.Messages.TransportablePublicKey pubKey = 
						(OpenPGP.Messages.TransportablePublicKey)
						library.PublicRing.FindPublicKeysByID(args[1])[0];
					// Both lookups use args[1], so the secret key saved is the first secret key
					// matching the same ID as the public one.
					OpenPGP.Messages.TransportableSecretKey secKey = 
						(OpenPGP.Messages.TransportableSecretKey)
						library.SecretRing.FindSecretKeysByID(args[1])[0];
					// cert filter
					if (pubKey != null)
					{
						// Each ring writes only the chosen key, to args[2] plus a suffix. For
						// example, args[2] = mykey gives mykey_public.asc and mykey_secret.asc.
						library.PublicRing.Save(args[2]+"_public.asc", pubKey.PrimaryKey.KeyID);
					} // end if pubring
					if (secKey != null)
					{
						library.SecretRing.Save(args[2]+"_secret.asc", secKey.PrimaryKey.PublicKey.KeyID);
					} // end if secring			
					return;
				} // end key save by id
				// Reached for an unknown option and for any branch above that did not return
				// because its flags did not match.
				Console.WriteLine("Invalid Input Option Error Occurred...\n");
				printUsage();
			}
			catch (Exception e)
			{
				// The stack trace comes before the message, and the usage text follows so the
				// caller can see the expected layouts.
				Console.WriteLine(e.StackTrace);
				Console.WriteLine(e.Message + "\n");
				Console.WriteLine("An Error Occurred...\n");
				printUsage();
			}



		
		} // end main
	

		// for testing
		/// <summary>
		/// Method of consoling the usage...
		/// </summary>
		public static void printUsage()
		{
			// Lists the positional layouts that Main reads. Changing an option's argument order
			// needs the matching change in both places.
			Console.WriteLine("----------------------------------------------------------------------------");
			Console.WriteLine("Usage of Sharp Privacy Library Command Line Tester \n(version beta 1.0): ");
			Console.WriteLine("----------------------------------------------------------------------------");
			Console.WriteLine("encrypt file: \t\t\t -e <PublicKeyUserID> <file>\n");
			Console.WriteLine("sign file: \t\t\t -s <PrivateKeyUserID> -p <password> <file> <embedMessage>\n");
			Console.WriteLine("encrypt & sign file: \t\t -e <PublicKeyUserID> -s <SecretKeyUserID> \n\t\t\t\t -p <password> <file>\n");
			Console.WriteLine("decrypt file: \t\t\t -d <file> -p <password> -o <fileOut>\n");
			Console.WriteLine("verify file:  \t\t\t -v <file> -o <fileOut>\n");
			Console.WriteLine("decrypt & verify file:  \t -dv <file> -p <password> -o <fileOut> -e <sigVerifyOut>\n");
			Console.WriteLine("verify extern signature:  \t -dv <file> -p <password> -e <signatureFile>\n");
			Console.WriteLine("list remote keys by userID: \t -f <userID>\n");
			Console.WriteLine("get remote key by KeyID: \t -fd <PublicKeyID> <fileOut>\n");
			Console.WriteLine("save key pair: \t\t\t -skp <PublicKeyID> <fileOut>\n");
			Console.WriteLine("verify signature status: \t -vk <PublicKeyUserID> <format>\n");
			Console.WriteLine("generate key: \t\t\t -genk <keysize> <passphrase> <userID> <email> \n\t\t\t\t <notation> <expY> <expM> <expD> \n\t\t\t\t <isRevocableKey> <isRevocableSubkey> <keyType>\n");
			Console.WriteLine("generate sub key: \t\t -gensk <keysize> <passphrase> <keyPrimaryUID> \n\t\t\t\t <expY> <expM> <expD> <isRevocableSubkey>\n");
			Console.WriteLine("add userID: \t\t\t -adduid <userID> <email> <infos> <passphrase> \n\t\t\t\t <keyPrimaryUID> <isRevocable>\n");
			Console.WriteLine("change primary UID: \t\t -cpuid <newPrimaryUID> <keyID> <passphrase>\n");
			Console.WriteLine("revoke key: \t\t\t -rkey <keyPrimaryUID> <revokerPrimaryUID> \n\t\t\t\t <passphrase> <exportable>\n");
			Console.WriteLine("revoke subkey: \t\t\t -rsubkey <decimalkeyID> <revokerPrimaryUID> \n\t\t\t\t <passphrase> <exportable>\n");
			Console.WriteLine("revoke certificate: \t\t -rcert <keyPrimaryUID> <uidToRevoke> \n\t\t\t\t <revokerPrimaryUID> <passphrase> <exportable>\n");
			Console.WriteLine("sign key: \t\t\t -sigk <keyPrimaryUID> <uidToSign> \n\t\t\t\t <signerPrimaryUID> <passphrase> <exportable> \n\t\t\t\t <expY> <expM> <expD> <isRevocable>\n");
			Console.WriteLine("set trust: \t\t\t -st <PrimaryUIDKeyID> \n\t\t\t\t <uidToTrust> <trusterKeyID> <passphrase> \n\t\t\t\t <trustLevel> <trustAmount>\n");
			Console.WriteLine();
			Console.WriteLine("----------------------------------------------------------------------------");
		} //printUsage
	}
}
