// Stand-in for DevExpress.XtraGrid (DevExpress is not served by any registry here): a read-only grid that
// lists an IList data source through the view's visible columns, shown with a DataGridView. There is no
// sorting or grouping, so a row handle is the index in the bound list. Options are kept and do nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;

namespace DevExpress.XtraGrid
{
	public class GridControl : Control, ISupportInitialize
	{
		public const int InvalidRowHandle = -2147483648;

		private readonly GridBox grid;
		private readonly GridViewCollection viewCollection = new GridViewCollection();
		private BaseView mainView;
		private object dataSource;

		public GridControl()
		{
			grid = new GridBox();
			grid.Dock = DockStyle.Fill;
			grid.ReadOnly = true;
			grid.EditMode = DataGridViewEditMode.EditProgrammatically;
			grid.AllowUserToAddRows = false;
			grid.AllowUserToDeleteRows = false;
			grid.AllowUserToResizeRows = false;
			grid.RowHeadersVisible = false;
			grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
			grid.BackgroundColor = SystemColors.Window;
			grid.UserInput += new EventHandler(GridUserInput);
			grid.Rebound += new EventHandler(GridRebound);
			Controls.Add(grid);
		}

		public BaseView MainView
		{
			get { return mainView; }
			set
			{
				mainView = value;
				if (value != null && value.GridControl != this)
					value.GridControl = this;
				RefreshDataSource();
			}
		}

		public GridViewCollection ViewCollection
		{
			get { return viewCollection; }
		}

		/// <summary>The bound list; an IList (e.g. List&lt;T&gt;). Its rows are read again by RefreshDataSource.</summary>
		public object DataSource
		{
			get { return dataSource; }
			set
			{
				dataSource = value;
				GridView view = mainView as GridView;
				if (view != null)
					view.ResetRows();
				RefreshDataSource();
			}
		}

		internal GridBox Grid
		{
			get { return grid; }
		}

		public void RefreshDataSource()
		{
			GridView view = mainView as GridView;
			if (view != null)
				view.Fill();
		}

		public void BeginInit()
		{
		}

		public void EndInit()
		{
			RefreshDataSource();
		}

		private void GridUserInput(object sender, EventArgs e)
		{
			GridView view = mainView as GridView;
			if (view != null)
				view.ReadUserSelection();
		}

		private void GridRebound(object sender, EventArgs e)
		{
			GridView view = mainView as GridView;
			if (view != null)
				view.PushSelection();
		}
	}

	/// <summary>
	/// The DataGridView inside GridControl. It tells when the user may have moved the selection (mouse
	/// or keys), and when Mono's own rebinding (handle creation, binding context) reset it.
	/// </summary>
	internal class GridBox : DataGridView
	{
		internal event EventHandler UserInput;
		internal event EventHandler Rebound;

		private void RaiseUserInput()
		{
			if (UserInput != null)
				UserInput(this, EventArgs.Empty);
		}

		private void RaiseRebound()
		{
			if (Rebound != null)
				Rebound(this, EventArgs.Empty);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			RaiseUserInput();
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			RaiseUserInput();
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			RaiseUserInput();
		}

		protected override void OnKeyUp(KeyEventArgs e)
		{
			base.OnKeyUp(e);
			RaiseUserInput();
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			RaiseRebound();
		}

		protected override void OnBindingContextChanged(EventArgs e)
		{
			base.OnBindingContextChanged(e);
			RaiseRebound();
		}
	}

	public class GridViewCollection : Collection<BaseView>
	{
		public void AddRange(BaseView[] views)
		{
			foreach (BaseView view in views)
				Add(view);
		}
	}
}

namespace DevExpress.XtraGrid.Columns
{
	public class GridColumn : Component
	{
		private int visibleIndex = -1;
		private int width = 75;

		public string Caption { get; set; }
		public string FieldName { get; set; }
		public string Name { get; set; }
		public bool Visible { get; set; }

		public int VisibleIndex
		{
			get { return visibleIndex; }
			set { visibleIndex = value; }
		}

		public int Width
		{
			get { return width; }
			set { width = value; }
		}
	}

	public class GridColumnCollection : Collection<GridColumn>
	{
		public void AddRange(GridColumn[] columns)
		{
			foreach (GridColumn column in columns)
				Add(column);
		}
	}
}

namespace DevExpress.XtraGrid.Views.Base
{
	public class BaseView : Component, ISupportInitialize
	{
		private GridControl gridControl;

		public string Name { get; set; }

