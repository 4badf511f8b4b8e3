using System;
using System.Collections;
using System.Collections.Generic;

namespace Wellavik.UI.Text.Objects;

/// <summary>
/// Basis aller typisierten PDF-Objekte.
/// </summary>
public abstract class PdfObject
{
}

/// <summary>
/// Das PDF-Objekt <c>null</c>.
/// </summary>
public sealed class PdfNull : PdfObject
{
}

/// <summary>
/// Ein PDF-Wahrheitswert.
/// </summary>
public sealed class PdfBoolean(bool value) : PdfObject
{
    public bool Value { get; } = value;
}

/// <summary>
/// Eine PDF-Ganzzahl.
/// </summary>
public sealed class PdfInteger(long value) : PdfObject
{
    public long Value { get; } = value;
}

/// <summary>
/// Eine PDF-Gleitkommazahl.
/// </summary>
public sealed class PdfReal(double value) : PdfObject
{
    public double Value { get; } = value;
}

/// <summary>
/// Ein PDF-Name ohne führenden Schrägstrich.
/// </summary>
public sealed class PdfName(string value) : PdfObject
{
    public string Value { get; } = value;
}

/// <summary>
/// Ein PDF-Feld: geordnete Folge von Objekten.
/// </summary>
public sealed class PdfArray : PdfObject, IEnumerable<PdfObject>
{
    private readonly List<PdfObject> _items = [];

    public int Count => _items.Count;

    public PdfObject this[int index] => _items[index];

    public void Add(PdfObject item) => _items.Add(item);

    public IEnumerator<PdfObject> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// Ein PDF-Wörterbuch. Die Einträge behalten die Reihenfolge ihres ersten Einfügens,
/// damit die Ausgabe deterministisch bleibt.
/// </summary>
public sealed class PdfDictionary : PdfObject
{
    private readonly List<KeyValuePair<string, PdfObject>> _entries = [];
    private readonly Dictionary<string, int> _index = new(StringComparer.Ordinal);

    /// <summary>
    /// Die Einträge in Einfügereihenfolge.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, PdfObject>> Entries => _entries;

    public PdfObject this[string key]
    {
        get => _entries[_index[key]].Value;
        set
        {
            if (_index.TryGetValue(key, out int at))
            {
                _entries[at] = new(key, value);
            }
            else
            {
                _index[key] = _entries.Count;
                _entries.Add(new(key, value));
            }
        }
    }

    public bool ContainsKey(string key) => _index.ContainsKey(key);
}

/// <summary>
/// Bereits serialisierte Bytes, die unverändert geschrieben werden.
/// </summary>
public sealed class PdfRawObject(ReadOnlyMemory<byte> bytes) : PdfObject
{
    public ReadOnlyMemory<byte> Bytes { get; } = bytes;
}
