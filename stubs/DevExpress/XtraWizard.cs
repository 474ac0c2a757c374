// Stand-in for DevExpress.XtraWizard (DevExpress is not served by any registry here): a wizard on plain
// Windows Forms with a welcome page, inner pages and a completion page, Back/Next/Finish/Cancel buttons and
// page validation. Only the members the forms use are here. Next(), Prev() and Cancel() do exactly what a
// click on the matching button does.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;

namespace DevExpress.XtraWizard
{
	public delegate void WizardPageValidatingEventHandler(object sender, WizardPageValidatingEventArgs e);

	public class WizardPageValidatingEventArgs : EventArgs
	{
		private bool valid = true;

		public bool Valid
		{
			get { return valid; }
			set { valid = value; }
		}

		public string ErrorText { get; set; }
	}

	public delegate void WizardCommandButtonClickEventHandler(object sender, WizardCommandButtonClickEventArgs e);

	public class WizardCommandButtonClickEventArgs : EventArgs
	{
	}

	public class WizardAppearanceCollection
	{
		private readonly AppearanceObject pageTitle = new AppearanceObject();

		public AppearanceObject PageTitle
		{
			get { return pageTitle; }
		}
	}

	public class WizardPageCollection : Collection<BaseWizardPage>
	{
		private readonly WizardControl owner;

		internal WizardPageCollection(WizardControl owner)
		{
			this.owner = owner;
		}

		public void AddRange(BaseWizardPage[] pages)
		{
			foreach (BaseWizardPage page in pages)
			{
				Add(page);
				if (page.Parent != owner)
					owner.Controls.Add(page);
			}
			owner.UpdateView();
		}
	}

	/// <summary>
	/// A page of the wizard. Its Visible says whether the wizard walks through it; the wizard itself
	/// shows only the current page.
	/// </summary>
	public class BaseWizardPage : Panel
	{
		private bool pageVisible = true;

		public event WizardPageValidatingEventHandler PageValidating;

		public BaseWizardPage()
		{
			DoubleBuffered = true;
			ResizeRedraw = true;
		}

		/// <summary>
		/// False takes the page out of navigation. The flag is kept here because Control.Visible reads
		/// false whenever a parent is hidden.
		/// </summary>
		public new bool Visible
		{
			get { return pageVisible; }
			set
			{
				pageVisible = value;
				WizardControl wizard = Parent as WizardControl;
				if (wizard != null)
					wizard.UpdateView();
			}
		}

		internal virtual bool IsExterior
		{
			get { return false; }
		}

		internal void ShowInWizard(bool shown)
		{
			// Set always: the getter reads false while the form is still hidden.
			base.Visible = shown;
		}

		internal void RaisePageValidating(WizardPageValidatingEventArgs e)
		{
			if (PageValidating != null)
				PageValidating(this, e);
		}

		protected override void OnTextChanged(EventArgs e)
		{
			base.OnTextChanged(e);
			Invalidate();
			if (Parent != null)
				Parent.Invalidate();
		}

		/// <summary>Draws a title and text blocks from the top; the last block sits at the bottom.</summary>
		internal void PaintTexts(Graphics g, string body, string bottom)
		{
			int width = ClientSize.Width;
			float y = 0;
			using (Font titleFont = new Font(Font.FontFamily, 13f, FontStyle.Bold))
			{
				if (!string.IsNullOrEmpty(Text))
				{
					SizeF size = g.MeasureString(Text, titleFont, width);
					g.DrawString(Text, titleFont, SystemBrushes.ControlText, new RectangleF(0, y, width, size.Height + 2));
					y += size.Height + 16;
				}
			}
			if (!string.IsNullOrEmpty(body))
			{
				SizeF size = g.MeasureString(body, Font, width);
				g.DrawString(body, Font, SystemBrushes.ControlText, new RectangleF(0, y, width, size.Height + 2));
			}
			if (!string.IsNullOrEmpty(bottom))
			{
				SizeF size = g.MeasureString(bottom, Font, width);
				float top = ClientSize.Height - size.Height - 2;
				g.DrawString(bottom, Font, SystemBrushes.ControlText, new RectangleF(0, top, width, size.Height + 2));
			}
		}
	}