		public GridControl GridControl
		{
			get { return gridControl; }
			set
			{
				gridControl = value;
				if (value != null && value.MainView == null)
					value.MainView = this;
			}
		}

		public virtual void BeginInit()
		{
		}

		public virtual void EndInit()
		{
			if (gridControl != null)
				gridControl.RefreshDataSource();
		}
	}
}

namespace DevExpress.XtraGrid.Views.Grid
{
	public class GridOptionsBehavior
	{
		public DefaultBoolean AllowAddRows { get; set; }
		public DefaultBoolean AllowDeleteRows { get; set; }
		public bool AutoPopulateColumns { get; set; }
		public bool Editable { get; set; }
		public bool ReadOnly { get; set; }
	}

	public class GridOptionsSelection
	{
		public bool MultiSelect { get; set; }
	}

	public class GridOptionsView
	{
		public bool ColumnAutoWidth { get; set; }
		public bool ShowGroupPanel { get; set; }
		public bool ShowIndicator { get; set; }
	}

	/// <summary>
	/// Keeps the focused row and the rows the user selected, and shows them in the GridControl's
	/// DataGridView. With nothing selected, the focused row counts as the selection.
	/// </summary>
	public class GridView : BaseView
	{
		private readonly GridColumnCollection columns = new GridColumnCollection();
		private readonly GridOptionsBehavior optionsBehavior = new GridOptionsBehavior();
		private readonly GridOptionsSelection optionsSelection = new GridOptionsSelection();
		private readonly GridOptionsView optionsView = new GridOptionsView();
		private readonly List<int> selectedRows = new List<int>();
		private int focusedRow = -1;
		private bool pushing;

		public GridColumnCollection Columns
		{
			get { return columns; }
		}

		public GridOptionsBehavior OptionsBehavior
		{
			get { return optionsBehavior; }
		}

		public GridOptionsSelection OptionsSelection
		{
			get { return optionsSelection; }
		}

		public GridOptionsView OptionsView
		{
			get { return optionsView; }
		}

		/// <summary>The focused row: the first row (0) when none was chosen, InvalidRowHandle when there are no rows.</summary>
		public int FocusedRowHandle
		{
			get
			{
				int count = RowCount;
				if (count == 0)
					return GridControl.InvalidRowHandle;
				if (focusedRow < 0)
					return 0;
				if (focusedRow >= count)
					return count - 1;
				return focusedRow;
			}
			set
			{
				if (value < 0 || value >= RowCount)
					return;
				focusedRow = value;
				if (!optionsSelection.MultiSelect)
					selectedRows.Clear();
				PushSelection();
			}
		}

		/// <summary>The index in the bound list; rows are never sorted here, so it is the handle itself.</summary>
		public int GetDataSourceRowIndex(int rowHandle)
		{
			return rowHandle;
		}

		/// <summary>Selects a row as a user click would: added to the selection with MultiSelect, the only selected and focused row without.</summary>
		public void SelectRow(int rowHandle)
		{
			if (rowHandle < 0 || rowHandle >= RowCount)
				return;
			if (!optionsSelection.MultiSelect)
			{
				selectedRows.Clear();
				focusedRow = rowHandle;
			}
			if (!selectedRows.Contains(rowHandle))
			{
				selectedRows.Add(rowHandle);
				selectedRows.Sort();
			}
			PushSelection();
		}

		/// <summary>Removes the selected rows (the focused row when none is selected) from the bound list and refreshes.</summary>
		public void DeleteSelectedRows()
		{
			IList list = DataList;
			if (list == null || list.Count == 0)
				return;
			List<int> rows = new List<int>(selectedRows);
			if (rows.Count == 0)
				rows.Add(FocusedRowHandle);
			rows.Sort();
			for (int i = rows.Count - 1; i >= 0; i--)
			{
				int index = GetDataSourceRowIndex(rows[i]);
				if (index >= 0 && index < list.Count)
					list.RemoveAt(index);
			}
			selectedRows.Clear();
			// The row that moves into the first removed place takes the focus.
			focusedRow = rows[0];
			if (GridControl != null)
				GridControl.RefreshDataSource();
		}

		private IList DataList
		{
			get
			{
				if (GridControl == null)
					return null;
				return GridControl.DataSource as IList;
			}
		}

		private int RowCount
		{
			get
			{
				IList list = DataList;
				return list == null ? 0 : list.Count;
			}
		}

		internal void ResetRows()
		{
			selectedRows.Clear();
			focusedRow = -1;
		}

