/*
 * Provides symmetric AES-style encryption with a 32-byte key and 16-byte IV, and builds several
 * storage formats on top of it. The formats are password strings, password-derived blobs,
 * certificate-wrapped blobs, DPAPI blobs and encrypted files. Most byte formats start with a
 * format byte of 1 before the IV and ciphertext. The final buffer is scrambled with the reversible
 * simple_flip, and the matching unprotect method reverses each layer in the opposite order. Errors
 * during decryption are rethrown as the nested exception types, which give the caller one
 * exception type per format. FILE writes a fixed 12-byte header plus IV ahead of the stream's
 * ciphertext, and it checks that header before decrypting.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

namespace TalriVia.Security {
	/// <summary>
	/// Holds the cipher objects behind one CryptoStream. Each field is null until set, so Dispose
	/// can run on a partly built instance.
	/// </summary>
	public struct CRYPTO : IDisposable {
		public class DecryptPasswordException : Exception {
			public DecryptPasswordException(string message, Exception inner_e)
				: base("Cannot decrypt password: " + message, inner_e) { }
		}

		public class PasswordUnprotectException : Exception {
			public PasswordUnprotectException(string message, Exception inner_e)
				: base("Cannot decrypt: " + message, inner_e) { }
		}

		public class X509UnprotectException : Exception {
			public X509UnprotectException(string message, Exception inner_e)
				: base("Cannot decrypt: " + message, inner_e) { }
		}

		public class CertNotFoundException : Exception {
			public CertNotFoundException(string message) : base(message) { }
		}

		public class X509Exception : Exception {
			public X509Exception(string message, Exception inner_e)
				: base("Encryption key not found: " + message, inner_e) { }
		}

		public class FileNotEncryptedException : Exception {
			public FileNotEncryptedException(string filename) : base(string.Format("File '{0}' is not encrypted.", filename)) { }
		}

		public const int SALT_LENGTH = 16;
		public const int IV_LENGTH = 16;
		public const int KEY_LENGTH = 32;

		/// <summary>
		/// Owns the cipher settings; encryptor and crypto_stream are both created from it, and
		/// Dispose releases all three.
		/// </summary>
		RijndaelManaged symmetricKey;
		ICryptoTransform encryptor;
		public CryptoStream crypto_stream;

		private const int PROTECT_WRAP_LENGTH = 14;
		private const int X509_FIXED_LEN = 19;

		/// <summary>
		/// Derives the 32-byte key from the salt and passphrase through create_key, then defers to
		/// the key-based constructor.
		/// </summary>
		public CRYPTO(Stream storage_stream, byte[] IV, byte[] passPhraseSaltBytes, byte[] passPhraseBytes,
				CryptoStreamMode mode, int KeyIterations = 1000, string hashAlgorithm = null)
				: this(storage_stream, IV, create_key(passPhraseSaltBytes, passPhraseBytes, KeyIterations, hashAlgorithm), mode) { }

		public CRYPTO(Stream storage_stream, byte[] IV, byte[] KeyBytes, CryptoStreamMode mode) {
			// Assigning default first gives every field a value, which a struct needs before
			// Dispose can be called on this in the catch below.
			this = default(CRYPTO);

			try {

				// Argument checks run inside the try, so a bad IV or key reaches the catch, which
				// disposes whatever exists and rethrows.
				if (IV == null || IV.Length != IV_LENGTH)
					throw new ArgumentException("Invalid IV");
				if (KeyBytes == null || KeyBytes.Length != KEY_LENGTH)
					throw new ArgumentException("Invalid key");

				symmetricKey = new RijndaelManaged();

				// Write mode builds an encryptor and Read mode a decryptor. The final true keeps
				// storage_stream open when the CryptoStream is disposed, so the caller still owns
				// it.
				crypto_stream = new CryptoStream(storage_stream,
					encryptor = mode == CryptoStreamMode.Write ? symmetricKey.CreateEncryptor(KeyBytes, IV)
								: symmetricKey.CreateDecryptor(KeyBytes, IV), mode, true);

			}
			catch {
				Dispose();
				throw;
			}
		}

		/// <summary>
		/// Disposes in reverse order of creation and nulls each field, so a second call does
		/// nothing.
		/// </summary>
		public void Dispose() {
			if (crypto_stream != null) {
				crypto_stream.Dispose();
				crypto_stream = null;
			}
			if (encryptor != null) {
				encryptor.Dispose();
				encryptor = null;
			}
			if (symmetricKey != null) {
				symmetricKey.Dispose();
				symmetricKey = null;
			}
		}

		public static byte[] create_key(byte[] salt, byte[] password, int iterations = 1000, string hash_algorithm = null) {
			// PBKDF2 with SHA-256 unless a hash name is given. The same salt, password, iterations
			// and hash always yield the same 32 bytes, so decryption must pass the values used to
			// encrypt.
			using (var pk = new Rfc2898DeriveBytes(password, salt, iterations, (hash_algorithm == null) ? HashAlgorithmName.SHA256 : new HashAlgorithmName(hash_algorithm)))
				return pk.GetBytes(KEY_LENGTH);
		}

		public static byte[] create_key(byte[] salt, string password, int iterations = 1000, string hash_algorithm = null) {
			return create_key(salt, Utils.utf8_no_bom.GetBytes(password), iterations, hash_algorithm);
		}

		public static byte[] create_random_bytes(int length) {
			return create_random_bytes(new byte[length]);
		}

		/// <summary>
		/// Fills the given array in place and returns that same array.
		/// </summary>
		public static byte[] create_random_bytes(byte[] array) {
			using (var rng = RandomNumberGenerator.Create())
				rng.GetBytes(array);
			return array;
		}

		public static byte[] encrypt(byte[] clear_bytes, byte[] IV, byte[] KeyBytes) {

			// The extra 64 bytes only set the starting capacity. The stream grows as needed.
			MemoryStream ms = new MemoryStream(clear_bytes.Length + 64);

			using (var enc_stream = new CRYPTO(ms, IV, KeyBytes, CryptoStreamMode.Write))
				using (var crypto_stream = enc_stream.crypto_stream) {

					crypto_stream.Write(clear_bytes, 0, clear_bytes.Length);
					// FlushFinalBlock writes the padded last block. Without it, the trailing
					// partial block would be missing from ms.
					crypto_stream.FlushFinalBlock();
				}

			return ms.ToArray();
		}

		public static byte[] decrypt(byte[] encrypted_bytes, byte[] IV, byte[] KeyBytes) {

			// Padding makes the ciphertext at least as long as the plaintext, so a buffer of the
			// ciphertext's length holds the result. It is then shrunk to the count Read reports.
			byte[] bytes = new byte[encrypted_bytes.Length];

			using (var dec_stream = new CRYPTO(new MemoryStream(encrypted_bytes), IV, KeyBytes, CryptoStreamMode.Read))
				using (var crypto_stream = dec_stream.crypto_stream) {

					Array.Resize(ref bytes, crypto_stream.Read(bytes, 0, bytes.Length));
				}

			return bytes;
		}

		public static string encrypt_password(string password, byte[] KeyBytes) {

			// An empty or null password maps to an empty string, and decrypt_password maps it
			// back.
			if (string.IsNullOrEmpty(password))
				return string.Empty;

			// prepend / append random text

			byte[] RND_bytes = create_random_bytes(6);

			// Base64 of 3 bytes is always 4 ASCII characters, so the cleartext is 4 random
			// characters, the password, then 4 more. decrypt_password strips exactly these.
			byte[] clear_bytes = Utils.utf8_no_bom.GetBytes(Convert.ToBase64String(RND_bytes, 0, 3) + password + Convert.ToBase64String(RND_bytes, 3, 3));

			// encrypt

			byte[] IV = create_random_bytes(IV_LENGTH);

			byte[] encrypted_bytes = encrypt(clear_bytes, IV, KeyBytes);

			// wrap

			byte[] wrapped_bytes = new byte[encrypted_bytes.Length + 17];

			// Layout is 1 format byte, the 16-byte IV, then the ciphertext. That is 17 bytes over
			// the ciphertext length, matching the buffer size.
			MemoryStream wrapped_ms = new MemoryStream(wrapped_bytes);

			wrapped_ms.WriteByte(1);
			wrapped_ms.Write(IV, 0, IV_LENGTH);
			wrapped_ms.Write(encrypted_bytes, 0, encrypted_bytes.Length);

			// The buffer is scrambled before Base64 so the stored text does not show the format
			// byte or IV directly.
			return Convert.ToBase64String(simple_flip(wrapped_bytes));
		}

		public static string decrypt_password(string password, byte[] KeyBytes) {

			if (string.IsNullOrEmpty(password))
				return string.Empty;

			Exception e;

			try {

				// Base64 errors, a wrong key and bad padding all land in the catch and come out as
				// DecryptPasswordException.
				byte[] wrapped_bytes = simple_unflip(Convert.FromBase64String(password));

				MemoryStream ms = new MemoryStream(wrapped_bytes);

				if (ms.ReadByte() == 1) {

					BinaryReader br = new BinaryReader(ms);

					byte[] IV = br.ReadBytes(IV_LENGTH);

					// The ciphertext is everything after the 17 header bytes. After decryption,
					// offset 4 and length minus 8 drop the 4 random characters on each side.
					byte[] encrypted_bytes = br.ReadBytes(wrapped_bytes.Length - 17);

					// decrypt

					byte[] decrypted_bytes = decrypt(encrypted_bytes, IV, KeyBytes);

					//unwrap

					return Utils.utf8_no_bom.GetString(decrypted_bytes, 4, decrypted_bytes.Length - 8);
				}

				// Reached only when the first byte is not 1.
				e = new DecryptPasswordException("Unrecognized format", null);

			}
			catch (Exception ex) {
				e = new DecryptPasswordException(ex.Message, ex);
			}

			throw e;
		}

		/// <summary>
		/// Puts 7 random bytes before and 7 after the data, 14 in all. It returns the wrapped copy
		/// and also hands back the stream rewound to 0, so the caller can write its output over it.
		/// </summary>
		private static byte[] protect_wrap(byte[] clear_bytes, out MemoryStream ms) {
			MemoryStream wrapped_ms = new MemoryStream(clear_bytes.Length + PROTECT_WRAP_LENGTH);

			byte[] RND = create_random_bytes(PROTECT_WRAP_LENGTH);

			wrapped_ms.Write(RND, 0, 7);
			wrapped_ms.Write(clear_bytes, 0, clear_bytes.Length);
			wrapped_ms.Write(RND, 7, 7);
			wrapped_ms.Position = 0;

			ms = wrapped_ms;

			return wrapped_ms.ToArray();
		}

		private static byte[] protect_unwrap(byte[] decrypted_bytes) {
			// Drops 7 bytes from each end and undoes protect_wrap. The input must hold at least 14
			// bytes.
			byte[] bytes = new byte[decrypted_bytes.Length - PROTECT_WRAP_LENGTH];
			Buffer.BlockCopy(decrypted_bytes, 7, bytes, 0, bytes.Length);
			return bytes;
		}

		// add safety layers to stored encrypted passwords

		public static byte[] password_protect(byte[] bytes, string password, int iterations = 100000, string hash_algorithm = null) {
			// wrap

			MemoryStream ms;

			// A fresh random salt and IV per call make two protections of the same bytes differ.
			byte[] wrapped_bytes = protect_wrap(bytes, out ms);

			// encrypt

			byte[] key_salt = create_random_bytes(SALT_LENGTH);

			// The default 100000 iterations and the hash name must match those given to
			// password_unprotect.
			byte[] encryption_key = create_key(key_salt, password, iterations, hash_algorithm);

			byte[] IV = create_random_bytes(IV_LENGTH);

			byte[] encrypted_bytes = encrypt(wrapped_bytes, IV, encryption_key);

			// wrap

			ms.WriteByte(1);
			// Output is written from position 0 over the wrapped cleartext. 1 + 16 + 16 bytes plus
			// a padded ciphertext longer than the wrapped bytes fully replaces it.
			ms.Write(key_salt, 0, SALT_LENGTH);
			ms.Write(IV, 0, IV_LENGTH);
			ms.Write(encrypted_bytes, 0, encrypted_bytes.Length);

			return simple_flip(ms.ToArray());
		}

		public static byte[] password_unprotect(byte[] bytes, string password, int iterations = 100000, string hash_algorithm = null) {
			Exception e;

			try {

				// The input is cloned because simple_unflip changes its buffer in place, and the
				// caller's array must stay intact.
				MemoryStream ms = new MemoryStream(simple_unflip((byte[])bytes.Clone()));

				if (ms.ReadByte() == 1) {

					BinaryReader br = new BinaryReader(ms);

					byte[] key_salt = br.ReadBytes(SALT_LENGTH);

					byte[] encryption_key = create_key(key_salt, password, iterations, hash_algorithm);

					byte[] IV = br.ReadBytes(IV_LENGTH);

					// The format byte, salt and IV come before the ciphertext.
					byte[] wrapped_bytes = br.ReadBytes(bytes.Length - (1 + SALT_LENGTH + IV_LENGTH));

					byte[] decrypted_bytes = decrypt(wrapped_bytes, IV, encryption_key);

					return protect_unwrap(decrypted_bytes);
				}

				e = new PasswordUnprotectException("Unrecognized format", null);

			}
			catch (Exception ex) {
				// A wrong password usually fails in padding removal with a CryptographicException,
				// reported here as an invalid password.
				e = new PasswordUnprotectException(ex is CryptographicException ? "Invalid password" : ex.Message, ex);
			}

			throw e;
		}

		public static byte[] X509_protect_key(byte[] key_bytes, X509Certificate2 cert, string cert_subject = null) {
			// Without a certificate, one is looked up by subject, and the lookup's
			// CertNotFoundException is thrown as is.
			Exception e;

			if (cert == null)
				if ((cert = find_cert(cert_subject, null, out e)) == null)
					throw e;

			RSACryptoServiceProvider publicKey;

			try {
				// Requires an RSA key held by RSACryptoServiceProvider. Any other key type fails
				// the cast and becomes X509Exception.
				publicKey = (RSACryptoServiceProvider)cert.PublicKey.Key;
			}
			catch (Exception ex) {
				throw new X509Exception(ex.Message, ex);
			}

			// true selects OAEP padding. X509_unprotect_key must decrypt with the same choice.
			return publicKey.Encrypt(key_bytes, true);
		}

		public static byte[] X509_unprotect_key(byte[] key_bytes, X509Certificate2 cert, string cert_subject = null) {
			Exception e;

			if (cert == null)
				if ((cert = find_cert(cert_subject, null, out e)) == null)
					throw e;

			RSACryptoServiceProvider privateKey;

			try {
				// Needs the certificate's private key. A certificate holding only the public key
				// cannot unprotect.
				privateKey = (RSACryptoServiceProvider)cert.PrivateKey;
			}
			catch (Exception ex) {
				throw new X509Exception(ex.Message, ex);
			}

			return privateKey.Decrypt(key_bytes, true);
		}

		public static byte[] X509_protect(byte[] bytes, X509Certificate2 cert, string cert_subject = null) {
			Exception e;

			if (cert == null)
				if ((cert = find_cert(cert_subject, null, out e)) == null)
					throw e;

			// wrap

			MemoryStream ms;

			// A random 32-byte key encrypts the data, and only that key is encrypted with the
			// certificate.
			byte[] wrapped_bytes = protect_wrap(bytes, out ms);

			// encrypt

			byte[] encryption_key = create_random_bytes(KEY_LENGTH);

			byte[] encrypted_key = X509_protect_key(encryption_key, cert);

			byte[] IV = create_random_bytes(IV_LENGTH);

			byte[] encrypted_bytes = encrypt(wrapped_bytes, IV, encryption_key);

			// wrap

			BinaryWriter bw = new BinaryWriter(ms);

			bw.Write((byte)1);
			// The length is stored as a little-endian Int16 so the reader knows where the
			// encrypted key ends and the IV begins.
			bw.Write((short)encrypted_key.Length);
			bw.Write(encrypted_key);
			bw.Write(IV);
			bw.Write(encrypted_bytes);
			bw.Flush();

			return simple_flip(ms.ToArray());
		}

		public static byte[] X509_unprotect(byte[] bytes, X509Certificate2 cert, string cert_subject = null) {
			Exception e = null;

			try {

				// If find_cert returns null, e holds its exception and the block is skipped, so
				// that exception is thrown unwrapped.
				if (cert == null)
					cert = find_cert(cert_subject, null, out e);

				if (cert != null) {

					MemoryStream ms = new MemoryStream(simple_unflip((byte[])bytes.Clone()));

					if (ms.ReadByte() == 1) {

						BinaryReader br = new BinaryReader(ms);

						int encrypted_key_length = br.ReadInt16();

						byte[] encryption_key = X509_unprotect_key(br.ReadBytes(encrypted_key_length), cert);

						byte[] IV = br.ReadBytes(IV_LENGTH);

						// X509_FIXED_LEN is 1 format byte + 2 length bytes + 16 IV bytes = 19. A
						// 256-byte encrypted key in a 500-byte input leaves 500 - 275 = 225
						// ciphertext bytes.
						byte[] wrapped_bytes = br.ReadBytes(bytes.Length - (X509_FIXED_LEN + encrypted_key_length));

						byte[] decrypted_bytes = decrypt(wrapped_bytes, IV, encryption_key);

						return protect_unwrap(decrypted_bytes);
					}

					e = new X509UnprotectException("Unrecognized format", null);
				}

			}
			catch (Exception ex) {
				// Any failure here, including certificate or RSA errors, becomes
				// X509UnprotectException with the original as inner exception.
				e = new X509UnprotectException(ex.Message, ex);
			}

			throw e;
		}

		/// <summary>
		/// Returns the certificate and a null excep, or null and a CertNotFoundException describing
		/// the search.
		/// </summary>
		public static X509Certificate2 find_cert(string x509_subject, string x509_thumbprint, out Exception excep) {
			StoreName[] store_names = { StoreName.TrustedPublisher, StoreName.TrustedPeople, StoreName.My, StoreName.Root };
			// Starts with LocalMachine. If no store there matches, the loop repeats all four
			// stores under CurrentUser, then stops.
			StoreLocation current = StoreLocation.LocalMachine;

			while (true) {

				//StoreLocation.LocalMachine is usually OK, but would fail when service external certs are saved in StoreLocation.CurrentUser

				foreach (StoreName store_name in store_names) {
					using (X509Store store = new X509Store(store_name, current)) {
						store.Open(OpenFlags.ReadOnly);

						// Matches by subject name, and false keeps certificates that fail
						// validation.
						X509Certificate2Collection certs = store.Certificates.Find(X509FindType.FindBySubjectName, x509_subject, false);

						foreach (var cert in certs) {
							// A single match is returned whatever the thumbprint. With several
							// matches only one whose thumbprint equals x509_thumbprint is taken,
							// so a null thumbprint skips them all in that store.
							if (certs.Count > 1 && !cert.Thumbprint.Equals(x509_thumbprint, StringComparison.OrdinalIgnoreCase))
								continue;
							excep = null;
							return cert;
						}
					}
				}

				if (current == StoreLocation.CurrentUser)
					break;

				current = StoreLocation.CurrentUser;
			}

			excep = new CertNotFoundException($"X509 certificate not found: subject '{x509_subject}'{((x509_thumbprint != null) ? $", thumbprint '{x509_thumbprint}'" : string.Empty)}");

			return null;
		}

		public static byte[] system_protect(byte[] bytes) {
			// DPAPI with LocalMachine scope ties the blob to this machine rather than to one user,
			// and system_unprotect must run on the same machine.
			return simple_flip(ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine));
		}

		public static byte[] system_unprotect(byte[] bytes) {
			// Cloned before unflipping so the caller's array is not changed.
			return ProtectedData.Unprotect(simple_unflip((byte[])bytes.Clone()), null, DataProtectionScope.LocalMachine);
		}

		// scramble bytes in place with a rolling XOR key

		public static byte[] simple_flip(byte[] buffer) {
			// Both directions change buffer in place and return that same array.
			return flip(buffer, encode: true);
		}

		public static byte[] simple_unflip(byte[] buffer) {
			return flip(buffer, encode: false);
		}

		/// <summary>
		/// Walks from the last byte to the first. Each byte is XORed with a rolling key, and the
		/// key is then updated from the clear byte.
		/// </summary>
		private static byte[] flip(byte[] buf, bool encode) {
			int i, old;

			byte key = 233;

			// The key depends only on the bytes already processed, so encode and decode see the
			// same key sequence.
			for (i = buf.Length; --i >= 0;) {

				byte old_byte = buf[i];

				byte new_byte;

				// For a last byte of 0 when encoding, 0 ^ 233 = 233 is stored.
				buf[i] = new_byte = (byte)((old = old_byte) ^ key);

				// + binds tighter than ^, so the new key is (key + 71) ^ clear byte. When encoding
				// the clear byte is the input, and when decoding it is the output. That keeps both
				// directions in step.
				key = (byte)(key + 71 ^ (encode ? old : new_byte));
			}

			return buf;
		}

		/// <summary>
		/// Wraps a stream in CRYPTO after handling the file header and IV. The header and IV are
		/// written in Write mode, and only the IV is read in Read mode.
		/// </summary>
		public class FILE : IDisposable {
			public const int HEADER_LENGTH = 12;
			/// <summary>
			/// On a little-endian machine, BitConverter reads the first eight bytes of header_bytes
			/// as this value. The last four header bytes are never checked.
			/// </summary>
			public const ulong HEADER_NUMBER = 0xFB000A0D01434E45;

			public static readonly byte[] header_bytes = { 0x45, 0x4E, 0x43, 0x01, 0x0D, 0x0A, 0x00, 0xfb, 0x00, 0x00, 0x00, 0x00 };

			public CRYPTO crypto;

			/// <summary>
			/// In Read mode the stream must already be past the 12-byte header, because only the IV
			/// is read here.
			/// </summary>
			public FILE(Stream stream, CryptoStreamMode mode, byte[] enc_key) {

				byte[] IV;

				if (mode == CryptoStreamMode.Read) {

					stream.Read(IV = new byte[IV_LENGTH], 0, IV_LENGTH);

				}
				else {

					// Header, then a fresh 16-byte IV, are written before any ciphertext.
					stream.Write(header_bytes, 0, HEADER_LENGTH);
					stream.Write(IV = create_random_bytes(IV_LENGTH), 0, IV_LENGTH);
				}

				crypto = new CRYPTO(stream, IV, enc_key, mode);
			}

			public void Dispose() {
				crypto.Dispose();
			}

			public static void encrypt_file(string src_file, string dst_file, byte[] enc_key) {
				using (var src_stream = new FileStream(src_file, FileMode.Open, FileAccess.Read))
					using (var dst_stream = new FileStream(dst_file, FileMode.Create, FileAccess.Write))
						encrypt_file(src_stream, dst_stream, enc_key);
			}

			public static void encrypt_file(Stream src_stream, Stream dst_stream, byte[] enc_key) {
				using (var cf = new FILE(dst_stream, CryptoStreamMode.Write, enc_key)) {
					// Copies in 24 KB chunks, so the whole source is never held in memory.
					byte[] buffer = new byte[24 * 1024];
					int read;

					while ((read = src_stream.Read(buffer, 0, buffer.Length)) > 0)
						cf.crypto.crypto_stream.Write(buffer, 0, read);

					// Writes the final padded block before the CryptoStream is disposed.
					cf.crypto.crypto_stream.FlushFinalBlock();
				}
			}

			public static void decrypt_file(string src_file, string dst_file, byte[] enc_key) {
				using (var src_stream = new FileStream(src_file, FileMode.Open, FileAccess.Read)) {

					// With restore false, a true result leaves the stream just past the header,
					// which the Read-mode FILE constructor expects.
					if (!is_file_encrypted(src_stream, false))
						throw new FileNotEncryptedException(src_file);

					using (var dst_stream = new FileStream(dst_file, FileMode.Create, FileAccess.Write))
						decrypt_file(src_stream, dst_stream, enc_key);
				}
			}

			/// <summary>
			/// src_stream must be positioned after the header, as decrypt_file(string, ...)
			/// arranges.
			/// </summary>
			public static void decrypt_file(Stream src_stream, Stream dst_stream, byte[] enc_key) {
				using (var cf = new FILE(src_stream, CryptoStreamMode.Read, enc_key)) {
					byte[] buffer = new byte[24 * 1024];
					int read;

					while ((read = cf.crypto.crypto_stream.Read(buffer, 0, buffer.Length)) > 0)
						dst_stream.Write(buffer, 0, read);
				}
			}

			public static bool is_file_encrypted(string filename) {
				using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
					return is_file_encrypted(fs, false);
			}

			public static bool is_file_encrypted(Stream stream, bool restore_position_if_not = true) {
				byte[] header = new byte[HEADER_LENGTH];

				// The position is saved only when it will be restored. A true result always leaves
				// the stream after the header.
				long saved_position = restore_position_if_not ? stream.Position : 0;

				// A stream shorter than 12 bytes, or whose first eight bytes differ, is treated as
				// not encrypted.
				if (stream.Read(header, 0, HEADER_LENGTH) == HEADER_LENGTH && BitConverter.ToUInt64(header, 0) == HEADER_NUMBER)
					return true;

				if (restore_position_if_not)
					stream.Position = saved_position;

				return false;
			}

			/// <summary>
			/// The same header test on an array. Null or fewer than 12 bytes gives false.
			/// </summary>
			public static bool is_file_encrypted(byte[] file_bytes) {
				return file_bytes != null && file_bytes.Length >= HEADER_LENGTH && BitConverter.ToUInt64(file_bytes, 0) == HEADER_NUMBER;
			}
		}
	}
}