	/// <summary>
	/// The welcome and completion pages: painted over the whole wizard beside its image, with a main
	/// text and ProceedText.
	/// </summary>
	public class ExteriorWizardPage : BaseWizardPage
	{
		private string mainText = "";
		private string proceedText = "";

		protected string MainText
		{
			get { return mainText; }
			set
			{
				mainText = value;
				Invalidate();
			}
		}

		public string ProceedText
		{
			get { return proceedText; }
			set
			{
				proceedText = value;
				Invalidate();
			}
		}

		internal override bool IsExterior
		{
			get { return true; }
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			PaintTexts(e.Graphics, mainText, proceedText);
		}
	}

	public class WelcomeWizardPage : ExteriorWizardPage
	{
		public string IntroductionText
		{
			get { return MainText; }
			set { MainText = value; }
		}
	}

	public class WizardPage : BaseWizardPage
	{
		private string descriptionText = "";

		public string DescriptionText
		{
			get { return descriptionText; }
			set
			{
				descriptionText = value;
				if (Parent != null)
					Parent.Invalidate();
			}
		}
	}

	public class CompletionWizardPage : ExteriorWizardPage
	{
		public string FinishText
		{
			get { return MainText; }
			set { MainText = value; }
		}
	}

	/// <summary>
	/// Shows one page of Pages at a time, in Pages order, skipping pages whose Visible is false. The
	/// welcome and completion pages get the Image on the left; inner pages get a header with their Text
	/// and DescriptionText.
	/// </summary>
	public class WizardControl : Control, ISupportInitialize
	{
		private const int HeaderHeight = 70;
		private const int ButtonBarHeight = 47;
		private const int ImageWidth = 164;
		private const int PageGap = 12;

		private readonly WizardPageCollection pages;
		private readonly WizardAppearanceCollection appearance = new WizardAppearanceCollection();
		private readonly Button btnPrev;
		private readonly Button btnNext;
		private readonly Button btnCancel;
		private BaseWizardPage selectedPage;
		private string previousText = "< Back";
		private string nextText = "Next >";
		private string finishText = "&Finish";
		private string cancelText = "Cancel";
		private Image image;
		private ImageLayout imageLayout = ImageLayout.Zoom;

		public event WizardCommandButtonClickEventHandler NextClick;
		public event WizardCommandButtonClickEventHandler PrevClick;
		public event CancelEventHandler FinishClick;
		public event CancelEventHandler CancelClick;

		public WizardControl()
		{
			pages = new WizardPageCollection(this);
			SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
			Dock = DockStyle.Fill;

			btnPrev = new Button();
			btnPrev.Size = new Size(75, 23);
			btnPrev.Click += new EventHandler(BtnPrevClick);
			btnNext = new Button();
			btnNext.Size = new Size(75, 23);
			btnNext.Click += new EventHandler(BtnNextClick);
			btnCancel = new Button();
			btnCancel.Size = new Size(75, 23);
			btnCancel.Click += new EventHandler(BtnCancelClick);
			Controls.Add(btnPrev);
			Controls.Add(btnNext);
			Controls.Add(btnCancel);
			UpdateView();
		}

		public WizardPageCollection Pages
		{
			get { return pages; }
		}

		public WizardAppearanceCollection Appearance
		{
			get { return appearance; }
		}

		public string PreviousText
		{
			get { return previousText; }
			set
			{
				previousText = value;
				UpdateView();
			}
		}

		public string NextText
		{
			get { return nextText; }
			set
			{
				nextText = value;
				UpdateView();
			}
		}

		public string FinishText
		{
			get { return finishText; }
			set
			{
				finishText = value;
				UpdateView();
			}
		}

		public string CancelText
		{
			get { return cancelText; }
			set
			{
				cancelText = value;
				UpdateView();
			}
		}

		public Image Image
		{
			get { return image; }
			set
			{
				image = value;
				Invalidate();
			}
		}

		public ImageLayout ImageLayout
		{
			get { return imageLayout; }
			set
			{
				imageLayout = value;
				Invalidate();
			}
		}

