using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ci.Utils;
using Xunit;

namespace CryptEC.Tests
{
	/// <summary>
	/// SecurityUtils against the store that stubs/make-certs.sh fills under HOME (signer and recipient
	/// with keys in My, recipient in AddressBook, test CA trusted). The certificates are RSA, which the
	/// GOST filters drop; Mono cannot read the signature algorithm of a GOST certificate at all.
	/// </summary>
	public class SecurityUtilsTests
	{
		// Self-signed RSA-512 certificates with no extensions (v1), made with openssl ca -selfsign:
		// "CN=Plain Test, E=plain@example.test" valid 2020..2049, "CN=Old Test" valid 2020-01-01..02.
		private const string PlainCert = "MIIBWjCCAQQCAQIwDQYJKoZIhvcNAQELBQAwODETMBEGA1UEAwwKUGxhaW4gVGVzdDEhMB8GCSqGSIb3DQEJARYScGxhaW5AZXhhbXBsZS50ZXN0MB4XDTIwMDEwMTAwMDAwMFoXDTQ5MTIzMTAwMDAwMFowODETMBEGA1UEAwwKUGxhaW4gVGVzdDEhMB8GCSqGSIb3DQEJARYScGxhaW5AZXhhbXBsZS50ZXN0MFwwDQYJKoZIhvcNAQEBBQADSwAwSAJBAPlnFhrcLpyvKKjFWD37pwojoeUu23CQ0RgIsqT3gNmnv9cT+jX3f8fPJDe7erGYwImQ+NYDdiOlWRHoCkvwxs8CAwEAATANBgkqhkiG9w0BAQsFAANBACvLb96VnOl7mPptu85ggATxlJFKkUvKsto5qljRBCH5qTUG5otI6CirvTmPiZCWK5NbMfTPy4T7er5P+Ca5BJI=";
		private const string OldCert = "MIIBDzCBugIBATANBgkqhkiG9w0BAQsFADATMREwDwYDVQQDDAhPbGQgVGVzdDAeFw0yMDAxMDEwMDAwMDBaFw0yMDAxMDIwMDAwMDBaMBMxETAPBgNVBAMMCE9sZCBUZXN0MFwwDQYJKoZIhvcNAQEBBQADSwAwSAJBAMULKj55SYGrfncs9t6RTOd6EFD53RfpgsSfcDoc/6EinTuHDv9RpC1kP57aShib5OrsM5jOIOh5SuslDqsi0ukCAwEAATANBgkqhkiG9w0BAQsFAANBAKd0+sdIgJ8dI+nZSmLOZ8H6ov0fNAfk0hzIaHxW2E17T5OwnuyP5j+vXC+ipCteBBcUzMAQqelZvyo2DwfPUz4=";
		private const string NotGost = " алгоритм подписи не ГОСТ Р 34.11/34.10-2001; алгоритм открытого ключа не ГОСТ Р 34.10-2001;";

		private static X509Certificate2 Load(string name)
		{
			return new X509Certificate2(Path.Combine(Environment.GetEnvironmentVariable("HOME"), "certs", name));
		}

		private static X509Certificate2 Decode(string base64)
		{
			return new X509Certificate2(Convert.FromBase64String(base64));
		}

		[Fact]
		public void GetMyCertBySubjectKeyIdFindsTheSignerInMy()
		{
			X509Certificate2 signer = Load("signer.cer");
			X509Certificate2 found = SecurityUtils.GetMyCertBySubjectKeyId(SecurityUtils.GetSubjectKeyId(signer), true);

			Assert.Equal(signer.Thumbprint, found.Thumbprint);
			Assert.Null(SecurityUtils.GetMyCertBySubjectKeyId("0011223344", false));
		}

		[Fact]
		public void GetMyCertBySubIdAndSNMatchesTheSerialOnly()
		{
			X509Certificate2 recip = Load("recip.cer");
			string signerKeyId = SecurityUtils.GetSubjectKeyId(Load("signer.cer"));

			Assert.Equal(recip.Thumbprint, SecurityUtils.GetMyCertBySubIdAndSN(signerKeyId, recip.SerialNumber, true).Thumbprint);
			// No certificate with that serial: the index throws and the catch gives null.
			Assert.Null(SecurityUtils.GetMyCertBySubIdAndSN(signerKeyId, "7777", false));
		}

