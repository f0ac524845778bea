/*
 * Parses a binary mail cache into nested dictionaries by recursive descent over a byte cursor.
 * Read checks the header byte and size, starts at offset 9, and requires one table that consumes
 * every remaining byte. Each value begins with a one-byte type tag: null, boolean, big-endian
 * double, length-prefixed UTF-8 string or table ending in 0xFF. Depth and total value counts are
 * capped.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Text;
namespace RokAccountNotes.Services;
public sealed class MailCacheReader
{
    readonly byte[] _data;
    /// <summary>
    /// Counts every value decoded across the whole input, not per level.
    /// </summary>
    int _values;
    int _position = 9;
    MailCacheReader(byte[] data) => _data = data;
    public static Dictionary<string, object?> Read(byte[] data)
    {
        if (data.Length < 11 || data.Length > 16_777_216 || data[0] != 0xFF) throw new InvalidDataException("Invalid mail header or size.");
        var reader = new MailCacheReader(data);
        var value = reader.Value() as Dictionary<string, object?> ?? throw new InvalidDataException("Mail is not a table.");
        if (reader._position != data.Length) throw new InvalidDataException("Trailing mail data.");
        return value;
    }
    ReadOnlySpan<byte> Take(int count)
    {
        // Written as a subtraction so a huge count cannot overflow, and a negative string length
        // is rejected here.
        if (count < 0 || count > _data.Length - _position) throw new InvalidDataException("Incomplete mail.");
        var value = _data.AsSpan(_position, count);
        _position += count;
        return value;
    }
    object? Value(int depth = 0)
    {
        if (depth > 64 || ++_values > 500_000) throw new InvalidDataException("Mail too complex.");
        switch (Take(1)[0])
        {
            case 0x00: return null;
            case 0x01: return Take(1)[0] != 0;
            case 0x03: return BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64BigEndian(Take(8)));
            case 0x04:
                // Strict UTF-8 decoding throws on invalid bytes instead of substituting
                // characters.
                var size = BinaryPrimitives.ReadInt32LittleEndian(Take(4)); var text = new UTF8Encoding(false, true).GetString(Take(size));
                return text;
            case 0x05:
                var table = new Dictionary<string, object?>();
                while (true)
                {
                    if (_position >= _data.Length) throw new InvalidDataException("Incomplete table.");
                    if (_data[_position] == 0xFF) { _position++; return table; }
                    // Keys of any type become invariant strings, e.g. the double 1 becomes "1"; a
                    // repeated key keeps the last value.
                    var key = Convert.ToString(Value(depth + 1), CultureInfo.InvariantCulture) ?? throw new InvalidDataException("Null table key.");
                    table[key] = Value(depth + 1);
                }
            default: throw new InvalidDataException("Unknown mail value type.");
        }
    }
}
