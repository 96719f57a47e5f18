/*
 * Reads a game configuration XML document into an immutable record, returning null for blank,
 * malformed or non-Game input instead of throwing. Parse looks up elements and attributes by local
 * name only, so namespaces are ignored. The Child, Attr and Text helpers pass null through, so a
 * missing parent element yields null fields rather than errors. The derived IsContentPack and
 * IsStub flags read only the parsed fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace SybeTix.Services.StoreAccounts.Xbox;

public sealed record XboxGameConfig(
    string? Identity,
    string? StoreId,
    string? DefaultDisplayName,
    string? MainPackageDependency,
    IReadOnlyList<string> AllowedProducts,
    string? TitleId,
    string? LeadingComment,
    string? Square480x480Logo,
    string? Square150x150Logo,
    string? SplashScreenImage)
{
    public bool IsContentPack => !string.IsNullOrWhiteSpace(MainPackageDependency);

    /// <summary>
    /// A stub either has "Game Stub" in its display name, or has a leading comment mentioning
    /// "Pre-order stub" together with "Stub" in its display name; every match ignores case.
    /// </summary>
    public bool IsStub =>
        Contains(DefaultDisplayName, "Game Stub") ||
        (Contains(LeadingComment, "Pre-order stub") && Contains(DefaultDisplayName, "Stub"));

    private static bool Contains(string? text, string what)
        => text is not null && text.Contains(what, StringComparison.OrdinalIgnoreCase);

    public static XboxGameConfig? Parse(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
            return null;

        XDocument doc;
        try
        {
            doc = XDocument.Parse(xml, LoadOptions.None);
        }
        catch (XmlException)
        {
            return null;                                    // unparseable -> no config
        }

        XElement? game = doc.Root;
        // Only the root's local name is checked, so a Game root in any namespace is accepted.
        if (game is null || game.Name.LocalName != "Game")
            return null;

        // Only top-level document nodes are searched, so comments nested inside Game are not
        // picked up; the first comment before or after the root is used.
        var comment = doc.Nodes().OfType<XComment>().FirstOrDefault()?.Value?.Trim();

        var shell = Child(game, "ShellVisuals");
        var desktop = Child(game, "DesktopRegistration");

        // A missing AllowedProducts element yields an empty list rather than null, and entries
        // that are blank after trimming are dropped.
        var allowed = Child(game, "AllowedProducts")
                          ?.Elements().Where(e => e.Name.LocalName == "AllowedProduct")
                                      .Select(e => e.Value.Trim())
                                      .Where(v => v.Length > 0)
                                      .ToList()
                      ?? new List<string>();

        return new XboxGameConfig(
            Attr(Child(game, "Identity"), "Name"),
            NonZero(Text(Child(game, "StoreId"))),          // an all-zero StoreId counts as missing
            Attr(shell, "DefaultDisplayName"),
            Attr(Child(desktop, "MainPackageDependency"), "Name"),
            allowed,
            Text(Child(game, "TitleId")),
            comment,
            Attr(shell, "Square480x480Logo"),
            Attr(shell, "Square150x150Logo"),
            Attr(shell, "SplashScreenImage"));
    }

    private static XElement? Child(XElement? parent, string localName)
        => parent?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);

    private static string? Attr(XElement? element, string name)
    {
        var value = element?.Attributes().FirstOrDefault(a => a.Name.LocalName == name)?.Value?.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    private static string? Text(XElement? element)
    {
        var value = element?.Value?.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// Trimming zeros from both ends leaves nothing only when every character is '0'.
    /// </summary>
    private static string? NonZero(string? id)
        => id is null || id.Trim('0').Length == 0 ? null : id;
}
