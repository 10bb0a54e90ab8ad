/*
 * A login dialog that sends the username and password to the host's LoginAsync. If the server
 * answers that a branch must be chosen, ShowBranches reveals the branch list and the user presses
 * the button again, and the second call carries the selected branch id. On success the dialog
 * closes with OK. Errors appear in the red message label. The button is disabled while a request
 * runs and re-enabled in finally.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using BrideTra.Core.Link;

namespace BrideTra.UI
{
    /// <summary>Kullanıcı adı ve şifreyle giriş; sunucu isterse şube seçtirir.</summary>
    internal sealed class LoginForm : Form
    {
        private readonly AgentHost _host;
        private readonly TextBox _user, _password;
        private readonly ComboBox _branch;
        private readonly Label _branchLabel, _message;
        private readonly Button _ok;

        public LoginForm(AgentHost host)
        {
            _host = host;
            Text = "ValsavanPos girişi";
            Ui.AutoSizeForm(this);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;

            var layout = Ui.Column(400, Ui.Px(18, 18, 18, 18));
            layout.Controls.Add(Ui.Label("Bu bilgisayarda fiş gönderecek ValsavanPos kullanıcısı. Kasa için ayrı bir kullanıcı önerilir.", color: Ui.Muted, width: 360));
            layout.Controls.Add(Ui.Label("Kullanıcı adı / e-posta"));
            // The username is prefilled from settings; the password always starts empty.
            _user = Ui.Text(host.Settings.Username, width: 360);
            layout.Controls.Add(_user);
            layout.Controls.Add(Ui.Label("Şifre"));
            _password = Ui.Text(string.Empty, password: true, width: 360);
            layout.Controls.Add(_password);
            _branchLabel = Ui.Label("Şube");
            // The branch list and its label stay hidden until the server asks for a branch.
            _branch = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(360), Font = Ui.Base, Visible = false, Margin = Ui.Px(0, 2, 8, 4) };
            _branchLabel.Visible = false;
            layout.Controls.Add(_branchLabel);
            layout.Controls.Add(_branch);
            _message = Ui.Label(string.Empty, color: Color.FromArgb(190, 40, 40), width: 360);
            layout.Controls.Add(_message);

            _ok = Ui.Button("Giriş yap", async (s, e) => await LoginAsync(), primary: true);
            layout.Controls.Add(Ui.Buttons(_ok, Ui.Button("Vazgeç", (s, e) => Close())));
            Controls.Add(layout);
            // AcceptButton lets Enter start the login.
            AcceptButton = _ok;
        }

        internal void ShowBranches(System.Collections.Generic.IEnumerable<BranchOption> branches, string message)
        {
            _branch.Items.Clear();
            // DisplayMember "Name" makes the combo show each BranchOption's Name property.
            _branch.Items.AddRange(branches.Cast<object>().ToArray());
            _branch.DisplayMember = "Name";
            if (_branch.Items.Count > 0) _branch.SelectedIndex = 0;
            _branch.Visible = _branchLabel.Visible = true;
            _message.Text = message;
        }

        private async Task LoginAsync()
        {
            // The username is trimmed before it is checked and sent, but the password is not, so
            // its spaces count.
            if (_user.Text.Trim().Length == 0 || _password.Text.Length == 0)
            {
                _message.Text = "Kullanıcı adı ve şifre gerekli.";
                return;
            }
            _ok.Enabled = false;
            _message.Text = "Giriş yapılıyor…";
            try
            {
                // The branch id is null on the first attempt and whenever the combo is hidden or
                // has no selection.
                string branch = _branch.Visible && _branch.SelectedItem is BranchOption b ? b.Id : null;
                var result = await _host.LoginAsync(_user.Text.Trim(), _password.Text, branch);
                if (result.RequiresBranchSelection)
                {
                    // Returning here keeps the dialog open so the user can pick a branch and
                    // submit again.
                    ShowBranches(result.Branches, "Şube seçip yeniden 'Giriş yap'a basın.");
                    return;
                }
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (ApiException ex)
            {
                // ApiException messages are shown as they are; other exceptions get a "Giriş
                // yapılamadı" prefix.
                _message.Text = ex.Message;
            }
            catch (Exception ex)
            {
                _message.Text = "Giriş yapılamadı: " + ex.Message;
            }
            finally
            {
                // finally re-enables the button on every path, including the branch-selection
                // return.
                _ok.Enabled = true;
            }
        }
    }
}