		/// <summary>Reads the bound list again into the DataGridView.</summary>
		internal void Fill()
		{
			if (GridControl == null)
				return;
			DataGridView grid = GridControl.Grid;
			IList list = DataList;
			pushing = true;
			try
			{
				grid.Rows.Clear();
				EnsureColumns(grid);
				grid.MultiSelect = optionsSelection.MultiSelect;
				if (list != null && grid.Columns.Count > 0)
				{
					foreach (object item in list)
					{
						object[] values = new object[grid.Columns.Count];
						for (int i = 0; i < values.Length; i++)
							values[i] = CellText(item, ((GridColumn)grid.Columns[i].Tag).FieldName);
						grid.Rows.Add(values);
					}
				}
				int count = list == null ? 0 : list.Count;
				for (int i = selectedRows.Count - 1; i >= 0; i--)
					if (selectedRows[i] >= count)
						selectedRows.RemoveAt(i);
				if (focusedRow >= count)
					focusedRow = count - 1;
			}
			finally
			{
				pushing = false;
			}
			PushSelection();
		}

		private void EnsureColumns(DataGridView grid)
		{
			List<GridColumn> visible = new List<GridColumn>();
			foreach (GridColumn column in columns)
			{
				if (!column.Visible)
					continue;
				int at = visible.Count;
				while (at > 0 && Order(visible[at - 1]) > Order(column))
					at--;
				visible.Insert(at, column);
			}
			bool same = grid.Columns.Count == visible.Count;
			for (int i = 0; same && i < visible.Count; i++)
				same = grid.Columns[i].Tag == visible[i];
			if (!same)
			{
				grid.Columns.Clear();
				foreach (GridColumn column in visible)
				{
					DataGridViewTextBoxColumn gc = new DataGridViewTextBoxColumn();
					gc.Tag = column;
					gc.Width = column.Width;
					gc.SortMode = DataGridViewColumnSortMode.NotSortable;
					gc.ReadOnly = true;
					grid.Columns.Add(gc);
				}
			}
			for (int i = 0; i < visible.Count; i++)
				grid.Columns[i].HeaderText = string.IsNullOrEmpty(visible[i].Caption) ? visible[i].FieldName : visible[i].Caption;
		}

		private static int Order(GridColumn column)
		{
			return column.VisibleIndex < 0 ? int.MaxValue : column.VisibleIndex;
		}

		/// <summary>The text of a public property named fieldName; empty when missing, null or its getter throws.</summary>
		private static string CellText(object item, string fieldName)
		{
			if (item == null || string.IsNullOrEmpty(fieldName))
				return "";
			try
			{
				PropertyInfo property = item.GetType().GetProperty(fieldName, BindingFlags.Public | BindingFlags.Instance);
				if (property == null || !property.CanRead || property.GetIndexParameters().Length > 0)
					return "";
				object value = property.GetValue(item, null);
				return value == null ? "" : Convert.ToString(value);
			}
			catch (Exception)
			{
				return "";
			}
		}

		/// <summary>Shows the focused row as current and the selection (or the focused row) highlighted.</summary>
		internal void PushSelection()
		{
			if (GridControl == null)
				return;
			DataGridView grid = GridControl.Grid;
			int count = grid.Rows.Count;
			if (count == 0 || grid.Columns.Count == 0)
				return;
			pushing = true;
			try
			{
				int focused = FocusedRowHandle;
				if (focused >= 0 && focused < count)
				{
					try
					{
						grid.CurrentCell = grid.Rows[focused].Cells[0];
					}
					catch (InvalidOperationException)
					{
					}
				}
				grid.ClearSelection();
				if (selectedRows.Count == 0)
				{
					if (focused >= 0 && focused < count)
						grid.Rows[focused].Selected = true;
				}
				else
				{
					foreach (int row in selectedRows)
						if (row < count)
							grid.Rows[row].Selected = true;
				}
			}
			finally
			{
				pushing = false;
			}
		}

		/// <summary>Takes the focused row and the selection from the DataGridView after the user's mouse or key input.</summary>
		internal void ReadUserSelection()
		{
			if (pushing)
				return;
			DataGridView grid = GridControl.Grid;
			if (grid.CurrentCell != null)
				focusedRow = grid.CurrentCell.RowIndex;
			selectedRows.Clear();
			foreach (DataGridViewRow row in grid.SelectedRows)
				selectedRows.Add(row.Index);
			selectedRows.Sort();
		}
	}
}
