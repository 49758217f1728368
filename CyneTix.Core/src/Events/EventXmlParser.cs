using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace CyneTix.Core.Events;

/// <summary>
/// Turns a raw event-log record's XML into a <see cref="SystemEvent"/>.
/// </summary>
public static class EventXmlParser
{
    private static readonly XNamespace Schema = "http://schemas.microsoft.com/win/2004/08/events/event";

    /// <summary>
    /// One record from the event log's XML. Null when the record has no usable System
    /// block — a malformed fragment is skipped rather than thrown.
    /// </summary>
    public static SystemEvent? Parse(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return null;

        XElement root;
        // Malformed XML yields null so ParseAll can drop the record and keep going.
        try { root = XElement.Parse(xml, LoadOptions.None); }
        catch (XmlException) { return null; }

        var system = root.Element(Schema + "System");
        if (system is null) return null;

        var providerElement = system.Element(Schema + "Provider");
        // Name takes precedence when both attributes are present.
        var provider = providerElement?.Attribute("Name")?.Value
            // Legacy log sources say EventSourceName instead of Name.
            ?? providerElement?.Attribute("EventSourceName")?.Value;
        if (string.IsNullOrWhiteSpace(provider)) return null;

        // NumberStyles.None rejects signs, whitespace and separators, so only plain digits are
        // accepted as an ID.
        if (!int.TryParse(system.Element(Schema + "EventID")?.Value, NumberStyles.None,
                CultureInfo.InvariantCulture, out var eventId))
            return null;

        var time = ParseSystemTime(system.Element(Schema + "TimeCreated")?.Attribute("SystemTime")?.Value);
        if (time is null) return null;

        return new SystemEvent(provider, eventId, time.Value, ReadData(root));
    }

    /// <summary>
    /// Preserves order, drops the records that don't parse.
    /// </summary>
    public static IReadOnlyList<SystemEvent> ParseAll(IEnumerable<string> xml)
    {
        var events = new List<SystemEvent>();
        foreach (var record in xml)
        {
            var parsed = Parse(record);
            if (parsed is not null) events.Add(parsed);
        }
        return events;
    }

    /// <summary>
    /// <c>EventData/Data</c> is the classic shape; some providers put their values
    /// under <c>UserData</c> instead, where the element name stands in for the field
    /// name. Unnamed positional <c>Data</c> gives an empty name.
    /// </summary>
    private static List<EventField> ReadData(XElement root)
    {
        var fields = new List<EventField>();
        var container = root.Element(Schema + "EventData") ?? root.Element(Schema + "UserData");
        if (container is null) return fields;

        // Descendants walks every depth, so nested UserData values are flattened into one list and
        // only leaf elements carry a value.
        foreach (var element in container.Descendants())
        {
            if (element.HasElements) continue;
            // Under EventData only Data elements count; under UserData any leaf is accepted.
            if (element.Name.LocalName != "Data" && container.Name.LocalName == "EventData") continue;

            // A Name attribute wins even under UserData; positional EventData values get an empty
            // name.
            var name = element.Attribute("Name")?.Value ?? (container.Name.LocalName == "UserData" ? element.Name.LocalName : string.Empty);
            fields.Add(new EventField(name, element.Value));
        }
        return fields;
    }

    private static DateTime? ParseSystemTime(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // AssumeUniversal treats a time with no offset as UTC, and AdjustToUniversal converts one
        // that has an offset, so every time comes out in UTC.
        if (!DateTime.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
            return null;
        // Sets the kind explicitly so later comparisons with other UTC times never mix kinds.
        return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
    }
}
