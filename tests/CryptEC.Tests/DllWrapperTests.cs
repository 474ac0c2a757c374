/*
 * Checks the file-level container routines of DllWrapper by their return values and the files they
 * leave. Encoding returns the Base64 length and decoding the byte count, so a round trip is
 * checked both by counts and by the bytes themselves. Missing input gives 0 from every routine and
 * creates no output, while the safe decoder's refusal of a long line still leaves an output file.
 */
using System;
using System.IO;
using CryptoDllMarshallNew;
using Xunit;

namespace CryptEC.Tests
{
	/// <summary>
	/// The Base64 container ("----- BEGIN PKCS7 ...") that the BASE64 output format writes and the
	/// verify and decrypt modes read.
	/// </summary>
	public class DllWrapperTests
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so each test works in its own empty temp
		/// folder.
		/// </summary>
		private readonly string dir = TestUi.Folder();

		[Fact]
		public void ContainerRoundTripsThroughBothDecoders()
		{
			byte[] data = new byte[100];
			new Random(7).NextBytes(data);
			string der = Path.Combine(dir, "a.der"), b64 = Path.Combine(dir, "a.b64");
			File.WriteAllBytes(der, data);

			// 100 bytes are 34 groups of three, rounded up, and each group gives 4 Base64 chars:
			// 34 × 4 = 136. Both decoders return 100, the DER byte count.
			Assert.Equal(136, DllWrapper.EncodeToCryptoARMFormat(der, b64, DllWrapper.CryptoArmEncodeMode.Encrypted));
			Assert.Equal(100, DllWrapper.DecodeFromCryptoARMFormat(b64, Path.Combine(dir, "1")));
			Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "1")));
			Assert.Equal(100, DllWrapper.SafeDecodeFromCryptoARMFormat(b64, Path.Combine(dir, "2")));
			Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "2")));
		}

		[Fact]
		public void DetectionReadsTheMarkerInTheFirst30Chars()
		{
			string der = Path.Combine(dir, "a.der"), b64 = Path.Combine(dir, "a.b64"), late = Path.Combine(dir, "late");
			File.WriteAllBytes(der, new byte[] { 0x30, 0x82, 0x01, 0x00, 0x06 });
			DllWrapper.EncodeToCryptoARMFormat(der, b64, DllWrapper.CryptoArmEncodeMode.Signed);
			// The 30-char marker starts after 14 digits and so ends at char 44, past the first 30,
			// which must make detection fail.
			File.WriteAllText(late, "12345678901234----- BEGIN PKCS7 SIGNED -----\n");

			Assert.True(DllWrapper.CheckIsCryptoARMFormat(b64));
			Assert.False(DllWrapper.CheckIsCryptoARMFormat(der));
			Assert.False(DllWrapper.CheckIsCryptoARMFormat(late));
		}

		[Fact]
		public void MissingInputGivesZeroAndNoOutput()
		{
			string missing = Path.Combine(dir, "missing"), output = Path.Combine(dir, "out");

			Assert.Equal(0, DllWrapper.EncodeToCryptoARMFormat(missing, output, DllWrapper.CryptoArmEncodeMode.Signed));
			Assert.Equal(0, DllWrapper.SafeDecodeFromCryptoARMFormat(missing, output));
			Assert.Equal(0, DllWrapper.DecodeFromCryptoARMFormat(missing, output));
			Assert.False(DllWrapper.CheckIsCryptoARMFormat(missing));
			Assert.False(File.Exists(output));
		}

		[Fact]
		public void SafeDecoderRefusesALineLongerThan100Bytes()
		{
			string input = Path.Combine(dir, "long"), output = Path.Combine(dir, "out");
			// The Base64 text runs on the marker line, making it 30 + 120 = 150 chars, over the
			// 100-byte limit; the decoder returns 0 but has already created the output file.
			File.WriteAllText(input, "----- BEGIN PKCS7 SIGNED -----" + new string('A', 120) + "\n----- END PKCS7 SIGNED -----\n");

			Assert.Equal(0, DllWrapper.SafeDecodeFromCryptoARMFormat(input, output));
			Assert.True(File.Exists(output));
		}
	}
}
