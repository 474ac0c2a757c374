// Stand-in for DevExpress.XtraEditors (DevExpress is not served by any registry here): SimpleButton,
// PanelControl, TextEdit, ButtonEdit, CheckEdit and RadioGroup on plain Windows Forms controls, with the
// Properties objects, editor buttons and radio items the forms use. Appearance values are kept and do nothing.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors
{
	public class SimpleButton : Button
	{
	}

	public class PanelControl : Panel, ISupportInitialize
	{
		public PanelControl()
		{
			BorderStyle = BorderStyle.FixedSingle;
		}

		/// <summary>
		/// These calls are ignored here, so changes made between BeginInit and EndInit take effect
		/// at once. DevExpress controls batch those changes until EndInit.
		/// </summary>
		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}
	}

	/// <summary>A single-line text box. EditValue keeps the object set; Text is its text.</summary>
	public class TextEdit : Control
	{
		private readonly TextBox box;
		private readonly RepositoryItemTextEdit properties;
		private object editValue;
		private bool settingValue;

		public TextEdit() : this(new RepositoryItemTextEdit())
		{
		}

		internal TextEdit(RepositoryItemTextEdit properties)
		{
			this.properties = properties;
			properties.Owner = this;
			SetStyle(ControlStyles.Selectable, false);
			box = new TextBox();
			// A read-only editor keeps the look of an editable one.
			box.BackColor = SystemColors.Window;
			box.TextChanged += new EventHandler(BoxTextChanged);
			Controls.Add(box);
			Size = new Size(100, box.Height);
		}

		public RepositoryItemTextEdit Properties
		{
			get { return properties; }
		}

		public override string Text
		{
			get { return box == null ? base.Text : box.Text; }
			set
			{
				if (box == null)
					base.Text = value;
				else
					box.Text = value;
			}
		}

		public object EditValue
		{
			get { return editValue; }
			set
			{
				editValue = value;
				settingValue = true;
				try
				{
					box.Text = value == null ? "" : Convert.ToString(value);
				}
				finally
				{
					settingValue = false;
				}
			}
		}

		internal TextBox Box
		{
			get { return box; }
		}

		internal void ApplyReadOnly()
		{
			box.ReadOnly = properties.ReadOnly;
		}

		private void BoxTextChanged(object sender, EventArgs e)
		{
			if (!settingValue)
				editValue = box.Text;
			OnTextChanged(e);
		}

		internal virtual void LayoutParts()
		{
			box.SetBounds(0, 0, ClientSize.Width, ClientSize.Height);
		}

		protected override void OnLayout(LayoutEventArgs levent)
		{
			base.OnLayout(levent);
			if (box != null)
				LayoutParts();
		}
	}

	/// <summary>A TextEdit with its Properties.Buttons at the right; a click raises ButtonClick, also when ReadOnly.</summary>
	public class ButtonEdit : TextEdit
	{
		private const int ButtonWidth = 22;

		private readonly List<Button> buttons = new List<Button>();

		public event ButtonPressedEventHandler ButtonClick;

		public ButtonEdit() : base(new RepositoryItemButtonEdit())
		{
		}

		public new RepositoryItemButtonEdit Properties
		{
			get { return (RepositoryItemButtonEdit)base.Properties; }
		}

		/// <summary>Does what a click on the given button does.</summary>
		public void PerformClick(EditorButton button)
		{
			if (ButtonClick != null)
				ButtonClick(this, new ButtonPressedEventArgs(button));
		}

		internal void RebuildButtons()
		{
			foreach (Button b in buttons)
			{
				Controls.Remove(b);
				b.Dispose();
			}
			buttons.Clear();
			foreach (EditorButton eb in Properties.Buttons)
			{
				Button b = new Button();
				// Every editor button shows "..." here whatever its kind, whereas DevExpress draws
				// each button according to its Kind.
				b.Text = "...";
				b.Padding = Padding.Empty;
				b.TextAlign = ContentAlignment.TopCenter;
				b.Tag = eb;
				b.TabStop = false;
				b.Click += new EventHandler(ButtonClicked);
				buttons.Add(b);
				Controls.Add(b);
			}
			PerformLayout();
		}

		private void ButtonClicked(object sender, EventArgs e)
		{
			PerformClick((EditorButton)((Button)sender).Tag);
		}

		internal override void LayoutParts()
		{
			int width = ClientSize.Width;
			int height = ClientSize.Height;
			int x = Math.Max(0, width - buttons.Count * ButtonWidth);
			Box.SetBounds(0, 0, x, height);
			foreach (Button b in buttons)
			{
				b.SetBounds(x, 0, ButtonWidth, height);
				x += ButtonWidth;
			}
		}
	}

	/// <summary>A check box whose text is Properties.Caption.</summary>
	public class CheckEdit : CheckBox
	{
		private readonly RepositoryItemCheckEdit properties;

		public CheckEdit()
		{
			properties = new RepositoryItemCheckEdit(this);
		}

		public RepositoryItemCheckEdit Properties
		{
			get { return properties; }
		}
	}

	/// <summary>
	/// Radio buttons for Properties.Items in Properties.Columns columns. EditValue selects the item whose
	/// Value equals it, also for items added later; SelectedIndex and EditValue follow each other.
	/// </summary>
	public class RadioGroup : Control
	{
		private readonly RepositoryItemRadioGroup properties;
		private readonly List<RadioButton> buttons = new List<RadioButton>();
		private object editValue;
		private int selectedIndex = -1;
		private bool updating;

		public event EventHandler SelectedIndexChanged;

		public RadioGroup()
		{
			properties = new RepositoryItemRadioGroup(this);
			SetStyle(ControlStyles.Selectable, false);
			SetStyle(ControlStyles.ResizeRedraw, true);
			Size = new Size(100, 96);
		}

		public RepositoryItemRadioGroup Properties
		{
			get { return properties; }
		}

		public object EditValue
		{
			get { return editValue; }
			set
			{
				editValue = value;
				SelectFromValue();
			}
		}

		public int SelectedIndex
		{
			get { return selectedIndex; }
			set
			{
				if (value < 0 || value >= properties.Items.Count)
					value = -1;
				editValue = value < 0 ? null : properties.Items[value].Value;
				SetIndex(value);
			}
		}

		private void SelectFromValue()
		{
			int index = -1;
			for (int i = 0; i < properties.Items.Count; i++)
			{
				if (object.Equals(properties.Items[i].Value, editValue))
				{
					index = i;
					break;
				}
			}
			SetIndex(index);
		}

		private void SetIndex(int index)
		{
			bool changed = index != selectedIndex;
			selectedIndex = index;
			updating = true;
			try
			{
				for (int i = 0; i < buttons.Count; i++)
					buttons[i].Checked = i == index;
			}
			finally
			{
				updating = false;
			}
			if (changed && SelectedIndexChanged != null)
				SelectedIndexChanged(this, EventArgs.Empty);
		}

		internal void ItemsChanged()
		{
			foreach (RadioButton rb in buttons)
			{
				Controls.Remove(rb);
				rb.Dispose();
			}
			buttons.Clear();
			foreach (RadioGroupItem item in properties.Items)
			{
				RadioButton rb = new RadioButton();
				rb.Text = item.Description;
				rb.CheckedChanged += new EventHandler(RadioCheckedChanged);
				buttons.Add(rb);
				Controls.Add(rb);
			}
			SelectFromValue();
			PerformLayout();
		}

		private void RadioCheckedChanged(object sender, EventArgs e)
		{
			if (updating)
				return;
			RadioButton rb = (RadioButton)sender;
			if (rb.Checked)
				SelectedIndex = buttons.IndexOf(rb);
		}

		protected override void OnLayout(LayoutEventArgs levent)
		{
			base.OnLayout(levent);
			if (buttons.Count == 0)
				return;
			int columns = properties.Columns > 0 ? properties.Columns : 1;
			int rows = (buttons.Count + columns - 1) / columns;
			int cellWidth = Math.Max(0, (ClientSize.Width - 8) / columns);
			int cellHeight = Math.Max(0, (ClientSize.Height - 4) / rows);
			for (int i = 0; i < buttons.Count; i++)
				buttons[i].SetBounds(4 + (i % columns) * cellWidth, 2 + (i / columns) * cellHeight, cellWidth, cellHeight);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			e.Graphics.DrawRectangle(SystemPens.ControlDark, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
		}
	}
}

