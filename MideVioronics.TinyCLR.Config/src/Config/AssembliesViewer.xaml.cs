/*
 * Sizes a window and its assembly and version columns through UiScale, once the markup is loaded.
 */
using System.Windows;

namespace MideVioronics.TinyCLR.Config {
    /// <summary>
    /// Interaction logic for AssembliesViewer.xaml
    /// </summary>
    public partial class AssembliesViewer : Window {
        public AssembliesViewer() {
            this.InitializeComponent();
            // Must follow InitializeComponent, which creates the columns set here.
            this.ApplyTextScale();
        }

        private void ApplyTextScale() {
            UiScale.ApplyWindowSize(this, 520, 320, 420, 240);

            this.AssemblyColumn.Width = UiScale.Length(340);
            this.VersionColumn.Width = UiScale.Length(120);
        }
    }
}
