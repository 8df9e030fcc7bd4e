/*
 * Shows the stored proxy settings in the window's controls. On OK it writes the edited values back
 * to the application settings and saves them.
 */
using System.Windows;
using com.belrenex.diskspectra.Properties;

namespace com.belrenex.diskspectra
{
    /// <summary>
    /// Edits the proxy settings that FSUtil.ProxyServerAddress and BypassProxyOnLocal read for
    /// the web-service calls.
    /// </summary>
    public partial class WebProxy : Window
    {
        public WebProxy()
        {
            InitializeComponent();
            DefaultProxyCheck.IsChecked = Settings.Default.DefaultProxy;
            ProxyServerInput.Text = Settings.Default.ProxyServer;
            // The port is kept as a number in settings but edited here as text.
            ProxyPortInput.Text = Settings.Default.ProxyPort.ToString();
            BypassOnLocalCheck.IsChecked = Settings.Default.ProxyBypassOnLocal;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            int Port;
            // The window stays open until the port is a number.
            if (!int.TryParse(ProxyPortInput.Text.Trim(), out Port))
            {
                ProxyPortInput.Focus();
                return;
            }
            Settings.Default.DefaultProxy = DefaultProxyCheck.IsChecked == true;
            Settings.Default.ProxyServer = ProxyServerInput.Text.Trim();
            Settings.Default.ProxyPort = Port;
            Settings.Default.ProxyBypassOnLocal = BypassOnLocalCheck.IsChecked == true;
            // DialogResult is set only after Save returns, so a save that throws leaves the window
            // open with the edits in place.
            Settings.Default.Save();
            DialogResult = true;
        }
    }
}
