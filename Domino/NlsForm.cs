/*
 * Shows the Nls.System translation dictionary in a virtual-mode DataGridView and lets the user
 * edit the translations. Three combo boxes set the filter indices of an NlsQuery, and each change
 * reruns DataSelect, which replaces the entries list and resizes the grid to match. The grid
 * stores no values of its own. OnCellValueNeeded reads each cell from entries, OnCellValuePushed
 * writes an edited translation back into its entry, and a click on the context check box adds or
 * removes that entry's translation for the query's context. Window and column sizes are restored
 * from a config object and saved back to it.
 */
using System;
using System.Collections.Generic;

using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Domino
{
	public class NlsForm : Form
	{
		/// <summary>
		/// Values must follow the column order set in InitializeComponent, because grid column
		/// indices are cast straight to this enum; Context is the check-box column
		/// ColumnTranslationType.
		/// </summary>
		enum ColumnIndex : int {
			AccessTime,
			Name,
			Context,
			Translation
		};

		/// <summary>
		/// Looks up the form's own UI texts in the translator form context, kept apart from the
		/// phrases being edited.
		/// </summary>
		string Translate(string name) {
			return Nls.Translate(name, Nls.Context.TranslatorFormContext);
		}

		/// <summary>
		/// Rows of the current selection; grid row i shows entries[i], so this list is replaced
		/// only together with the row count in DataSelect.
		/// </summary>
		List<Nls.Entry> entries = new List<Nls.Entry>();
		NlsQuery Query = new NlsQuery();
		Nls nls = Nls.System;
		CfgObject config = CfgObject.Create("translate_editor");

		private System.ComponentModel.IContainer components = null;

		public NlsForm()
		{
			InitializeComponent();

			Text = Translate("Словарь пеерводов (" + Nls.UntranslatedString(nls.OperatingFileName) + ")");
			Table.CellValidating += new DataGridViewCellValidatingEventHandler(Table_CellValidating);
			Table.CellValueNeeded += new DataGridViewCellValueEventHandler(OnCellValueNeeded);
			Table.CellValuePushed += new DataGridViewCellValueEventHandler(OnCellValuePushed);
			Table.CellContentClick += new DataGridViewCellEventHandler(Table_CellContentClick);
			Table.RowEnter += new DataGridViewCellEventHandler(Table_RowEnter);
			Table.VirtualMode = true;
			Table.AllowUserToDeleteRows = false;

			TranslateConditionBoxName.Text = Translate("Наличие перевода");
			TranslateConditionBox.Items.AddRange(NlsQuery.TranslateConditionNames.Select(n=>Translate(n)).ToArray());
			// The index is set before the handler is attached, so the initial selection does not
			// trigger a DataSelect; the call at the end of the constructor loads the data once.
			TranslateConditionBox.SelectedIndex = Query.TranslateConditionIndex;
			TranslateConditionBox.SelectedIndexChanged += (sender, e) => {
				Query.TranslateConditionIndex = TranslateConditionBox.SelectedIndex;
				DataSelect();
			};
			ContextConditionBoxName.Text = Translate("Где встречается");
			// Query supplies these names already translated, unlike the other two boxes.
			ContextConditionBox.Items.AddRange(Query.ContextConditionTranslatedNames);
			ContextConditionBox.SelectedIndex = Query.ContextConditionIndex;
			ContextConditionBox.SelectedIndexChanged += (sender, e) => {
				Query.ContextConditionIndex = ContextConditionBox.SelectedIndex;
				DataSelect();
			};
			AccessConditionBoxName.Text = Translate("Когда встретилось");
			AccessConditionBox.Items.AddRange(NlsQuery.AccessConditionNames.Select(n=>Translate(n)).ToArray());
			AccessConditionBox.SelectedIndex = Query.AccessConditionIndex;
			AccessConditionBox.SelectedIndexChanged += (sender, e) => {
				Query.AccessConditionIndex = AccessConditionBox.SelectedIndex;
				DataSelect();
			};

			config.LoadSizes(this);
			ResizeEnd += (sender, e) => config.SaveSizes(this);
			// Widths are loaded before ColumnWidthChanged is subscribed, so restoring them does
			// not save them straight back.
			foreach(DataGridViewColumn column in Table.Columns) config.LoadSizes(column);
			Table.ColumnWidthChanged += (sender, e) => { config.SaveSizes(e.Column); };

			// Reselects afterwards so the grid reflects the cleared statistic.
			ClearStatisticButton.Click += (sender, e)=> { nls.ClearStatistic(); DataSelect(); };

			EntryAccessTime.HeaderText = Translate("Когда");
			ColumnTranslationType.HeaderText = Translate("Контекстный перевод");
			EntryTranslation.HeaderText = Translate("Перевод");
			ClearStatisticButton.Text = Translate("Очистить статистику");
			EntryName.HeaderText = Translate("Оригинальная фраза");
			PublicateButton.Text = Translate("Публиковать");
			PublicateButton.Click += (sender, e) => nls.Publicate();
			DataSelect();
		}

		/// <summary>
		/// A click on a cell's content, such as the check box, is routed to OnCellValueChanged,
		/// which acts only on the Context column.
		/// </summary>
		void Table_CellContentClick(object sender, DataGridViewCellEventArgs e)
		{
			OnCellValueChanged(sender, e);
		}

		void Table_RowEnter(object sender, DataGridViewCellEventArgs e)
		{

		}

		void DataSelect()
		{
			entries = Query.SelectEntries();
			// AddCopies(0, n) needs a row at index 0 to copy; after Clear the only row is the
			// new-row placeholder, which exists only while AllowUserToAddRows is true. Turning it
			// off again removes the placeholder and leaves entries.Count rows.
			Table.AllowUserToAddRows = true;
			Table.Rows.Clear();
			Table.Rows.AddCopies(0, entries.Count);
			Table.AllowUserToAddRows = false;
			// A single entry with an empty name is treated as no data: the grid is disabled and
			// its cells stay blank.
			if (entries.Count == 1 && string.IsNullOrEmpty(entries[0].Name)) Table.Enabled = false; else Table.Enabled = true;
			// The per-context check box is hidden when the query has no specific context.
			if (Query.Context == Nls.Context.UnknownContext) ColumnTranslationType.Visible = false;
			else ColumnTranslationType.Visible = true;
		}

		private void OnCellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
		{
			if (e.RowIndex >= entries.Count) return;
			Nls.Entry entry = entries[e.RowIndex];
			if (string.IsNullOrEmpty(entry.Name)) return;
			switch ((ColumnIndex)e.ColumnIndex) {
				// A time not above DateTime.MinValue leaves the cell empty; otherwise 5 March
				// 14:07 shows as 05-03 14:07.
				case ColumnIndex.AccessTime:  var time = entry.AccessTime(Query.Context); if (time > DateTime.MinValue) e.Value = time.ToString("dd-MM HH:mm"); break;
				case ColumnIndex.Name:  e.Value = entry.Name; break;
				case ColumnIndex.Context: e.Value = entry.HasContextTranslations(Query.Context); break;
				case ColumnIndex.Translation:
					// Blue marks an entry whose translation exists but is not an operating one;
					// black covers operating translations and untranslated entries.
					if (entry.HasOperatingTranslation || !entry.HasTranslation()) Table[e.ColumnIndex,e.RowIndex].Style.ForeColor = Color.Black;
					else Table[e.ColumnIndex,e.RowIndex].Style.ForeColor = Color.Blue;
					e.Value = entry.GetTranslation(Query.Context);
					break;
			}
		}

		private void OnCellValuePushed(object sender, DataGridViewCellValueEventArgs e)
		{
			if (e.RowIndex < 0 || e.RowIndex >= entries.Count) return;
			Nls.Entry entry = entries[e.RowIndex];
			var cell = (ColumnIndex)e.ColumnIndex;
			switch (cell) {
				case ColumnIndex.AccessTime:  break;
				case ColumnIndex.Translation:
					// An edit goes to the query context only if the entry already has a
					// translation there; otherwise it changes the context-free translation. An
					// emptied cell passes null.
					if (entry.HasContextTranslations(Query.Context)) entry.ChangeOperatingTranslation(Query.Context, e.Value != null ? e.Value.ToString() : null);
					else entry.ChangeOperatingTranslation(Nls.Context.UnknownContext, e.Value != null ? e.Value.ToString() : null);
					break;
			}
			// Redraws the row so CellValueNeeded recomputes the colour and the check box.
			Table.InvalidateRow(e.RowIndex);
		}

		private void OnCellValueChanged(object sender, DataGridViewCellEventArgs e)
		{
			if (e.RowIndex < 0 || e.RowIndex >= entries.Count) return;
			Nls.Entry entry = entries[e.RowIndex];
			if (e.ColumnIndex == (int)ColumnIndex.Context) { 
				// видалення/відновлення контекстного перекладу

				if (entry.HasContextTranslations(Query.Context)) {
					entry.DeleteOperatingTranslation(Query.Context);
				} else {
					// Copies the translation shown for this context into a context translation; an
					// empty one is not copied.
					var translation = entry.GetTranslation(Query.Context);
					if (!string.IsNullOrEmpty(translation)) entry.ChangeOperatingTranslation(Query.Context, translation);
				}
				Table.InvalidateRow(e.RowIndex);
			}
		}

		private void Table_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
		{
		}

		private void NlsForm_Load(object sender, EventArgs e)
		{

		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Lays out the grid anchored on all sides, with the filters and buttons anchored to the
		/// bottom-left beneath it.
		/// </summary>
		private void InitializeComponent()
		{
			System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
			System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
			System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
			this.Table = new System.Windows.Forms.DataGridView();
			this.EntryAccessTime = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.EntryName = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.ColumnTranslationType = new System.Windows.Forms.DataGridViewCheckBoxColumn();
			this.EntryTranslation = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.TranslateConditionBox = new System.Windows.Forms.ComboBox();
			this.ContextConditionBox = new System.Windows.Forms.ComboBox();
			this.AccessConditionBox = new System.Windows.Forms.ComboBox();
			this.ContextConditionBoxName = new System.Windows.Forms.TextBox();
			this.TranslateConditionBoxName = new System.Windows.Forms.TextBox();
			this.AccessConditionBoxName = new System.Windows.Forms.TextBox();
			this.ClearStatisticButton = new System.Windows.Forms.Button();
            this.PublicateButton = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.Table)).BeginInit();
			this.SuspendLayout();
			// 
			// Table
			// 
            this.Table.AllowUserToAddRows = false;
            this.Table.AllowUserToDeleteRows = false;
            this.Table.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.Table.BackgroundColor = System.Drawing.Color.LightGray;
			this.Table.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.Table.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.Single;
			dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
			dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Control;
			dataGridViewCellStyle1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.WindowText;
			dataGridViewCellStyle1.Padding = new System.Windows.Forms.Padding(5);
			dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.Highlight;
			dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
			dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
			this.Table.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
			this.Table.ColumnHeadersHeight = 45;
			this.Table.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
			this.Table.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.EntryAccessTime,
            this.EntryName,
            this.ColumnTranslationType,
            this.EntryTranslation});
			dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
			dataGridViewCellStyle2.BackColor = System.Drawing.SystemColors.Window;
			dataGridViewCellStyle2.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			dataGridViewCellStyle2.ForeColor = System.Drawing.SystemColors.ControlText;
			dataGridViewCellStyle2.SelectionBackColor = System.Drawing.SystemColors.Highlight;
			dataGridViewCellStyle2.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
			dataGridViewCellStyle2.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
			this.Table.DefaultCellStyle = dataGridViewCellStyle2;
			this.Table.EditMode = System.Windows.Forms.DataGridViewEditMode.EditOnEnter;
			this.Table.Location = new System.Drawing.Point(1, 0);
			this.Table.Margin = new System.Windows.Forms.Padding(1);
			this.Table.Name = "Table";
			dataGridViewCellStyle3.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
			dataGridViewCellStyle3.BackColor = System.Drawing.SystemColors.Control;
			dataGridViewCellStyle3.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			dataGridViewCellStyle3.ForeColor = System.Drawing.SystemColors.WindowText;
			dataGridViewCellStyle3.SelectionBackColor = System.Drawing.SystemColors.Highlight;
			dataGridViewCellStyle3.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
			dataGridViewCellStyle3.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
			this.Table.RowHeadersDefaultCellStyle = dataGridViewCellStyle3;
			this.Table.RowHeadersWidth = 25;
			this.Table.RowTemplate.Height = 25;
			this.Table.RowTemplate.Resizable = System.Windows.Forms.DataGridViewTriState.False;
			this.Table.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.Table.Size = new System.Drawing.Size(1023, 432);
			this.Table.TabIndex = 2;
            this.Table.VirtualMode = true;
			// 
			// EntryAccessTime
			// 
			this.EntryAccessTime.HeaderText = "AccessTime";
			this.EntryAccessTime.Name = "EntryAccessTime";
			this.EntryAccessTime.ReadOnly = true;
			// 
			// EntryName
			// 
			this.EntryName.HeaderText = "Фраза";
			this.EntryName.Name = "EntryName";
			this.EntryName.ReadOnly = true;
			// 
			// ColumnTranslationType
			// 
			this.ColumnTranslationType.HeaderText = "TranslationType";
			this.ColumnTranslationType.Name = "ColumnTranslationType";
			this.ColumnTranslationType.ReadOnly = true;
			this.ColumnTranslationType.Resizable = System.Windows.Forms.DataGridViewTriState.True;
			this.ColumnTranslationType.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
			// 
			// EntryTranslation
			// 
			this.EntryTranslation.HeaderText = "EntryTransaltion";
			// The saved column width is keyed by this name, so it keeps its old spelling.
			this.EntryTranslation.Name = "EntryTransaltion";
			// 
			// TranslateConditionBox
			// 
            this.TranslateConditionBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Bottom)));
			this.TranslateConditionBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.TranslateConditionBox.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.TranslateConditionBox.FormattingEnabled = true;
			this.TranslateConditionBox.Location = new System.Drawing.Point(190, 449);
			this.TranslateConditionBox.Name = "TranslateConditionBox";
			this.TranslateConditionBox.Size = new System.Drawing.Size(172, 21);
			this.TranslateConditionBox.TabIndex = 9;
			this.TranslateConditionBox.TabStop = false;
			// 
			// ContextConditionBox
			// 
            this.ContextConditionBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Bottom)));
			this.ContextConditionBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.ContextConditionBox.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.ContextConditionBox.FormattingEnabled = true;
			this.ContextConditionBox.Location = new System.Drawing.Point(12, 449);
			this.ContextConditionBox.Name = "ContextConditionBox";
			this.ContextConditionBox.Size = new System.Drawing.Size(162, 21);
			this.ContextConditionBox.TabIndex = 10;
			this.ContextConditionBox.TabStop = false;
			// 
			// AccessConditionBox
			// 
			this.AccessConditionBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Bottom)));
			this.AccessConditionBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.AccessConditionBox.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.AccessConditionBox.FormattingEnabled = true;
			this.AccessConditionBox.Location = new System.Drawing.Point(377, 449);
			this.AccessConditionBox.Name = "AccessConditionBox";
			this.AccessConditionBox.Size = new System.Drawing.Size(168, 21);
			this.AccessConditionBox.TabIndex = 11;
			this.AccessConditionBox.TabStop = false;
			// 
			// ContextConditionBoxName
			// 
			this.ContextConditionBoxName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Bottom)));
			this.ContextConditionBoxName.BackColor = System.Drawing.Color.Silver;
			this.ContextConditionBoxName.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.ContextConditionBoxName.ForeColor = System.Drawing.Color.Black;
			this.ContextConditionBoxName.Location = new System.Drawing.Point(12, 433);
			this.ContextConditionBoxName.Margin = new System.Windows.Forms.Padding(0);
			this.ContextConditionBoxName.Name = "ContextConditionBoxName";
			this.ContextConditionBoxName.ReadOnly = true;
			this.ContextConditionBoxName.Size = new System.Drawing.Size(162, 13);
			this.ContextConditionBoxName.TabIndex = 12;
			this.ContextConditionBoxName.TabStop = false;
			// 
			// TranslateConditionBoxName
			// 
			this.TranslateConditionBoxName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Bottom)));
			this.TranslateConditionBoxName.BackColor = System.Drawing.Color.Silver;
			this.TranslateConditionBoxName.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.TranslateConditionBoxName.ForeColor = System.Drawing.Color.Black;
			this.TranslateConditionBoxName.Location = new System.Drawing.Point(190, 433);
			this.TranslateConditionBoxName.Margin = new System.Windows.Forms.Padding(0);
			this.TranslateConditionBoxName.Name = "TranslateConditionBoxName";
			this.TranslateConditionBoxName.ReadOnly = true;
			this.TranslateConditionBoxName.Size = new System.Drawing.Size(162, 13);
			this.TranslateConditionBoxName.TabIndex = 13;
			this.TranslateConditionBoxName.TabStop = false;
			// 
			// AccessConditionBoxName
			// 
			this.AccessConditionBoxName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Bottom)));
			this.AccessConditionBoxName.BackColor = System.Drawing.Color.Silver;
			this.AccessConditionBoxName.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.AccessConditionBoxName.ForeColor = System.Drawing.Color.Black;
			this.AccessConditionBoxName.Location = new System.Drawing.Point(377, 433);
			this.AccessConditionBoxName.Margin = new System.Windows.Forms.Padding(0);
			this.AccessConditionBoxName.Name = "AccessConditionBoxName";
			this.AccessConditionBoxName.ReadOnly = true;
			this.AccessConditionBoxName.Size = new System.Drawing.Size(162, 13);
			this.AccessConditionBoxName.TabIndex = 14;
			this.AccessConditionBoxName.TabStop = false;
			// 
			// ClearStatisticButton
			// 
            this.ClearStatisticButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Bottom)));
			this.ClearStatisticButton.Location = new System.Drawing.Point(563, 449);
			this.ClearStatisticButton.Name = "ClearStatisticButton";
			this.ClearStatisticButton.Size = new System.Drawing.Size(150, 23);
			this.ClearStatisticButton.TabIndex = 15;
			this.ClearStatisticButton.TabStop = false;
			this.ClearStatisticButton.UseVisualStyleBackColor = true;
			// 
			// PublicateButton
			// 
            this.PublicateButton.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Bottom)));
			this.PublicateButton.AutoEllipsis = true;
			this.PublicateButton.Location = new System.Drawing.Point(719, 447);
			this.PublicateButton.Name = "PublicateButton";
			this.PublicateButton.Size = new System.Drawing.Size(150, 23);
			this.PublicateButton.TabIndex = 16;
			this.PublicateButton.TabStop = false;
			this.PublicateButton.UseVisualStyleBackColor = true;
			// 
			// NlsForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.Silver;
			this.ClientSize = new System.Drawing.Size(1024, 482);
			this.Controls.Add(this.PublicateButton);
			this.Controls.Add(this.ClearStatisticButton);
			this.Controls.Add(this.AccessConditionBoxName);
			this.Controls.Add(this.TranslateConditionBoxName);
			this.Controls.Add(this.ContextConditionBoxName);
			this.Controls.Add(this.AccessConditionBox);
			this.Controls.Add(this.ContextConditionBox);
			this.Controls.Add(this.TranslateConditionBox);
			this.Controls.Add(this.Table);
			this.Name = "NlsForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "NlsForm";
			this.Load += new System.EventHandler(this.NlsForm_Load);
			((System.ComponentModel.ISupportInitialize)(this.Table)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		private System.Windows.Forms.DataGridView Table;
		private System.Windows.Forms.ComboBox TranslateConditionBox;
		private System.Windows.Forms.ComboBox ContextConditionBox;
		private System.Windows.Forms.ComboBox AccessConditionBox;
		private System.Windows.Forms.TextBox ContextConditionBoxName;
		private System.Windows.Forms.TextBox TranslateConditionBoxName;
		private System.Windows.Forms.TextBox AccessConditionBoxName;
		private System.Windows.Forms.Button ClearStatisticButton;
		private System.Windows.Forms.DataGridViewTextBoxColumn EntryAccessTime;
		private System.Windows.Forms.DataGridViewTextBoxColumn EntryName;
		/// <summary>
		/// Check-box column behind ColumnIndex.Context; DataSelect shows or hides it.
		/// </summary>
		private System.Windows.Forms.DataGridViewCheckBoxColumn ColumnTranslationType;
		private System.Windows.Forms.DataGridViewTextBoxColumn EntryTranslation;
		private System.Windows.Forms.Button PublicateButton;
	}
}