namespace DevExpress.XtraEditors.Controls
{
	/// <summary>
	/// Empty in this stub: there is no Kind, Caption, Enabled or Visible, unlike the DevExpress
	/// EditorButton.
	/// </summary>
	public class EditorButton
	{
	}

	public delegate void ButtonPressedEventHandler(object sender, ButtonPressedEventArgs e);

	public class ButtonPressedEventArgs : EventArgs
	{
		private readonly EditorButton button;

		public ButtonPressedEventArgs(EditorButton button)
		{
			this.button = button;
		}

		public EditorButton Button
		{
			get { return button; }
		}
	}

	public class EditorButtonCollection : Collection<EditorButton>
	{
		private readonly RepositoryItemButtonEdit owner;

		internal EditorButtonCollection(RepositoryItemButtonEdit owner)
		{
			this.owner = owner;
		}

		/// <summary>
		/// Only AddRange makes the editor rebuild its buttons. Buttons put in or taken out by Add,
		/// Insert or Remove are not shown until the next AddRange, unlike DevExpress, where the
		/// editor follows every change to the collection.
		/// </summary>
		public void AddRange(EditorButton[] items)
		{
			foreach (EditorButton item in items)
				Items.Add(item);
			owner.ButtonsChanged();
		}
	}

	public class RadioGroupItem
	{
		public RadioGroupItem(object value, string description)
		{
			Value = value;
			Description = description;
		}

