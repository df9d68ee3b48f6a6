/*
 * Converts between legacy XML text data and key/value pairs. Reading parses the XML and takes each
 * child of the root that has content, using its local name through ToCamelCase as the key and its
 * text as the value. RelatedActivityId becomes an int when it parses. Writing goes the other way:
 * extra values, an optional related activity id and optional notes become child elements named
 * through ToPascalCase. Their root is named from a schema prefix, the entity type name and
 * "TextData".
 */
using System.Xml.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using System.Dynamic;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityTextDataHelper {
    public static IEnumerable<KeyValuePair<string, object>> GetValuesFromTextData(string textData) {
        // Strips a leading byte order mark character so parsing starts at the XML itself.
        if (!string.IsNullOrEmpty(textData) && textData[0] == '\uFEFF') {
            textData = textData.Substring(1);
        }

        // Null or empty text yields no pairs. This is an iterator, so malformed XML throws only
        // when the result is first enumerated.
        XElement? root = string.IsNullOrEmpty(textData) ? null : XDocument.Parse(textData).Root;
        if (root == null) {
            yield break;
        }

        foreach (XElement element in root.Elements()) {
            // Elements written with no content, such as <Notes/>, are skipped.
            if (element.IsEmpty)
                continue;

            // IsOvernightActivity is never returned.
            if (element.Name.LocalName == "IsOvernightActivity")
                continue;

            object value;
            // <RelatedActivityId>42</RelatedActivityId> gives the int 42, while a value like "abc"
            // stays a string.
            if (element.Name.LocalName == "RelatedActivityId" && int.TryParse(element.Value, out int relatedActivityId)) {
                value = relatedActivityId;
            }
            else {
                value = element.Value;
            }

            yield return new KeyValuePair<string, object>(element.Name.LocalName.ToCamelCase(), value);
        }
    }

    public static string? GetTextDataFromActivity(string schemaName, string entityTypeName, int? relatedActivityId, string? activityNotes, ExpandoObject? other) {
        return GetTextData(schemaName, entityTypeName, relatedActivityId, activityNotes, other);
    }

    public static string? GetTextDataFromGroup(string schemaName, string entityTypeName, ExpandoObject? other) {
        return GetTextData(schemaName, entityTypeName, null, null, other);
    }

    private static string? GetTextData(string schemaName, string entityTypeName, int? relatedActivityId, string? activityNotes, ExpandoObject? other) {
        // Returns null only when there are no other values and both the related activity id and
        // the notes are null.
        if (other == null || !other.Any()) {
            if (relatedActivityId == null && activityNotes == null) {
                return null;
            }
        }

        // An unknown schema returns null here, so the throw in GetTextDataRootName is not reached
        // from this path.
        if (!TextDataRootPrefixBySchemaName.ContainsKey(schemaName)) {
            return null;
        }

        // The related activity id and the notes are appended after the other values, so their
        // elements come last.
        IEnumerable<KeyValuePair<string, object>> values = other ?? Enumerable.Empty<KeyValuePair<string, object>>();
        if (relatedActivityId != null) {
            values = values.Append(new KeyValuePair<string, object>("RelatedActivityId", relatedActivityId.Value));
        }

        if (activityNotes != null) {
            values = values.Append(new KeyValuePair<string, object>("Notes", activityNotes));
        }

        XElement[] elements = values.Select((t => new XElement(t.Key.ToPascalCase(), t.Value))).ToArray();
        if (!elements.Any()) {
            return null;
        }

        XName rootName = GetTextDataRootName(schemaName, entityTypeName);

        // DisableFormatting writes the XML on one line without indentation.
        return new XElement(rootName, elements).ToString(SaveOptions.DisableFormatting);
    }

    private static XName GetTextDataRootName(string schemaName, string entityTypeName) {
        string? rootPrefix = TextDataRootPrefixBySchemaName.GetValueOrDefault(schemaName);
        if (rootPrefix == null) {
            throw new InvalidOperationException("Unknown text data schema name: " + schemaName);
        }

        // A string converts implicitly to XName; for example, prefix "Application" and entity
        // "Activity" give the root ApplicationActivityTextData.
        return rootPrefix + entityTypeName + "TextData";
    }

    /// <summary>
    /// Maps the type names of four change-log schemas to the root element prefixes.
    /// </summary>
    private static readonly Dictionary<string, string> TextDataRootPrefixBySchemaName = new() {
        { ChangeLogSchemas.Application.Type.Name, "Application" },
        { ChangeLogSchemas.Document.Type.Name, "Document" },
        { ChangeLogSchemas.ComputerUsage.Type.Name, "ComputerUsage" },
        { ChangeLogSchemas.Tag.Type.Name, "Tag" },
    };
}
