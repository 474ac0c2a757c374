/*
 * Dialog that lists certificates from the store chosen in RGStore, whose EditValue is "MY" or
 * "AddressBook". Each change of choice reloads the same bound list. OK takes the focused row, sets
 * Cert and StorageName, and closes the dialog with DialogResult.OK. Cancel closes through the
 * button's DialogResult, leaving Cert null.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using ci.Utils;

namespace CryptEC
{
	/// <summary>
	/// Выбор сертификата получателя из хранилища личных сертификатов или сертификатов других
	/// пользователей. Cert и StorageName - выбранный сертификат и имя его хранилища для Crypto.dll.
	/// </summary>
	public class FrmSelectCert : Form
	{
		private System.ComponentModel.IContainer components;
		private DevExpress.XtraEditors.RadioGroup RGStore;
		private DevExpress.XtraGrid.GridControl GCCerts;
		private DevExpress.XtraGrid.Views.Grid.GridView GVCerts;
		private DevExpress.XtraGrid.Columns.GridColumn gridColumn1;
		private DevExpress.XtraGrid.Columns.GridColumn gridColumn2;
		private DevExpress.XtraGrid.Columns.GridColumn gridColumn3;
		private DevExpress.XtraGrid.Columns.GridColumn gridColumn4;
		private DevExpress.XtraEditors.SimpleButton btnOk;
		private DevExpress.XtraEditors.SimpleButton btnCancel;

		/// <summary>
		/// This list is bound to the grid once, in the constructor. LoadCerts clears and refills
		/// this same instance so that the binding stays valid.
		/// </summary>
		private List<CertItem> certlist;

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.RGStore = new DevExpress.XtraEditors.RadioGroup();
			this.GCCerts = new DevExpress.XtraGrid.GridControl();
			this.GVCerts = new DevExpress.XtraGrid.Views.Grid.GridView();
			this.gridColumn1 = new DevExpress.XtraGrid.Columns.GridColumn();
			this.gridColumn2 = new DevExpress.XtraGrid.Columns.GridColumn();
			this.gridColumn3 = new DevExpress.XtraGrid.Columns.GridColumn();
			this.gridColumn4 = new DevExpress.XtraGrid.Columns.GridColumn();
			this.btnOk = new DevExpress.XtraEditors.SimpleButton();
			this.btnCancel = new DevExpress.XtraEditors.SimpleButton();
			((System.ComponentModel.ISupportInitialize)(this.RGStore.Properties)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.GCCerts)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.GVCerts)).BeginInit();
			this.SuspendLayout();
			// 
			// RGStore
			// 
			this.RGStore.EditValue = "MY";
			this.RGStore.Location = new System.Drawing.Point(8, 8);
			this.RGStore.Name = "RGStore";
			this.RGStore.Properties.Columns = 2;
			this.RGStore.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[] {
				new DevExpress.XtraEditors.Controls.RadioGroupItem("MY", "Личные"),
				new DevExpress.XtraEditors.Controls.RadioGroupItem("AddressBook", "Другие пользователи")});
			this.RGStore.Size = new System.Drawing.Size(320, 28);
			this.RGStore.TabIndex = 0;
			this.RGStore.SelectedIndexChanged += new System.EventHandler(this.RGStore_SelectedIndexChanged);
			// 
			// GCCerts
			// 
			this.GCCerts.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
				| System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right)));
			this.GCCerts.Location = new System.Drawing.Point(8, 42);
			this.GCCerts.MainView = this.GVCerts;
			this.GCCerts.Name = "GCCerts";
			this.GCCerts.Size = new System.Drawing.Size(467, 237);
			this.GCCerts.TabIndex = 1;
			this.GCCerts.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
				this.GVCerts});
			// 
			// GVCerts
			// 
			this.GVCerts.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
				this.gridColumn1,
				this.gridColumn2,
				this.gridColumn3,
				this.gridColumn4});
			this.GVCerts.GridControl = this.GCCerts;
			this.GVCerts.Name = "GVCerts";
			this.GVCerts.OptionsBehavior.Editable = false;
			this.GVCerts.OptionsBehavior.ReadOnly = true;
			this.GVCerts.OptionsView.ShowGroupPanel = false;
			this.GVCerts.OptionsView.ShowIndicator = false;
			// 
			// gridColumn1
			// 
			this.gridColumn1.Caption = "Владелец";
			this.gridColumn1.FieldName = "OwnerName";
			this.gridColumn1.Name = "gridColumn1";
			this.gridColumn1.Visible = true;
			this.gridColumn1.VisibleIndex = 0;
			// 
			// gridColumn2
			// 
			this.gridColumn2.Caption = "Издатель";
			this.gridColumn2.FieldName = "Issuer";
			this.gridColumn2.Name = "gridColumn2";
			this.gridColumn2.Visible = true;
			this.gridColumn2.VisibleIndex = 1;
			// 
			// gridColumn3
			// 
			this.gridColumn3.Caption = "Действителен с";
			this.gridColumn3.FieldName = "DFrom";
			this.gridColumn3.Name = "gridColumn3";
			this.gridColumn3.Visible = true;
			this.gridColumn3.VisibleIndex = 2;
			// 
			// gridColumn4
			// 
			this.gridColumn4.Caption = "Действителен по";
			this.gridColumn4.FieldName = "DTo";
			this.gridColumn4.Name = "gridColumn4";
			this.gridColumn4.Visible = true;
			this.gridColumn4.VisibleIndex = 3;
			// 
			// btnOk
			// 
			this.btnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnOk.Location = new System.Drawing.Point(319, 287);
			this.btnOk.Name = "btnOk";
			this.btnOk.Size = new System.Drawing.Size(75, 23);
			this.btnOk.TabIndex = 2;
			this.btnOk.Text = "OK";
			this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(400, 287);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 23);
			this.btnCancel.TabIndex = 3;
			this.btnCancel.Text = "Отмена";
			// 
			// FrmSelectCert
			// 
			this.AcceptButton = this.btnOk;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(483, 318);
			this.Controls.Add(this.RGStore);
			this.Controls.Add(this.GCCerts);
			this.Controls.Add(this.btnOk);
			this.Controls.Add(this.btnCancel);
			this.Icon = CryptEC.Properties.Resources.favicon;
			this.Name = "FrmSelectCert";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Выбор сертификата получателя";
			((System.ComponentModel.ISupportInitialize)(this.RGStore.Properties)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.GCCerts)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.GVCerts)).EndInit();
			this.ResumeLayout(false);
		}

		public FrmSelectCert()
		{
			InitializeComponent();
			certlist = new List<CertItem>();
			GCCerts.DataSource = certlist;
			LoadCerts();
		}

		/// <summary>
		/// Выбранный сертификат
		/// </summary>
		public X509Certificate2 Cert { get; private set; }

		/// <summary>
		/// Имя хранилища выбранного сертификата ("MY" или "AddressBook")
		/// </summary>
		public string StorageName { get; private set; }

		private void LoadCerts()
		{
			string storage = (string)RGStore.EditValue;
			certlist.Clear();
			// Any value other than "MY" selects AddressBook. A null collection leaves the list
			// empty.
			X509Certificate2Collection certs = SecurityUtils.GetCertificates(storage == "MY" ? StoreName.My : StoreName.AddressBook);
			if (certs != null)
				foreach (X509Certificate2 c in certs)
					certlist.Add(new CertItem(c, storage));
			GCCerts.RefreshDataSource();
		}

		private void RGStore_SelectedIndexChanged(object sender, EventArgs e)
		{
			LoadCerts();
		}

		private void btnOk_Click(object sender, EventArgs e)
		{
			// With no rows there is nothing to take, so the dialog stays open.
			if (certlist.Count == 0) { MessageBox.Show("Не выбран сертификат"); return; }

			// The row handle is converted to a list index because sorting the grid makes the two
			// differ. For example, after sorting by owner, the first visible row may be list item
			// 2.
			CertItem item = certlist[GVCerts.GetDataSourceRowIndex(GVCerts.FocusedRowHandle)];
			Cert = item.cert;
			StorageName = item.Storagename;
			// Setting DialogResult closes the modal dialog, and ShowDialog returns OK.
			DialogResult = DialogResult.OK;
		}
	}
}
