using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;

namespace ExchangeProbe
{
	public class RegistrationKey
	{
		private const string	Key = "asdfghjk";
		private const string	Vector = "12345678";


		/// <summary>
		/// Formats the date with the invariant culture so that Decrypt can parse it back on any
		/// machine culture.
		/// </summary>
		public static string Encrypt(DateTime date)
		{
			string					plainText = date.ToString(CultureInfo.InvariantCulture);

			// Create a new instance of the DESCryptoServiceProvider
			DESCryptoServiceProvider  des = new DESCryptoServiceProvider();

			// Create a new MemoryStream to hold encrption results
			MemoryStream              ms = new MemoryStream();

			// Create Encrypter
			CryptoStream              encStream = new CryptoStream(ms,
																 des.CreateEncryptor(Encoding.ASCII.GetBytes(Key), 
																				     Encoding.ASCII.GetBytes(Vector)), 
																 CryptoStreamMode.Write);

			// Write the string to be encrypted to the encrypter
			StreamWriter            sw = new StreamWriter(encStream);
			// WriteLine appends a newline, and Decrypt's ReadLine strips it.
			sw.WriteLine(plainText);

			// Closing the writer flushes and closes the CryptoStream, which writes the final
			// padded block. ToArray must come after this.
			sw.Close();
			encStream.Close();

			// Get the encrypted bytes from the memory stream.
			byte[]					buffer = ms.ToArray();
			ms.Close();

			// Encode results to BAE64.
			return Convert.ToBase64String(buffer);
		}

		/// <summary>
		/// Throws FormatException for bad Base64 text, and CryptographicException if the bytes
		/// don't decrypt with the same key and vector.
		/// </summary>
		public static DateTime Decrypt(string CypherText)
		{
			// Convert the encrypted text string to a byte array
			byte[]					buffer = Convert.FromBase64String(CypherText);

			DESCryptoServiceProvider des = new DESCryptoServiceProvider();

			// Create stream for the encrypted bytes
			Stream                  ms = new MemoryStream(buffer, 0, buffer.Length);

			// Create encrypt stream
			CryptoStream            encStream = new CryptoStream(ms,
										des.CreateDecryptor(Encoding.ASCII.GetBytes(Key), 
													        Encoding.ASCII.GetBytes(Vector)), 
												CryptoStreamMode.Read);

			// Read the decrypted plaintext
			StreamReader            sr = new StreamReader(encStream);
			string                  result = sr.ReadLine();

			sr.Close();
			encStream.Close();
			ms.Close();

			// Parses with the same invariant culture that Encrypt used.
			return DateTime.Parse(result, CultureInfo.InvariantCulture);
		}
	}
}
