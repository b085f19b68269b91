/*
 * Wraps a single XElement reference, exposed read-only through Element.
 */
using System.Xml.Linq;

namespace MideVioronics.TinyCLR.VisualStudio.UI.Designer.Preview;

public sealed class TcuiElementEditorTag
{
    public TcuiElementEditorTag(XElement element) => Element = element;

    public XElement Element { get; }
}
