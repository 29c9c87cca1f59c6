/*
 * Converts a recognized page to and from JSON through one options object shared by both
 * directions. A resolver modifier makes PageBlock polymorphic, so each block carries a "kind"
 * discriminator naming its subtype. The two nested converters write rectangles and points as
 * number arrays and, when reading, reject arrays of any other length. Block roles pass through the
 * string enum converter.
 */
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Core.Services.Recognition;

namespace Core.Queue;

/// <summary>A recognized page as JSON: the <see cref="RecognizedPage"/> tree as-is, rectangles as <c>[x, y, width, height]</c>, points as <c>[x, y]</c>, block roles as their names.</summary>
internal static class PageLayoutJson {
    /// <summary>
    /// Built once and used by both Serialize and Deserialize, so both directions use the same
    /// converters and discriminator names.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() {
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { DeclareBlockKinds } },
        Converters = { new RectangleConverter(), new PointConverter(), new JsonStringEnumConverter<BlockRole>() }
    };

    /// <summary>
    /// Called for every type the resolver describes; only PageBlock gets polymorphism options, so a
    /// block written through it is tagged "text", "table" or "figure" under "kind".
    /// </summary>
    private static void DeclareBlockKinds(JsonTypeInfo info) {
        if (info.Type != typeof(PageBlock)) return;

        info.PolymorphismOptions = new JsonPolymorphismOptions {
            TypeDiscriminatorPropertyName = "kind",
            DerivedTypes = {
                new JsonDerivedType(typeof(TextBlock), "text"),
                new JsonDerivedType(typeof(TableBlock), "table"),
                new JsonDerivedType(typeof(FigureBlock), "figure")
            }
        };
    }

    public static string Serialize(RecognizedPage page) => JsonSerializer.Serialize(page, Options);

    /// <summary>
    /// A JSON null literal deserializes to null, which is turned into a JsonException here so
    /// callers never get a null page.
    /// </summary>
    public static RecognizedPage Deserialize(string json) =>
        JsonSerializer.Deserialize<RecognizedPage>(json, Options) ?? throw new JsonException("Empty page layout.");

    private sealed class RectangleConverter : JsonConverter<RectangleF> {
        public override RectangleF Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
            float[]? values = JsonSerializer.Deserialize<float[]>(ref reader, options);
            // Goes through a plain float array first, so an input like [1, 2, 3] or [1, 2, 3, 4,
            // 5] throws instead of yielding a partial rectangle.
            return values is [var x, var y, var width, var height] ? new RectangleF(x, y, width, height) : throw new JsonException("A rectangle is [x, y, width, height].");
        }

        public override void Write(Utf8JsonWriter writer, RectangleF value, JsonSerializerOptions options) {
            writer.WriteStartArray();
            writer.WriteNumberValue(value.X);
            writer.WriteNumberValue(value.Y);
            writer.WriteNumberValue(value.Width);
            writer.WriteNumberValue(value.Height);
            writer.WriteEndArray();
        }
    }

    /// <summary>
    /// Same array form as rectangles, but exactly two numbers long.
    /// </summary>
    private sealed class PointConverter : JsonConverter<PointF> {
        public override PointF Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
            float[]? values = JsonSerializer.Deserialize<float[]>(ref reader, options);
            return values is [var x, var y] ? new PointF(x, y) : throw new JsonException("A point is [x, y].");
        }

        public override void Write(Utf8JsonWriter writer, PointF value, JsonSerializerOptions options) {
            writer.WriteStartArray();
            writer.WriteNumberValue(value.X);
            writer.WriteNumberValue(value.Y);
            writer.WriteEndArray();
        }
    }
}
