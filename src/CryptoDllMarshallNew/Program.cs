/*
 * Console sample that exercises the crypto layer end to end. It lists the installed CryptoAPI
 * providers, then finds a certificate by hash in the current user's MY store through raw crypt32
 * calls, wrapping each unmanaged resource in UnmanagedHandle with its release function. It then
 * chains DllWrapper calls so that each step reads the previous step's output: input.msg is signed
 * into input.sig, that file is encrypted for two recipients, decrypted back to output.sig and
 * verified into output.msg.
 */
namespace CryptoDllMarshallNew
{
	using System;
	using System.Runtime.InteropServices;
	using System.Security.Cryptography.X509Certificates;
	using System.Text;
	using TalneTro;
	using System.Collections.Generic;

	class Program
	{
		[DllImport("Advapi32.dll")]
		internal static extern bool CryptEnumProviders(int dwIndex,
			IntPtr pdwReserved, int dwFlags, ref int pdwProvType,
			StringBuilder pszProvName, ref int pcbProvName);

		/// <summary>
		/// Calls CryptEnumProviders twice per index. The first call passes no buffer and writes the
		/// name length into prot, and the second reads the name into a StringBuilder of that
		/// capacity. The loop ends at the first failing probe call, and any exception is swallowed,
		/// so the method returns whatever names it has collected.
		/// </summary>
		public static List<string> EnumCryptoProviders()
		{
			List<string> list = new List<string>(30);
			try
			{
				int prot; int protlen;
				int ind = 0;
				protlen = 1; prot = 0;
				while(CryptEnumProviders(ind, IntPtr.Zero, 0, ref protlen, null, ref prot))
				{
					StringBuilder protname = new StringBuilder(prot);
					// ind++ advances even when this read fails, so a bad entry is skipped instead
					// of being retried forever.
					if(CryptEnumProviders(ind++, IntPtr.Zero, 0, ref protlen, protname, ref prot))
					{
						list.Add(protname.ToString());
					}
				}
			}
			catch
			{
			}

			return list;
		}

		private static void MainAsSample(string[] args)
		{
			Console.WriteLine("Hello world!");
			foreach(string st in EnumCryptoProviders())
			{
				Console.WriteLine(st);
			}
			Console.WriteLine();
			Console.WriteLine();
			Console.WriteLine();
			Console.WriteLine();

			IntPtr hCertStore = Win32Api.CertOpenStore(
				new IntPtr((int)Win32Api.CertStoreProvider.CERT_STORE_PROV_SYSTEM),
				0,
				IntPtr.Zero,
				(int)Win32Api.CertStoreHigh.CERT_SYSTEM_STORE_CURRENT_USER, "MY");
			if (hCertStore == IntPtr.Zero)
			{
				throw new Exception("CertOpenStore fails");
			}
			UnmanagedHandle<IntPtr> storehandle = new UnmanagedHandle<IntPtr>(
				new CloseHandleAction<IntPtr>(Win32Api.CertCloseStore, 0), hCertStore);

			Win32Api.CRYPT_HASH_BLOB hashblob = new Win32Api.CRYPT_HASH_BLOB();
			// The hash is copied to unmanaged memory because CRYPT_HASH_BLOB carries only a length
			// and a pointer; for these arrays cbData is 20.
			IntPtr pbData = Marshal.AllocHGlobal(certHashReceiver.Length);
			UnmanagedHandle<IntPtr> databufferhandle = new UnmanagedHandle<IntPtr>(new CloseHandleAction<IntPtr>(Marshal.FreeHGlobal), pbData);
			Marshal.Copy(certHashReceiver, 0, (IntPtr)databufferhandle, certHashReceiver.Length);
			hashblob.cbData = certHashReceiver.Length; hashblob.pbData = (IntPtr)databufferhandle;
			Win32Api.CERT_ID certid = new Win32Api.CERT_ID();
			certid.dwIdChoice = 3;//CERT_ID_SHA1_HASH;
			certid.KeyId = hashblob;
			int out_enctype = Win32Api.X509_ASN_ENCODING | Win32Api.PKCS_7_ASN_ENCODING;
			// Shifting 16 left by 16 gives 0x00100000 as the find type.
			int out_flags = 16 << 16; // CERT_FIND_CERT_ID
			IntPtr pCertId = Marshal.AllocHGlobal(Marshal.SizeOf(certid));
			UnmanagedHandle<IntPtr> certidbufferhandle = new UnmanagedHandle<IntPtr>(new CloseHandleAction<IntPtr>(Marshal.FreeHGlobal), pCertId);
			// false is passed because the buffer is freshly allocated and holds no earlier
			// structure to release.
			Marshal.StructureToPtr(certid, (IntPtr)certidbufferhandle, false);
			// A null previous context starts the search at the beginning of the store, so the call
			// returns the first match.
			IntPtr hCertCtx = Win32Api.CertFindCertificateInStore((IntPtr)storehandle,
				out_enctype, 
				0,
				out_flags, 
				(IntPtr)certidbufferhandle, 
				IntPtr.Zero);
			if (hCertCtx == IntPtr.Zero)
			{
				throw new Exception("CertFindCertificateInStore fails");
			}
			UnmanagedHandle<IntPtr> certctxhandle = new UnmanagedHandle<IntPtr>(new CloseHandleAction<IntPtr>(Win32Api.CertFreeCertificateContext), hCertCtx);
			// From here on only unmanhc keeps a wrapper referenced. The store, hash and CERT_ID
			// wrappers are dropped, and certctxhandle is cleared after its value moves to unmanhc.
			storehandle = null;
			databufferhandle = null;
			certidbufferhandle = null;
			UnmanagedHandle<IntPtr> unmanhc = certctxhandle;
			certctxhandle = null;

			for (int ii = 0; ii < 10000; ii++) { }

			// EncryptMessage receives the certificate context pointers as an array plus a count,
			// which is one here.
			IntPtr[] certs = new IntPtr[1];
			certs[0] = (IntPtr)unmanhc;

			IntPtr buff = Marshal.StringToBSTR(null);
			IntPtr strBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(buff));
			int resss = DllWrapper.EncryptMessage(certs, 1, @"c:\SOURCE\CryptoArm\Test\input.msg", @"c:\SOURCE\CryptoArm\Test\1input.enc", strBuffer,
				null, null);
			Marshal.FreeHGlobal(strBuffer);
			Console.WriteLine(resss);

