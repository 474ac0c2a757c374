// Stand-in for System.Security.Cryptography.X509Certificates.X509Certificate2UI (System.Security.dll),
// whose Mono version throws NotImplementedException: a modal list to choose a certificate from and a
// window that shows one certificate. Only the members that SecurityUtils and FrmWizard call.
using System.Drawing;
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
	public enum X509SelectionFlag
	{
		SingleSelection,
		MultiSelection
	}

	public static class X509Certificate2UI
	{
		public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
		{
			return SelectFromCollection(certificates, title, message, selectionFlag, IntPtr.Zero);
		}

		/// <summary>
		/// Any selectionFlag other than MultiSelection gives single selection here, where the
		/// framework class throws ArgumentException for a value outside the enum; this dialog also
		/// lists only names and expiry, not the Windows certificate picker.
		/// </summary>
		public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag, IntPtr hwndParent)
		{
			X509Certificate2Collection result = new X509Certificate2Collection();
			using (Form form = NewForm(title, hwndParent))
			{
				ListView list = new ListView();
				list.View = View.Details;
				list.FullRowSelect = true;
				list.HideSelection = false;
				list.MultiSelect = selectionFlag == X509SelectionFlag.MultiSelection;
				list.Dock = DockStyle.Fill;
				list.Columns.Add("Кому выдан", 160);
				list.Columns.Add("Кем выдан", 160);
				list.Columns.Add("Действителен по", 110);
				foreach (X509Certificate2 cert in certificates)
				{
					ListViewItem item = new ListViewItem(new string[] {
						cert.GetNameInfo(X509NameType.SimpleName, false),
						cert.GetNameInfo(X509NameType.SimpleName, true),
						cert.NotAfter.ToShortDateString() });
					item.Tag = cert;
					list.Items.Add(item);
				}
				if (list.Items.Count > 0)
					list.Items[0].Selected = true;
				Label label = new Label();
				label.Text = message;
				label.Dock = DockStyle.Top;
				form.Controls.Add(list);
				form.Controls.Add(label);
				if (form.ShowDialog(Control.FromHandle(hwndParent)) == DialogResult.OK)
					foreach (ListViewItem item in list.SelectedItems)
						result.Add((X509Certificate2)item.Tag);
			}
			return result;
		}

		public static void DisplayCertificate(X509Certificate2 certificate)
		{
			DisplayCertificate(certificate, IntPtr.Zero);
		}

		/// <summary>
		/// A null certificate fails here with NullReferenceException while the text is built, where
		/// the framework class throws ArgumentNullException; the window is plain text, not the
		/// Windows certificate viewer.
		/// </summary>
		public static void DisplayCertificate(X509Certificate2 certificate, IntPtr hwndParent)
		{
			using (Form form = NewForm("Сертификат", hwndParent))
			{
				TextBox text = new TextBox();
				text.Multiline = true;
				text.ReadOnly = true;
				text.ScrollBars = ScrollBars.Vertical;
				text.Dock = DockStyle.Fill;
				text.Text = string.Format("Кому выдан: {0}\r\nКем выдан: {1}\r\nСерийный номер: {2}\r\nДействителен с {3} по {4}\r\nОтпечаток: {5}",
					certificate.Subject, certificate.Issuer, certificate.SerialNumber,
					certificate.NotBefore, certificate.NotAfter, certificate.Thumbprint);
				form.Controls.Add(text);
				form.ShowDialog(Control.FromHandle(hwndParent));
			}
		}

		private static Form NewForm(string title, IntPtr hwndParent)
		{
			Form form = new Form();
			form.Text = title;
			form.ClientSize = new Size(460, 260);
			form.StartPosition = hwndParent == IntPtr.Zero ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
			FlowLayoutPanel buttons = new FlowLayoutPanel();
			buttons.FlowDirection = FlowDirection.RightToLeft;
			buttons.Dock = DockStyle.Bottom;
			buttons.Height = 32;
			Button cancel = new Button();
			cancel.Text = "Отмена";
			cancel.DialogResult = DialogResult.Cancel;
			Button ok = new Button();
			ok.Text = "OK";
			ok.DialogResult = DialogResult.OK;
			buttons.Controls.Add(cancel);
			buttons.Controls.Add(ok);
			form.Controls.Add(buttons);
			form.AcceptButton = ok;
			form.CancelButton = cancel;
			return form;
		}
	}
}
