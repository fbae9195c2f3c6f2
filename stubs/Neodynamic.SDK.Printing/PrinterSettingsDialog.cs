// Stand-in for the printing SDK's printer settings dialog (namespace Neodynamic.SDK.Printing), in its plainest working form:
// a person sets the printer name, copies, orientation, replicates, commands optimisation, margins and duplex, then OK or Cancel.
using System.Windows.Forms;

namespace Neodynamic.SDK.Printing
{
    public class PrinterSettingsDialog : Form
    {
        private TextBox printerName = new TextBox { Width = 200 };
        private NumericUpDown copies = new NumericUpDown { Minimum = 1, Maximum = 9999 };
        private ComboBox orientation = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private NumericUpDown replicates = new NumericUpDown { Minimum = 1, Maximum = 9999 };
        private CheckBox commandsOptimization = new CheckBox();
        private NumericUpDown marginLeft = new NumericUpDown { DecimalPlaces = 2, Maximum = 1000 };
        private NumericUpDown marginTop = new NumericUpDown { DecimalPlaces = 2, Maximum = 1000 };
        private CheckBox duplex = new CheckBox();

        public PrinterSettingsDialog()
        {
            Text = "Printer Settings";
            orientation.Items.AddRange(new object[] { PrintOrientation.Portrait, PrintOrientation.Landscape });
            orientation.SelectedIndex = 0;

            TableLayoutPanel table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };
            string[] names = { "Printer", "Copies", "Orientation", "Replicates", "Commands optimization", "Margin left", "Margin top", "Duplex" };
            Control[] fields = { printerName, copies, orientation, replicates, commandsOptimization, marginLeft, marginTop, duplex };
            for (int i = 0; i < fields.Length; i++)
            {
                table.Controls.Add(new Label { Text = names[i], AutoSize = true, Anchor = AnchorStyles.Left });
                table.Controls.Add(fields[i]);
            }
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            table.Controls.Add(ok);
            table.Controls.Add(cancel);
            Controls.Add(table);

            AcceptButton = ok;
            CancelButton = cancel;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
        }

        public PrinterSettings PrinterSettings
        {
            get { return new PrinterSettings { PrinterName = printerName.Text }; }
        }

        public int Copies { get { return (int)copies.Value; } }

        public PrintOrientation PrintOrientation { get { return (PrintOrientation)orientation.SelectedItem; } }

        public int Replicates { get { return (int)replicates.Value; } }

        public bool CommandsOptimizationEnabled { get { return commandsOptimization.Checked; } }

        public double MarginLeft { get { return (double)marginLeft.Value; } }

        public double MarginTop { get { return (double)marginTop.Value; } }

        public bool Duplex { get { return duplex.Checked; } }
    }
}