		/// <summary>Index in Pages of the page shown. Setting it shows that page without any events.</summary>
		public int SelectedPageIndex
		{
			get
			{
				BaseWizardPage page = CurrentPage;
				if (page == null)
					return -1;
				return pages.IndexOf(page);
			}
			set
			{
				if (value < 0 || value >= pages.Count)
					throw new ArgumentOutOfRangeException("value");
				selectedPage = pages[value];
				UpdateView();
			}
		}

		public void BeginInit()
		{
		}

		public void EndInit()
		{
			UpdateView();
		}

		/// <summary>
		/// What the Next button does: on the last visible page it is the Finish button, and this
		/// validates the page and raises FinishClick. Otherwise it raises NextClick, validates the page
		/// and moves to the next visible page when valid.
		/// </summary>
		public void Next()
		{
			BaseWizardPage page = CurrentPage;
			if (page == null)
				return;
			BaseWizardPage next = FindVisible(page, 1);
			if (next == null)
			{
				if (!ValidatePage(page))
					return;
				CancelEventArgs fe = new CancelEventArgs();
				if (FinishClick != null)
					FinishClick(this, fe);
				return;
			}
			if (NextClick != null)
				NextClick(this, new WizardCommandButtonClickEventArgs());
			if (!ValidatePage(page))
				return;
			// A handler may have moved or hidden pages, so the target is looked up again.
			next = FindVisible(page, 1);
			if (next != null)
			{
				selectedPage = next;
				UpdateView();
			}
		}

		/// <summary>
		/// What the Back button does: nothing on the first visible page; otherwise raises PrevClick,
		/// validates the page and moves back when valid.
		/// </summary>
		public void Prev()
		{
			BaseWizardPage page = CurrentPage;
			if (page == null || FindVisible(page, -1) == null)
				return;
			if (PrevClick != null)
				PrevClick(this, new WizardCommandButtonClickEventArgs());
			if (!ValidatePage(page))
				return;
			BaseWizardPage prev = FindVisible(page, -1);
			if (prev != null)
			{
				selectedPage = prev;
				UpdateView();
			}
		}

		/// <summary>What the Cancel button does: raises CancelClick and closes the form unless cancelled.</summary>
		public void Cancel()
		{
			CancelEventArgs e = new CancelEventArgs();
			if (CancelClick != null)
				CancelClick(this, e);
			if (e.Cancel)
				return;
			Form form = FindForm();
			if (form != null && !form.IsDisposed)
				form.Close();
		}

		private BaseWizardPage CurrentPage
		{
			get
			{
				if (selectedPage != null && pages.Contains(selectedPage))
					return selectedPage;
				foreach (BaseWizardPage page in pages)
					if (page.Visible)
						return page;
				if (pages.Count > 0)
					return pages[0];
				return null;
			}
		}

		private BaseWizardPage FindVisible(BaseWizardPage from, int step)
		{
			int i = pages.IndexOf(from) + step;
			while (i >= 0 && i < pages.Count)
			{
				if (pages[i].Visible)
					return pages[i];
				i += step;
			}
			return null;
		}

		private bool ValidatePage(BaseWizardPage page)
		{
			WizardPageValidatingEventArgs e = new WizardPageValidatingEventArgs();
			page.RaisePageValidating(e);
			if (e.Valid)
				return true;
			if (!string.IsNullOrEmpty(e.ErrorText))
				MessageBox.Show(e.ErrorText);
			return false;
		}

		private void BtnPrevClick(object sender, EventArgs e)
		{
			Prev();
		}

		private void BtnNextClick(object sender, EventArgs e)
		{
			Next();
		}

		private void BtnCancelClick(object sender, EventArgs e)
		{
			Cancel();
		}

		internal void UpdateView()
		{
			if (btnCancel == null)
				return;
			BaseWizardPage current = CurrentPage;
			foreach (Control c in Controls)
			{
				BaseWizardPage page = c as BaseWizardPage;
				if (page != null)
					page.ShowInWizard(page == current && Visible);
			}
			btnPrev.Text = previousText;
			btnCancel.Text = cancelText;
			btnPrev.Enabled = current != null && FindVisible(current, -1) != null;
			btnNext.Enabled = current != null;
			if (current != null && FindVisible(current, 1) == null)
				btnNext.Text = finishText;
			else
				btnNext.Text = nextText;
			PerformLayout();
			Invalidate();
		}

