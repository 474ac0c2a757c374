/*
 * Shows the caller's list of FilesItem in a grid that is bound to that same list. The caller
 * changes the items in place and calls Refresh with the running count, which moves the progress
 * bar and redraws the rows. NeedShowSert brings in the hidden certificate column. In hide mode,
 * closing this form ends the application.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CryptEC
{
	/// <summary>
	/// Результат обработки: по каждому файлу состояние (0 выполнено, 1 ошибка), выходной файл,
	/// сообщение и, для проверки и расшифровки, сертификат.
	/// </summary>
	public class FrmResult : Form
	{
		private System.ComponentModel.IContainer components;
		private DevExpress.XtraGrid.GridControl GCResult;
		private DevExpress.XtraGrid.Views.Grid.GridView GVResult;
		private DevExpress.XtraGrid.Columns.GridColumn colFileName;
		private DevExpress.XtraGrid.Columns.GridColumn colState;
		private DevExpress.XtraGrid.Columns.GridColumn colFileDest;
		private DevExpress.XtraGrid.Columns.GridColumn colErrMessage;
		private DevExpress.XtraGrid.Columns.GridColumn colCertName;
		private System.Windows.Forms.ProgressBar progressBar1;
		private DevExpress.XtraEditors.SimpleButton btnClose;

		private List<FilesItem> filelist;

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.GCResult = new DevExpress.XtraGrid.GridControl();
			this.GVResult = new DevExpress.XtraGrid.Views.Grid.GridView();
			this.colFileName = new DevExpress.XtraGrid.Columns.GridColumn();
			this.colState = new DevExpress.XtraGrid.Columns.GridColumn();
			this.colFileDest = new DevExpress.XtraGrid.Columns.GridColumn();
			this.colErrMessage = new DevExpress.XtraGrid.Columns.GridColumn();
			this.colCertName = new DevExpress.XtraGrid.Columns.GridColumn();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.btnClose = new DevExpress.XtraEditors.SimpleButton();
			((System.ComponentModel.ISupportInitialize)(this.GCResult)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.GVResult)).BeginInit();
			this.SuspendLayout();
			// 
			// GCResult
			// 
			this.GCResult.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
				| System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right)));
			this.GCResult.Location = new System.Drawing.Point(8, 8);
			this.GCResult.MainView = this.GVResult;
			this.GCResult.Name = "GCResult";
			this.GCResult.Size = new System.Drawing.Size(576, 290);
			this.GCResult.TabIndex = 0;
			this.GCResult.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
				this.GVResult});
			// 
			// GVResult
			// 
			this.GVResult.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
				this.colFileName,
				this.colState,
				this.colFileDest,
				this.colErrMessage,
				this.colCertName});
			this.GVResult.GridControl = this.GCResult;
			this.GVResult.Name = "GVResult";
			this.GVResult.OptionsBehavior.Editable = false;
			this.GVResult.OptionsView.ShowGroupPanel = false;
			this.GVResult.OptionsView.ShowIndicator = false;
			// 
			// colFileName
			// 
			this.colFileName.Caption = "Имя файла";
			this.colFileName.FieldName = "filename";
			this.colFileName.Name = "colFileName";
			this.colFileName.Visible = true;
			this.colFileName.VisibleIndex = 0;
			this.colFileName.Width = 120;
			// 
			// colState
			// 
			this.colState.Caption = "Состояние";
			this.colState.FieldName = "state";
			this.colState.Name = "colState";
			this.colState.Visible = true;
			this.colState.VisibleIndex = 1;
			this.colState.Width = 70;
			// 
			// colFileDest
			// 
			this.colFileDest.Caption = "Выходной файл";
			this.colFileDest.FieldName = "filedest";
			this.colFileDest.Name = "colFileDest";
			this.colFileDest.Visible = true;
			this.colFileDest.VisibleIndex = 2;
			this.colFileDest.Width = 120;
			// 
			// colErrMessage
			// 
			this.colErrMessage.Caption = "Сообщение";
			this.colErrMessage.FieldName = "errmessage";
			this.colErrMessage.Name = "colErrMessage";
			this.colErrMessage.Visible = true;
			this.colErrMessage.VisibleIndex = 3;
			this.colErrMessage.Width = 160;
			// 
			// colCertName
			// 
			this.colCertName.Caption = "Сертификат";
			this.colCertName.FieldName = "CertName";
			this.colCertName.Name = "colCertName";
			this.colCertName.Visible = false;
			this.colCertName.Width = 100;
			// 
			// progressBar1
			// 
			this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right)));
			this.progressBar1.Location = new System.Drawing.Point(8, 308);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(487, 23);
			this.progressBar1.TabIndex = 1;
			// 
			// btnClose
			// 
			this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnClose.Location = new System.Drawing.Point(509, 308);
			this.btnClose.Name = "btnClose";
			this.btnClose.Size = new System.Drawing.Size(75, 23);
			this.btnClose.TabIndex = 2;
			this.btnClose.Text = "Закрыть";
			this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
			// 
			// FrmResult
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(592, 339);
			this.Controls.Add(this.GCResult);
			this.Controls.Add(this.progressBar1);
			this.Controls.Add(this.btnClose);
			this.Icon = CryptEC.Properties.Resources.protect;
			this.Name = "FrmResult";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "КриптЭК - Результат обработки";
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FrmResult_FormClosed);
			((System.ComponentModel.ISupportInitialize)(this.GCResult)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.GVResult)).EndInit();
			this.ResumeLayout(false);
		}

		public FrmResult(List<FilesItem> files)
		{
			InitializeComponent();
			filelist = files;
			// Refresh must stay within 0..Count, or the ProgressBar.Value setter throws. For an
			// empty list the maximum is 0, so only Refresh(0) is valid.
			progressBar1.Maximum = filelist.Count;
			// The grid binds to this exact list rather than a copy, so RefreshDataSource picks up
			// fields the caller has changed on the items.
			GCResult.DataSource = filelist;
		}

		/// <summary>
		/// Показывать сертификат подписавшего или получателя
		/// </summary>
		public void NeedShowSert()
		{
			colCertName.Visible = true;
			// Index 4 places the column after the four columns that are already visible.
			colCertName.VisibleIndex = 4;
			GCResult.RefreshDataSource();
		}

		/// <summary>
		/// Обработано processed файлов из списка
		/// </summary>
		public void Refresh(int processed)
		{
			// With three files, the calls Refresh(1), Refresh(2) and Refresh(3) take the bar from
			// a third full to completely full.
			progressBar1.Value = processed;
			GCResult.RefreshDataSource();
		}

		private void btnClose_Click(object sender, EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Application.Exit ends the message loop even though the hidden wizard form is still open.
		/// </summary>
		private void FrmResult_FormClosed(object sender, FormClosedEventArgs e)
		{
			// В скрытом режиме приложением владеет скрытый мастер
			if (CryptECHelper.IsHideMode)
				Application.Exit();
		}
	}
}
