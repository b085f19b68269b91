/*
 * Hosts the TinyCLR UI Designer preview as a Visual Studio tool window pane whose content is a
 * TcuiPreviewHostControl given this pane.
 */
using System;
using System.Runtime.InteropServices;
using MideVioronics.TinyCLR.VisualStudio.UI.Designer.Preview;
using Microsoft.VisualStudio.Shell;

namespace MideVioronics.TinyCLR.VisualStudio.UI.Designer
{
    /// <summary>
    /// This fixed GUID identifies the tool window type to the shell.
    /// </summary>
    [Guid("C3D4E5F6-A708-4B91-C2D3-E4F506172839")]
    public sealed class TcuiPreviewToolWindow : ToolWindowPane
    {
        public TcuiPreviewToolWindow()
            : base(null)
        {
            this.Caption = "TinyCLR UI Designer";
            this.Content = new TcuiPreviewHostControl(this);
        }
    }
}
