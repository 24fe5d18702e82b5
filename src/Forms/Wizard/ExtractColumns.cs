/*
 * Two grid controls that the Extract wizard fills and reads back. GeneratedExtractColumns holds
 * one editable name per row. ExtractColumns holds one row per column to extract: a name, a
 * read-only selector name, a preview button and a gatherer choice. Each ExtractColumns row keeps
 * its NamedKind in the row's Tag. Only the Columns setter sets that Tag, so rows must be filled
 * through it before the preview button or the Columns getter can work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CefSharpScraper.Project;
using CefSharpScraper.TextManipulation;
using Utilities;

namespace CefSharpScraper.Forms.Wizard
{
    /// <summary>The names of the selectors made from a detected list, one row each, which the user can change.</summary>
    public class GeneratedExtractColumns : UserControl
    {
        /// <summary>
        /// Rows can't be added or deleted here, so the row count always equals the number of names
        /// last set, which the wizard relies on when it pairs names with detected fields.
        /// </summary>
        private readonly WizardGridView dataGridView = new WizardGridView { Name = "dataGridView", Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false };

        public GeneratedExtractColumns()
        {
            dataGridView.Columns.Add(new DataGridViewTextBoxColumn { Name = "selectorNameColumn", HeaderText = "Selector Name", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            Controls.Add(dataGridView);
        }

        public IReadOnlyList<string> Names
        {
            // An empty cell reads as "", and names come back in row order, the order in which they
            // were set.
            get => dataGridView.Rows.Cast<DataGridViewRow>().Select(row => row.Cells[0].Value?.ToString().Trim() ?? "").ToList();
            set
            {
                // The old rows are cleared first, so each assignment replaces the list rather than
                // appending to it.
                dataGridView.Rows.Clear();
                foreach (var name in value) dataGridView.Rows.Add(name);
            }
        }
    }

    /// <summary>
    /// The columns to extract, one row each: the column's name, the selector whose elements it is
    /// gathered from (which can be previewed in the browser) and the gatherer or text gatherer.
    /// </summary>
    public class ExtractColumns : UserControl
    {
        /// <summary>
        /// With no new-row placeholder, every row comes from the Columns setter and has a NamedKind
        /// in its Tag, which the preview handler and the getter cast.
        /// </summary>
        private readonly WizardGridView dataGridView = new WizardGridView { Name = "dataGridView", Dock = DockStyle.Fill, AllowUserToAddRows = false, RowHeadersVisible = false };
        /// <summary>
        /// ValueType object lets a cell hold the Gatherer or TextGatherer object itself rather than
        /// only its display text.
        /// </summary>
        private readonly DataGridViewComboBoxColumn gathererColumn = new DataGridViewComboBoxColumn { Name = "gathererColumn", HeaderText = "Gatherer", ValueType = typeof(object), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill };
        private readonly MainBrowser Browser;

        public ExtractColumns(MainBrowser browser, IEnumerable<object> gatherers)
        {
            Browser = browser;
            var previewSelectorColumn = new WizardButtonColumn { Name = "previewSelectorColumn", HeaderText = "", Text = "Preview", UseColumnTextForButtonValue = true, ToolTip = "Preview Selector in Browser", ToolTipManager = new WinForms.ToolTipManager(dataGridView), Width = 60 };
            previewSelectorColumn.Click += async (s, e) =>
            {
                try
                {
                    // The row's Tag is the NamedKind that the Columns setter stored; its Json is
                    // what the browser is asked to select.
                    await Browser.SelectKind(((NamedKind)dataGridView.Rows[e.RowIndex].Tag).Json, true);
                }
                catch (Exception ex)
                {
                    // Failures from the browser are shown as a message, so they don't escape the
                    // async event handler.
                    MessageBox.Show(ex.Message);
                }
            };
            // The items are the gatherer objects themselves; the combo box shows each one through
            // its ToString.
            gathererColumn.Items.AddRange(gatherers.ToArray());
            // A chosen item comes back as its text; the cell keeps the gatherer itself.
            dataGridView.CellValueChanged += (s, e) =>
            {
                // The text is matched against each item's ToString, and the first match wins; text
                // that matches no item leaves null, which the Columns getter rejects.
                if (e.ColumnIndex == gathererColumn.Index && dataGridView[e.ColumnIndex, e.RowIndex].Value is string text)
                    dataGridView[e.ColumnIndex, e.RowIndex].Value = gathererColumn.Items.Cast<object>().FirstOrDefault(g => g.ToString() == text);
            };
            // The order of the columns matters: the getter reads the name from Cells[0] and the
            // gatherer from Cells[3], and the setter adds values in this order.
            dataGridView.Columns.Add(new DataGridViewTextBoxColumn { Name = "columnNameColumn", HeaderText = "Column", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            dataGridView.Columns.Add(new DataGridViewTextBoxColumn { Name = "selectorColumn", HeaderText = "Selector", ReadOnly = true, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            dataGridView.Columns.Add(previewSelectorColumn);
            dataGridView.Columns.Add(gathererColumn);
            Controls.Add(dataGridView);
        }

        /// <summary>The rows as columns to extract; each row needs a gatherer.</summary>
        public IReadOnlyList<ExtractColumnInfo> Columns
        {
            // A Gatherer cell becomes the Unit side of the union and a TextGatherer cell the Error
            // side; an empty cell throws, so reading Columns fails until every row has a gatherer.
            get => dataGridView.Rows.Cast<DataGridViewRow>().Select(row => ExtractColumnInfo.Gatherer(row.Cells[0].Value?.ToString() ?? "", (NamedKind)row.Tag,
                row.Cells[3].Value is Gatherer gatherer ? Union.Unit<Gatherer, TextGatherer>(gatherer)
                : row.Cells[3].Value is TextGatherer text ? Union.Error<Gatherer, TextGatherer>(text)
                : throw new InvalidOperationException("Choose a gatherer for each column."), false)).ToList();
            set
            {
                dataGridView.Rows.Clear();
                foreach (var column in value)
                {
                    // Data.Value is read without a check, so each column given here must carry
                    // data.
                    var data = column.Data.Value;
                    // Rows.Add returns the new row's index; the null fills the preview button
                    // cell, which shows its fixed column text instead.
                    var row = dataGridView.Rows[dataGridView.Rows.Add(column.ColumnName, data.Selector.Name, null,
                        data.Gatherer.HasValue ? (object)data.Gatherer.Value : data.Gatherer.Error)];
                    // The Tag must be set here, because nothing else gives a row its selector.
                    row.Tag = data.Selector;
                }
            }
        }
    }
}
