/*
 * Reads and writes .tcui attributes and children on XElement nodes, so callers share one parsing
 * and formatting convention. Readers tolerate a null element or a missing attribute by returning
 * null, a fallback or an empty sequence. Numbers are parsed and written with the invariant
 * culture. SetName and SetAttr treat a null or empty value as removal, and every setter needs a
 * non-null element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace MideVioronics.TinyCLR.VisualStudio.UI.Designer.Preview;

// XElement helpers for .tcui documents. Dotted local names are
// property element nodes, not child elements.
internal static class TcuiModel
{
    /// <summary>
    /// Only the local name is checked, so the namespace does not matter; Grid.Row and
    /// Button.Content both count as dotted.
    /// </summary>
    public static bool IsDotted(XName n) => n.LocalName.Contains(".");

    public static string TypeOf(XElement el) => el?.Name.LocalName;

    public static string NameOf(XElement el) => el?.Attribute("Name")?.Value;

    public static void SetName(XElement el, string name)
    {
        string v = string.IsNullOrEmpty(name) ? null : name;
        el.SetAttributeValue("Name", v);
    }

    public static IEnumerable<XElement> ChildElements(XElement el)
    {
        if (el is null)
        {
            return Enumerable.Empty<XElement>();
        }

        return el.Elements().Where(e => !IsDotted(e.Name)); // Dotted elements are property elements, not children.
    }

    public static XElement FirstChildElement(XElement el)
    {
        if (el is null)
        {
            return null;
        }

        return el.Elements().FirstOrDefault(e => !IsDotted(e.Name));
    }

    /// <summary>
    /// Unlike ChildElements, this matches any child by exact local name, dotted or not, and the
    /// first match wins.
    /// </summary>
    public static XElement PropertyElement(XElement el, string localName)
    {
        if (el is null)
        {
            return null;
        }

        return el.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
    }

    public static string Attr(XElement el, string name) => el?.Attribute(name)?.Value;

    public static bool HasAttr(XElement el, string name) => el?.Attribute(name) is not null;

    /// <summary>
    /// Surrounding whitespace is trimmed and a leading sign is allowed, so " 12 " gives 12 while
    /// "1.5" fails. On a missing or unparsable value, value is 0 and the result is false.
    /// </summary>
    public static bool TryInt(XElement el, string name, out int value)
    {
        value = 0;
        string s = el?.Attribute(name)?.Value;
        return s is not null
            && int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    public static int IntOr(XElement el, string name, int fallback)
    {
        return TryInt(el, name, out int v) ? v : fallback;
    }

    public static int? IntOrNull(XElement el, string name)
    {
        return TryInt(el, name, out int v) ? v : (int?)null;
    }

    /// <summary>
    /// Accepts a decimal point and an exponent in invariant form, such as "1.5" or "2e3"; "1,5"
    /// gives null.
    /// </summary>
    public static double? DoubleOrNull(XElement el, string name)
    {
        string s = el?.Attribute(name)?.Value;
        return s is not null
            && double.TryParse(
                s.Trim(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double v)
                ? v
                : (double?)null;
    }

    // Case-insensitive "true" / "false"; anything else yields null.
    public static bool? BoolOrNull(XElement el, string name)
    {
        string s = el?.Attribute(name)?.Value?.Trim();
        if (string.Equals(s, "true", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(s, "false", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return null;
    }

    // Properties stored as plain attributes except the special Name attribute
    // and attached attributes (Canvas.Left / Grid.Row style locals that
    // contain a `.`).
    public static IEnumerable<XAttribute> PropertyAttributes(XElement el)
    {
        if (el is null)
        {
            return Enumerable.Empty<XAttribute>();
        }

        return el.Attributes().Where(a => a.Name.LocalName != "Name" && !IsDotted(a.Name));
    }

    /// <summary>
    /// A null or empty value removes the attribute, because SetAttributeValue removes it when given
    /// null.
    /// </summary>
    public static void SetAttr(XElement el, string name, string value)
    {
        string v = string.IsNullOrEmpty(value) ? null : value;
        el.SetAttributeValue(name, v);
    }

    /// <summary>
    /// Always writes the attribute in invariant digits, so -3 becomes "-3".
    /// </summary>
    public static void SetAttrInt(XElement el, string name, int value)
    {
        el.SetAttributeValue(name, value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Writes lowercase true or false, which BoolOrNull reads back.
    /// </summary>
    public static void SetAttrBool(XElement el, string name, bool value)
    {
        el.SetAttributeValue(name, value ? "true" : "false");
    }

    public static void RemoveAttr(XElement el, string name)
    {
        // Passing null to SetAttributeValue deletes the attribute, and a missing attribute is left
        // as is.
        el.SetAttributeValue(name, null);
    }
}