			string szExplanation;
			int cntBytes = 0;
			int pdwSignersCount; byte[] pbSignerCert;
			cntBytes = DllWrapper.SignMessageWrapper("MY", bCertHash, @"c:\SOURCE\CryptoArm\Test\input.msg", @"c:\SOURCE\CryptoArm\Test\input.sig", out szExplanation, null, null);
			// This return convention holds for the wrapper calls below: -1 prints only the
			// explanation, 0 reports an error with the explanation, and any other value is a byte
			// count.
			switch (cntBytes)
			{
				case -1: Console.WriteLine(szExplanation); break;
				case 0: Console.WriteLine(@"Sign ERROR:" + szExplanation); break;
				default: Console.WriteLine("Sign bytes processed:" + cntBytes.ToString()); break;
			}

			// Encrypts the signature file, not the plain message, for both certificates looked up
			// by hash in MY.
			cntBytes = DllWrapper.EncryptMessageWrapper(new List<DllWrapper.CertHashInfo>(2)
			{
				new DllWrapper.CertHashInfo(certHashReceiver, "MY"),
				new DllWrapper.CertHashInfo(certHashSender, "MY"),
			}, @"c:\SOURCE\CryptoArm\Test\input.sig", @"c:\SOURCE\CryptoArm\Test\input.sig.enc", out szExplanation, null, null);
			switch (cntBytes)
			{
				case -1: Console.WriteLine(szExplanation); break;
				case 0: Console.WriteLine(@"Encryption ERROR:" + szExplanation); break;
				default: Console.WriteLine("Encryption bytes processed:" + cntBytes.ToString()); break;
			}

			cntBytes = DllWrapper.DecryptMessageWrapper("MY", @"c:\SOURCE\CryptoArm\Test\input.sig.enc", @"c:\SOURCE\CryptoArm\Test\output.sig", out szExplanation, out pdwSignersCount, out pbSignerCert, null, null);
			{
				switch (cntBytes)
				{
					case -1: Console.WriteLine(szExplanation); break;
					case 0: Console.WriteLine(@"Decryption ERROR:" + szExplanation); break;
					default:
						Console.WriteLine("Decryption bytes processed:" + cntBytes.ToString());
						// The signer certificate comes back as raw bytes and is parsed into an
						// X509Certificate2 to print its name.
						X509Certificate2 cert_1 = new X509Certificate2(pbSignerCert);
						Console.WriteLine("Decription Cert name: " + cert_1.GetName());
						break;
				}
			}
			cntBytes = DllWrapper.VerifySignatureWrapper("MY", @"c:\SOURCE\CryptoArm\Test\output.sig", @"c:\SOURCE\CryptoArm\Test\output.msg", out szExplanation, out pdwSignersCount, out pbSignerCert, null, null);
			{
				switch (cntBytes)
				{
					case -1: Console.WriteLine(szExplanation); break;
					case 0: Console.WriteLine(@"Verification ERROR:" + szExplanation); break;
					default:
						Console.WriteLine("Verification bytes processed:" + cntBytes.ToString());
						// Only exactly one signer counts as valid, so a count of 0 or 2 prints
						// INVALID.
						if (pdwSignersCount == 1)
						{
							Console.WriteLine(@"signature VALID");
							X509Certificate2 cert_1 = new X509Certificate2(pbSignerCert);
							Console.WriteLine("Signer Cert name: " + cert_1.GetName());
						}
						else
						{
							Console.WriteLine(@"signature INVALID");
						}
						break;
				}
			}
			Console.ReadKey();
		}

		/// <summary>
		/// Each array holds twenty bytes. certHashReceiver feeds both the raw lookup and the first
		/// recipient, certHashSender is the second recipient, and bCertHash selects the signing
		/// certificate.
		/// </summary>
		private static byte[] certHashReceiver = new byte[] { 0x26, 0x4d, 0x67, 0x41, 0x8b, 0x7b, 0x7a, 0x12, 0xa4, 0xf6, 0xea, 0x25, 0xae, 0xa4, 0xed, 0xad, 0x48, 0xca, 0x32, 0x7a };
		private static byte[] certHashSender = new byte[] { 0xaa, 0x58, 0x5c, 0x91, 0xe9, 0x25, 0xba, 0x2e, 0xae, 0x91, 0xa9, 0x26, 0x56, 0xa0, 0xe2, 0x81, 0xf6, 0x52, 0x96, 0x39 };
		private static byte[] bCertHash = new byte[] { 0xf0, 0xdf, 0xf5, 0xc7, 0xff, 0x49, 0x66, 0x9b, 0x6f, 0xb9, 0x2e, 0x0c, 0x89, 0xa8, 0xa7, 0x55, 0x13, 0xa1, 0x6f, 0x3e };

	}
}
