/*
 * Shows a fixed-size dialog whose controls are loaded from static Telescope settings in the
 * constructor. They are written back only by the OK button's click handler, and Cancel closes
 * without writing anything. Each setting is laid out as a label and a control in one row, and the
 * ReadOnly setter disables all six controls at once.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;

namespace ASCOM.TitanTCS
{
    /// <summary>
    /// Setup dialog : edits Telescope's profile fields; OK keeps them.
    /// </summary>
    public class SetupDialogForm : Form
    {
        private FileLogger fl;
        private ComboBox comboNetwork = new ComboBox();
        private ComboBox comboPort = new ComboBox();
        private TextBox textIpAddr = new TextBox();
        private CheckBox checkReconnect = new CheckBox();
        private ComboBox comboLogType = new ComboBox();
        private CheckBox checkConsole = new CheckBox();

        public SetupDialogForm(FileLogger fl)
        {
            this.fl = fl;
            fl.WriteLine(LogType.DEBUG, "SetupDialogForm:SetupDialogForm()");

            Text = "TitanTCS Setup";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(300, 230);

            comboNetwork.DropDownStyle = ComboBoxStyle.DropDownList;
            comboNetwork.Items.AddRange(new object[] { "Serial", "Wi-Fi" });
            // Index 1 is Wi-Fi and index 0 is Serial; OK_Click reads the choice back with the same
            // mapping.
            comboNetwork.SelectedIndex = Telescope.isWifi ? 1 : 0;
            comboPort.Items.AddRange(SerialPort.GetPortNames());
            // The port box keeps its default editable style, so a saved port that is not among the
            // ports found now still shows as text and is kept on OK.
            comboPort.Text = Telescope.comPort;
            textIpAddr.Text = Telescope.ipAddr;
            checkReconnect.Checked = Telescope.comReconnect;
            comboLogType.DropDownStyle = ComboBoxStyle.DropDownList;
            // The items are the LogType values themselves, so SelectedItem can be set from a
            // LogType and cast straight back to one.
            foreach (LogType type in Enum.GetValues(typeof(LogType)))
                comboLogType.Items.Add(type);
            comboLogType.SelectedItem = Telescope.logType;
            checkConsole.Checked = Telescope.useConsole;

            AddRow(0, "Network Type", comboNetwork);
            AddRow(1, "COM Port", comboPort);
            AddRow(2, "IP Address", textIpAddr);
            AddRow(3, "Reconnect", checkReconnect);
            AddRow(4, "Log Type", comboLogType);
            AddRow(5, "Console", checkConsole);

            // Both buttons carry a DialogResult, so clicking either closes a modal dialog; OK runs
            // OK_Click first.
            var buttonOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(130, 195) };
            var buttonCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(215, 195) };
            buttonOK.Click += OK_Click;
            Controls.Add(buttonOK);
            Controls.Add(buttonCancel);
            AcceptButton = buttonOK;
            CancelButton = buttonCancel;
        }

        /// <summary>
        /// Rows are 30 pixels apart: row 2 puts its label at (10, 73) and the control at (110, 70),
        /// and row 5, the last, sits above the buttons at y 195.
        /// </summary>
        private void AddRow(int row, string label, Control control)
        {
            Controls.Add(new Label { Text = label, Location = new Point(10, 13 + row * 30), AutoSize = true });
            control.Location = new Point(110, 10 + row * 30);
            control.Width = 180;
            Controls.Add(control);
        }

        /// <summary>
        /// while connected, the settings are shown but can't be changed.
        /// </summary>
        public bool ReadOnly
        {
            set
            {
                foreach (Control control in new Control[] { comboNetwork, comboPort, textIpAddr, checkReconnect, comboLogType, checkConsole })
                    control.Enabled = !value;
            }
        }

        private void OK_Click(object sender, EventArgs e)
        {
            fl.WriteLine(LogType.DEBUG, "SetupDialogForm:OK_Click()");
            Telescope.isWifi = comboNetwork.SelectedIndex == 1;
            Telescope.comPort = comboPort.Text;
            Telescope.ipAddr = textIpAddr.Text;
            Telescope.comReconnect = checkReconnect.Checked;
            Telescope.logType = (LogType)comboLogType.SelectedItem;
            Telescope.useConsole = checkConsole.Checked;
        }
    }
}
