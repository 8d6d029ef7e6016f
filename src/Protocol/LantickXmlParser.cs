using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace RalteVex.Lantic.Protocol;

/// <summary>Reads the module's status and names documents.</summary>
internal static class LantickXmlParser
{
    /// <summary>
    /// Reads a status document. The model comes from prod_name, else from the hint, else 16 outputs
    /// and no inputs are assumed. Returns false when the body is not a status document or its
    /// out/on/in/cnt are missing or shorter than the model needs.
    /// </summary>
    public static bool TryParseStatus(string body, LantickModel? modelHint, DateTimeOffset readAt, out LantickStatus? status)
    {
        status = null;
        var root = Load(body);
        if (root is null)
        {
            return false;
        }

        var productName = Text(root, "prod_name");
        var detected = LantickModel.FromProductName(productName);
        var model = detected ?? modelHint ?? LantickModel.Pe160;
        var rawOut = Text(root, "out");
        var rawOn = Text(root, "on");
        var rawIn = Text(root, "in");
        if (!TryParseBits(rawOut, model.OutputCount, out var @out)
            || !TryParseBits(rawOn, model.OutputCount, out var on)
            || !TryParseBits(rawIn, model.ChannelCount, out var @in)
            || !TryParseCounters(Text(root, "cnt"), model.ChannelCount, out var counters))
        {
            return false;
        }

        status = new LantickStatus(productName, Text(root, "name"), model, detected is not null,
            rawOut, rawOn, rawIn, on, @out, @in, counters, Text(root, "sim") == "1", readAt);
        return true;
    }

    /// <summary>Reads a names document; a missing channel name is empty.</summary>
    public static bool TryParseNames(string body, out LantickChannelNames? names)
    {
        var root = Load(body);
        names = root is null
            ? null
            : new LantickChannelNames(
                Enumerable.Range(1, LantickModel.MaxChannels).Select(n => Text(root, "ch" + n)).ToArray(),
                Text(root, "prod_name"),
                Text(root, "name"));
        return names is not null;
    }

    private static XElement? Load(string body)
    {
        try
        {
            var root = XDocument.Parse(body).Root;
            return root?.Name.LocalName == "response" ? root : null;
        }
        catch (XmlException)
        {
            return null;
        }
    }

    private static string Text(XElement root, string name) => root.Element(name)?.Value.Trim() ?? string.Empty;

    private static bool TryParseBits(string text, int needed, out bool[] bits)
    {
        bits = text.Select(c => c == '1').ToArray();
        return text.Length >= needed && text.All(c => c is '0' or '1');
    }

    private static bool TryParseCounters(string text, int needed, out ulong[] counters)
    {
        var parts = text.Length == 0 ? [] : text.Split(',');
        counters = new ulong[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!ulong.TryParse(parts[i].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out counters[i]))
            {
                return false;
            }
        }
        return parts.Length >= needed;
    }
}
