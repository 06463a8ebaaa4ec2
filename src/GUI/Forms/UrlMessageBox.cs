/*
 * Builds a fixed-size dialog entirely in code. It has a prompt, a read-only text box that holds
 * the address so the user can select and copy it, and an OK button.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TordaVel.GUI.Forms
{
    /// <summary>
    /// Shows an address that could not be opened in a browser, selectable so it can be copied.
    /// </summary>
    public class UrlMessageBox : Form
    {
        public UrlMessageBox(string url)
        {
            Text = "Driver Whiz";
            ClientSize = new Size(480, 110);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            Controls.Add(new Label { Text = "Please open this address in your browser:", Location = new Point(12, 10), AutoSize = true });
            Controls.Add(new TextBox { Name = "url", Text = url, ReadOnly = true, Location = new Point(12, 35), Width = 456 });
            // The button closes the form in its click handler. Because it is also the AcceptButton
            // and carries DialogResult.OK, pressing Enter ends a ShowDialog call with OK.
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(393, 72) };
            ok.Click += (sender, e) => Close();
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }
}
