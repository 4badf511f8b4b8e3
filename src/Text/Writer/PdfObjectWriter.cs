/*
 * Writes PdfObject trees as PDF syntax bytes. Write picks a form from the runtime type and
 * recurses through arrays, dictionaries and streams. It passes an optional encryption context
 * down, so every string and stream body below one indirect object is encrypted with that object's
 * number and generation. Names and strings are escaped byte by byte. Stream dictionaries are
 * copied with a Length taken from the bytes actually written.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Wellavik.UI.Text.Objects;

namespace Wellavik.UI.Text.Writer;

/// <summary>
/// Serialisiert typisierte PDF-Basisobjekte deterministisch in ihre Byte-Darstellung.
/// </summary>
public static class PdfObjectWriter
{
    public static byte[] ToBytes(PdfObject value)
    {
        using MemoryStream stream = new();
        Write(value, stream);
        return stream.ToArray();
    }

    public static void Write(PdfObject value, Stream output) => Write(value, output, null);

    internal static void Write(PdfObject value, Stream output, EncryptionContext? context)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(output);

        switch (value)
        {
            case PdfNull:
                WriteAscii(output, "null"); break;
            case PdfBoolean boolean:
                WriteAscii(output, boolean.Value ? "true" : "false"); break;
            case PdfInteger integer:
                WriteAscii(output, integer.Value.ToString(CultureInfo.InvariantCulture)); break;
            case PdfReal real:
                WriteAscii(output, FormatReal(real.Value)); break;
            case PdfName name:
                WriteName(output, name.Value); break;
            case PdfString literal:
                WriteString(output, literal.Bytes.Span, context); break;
            case PdfReference reference:
                // The form matches PdfObjectId.ToString, e.g. 12 0 R.
                WriteAscii(output, $"{reference.Id.Number} {reference.Id.Generation} R"); break;
            case PdfArray array:
                WriteArray(output, array, context); break;
            case PdfStream stream:
                WriteStream(output, stream, context); break;
            case PdfDictionary dictionary:
                WriteDictionary(output, dictionary, context); break;
            case PdfRawObject raw:
                output.Write(raw.Bytes.Span); break;
            default:
                throw new NotSupportedException($"Unbekannter Objekttyp {value.GetType().Name}.");
        }
    }

    /// <summary>
    /// Always writes at least one fractional digit and drops later trailing zeros, with no
    /// exponent: 2 becomes 2.0, 0.25 stays 0.25 and -1.5 stays -1.5.
    /// </summary>
    private static string FormatReal(double value) =>
        value.ToString("0.0###############", CultureInfo.InvariantCulture);

    /// <summary>
    /// The name is encoded as UTF-8, and each byte outside 33..126, each delimiter and each '#'
    /// becomes '#' plus two uppercase hex digits: "A B" gives /A#20B and é gives /#C3#A9. An empty
    /// name writes a lone slash.
    /// </summary>
    private static void WriteName(Stream output, string name)
    {
        output.WriteByte((byte)'/');
        foreach (byte b in Encoding.UTF8.GetBytes(name))
        {
            if ((b < 33) || (b > 126) || IsNameDelimiter(b) || (b == (byte)'#'))
            {
                output.WriteByte((byte)'#');
                WriteAscii(output, b.ToString("X2"));
            }
            else
            {
                output.WriteByte(b);
            }
        }
    }

    private static bool IsNameDelimiter(byte value) => value is
        (byte)'%' or (byte)'(' or (byte)')' or (byte)'/' or (byte)'<' or (byte)'>' or
        (byte)'[' or (byte)']' or (byte)'{' or (byte)'}';

    /// <summary>
    /// IsHex is not read, so every string is written in literal parenthesised form, after
    /// encryption when a context is present.
    /// </summary>
    private static void WriteString(Stream output, ReadOnlySpan<byte> bytes,
        EncryptionContext? context)
    {
        byte[] encrypted = context is { } current
            ? current.Encryptor.EncryptString(bytes, current.ObjectNumber, current.Generation)
            : bytes.ToArray();
        WriteStringBytes(output, encrypted);
    }

    private static void WriteStringBytes(Stream output, ReadOnlySpan<byte> bytes)
    {
        output.WriteByte((byte)'(');
        foreach (byte item in bytes)
        {
            switch (item)
            {
                case (byte)'(': WriteAscii(output, "\\("); continue;
                case (byte)')': WriteAscii(output, "\\)"); continue;
                case (byte)'\\': WriteAscii(output, "\\\\"); continue;
            }

            // Parentheses and the backslash were escaped above; other bytes outside printable
            // ASCII become three-digit octal, e.g. 10 gives \012 and 255 gives \377.
            if ((item < 32) || (item > 126))
            {
                output.WriteByte((byte)'\\');
                WriteAscii(output, Convert.ToString(item, 8).PadLeft(3, '0'));
            }
            else
            {
                output.WriteByte(item);
            }
        }
        output.WriteByte((byte)')');
    }

    private static void WriteArray(Stream output, PdfArray array, EncryptionContext? context)
    {
        output.WriteByte((byte)'[');
        for (int index = 0; index < array.Count; index++)
        {
            if (index > 0)
            {
                output.WriteByte((byte)' ');
            }

            Write(array[index], output, context);
        }
        output.WriteByte((byte)']');
    }

    /// <summary>
    /// Entries follow Entries order as key, one space, value. No separator follows a value, since
    /// the next key's leading slash ends it.
    /// </summary>
    private static void WriteDictionary(Stream output, PdfDictionary dictionary,
        EncryptionContext? context)
    {
        WriteAscii(output, "<<");
        foreach (KeyValuePair<string, PdfObject> entry in dictionary.Entries)
        {
            WriteName(output, entry.Key);
            output.WriteByte((byte)' ');
            Write(entry.Value, output, context);
        }
        WriteAscii(output, ">>");
    }

    /// <summary>
    /// The copy drops any existing Length, matched by exact key, and sets it to the count of bytes
    /// actually written, after encryption. The caller's dictionary stays as it is. Filter entries
    /// pass through unchanged, so the data must already be encoded to match them, as
    /// FlateEncoder.CompressStream does.
    /// </summary>
    private static void WriteStream(Stream output, PdfStream stream, EncryptionContext? context)
    {
        byte[] encrypted = context is { } current
            ? current.Encryptor.EncryptStream(stream.RawData.Span, current.ObjectNumber, current.Generation)
            : stream.RawData.ToArray();

        PdfDictionary dictionary = new();
        foreach (KeyValuePair<string, PdfObject> entry in stream.Dictionary.Entries)
        {
            if (!string.Equals(entry.Key, "Length", StringComparison.Ordinal))
            {
                dictionary[entry.Key] = entry.Value;
            }
        }
        dictionary["Length"] = new PdfInteger(encrypted.Length);

        WriteDictionary(output, dictionary, context);
        // A line feed must follow the stream keyword, and one separates the data from endstream.
        WriteAscii(output, "\nstream\n");
        output.Write(encrypted);
        WriteAscii(output, "\nendstream");
    }

    /// <summary>
    /// Each char is cast to a single byte, so text passed here is ASCII built in this class:
    /// keywords, digits and escape codes.
    /// </summary>
    private static void WriteAscii(Stream output, string text)
    {
        foreach (char character in text)
        {
            output.WriteByte((byte)character);
        }
    }

    /// <summary>
    /// Holds the encryptor and the id of the indirect object being written, and Write passes it
    /// unchanged to every nested value.
    /// </summary>
    internal readonly record struct EncryptionContext(IPdfEncryptor Encryptor, int ObjectNumber, int Generation);
}