		[Fact]
		public void GetMyCertByCIdAndSNNeedsTheCenterKeyIdOfThisMachine()
		{
			X509Certificate2 recip = Load("recip.cer");
			string spaced = string.Join(" ", SecurityUtils.GetCenterKeyId(recip).Select(c => c.ToString()));

			Assert.Equal(recip.Thumbprint, SecurityUtils.GetMyCertByCIdAndSN(spaced, recip.SerialNumber, true).Thumbprint);
			// The bare key id (what Windows' formatting gives) is not what Mono's GetCenterKeyId gives.
			Assert.Null(SecurityUtils.GetMyCertByCIdAndSN(SecurityUtils.GetSubjectKeyId(Load("ca.cer")), recip.SerialNumber, false));
		}

		[Fact]
		public void GetCertBySIdAndSNSearchesMyBeforeAddressBook()
		{
			X509Certificate2 signer = Load("signer.cer");
			// Dashes, as in grouped hex, are removed.
			string keyId = SecurityUtils.GetSubjectKeyId(signer).Insert(8, "-").Insert(4, "-");
			string sn = signer.SerialNumber.Insert(2, "-");
			Assert.Null(SecurityUtils.GetCertBySIdAndSN(StoreName.My, keyId, Load("recip.cer").SerialNumber, false));

			// A twin in AddressBook: same key id and serial, one signature byte changed.
			byte[] der = signer.RawData;
			der[der.Length - 1] ^= 1;
			X509Certificate2 twin = new X509Certificate2(der);
			X509Store book = new X509Store(StoreName.AddressBook, StoreLocation.CurrentUser);
			book.Open(OpenFlags.ReadWrite);
			book.Add(twin);
			try
			{
				Assert.Equal(twin.Thumbprint, SecurityUtils.GetCertBySIdAndSN(StoreName.AddressBook, keyId, sn, false).Thumbprint);
				Assert.Null(SecurityUtils.GetCertBySIdAndSN(StoreName.AddressBook, keyId, sn, true));
				Assert.Equal(signer.Thumbprint, SecurityUtils.GetCertBySIdAndSN(keyId, sn, false).Thumbprint);
			}
			finally
			{
				book.Remove(twin);
				book.Close();
			}
		}

		[Fact]
		public void GetMyFirstEMailSetificateDropsRsaCertificates()
		{
			// Mono's FindByApplicationPolicy keeps only certificates without extensions, so the
			// signer never gets that far; the plain one passes every filter before FilterCryptoPro.
			X509Certificate2 plain = Decode(PlainCert);
			X509Store my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
			my.Open(OpenFlags.ReadWrite);
			my.Add(plain);
			try
			{
				X509Certificate2Collection mail = my.Certificates.Find(X509FindType.FindByApplicationPolicy, "1.3.6.1.5.5.7.3.4", false)
					.Find(X509FindType.FindBySubjectName, "example.test", false).Find(X509FindType.FindByTimeValid, DateTime.Now, false);
				Assert.Equal(plain.Thumbprint, mail.Cast<X509Certificate2>().Single().Thumbprint);
				Assert.Equal("1.2.840.113549.1.1.11", plain.SignatureAlgorithm.Value);

				Assert.Null(SecurityUtils.GetMyFirstEMailSetificate("plain@example.test", false, false));
			}
			finally
			{
				my.Remove(plain);
				my.Close();
			}
		}

		[Fact]
		public void GetValueFromSubjectTakesTheFirstPartStartingWithTheKey()
		{
			string subject = Load("signer.cer").Subject;
			Assert.Equal("E=signer@example.test, CN=Signer Test", subject);

			Assert.Equal("signer@example.test", SecurityUtils.GetValueFromSubject(subject, "E"));
			Assert.Equal("Signer Test", SecurityUtils.GetValueFromSubject(subject, "CN"));
			Assert.Equal("=Signer Test", SecurityUtils.GetValueFromSubject(subject, "C"));
			Assert.Equal("", SecurityUtils.GetValueFromSubject(subject, "O"));
			Assert.Equal("Doe", SecurityUtils.GetValueFromSubject("CN=Doe, John, O=X", "CN"));
		}

		[Fact]
		public void GetSubjectKeyIdIsTheSha1OfThePublicKey()
		{
			// make-certs.sh uses subjectKeyIdentifier = hash: SHA-1 of the public key bits.
			X509Certificate2 signer = Load("signer.cer");
			string hash = BitConverter.ToString(SHA1.Create().ComputeHash(signer.GetPublicKey())).Replace("-", "");

			Assert.Equal(hash, SecurityUtils.GetSubjectKeyId(signer));
			Assert.Equal("", SecurityUtils.GetSubjectKeyId(Decode(PlainCert)));
		}

