/*
 * Tests for the PDF object writer and Flate encoding: how each object kind is serialized and in
 * what order dictionary keys appear, how a stream's Length is set from its data, how
 * CompressStream deflates only streams without a filter, and what an empty zlib stream looks like.
 * Inflate unpacks zlib data so the tests can compare it with the original bytes, and the embedding
 * tests use it too.
 */
using System.IO.Compression;
using System.Text;
using Wellavik.UI.Text.Filters;
using Wellavik.UI.Text.Objects;
using Wellavik.UI.Text.Writer;

namespace Wellavik.UI.Text.Tests;

public class PdfTests
{
    /// <summary>
    /// Renders any PDF object to Latin-1 text so the test can compare it with a string.
    /// </summary>
    private static string Text(PdfObject value) => Encoding.Latin1.GetString(PdfObjectWriter.ToBytes(value));

    internal static byte[] Inflate(ReadOnlyMemory<byte> data)
    {
        using var output = new MemoryStream();
        // The inner using closes the zlib stream before the output is read.
        using (var zlib = new ZLibStream(new MemoryStream(data.ToArray()), CompressionMode.Decompress)) zlib.CopyTo(output);
        return output.ToArray();
    }

    [Fact]
    public void Writer_serializes_each_object_kind_in_insertion_order()
    {
        var dictionary = new PdfDictionary
        {
            ["Name"] = new PdfName("A B#"),
            ["S"] = new PdfString(new byte[] { (byte)'a', (byte)'(', (byte)'b', (byte)')', (byte)'\\', 0xE9 }, false),
            ["A"] = new PdfArray { new PdfInteger(1), new PdfInteger(2) },
            ["R"] = new PdfReal(0.5),
            ["Ref"] = new PdfReference(3, 0),
            ["X"] = new PdfArray { new PdfNull(), new PdfBoolean(true), new PdfRawObject("<00>"u8.ToArray()) },
        };
        // Setting a key that already exists keeps its first position, so Name is still written
        // first.
        dictionary["Name"] = new PdfName("A B#");

        // Space and # in names become #20 and #23. In strings, parentheses and backslashes are
        // escaped, and byte 0xE9 becomes the octal escape \351.
        Assert.Equal("<</Name /A#20B#23/S (a\\(b\\)\\\\\\351)/A [1 2]/R 0.5/Ref 3 0 R/X [null true <00>]>>", Text(dictionary));
    }

    [Fact]
    public void Writer_sets_the_stream_length_from_the_data()
    {
        var stream = new PdfStream(new PdfDictionary { ["Length"] = new PdfInteger(99) }, "abc"u8.ToArray());

        using var output = new MemoryStream();
        PdfObjectWriter.Write(stream, output);

        // The stale Length of 99 is replaced by the real data length of 3.
        Assert.Equal("<</Length 3>>\nstream\nabc\nendstream", Encoding.Latin1.GetString(output.ToArray()));
    }

    [Fact]
    public void CompressStream_deflates_unless_a_filter_is_set()
    {
        byte[] raw = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("BT /F1 12 Tf ET ", 20)));

        var compressed = FlateEncoder.CompressStream(new PdfDictionary { ["Type"] = new PdfName("XObject") }, raw);
        var kept = FlateEncoder.CompressStream(new PdfDictionary { ["Filter"] = new PdfName("DCTDecode") }, raw);

        // Compression adds the FlateDecode filter and keeps the dictionary's other entries.
        Assert.Equal("FlateDecode", ((PdfName)compressed.Dictionary["Filter"]).Value);
        Assert.Equal("XObject", ((PdfName)compressed.Dictionary["Type"]).Value);
        Assert.Equal(raw, Inflate(compressed.RawData));
        // A stream that already has a filter keeps its bytes as they are.
        Assert.Equal(raw, kept.RawData.ToArray());
    }

    [Fact]
    public void Empty_data_deflates_to_a_zlib_stream_of_nothing()
    {
        // Even no input produces a complete zlib stream, with header and checksum.
        byte[] leer = FlateEncoder.Encode([]);

        Assert.Equal(8, leer[0] & 0x0F); // zlib-Kopf: Deflate, Prüfsumme durch 31 teilbar
        Assert.Equal(0, (leer[0] << 8 | leer[1]) % 31);
        Assert.Equal([0, 0, 0, 1], leer[^4..]); // Adler-32 von nichts
        Assert.Empty(Inflate(leer));
    }
}