		public object Value { get; set; }
		public string Description { get; set; }
	}

	public class RadioGroupItemCollection : Collection<RadioGroupItem>
	{
		private readonly RadioGroup owner;

		internal RadioGroupItemCollection(RadioGroup owner)
		{
			this.owner = owner;
		}

		/// <summary>
		/// As with editor buttons, only AddRange makes the RadioGroup rebuild its radio buttons.
		/// Add or Remove alone leaves the shown buttons unchanged, unlike DevExpress.
		/// </summary>
		public void AddRange(RadioGroupItem[] items)
		{
			foreach (RadioGroupItem item in items)
				Items.Add(item);
			owner.ItemsChanged();
		}
	}
}

namespace DevExpress.XtraEditors.Repository
{
	/// <summary>Editor settings; BeginInit/EndInit are accepted and do nothing.</summary>
	public class RepositoryItem : ISupportInitialize
	{
		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}
	}

	public class RepositoryItemTextEdit : RepositoryItem
	{
		private bool readOnly;

		internal TextEdit Owner { get; set; }

		public bool ReadOnly
		{
			get { return readOnly; }
			set
			{
				readOnly = value;
				if (Owner != null)
					Owner.ApplyReadOnly();
			}
		}
	}

	public class RepositoryItemButtonEdit : RepositoryItemTextEdit
	{
		private readonly EditorButtonCollection buttons;
		private readonly AppearanceObject appearanceReadOnly = new AppearanceObject();

		public RepositoryItemButtonEdit()
		{
			buttons = new EditorButtonCollection(this);
		}

		public EditorButtonCollection Buttons
		{
			get { return buttons; }
		}

		public AppearanceObject AppearanceReadOnly
		{
			get { return appearanceReadOnly; }
		}

		internal void ButtonsChanged()
		{
			ButtonEdit edit = Owner as ButtonEdit;
			if (edit != null)
				edit.RebuildButtons();
		}
	}

	public class RepositoryItemCheckEdit : RepositoryItem
	{
		private readonly CheckEdit owner;

		internal RepositoryItemCheckEdit(CheckEdit owner)
		{
			this.owner = owner;
		}

		public string Caption
		{
			get { return owner.Text; }
			set { owner.Text = value; }
		}
	}

	public class RepositoryItemRadioGroup : RepositoryItem
	{
		private readonly RadioGroup owner;
		private readonly RadioGroupItemCollection items;
		private readonly AppearanceObject appearance = new AppearanceObject();
		private int columns;

		internal RepositoryItemRadioGroup(RadioGroup owner)
		{
			this.owner = owner;
			items = new RadioGroupItemCollection(owner);
		}

		public RadioGroupItemCollection Items
		{
			get { return items; }
		}

		public int Columns
		{
			get { return columns; }
			set
			{
				columns = value;
				owner.PerformLayout();
			}
		}

		public AppearanceObject Appearance
		{
			get { return appearance; }
		}
	}
}
