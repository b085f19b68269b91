/*
 * Opens an about window whose version label gets the given version appended to its markup text.
 */
namespace MideVioronics.TinyCLR.Config {
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : System.Windows.Window {
        public AboutWindow(string version) {
            this.InitializeComponent();

            // A null Content concatenates as empty, leaving just " v" and the version.
            this.VersionLabel.Content = this.VersionLabel.Content?.ToString() + " v" + version;
        }
    }
}
