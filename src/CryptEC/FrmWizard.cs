/*
 * Runs a multi-page wizard that collects files, output options and certificates, then signs,
 * encrypts, verifies or decrypts each file through DllWrapper. The operation depends on the mode
 * integer passed to the constructor: 1 sign, 2 encrypt, 3 verify, 4 decrypt, 5 sign and encrypt, 6
 * declaration, 7 decrypt and verify. Prepare hides the pages a mode does not use, and the button
 * handlers keep filelist, certdestlist and sert in step with the grids and certificate fields.
 * Page validators block Next until the needed input is chosen. On Finish the wizard closes or
 * hides, the routine for the mode fills state, errmessage and filedest on each FilesItem, and a
 * FrmResult built on that same list is shown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ci.Utils;
using Ionic.Zip;
using CryptoDllMarshallNew;

namespace CryptEC
{
	public class FrmWizard : Form
	{
		/// <summary>
		/// Welcome-page texts, one per mode; Prepare copies the one for the current mode into
		/// welcomeWizardPage1.IntroductionText.
		/// </summary>
		private const string introSign = "Вас приветствует мастер по созданию цифровой подписи.\r\nС его помощью Вы сможете подписать необходимое количество файлов указаным сертификатом.\r\n\r\nДля создания подписи вам необходимо выбрать:\r\n\r\n1. Файл или несколько файлов для подписи\r\n\r\n2. Выходной формат файлов с подписью\r\n\r\n3. Сертификат открытого ключа для формирования подписи.\r\n\r\nДля продолжения работы нажмите Далее или Отмена для выхода.";
		private const string introEncrypt = "Вас приветствует мастер шифрования файлов.С его помощью Вы сможете зашифровать необходимое количество файлов.\r\n\r\nДля шифрования файлов вам необходимо выбрать:\r\n\r\n1. Файл или несколько файлов с данными для шифрования\r\n\r\n2. Выходной формат файлов\r\n\r\n3. Сертификаты для шифрования.\r\n\r\nДля продолжения работы нажмите Далее или Отмена для выхода.";
		private const string introVerify = "Вас приветствует мастер проверки подписи файлов.С его помощью Вы сможете проверить подписи необходимого количества файлов.\r\n\r\nДля проверки подписи вам необходимо выбрать:\r\n\r\n1. Файл или несколько файлов, содержащих подписи.\r\n\r\n2. Указать надо ли сохранять файл без подписи.\r\n\r\nДля продолжения работы нажмите Далее или Отмена для выхода.";
		private const string introDecrypt = "Вас приветствует мастер расшифровки файлов.С его помощью Вы сможете расшифровать необходимого количества файлов.\r\n\r\nДля расшифровки данных вам необходимо выбрать файл или несколько файлов, содержащих зашифрованные данные.\r\n\r\nДля продолжения работы нажмите Далее или Отмена для выхода.";
		private const string introSignEncrypt = "Вас приветствует мастер по созданию цифровой подписи и шифрованию файла.\r\nС его помощью Вы сможете подписать и зашифровать необходимое количество файлов указаным сертификатом.\r\n\r\nДля создания подписи вам необходимо выбрать:\r\n\r\n1. Файл или несколько файлов для подписи\r\n\r\n2. Выходной формат зашифрованных файлов\r\n\r\n3. Сертификат открытого ключа для формирования подписи.\r\n\r\n4. Сертификаты для шифрования.\r\n\r\nДля продолжения работы нажмите Далее или Отмена для выхода.";
		private const string introDecl = "Вас приветствует мастер шифрования файла декларации.С его помощью Вы сможете подписать и зашифровать необходимое количество файлов.\r\n\r\nДля шифрования файлов вам необходимо выбрать:\r\n\r\n1. Файл или несколько файлов с данными\r\n\r\n2. Сертификат открытого ключа для подписи\r\n\r\n3. Сертификат для шифрования.\r\n\r\nДля продолжения работы нажмите Далее или Отмена для выхода.";
		private const string introDecryptVerify = "Вас приветствует мастер расшифровки файлов и проверки подписи.С его помощью Вы сможете расшифровать и проверить необходимое количество файлов.\r\n\r\nДля расшифровки и проверки данных вам необходимо выбрать файл или несколько файлов, содержащих подписанные и зашифрованные данные.\r\n\r\nДля продолжения работы нажмите Далее или Отмена для выхода.";
		/// <summary>
		/// Shared error texts written into FilesItem.errmessage. dllerr is used by every routine's
		/// catch block, so any exception in a file's processing is reported with this text. licerr
		/// is used whenever a DllWrapper call returns -2.
		/// </summary>
		internal const string dllerr = "Ошибка обращения к Crypto.dll. Файл отсутствует или неверный формат.";
		internal const string licerr = "Неверная лицензия.";

		private System.ComponentModel.IContainer components;
		private DevExpress.XtraWizard.WizardControl wizardControl1;
		private DevExpress.XtraWizard.WelcomeWizardPage welcomeWizardPage1;
		private DevExpress.XtraWizard.WizardPage wizardPage1;
		private DevExpress.XtraWizard.CompletionWizardPage completionWizardPage1;
		private DevExpress.XtraWizard.WizardPage wizardPodp;
		private DevExpress.XtraGrid.GridControl GCFiles;
		private DevExpress.XtraGrid.Views.Grid.GridView GVFiles;
		private DevExpress.XtraGrid.Columns.GridColumn gridColumn1;
		private DevExpress.XtraGrid.Columns.GridColumn gridColumn2;
		private DevExpress.XtraGrid.Columns.GridColumn gridColumn3;
		private DevExpress.XtraGrid.Columns.GridColumn gridColumn4;
		private DevExpress.XtraEditors.SimpleButton BtnClearFiles;
		private DevExpress.XtraEditors.SimpleButton BtnDelFile;
		private DevExpress.XtraEditors.SimpleButton BtnAddFolder;
		private DevExpress.XtraEditors.SimpleButton btnAddFile;
		private System.Windows.Forms.OpenFileDialog ofd;
		private System.Windows.Forms.FolderBrowserDialog ofolderd;
		private DevExpress.XtraEditors.RadioGroup RGCodeType;
		private DevExpress.XtraEditors.TextEdit TEExt;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private DevExpress.XtraEditors.ButtonEdit BEPath;
		private DevExpress.XtraWizard.WizardPage WPSert;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label4;
		private DevExpress.XtraEditors.TextEdit TESertOwner;
		private DevExpress.XtraEditors.SimpleButton btnViewSert;
		private DevExpress.XtraEditors.SimpleButton btnSelSert;
		private DevExpress.XtraEditors.TextEdit teSertDop;
		private DevExpress.XtraEditors.TextEdit teSertDop2;
		private System.Windows.Forms.Label label6;
		private DevExpress.XtraWizard.WizardPage wpSaveUnsign;
		private System.Windows.Forms.Label label10;
		private DevExpress.XtraEditors.ButtonEdit BESignFldr;
		private DevExpress.XtraEditors.CheckEdit CBSaveUnSign;
		private DevExpress.XtraEditors.PanelControl panelControl1;
		private DevExpress.XtraEditors.PanelControl panelControl2;
		private DevExpress.XtraEditors.PanelControl panelControl3;
		private DevExpress.XtraWizard.WizardPage WPCertDest;
		private DevExpress.XtraGrid.GridControl GCcertDest;
		private DevExpress.XtraGrid.Views.Grid.GridView GVCertDest;
		private DevExpress.XtraEditors.SimpleButton btnClearCertDest;
		private DevExpress.XtraEditors.SimpleButton btnDelCertDest;
		private DevExpress.XtraEditors.SimpleButton btnShowCertDest;
		private DevExpress.XtraEditors.SimpleButton btnAddCertDest;
		private DevExpress.XtraGrid.Columns.GridColumn gridColumn5;
		private DevExpress.XtraGrid.Columns.GridColumn gridColumn6;
		private DevExpress.XtraGrid.Columns.GridColumn gridColumn7;
		private DevExpress.XtraGrid.Columns.GridColumn gridColumn8;
		private DevExpress.XtraEditors.PanelControl panelControl4;
		private DevExpress.XtraEditors.PanelControl panelControl5;
		private System.Windows.Forms.SaveFileDialog saveFD;
		private DevExpress.XtraEditors.CheckEdit CEZip;

		/// <summary>
		/// Operation selector in the range 1 to 7, set once by the constructor. Prepare reads it to
		/// configure pages, and wizardControl1_FinishClick reads it to pick the routine. Any other
		/// value leaves the designer layout unchanged and Finish runs nothing but still shows the
		/// result form.
		/// </summary>
		private int _mode;
		/// <summary>
		/// Files to process, bound as GCFiles' data source. The grid reads this list directly, so
		/// every change must be followed by GCFiles.RefreshDataSource and setbtn. Each routine also
		/// writes its results back into these items.
		/// </summary>
		private List<FilesItem> filelist;
		/// <summary>
		/// Certificate for signing, set by btnSelSert_Click. It is null until one is chosen, and
		/// WPSert_PageValidating holds the user on that page while it is null. The signing routines
		/// pass its hash to DllWrapper together with the store name "MY".
		/// </summary>
		private System.Security.Cryptography.X509Certificates.X509Certificate2 sert;
		/// <summary>
		/// Recipient certificates, bound to GCcertDest. Each item's hash and storage name become
		/// one DllWrapper.CertHashInfo for the encryption calls.
		/// </summary>
		private List<CertItem> certdestlist;
		/// <summary>
		/// Created the first time a recipient is added and reused by later clicks, so a single
		/// selection dialog instance serves the whole wizard.
		/// </summary>
		private FrmSelectCert frmSelcert;

		/// <summary>
		/// Standard designer dispose: releases the components container only when disposing is true
		/// and it exists, then lets the base class dispose the controls.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the page sequence in this order: welcome, file list, output format, signing
		/// certificate, save-on-verify, recipients, completion. Prepare later hides the pages a
		/// mode skips. The grid columns bind by FieldName to FilesItem members (filename, filesize,
		/// filedate, path) and to CertItem members (OwnerName, Issuer, DFrom, DTo), so renaming
		/// those members empties the columns. RGCodeType item 0 is BASE64 and item 1 is DER, with 1
		/// as the default. BEPath and BESignFldr are read-only and change only through a folder
		/// dialog or through code.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmWizard));
			this.wizardControl1 = new DevExpress.XtraWizard.WizardControl();
			this.welcomeWizardPage1 = new DevExpress.XtraWizard.WelcomeWizardPage();
			this.wizardPage1 = new DevExpress.XtraWizard.WizardPage();
			this.panelControl4 = new DevExpress.XtraEditors.PanelControl();
			this.btnAddFile = new DevExpress.XtraEditors.SimpleButton();
			this.GCFiles = new DevExpress.XtraGrid.GridControl();
			this.GVFiles = new DevExpress.XtraGrid.Views.Grid.GridView();
			this.gridColumn2 = new DevExpress.XtraGrid.Columns.GridColumn();
			this.gridColumn3 = new DevExpress.XtraGrid.Columns.GridColumn();
			this.gridColumn4 = new DevExpress.XtraGrid.Columns.GridColumn();
			this.gridColumn1 = new DevExpress.XtraGrid.Columns.GridColumn();
			this.BtnClearFiles = new DevExpress.XtraEditors.SimpleButton();
			this.BtnAddFolder = new DevExpress.XtraEditors.SimpleButton();
			this.BtnDelFile = new DevExpress.XtraEditors.SimpleButton();
			this.completionWizardPage1 = new DevExpress.XtraWizard.CompletionWizardPage();
			this.wizardPodp = new DevExpress.XtraWizard.WizardPage();
			this.panelControl1 = new DevExpress.XtraEditors.PanelControl();
			this.CEZip = new DevExpress.XtraEditors.CheckEdit();
			this.TEExt = new DevExpress.XtraEditors.TextEdit();
			this.BEPath = new DevExpress.XtraEditors.ButtonEdit();
			this.label3 = new System.Windows.Forms.Label();
			this.RGCodeType = new DevExpress.XtraEditors.RadioGroup();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.WPSert = new DevExpress.XtraWizard.WizardPage();
			this.panelControl2 = new DevExpress.XtraEditors.PanelControl();
			this.teSertDop = new DevExpress.XtraEditors.TextEdit();
			this.teSertDop2 = new DevExpress.XtraEditors.TextEdit();
			this.label4 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.TESertOwner = new DevExpress.XtraEditors.TextEdit();
			this.btnViewSert = new DevExpress.XtraEditors.SimpleButton();
			this.btnSelSert = new DevExpress.XtraEditors.SimpleButton();
			this.wpSaveUnsign = new DevExpress.XtraWizard.WizardPage();
			this.panelControl3 = new DevExpress.XtraEditors.PanelControl();
			this.BESignFldr = new DevExpress.XtraEditors.ButtonEdit();
			this.label10 = new System.Windows.Forms.Label();
			this.CBSaveUnSign = new DevExpress.XtraEditors.CheckEdit();
			this.WPCertDest = new DevExpress.XtraWizard.WizardPage();
			this.panelControl5 = new DevExpress.XtraEditors.PanelControl();
			this.btnAddCertDest = new DevExpress.XtraEditors.SimpleButton();
			this.GCcertDest = new DevExpress.XtraGrid.GridControl();
			this.GVCertDest = new DevExpress.XtraGrid.Views.Grid.GridView();
			this.gridColumn5 = new DevExpress.XtraGrid.Columns.GridColumn();
			this.gridColumn6 = new DevExpress.XtraGrid.Columns.GridColumn();
			this.gridColumn7 = new DevExpress.XtraGrid.Columns.GridColumn();
			this.gridColumn8 = new DevExpress.XtraGrid.Columns.GridColumn();
			this.btnClearCertDest = new DevExpress.XtraEditors.SimpleButton();
			this.btnShowCertDest = new DevExpress.XtraEditors.SimpleButton();
			this.btnDelCertDest = new DevExpress.XtraEditors.SimpleButton();
			this.ofd = new System.Windows.Forms.OpenFileDialog();
			this.ofolderd = new System.Windows.Forms.FolderBrowserDialog();
			this.saveFD = new System.Windows.Forms.SaveFileDialog();
			((System.ComponentModel.ISupportInitialize)(this.wizardControl1)).BeginInit();
			this.wizardControl1.SuspendLayout();
			this.wizardPage1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.panelControl4)).BeginInit();
			this.panelControl4.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.GCFiles)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.GVFiles)).BeginInit();
			this.wizardPodp.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.panelControl1)).BeginInit();
			this.panelControl1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.CEZip.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.TEExt.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.BEPath.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.RGCodeType.Properties)).BeginInit();
			this.WPSert.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.panelControl2)).BeginInit();
			this.panelControl2.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.teSertDop.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.teSertDop2.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.TESertOwner.Properties)).BeginInit();
			this.wpSaveUnsign.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.panelControl3)).BeginInit();
			this.panelControl3.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.BESignFldr.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.CBSaveUnSign.Properties)).BeginInit();
			this.WPCertDest.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.panelControl5)).BeginInit();
			this.panelControl5.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.GCcertDest)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.GVCertDest)).BeginInit();
			this.SuspendLayout();
			// 
			// wizardControl1
			// 
			this.wizardControl1.Appearance.PageTitle.BackColor = System.Drawing.SystemColors.Control;
			this.wizardControl1.Appearance.PageTitle.Options.UseBackColor = true;
			this.wizardControl1.CancelText = "Отмена";
			this.wizardControl1.Controls.Add(this.welcomeWizardPage1);
			this.wizardControl1.Controls.Add(this.wizardPage1);
			this.wizardControl1.Controls.Add(this.completionWizardPage1);
			this.wizardControl1.Controls.Add(this.wizardPodp);
			this.wizardControl1.Controls.Add(this.WPSert);
			this.wizardControl1.Controls.Add(this.wpSaveUnsign);
			this.wizardControl1.Controls.Add(this.WPCertDest);
			this.wizardControl1.FinishText = "&Закончить";
			this.wizardControl1.Image = CryptEC.Properties.Resources.wizard_logo;
			this.wizardControl1.ImageLayout = System.Windows.Forms.ImageLayout.Zoom;
			this.wizardControl1.Name = "wizardControl1";
			this.wizardControl1.NextText = "&Далее >";
			this.wizardControl1.Pages.AddRange(new DevExpress.XtraWizard.BaseWizardPage[] {
				this.welcomeWizardPage1,
				this.wizardPage1,
				this.wizardPodp,
				this.WPSert,
				this.wpSaveUnsign,
				this.WPCertDest,
				this.completionWizardPage1});
			this.wizardControl1.PreviousText = "< &Назад";
			this.wizardControl1.CancelClick += new System.ComponentModel.CancelEventHandler(this.wizardControl1_CancelClick);
			this.wizardControl1.FinishClick += new System.ComponentModel.CancelEventHandler(this.wizardControl1_FinishClick);
			this.wizardControl1.NextClick += new DevExpress.XtraWizard.WizardCommandButtonClickEventHandler(this.wizardControl1_NextClick);
			this.wizardControl1.PrevClick += new DevExpress.XtraWizard.WizardCommandButtonClickEventHandler(this.wizardControl1_PrevClick);
			// 
			// welcomeWizardPage1
			// 
			this.welcomeWizardPage1.CausesValidation = true;
			this.welcomeWizardPage1.IntroductionText = "";
			this.welcomeWizardPage1.Name = "welcomeWizardPage1";
			this.welcomeWizardPage1.ProceedText = "";
			this.welcomeWizardPage1.Size = new System.Drawing.Size(294, 311);
			this.welcomeWizardPage1.Text = "";
			this.welcomeWizardPage1.PageValidating += new DevExpress.XtraWizard.WizardPageValidatingEventHandler(this.welcomeWizardPage1_PageValidating);
			// 
			// wizardPage1
			// 
			this.wizardPage1.CausesValidation = true;
			this.wizardPage1.Controls.Add(this.panelControl4);
			this.wizardPage1.DescriptionText = "Выберите файлы";
			this.wizardPage1.Name = "wizardPage1";
			this.wizardPage1.Size = new System.Drawing.Size(479, 276);
			this.wizardPage1.Text = "Шаг 1. ";
			this.wizardPage1.PageValidating += new DevExpress.XtraWizard.WizardPageValidatingEventHandler(this.wizardPage1_PageValidating);
			// 
			// panelControl4
			// 
			this.panelControl4.Controls.Add(this.btnAddFile);
			this.panelControl4.Controls.Add(this.GCFiles);
			this.panelControl4.Controls.Add(this.BtnClearFiles);
			this.panelControl4.Controls.Add(this.BtnAddFolder);
			this.panelControl4.Controls.Add(this.BtnDelFile);
			this.panelControl4.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelControl4.Location = new System.Drawing.Point(0, 0);
			this.panelControl4.Name = "panelControl4";
			this.panelControl4.Size = new System.Drawing.Size(479, 276);
			this.panelControl4.TabIndex = 5;
			// 
			// btnAddFile
			// 
			this.btnAddFile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btnAddFile.Location = new System.Drawing.Point(14, 248);
			this.btnAddFile.Name = "btnAddFile";
			this.btnAddFile.Size = new System.Drawing.Size(75, 23);
			this.btnAddFile.TabIndex = 1;
			this.btnAddFile.Text = "Добавить";
			this.btnAddFile.Click += new System.EventHandler(this.btnAddFile_Click);
			// 
			// GCFiles
			// 
			this.GCFiles.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
				| System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right)));
			this.GCFiles.Location = new System.Drawing.Point(5, 5);
			this.GCFiles.MainView = this.GVFiles;
			this.GCFiles.Name = "GCFiles";
			this.GCFiles.Size = new System.Drawing.Size(469, 237);
			this.GCFiles.TabIndex = 0;
			this.GCFiles.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
				this.GVFiles});
			// 
			// GVFiles
			// 
			this.GVFiles.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
				this.gridColumn2,
				this.gridColumn3,
				this.gridColumn4,
				this.gridColumn1});
			this.GVFiles.GridControl = this.GCFiles;
			this.GVFiles.Name = "GVFiles";
			this.GVFiles.OptionsBehavior.AllowAddRows = DevExpress.Utils.DefaultBoolean.False;
			this.GVFiles.OptionsBehavior.AllowDeleteRows = DevExpress.Utils.DefaultBoolean.False;
			this.GVFiles.OptionsBehavior.AutoPopulateColumns = false;
			this.GVFiles.OptionsBehavior.Editable = false;
			this.GVFiles.OptionsSelection.MultiSelect = true;
			this.GVFiles.OptionsView.ColumnAutoWidth = false;
			this.GVFiles.OptionsView.ShowGroupPanel = false;
			this.GVFiles.OptionsView.ShowIndicator = false;
			// 
			// gridColumn2
			// 
			this.gridColumn2.Caption = "Имя файла";
			this.gridColumn2.FieldName = "filename";
			this.gridColumn2.Name = "gridColumn2";
			this.gridColumn2.Visible = true;
			this.gridColumn2.VisibleIndex = 0;
			this.gridColumn2.Width = 100;
			// 
			// gridColumn3
			// 
			this.gridColumn3.Caption = "Размер";
			this.gridColumn3.FieldName = "filesize";
			this.gridColumn3.Name = "gridColumn3";
			this.gridColumn3.Visible = true;
			this.gridColumn3.VisibleIndex = 1;
			// 
			// gridColumn4
			// 
			this.gridColumn4.Caption = "Дата изменения";
			this.gridColumn4.FieldName = "filedate";
			this.gridColumn4.Name = "gridColumn4";
			this.gridColumn4.Visible = true;
			this.gridColumn4.VisibleIndex = 2;
			// 
			// gridColumn1
			// 
			this.gridColumn1.Caption = "Путь";
			this.gridColumn1.FieldName = "path";
			this.gridColumn1.Name = "gridColumn1";
			this.gridColumn1.Visible = true;
			this.gridColumn1.VisibleIndex = 3;
			this.gridColumn1.Width = 200;
			// 
			// BtnClearFiles
			// 
			this.BtnClearFiles.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.BtnClearFiles.Location = new System.Drawing.Point(399, 248);
			this.BtnClearFiles.Name = "BtnClearFiles";
			this.BtnClearFiles.Size = new System.Drawing.Size(75, 23);
			this.BtnClearFiles.TabIndex = 4;
			this.BtnClearFiles.Text = "Очистить";
			this.BtnClearFiles.Click += new System.EventHandler(this.BtnClearFiles_Click);
			// 
			// BtnAddFolder
			// 
			this.BtnAddFolder.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.BtnAddFolder.Location = new System.Drawing.Point(95, 248);
			this.BtnAddFolder.Name = "BtnAddFolder";
			this.BtnAddFolder.Size = new System.Drawing.Size(107, 23);
			this.BtnAddFolder.TabIndex = 2;
			this.BtnAddFolder.Text = "Добавить папку";
			this.BtnAddFolder.Visible = false;
			this.BtnAddFolder.Click += new System.EventHandler(this.BtnAddFolder_Click);
			// 
			// BtnDelFile
			// 
			this.BtnDelFile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.BtnDelFile.Location = new System.Drawing.Point(319, 248);
			this.BtnDelFile.Name = "BtnDelFile";
			this.BtnDelFile.Size = new System.Drawing.Size(75, 23);
			this.BtnDelFile.TabIndex = 3;
			this.BtnDelFile.Text = "Удалить";
			this.BtnDelFile.Click += new System.EventHandler(this.BtnDelFile_Click);
			// 
			// completionWizardPage1
			// 
			this.completionWizardPage1.FinishText = "Все необходимые для обработки данные были собраны. Для начала процесса обработки нажмите Закончить или Отмена для выхода.";
			this.completionWizardPage1.Name = "completionWizardPage1";
			this.completionWizardPage1.ProceedText = "";
			this.completionWizardPage1.Size = new System.Drawing.Size(294, 288);
			this.completionWizardPage1.Text = "Завершение процесса";
			// 
			// wizardPodp
			// 
			this.wizardPodp.Controls.Add(this.panelControl1);
			this.wizardPodp.DescriptionText = "Выберите выходной формат файла подписи";
			this.wizardPodp.Name = "wizardPodp";
			this.wizardPodp.Size = new System.Drawing.Size(479, 276);
			this.wizardPodp.Text = "Шаг 2";
			// 
			// panelControl1
			// 
			this.panelControl1.Controls.Add(this.CEZip);
			this.panelControl1.Controls.Add(this.TEExt);
			this.panelControl1.Controls.Add(this.BEPath);
			this.panelControl1.Controls.Add(this.label3);
			this.panelControl1.Controls.Add(this.RGCodeType);
			this.panelControl1.Controls.Add(this.label1);
			this.panelControl1.Controls.Add(this.label2);
			this.panelControl1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelControl1.Location = new System.Drawing.Point(0, 0);
			this.panelControl1.Name = "panelControl1";
			this.panelControl1.Size = new System.Drawing.Size(479, 276);
			this.panelControl1.TabIndex = 6;
			// 
			// CEZip
			// 
			this.CEZip.Location = new System.Drawing.Point(18, 193);
			this.CEZip.Name = "CEZip";
			this.CEZip.Properties.Caption = "Архивировать выходные файлы";
			this.CEZip.Size = new System.Drawing.Size(256, 19);
			this.CEZip.TabIndex = 6;
			// 
			// TEExt
			// 
			this.TEExt.EditValue = "sig";
			this.TEExt.Location = new System.Drawing.Point(111, 87);
			this.TEExt.Name = "TEExt";
			this.TEExt.Size = new System.Drawing.Size(93, 20);
			this.TEExt.TabIndex = 1;
			// 
			// BEPath
			// 
			this.BEPath.EditValue = "c:\\";
			this.BEPath.Location = new System.Drawing.Point(20, 156);
			this.BEPath.Name = "BEPath";
			this.BEPath.Properties.AppearanceReadOnly.BackColor = System.Drawing.SystemColors.Window;
			this.BEPath.Properties.AppearanceReadOnly.Options.UseBackColor = true;
			this.BEPath.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
				new DevExpress.XtraEditors.Controls.EditorButton()});
			this.BEPath.Properties.ReadOnly = true;
			this.BEPath.Size = new System.Drawing.Size(385, 20);
			this.BEPath.TabIndex = 5;
			this.BEPath.ButtonClick += new DevExpress.XtraEditors.Controls.ButtonPressedEventHandler(this.buttonEdit1_ButtonClick);
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(17, 140);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(204, 13);
			this.label3.TabIndex = 4;
			this.label3.Text = "Помещать выходные файлы в каталог";
			// 
			// RGCodeType
			// 
			this.RGCodeType.EditValue = 1;
			this.RGCodeType.Location = new System.Drawing.Point(20, 30);
			this.RGCodeType.Name = "RGCodeType";
			this.RGCodeType.Properties.Appearance.BackColor = System.Drawing.Color.Transparent;
			this.RGCodeType.Properties.Appearance.Options.UseBackColor = true;
			this.RGCodeType.Properties.Columns = 2;
			this.RGCodeType.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[] {
				new DevExpress.XtraEditors.Controls.RadioGroupItem(0, "BASE64"),
				new DevExpress.XtraEditors.Controls.RadioGroupItem(1, "DER")});
			this.RGCodeType.Size = new System.Drawing.Size(184, 34);
			this.RGCodeType.TabIndex = 0;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(23, 90);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(82, 13);
			this.label1.TabIndex = 2;
			this.label1.Text = "расширение  *.";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(23, 14);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(61, 13);
			this.label2.TabIndex = 3;
			this.label2.Text = "кодировка";
			// 
			// WPSert
			// 
			this.WPSert.CausesValidation = true;
			this.WPSert.Controls.Add(this.panelControl2);
			this.WPSert.DescriptionText = "Выберите сертификат";
			this.WPSert.Name = "WPSert";
			this.WPSert.Size = new System.Drawing.Size(479, 276);
			this.WPSert.Text = "Шаг 3";
			this.WPSert.PageValidating += new DevExpress.XtraWizard.WizardPageValidatingEventHandler(this.WPSert_PageValidating);
			// 
			// panelControl2
			// 
			this.panelControl2.Controls.Add(this.teSertDop);
			this.panelControl2.Controls.Add(this.teSertDop2);
			this.panelControl2.Controls.Add(this.label4);
			this.panelControl2.Controls.Add(this.label6);
			this.panelControl2.Controls.Add(this.label5);
			this.panelControl2.Controls.Add(this.TESertOwner);
			this.panelControl2.Controls.Add(this.btnViewSert);
			this.panelControl2.Controls.Add(this.btnSelSert);
			this.panelControl2.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelControl2.Location = new System.Drawing.Point(0, 0);
			this.panelControl2.Name = "panelControl2";
			this.panelControl2.Size = new System.Drawing.Size(479, 276);
			this.panelControl2.TabIndex = 9;
			// 
			// teSertDop
			// 
			this.teSertDop.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right)));
			this.teSertDop.Location = new System.Drawing.Point(160, 43);
			this.teSertDop.Name = "teSertDop";
			this.teSertDop.Properties.ReadOnly = true;
			this.teSertDop.Size = new System.Drawing.Size(257, 20);
			this.teSertDop.TabIndex = 6;
			// 
			// teSertDop2
			// 
			this.teSertDop2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right)));
			this.teSertDop2.Location = new System.Drawing.Point(160, 69);
			this.teSertDop2.Name = "teSertDop2";
			this.teSertDop2.Properties.ReadOnly = true;
			this.teSertDop2.Size = new System.Drawing.Size(257, 20);
			this.teSertDop2.TabIndex = 8;
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(18, 19);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(125, 13);
			this.label4.TabIndex = 0;
			this.label4.Text = "Владелец сертификата";
			// 
			// label6
			// 
			this.label6.AutoSize = true;
			this.label6.Location = new System.Drawing.Point(18, 72);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(95, 13);
			this.label6.TabIndex = 7;
			this.label6.Text = "Действителен по";
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.label5.Location = new System.Drawing.Point(18, 46);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(89, 13);
			this.label5.TabIndex = 1;
			this.label5.Text = "Действителен с";
			// 
			// TESertOwner
			// 
			this.TESertOwner.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right)));
			this.TESertOwner.Location = new System.Drawing.Point(160, 16);
			this.TESertOwner.Name = "TESertOwner";
			this.TESertOwner.Properties.ReadOnly = true;
			this.TESertOwner.Size = new System.Drawing.Size(257, 20);
			this.TESertOwner.TabIndex = 2;
			// 
			// btnViewSert
			// 
			this.btnViewSert.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnViewSert.Location = new System.Drawing.Point(342, 95);
			this.btnViewSert.Name = "btnViewSert";
			this.btnViewSert.Size = new System.Drawing.Size(75, 23);
			this.btnViewSert.TabIndex = 5;
			this.btnViewSert.Text = "Просмотр";
			this.btnViewSert.Click += new System.EventHandler(this.btnViewSert_Click);
			// 
			// btnSelSert
			// 
			this.btnSelSert.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnSelSert.Location = new System.Drawing.Point(251, 95);
			this.btnSelSert.Name = "btnSelSert";
			this.btnSelSert.Size = new System.Drawing.Size(75, 23);
			this.btnSelSert.TabIndex = 4;
			this.btnSelSert.Text = "Выбрать";
			this.btnSelSert.Click += new System.EventHandler(this.btnSelSert_Click);
			// 
			// wpSaveUnsign
			// 
			this.wpSaveUnsign.Controls.Add(this.panelControl3);
			this.wpSaveUnsign.DescriptionText = "Настройка проверки подписи";
			this.wpSaveUnsign.Name = "wpSaveUnsign";
			this.wpSaveUnsign.Size = new System.Drawing.Size(479, 276);
			this.wpSaveUnsign.Text = "Сохранение при проверке";
			// 
			// panelControl3
			// 
			this.panelControl3.Controls.Add(this.BESignFldr);
			this.panelControl3.Controls.Add(this.label10);
			this.panelControl3.Controls.Add(this.CBSaveUnSign);
			this.panelControl3.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelControl3.Location = new System.Drawing.Point(0, 0);
			this.panelControl3.Name = "panelControl3";
			this.panelControl3.Size = new System.Drawing.Size(479, 276);
			this.panelControl3.TabIndex = 3;
			// 
			// BESignFldr
			// 
			this.BESignFldr.EditValue = "c:\\";
			this.BESignFldr.Location = new System.Drawing.Point(24, 76);
			this.BESignFldr.Name = "BESignFldr";
			this.BESignFldr.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
				new DevExpress.XtraEditors.Controls.EditorButton()});
			this.BESignFldr.Properties.ReadOnly = true;
			this.BESignFldr.Size = new System.Drawing.Size(419, 20);
			this.BESignFldr.TabIndex = 1;
			this.BESignFldr.ButtonClick += new DevExpress.XtraEditors.Controls.ButtonPressedEventHandler(this.BESignFldr_ButtonClick);
			// 
			// label10
			// 
			this.label10.AutoSize = true;
			this.label10.Location = new System.Drawing.Point(21, 60);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(101, 13);
			this.label10.TabIndex = 2;
			this.label10.Text = "Сохранять в папку";
			// 
			// CBSaveUnSign
			// 
			this.CBSaveUnSign.Location = new System.Drawing.Point(22, 20);
			this.CBSaveUnSign.Name = "CBSaveUnSign";
			this.CBSaveUnSign.Properties.Caption = "Сохранять исходный файл при проверке подписи";
			this.CBSaveUnSign.Size = new System.Drawing.Size(325, 19);
			this.CBSaveUnSign.TabIndex = 0;
			// 
			// WPCertDest
			// 
			this.WPCertDest.CausesValidation = true;
			this.WPCertDest.Controls.Add(this.panelControl5);
			this.WPCertDest.DescriptionText = "Выбор сертификатов получателей";
			this.WPCertDest.Name = "WPCertDest";
			this.WPCertDest.Size = new System.Drawing.Size(479, 276);
			this.WPCertDest.Text = "Получатели";
			this.WPCertDest.PageValidating += new DevExpress.XtraWizard.WizardPageValidatingEventHandler(this.WPCertDest_PageValidating);
			// 
			// panelControl5
			// 
			this.panelControl5.Controls.Add(this.btnAddCertDest);
			this.panelControl5.Controls.Add(this.GCcertDest);
			this.panelControl5.Controls.Add(this.btnClearCertDest);
			this.panelControl5.Controls.Add(this.btnShowCertDest);
			this.panelControl5.Controls.Add(this.btnDelCertDest);
			this.panelControl5.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelControl5.Location = new System.Drawing.Point(0, 0);
			this.panelControl5.Name = "panelControl5";
			this.panelControl5.Size = new System.Drawing.Size(479, 276);
			this.panelControl5.TabIndex = 5;
			// 
			// btnAddCertDest
			// 
			this.btnAddCertDest.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btnAddCertDest.Location = new System.Drawing.Point(16, 248);
			this.btnAddCertDest.Name = "btnAddCertDest";
			this.btnAddCertDest.Size = new System.Drawing.Size(75, 23);
			this.btnAddCertDest.TabIndex = 1;
			this.btnAddCertDest.Text = "Добавить";
			this.btnAddCertDest.Click += new System.EventHandler(this.btnAddCertDest_Click);
			// 
			// GCcertDest
			// 
			this.GCcertDest.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
				| System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right)));
			this.GCcertDest.Location = new System.Drawing.Point(7, 5);
			this.GCcertDest.MainView = this.GVCertDest;
			this.GCcertDest.Name = "GCcertDest";
			this.GCcertDest.Size = new System.Drawing.Size(467, 237);
			this.GCcertDest.TabIndex = 0;
			this.GCcertDest.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
				this.GVCertDest});
			// 
			// GVCertDest
			// 
			this.GVCertDest.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
				this.gridColumn5,
				this.gridColumn6,
				this.gridColumn7,
				this.gridColumn8});
			this.GVCertDest.GridControl = this.GCcertDest;
			this.GVCertDest.Name = "GVCertDest";
			this.GVCertDest.OptionsBehavior.Editable = false;
			this.GVCertDest.OptionsBehavior.ReadOnly = true;
			this.GVCertDest.OptionsView.ShowGroupPanel = false;
			this.GVCertDest.OptionsView.ShowIndicator = false;
			// 
			// gridColumn5
			// 
			this.gridColumn5.Caption = "Владелец";
			this.gridColumn5.FieldName = "OwnerName";
			this.gridColumn5.Name = "gridColumn5";
			this.gridColumn5.Visible = true;
			this.gridColumn5.VisibleIndex = 0;
			// 
			// gridColumn6
			// 
			this.gridColumn6.Caption = "Издатель";
			this.gridColumn6.FieldName = "Issuer";
			this.gridColumn6.Name = "gridColumn6";
			this.gridColumn6.Visible = true;
			this.gridColumn6.VisibleIndex = 1;
			// 
			// gridColumn7
			// 
			this.gridColumn7.Caption = "Действителен с";
			this.gridColumn7.FieldName = "DFrom";
			this.gridColumn7.Name = "gridColumn7";
			this.gridColumn7.Visible = true;
			this.gridColumn7.VisibleIndex = 2;
			// 
			// gridColumn8
			// 
			this.gridColumn8.Caption = "Действителен по";
			this.gridColumn8.FieldName = "DTo";
			this.gridColumn8.Name = "gridColumn8";
			this.gridColumn8.Visible = true;
			this.gridColumn8.VisibleIndex = 3;
			// 
			// btnClearCertDest
			// 
			this.btnClearCertDest.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnClearCertDest.Location = new System.Drawing.Point(390, 248);
			this.btnClearCertDest.Name = "btnClearCertDest";
			this.btnClearCertDest.Size = new System.Drawing.Size(75, 23);
			this.btnClearCertDest.TabIndex = 4;
			this.btnClearCertDest.Text = "Очистить";
			this.btnClearCertDest.Click += new System.EventHandler(this.btnClearCertDest_Click);
			// 
			// btnShowCertDest
			// 
			this.btnShowCertDest.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btnShowCertDest.Location = new System.Drawing.Point(97, 248);
			this.btnShowCertDest.Name = "btnShowCertDest";
			this.btnShowCertDest.Size = new System.Drawing.Size(75, 23);
			this.btnShowCertDest.TabIndex = 2;
			this.btnShowCertDest.Text = "Просмотр";
			this.btnShowCertDest.Click += new System.EventHandler(this.btnShowCertDest_Click);
			// 
			// btnDelCertDest
			// 
			this.btnDelCertDest.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnDelCertDest.Location = new System.Drawing.Point(309, 248);
			this.btnDelCertDest.Name = "btnDelCertDest";
			this.btnDelCertDest.Size = new System.Drawing.Size(75, 23);
			this.btnDelCertDest.TabIndex = 3;
			this.btnDelCertDest.Text = "Удалить";
			this.btnDelCertDest.Click += new System.EventHandler(this.btnDelCertDest_Click);
			// 
			// ofd
			// 
			this.ofd.Multiselect = true;
			// 
			// saveFD
			// 
			this.saveFD.RestoreDirectory = true;
			this.saveFD.SupportMultiDottedExtensions = true;
			this.saveFD.Title = "Файл существует";
			// 
			// FrmWizard
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(511, 421);
			this.Controls.Add(this.wizardControl1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "FrmWizard";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "КриптЭК";
			((System.ComponentModel.ISupportInitialize)(this.wizardControl1)).EndInit();
			this.wizardControl1.ResumeLayout(false);
			this.wizardPage1.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.panelControl4)).EndInit();
			this.panelControl4.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.GCFiles)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.GVFiles)).EndInit();
			this.wizardPodp.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.panelControl1)).EndInit();
			this.panelControl1.ResumeLayout(false);
			this.panelControl1.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.CEZip.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.TEExt.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.BEPath.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.RGCodeType.Properties)).EndInit();
			this.WPSert.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.panelControl2)).EndInit();
			this.panelControl2.ResumeLayout(false);
			this.panelControl2.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.teSertDop.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.teSertDop2.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.TESertOwner.Properties)).EndInit();
			this.wpSaveUnsign.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.panelControl3)).EndInit();
			this.panelControl3.ResumeLayout(false);
			this.panelControl3.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.BESignFldr.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.CBSaveUnSign.Properties)).EndInit();
			this.WPCertDest.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.panelControl5)).EndInit();
			this.panelControl5.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.GCcertDest)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.GVCertDest)).EndInit();
			this.ResumeLayout(false);
		}

		/// <summary>
		/// InitializeComponent must run first, because Prepare sets properties on the controls it
		/// creates. The lists are created after Prepare and bound to the grids. setbtn and
		/// setbtncert then disable the remove and clear buttons while both lists are empty.
		/// </summary>
		public FrmWizard(int mode)
		{
			InitializeComponent();
			_mode = mode;
			Prepare();

			filelist = new List<FilesItem>();
			GCFiles.DataSource = filelist;
			setbtn();

			certdestlist = new List<CertItem>();
			GCcertDest.DataSource = certdestlist;
			setbtncert();
		}

		/// <summary>
		/// Sets the window title, the welcome text, the default extension in TEExt, the page
		/// visibility and the open-dialog filter for _mode. The TEExt value here replaces the
		/// designer default "sig". Modes 3, 4 and 7 filter the open dialog to .sig or .enc files.
		/// The other modes clear the filter, so any file can be chosen.
		/// </summary>
		private void Prepare()
		{
			switch (_mode)
			{
				case 1:
					Text = "КриптЭК - Подпись файлов";
					welcomeWizardPage1.Text = "Мастер создания цифровой подписи";
					welcomeWizardPage1.IntroductionText = introSign;
					TEExt.Text = "sig";
					wizardPodp.DescriptionText = "Выберите выходной формат файла подписи";
					wpSaveUnsign.Visible = false;
					WPCertDest.Visible = false;
					ofd.Filter = "";
					break;
				case 2:
					Text = "КриптЭК - Шифрование файлов";
					welcomeWizardPage1.Text = "Мастер шифрования файлов";
					welcomeWizardPage1.IntroductionText = introEncrypt;
					TEExt.Text = "enc";
					wizardPodp.DescriptionText = "Выберите выходной формат зашифрованного файла";
					wpSaveUnsign.Visible = false;
					WPCertDest.Visible = true;
					WPSert.Visible = false;
					ofd.Filter = "";
					break;
				case 3:
					Text = "КриптЭК - Проверка подписи файлов";
					welcomeWizardPage1.Text = "Мастер проверки подписи файлов";
					welcomeWizardPage1.IntroductionText = introVerify;
					wizardPodp.Visible = false;
					WPSert.Visible = false;
					wpSaveUnsign.Visible = true;
					WPCertDest.Visible = false;
					ofd.Filter = "Файлы подписи (*.sig)|*.sig|Все (*.*)|*.*";
					break;
				case 4:
					Text = "КриптЭК - Расшифровка файлов";
					welcomeWizardPage1.Text = "Мастер расшифровки файлов";
					welcomeWizardPage1.IntroductionText = introDecrypt;
					wizardPodp.Visible = false;
					wpSaveUnsign.Visible = false;
					WPSert.Visible = false;
					WPCertDest.Visible = false;
					ofd.Filter = "Зашифрованные файлы (*.enc)|*.enc|Все (*.*)|*.*";
					break;
				case 5:
					Text = "КриптЭК - Подпись и шифрование файлов";
					welcomeWizardPage1.Text = "Мастер создания цифровой подписи и шифрования";
					welcomeWizardPage1.IntroductionText = introSignEncrypt;
					TEExt.Text = "enc";
					wizardPodp.DescriptionText = "Выберите выходной формат зашифрованного файла";
					wpSaveUnsign.Visible = false;
					WPCertDest.Visible = true;
					WPSert.Visible = true;
					ofd.Filter = "";
					break;
				case 6:
					Text = "КриптЭК - Подготовка файлов деклараций";
					welcomeWizardPage1.Text = "Мастер подготовки файла декларации";
					welcomeWizardPage1.IntroductionText = introDecl;
					TEExt.Text = "enc";
					wizardPodp.Visible = false;
					wpSaveUnsign.Visible = false;
					WPCertDest.Visible = true;
					WPSert.Visible = true;
					ofd.Filter = "";
					break;
				case 7:
					Text = "КриптЭК - Расшифровка файлов  и проверка подписи";
					welcomeWizardPage1.Text = "Мастер расшифровки файлов и проверки подписи";
					welcomeWizardPage1.IntroductionText = introDecryptVerify;
					wizardPodp.Visible = false;
					wpSaveUnsign.Visible = true;
					WPSert.Visible = false;
					WPCertDest.Visible = false;
					ofd.Filter = "Зашифрованные файлы (*.enc)|*.enc|Все (*.*)|*.*";
					break;
			}
		}

		#region binding

		/// <summary>
		/// Adds a file to filelist only if it is non-empty and no listed item has the same file
		/// name. Only the name is compared, not the folder, so C:\a\x.txt and C:\b\x.txt count as
		/// duplicates and the second is skipped with a message. Zero-length files are also skipped
		/// with a message. The caller refreshes the grid afterwards.
		/// </summary>
		private void AddFromCheck(FileInfo finf)
		{
			if (finf.Length > 0)
			{
				string fn = Path.GetFileName(finf.FullName);
				bool Exist = false;
				foreach (FilesItem fitem in filelist)
					if (fitem.filename == fn) {
						Exist = true;
						break;
					}

				if (!Exist)
					filelist.Add(new FilesItem(finf));
				else
					MessageBox.Show(string.Format("Файл {0} с таким именем найден в списке и будет пропущен.", finf.Name));
			}
			else
				MessageBox.Show(string.Format("Файл {0} имеет нулевой размер и будет пропущен.", finf.Name));
		}

		/// <summary>
		/// Fills the list from a path string given from outside the wizard, then jumps straight to
		/// the file page. Several paths may be joined with '|', for example "C:\a.txt|C:\docs" adds
		/// a.txt plus the files directly inside C:\docs. Subfolders are not searched.
		/// </summary>
		public void Preparefile(string fname)
		{
			if (fname.Contains("|"))
			{
				string[] fnames = fname.Split('|');
				for (int i = 0; i < fnames.Length; i++) 
				{
					FileInfo finf = new FileInfo(fnames[i]);
					// A folder is recognised by its Directory attribute and expanded to its
					// top-level files. Any other path is passed to AddFromCheck as a single file.
					if ((finf.Attributes & FileAttributes.Directory) != 0) {
						FileInfo[] finfo = new DirectoryInfo(fnames[i]).GetFiles();
						foreach (FileInfo fi in finfo)
							AddFromCheck(fi);
					}
					else
						AddFromCheck(finf);
				}
			}
			else
			{
				FileInfo finf = new FileInfo(fname);
				if ((finf.Attributes & FileAttributes.Directory) != 0) {
					FileInfo[] finfo = new DirectoryInfo(fname).GetFiles();
					foreach (FileInfo fi in finfo)
						AddFromCheck(fi);
				}
				else
					AddFromCheck(finf);
			}
			GCFiles.RefreshDataSource();
			setbtn();

			// Both output folders default to the folder of the first listed file, so results land
			// beside the source unless the user picks another folder.
			if (filelist.Count > 0)
			{
				BEPath.Text = filelist[0].path;

				BESignFldr.Text = filelist[0].path;
			}

			// Index 1 is the file-selection page in the Pages order, so the welcome page and its
			// registration check are skipped here.
			wizardControl1.SelectedPageIndex = 1;

		}

		#endregion

		/// <summary>
		/// Remove and Clear make sense only when there is something to remove, so both follow
		/// filelist.Count. Call this after every change to the list.
		/// </summary>
		private void setbtn()
		{
			BtnClearFiles.Enabled = filelist.Count > 0;
			BtnDelFile.Enabled = filelist.Count > 0;
		}

		/// <summary>
		/// The open dialog allows several files at once. Each chosen file goes through
		/// AddFromCheck, so empty and duplicate names are still filtered out.
		/// </summary>
		private void btnAddFile_Click(object sender, EventArgs e)
		{
			if (ofd.ShowDialog() == DialogResult.OK)
			{
				foreach (string name in ofd.FileNames)
				{
					FileInfo finf = new FileInfo(name);
					AddFromCheck(finf);
				}
				GCFiles.RefreshDataSource();
				setbtn();
			}
		}

		/// <summary>
		/// Adds only the files directly inside the chosen folder, not those in subfolders. The
		/// button is hidden by the designer, so this runs only if it is made visible.
		/// </summary>
		private void BtnAddFolder_Click(object sender, EventArgs e)
		{
			if (ofolderd.ShowDialog() == DialogResult.OK)
			{
				DirectoryInfo di = new DirectoryInfo(ofolderd.SelectedPath);
				FileInfo[] finfo = di.GetFiles();
				foreach (FileInfo fi in finfo)
					AddFromCheck(fi);

				GCFiles.RefreshDataSource();
				setbtn();
			}
		}

		private void BtnClearFiles_Click(object sender, EventArgs e)
		{
			filelist.Clear();
			GCFiles.RefreshDataSource();
			setbtn();
		}

		/// <summary>
		/// Removes the rows selected in GVFiles, then recomputes the button state from filelist.
		/// </summary>
		private void BtnDelFile_Click(object sender, EventArgs e)
		{
			GVFiles.DeleteSelectedRows();
			setbtn();
		}

		/// <summary>
		/// Sets the output folder used by the sign and encrypt routines for both their temporary
		/// and final files.
		/// </summary>
		private void buttonEdit1_ButtonClick(object sender, DevExpress.XtraEditors.Controls.ButtonPressedEventArgs e)
		{
			if (ofolderd.ShowDialog() == DialogResult.OK)
				BEPath.Text = ofolderd.SelectedPath;
		}

		/// <summary>
		/// Asks the user for a certificate through SecurityUtils, then shows its simple name and
		/// validity dates. A null result, for example when the dialog is cancelled, clears sert and
		/// all three fields, so WPSert again blocks Next.
		/// </summary>
		private void btnSelSert_Click(object sender, EventArgs e)
		{
			sert = SecurityUtils.SelectCertificateUI(true, true, Handle);

			if (sert != null)
			{
				TESertOwner.Text = sert.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false);
				teSertDop.Text = sert.NotBefore.ToShortDateString();
				teSertDop2.Text = sert.NotAfter.ToShortDateString();
			}
			else
			{
				TESertOwner.Text = "";
				teSertDop.Text = "";
				teSertDop2.Text = "";
			}
		}

		/// <summary>
		/// Shows the standard certificate dialog for sert, or a message when none has been chosen.
		/// </summary>
		private void btnViewSert_Click(object sender, EventArgs e)
		{
			if (sert == null) { MessageBox.Show("Не выбран сертификат"); return; }

			System.Security.Cryptography.X509Certificates.X509Certificate2UI.DisplayCertificate(sert, Handle);
		}

		/// <summary>
		/// Sets the folder where verification routines write the extracted content when
		/// CBSaveUnSign is checked.
		/// </summary>
		private void BESignFldr_ButtonClick(object sender, DevExpress.XtraEditors.Controls.ButtonPressedEventArgs e)
		{
			if (ofolderd.ShowDialog() == DialogResult.OK)
				BESignFldr.Text = ofolderd.SelectedPath;

		}

		/// <summary>
		/// Blocks leaving the file page while filelist is empty. On success it resets both output
		/// folders to the first file's folder, which overwrites any folder the user chose on a
		/// later page and then came back from.
		/// </summary>
		private void wizardPage1_PageValidating(object sender, DevExpress.XtraWizard.WizardPageValidatingEventArgs e)
		{
			if (_isValidationEnabled)
			{
				if (filelist.Count == 0) {
					e.Valid = false;
					e.ErrorText = "Не выбрано ни одного файла";
				}
				else
				{
					e.Valid = true;
					BEPath.Text = filelist[0].path;
					BESignFldr.Text = filelist[0].path;
				}
			}
		}

		/// <summary>
		/// Blocks leaving the certificate page while sert is null.
		/// </summary>
		private void WPSert_PageValidating(object sender, DevExpress.XtraWizard.WizardPageValidatingEventArgs e)
		{
			if (_isValidationEnabled)
				if (sert == null)
				{
					e.Valid = false;
					e.ErrorText = "Не выбран сертификат";
				}
		}

		/// <summary>
		/// Read by all three page validators. While it is false they leave e.Valid unchanged, so an
		/// incomplete page does not stop the user from moving back.
		/// </summary>
		private bool _isValidationEnabled = true;

		/// <summary>
		/// Next turns the checks back on and Previous turns them off. The validators rely on these
		/// two handlers setting the flag for the direction being taken.
		/// </summary>
		private void wizardControl1_NextClick(object sender, DevExpress.XtraWizard.WizardCommandButtonClickEventArgs e)
		{
			_isValidationEnabled = true;
		}

		private void wizardControl1_PrevClick(object sender, DevExpress.XtraWizard.WizardCommandButtonClickEventArgs e)
		{
			_isValidationEnabled = false;
		}

		/// <summary>
		/// Appends whatever certificate and store name the dialog reports after OK. Duplicates are
		/// not checked, so the same recipient can be added twice.
		/// </summary>
		private void btnAddCertDest_Click(object sender, EventArgs e)
		{
			if (frmSelcert == null)
				frmSelcert = new FrmSelectCert();

			if (frmSelcert.ShowDialog() == DialogResult.OK)
			{
				certdestlist.Add(new CertItem(frmSelcert.Cert, frmSelcert.StorageName));
				GCcertDest.RefreshDataSource();
				setbtncert();
			}
		}

		private void btnShowCertDest_Click(object sender, EventArgs e)
		{

			// Converts the focused row handle to a list index, so the right CertItem is used even
			// if the grid shows rows in another order than certdestlist holds them. The button is
			// enabled only while the list has items.
			int rowindex = GVCertDest.GetDataSourceRowIndex(GVCertDest.FocusedRowHandle);

			System.Security.Cryptography.X509Certificates.X509Certificate2 cert = certdestlist[rowindex].cert;

			if (cert == null) { MessageBox.Show("Не выбран сертификат"); return; }

			System.Security.Cryptography.X509Certificates.X509Certificate2UI.DisplayCertificate(cert, Handle);
		}

		/// <summary>
		/// View, Remove and Clear depend on at least one recipient being listed. Call this after
		/// every change to certdestlist.
		/// </summary>
		private void setbtncert()
		{
			btnShowCertDest.Enabled = certdestlist.Count > 0;
			btnDelCertDest.Enabled = certdestlist.Count > 0;
			btnClearCertDest.Enabled = certdestlist.Count > 0;
		}

		private void btnDelCertDest_Click(object sender, EventArgs e)
		{
			GVCertDest.DeleteSelectedRows();
			setbtncert();
		}

		private void btnClearCertDest_Click(object sender, EventArgs e)
		{
			certdestlist.Clear();
			GCcertDest.RefreshDataSource();
			setbtncert();
		}

		/// <summary>
		/// Encryption needs at least one recipient, so Next is blocked while certdestlist is empty.
		/// </summary>
		private void WPCertDest_PageValidating(object sender, DevExpress.XtraWizard.WizardPageValidatingEventArgs e)
		{
			if (_isValidationEnabled)
				if (certdestlist.Count == 0)
				{
					e.Valid = false;
					e.ErrorText = "Не выбраны сертификаты получателей";
				}

		}

		/// <summary>
		/// In hide mode the wizard runs without the main form, so Cancel ends the whole application
		/// instead of only closing this window.
		/// </summary>
		private void wizardControl1_CancelClick(object sender, CancelEventArgs e)
		{
			if (CryptECHelper.IsHideMode)
				Application.Exit();
		}

		/// <summary>
		/// Runs the chosen operation synchronously on the UI thread. The wait cursor is restored
		/// and the result form shown in finally, so FrmResult appears even if a routine throws. The
		/// result form's owner is null in hide mode and the form named "Main" otherwise. The wizard
		/// is hidden or closed before processing, so overwrite prompts and rename dialogs appear
		/// without it.
		/// </summary>
		private void wizardControl1_FinishClick(object sender, CancelEventArgs e)
		{
			Cursor FContCurs = this.Cursor;

			FrmResult fres = new FrmResult(filelist);

			if (CryptECHelper.IsHideMode)
				fres.Owner = null;
			else
				fres.Owner = Application.OpenForms["Main"];

			try
			{
				Cursor = Cursors.WaitCursor;

				if (CryptECHelper.IsHideMode)
					Hide();
				else
					Close();

				switch (_mode)
				{
					case 1:
						SignMessage(fres);
						break;
					case 2:
						EncryptMessage(fres);
						break;
					case 3:
						// Modes 3, 4 and 7 report a certificate per file in fitem.Cert, so the
						// result form is told to show certificates before processing starts.
						fres.NeedShowSert();
						VerifySignature(fres);
						break;

					case 4:
						fres.NeedShowSert();
						DecryptMessage(fres);
						break;
					case 5:
						SignEncryptMessage(fres);
						break;
					case 6:
						SignEncryptMessageDecl(fres);
						break;
					case 7:
						fres.NeedShowSert();
						DecryptUnsignMessage(fres);
						break;

				}
			}
			finally
			{
				Cursor = FContCurs;
				fres.Show();
			}
		}
		/// <summary>
		/// Returns the path chosen in the save dialog. If the dialog is cancelled, the original
		/// path is returned unchanged, so the existing file is overwritten after all.
		/// </summary>
		private string ExecRename(string fname)
		{
			string result = fname;
			// Seeds the save dialog with the existing file's folder and name so the user can pick
			// another one.
			saveFD.InitialDirectory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(fname));
			saveFD.FileName = System.IO.Path.GetFileName(fname);
			if (saveFD.ShowDialog() == DialogResult.OK)
				result = saveFD.FileName;

			return result;
		}

		/// <summary>
		/// Signs each listed file with sert and writes "name.ext" into BEPath. For BASE64 (index
		/// 0), the DLL writes to a GUID temporary file that EncodeToCryptoARMFormat then converts
		/// into the final file. For DER, the DLL writes the final file directly. Return -1 or 0
		/// from the DLL is a failure with its message, -2 is a licence failure, and any other value
		/// is success. Each file's outcome goes into its FilesItem, and fres.Refresh receives the
		/// running count.
		/// </summary>
		private void SignMessage(FrmResult fres)
		{
			int prog = 0;
			
			bool haserr = false;
			foreach (FilesItem fitem in filelist)
			{

				string errmess = "";
				// With TEExt "sig", "report.pdf" becomes "report.pdf.sig". The extension is
				// appended to the full name, not substituted for it.
				fitem.filedest  = fitem.filename + "." + TEExt.Text;
				string tempname = Path.Combine( BEPath.Text, Guid.NewGuid().ToString());
				string destname = Path.Combine( BEPath.Text, fitem.filedest);

				// If the target exists and the user declines to overwrite, a new path is asked
				// for. When it differs, filedest then holds a full path rather than a bare file
				// name.
				if (File.Exists(destname))
					if 	(MessageBox.Show(string.Format("Файл {0} существует. Перезаписать?", fitem.filedest),"Подтверждение",MessageBoxButtons.YesNo) == DialogResult.No) {
						destname = ExecRename(destname);
						if (Path.Combine( BEPath.Text, fitem.filedest) != destname)
							fitem.filedest = destname;
					}

				try
				{
					int resd = DllWrapper.SignMessageWrapper("MY",
						sert.GetCertHash(), Path.Combine(fitem.path,fitem.filename) ,
						RGCodeType.SelectedIndex == 0 ? tempname : destname ,
						out errmess, RegistrationHelper.LicUserName, RegistrationHelper.LicSerNum);
					
					switch(resd)
					{
						case -1:
							fitem.state = 1;
							fitem.errmessage = errmess;
							haserr = true;
							break;
						case -2:
							fitem.state = 1;
							fitem.errmessage = licerr;
							haserr = true;
							break;
						case 0 :
							fitem.state = 1;
							fitem.errmessage = "Ошибка подписи:" + errmess;
							haserr = true;
							break;
						default :
							fitem.state = 0;
							haserr = false;
							break;
					}
					
					// On failure the partial output is deleted: the temporary file for BASE64 or
					// the final file for DER.
					if (!haserr) {
						if (RGCodeType.SelectedIndex == 0)
						{
							resd = DllWrapper.EncodeToCryptoARMFormat(tempname, destname, DllWrapper.CryptoArmEncodeMode.Signed);
							try{ File.Delete(tempname); } catch {}
						}
						
						// Zipping replaces destname with destname + ".zip", because ZipFile
						// deletes its input once the archive is saved. So filedest then gains
						// ".zip", e.g. "a.txt.sig" becomes "a.txt.sig.zip".
						if (CEZip.Checked) {
							if (ZipFile(destname,destname + ".zip"))
								fitem.filedest = fitem.filedest + ".zip";
						}
					}
					else
						File.Delete(RGCodeType.SelectedIndex == 0 ? tempname : destname);

				}
				catch (Exception) {
					fitem.state = 1;
					fitem.errmessage = dllerr;
				}

				prog++;
				fres.Refresh(prog);
			}
		}

		/// <summary>
		/// Two-stage version of SignMessage. The signature goes to temp1name, and temp1name is
		/// encrypted for all recipients into temp2name for BASE64 or into destname for DER.
		/// temp1name is removed after encryption whether it succeeded or not. A BASE64 result is
		/// then encoded from temp2name into destname, and the final file can optionally be zipped.
		/// </summary>
		private void SignEncryptMessage(FrmResult fres)
		{
			int prog = 0;
			
			bool haserr = false;
			foreach (FilesItem fitem in filelist)
			{

				string errmess = "";
				// With TEExt "enc", "a.txt" becomes "a.txt.sig.enc".
				fitem.filedest  = fitem.filename + ".sig." + TEExt.Text;
				string temp1name = Path.Combine( BEPath.Text, Guid.NewGuid().ToString());
				string temp2name = Path.Combine( BEPath.Text, Guid.NewGuid().ToString());
				string destname = Path.Combine( BEPath.Text, fitem.filedest);			

				if (File.Exists(destname))
					if 	(MessageBox.Show(string.Format("Файл {0} существует. Перезаписать?", fitem.filedest),"Подтверждение",MessageBoxButtons.YesNo) == DialogResult.No) {
						destname = ExecRename(destname);
						if (Path.Combine( BEPath.Text, fitem.filedest) != destname)
							fitem.filedest = destname;
				}

				try
				{
					int resd = DllWrapper.SignMessageWrapper("MY",
						sert.GetCertHash(), Path.Combine(fitem.path,fitem.filename) ,
						temp1name ,
						out errmess, RegistrationHelper.LicUserName, RegistrationHelper.LicSerNum);
					
					switch(resd)
					{
						case -1:
							fitem.state = 1;
							fitem.errmessage = errmess;
							haserr = true;
							break;
						case -2:
							fitem.state = 1;
							fitem.errmessage = licerr;
							haserr = true;
							break;
						case 0 :
							fitem.state = 1;
							fitem.errmessage = "Ошибка подписи:" + errmess;
							haserr = true;
							break;
						default :
							fitem.state = 0;
							haserr = false;
							break;
					}
					
					if (!haserr) {
						
						// The recipient list is rebuilt for every file here. EncryptMessage builds
						// it once before its loop.
						List<DllWrapper.CertHashInfo> certlist = new List<DllWrapper.CertHashInfo>();
						foreach (CertItem citem in certdestlist)
						{
							certlist.Add(new DllWrapper.CertHashInfo(citem.cert.GetCertHash(), citem.Storagename));
						}
						
						resd = DllWrapper.EncryptMessageWrapper(
							certlist, 
							temp1name,
							RGCodeType.SelectedIndex == 0 ? temp2name : destname,
							out errmess,
							RegistrationHelper.LicUserName, RegistrationHelper.LicSerNum
							);
						
						switch(resd)
						{
							case -1:
								fitem.state = 1;
								fitem.errmessage = errmess;
								haserr = true;
								break;
							case -2:
								fitem.state = 1;
								fitem.errmessage = licerr;
								haserr = true;
								break;
							case 0 :
								fitem.state = 1;
								fitem.errmessage = "Ошибка шифрования:" + errmess;
								haserr = true;
								break;
							default :
								fitem.state = 0;
								haserr = false;
								break;
						}
						
						try{ File.Delete(temp1name); } catch {}
						
						if (!haserr) {
							if (RGCodeType.SelectedIndex == 0)
							{
								resd = DllWrapper.EncodeToCryptoARMFormat(temp2name, destname, DllWrapper.CryptoArmEncodeMode.Encrypted);
								try{ File.Delete(temp2name); } catch {}
							}

							if (CEZip.Checked) {
								if (ZipFile(destname,destname + ".zip"))
									fitem.filedest = fitem.filedest + ".zip";
							}
						}
						else
							File.Delete(RGCodeType.SelectedIndex == 0 ? temp2name : destname);
					}
					else {
						File.Delete(temp1name);
					}
				}
				catch (Exception) {
					fitem.state = 1;
					fitem.errmessage = dllerr;
				}

				prog++;
				fres.Refresh(prog);
			}
		}
		/// <summary>
		/// Prepares a declaration file: sign, zip the signature, then encrypt the archive for the
		/// recipients. The encoding radio and the zip check box are not used, and no overwrite
		/// prompt is shown, so an existing "name.sig.zip.enc" in BEPath is passed straight to the
		/// encryption call.
		/// </summary>
		private void SignEncryptMessageDecl(FrmResult fres)
		{
			int prog = 0;
			
			bool haserr = false;
			foreach (FilesItem fitem in filelist)
			{

				string errmess = "";
				// For example "decl.xml" becomes "decl.xml.sig.zip.enc".
				fitem.filedest  = fitem.filename + ".sig.zip.enc";
				// The signed file gets a real name, not a GUID, because ZipFile stores the entry
				// under the file's own name. The archive therefore contains "decl.xml.sig".
				// It is made in a new folder, so that a file of that name in the output folder
				// stays; ZipFile deletes it after zipping and the folder goes after the file.
				string temp1name = Path.Combine(BEPath.Text, Guid.NewGuid().ToString(), fitem.filename + ".sig");
				string temp2name = Path.Combine( BEPath.Text, Guid.NewGuid().ToString());
				string destname = Path.Combine( BEPath.Text, fitem.filedest);

				try
				{
					// The GUID folder for the signed file is created before signing, because the
					// DLL writes into a path under it.
					Directory.CreateDirectory(Path.GetDirectoryName(temp1name));
					int resd = DllWrapper.SignMessageWrapper("MY",
						sert.GetCertHash(), Path.Combine(fitem.path,fitem.filename) ,
						temp1name,
						out errmess, RegistrationHelper.LicUserName, RegistrationHelper.LicSerNum);

					switch(resd)
					{
						case -1:
							fitem.state = 1;
							fitem.errmessage = errmess;
							haserr = true;
							break;
						case -2:
							fitem.state = 1;
							fitem.errmessage = licerr;
							haserr = true;
							break;
						case 0 :
							fitem.state = 1;
							fitem.errmessage = "Ошибка подписи:" + errmess;
							haserr = true;
							break;
						default :
							fitem.state = 0;
							haserr = false;
							break;
					}

					if (!haserr) {
						// Zips the signature into temp2name, which has no .zip extension.
						// ZipFile's result is ignored, so a failed zip still leads to the
						// encryption call, and that call then fails or lands in the catch block.
						ZipFile(temp1name, temp2name);
					}
					
					if (!haserr)
					{	
						List<DllWrapper.CertHashInfo> certlist = new List<DllWrapper.CertHashInfo>();
						foreach (CertItem citem in certdestlist)
						{
							certlist.Add(new DllWrapper.CertHashInfo(citem.cert.GetCertHash(), citem.Storagename));
						}
						
						resd = DllWrapper.EncryptMessageWrapper(
							certlist, 
							temp2name,
							destname,
							out errmess,
							RegistrationHelper.LicUserName, RegistrationHelper.LicSerNum
							);
						
						switch(resd)
						{
							case -1:
								fitem.state = 1;
								fitem.errmessage = errmess;
								haserr = true;
								break;
							case -2:
								fitem.state = 1;
								fitem.errmessage = licerr;
								haserr = true;
								break;
							case 0 :
								fitem.state = 1;
								fitem.errmessage = "Ошибка шифрования:" + errmess;
								haserr = true;
								break;
							default :
								fitem.state = 0;
								haserr = false;
								break;
						}
						
						try{ File.Delete(temp2name); } catch {}
					}

				}
				catch (Exception) {
					fitem.state = 1;
					fitem.errmessage = dllerr;
				}
				// Runs after success, failure or exception alike, so the GUID folder and anything
				// left in it are removed for every file.
				try{ Directory.Delete(Path.GetDirectoryName(temp1name), true); } catch {}

				prog++;
				fres.Refresh(prog);
			}
		}
		
		/// <summary>
		/// Encrypts each file for every listed recipient. It follows the same output, overwrite,
		/// BASE64 and zip steps as SignMessage, but without a signing step.
		/// </summary>
		private void EncryptMessage(FrmResult fres)
		{
			int prog = 0;
			
			bool haserr = false;
			// Built once, because every file in this run goes to the same recipients.
			List<DllWrapper.CertHashInfo> certlist = new List<DllWrapper.CertHashInfo>();
			foreach (CertItem citem in certdestlist)
			{
				certlist.Add(new DllWrapper.CertHashInfo(citem.cert.GetCertHash(), citem.Storagename));
			}
						
			foreach (FilesItem fitem in filelist)
			{
				string errmess = "";
				fitem.filedest  = fitem.filename + "." + TEExt.Text;
				string tempname = Path.Combine( BEPath.Text, Guid.NewGuid().ToString());
				string destname = Path.Combine( BEPath.Text, fitem.filedest);
				if (File.Exists(destname))
					if 	(MessageBox.Show(string.Format("Файл {0} существует. Перезаписать?", fitem.filedest),"Подтверждение",MessageBoxButtons.YesNo) == DialogResult.No) {
						destname = ExecRename(destname);
						if (Path.Combine( BEPath.Text, fitem.filedest) != destname)
							fitem.filedest = destname;
					}

				try
				{
					int resd = DllWrapper.EncryptMessageWrapper(certlist, Path.Combine(fitem.path,fitem.filename), 
				        RGCodeType.SelectedIndex == 0 ? tempname :destname ,
					    out errmess, RegistrationHelper.LicUserName, RegistrationHelper.LicSerNum) ;

					switch(resd)
					{
						case -1:
							fitem.state = 1;
							fitem.errmessage = errmess;
							haserr = true;
							break;
						case -2:
							fitem.state = 1;
							fitem.errmessage = licerr;
							haserr = true;
							break;
						case 0 :
							fitem.state = 1;
							fitem.errmessage = "Ошибка шифрования:" + errmess;
							haserr = true;
							break;
						default :
							fitem.state = 0;
							haserr = false;
							break;
					}
					if (!haserr)
					{
						if (RGCodeType.SelectedIndex == 0)
						{
							resd = DllWrapper.EncodeToCryptoARMFormat(tempname, destname, DllWrapper.CryptoArmEncodeMode.Encrypted);
							try{ File.Delete(tempname); } catch {}
						}
						
						if (CEZip.Checked) 
						{
							if (ZipFile(destname,destname + ".zip"))
								fitem.filedest = fitem.filedest + ".zip";
						}
					}
					else
						File.Delete(RGCodeType.SelectedIndex == 0 ? tempname : destname);
				}
				catch (Exception)
				{
					fitem.state = 1;
					fitem.errmessage = dllerr;
				}

				prog++;
				fres.Refresh(prog);
			}
		}

		/// <summary>
		/// Decrypts each file with a key from the "MY" store. The output goes to the source file's
		/// own folder, not to BEPath, and takes the input name minus its last extension, for
		/// example "a.txt.enc" becomes "a.txt". An input that CheckIsCryptoARMFormat recognises is
		/// first decoded into a GUID temporary file in that same folder, and that file is decrypted
		/// instead.
		/// </summary>
		private void DecryptMessage(FrmResult fres)
		{
			int prog = 0;
			
			foreach (FilesItem fitem in filelist)
			{

				string errmess = "";
				int tnum;
				byte[] cert;
				bool isArmFormat = false;
				string tempname = Guid.NewGuid().ToString();
				fitem.filedest = Path.GetFileNameWithoutExtension(fitem.filename);
				
				try
				{
					isArmFormat = DllWrapper.CheckIsCryptoARMFormat(Path.Combine(fitem.path, fitem.filename));

					if (isArmFormat)
						DllWrapper.SafeDecodeFromCryptoARMFormat(Path.Combine(fitem.path, fitem.filename),	Path.Combine(fitem.path,tempname));

					string destname = Path.Combine( fitem.path, fitem.filedest);
					
					if (File.Exists(destname))
						if 	(MessageBox.Show(string.Format("Файл {0} существует. Перезаписать?", fitem.filedest),"Подтверждение",MessageBoxButtons.YesNo) == DialogResult.No) {
							destname = ExecRename(destname);
							if (Path.Combine(fitem.path,fitem.filedest) != destname)
								fitem.filedest = destname;
						}
					
					// Besides the status, the DLL returns a count in tnum and certificate bytes in
					// cert. On success the bytes become fitem.Cert and the count is written into
					// errmessage, so a successful row also carries text.
					int resd = DllWrapper.DecryptMessageWrapper("MY",	Path.Combine(fitem.path, isArmFormat ? tempname : fitem.filename), destname, 
				        out errmess, out tnum, out cert, RegistrationHelper.LicUserName, RegistrationHelper.LicSerNum);

					switch(resd)
					{
						case -1:
							fitem.state = 1;
							fitem.errmessage = errmess;
							break;
						case -2:
							fitem.state = 1;
							fitem.errmessage = licerr;
							break;
						case 0 :
							fitem.state = 1;
							fitem.errmessage = "Ошибка расшифровки:" + errmess;
							break;
						default :
							fitem.state = 0;
							fitem.Cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(cert);
							fitem.errmessage = "Получателей " + tnum.ToString();
							break;
					}
					
					// A failed decryption removes whatever was written to the destination.
					if (fitem.state == 1)
						File.Delete(destname);

					if (isArmFormat)
						try {File.Delete(Path.Combine(fitem.path,tempname)); } catch {}
					
				}
				catch (Exception ) {
					fitem.state = 1;
					fitem.errmessage = dllerr;
				}
				
				prog++;
				fres.Refresh(prog);
			}
		}
		

		/// <summary>
		/// Decrypts each file, then verifies the signature inside it. With CBSaveUnSign checked,
		/// the decrypted signed data goes to a GUID file in the source folder, and verification
		/// extracts the content into BESignFldr. Unchecked, the decrypted data is written beside
		/// the source and verified in place, with no content extracted.
		/// </summary>
		private void DecryptUnsignMessage(FrmResult fres)
		{
			int prog = 0;
			
			foreach (FilesItem fitem in filelist)
			{

				string errmess = "";
				int tnum;
				byte[] cert;
				bool isArmFormat = false;
				string tempname = Guid.NewGuid().ToString();
				string tempdecrName = Path.Combine( fitem.path, Guid.NewGuid().ToString());
				
				try
				{
					isArmFormat = DllWrapper.CheckIsCryptoARMFormat(Path.Combine(fitem.path, fitem.filename));

					if (isArmFormat)
						DllWrapper.SafeDecodeFromCryptoARMFormat(Path.Combine(fitem.path, fitem.filename),	Path.Combine(fitem.path,tempname));
					
				    // When the content is saved, the name loses ".enc" and then also ".sig" if
				    // present, for example "a.txt.sig.enc" becomes "a.txt.sig" and then "a.txt".
				    // Unchecked, only the last extension is removed.
				    if (CBSaveUnSign.Checked)
					{
						fitem.filedest = Path.GetFileNameWithoutExtension(fitem.filename);
				    	if (Path.GetExtension(fitem.filedest).ToLower() == ".sig")
				    		fitem.filedest = Path.GetFileNameWithoutExtension(fitem.filedest);
				    }
					else
						fitem.filedest = Path.GetFileNameWithoutExtension(fitem.filename);
					
					string destname = CBSaveUnSign.Checked ?
						Path.Combine(BESignFldr.Text, fitem.filedest) : Path.Combine(fitem.path, fitem.filedest);
					
					if (File.Exists(destname))
						if 	(MessageBox.Show(string.Format("Файл {0} существует. Перезаписать?", fitem.filedest),"Подтверждение",MessageBoxButtons.YesNo) == DialogResult.No) {
							destname = ExecRename(destname);
							if (Path.Combine(fitem.path,fitem.filedest) != destname)
								fitem.filedest = destname;
						}
					
					int resd = DllWrapper.DecryptMessageWrapper("MY",	Path.Combine(fitem.path, isArmFormat ? tempname : fitem.filename),
					     CBSaveUnSign.Checked ? tempdecrName :destname, 
				        out errmess, out tnum, out cert, RegistrationHelper.LicUserName, RegistrationHelper.LicSerNum);

					switch(resd)
					{
						case -1:
							fitem.state = 1;
							fitem.errmessage = errmess;
							break;
						case -2:
							fitem.state = 1;
							fitem.errmessage = licerr;
							break;
						case 0 :
							fitem.state = 1;
							fitem.errmessage = "Ошибка расшифровки:" + errmess;
							break;
						default :
							fitem.state = 0;
							fitem.Cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(cert);
							fitem.errmessage = "Получателей " + tnum.ToString();
							break;
					}
					if (isArmFormat)
						try {File.Delete(Path.Combine(fitem.path,tempname)); } catch {}
					
					
					// Verification runs only if decryption succeeded. Its errors are appended to
					// the decryption text, except the licence error, which replaces it.
					if (fitem.state == 0)
					{
						if(CBSaveUnSign.Checked)
							resd = DllWrapper.VerifySignatureWrapper("MY",tempdecrName, destname,
				                              out errmess,	out tnum, out cert, RegistrationHelper.LicUserName, RegistrationHelper.LicSerNum);
						else
							resd = DllWrapper.VerifySignatureWrapper("MY",destname, null,
				                                  out errmess,	out tnum, out cert, RegistrationHelper.LicUserName, RegistrationHelper.LicSerNum);


						switch(resd)
						{
							case -1:
								fitem.state = 1;
								fitem.errmessage = fitem.errmessage + " " + errmess;
								break;
							case -2:
								fitem.state = 1;
								fitem.errmessage = licerr;
								break;
							case 0 :
								fitem.state = 1;
								fitem.errmessage = fitem.errmessage + " Ошибка проверки:" + errmess;
								break;
							default :
								// Success also requires tnum to equal 1. Any other count marks the
								// file as failed with the text for an invalid signature.
								if (tnum == 1) {
									fitem.Cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(cert);
									fitem.state = 0;
								} else {
									fitem.state = 1;
									fitem.errmessage = fitem.errmessage + " Подпись неверна";
								}
								break;
						}
						// The extracted content is removed when verification fails, but the
						// temporary decrypted file is removed in every case.
						if (fitem.state == 1 && CBSaveUnSign.Checked)
							File.Delete(destname);

						
						try {File.Delete(tempdecrName); } catch {}
						
					}
					else
						File.Delete(CBSaveUnSign.Checked ? tempdecrName : destname);
						

				}
				catch (Exception ) {
					fitem.state = 1;
					fitem.errmessage = dllerr;
				}
				
				prog++;
				fres.Refresh(prog);
			}
		}
		/// <summary>
		/// Verifies the signature of each file. When CBSaveUnSign is checked, the signed content is
		/// written to BESignFldr under the input name minus its last extension, for example
		/// "a.txt.sig" becomes "a.txt". Otherwise null is passed as the output, and only the check
		/// is made. Encoded inputs are first decoded into a GUID file in the source folder, as in
		/// DecryptMessage.
		/// </summary>
		private void VerifySignature(FrmResult fres)
		{
			int prog = 0;
			int tnum;
			byte[] cert;
			
			foreach (FilesItem fitem in filelist)
			{
				bool isArmFormat = false;
				string tempname = Guid.NewGuid().ToString();
				string errmess = "";
				fitem.filedest = Path.GetFileNameWithoutExtension(fitem.filename);

				try
				{
					isArmFormat = DllWrapper.CheckIsCryptoARMFormat(Path.Combine(fitem.path, fitem.filename));

					if (isArmFormat)
						DllWrapper.SafeDecodeFromCryptoARMFormat(Path.Combine(fitem.path, fitem.filename),	Path.Combine(fitem.path,tempname));

					string destname = Path.Combine( BESignFldr.Text, fitem.filedest);
					
					// The overwrite prompt applies only when content is going to be written.
					if (CBSaveUnSign.Checked)
					if (File.Exists(destname))
						if 	(MessageBox.Show(string.Format("Файл {0} существует. Перезаписать?", fitem.filedest),"Подтверждение",MessageBoxButtons.YesNo) == DialogResult.No) {
							destname = ExecRename(destname);
							if (Path.Combine(BESignFldr.Text, fitem.filedest) != destname)
								fitem.filedest = destname;
						}

					
					int resd = DllWrapper.VerifySignatureWrapper("MY",
				        Path.Combine(fitem.path, isArmFormat ? tempname : fitem.filename),
					     CBSaveUnSign.Checked ? destname : null,
				        out errmess,	out tnum, out cert, RegistrationHelper.LicUserName, RegistrationHelper.LicSerNum);

					switch(resd)
					{
						case -1:
							fitem.state = 1;
							fitem.errmessage = errmess;
							break;
						case -2:
							fitem.state = 1;
							fitem.errmessage = licerr;
							break;
						case 0 :
							fitem.state = 1;
							fitem.errmessage = "Ошибка проверки:" + errmess;
							break;
						default :
							// As in DecryptUnsignMessage, the result counts as valid only when
							// tnum equals 1, and only then is the returned certificate stored on
							// the item.
							if (tnum == 1) {
								fitem.Cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(cert);
								fitem.state = 0;
							} else {
								fitem.state = 1;
								fitem.errmessage = "Подпись неверна";
							}
							break;
					}
					if (fitem.state == 1 && CBSaveUnSign.Checked)
							File.Delete(destname);
					
					if (isArmFormat)
						try {File.Delete(Path.Combine(fitem.path,tempname)); } catch {}
					
				}
				catch (Exception ) {
					fitem.state = 1;
					fitem.errmessage = dllerr;
				}
				
				prog++;
				fres.Refresh(prog);
			}

		}
		
		/// <summary>
		/// Packs one file into a new archive at zipfilename and reports success. Entry names are
		/// encoded with code page 866. The empty directory argument puts the entry at the archive
		/// root under the file's own name. Any exception is shown in a message box and returns
		/// false.
		/// </summary>
		private bool ZipFile(string Fname, string zipfilename)
		{
			try
			{
				using (Ionic.Zip.ZipFile zippart =
					new Ionic.Zip.ZipFile(System.Text.Encoding.GetEncoding("cp866")))
				{
					zippart.AddFile(Fname,"");
					
					zippart.Save(zipfilename);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("exception: " + ex);
				return false;
			}
			
			// The source is deleted only after Save succeeded, so that only the .zip stays next
			// to the output; when Save fails the source is kept.
			try {File.Delete(Fname); } catch {}
			return true;
		}
		
		/// <summary>
		/// Leaving the welcome page requires a registered product. Otherwise the page stays invalid
		/// and a message is shown. Preparefile jumps past this page, so that route skips the check.
		/// </summary>
		private void welcomeWizardPage1_PageValidating(object sender, DevExpress.XtraWizard.WizardPageValidatingEventArgs e)
		{

			if (!RegistrationHelper.IsRegistered())
			{
				e.Valid = false;
				MessageBox.Show("Используется незарегистрированная версия продукта","Защита");
			}
			else
				e.Valid = true;
		}
	}
}
