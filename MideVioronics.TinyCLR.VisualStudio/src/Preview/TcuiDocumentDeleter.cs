/*
 * Removes one element from a parsed .tcui tree in place. It refuses a null document or element,
 * the root itself, or an element that is already detached; each refusal returns false with a
 * message in error.
 */
using System.Xml.Linq;

namespace MideVioronics.TinyCLR.VisualStudio.UI.Designer.Preview;

// Delete an element by in-place removal from its parent's XML element list.
internal static class TcuiDocumentDeleter
{
    public static bool TryDeleteElement(XElement documentRoot, XElement target, out string error)
    {
        error = null;
        if (documentRoot is null)
        {
            error = "No document.";
            return false;
        }

        if (target is null)
        {
            error = "No element.";
            return false;
        }

        if (documentRoot == target)
        {
            error = "Cannot remove the .tcui screen root; delete only child elements or clear the file by hand.";
            return false;
        }

        // An element with no parent counts as not in the document. An element that has a parent is
        // removed from whatever parent it has.
        if (target.Parent is null)
        {
            error = "The element was not found in the document (internal reference mismatch). Try saving and reopen the preview.";
            return false;
        }

        target.Remove();
        return true;
    }
}