		/// <summary>
		/// The current page is shown only once the wizard is on screen: a page shown while its form is
		/// still hidden is scaled again when the form loads, and its anchored controls overlap.
		/// </summary>
		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged(e);
			UpdateView();
		}

		protected override void OnControlAdded(ControlEventArgs e)
		{
			base.OnControlAdded(e);
			if (e.Control is BaseWizardPage)
				UpdateView();
		}

		protected override void OnLayout(LayoutEventArgs levent)
		{
			base.OnLayout(levent);
			if (btnCancel == null)
				return;
			int width = ClientSize.Width;
			int barTop = ClientSize.Height - ButtonBarHeight;
			int y = barTop + (ButtonBarHeight - btnCancel.Height) / 2;
			btnCancel.Location = new Point(width - PageGap - btnCancel.Width, y);
			btnNext.Location = new Point(btnCancel.Left - 8 - btnNext.Width, y);
			btnPrev.Location = new Point(btnNext.Left - btnPrev.Width, y);
			foreach (Control c in Controls)
			{
				BaseWizardPage page = c as BaseWizardPage;
				if (page == null)
					continue;
				if (page.IsExterior)
					page.SetBounds(ImageWidth + 16, 16, Math.Max(0, width - ImageWidth - 32), Math.Max(0, barTop - 32));
				else
					page.SetBounds(16, HeaderHeight + PageGap, Math.Max(0, width - 32), Math.Max(0, barTop - HeaderHeight - 2 * PageGap));
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Graphics g = e.Graphics;
			int width = ClientSize.Width;
			int barTop = ClientSize.Height - ButtonBarHeight;
			BaseWizardPage current = CurrentPage;
			if (current != null && current.IsExterior)
			{
				Rectangle imageRect = new Rectangle(0, 0, ImageWidth, barTop);
				g.FillRectangle(SystemBrushes.Window, imageRect);
				if (image != null)
					DrawImage(g, imageRect);
			}
			else if (current != null)
			{
				g.FillRectangle(SystemBrushes.Window, 0, 0, width, HeaderHeight);
				using (Font titleFont = new Font(Font, FontStyle.Bold))
				{
					g.DrawString(current.Text, titleFont, SystemBrushes.ControlText, new RectangleF(16, 12, width - 32, 20));
				}
				WizardPage inner = current as WizardPage;
				if (inner != null && !string.IsNullOrEmpty(inner.DescriptionText))
					g.DrawString(inner.DescriptionText, Font, SystemBrushes.ControlText, new RectangleF(32, 34, width - 48, HeaderHeight - 36));
				g.DrawLine(SystemPens.ControlDark, 0, HeaderHeight - 1, width, HeaderHeight - 1);
			}
			g.DrawLine(SystemPens.ControlDark, 0, barTop, width, barTop);
			g.DrawLine(SystemPens.ControlLightLight, 0, barTop + 1, width, barTop + 1);
		}

		private void DrawImage(Graphics g, Rectangle r)
		{
			switch (imageLayout)
			{
				case ImageLayout.None:
					g.DrawImage(image, r.X, r.Y, image.Width, image.Height);
					break;
				case ImageLayout.Tile:
					using (TextureBrush brush = new TextureBrush(image))
					{
						g.FillRectangle(brush, r);
					}
					break;
				case ImageLayout.Center:
					g.DrawImage(image, r.X + (r.Width - image.Width) / 2, r.Y + (r.Height - image.Height) / 2, image.Width, image.Height);
					break;
				case ImageLayout.Stretch:
					g.DrawImage(image, r);
					break;
				default:
					float scale = Math.Min((float)r.Width / image.Width, (float)r.Height / image.Height);
					int w = (int)(image.Width * scale);
					int h = (int)(image.Height * scale);
					g.DrawImage(image, r.X + (r.Width - w) / 2, r.Y + (r.Height - h) / 2, w, h);
					break;
			}
		}
	}
}
