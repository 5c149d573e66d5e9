/*
 * Shows a small modal Windows Forms dialog with a label, a text box and an OK button, and returns
 * the typed text.
 */
using System.Windows.Forms;

namespace VNConfigUtils
{
    public static class PromptDialog
    {
        public static string ShowDialog(string text, string caption)
        {
            Form prompt = new Form()
            {
                Width = 500,
                Height = 150,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                Text = caption,
                StartPosition = FormStartPosition.CenterScreen
            };
            Label textLabel = new Label() { Left = 50, Top = 20, Text = text };
            TextBox textBox = new TextBox() { Left = 50, Top = 50, Width = 400 };
            // Setting DialogResult on the button already closes a modal form when it is clicked,
            // and the handler below closes it as well.
            Button confirmation = new Button() { Text = "Ok", Left = 350, Width = 100, Top = 70, DialogResult = DialogResult.OK };
            confirmation.Click += (sender, e) => { prompt.Close(); };
            prompt.Controls.Add(textBox);
            prompt.Controls.Add(confirmation);
            prompt.Controls.Add(textLabel);
            // Makes Enter act as clicking OK.
            prompt.AcceptButton = confirmation;

            // Closing the dialog any way other than OK, such as with the title-bar X, returns an
            // empty string. The using block disposes the form after ShowDialog returns.
            using (prompt) return prompt.ShowDialog() == DialogResult.OK ? textBox.Text : "";
        }
    }
}
