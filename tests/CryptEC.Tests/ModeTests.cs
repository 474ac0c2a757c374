/*
 * Runs each of the seven modes end to end through FrmWizard and checks what it writes with openssl
 * cms, or builds openssl-made inputs for the verify and decrypt modes. The constructor gives each
 * test a fresh folder with doc.txt, registers the product and accepts the licence in Crypto.dll;
 * Dispose refuses it again. Run opens the wizard modally while a TestUi timer, ticking inside that
 * dialog's loop, sets the private signer and recipient fields by reflection, applies the test's
 * settings and presses Next through to the completion page and once more. After the dialog, the
 * result windows are closed and the first FilesItem gives state (0 success, 1 failure), filedest
 * and errmessage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using CryptoDllMarshallNew;
using DevExpress.XtraEditors;
using DevExpress.XtraWizard;
using Xunit;

namespace CryptEC.Tests
{
	/// <summary>
	/// Each of the seven modes run through FrmWizard to Finish, as the main window opens it, with the
	/// product registered and the native stand-in's licence switched on by the test. Outputs are
	/// checked with openssl against the certificates that stubs/make-certs.sh made in the test HOME.
	/// </summary>
	public class ModeTests : IDisposable
	{
		/// <summary>
		/// 1 makes the licence check of the loaded Crypto.dll pass, 0 makes it fail; the last test
		/// and Dispose rely on the 0 case.
		/// </summary>
		[DllImport("Crypto.dll")]
		private static extern void StubSetLicenceAccepted(int accepted);

		private const string content = "Декларация за 2026 год";
		/// <summary>
		/// Holds the PEM, key and .cer files of the signer, the recipient and the test CA that the
		/// openssl helpers and the store lookups use.
		/// </summary>
		private static readonly string certs = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "certs");
		private readonly string dir = TestUi.Folder();
		private readonly string doc;

		public ModeTests()
		{
			doc = Path.Combine(dir, "doc.txt");
			File.WriteAllText(doc, content);
			TestUi.Register("Тест");
			StubSetLicenceAccepted(1);
		}

		public void Dispose()
		{
			StubSetLicenceAccepted(0);
		}

		private static X509Certificate2 StoreCert(StoreName name, string subject)
		{
			X509Store store = new X509Store(name, StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadOnly);
			// FindBySubjectName matches part of the subject; with no match, index 0 throws and the
			// test fails there.
			X509Certificate2 cert = store.Certificates.Find(X509FindType.FindBySubjectName, subject, false)[0];
			store.Close();
			return cert;
		}

		/// <summary>
		/// Runs the wizard of the mode modally over the files, with the test signer and the given
		/// recipient chosen and the settings applied, pressing Next up to Finish; returns its files.
		/// </summary>
		private static FilesItem Run(int mode, string files, Action<FrmWizard> settings = null, CertItem recipient = null)
		{
			using (FrmWizard w = new FrmWizard(mode))
			{
				w.Preparefile(files);
				// The handler fires once per form and ignores every form but this wizard, so the
				// fields are set and pages pressed only once.
				using (new TestUi(f =>
				{
					if (f != w)
						return;
					// Set before paging so the wizard acts as if the signer and recipient had been
					// picked in its dialogs.
					TestUi.SetField(w, "sert", StoreCert(StoreName.My, "Signer Test"));
					TestUi.Field<List<CertItem>>(w, "certdestlist").Add(recipient ?? new CertItem(StoreCert(StoreName.AddressBook, "Recipient Test"), "AddressBook"));
					if (settings != null)
						settings(w);
					WizardControl wc = TestUi.Field<WizardControl>(w, "wizardControl1");
					// At most 8 presses reach the CompletionWizardPage, so a page that will not
					// advance cannot loop forever; the extra Next on that page acts as Finish.
					for (int i = 0; i < 8 && !(wc.Pages[wc.SelectedPageIndex] is CompletionWizardPage); i++)
						wc.Next();
					wc.Next();
				}))
					w.ShowDialog();
				// OpenForms is copied because closing a form changes it; FrmResult windows left
				// open would otherwise stay into the next test.
				foreach (Form f in new ArrayList(Application.OpenForms))
					if (f is FrmResult)
						f.Close();
				// Each test passes a single file, so only the first item matters.
				return TestUi.Field<List<FilesItem>>(w, "filelist")[0];
			}
		}

		private static void OpenSsl(string args)
		{
			// Stderr is read to its end before WaitForExit, so a full pipe cannot block openssl,
			// and it goes into the failure message.
			Process p = Process.Start(new ProcessStartInfo("openssl", args) { UseShellExecute = false, RedirectStandardError = true });
			string err = p.StandardError.ReadToEnd();
			p.WaitForExit();
			Assert.True(p.ExitCode == 0, "openssl " + args + ": " + err);
		}

		private string Verified(string signedDer)
		{
			// -noverify skips the signer's chain and checks only the signature; -binary keeps the
			// content bytes as they are.
			OpenSsl(string.Format("cms -verify -binary -inform DER -noverify -in \"{0}\" -out \"{0}.out\"", signedDer));
			return File.ReadAllText(signedDer + ".out");
		}

		private string Decrypted(string envelopedDer)
		{
			OpenSsl(string.Format("cms -decrypt -binary -inform DER -in \"{0}\" -recip \"{1}/recip.pem\" -inkey \"{1}/recip.key\" -out \"{0}.out\"", envelopedDer, certs));
			return envelopedDer + ".out";
		}

		private string Signed(string input, string output)
		{
			OpenSsl(string.Format("cms -sign -binary -nodetach -outform DER -in \"{0}\" -signer \"{1}/signer.pem\" -inkey \"{1}/signer.key\" -out \"{2}\"", input, certs, output));
			return output;
		}

		private string Encrypted(string input, string output, string recipient)
		{
			// recipient is the base name of a PEM in certs: recip, whose key the store has, or ca,
			// whose key it lacks.
			OpenSsl(string.Format("cms -encrypt -binary -aes256 -outform DER -in \"{0}\" -out \"{1}\" \"{2}/{3}.pem\"", input, output, certs, recipient));
			return output;
		}

		private static string[] Names(string folder)
		{
			string[] names = Array.ConvertAll(Directory.GetFiles(folder), Path.GetFileName);
			// Ordinal sorting keeps the compared name lists in a fixed order.
			Array.Sort(names, StringComparer.Ordinal);
			return names;
		}

		private static void ZippedOnly(string zip, string entry, string to)
		{
			using (Ionic.Zip.ZipFile z = Ionic.Zip.ZipFile.Read(zip))
			{
				// The zip must hold exactly this one entry.
				Assert.Equal(new[] { entry }, new List<string>(z.EntryFileNames).ToArray());
				z[entry].Extract(to);
			}
		}

		[Fact]
		public void Mode1SignsToABase64ContainerInAZip()
		{
			FilesItem f = Run(1, doc, w =>
			{
				// Index 0 is the choice that yields the Base64 container, as the
				// CheckIsCryptoARMFormat assert below shows.
				TestUi.Field<RadioGroup>(w, "RGCodeType").SelectedIndex = 0;
				TestUi.Field<CheckEdit>(w, "CEZip").Checked = true;
			});

			Assert.Equal(0, f.state);
			Assert.Equal("doc.txt.sig.zip", f.filedest);
			// The unzipped .sig must not be left next to the zip.
			Assert.Equal(new[] { "doc.txt", "doc.txt.sig.zip" }, Names(dir));
			ZippedOnly(Path.Combine(dir, f.filedest), "doc.txt.sig", Path.Combine(dir, "x"));
			Assert.True(DllWrapper.CheckIsCryptoARMFormat(Path.Combine(dir, "x", "doc.txt.sig")));
			// openssl reads DER, so the container is decoded first.
			DllWrapper.DecodeFromCryptoARMFormat(Path.Combine(dir, "x", "doc.txt.sig"), Path.Combine(dir, "der"));
			Assert.Equal(content, Verified(Path.Combine(dir, "der")));
		}

		[Fact]
		public void Mode2EncryptsToTheRecipient()
		{
			FilesItem f = Run(2, doc);

			Assert.Equal(0, f.state);
			Assert.Equal("doc.txt.enc", f.filedest);
			Assert.Equal(content, File.ReadAllText(Decrypted(Path.Combine(dir, "doc.txt.enc"))));
		}

		[Fact]
		public void Mode3VerifiesABase64SignatureAndSavesTheContent()
		{
			// Moving doc.txt away means the saved content must recreate it under the name left
			// when .sig is dropped.
			File.Move(doc, Path.Combine(dir, "orig"));
			string der = Signed(Path.Combine(dir, "orig"), Path.Combine(dir, "der"));
			DllWrapper.EncodeToCryptoARMFormat(der, Path.Combine(dir, "doc.txt.sig"), DllWrapper.CryptoArmEncodeMode.Signed);
			File.Delete(der);

			FilesItem f = Run(3, Path.Combine(dir, "doc.txt.sig"), w => TestUi.Field<CheckEdit>(w, "CBSaveUnSign").Checked = true);

			Assert.Equal(0, f.state);
			Assert.Equal("doc.txt", f.filedest);
			Assert.Equal(content, File.ReadAllText(doc));
		}

		[Fact]
		public void Mode4DecryptsWithTheKeyOfTheStore()
		{
			Encrypted(doc, Path.Combine(dir, "doc.txt.enc"), "recip");
			File.Delete(doc);

			FilesItem f = Run(4, Path.Combine(dir, "doc.txt.enc"));

			Assert.Equal(0, f.state);
			// On success errmessage carries the recipient count, here the one recipient.
			Assert.Equal("Получателей 1", f.errmessage);
			Assert.Equal(content, File.ReadAllText(doc));
		}

		[Fact]
		public void Mode5SignsThenEncrypts()
		{
			FilesItem f = Run(5, doc);

			Assert.Equal(0, f.state);
			Assert.Equal("doc.txt.sig.enc", f.filedest);
			Assert.Equal(content, Verified(Decrypted(Path.Combine(dir, "doc.txt.sig.enc"))));
		}

		[Fact]
		public void Mode6EncryptsAZipOfTheSignedDeclarationAndKeepsAFileOfTheSignedName()
		{
			File.WriteAllText(doc + ".sig", "прежняя подпись");
			FilesItem f = Run(6, doc);

			Assert.Equal(0, f.state);
			Assert.Equal("doc.txt.sig.zip.enc", f.filedest);
			Assert.Equal("прежняя подпись", File.ReadAllText(doc + ".sig"));
			Assert.Empty(Directory.GetDirectories(dir));
			ZippedOnly(Decrypted(Path.Combine(dir, f.filedest)), "doc.txt.sig", Path.Combine(dir, "x"));
			Assert.Equal(content, Verified(Path.Combine(dir, "x", "doc.txt.sig")));
		}

		[Fact]
		public void Mode7DecryptsThenVerifiesAndSavesTheContent()
		{
			Encrypted(Signed(doc, Path.Combine(dir, "sig")), Path.Combine(dir, "doc.txt.sig.enc"), "recip");
			File.Delete(doc);
			File.Delete(Path.Combine(dir, "sig"));

			FilesItem f = Run(7, Path.Combine(dir, "doc.txt.sig.enc"), w => TestUi.Field<CheckEdit>(w, "CBSaveUnSign").Checked = true);

			Assert.Equal(0, f.state);
			Assert.Equal("doc.txt", f.filedest);
			Assert.Equal(content, File.ReadAllText(doc));
			// No intermediate decrypted or signed file may remain beside the output.
			Assert.Equal(new[] { "doc.txt", "doc.txt.sig.enc" }, Names(dir));
		}

		[Fact]
		public void RefusedLicenceFailsEachFileWithoutOutput()
		{
			StubSetLicenceAccepted(0);

			FilesItem f = Run(1, doc);

			Assert.Equal(1, f.state);
			Assert.Equal("Неверная лицензия.", f.errmessage);
			Assert.False(File.Exists(Path.Combine(dir, "doc.txt.sig")));
		}

		[Fact]
		public void TamperedSignatureIsReportedAndNothingSaved()
		{
			string sig = Signed(doc, Path.Combine(dir, "doc.txt.sig"));
			File.Delete(doc);
			byte[] data = File.ReadAllBytes(sig);
			string text = BitConverter.ToString(data), inner = BitConverter.ToString(System.Text.Encoding.UTF8.GetBytes(content));
			// BitConverter.ToString writes 3 chars per byte ("D0-94-"), so a char index divided by
			// 3 is the byte offset of the content in the DER; if it starts at char 150, byte 50 +
			// 5 = 55 gets one bit flipped and the signature no longer matches.
			data[text.IndexOf(inner, StringComparison.Ordinal) / 3 + 5] ^= 1;
			File.WriteAllBytes(sig, data);

			FilesItem f = Run(3, sig, w => TestUi.Field<CheckEdit>(w, "CBSaveUnSign").Checked = true);

			Assert.Equal(1, f.state);
			Assert.Equal("Подпись неверна", f.errmessage);
			Assert.False(File.Exists(doc));
		}

		[Fact]
		public void FileThatNoKeyOfTheStoreDecryptsFails()
		{
			// Encrypted to the CA, whose private key the store lacks, so decryption must fail.
			Encrypted(doc, Path.Combine(dir, "doc.txt.enc"), "ca");
			File.Delete(doc);

			FilesItem f = Run(4, Path.Combine(dir, "doc.txt.enc"));

			Assert.Equal(1, f.state);
			Assert.StartsWith("Ошибка расшифровки:", f.errmessage);
			Assert.False(File.Exists(doc));
		}

		[Fact]
		public void RecipientMissingFromItsStoreFailsTheEncryption()
		{
			// ca.cer is read from a file and is not in AddressBook, the store named for it.
			CertItem stranger = new CertItem(new X509Certificate2(Path.Combine(certs, "ca.cer")), "AddressBook");

			FilesItem f = Run(2, doc, null, stranger);

			Assert.Equal(1, f.state);
			Assert.Equal("Ошибка шифрования:Fail to marshal ErrMsg parametr", f.errmessage);
			Assert.False(File.Exists(Path.Combine(dir, "doc.txt.enc")));
		}
	}
}
