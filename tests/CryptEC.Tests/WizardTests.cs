/*
 * Tests drive FrmMain and FrmWizard directly. They read private controls and lists by field name
 * through TestUi, then assert on the wizard's current page, its visible pages, its file and
 * certificate lists, and the messages that a TestUi instance records. Several tests give TestUi a
 * callback that receives forms opened during a click or call. The callback inspects each form,
 * then closes or cancels it so the test can go on. Registration is shared state, so tests that
 * depend on it set it first with TestUi.Register.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraWizard;
using Xunit;

namespace CryptEC.Tests
{
	/// <summary>
	/// The start, the main window and the wizard's navigation rules, with an unregistered product.
	/// </summary>
	public class WizardTests
	{
		/// <summary>
		/// Reads the private wizardControl1 field from any form, so it also serves the forms handed
		/// to TestUi callbacks.
		/// </summary>
		private static WizardControl Wizard(Form f)
		{
			return TestUi.Field<WizardControl>(f, "wizardControl1");
		}

		private static string PageName(Form f)
		{
			WizardControl wc = Wizard(f);
			// Tests compare page names taken at SelectedPageIndex rather than page objects.
			return wc.Pages[wc.SelectedPageIndex].Name;
		}

		[Fact]
		public void MainOpensEachModesWizardWithThePagesPrepareLeaves()
		{
			// Expected pages between welcome and completion, indexed by mode minus one. For
			// example, mode 3 expects "welcomeWizardPage1 wizardPage1 wpSaveUnsign
			// completionWizardPage1".
			string[] pages = {
				"wizardPage1 wizardPodp WPSert",
				"wizardPage1 wizardPodp WPCertDest",
				"wizardPage1 wpSaveUnsign",
				"wizardPage1",
				"wizardPage1 wizardPodp WPSert WPCertDest",
				"wizardPage1 WPSert WPCertDest",
				"wizardPage1 wpSaveUnsign" };
			TestUi.Register(null);
			using (FrmMain main = new FrmMain())
			{
				main.Show();
				Assert.Same(main, Application.OpenForms["Main"]);
				Assert.Equal("Незарегистрированная версия", TestUi.Field<Label>(main, "lblRegInfo").Text);
				// Each click on btnMode1 to btnMode7 fills seen with one wizard's visible pages in
				// order, because the callback closes that wizard before the next mode starts.
				for (int mode = 1; mode <= 7; mode++)
				{
					List<string> seen = new List<string>();
					using (new TestUi(f =>
					{
						// Other forms opened during the click are skipped.
						if (!(f is FrmWizard))
							return;
						foreach (BaseWizardPage p in Wizard(f).Pages)
							if (p.Visible)
								seen.Add(p.Name);
						f.Close();
					}))
						TestUi.Field<SimpleButton>(main, "btnMode" + mode).PerformClick();
					Assert.Equal("welcomeWizardPage1 " + pages[mode - 1] + " completionWizardPage1", string.Join(" ", seen));
				}
			}
		}

		[Fact]
		public void NavigationRefusesUnregisteredEmptyFilesAndNoRecipientsButNeverGoingBack()
		{
			TestUi.Register(null);
			string dir = TestUi.Folder("a.txt", "данные");
			using (FrmWizard w = new FrmWizard(2))
			using (TestUi ui = new TestUi(null))
			{
				w.Show();
				WizardControl wc = Wizard(w);
				// While unregistered, Next is refused and the page stays on welcome, which
				// produces the first expected message.
				wc.Next();
				Assert.Equal("welcomeWizardPage1", PageName(w));

				TestUi.Register("Тест");
				// The first Next reaches wizardPage1. The second is refused because no file is
				// listed, and Prev then goes back with no check.
				wc.Next();
				wc.Next();
				Assert.Equal("wizardPage1", PageName(w));
				wc.Prev();
				Assert.Equal("welcomeWizardPage1", PageName(w));

				wc.Next();
				// Mode 2 runs wizardPage1, then wizardPodp, then WPCertDest. With a.txt listed,
				// the first two Next calls get to WPCertDest and the third is refused because
				// there are no recipients.
				w.Preparefile(Path.Combine(dir, "a.txt"));
				wc.Next();
				wc.Next();
				wc.Next();
				Assert.Equal("WPCertDest", PageName(w));
				wc.Prev();
				Assert.Equal("wizardPodp", PageName(w));
				// Only the three refused steps add messages, in this order. Prev adds none.
				Assert.Equal(new[] { "Используется незарегистрированная версия продукта", "Не выбрано ни одного файла", "Не выбраны сертификаты получателей" }, ui.Messages);
			}
		}

		[Fact]
		public void PreparefileAddsListedFilesAndFoldersTopFilesSkippingDuplicatesAndEmptyFiles()
		{
			string dir1 = TestUi.Folder("a.txt", "1", "empty.txt", "");
			Directory.CreateDirectory(Path.Combine(dir1, "sub"));
			File.WriteAllText(Path.Combine(dir1, "sub", "c.txt"), "3");
			string dir2 = TestUi.Folder("a.txt", "2", "d.txt", "4");
			using (FrmWizard w = new FrmWizard(1))
			using (TestUi ui = new TestUi(null))
			{
				// A folder contributes only its top-level files, so sub/c.txt is left out.
				// empty.txt is skipped for its zero size, and dir2's a.txt is skipped because a
				// file with that name is already listed, which leaves two entries.
				w.Preparefile(dir1 + "|" + Path.Combine(dir2, "a.txt") + "|" + Path.Combine(dir2, "d.txt"));

				List<FilesItem> files = TestUi.Field<List<FilesItem>>(w, "filelist");
				Assert.Equal(new[] { dir1 + "/a.txt", dir2 + "/d.txt" }, files.ConvertAll(f => f.path + "/" + f.filename));
				Assert.Equal(2, ui.Messages.Count);
				Assert.Contains("Файл empty.txt имеет нулевой размер и будет пропущен.", ui.Messages);
				Assert.Contains("Файл a.txt с таким именем найден в списке и будет пропущен.", ui.Messages);
				// Preparefile also moves the wizard to wizardPage1 and puts dir1, the first entry,
				// into BEPath.
				Assert.Equal("wizardPage1", PageName(w));
				Assert.Equal(dir1, TestUi.Field<ButtonEdit>(w, "BEPath").Text);
			}
		}

		[Fact]
		public void FileListRemovesTheSelectedFilesThenClears()
		{
			string dir = TestUi.Folder("a.txt", "1", "b.txt", "2", "c.txt", "3");
			using (FrmWizard w = new FrmWizard(1))
			{
				w.Preparefile(Path.Combine(dir, "a.txt") + "|" + Path.Combine(dir, "b.txt") + "|" + Path.Combine(dir, "c.txt"));
				List<FilesItem> files = TestUi.Field<List<FilesItem>>(w, "filelist");
				DevExpress.XtraGrid.Views.Grid.GridView view = TestUi.Field<DevExpress.XtraGrid.Views.Grid.GridView>(w, "GVFiles");
				// Rows 0 and 2 are a.txt and c.txt, so deleting the selection leaves only b.txt.
				view.SelectRow(0);
				view.SelectRow(2);

				TestUi.Call(w, "BtnDelFile_Click", null, EventArgs.Empty);
				Assert.Equal(new[] { "b.txt" }, files.ConvertAll(f => f.filename));
				TestUi.Call(w, "BtnClearFiles_Click", null, EventArgs.Empty);
				Assert.Empty(files);
				// Once the list is cleared, BtnDelFile is disabled.
				Assert.False(TestUi.Field<SimpleButton>(w, "BtnDelFile").Enabled);
			}
		}

		[Fact]
		public void HideModeStartOpensTheFilePageWithTheFilesAndCancelEndsIt()
		{
			string dir = TestUi.Folder("a.sig", "1", "b.sig", "2");
			string page = null;
			int count = 0;
			// Program.Main is non-public and static, so it is invoked through reflection with the
			// arguments "3" and a pipe-separated list of paths.
			MethodInfo main = typeof(FrmWizard).Assembly.GetType("CryptEC.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
			try
			{
				using (new TestUi(f =>
				{
					page = PageName(f);
					count = TestUi.Field<List<FilesItem>>(f, "filelist").Count;
					Wizard(f).Cancel();
				}))
					main.Invoke(null, new object[] { new[] { "3", Path.Combine(dir, "a.sig") + "|" + Path.Combine(dir, "b.sig") } });
			}
			finally
			{
				// Resets the static IsHideMode flag even if Main throws, so later tests start with
				// it false.
				CryptECHelper.IsHideMode = false;
			}
			Assert.Equal("wizardPage1", page);
			Assert.Equal(2, count);
			// After Cancel, no form stays open.
			Assert.Empty(Application.OpenForms);
		}

		[Fact]
		public void RecipientChoiceAddsTheCertificateChosenFromOtherPeoplesStore()
		{
			string[] listed = null;
			using (FrmWizard w = new FrmWizard(2))
			using (new TestUi(f =>
			{
				// Choosing index 1 in RGStore fills certlist from that store before OK is clicked.
				RadioGroup store = TestUi.Field<RadioGroup>(f, "RGStore");
				store.SelectedIndex = 1;
				listed = TestUi.Field<List<CertItem>>(f, "certlist").ConvertAll(c => c.OwnerName + " " + c.Storagename).ToArray();
				TestUi.Field<SimpleButton>(f, "btnOk").PerformClick();
			}))
			{
				TestUi.Call(w, "btnAddCertDest_Click", null, EventArgs.Empty);

				Assert.Equal(new[] { "Recipient Test AddressBook" }, listed);
				// The certificate confirmed in the dialog becomes the first recipient, keeping its
				// owner and store names.
				CertItem added = TestUi.Field<List<CertItem>>(w, "certdestlist")[0];
				Assert.Equal("Recipient Test", added.OwnerName);
				Assert.Equal("AddressBook", added.Storagename);
			}
		}

		[Fact]
		public void RefusedRegistrationLeavesTheProductUnregistered()
		{
			TestUi.Register(null);
			using (FrmMain main = new FrmMain())
			using (TestUi ui = new TestUi(null))
			{
				main.Show();
				TestUi.Field<TextEdit>(main, "TEUserName").Text = "Иванов";
				TestUi.Field<TextEdit>(main, "TESerNum").Text = "0000-0000";
				// A rejected key gives a single message, and reloading the licence info afterwards
				// still finds the product unregistered.
				TestUi.Field<SimpleButton>(main, "btnRegister").PerformClick();

				Assert.Equal(new[] { "Неверная лицензия." }, ui.Messages);
				RegistrationHelper.CheckLicInfo();
				Assert.False(RegistrationHelper.IsRegistered());
				Assert.Equal("Незарегистрированная версия", TestUi.Field<Label>(main, "lblRegInfo").Text);
			}
		}
	}
}
