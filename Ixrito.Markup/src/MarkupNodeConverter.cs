/*
 * Converts markup nodes to and from JSON objects with the keys "type", "name", "properties",
 * "bind" and "children". Read matches keys case-insensitively and skips unknown ones. It keeps
 * property values as cloned JSON elements and bindings as strings, and reads children through the
 * serializer with the same options. Write emits only the parts that are non-empty and recurses
 * into children itself.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrito.Markup
{
    internal sealed class MarkupNodeConverter : JsonConverter<MarkupNode>
    {
        public override MarkupNode? Read(
            ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartObject)
            {
                throw new JsonException("A form node must be an object.");
            }

            var node = new MarkupNode();
            // Each pass starts on a property name, and the Read below moves onto its value, so
            // each case sees the value token. The loop stops on the object's own EndObject, which
            // is where a converter must leave the reader.
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                var name = reader.GetString() ?? "";
                reader.Read();
                // Because key matching ignores case, "Type" and "TYPE" both set the type, and a
                // repeated key overwrites the earlier value.
                switch (name.ToLowerInvariant())
                {
                    case "type": node.Type = reader.GetString() ?? ""; break;
                    case "name": node.Name = reader.GetString(); break;
                    case "properties":
                        if (reader.TokenType != JsonTokenType.StartObject)
                        {
                            throw new JsonException("'properties' must be an object.");
                        }

                        // ParseValue consumes the whole object and leaves the reader on its
                        // closing brace. Clone is needed because the document's elements become
                        // unusable once the using block disposes it.
                        using (var document = JsonDocument.ParseValue(ref reader))
                        {
                            foreach (var property in document.RootElement.EnumerateObject())
                            {
                                node.Properties[property.Name] = property.Value.Clone();
                            }
                        }

                        break;
                    case "bind":
                        if (reader.TokenType != JsonTokenType.StartObject)
                        {
                            throw new JsonException(
                                "'bind' must be an object of property → attribute.");
                        }

                        using (var document = JsonDocument.ParseValue(ref reader))
                        {
                            foreach (var property in document.RootElement.EnumerateObject())
                            {
                                // A JSON null binding becomes the empty string, while a number or
                                // object makes GetString throw InvalidOperationException.
                                node.Bindings[property.Name] =
                                    property.Value.GetString() ?? "";
                            }
                        }

                        break;
                    case "children":
                        // A JSON null for the array returns null here, which leaves the node's
                        // existing children in place.
                        var children = JsonSerializer.Deserialize<List<MarkupNode>>(
                            ref reader, options);
                        if (children is not null)
                        {
                            node.Children = children;
                        }

                        break;
                    default: reader.Skip(); break;
                }
            }

            // The check runs after every key is read, so "type" may appear anywhere in the object,
            // and an empty string counts as missing.
            if (node.Type.Length == 0)
            {
                throw new JsonException("A form node is missing its 'type'.");
            }

            return node;
        }

        public override void Write(
            Utf8JsonWriter writer, MarkupNode value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteString("type", value.Type);
            if (!string.IsNullOrEmpty(value.Name))
            {
                writer.WriteString("name", value.Name);
            }

            if (value.Properties.Count > 0)
            {
                writer.WritePropertyName("properties");
                writer.WriteStartObject();
                foreach (var (key, property) in value.Properties)
                {
                    writer.WritePropertyName(key);
                    property.WriteTo(writer);
                }

                writer.WriteEndObject();
            }

            if (value.Bindings.Count > 0)
            {
                writer.WritePropertyName("bind");
                writer.WriteStartObject();
                foreach (var (key, attribute) in value.Bindings)
                {
                    writer.WriteString(key, attribute);
                }

                writer.WriteEndObject();
            }

            if (value.Children.Count > 0)
            {
                writer.WritePropertyName("children");
                writer.WriteStartArray();
                foreach (var child in value.Children)
                {
                    // Nested nodes are written by direct recursion rather than through the
                    // serializer, so the options are not consulted for them.
                    Write(writer, child, options);
                }

                writer.WriteEndArray();
            }

            writer.WriteEndObject();
        }
    }
}
