/*
 * Inserts one detached element into .tcui text and returns the re-serialized text; it also lists
 * the named containers a caller can target. TryAppendElement parses the text and picks a Grid or
 * Canvas by name or in document order. It seeds a name set from every existing Name and renames
 * the new element and its descendants against that set. It then places the element by Canvas
 * offsets or in a new Grid row, adds it and serializes. Child lookups go through TcuiModel, so
 * dotted property elements are not counted as children.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace MideVioronics.TinyCLR.VisualStudio.UI.Designer.Preview;

// Insert a single element into the named (or first) Grid/Canvas.
internal static class TcuiDocumentInserter
{
    private static readonly HashSet<string> s_containerTypes = new(StringComparer.Ordinal)
    {
        "Grid",
        "Canvas"
    };

    // Returns true if insertion succeeded; false sets `error`.
    //   documentText - full .tcui text.
    //   element      - detached XElement to insert; its Name and
    //                  descendant names are made unique.
    //   targetContainerName - container Name="..." value, or empty
    //                       string / null for the first Grid/Canvas.
    //   dropX / dropY - optional override for the Canvas-Left/Top,
    //                 or null for the (8+16*count) cascade offset.
    public static bool TryAppendElement(
        string documentText,
        XElement element,
        string targetContainerName,
        int? dropX,
        int? dropY,
        out string newText,
        out string error)
    {
        error = null;
        newText = null;
        try
        {
            // A fresh tree is parsed on each call, so the returned text, not any tree the caller
            // holds, carries the insertion. Malformed text throws into the catch below.
            XElement root = XElement.Parse(documentText);
            // Lookup by name uses the trimmed name. A whitespace-only name counts as no name and
            // selects the first Grid or Canvas in DescendantsAndSelf order, which can be the root
            // itself.
            XElement container = string.IsNullOrWhiteSpace(targetContainerName)
                ? FindFirstContainer(root)
                : FindContainerByName(root, targetContainerName.Trim());
            if (container is null)
            {
                error = string.IsNullOrWhiteSpace(targetContainerName)
                    ? "No Grid or Canvas found. Use a Grid or Canvas as the window root (or nested) child."
                    : $"No Grid or Canvas named \"{targetContainerName}\" was found.";
                return false;
            }

            // Pre-populate the known-name set with the document's
            // existing non-empty names.
            HashSet<string> known = CollectNames(root);

            // The element's own name is settled before its descendants, so they are checked
            // against it too. Every accepted name joins known, so a later node in the walk cannot
            // take it.
            EnsureUniqueName(element, known);
            UniquifyDescendantNames(element, known);

            // count is taken before the add, so it is the number of existing non-property
            // children; with 2 children the cascade offset is 8 + 16*2 = 40.
            int count = TcuiModel.ChildElements(container).Count();
            if (string.Equals(TcuiModel.TypeOf(container), "Canvas", StringComparison.Ordinal))
            {
                // Math.Max clamps negative drop coordinates to 0. A null coordinate falls back to
                // the cascade offset separately for each axis.
                TcuiModel.SetAttrInt(element, "Canvas.Left", Math.Max(0, dropX ?? DefaultDropOffset(count)));
                TcuiModel.SetAttrInt(element, "Canvas.Top", Math.Max(0, dropY ?? DefaultDropOffset(count)));
            }
            else
            {
                (int r, int c) = NextGridCell(container);
                TcuiModel.SetAttrInt(element, "Grid.Row", r);
                TcuiModel.SetAttrInt(element, "Grid.Column", c);
            }

            container.Add(element);
            newText = root.ToString();
            return true;
        }
        catch (Exception ex)
        {
            // Any exception, parse errors included, becomes a false return carrying its message,
            // and newText stays null.
            error = ex.Message;
            return false;
        }
    }

    // Sorted list of unique Name="..." values on Grid +
    // Canvas containers in the document.
    public static IReadOnlyList<string> EnumerateNamedContainers(string documentText)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            XElement root = XElement.Parse(documentText);
            foreach (XElement e in root.DescendantsAndSelf())
            {
                string t = TcuiModel.TypeOf(e) ?? "";
                if (!s_containerTypes.Contains(t))
                {
                    continue;
                }

                string n = TcuiModel.NameOf(e);
                if (!string.IsNullOrEmpty(n))
                {
                    set.Add(n);
                }
            }
        }
        catch
        {
            // An unparsable document yields the names collected so far.
        }

        // Ordinal ordering is case-sensitive, so names starting with an uppercase letter sort
        // before lowercase ones.
        return set.OrderBy(s => s, StringComparer.Ordinal).ToList();
    }

    private static XElement FindContainerByName(XElement root, string name)
    {
        // Returns the first Grid or Canvas in document order whose Name matches exactly (ordinal,
        // case-sensitive), or null.
        return root.DescendantsAndSelf().FirstOrDefault(e =>
            s_containerTypes.Contains(TcuiModel.TypeOf(e) ?? "")
            && string.Equals(TcuiModel.NameOf(e), name, StringComparison.Ordinal));
    }

    private static XElement FindFirstContainer(XElement root)
    {
        return root.DescendantsAndSelf().FirstOrDefault(e =>
            s_containerTypes.Contains(TcuiModel.TypeOf(e) ?? ""));
    }

    /// <summary>
    /// Gathers Name values from every element in the tree, not just containers, so the uniqueness
    /// check covers the whole document.
    /// </summary>
    private static HashSet<string> CollectNames(XElement root)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (XElement e in root.DescendantsAndSelf())
        {
            string n = TcuiModel.NameOf(e);
            if (!string.IsNullOrEmpty(n))
            {
                set.Add(n);
            }
        }
        return set;
    }

    private static void EnsureUniqueName(XElement element, HashSet<string> used)
    {
        string n = TcuiModel.NameOf(element);
        if (string.IsNullOrEmpty(n))
        {
            // An unnamed element is named after its type, so a Button becomes Button, or Button2,
            // Button3 and so on if that name is taken.
            n = TcuiModel.TypeOf(element) ?? "Element";
        }

        if (!used.Contains(n))
        {
            TcuiModel.SetName(element, n);
            used.Add(n);
            return;
        }

        // Suffixes start at 2. If Label and Label2 are both taken, the loop rejects Label2 and
        // picks Label3.
        for (int i = 2; i < 10000; i++)
        {
            string candidate = n + i.ToString(CultureInfo.InvariantCulture);
            if (!used.Contains(candidate))
            {
                TcuiModel.SetName(element, candidate);
                used.Add(candidate);
                return;
            }
        }

        // After all 9998 numeric suffixes are taken, the name gets the first six hex characters of
        // a new GUID instead.
        TcuiModel.SetName(element, $"{n}{Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture).Substring(0, 6)}");
    }

    private static void UniquifyDescendantNames(XElement element, HashSet<string> used)
    {
        foreach (XElement child in TcuiModel.ChildElements(element))
        {
            UniquifyNode(child, used);
        }
    }

    /// <summary>
    /// Unnamed descendants stay unnamed, unlike the inserted element itself. The recursion visits
    /// non-property children only.
    /// </summary>
    private static void UniquifyNode(XElement node, HashSet<string> used)
    {
        string n = TcuiModel.NameOf(node);
        if (!string.IsNullOrEmpty(n))
        {
            // A descendant name that is already taken gets a numeric suffix.
            if (used.Contains(n))
            {
                // Uses the same suffix scheme as EnsureUniqueName, with a larger search bound and
                // no GUID fallback.
                for (int i = 2; i < 100000; i++)
                {
                    string candidate = n + i.ToString(CultureInfo.InvariantCulture);
                    if (!used.Contains(candidate))
                    {
                        TcuiModel.SetName(node, candidate);
                        used.Add(candidate);
                        break;
                    }
                }
            }
            else
            {
                used.Add(n);
            }
        }

        UniquifyDescendantNames(node, used);
    }

    private static (int Row, int Col) NextGridCell(XElement container)
    {
        int maxRow = -1;
        foreach (XElement e in TcuiModel.ChildElements(container))
        {
            // A child without a parsable Grid.Row counts as row 0.
            int row = TcuiModel.IntOrNull(e, "Grid.Row") ?? 0;
            if (row > maxRow)
            {
                maxRow = row;
            }
        }

        // An empty Grid leaves maxRow at -1, so the first element lands in row 0; children in rows
        // 0 and 3 give row 4.
        return (maxRow + 1, 0);
    }

    private static int DefaultDropOffset(int siblingCount)
    {
        // Canvas children placed at (Left, Top) — caller can override
        // via dropX/dropY; if neither present, keep the cascade
        // pattern.
        return 8 + 16 * siblingCount;
    }
}
