/*
 * Main window of the program. Each of the seven mode buttons stores its mode number, 1 to 7, in
 * Tag, and all of them share btnMode_Click, which opens FrmWizard for that mode. Registration
 * passes the user name and serial number to DllWrapper.CheckRegistrationWrapper and saves them
 * through RegistrationHelper only when the result is positive. The label shows GetRegInfo at start
 * and again after a successful registration.
 */
using System;
using System.Windows.Forms;
using CryptoDllMarshallNew;

namespace CryptEC
{
	/// <summary>
	/// Главное окно: запуск мастера каждого из семи режимов и регистрация продукта
	/// </summary>
	public class FrmMain : Form
	{
		private System.ComponentModel.IContainer components;
		private DevExpress.XtraEditors.SimpleButton btnMode1;
		private DevExpress.XtraEditors.SimpleButton btnMode2;
		private DevExpress.XtraEditors.SimpleButton btnMode3;
		private DevExpress.XtraEditors.SimpleButton btnMode4;
		private DevExpress.XtraEditors.SimpleButton btnMode5;
		private DevExpress.XtraEditors.SimpleButton btnMode6;
		private DevExpress.XtraEditors.SimpleButton btnMode7;
		private System.Windows.Forms.Label lblRegInfo;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private DevExpress.XtraEditors.TextEdit TEUserName;
		private DevExpress.XtraEditors.TextEdit TESerNum;
		private DevExpress.XtraEditors.SimpleButton btnRegister;

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.btnMode1 = new DevExpress.XtraEditors.SimpleButton();
			this.btnMode2 = new DevExpress.XtraEditors.SimpleButton();
			this.btnMode3 = new DevExpress.XtraEditors.SimpleButton();
			this.btnMode4 = new DevExpress.XtraEditors.SimpleButton();
			this.btnMode5 = new DevExpress.XtraEditors.SimpleButton();
			this.btnMode6 = new DevExpress.XtraEditors.SimpleButton();
			this.btnMode7 = new DevExpress.XtraEditors.SimpleButton();
			this.lblRegInfo = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.TEUserName = new DevExpress.XtraEditors.TextEdit();
			this.TESerNum = new DevExpress.XtraEditors.TextEdit();
			this.btnRegister = new DevExpress.XtraEditors.SimpleButton();
			((System.ComponentModel.ISupportInitialize)(this.TEUserName.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.TESerNum.Properties)).BeginInit();
			this.SuspendLayout();
			// 
			// btnMode1
			// 
			this.btnMode1.Location = new System.Drawing.Point(12, 12);
			this.btnMode1.Name = "btnMode1";
			this.btnMode1.Size = new System.Drawing.Size(296, 27);
			this.btnMode1.TabIndex = 0;
			this.btnMode1.Tag = 1;
			this.btnMode1.Text = "Подпись файлов";
			this.btnMode1.Click += new System.EventHandler(this.btnMode_Click);
			// 
			// btnMode2
			// 
			this.btnMode2.Location = new System.Drawing.Point(12, 45);
			this.btnMode2.Name = "btnMode2";
			this.btnMode2.Size = new System.Drawing.Size(296, 27);
			this.btnMode2.TabIndex = 1;
			this.btnMode2.Tag = 2;
			this.btnMode2.Text = "Шифрование файлов";
			this.btnMode2.Click += new System.EventHandler(this.btnMode_Click);
			// 
			// btnMode3
			// 
			this.btnMode3.Location = new System.Drawing.Point(12, 78);
			this.btnMode3.Name = "btnMode3";
			this.btnMode3.Size = new System.Drawing.Size(296, 27);
			this.btnMode3.TabIndex = 2;
			this.btnMode3.Tag = 3;
			this.btnMode3.Text = "Проверка подписи файлов";
			this.btnMode3.Click += new System.EventHandler(this.btnMode_Click);
			// 
			// btnMode4
			// 
			this.btnMode4.Location = new System.Drawing.Point(12, 111);
			this.btnMode4.Name = "btnMode4";
			this.btnMode4.Size = new System.Drawing.Size(296, 27);
			this.btnMode4.TabIndex = 3;
			this.btnMode4.Tag = 4;
			this.btnMode4.Text = "Расшифровка файлов";
			this.btnMode4.Click += new System.EventHandler(this.btnMode_Click);
			// 
			// btnMode5
			// 
			this.btnMode5.Location = new System.Drawing.Point(12, 144);
			this.btnMode5.Name = "btnMode5";
			this.btnMode5.Size = new System.Drawing.Size(296, 27);
			this.btnMode5.TabIndex = 4;
			this.btnMode5.Tag = 5;
			this.btnMode5.Text = "Подпись и шифрование файлов";
			this.btnMode5.Click += new System.EventHandler(this.btnMode_Click);
			// 
			// btnMode6
			// 
			this.btnMode6.Location = new System.Drawing.Point(12, 177);
			this.btnMode6.Name = "btnMode6";
			this.btnMode6.Size = new System.Drawing.Size(296, 27);
			this.btnMode6.TabIndex = 5;
			this.btnMode6.Tag = 6;
			this.btnMode6.Text = "Подготовка файлов деклараций";
			this.btnMode6.Click += new System.EventHandler(this.btnMode_Click);
			// 
			// btnMode7
			// 
			this.btnMode7.Location = new System.Drawing.Point(12, 210);
			this.btnMode7.Name = "btnMode7";
			this.btnMode7.Size = new System.Drawing.Size(296, 27);
			this.btnMode7.TabIndex = 6;
			this.btnMode7.Tag = 7;
			this.btnMode7.Text = "Расшифровка файлов  и проверка подписи";
			this.btnMode7.Click += new System.EventHandler(this.btnMode_Click);
			// 
			// lblRegInfo
			// 
			this.lblRegInfo.AutoSize = true;
			this.lblRegInfo.Location = new System.Drawing.Point(12, 250);
			this.lblRegInfo.Name = "lblRegInfo";
			this.lblRegInfo.TabIndex = 7;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 276);
			this.label1.Name = "label1";
			this.label1.TabIndex = 8;
			this.label1.Text = "Пользователь";
			// 
			// TEUserName
			// 
			this.TEUserName.Location = new System.Drawing.Point(112, 273);
			this.TEUserName.Name = "TEUserName";
			this.TEUserName.Size = new System.Drawing.Size(196, 20);
			this.TEUserName.TabIndex = 9;
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(12, 302);
			this.label2.Name = "label2";
			this.label2.TabIndex = 10;
			this.label2.Text = "Серийный номер";
			// 
			// TESerNum
			// 
			this.TESerNum.Location = new System.Drawing.Point(112, 299);
			this.TESerNum.Name = "TESerNum";
			this.TESerNum.Size = new System.Drawing.Size(196, 20);
			this.TESerNum.TabIndex = 11;
			// 
			// btnRegister
			// 
			this.btnRegister.Location = new System.Drawing.Point(188, 326);
			this.btnRegister.Name = "btnRegister";
			this.btnRegister.Size = new System.Drawing.Size(120, 23);
			this.btnRegister.TabIndex = 12;
			this.btnRegister.Text = "Зарегистрировать";
			this.btnRegister.Click += new System.EventHandler(this.btnRegister_Click);
			// 
			// FrmMain
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(320, 361);
			this.Controls.Add(this.btnMode1);
			this.Controls.Add(this.btnMode2);
			this.Controls.Add(this.btnMode3);
			this.Controls.Add(this.btnMode4);
			this.Controls.Add(this.btnMode5);
			this.Controls.Add(this.btnMode6);
			this.Controls.Add(this.btnMode7);
			this.Controls.Add(this.lblRegInfo);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.TEUserName);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.TESerNum);
			this.Controls.Add(this.btnRegister);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = CryptEC.Properties.Resources.favicon;
			this.MaximizeBox = false;
			this.Name = "Main";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "КриптЭК";
			((System.ComponentModel.ISupportInitialize)(this.TEUserName.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.TESerNum.Properties)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		public FrmMain()
		{
			InitializeComponent();
			lblRegInfo.Text = RegistrationHelper.GetRegInfo();
		}

		/// <summary>
		/// Tag holds a boxed int set in InitializeComponent, so the cast unboxes it. The using
		/// block disposes the wizard once ShowDialog returns.
		/// </summary>
		private void btnMode_Click(object sender, EventArgs e)
		{
			// Мастер открывается модально: после Close в FinishClick его элементы ещё живы,
			// пока идёт обработка.
			using (FrmWizard wizard = new FrmWizard((int)((Control)sender).Tag))
				wizard.ShowDialog(this);
		}

		private void btnRegister_Click(object sender, EventArgs e)
		{
			int res;
			try
			{
				// Any exception from the call shows FrmWizard.dllerr and stops here, so the stored
				// registration and the label stay as they were.
				res = DllWrapper.CheckRegistrationWrapper(TEUserName.Text, TESerNum.Text);
			}
			catch (Exception)
			{
				MessageBox.Show(FrmWizard.dllerr);
				return;
			}

			// Only a result above zero counts as valid; zero or a negative value shows licerr. The
			// label is read again after storing so that it shows what was saved.
			if (res > 0)
			{
				RegistrationHelper.StoreRegInfo(TEUserName.Text, TESerNum.Text);
				lblRegInfo.Text = RegistrationHelper.GetRegInfo();
			}
			else
				MessageBox.Show(FrmWizard.licerr, "Защита");
		}
	}
}
