/*
 * Builds a Windows Forms dialog in code that lists the slots of FilterWheel.CurrentFilterWheel,
 * with slot number and device filter name read-only and the user's name editable. OK copies the
 * edited names back into the wheel's items; Cancel closes without touching them. Home asks the
 * wheel to home and posts each progress report, and a final "Home done", to the UI thread with
 * BeginInvoke into the list box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ASCOM.FLI
{
    /// <summary>
    /// The setup dialog, built in code: the connected wheel's filters, whose names can be changed, and a
    /// Home button whose reports are listed below them.
    /// </summary>
    public class SetupDialogForm : Form
    {
        /// <summary>
        /// Read once at construction; with no current wheel the grid stays empty, Home is disabled,
        /// and OkClick's loop runs zero times.
        /// </summary>
        private readonly FilterWheel _wheel = FilterWheel.CurrentFilterWheel;
        private readonly DataGridView _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        private readonly ListBox _reports = new ListBox { Dock = DockStyle.Bottom, Height = 80 };

        public SetupDialogForm()
        {
            Text = "FLI Filter Wheel Setup";
            ClientSize = new Size(420, 360);
            var ok = new Button { Text = "OK" };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var home = new Button { Text = "Home", Enabled = _wheel != null };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.AddRange(new Control[] { cancel, ok, home });
            // OK has no DialogResult of its own, so both Enter and a click go through OkClick,
            // which saves the names before closing the dialog.
            AcceptButton = ok;
            CancelButton = cancel;

            _grid.Columns.Add("Slot", "Slot");
            _grid.Columns.Add("Filter", "Filter");
            _grid.Columns.Add("Name", "Name");
            _grid.Columns[0].ReadOnly = true;
            _grid.Columns[1].ReadOnly = true;
            if (_wheel == null)
            {
                _reports.Items.Add("No filter wheel is connected.");
            }
            else
            {
                for (var i = 0; i < _wheel.WheelNames.Count; i++)
                {
                    _grid.Rows.Add(i, _wheel.WheelNames[i].Name, _wheel.WheelNames[i].AltName);
                }
            }
            Controls.AddRange(new Control[] { _grid, _reports, buttons });

            ok.Click += OkClick;
            home.Click += (sender, e) => _wheel.Home(Report, () => Report("Home done"));
        }

        private void Report(string text)
        {
            // Reports may arrive on another thread; BeginInvoke queues the add on the UI thread
            // without waiting for it.
            BeginInvoke((Action)(() => _reports.Items.Add(text)));
        }

        /// <summary>A blank name gives the slot its device name back.</summary>
        private void OkClick(object sender, EventArgs e)
        {
            // Commits a cell still being edited, so a name typed without leaving the cell is saved
            // too.
            _grid.EndEdit();
            for (var i = 0; i < _grid.Rows.Count; i++)
            {
                // Rows were added in WheelNames order, so row i belongs to item i.
                var item = _wheel.WheelNames[i];
                var name = Convert.ToString(_grid.Rows[i].Cells[2].Value);
                // Example: "  Rouge " is stored as "Rouge"; a blank or whitespace cell, or an
                // empty one whose null Value Convert.ToString turns into an empty string, resets
                // the name to the device's, e.g. "Red".
                item.AltName = string.IsNullOrWhiteSpace(name) ? item.Name : name.Trim();
            }
            DialogResult = DialogResult.OK;
        }
    }
}
