/*
 * This dialog lists the wired devices the host returns so the user can pick the one paired with
 * this computer. With load true, the list is fetched asynchronously once the form is shown. With
 * load false, the caller fills it through ShowDevices. Choose hands the selected device to the
 * host's SelectDevice and closes with OK; Kapat closes without a result. Each device is wrapped in
 * Item, whose ToString supplies the list text.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using BrideTra.Core.Link;

namespace BrideTra.UI
{
    /// <summary>Bu şubedeki kablolu cihazlardan hangisinin bu bilgisayara eşlendiği seçilir.</summary>
    internal sealed class DeviceSelectForm : Form
    {
        private readonly AgentHost _host;
        private readonly ListBox _list;
        private readonly Label _message;

        public DeviceSelectForm(AgentHost host, bool load = true)
        {
            _host = host;
            Text = "Bu bilgisayarın cihazı";
            Ui.AutoSizeForm(this);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;

            var layout = Ui.Column(440, Ui.Px(18, 18, 18, 18));
            layout.Controls.Add(Ui.Label("ValsavanPos panelinde bu şube için tanımlı kablolu (GMP3) inPOS cihazları. Bu bilgisayara eşlenmiş olanı seçin.", color: Ui.Muted, width: 420));
            _list = new ListBox { Width = Ui.Px(420), Height = Ui.Px(150), Font = Ui.Base, IntegralHeight = false, HorizontalScrollbar = true, Margin = Ui.Px(0, 4, 0, 4) };
            layout.Controls.Add(_list);
            _message = Ui.Label(load ? "Cihazlar yükleniyor…" : string.Empty, color: Ui.Muted, width: 420);
            layout.Controls.Add(_message);
            layout.Controls.Add(Ui.Buttons(
                Ui.Button("Seç", (s, e) => Choose(), primary: true),
                Ui.Button("Kapat", (s, e) => Close())));
            Controls.Add(layout);

            // Loading starts on Shown so that the dialog is already visible with its "loading"
            // message while the request is awaited.
            if (load)
                Shown += async (s, e) => await LoadAsync();
        }

        internal void ShowDevices(System.Collections.Generic.IEnumerable<WiredDevice> devices, string message)
        {
            _list.Items.Clear();
            foreach (var d in devices) _list.Items.Add(new Item(d));
            // Here the first entry is preselected, whereas LoadAsync preselects the device saved
            // in settings.
            if (_list.Items.Count > 0) _list.SelectedIndex = 0;
            _message.Text = message;
        }

        private async Task LoadAsync()
        {
            try
            {
                var devices = await _host.DevicesAsync();
                _list.Items.Clear();
                foreach (var d in devices) _list.Items.Add(new Item(d));
                // The device whose serial matches the saved DeviceSerial is preselected; if none
                // matches, nothing is selected and Choose asks the user to pick one.
                int current = devices.FindIndex(d => d.Serial == _host.Settings.DeviceSerial);
                if (current >= 0) _list.SelectedIndex = current;
                // An empty list shows setup instructions for the panel instead of a blank message.
                _message.Text = devices.Count == 0
                    ? "Panelde bu şubeye tanımlı kablolu inPOS cihazı yok. ValsavanPos panelinde (POS Entegrasyonu → inPOS) cihazın sicil no'sunu, bağlantı tipini Kablolu (GMP3) ve kasa bilgisayarının IP + port'unu girin."
                    : string.Empty;
            }
            catch (ApiException ex)
            {
                // A 404 is read as the server lacking wired-device support; other API errors show
                // their own message.
                _message.Text = ex.Status == 404 ? "ValsavanPos sunucusunda kablolu ÖKC desteği bulunamadı." : ex.Message;
            }
        }

        private void Choose()
        {
            // Pressing Seç with nothing selected only shows a prompt and keeps the dialog open.
            if (!(_list.SelectedItem is Item item))
            {
                _message.Text = "Bir cihaz seçin.";
                return;
            }
            _host.SelectDevice(item.Device);
            // Setting DialogResult to OK lets a caller of ShowDialog tell a real selection apart
            // from Kapat.
            DialogResult = DialogResult.OK;
            Close();
        }

        private sealed class Item
        {
            public Item(WiredDevice device) { Device = device; }
            public WiredDevice Device { get; }
            /// <summary>
            /// The text has the form "serial  name  —  kasa PC'si ip:port". The note about another
            /// machine's IP is added only when the IP is non-empty and the host's IsLocalAddress
            /// does not recognise it, so an empty IP never gets the note.
            /// </summary>
            public override string ToString()
                => $"{Device.Serial}  {Device.Name}  —  kasa PC'si {Device.Ip}:{Device.Port}"
                   + (Device.Ip.Length > 0 && !AgentHost.IsLocalAddress(Device.Ip) ? "  (bu bilgisayarın IP'si değil)" : string.Empty);
        }
    }
}
