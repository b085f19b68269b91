/*
 * Command set GUID and ID that together identify the Show Preview menu command.
 */
using System;

namespace MideVioronics.TinyCLR.VisualStudio.UI.Designer
{
    internal static class TinyClrUiDesignerCommands
    {
        public static readonly Guid CommandSetGuid = new Guid("4D5E6F70-1829-4A1B-9C2D-3E4F5A6B7081");
        public const int ShowPreviewCommandId = 256;
    }
}
