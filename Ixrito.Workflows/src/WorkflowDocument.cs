using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrito.Workflows;

/// <summary>
/// WorkflowDocument.cs — the document model of a flow. A WorkflowDocument is a graph and a set of declared inputs,
/// saved as one JSON file. Every node carries a stable id, a kind, the properties its kind declares, and a position; every edge joins
/// two nodes and carries the name of the outcome it waits for.
///
/// Kind and edge are deliberately open strings rather than an enum: a new node kind is a new string in JSON, and the
/// document format does not change.
/// </summary>

/// One step in the flow. 'Kind' is which step this is, and 'Properties' is that kind's own settings. The model holds no
/// opinion about which properties exist, so adding a node kind needs no new model code.
[JsonConverter(typeof(WorkflowNodeConverter))]
public sealed class WorkflowNode
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    /// What the author calls this step on the canvas.
    public string? Title { get; set; }
    /// <summary>
    /// Keys match case-insensitively, so "Name" and "name" are one entry; when a file holds both,
    /// the one read last wins.
    /// </summary>
    public Dictionary<string, JsonElement> Properties { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
    /// Where the step sits on the canvas.
    public double X { get; set; }
    public double Y { get; set; }
}

/// An edge. 'When' is the outcome of 'From' that this edge waits for.
///
/// 'Order' sorts the edges that leave the same step: the lowest order comes first.
[JsonConverter(typeof(WorkflowEdgeConverter))]
public sealed class WorkflowEdge
{
    public string Id { get; set; } = "";
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string? When { get; set; }
    public int Order { get; set; }
}

/// An input the run asks for. It becomes readable as Workflow.Inputs.<name>.
public sealed class WorkflowInput
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "text";
    public string? Label { get; set; }
    public string? Default { get; set; }
    public bool Required { get; set; }
    /// For a choice input, the legal values.
    public List<string> Choices { get; set; } = new();
}

/// The whole flow: what a file contains.
public sealed class WorkflowDocument
{
    public int Version { get; set; } = 1;
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";

    /// The graph.
    public List<WorkflowNode> Nodes { get; set; } = new();
    public List<WorkflowEdge> Edges { get; set; } = new();
    public string Start { get; set; } = "";
    public List<WorkflowInput> Inputs { get; set; } = new();

    /// The edges a step can choose between when it finishes.
    public IEnumerable<WorkflowEdge> EdgesFrom(string nodeId) =>
        Edges.Where(e => e.From == nodeId).OrderBy(e => e.Order);

    public IEnumerable<WorkflowEdge> EdgesTo(string nodeId) =>
        Edges.Where(e => e.To == nodeId);

    /// <summary>
    /// Duplicate ids are not rejected; the first node in the list wins.
    /// </summary>
    public WorkflowNode? Node(string id) => id is null ? null : Nodes.FirstOrDefault(n => n.Id == id);
}

/// The one way a workflow file is written and read.
public static class WorkflowJson
{
    /// <summary>
    /// Nodes and edges are read and written by their own converters, so these options only shape
    /// the document and its inputs.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string Serialize(WorkflowDocument document) =>
        JsonSerializer.Serialize(document, Options);

    /// <summary>
    /// A JSON literal null deserializes to null, which is reported as not a workflow.
    /// </summary>
    public static WorkflowDocument Deserialize(string json) =>
        JsonSerializer.Deserialize<WorkflowDocument>(json, Options)
        ?? throw new JsonException("The document is not a workflow.");
}

/// Reads and writes a node by hand, leaving out an empty title, empty properties and a zero position.
internal sealed class WorkflowNodeConverter : JsonConverter<WorkflowNode>
{
    public override WorkflowNode Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("A workflow node must be an object.");

        var node = new WorkflowNode();
        // Each pass reads one property. Names are lowercased, so "ID" and "id" both match; a
        // repeated property overwrites the earlier one.
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            var name = reader.GetString() ?? "";
            // Moves from the property name onto its value.
            reader.Read();
            switch (name.ToLowerInvariant())
            {
                // A null id becomes "", which the check after the loop rejects.
                case "id": node.Id = reader.GetString() ?? ""; break;
                case "kind": node.Kind = reader.GetString() ?? ""; break;
                case "title": node.Title = reader.GetString(); break;
                case "properties":
                    if (reader.TokenType != JsonTokenType.StartObject)
                        throw new JsonException("'properties' must be an object.");
                    // ParseValue leaves the reader on the object's closing brace, so the loop's
                    // next Read lands on the following property.
                    using (var doc = JsonDocument.ParseValue(ref reader))
                        foreach (var p in doc.RootElement.EnumerateObject())
                            node.Properties[p.Name] = p.Value.Clone();
                    break;
                case "x": node.X = reader.GetDouble(); break;
                case "y": node.Y = reader.GetDouble(); break;
                // Skip passes over a whole nested value, so unknown objects or arrays do not
                // derail the loop.
                default: reader.Skip(); break;
            }
        }
        // Only the id is required; a missing kind reads as "".
        if (node.Id.Length == 0) throw new JsonException("A workflow node is missing its 'id'.");
        return node;
    }

    public override void Write(Utf8JsonWriter writer, WorkflowNode value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("id", value.Id);
        writer.WriteString("kind", value.Kind);
        // An empty title is not written and reads back as null, so "" does not survive a round
        // trip.
        if (!string.IsNullOrEmpty(value.Title)) writer.WriteString("title", value.Title);
        if (value.Properties.Count > 0)
        {
            writer.WritePropertyName("properties");
            writer.WriteStartObject();
            foreach (var (key, element) in value.Properties)
            {
                writer.WritePropertyName(key);
                element.WriteTo(writer);
            }
            writer.WriteEndObject();
        }
        // An absent coordinate reads back as 0, so leaving zero out loses nothing.
        if (value.X != 0) writer.WriteNumber("x", value.X);
        if (value.Y != 0) writer.WriteNumber("y", value.Y);
        writer.WriteEndObject();
    }
}

internal sealed class WorkflowEdgeConverter : JsonConverter<WorkflowEdge>
{
    public override WorkflowEdge Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("A workflow edge must be an object.");

        var edge = new WorkflowEdge();
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            var name = reader.GetString() ?? "";
            reader.Read();
            switch (name.ToLowerInvariant())
            {
                case "id": edge.Id = reader.GetString() ?? ""; break;
                case "from": edge.From = reader.GetString() ?? ""; break;
                case "to": edge.To = reader.GetString() ?? ""; break;
                case "when": edge.When = reader.GetString(); break;
                // A non-integer such as 1.5, or a value outside int range, makes GetInt32 throw.
                case "order": edge.Order = reader.GetInt32(); break;
                default: reader.Skip(); break;
            }
        }
        if (edge.Id.Length == 0) throw new JsonException("A workflow edge is missing its 'id'.");
        return edge;
    }

    public override void Write(Utf8JsonWriter writer, WorkflowEdge value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("id", value.Id);
        writer.WriteString("from", value.From);
        writer.WriteString("to", value.To);
        if (!string.IsNullOrEmpty(value.When)) writer.WriteString("when", value.When);
        // An absent order reads back as 0, the default.
        if (value.Order != 0) writer.WriteNumber("order", value.Order);
        writer.WriteEndObject();
    }
}