		[Fact]
		public void GetCenterKeyIdKeepsMonosWholeExtensionText()
		{
			// Mono formats the authority key identifier as hex of its DER (SEQUENCE, [0] keyid), with
			// no '=' in it, so the whole text is kept: 30 16 80 14 and then the CA's key id.
			string caKeyId = SecurityUtils.GetSubjectKeyId(Load("ca.cer")).ToLowerInvariant();

			Assert.Equal("30168014" + caKeyId, SecurityUtils.GetCenterKeyId(Load("signer.cer")));
			Assert.Equal("", SecurityUtils.GetCenterKeyId(Decode(PlainCert)));
		}

		[Fact]
		public void GetNameGivesTheSubjectName()
		{
			Assert.Equal("E=signer@example.test, CN=Signer Test", SecurityUtils.GetName(Load("signer.cer")));
		}

		[Fact]
		public void CheckCertificateNamesEveryFailedCheck()
		{
			// A failed time check never shows: the chain fails too and replaces the text (next test).
			string text;

			Assert.False(SecurityUtils.CheckCertificate(Load("signer.cer"), null, false, false, out text));
			Assert.Equal("Сертификат Signer Test не прошел следующие проверки: " + NotGost, text);
			// The CA has no e-mail usage, and the copy from a file no private key.
			Assert.False(SecurityUtils.CheckCertificate(Load("ca.cer"), null, true, false, out text));
			Assert.Equal("Сертификат CryptEC Test CA не прошел следующие проверки:  защита электронной почты;" + NotGost + " наличие закрытого ключа;", text);
		}

		[Fact]
		public void CheckCertificateChainFailureReplacesTheText()
		{
			string text;

			Assert.False(SecurityUtils.CheckCertificate(Decode(OldCert), null, true, false, out text));
			// Time, e-mail usage and GOST failures are lost; the private key check comes after.
			Assert.StartsWith("Невозможно проверить цепочку сертификата Old Test : ", text);
			Assert.EndsWith("NotTimeValid наличие закрытого ключа;", text);
			Assert.DoesNotContain("по времени", text);
			Assert.DoesNotContain("ГОСТ", text);
		}

		[Fact]
		public void CheckCertificateChainBuildsToTheTestCA()
		{
			X509ChainStatus[] status;

			Assert.True(SecurityUtils.CheckCertificateChain(Load("signer.cer"), X509RevocationFlag.EntireChain,
				X509RevocationMode.Offline, X509VerificationFlags.NoFlag, out status));
			Assert.Empty(status);
			Assert.False(SecurityUtils.CheckCertificateChain(Decode(OldCert), X509RevocationFlag.EndCertificateOnly,
				X509RevocationMode.NoCheck, X509VerificationFlags.NoFlag, out status));
			X509ChainStatusFlags all = status.Aggregate(X509ChainStatusFlags.NoError, (f, s) => f | s.Status);
			Assert.Equal(X509ChainStatusFlags.UntrustedRoot | X509ChainStatusFlags.NotTimeValid, all);
		}

		[Fact]
		public void ImportCertificateAddsToTheStore()
		{
			// TrustedPeople, which nothing else uses, is the last store the all-stores search tries.
			X509Certificate2 ca = Load("ca.cer");
			string keyId = SecurityUtils.GetSubjectKeyId(ca);
			Assert.Null(SecurityUtils.GetCertBySIdAndSN(keyId, ca.SerialNumber, false));

			Assert.True(SecurityUtils.ImportCertificate(ca, StoreName.TrustedPeople));
			Assert.True(SecurityUtils.ImportCertificate(ca, StoreName.TrustedPeople));

			Assert.Equal(ca.Thumbprint, SecurityUtils.GetCertBySIdAndSN(StoreName.TrustedPeople, keyId, ca.SerialNumber, true).Thumbprint);
			Assert.Equal(ca.Thumbprint, SecurityUtils.GetCertBySIdAndSN(keyId, ca.SerialNumber, true).Thumbprint);
		}

		[Fact]
		public void EnumCryptoProvidersListsOpenSslProviders()
		{
			// The stand-in libAdvapi32.so names the OpenSSL providers that load here.
			var names = SecurityUtils.EnumCryptoProviders();

			Assert.Contains("OpenSSL Default Provider", names);
			Assert.Contains("OpenSSL Base Provider", names);
			Assert.Equal(names.Count, names.Distinct().Count());
		}
	}
}
