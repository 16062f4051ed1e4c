/*
 * Tests the SharpPrivacy command-line program end to end: key and subkey generation, user ids,
 * certifications, trust, revocation, key export, encryption, signing, decryption and remote key
 * lookup, checked through its printed output, its ring files, gpg and the BouncyCastle library.
 * KeysFixture builds two key pairs once for the class; each test gets its own copy of those rings,
 * so changes made by one test never reach another. RunIn and Gpg are static so the notification
 * tests can make keys and verify mails with them, and KeyID reads a key id out of the program's
 * key report.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Xunit;

namespace SecuBat.Tests
{
	/// <summary>
	/// Alice and Bob, made once by the program's -genk, in a folder the tests copy their rings from.
	/// </summary>
	public class KeysFixture
	{
		/// <summary>
		/// Both key pairs are made once, in this folder, and every test copies the rings from here.
		/// </summary>
		public readonly string Folder = TestHelper.NewFolder();

		public KeysFixture()
		{
			// The -genk arguments are key size, passphrase, name, mail, comment, expiry year,
			// month and day, two flags and the key type; the program writes the new pair into the
			// rings of the folder it runs in.
			SharpPrivacyTests.RunIn(Folder, "-genk", "1024", "alicepw", "Alice", "alice@example.org", "", "2030", "1", "1", "true", "true", "1");
			SharpPrivacyTests.RunIn(Folder, "-genk", "1024", "bobpw", "Bob", "bob@example.org", "", "2031", "1", "1", "true", "true", "1");
		}
	}

	public class SharpPrivacyTests : IClassFixture<KeysFixture>
	{
		private readonly string _dir;

		public SharpPrivacyTests(KeysFixture keys)
		{
			// xUnit makes a new instance per test, so each test works in its own folder with fresh
			// copies of both rings.
			_dir = TestHelper.NewFolder();
			foreach (string ring in new[] { "pubring.asc", "secring.asc" })
				File.Copy(Path.Combine(keys.Folder, ring), Path.Combine(_dir, ring));
		}

		/// <summary>
		/// What TestLibrary prints after the listing, for a run in dir.
		/// </summary>
		public static string RunIn(string dir, params string[] args)
		{
			string output = TestHelper.Run(Path.Combine(TestHelper.Bin, "SharpPrivacy.exe"), dir, "", args);
			// Everything before the operation marker, such as the ring listing, is dropped; output
			// without the marker is returned whole.
			int operation = output.IndexOf("Executing requested operation");
			return operation < 0 ? output : output.Substring(operation);
		}

		private string Run(params string[] args)
		{
			return RunIn(_dir, args);
		}

		private string KeyID(string userID, string format)
		{
			string report = Run("-vk", userID, format);
			// The id is the rest of the line after the 15-character Verifying Key prefix, in
			// whatever form the format argument asks for.
			int start = report.IndexOf("Verifying Key: ") + 15;
			return report.Substring(start, report.IndexOf('\n', start) - start).Trim();
		}

		public static string Gpg(string home, params string[] args)
		{
			// --batch keeps gpg from prompting and --homedir keeps it in the given folder, away
			// from any user keyring; standard output and error are returned together.
			ProcessStartInfo info = new ProcessStartInfo("gpg", "--batch --homedir \"" + home + "\" " + String.Join(" ", args));
			info.UseShellExecute = false;
			info.RedirectStandardError = true;
			info.RedirectStandardOutput = true;
			using (Process gpg = Process.Start(info))
			{
				string output = gpg.StandardOutput.ReadToEnd() + gpg.StandardError.ReadToEnd();
				gpg.WaitForExit();
				return output;
			}
		}

		[Fact]
		public void ListsTheRingsAndShowsTheUsageForNoBadOrIncompleteOptions()
		{
			// With no arguments, the program prints the ring listing and the usage text.
			string listing = TestHelper.Run(Path.Combine(TestHelper.Bin, "SharpPrivacy.exe"), _dir, "");
			// Dashes are removed so the separator lines cannot break the match between the heading
			// and the two user ids.
			Assert.Matches("Public KeyRing keys:[^*]*Alice <alice@example.org>\nBob <bob@example.org>", listing.Replace("-", ""));
			Assert.Contains("Alice <alice@example.org>   \n", listing);
			Assert.Contains("LDAP Service: ldap://127.0.0.1:3890", listing);
			Assert.Contains("Usage of Sharp Privacy Library", listing);
			Assert.Contains("Invalid Input Option Error Occurred", Run("-x"));
			// An option missing its arguments prints both the error and the usage text.
			string missing = Run("-e", "Bob");
			Assert.Contains("An Error Occurred", missing);
			Assert.Contains("Usage of Sharp Privacy Library", missing);
			// A recipient that has no key gives the public-key-not-found message.
			Assert.Contains("Chiave pubblica non trovata", Run("-e", "Nobody", "file"));
		}

		[Fact]
		public void GenerateKeyAddsAKeyPairWithUserIDAndEncryptionSubkey()
		{
			// With a comment given, the user id reads as name (comment) followed by the mail; the
			// report finds one subkey, so splitting on the subkey text gives two pieces.
			Run("-genk", "1024", "carolpw", "Carol", "carol@example.org", "tester", "2032", "6", "30", "true", "false", "1");
			string report = Run("-vk", "carol", "X");
			Assert.Contains("Certified user id: Carol (tester) <carol@example.org>  Primary: True  Revoked: False", report);
			Assert.Contains("2032", report);
			Assert.Equal(2, report.Split(new[] { "Found subkey" }, StringSplitOptions.None).Length);
			Assert.Contains("Invalid Signs: 0", report);
			// Key type 17 is refused, while type 1 is the one used everywhere else.
			Assert.Contains("Key type 17 is not supported", Run("-genk", "1024", "pw", "Dave", "d@x", "", "2030", "1", "1", "true", "true", "17"));
			string before = File.ReadAllText(Path.Combine(_dir, "pubring.asc"));
			// An expiry in the past is refused, and the public ring stays byte for byte as it was.
			Assert.Contains("The expiration date " + new DateTime(2020, 1, 1) + " is not in the future",
				Run("-genk", "1024", "oldpw", "Old", "old@example.com", "", "2020", "1", "1", "true", "true", "1"));
			Assert.Equal(before, File.ReadAllText(Path.Combine(_dir, "pubring.asc")));
		}

		[Fact]
		public void GenerateSubkeyBindsANewSubkey()
		{
			Run("-gensk", "1024", "alicepw", "Alice", "2029", "5", "5", "true");
			string report = Run("-vk", "Alice", "X");
			// After -gensk the report finds two subkeys, so the split yields three pieces.
			Assert.Equal(3, report.Split(new[] { "Found subkey" }, StringSplitOptions.None).Length);
			Assert.Contains("2029", report);
			Assert.Contains("Invalid Signs: 0", report);
		}

		[Fact]
		public void AddUserIDSelfCertifiesItAndAWrongPassphraseIsRefused()
		{
			string before = File.ReadAllText(Path.Combine(_dir, "pubring.asc"));
			// A wrong passphrase is refused and leaves the public ring unchanged.
			Assert.Contains("Wrong passphrase for key", Run("-adduid", "Alice Work", "alice@work.example", "office", "wrong", "Alice", "true"));
			Assert.Equal(before, File.ReadAllText(Path.Combine(_dir, "pubring.asc")));

			Run("-adduid", "Alice Work", "alice@work.example", "office", "alicepw", "Alice", "true");
			string report = Run("-vk", "Alice", "X");
			Assert.Contains("Certified user id: Alice Work (office) <alice@work.example>  Primary: False", report);
			Assert.Contains("Invalid Signs: 0", report);
			// The listing shows both user ids of the key on one line, separated by three spaces.
			Assert.Contains("Alice <alice@example.org>   Alice Work (office) <alice@work.example>", TestHelper.Run(Path.Combine(TestHelper.Bin, "SharpPrivacy.exe"), _dir, ""));
		}

		[Fact]
		public void ChangePrimaryUserIDMakesAnotherUserIDPrimary()
		{
			Run("-adduid", "Alice Work", "alice@work.example", "", "alicepw", "Alice", "true");
			// -cpuid takes the user id to make primary, the key id in the D form and the
			// passphrase.
			Run("-cpuid", "Alice Work <alice@work.example>", KeyID("Alice", "D"), "alicepw");
			string report = Run("-vk", "Alice", "X");
			Assert.Contains("Certified user id: Alice Work <alice@work.example>  Primary: True", report);
			Assert.Contains("Certified user id: Alice <alice@example.org>  Primary: False", report);
		}

		[Fact]
		public void SignKeyCertifiesAUserIDOfAnotherKey()
		{
			// The arguments are the target key, a fragment of its user id, the signing key, its
			// passphrase and the remaining signature options; the signer then shows in the report
			// by its key id.
			Run("-sigk", "Alice", "alice@", "Bob", "bobpw", "true", "2029", "1", "1", "true");
			Assert.Contains("signer: " + KeyID("Bob", "X") + " Bob <bob@example.org> Revoked: False", Run("-vk", "Alice", "X"));
		}

		[Fact]
		public void SetTrustShowsTrustLevelAndAmountInTheKeyReport()
		{
			Run("-st", "Alice", "alice@", KeyID("Bob", "D"), "bobpw", "1", "120");
			// The trust level and amount follow the revoked flag directly, with no separator.
			Assert.Contains("signer: " + KeyID("Bob", "X") + " Bob <bob@example.org> Revoked: FalseTrust level: 1 Trust Amount: 120", Run("-vk", "Alice", "X"));
		}

		[Fact]
		public void RevokeCertificateMarksTheSignersCertificationRevoked()
		{
			Run("-sigk", "Alice", "alice@", "Bob", "bobpw", "true", "2029", "1", "1", "true");
			Run("-rcert", "Alice", "alice@", "Bob", "bobpw", "true");
			Assert.Contains("Bob <bob@example.org> Revoked: True", Run("-vk", "Alice", "X"));
		}

		[Fact]
		public void RevokeSubkeyMarksTheSubkeyRevoked()
		{
			string report = Run("-vk", "Alice", "D");
			// The subkey id runs from the end of the 14-character Found subkey prefix to the next
			// space.
			int start = report.IndexOf("Found subkey: ") + 14;
			string subkey = report.Substring(start, report.IndexOf(' ', start) - start);
			Run("-rsubkey", subkey, "Alice", "alicepw", "true");
			Assert.Contains("Found subkey: " + subkey + " Revoked: True", Run("-vk", "Alice", "D"));
		}

		[Fact]
		public void RevokeKeyMarksTheKeyRevoked()
		{
			Assert.Contains("Revoked: False", Run("-vk", "Bob", "X"));
			Run("-rkey", "Bob", "Bob", "bobpw", "true");
			Assert.Contains("Revoked: True", Run("-vk", "Bob", "X"));
			string file = Path.Combine(_dir, "revoked.txt");
			File.WriteAllText(file, "to a revoked key");
			// Encrypting to a revoked key is refused and writes no .asc file.
			Assert.Contains("has no usable encryption key", Run("-e", "Bob", file));
			Assert.False(File.Exists(file + ".asc"));
		}

		[Fact]
		public void SavedKeyPairIsReadByGpg()
		{
			// -skp writes the public and secret key files as the given prefix plus _public.asc and
			// _secret.asc.
			Run("-skp", "Bob", Path.Combine(_dir, "bob"));
			string home = TestHelper.NewFolder();
			Assert.Contains("imported: 1", Gpg(home, "--import", Path.Combine(_dir, "bob_public.asc")));
			Assert.Contains("secret keys imported: 1", Gpg(home, "--import", Path.Combine(_dir, "bob_secret.asc")));
		}

		[Fact]
		public void KeyReportListsForgedCertificationsAsInvalid()
		{
			PgpPublicKeyRing ring;
			using (Stream input = File.OpenRead(Path.Combine(_dir, "pubring.asc")))
				ring = new PgpPublicKeyRingBundle(PgpUtilities.GetDecoderStream(input)).GetPublicKeyRing(Convert.ToInt64(KeyID("Alice", "X"), 16));
			PgpPublicKey master = ring.GetPublicKey();
			// The self-certifications of the real user id are attached to a new user id; they were
			// made over the real id, so they cannot verify on the new one.
			foreach (PgpSignature selfCertification in master.GetSignaturesForId("Alice <alice@example.org>"))
				master = PgpPublicKey.AddCertification(master, "Mallory <mallory@example.org>", selfCertification);
			using (Stream output = File.Create(Path.Combine(_dir, "pubring.asc")))
			using (ArmoredOutputStream armor = new ArmoredOutputStream(output))
				PgpPublicKeyRing.InsertPublicKey(ring, master).Encode(armor);

			string report = Run("-vk", "Alice", "X");
			// The report counts the forged signatures as invalid and marks the new user id
			// invalid.
			Assert.Contains("Invalid Signs: 2", report);
			Assert.Contains("Signature by " + KeyID("Alice", "X") + " Invalid", report);
			Assert.Contains("Invalid User ID: Mallory <mallory@example.org> Invalid", report);
		}

		[Fact]
		public void EncryptedFileDecryptsToTheSameBytes()
		{
			string file = Path.Combine(_dir, "plain.bin");
			// The bytes include 0, 255, CR and LF, so any text handling of the data would change
			// them.
			File.WriteAllBytes(file, new byte[] { 0, 1, 2, 255, 10, 13 });
			Run("-e", "Bob", file);
			// Plain encryption carries no signature, and the decryption says so.
			Assert.Contains("is not signed", Run("-d", file + ".asc", "-p", "bobpw", "-o", file + ".out"));
			Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(file + ".out"));
		}

		[Fact]
		public void EncryptedAndSignedFileDecryptsAndVerifiesHereAndInGpg()
		{
			string file = Path.Combine(_dir, "letter.txt");
			File.WriteAllText(file, "for Bob from Alice\n");
			Run("-e", "Bob", "-s", "Alice", "-p", "alicepw", file);
			Assert.Contains("Good signature from \"Alice <alice@example.org>\"", Run("-dv", file + ".asc", "-p", "bobpw", "-o", file + ".out"));
			Assert.Equal("for Bob from Alice\n", File.ReadAllText(file + ".out"));

			Run("-skp", "Bob", Path.Combine(_dir, "bob"));
			Run("-skp", "Alice", Path.Combine(_dir, "alice"));
			string home = TestHelper.NewFolder();
			// gpg decrypts with the exported secret key and checks the signature against the
			// exported public key.
			Gpg(home, "--import", Path.Combine(_dir, "bob_secret.asc"), Path.Combine(_dir, "alice_public.asc"));
			// Loopback pinentry lets gpg take the passphrase from the command line in batch mode.
			string gpg = Gpg(home, "--pinentry-mode loopback --passphrase bobpw --output", file + ".gpg", "--decrypt", file + ".asc");
			Assert.Contains("Good signature from \"Alice <alice@example.org>\"", gpg);
			Assert.Equal("for Bob from Alice\n", File.ReadAllText(file + ".gpg"));
		}

		[Fact]
		public void SignedFileWithTheMessageVerifies()
		{
			string file = Path.Combine(_dir, "note.txt");
			File.WriteAllText(file, "signed by Alice");
			// With the final flag true, the signed output holds the message, so verifying it
			// writes the message back out.
			Run("-s", "Alice", "-p", "alicepw", file, "true");
			Assert.Contains("Good signature from \"Alice <alice@example.org>\"", Run("-v", file + ".asc", "-o", file + ".out"));
			Assert.Equal("signed by Alice", File.ReadAllText(file + ".out"));
		}

		[Fact]
		public void DetachedSignatureVerifiesUntilTheFileChanges()
		{
			string file = Path.Combine(_dir, "note.txt");
			File.WriteAllText(file, "signed by Bob");
			// With the flag false, the signature goes to a separate .sig file; -dv is then given
			// the data file and, after -e, the signature file.
			Run("-s", "Bob", "-p", "bobpw", file, "false");
			Assert.Contains("Good signature from \"Bob <bob@example.org>\"", Run("-dv", file, "-p", "", "-e", file + ".sig"));
			// One added character is enough for the same signature to be reported BAD.
			File.WriteAllText(file, "signed by Bob!");
			Assert.Contains("BAD signature from \"Bob <bob@example.org>\"", Run("-dv", file, "-p", "", "-e", file + ".sig"));
		}

		[Fact]
		public void DecryptionNeedsTheRightPassphraseAndASecretKeyOfTheRing()
		{
			string file = Path.Combine(_dir, "secret.txt");
			File.WriteAllText(file, "for Bob");
			Run("-e", "Bob", file);
			// The other key's passphrase is refused for the recipient's key.
			Assert.Contains("Wrong passphrase for key", Run("-d", file + ".asc", "-p", "alicepw", "-o", file + ".out"));
			Run("-skp", "Alice", Path.Combine(_dir, "alice"));
			// The secret ring now holds only a key that the file was not encrypted to.
			File.Copy(Path.Combine(_dir, "alice_secret.asc"), Path.Combine(_dir, "secring.asc"), true);
			Assert.Contains("No secret key of the ring can decrypt", Run("-d", file + ".asc", "-p", "alicepw", "-o", file + ".out"));
			// A failed decryption leaves no output file.
			Assert.False(File.Exists(file + ".out"));
		}

		[Fact]
		public void RemoteKeysAreListedByUserIDAndFetchedByKeyID()
		{
			// -f searches the LDAP key server by user id text and lists each match by key id; a
			// search with no match lists no user id at all.
			string list = Run("-f", "keyholder");
			Assert.Contains("95D0848B   Carol Keyholder <carol@example.org>", list);
			Assert.Contains("C549D353   Dave Keyholder <dave@example.org>", list);
			Assert.DoesNotContain("Erin", list);
			Assert.DoesNotContain("<", Run("-f", "nobody"));
		}

		[Fact]
		public void RemoteKeyIsWrittenAsGpgReadsItAfterItsLengthPrefix()
		{
			string file = Path.Combine(_dir, "carol.key");
			// -fd fetches the key by id into the file; the written key starts with a length
			// prefix, which BinaryReader.ReadString reads before giving back the armored text that
			// gpg imports.
			Assert.Contains("Key retrieved.", Run("-fd", "95D0848B", file));
			string key;
			using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
				key = reader.ReadString();
			File.WriteAllText(file + ".asc", key);
			Assert.Contains("\"Carol Keyholder <carol@example.org>\" imported", Gpg(TestHelper.NewFolder(), "--import", file + ".asc"));
		}

		[Fact]
		public void RemoteSearchWithTheServerDownPrintsTheError()
		{
			// The LDAP port in the config becomes 1, where no server is listening.
			string app = TestHelper.CopyApp("SharpPrivacy.exe", config => config.Replace("\"3890\"", "\"1\""));
			string output = TestHelper.Run(Path.Combine(app, "SharpPrivacy.exe"), _dir, "", "-f", "carol");
			Assert.Contains("Cannot connect to the LDAP key server 127.0.0.1:1", output);
			Assert.Contains("An Error Occurred", output);
		}
	}
}
