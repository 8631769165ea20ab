using SpanJson;
using TradeApp.Core.Utils;

namespace TradeApp.Tests.SpanJsonReplies;

/// <summary>
/// The sectioned layout that the chart and DOM settings serializers save through SpanJsonUtility:
/// one indented "name": "value" line a section, read back in the same order.
/// </summary>
public class SectionsTests
{
    [Fact]
    public void SectionsWrittenOneALineReadBackInOrder()
    {
        var writer = new JsonWriter<char>(128);
        writer.WriteBeginObject();
        writer.WriteNewLine();
        SpanJsonUtility.WriteSection(ref writer, "Version", "0.1");
        SpanJsonUtility.WriteSection(ref writer, "Title", "Line \"A\"\\B");
        SpanJsonUtility.WriteSection(ref writer, "Color", "#80FF0000", isLast: true);
        writer.WriteEndObject();
        var text = writer.ToString();


        var reader = new JsonReader<char>(text.AsSpan());
        reader.ReadBeginObjectOrThrow();
        Assert.Equal("0.1", SpanJsonUtility.ReadSection(ref reader, isFirst: true));
        Assert.Equal("Line \"A\"\\B", SpanJsonUtility.ReadSection(ref reader));
        Assert.Equal("#80FF0000", SpanJsonUtility.ReadSection(ref reader));
        reader.ReadEndObjectOrThrow();
    }
}
