/*
 * Builds and parses BACnet/IP datagrams. Frame wraps an APDU in a 4-octet BVLC header and a
 * 2-octet local NPDU, and Apdu strips those headers from a received datagram. The encoding helpers
 * append tags and values to a List<byte> in the order the parameters are written on the wire.
 * Reader walks an APDU forwards with a single cursor, so callers must read parameters in wire
 * order and may only look ahead with Peek. The name tables turn numeric error, reject and abort
 * codes into readable text for log and error messages.
 */
using System.Buffers.Binary;
using System.Text;
using FieldbusAnalyzer.Core.BACnet.Models;

namespace FieldbusAnalyzer.Core.BACnet;

/// <summary>
/// BACnet/IP framing (ASHRAE 135 Annex J: BVLC; clause 6: NPDU) and the tag encoding of APDU
/// parameters (clause 20.2).
/// </summary>
internal static class BACnetCodec
{
    /// <summary>
    /// This is the standard BACnet/IP UDP port.
    /// </summary>
    public const int  DefaultPort       = 47808;
    /// <summary>
    /// BVLC function codes; Apdu also accepts 0x04 (Forwarded-NPDU) when parsing.
    /// </summary>
    public const byte OriginalUnicast   = 0x0A;
    public const byte OriginalBroadcast = 0x0B;
    /// <summary>
    /// These are service choice numbers. Confirmed and unconfirmed services share the same number
    /// space, so WhoIs (8) and IAm (0) only mean Who-Is and I-Am once the PDU type octet shows an
    /// unconfirmed request.
    /// </summary>
    public const byte ReadProperty      = 12;
    public const byte WriteProperty     = 15;
    public const byte IAm               = 0;
    public const byte WhoIs             = 8;

    /// <summary>BVLC and NPDU (version 1, local) around an APDU; confirmed requests expect a reply.</summary>
    public static byte[] Frame(byte bvlcFunction, bool expectingReply, ICollection<byte> apdu)
    {
        // Six header octets are 4 of BVLC and 2 of NPDU. The total length, headers included, goes
        // big-endian into octets 2 and 3; for example, a 10-octet APDU gives a 16-octet frame with
        // f[2] = 0 and f[3] = 16.
        var f = new byte[6 + apdu.Count];
        f[0] = 0x81; f[1] = bvlcFunction; f[2] = (byte)(f.Length >> 8); f[3] = (byte)f.Length;
        // NPDU version 1. The control octet carries only the expecting-reply bit, 0x04, and no
        // network address fields, so the message stays on the local network.
        f[4] = 0x01; f[5] = (byte)(expectingReply ? 0x04 : 0x00);
        apdu.CopyTo(f, 6);
        return f;
    }

    /// <summary>The APDU of a BACnet/IP frame; null for other BVLC functions, network layer messages or short frames.</summary>
    public static byte[]? Apdu(byte[] f)
    {
        // The frame is refused unless the BVLC type is 0x81 and the stated length equals the
        // datagram length, so both truncated datagrams and datagrams with trailing octets return
        // null.
        if (f.Length < 6 || f[0] != 0x81 || (f[2] << 8 | f[3]) != f.Length) return null;
        // i starts at the NPDU, right after the 4-octet BVLC header.
        int i = 4;
        if (f[1] == 0x04) i += 6;               // Forwarded-NPDU: the original sender's B/IP address first
        else if (f[1] != OriginalUnicast && f[1] != OriginalBroadcast) return null;
        // The NPDU must be version 1 and needs both its version and control octets.
        if (f.Length < i + 2 || f[i] != 0x01) return null;
        int control = f[i + 1];
        i += 2;
        if ((control & 0x80) != 0) return null; // network layer message
        // The mask takes the values 0x20 and then 0x08 and then stops, so the destination block is
        // skipped before the source block. Each block is a 2-octet network number, a 1-octet
        // address length and the address itself; a destination with a 6-octet address therefore
        // skips 9 octets.
        for (int mask = 0x20; mask >= 0x08; mask >>= 2)
            if ((control & mask) != 0)          // DNET, DLEN, DADR; then SNET, SLEN, SADR
            {
                // This check covers only the length octet itself. An address that runs past the
                // end leaves i beyond the frame, and the final check then returns null.
                if (f.Length < i + 3) return null;
                i += 3 + f[i + 2];
            }
        // The hop count exists only when a destination is present, and it follows the source
        // block, which is why it is skipped after the loop.
        if ((control & 0x20) != 0) i++;         // hop count
        // The range returns a new array from i to the end, and an NPDU with nothing after it gives
        // null.
        return i < f.Length ? f[i..] : null;
    }

    /// <summary>An object identifier: 10 bits of type, 22 bits of instance, always 4 octets.</summary>
    public static byte[] ObjectIdBytes(BACnetObjectType type, uint instance)
    {
        // The type is shifted into the top 10 bits and the instance is masked to 22 bits. For
        // example, type 2 with instance 5 gives 0x00800005 (octets 00 80 00 05). Type bits above
        // 10 are shifted out, and an instance above 0x3FFFFF loses its high bits.
        var d = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(d, (uint)type << 22 | instance & 0x3FFFFF);
        return d;
    }

    // ── Encoding ──────────────────────────────────────────────────────────────

    public static void Tag(List<byte> b, int tag, bool context, int length)
    {
        // The tag number goes in the high nibble, and 0x08 marks a context tag. This writer has no
        // extended-tag form, so it takes tag numbers up to 14.
        byte first = (byte)(tag << 4 | (context ? 0x08 : 0));
        // Lengths 0 to 4 fit the low three bits; for example, application tag 2 with 3 octets
        // gives 0x23.
        if (length < 5) { b.Add((byte)(first | length)); return; }
        // A low value of 5 means an explicit length follows: one octet for 5 to 253, or 254 and
        // then a big-endian 16-bit length. For example, 300 octets are written as first|5, 254,
        // 0x01, 0x2C.
        b.Add((byte)(first | 5));
        if (length < 254) b.Add((byte)length);
        else { b.Add(254); b.Add((byte)(length >> 8)); b.Add((byte)length); }
    }

    /// <summary>
    /// Writes the tag header sized to the content, then the content octets.
    /// </summary>
    public static void Data(List<byte> b, int tag, bool context, byte[] data)
    {
        Tag(b, tag, context, data.Length);
        b.AddRange(data);
    }

    /// <summary>
    /// Opening and closing tags are context tags with the low bits 6 and 7, so tag 3 gives 0x3E and
    /// 0x3F. Reader.Header reports these as lengths -1 and -2.
    /// </summary>
    public static void Opening(List<byte> b, int tag) => b.Add((byte)(tag << 4 | 0x0E));
    public static void Closing(List<byte> b, int tag) => b.Add((byte)(tag << 4 | 0x0F));

    /// <summary>
    /// An object identifier is always 4 octets, so this tag always gets a length of 4.
    /// </summary>
    public static void ContextObjectId(List<byte> b, int tag, BACnetObjectType type, uint instance) =>
        Data(b, tag, true, ObjectIdBytes(type, instance));

    /// <summary>Big-endian in as few octets as hold the value (two's complement when signed).</summary>
    public static byte[] Minimal(long v, bool signed)
    {
        // n grows until the value fits in n octets, up to at most 4, and larger values keep only
        // their low four octets. For example, unsigned 1476 needs 2 octets; signed 127 fits 1, but
        // signed 128 needs 2 (00 80) and so does -129 (FF 7F).
        int n = 1;
        while (n < 4 && (signed ? v < -(1L << (8 * n - 1)) || v >= 1L << (8 * n - 1) : v >= 1L << (8 * n))) n++;
        var r = new byte[n];
        // Fills the array from its last octet forwards, shifting v right by 8 each step; the
        // arithmetic shift keeps a negative value's sign octets.
        for (int k = n - 1; k >= 0; k--, v >>= 8) r[k] = (byte)v;
        return r;
    }

    /// <summary>
    /// The tag number comes from the value's declared Type, while the encoding follows the CLR type
    /// of Value, so a uint declared as Enumerated is written under that tag with unsigned encoding.
    /// Null and bool ignore Type: null is always 0x00, and a Boolean is tag 1 with its value in the
    /// length bits (0x10 or 0x11) and no content octets.
    /// </summary>
    public static void AppValue(List<byte> b, BACnetValue v)
    {
        int tag = (int)v.Type;
        switch (v.Value)
        {
            case null:     b.Add(0x00); break;
            case bool x:   b.Add((byte)(x ? 0x11 : 0x10)); break;
            case uint x:   Data(b, tag, false, Minimal(x, false)); break;
            case int x:    Data(b, tag, false, Minimal(x, true)); break;
            case float x:  var f = new byte[4]; BinaryPrimitives.WriteSingleBigEndian(f, x); Data(b, tag, false, f); break;
            case double x: var d = new byte[8]; BinaryPrimitives.WriteDoubleBigEndian(d, x); Data(b, tag, false, d); break;
            case string x: Data(b, tag, false, [0, .. Encoding.UTF8.GetBytes(x)]); break; // character set 0: UTF-8
            // Any other CLR type throws ArgumentException, not FormatException.
            default: throw new ArgumentException($"No encoding for {v.Value.GetType().Name}");
        }
    }

    // ── Decoding ──────────────────────────────────────────────────────────────

    /// <summary>Reads tags from an APDU; malformed data throws FormatException or IndexOutOfRangeException.</summary>
    public sealed class Reader(byte[] data, int pos)
    {
        /// <summary>
        /// The caller sets the start past the fixed APDU header, for example 2 for Who-Is or 4 for
        /// confirmed requests. Every read advances this cursor.
        /// </summary>
        private int _pos = pos;
        public bool AtEnd => _pos >= data.Length;

        /// <summary>The next tag's header; Length is -1 for an opening and -2 for a closing tag.</summary>
        public (int Tag, bool Context, int Length) Header()
        {
            // The first octet holds the tag number in its high nibble, the class bit 0x08, and a
            // 3-bit length/value/type field. Reading past the end throws IndexOutOfRangeException.
            byte h = data[_pos++];
            int tag = h >> 4, lvt = h & 7;
            // A nibble of 15 means the real tag number is in the next octet.
            if (tag == 15) tag = data[_pos++];
            bool context = (h & 0x08) != 0;
            // On context tags, 6 means opening and 7 means closing, and 5 - lvt maps these to -1
            // and -2.
            if (context && lvt >= 6) return (tag, true, 5 - lvt);
            // A value of 5 means the length follows in the next octet; 254 there means a 2-octet
            // big-endian length follows, and 255 (a 4-octet length) is refused. For an application
            // Boolean the field is the value itself, which AppValue relies on.
            if (lvt == 5)
            {
                lvt = data[_pos++];
                if (lvt == 254) { lvt = data[_pos] << 8 | data[_pos + 1]; _pos += 2; }
                else if (lvt == 255) throw new FormatException("Value too long");
            }
            return (tag, context, lvt);
        }

        /// <summary>
        /// Peek restores the cursor, so the same tag is read again by the next call; Write uses
        /// this to test for the optional array index.
        /// </summary>
        public (int Tag, bool Context, int Length) Peek()
        {
            int p = _pos;
            var h = Header();
            _pos = p;
            return h;
        }

        public byte[] Bytes(int n)
        {
            // A negative count or one that runs past the data throws FormatException rather than
            // IndexOutOfRangeException. The result is a copy.
            if (n < 0 || _pos + n > data.Length) throw new FormatException("Truncated value");
            var r = data[_pos..(_pos + n)];
            _pos += n;
            return r;
        }

        /// <summary>
        /// Reads 1 to 4 octets big-endian, so { 0x05, 0xC4 } gives 1476; empty values and those
        /// over 4 octets throw, since a uint cannot hold them.
        /// </summary>
        public static uint ToUnsigned(byte[] d)
        {
            if (d.Length is 0 or > 4) throw new FormatException("Unsigned value of " + d.Length + " octets");
            uint v = 0;
            foreach (var x in d) v = v << 8 | x;
            return v;
        }

        /// <summary>A context tag with this number holding an unsigned value (object identifiers too).</summary>
        public uint Context(int tag)
        {
            // The tag must be a context tag with this number and a real length, not an opening or
            // closing tag, and its content must be 1 to 4 octets.
            var h = Header();
            if (!h.Context || h.Tag != tag || h.Length < 0) throw new FormatException($"Expected context tag {tag}");
            return ToUnsigned(Bytes(h.Length));
        }

        /// <summary>
        /// openOrClose is -1 for an opening tag and -2 for a closing tag, matching Header's
        /// lengths. A context number that matches but has a positive length is also refused.
        /// </summary>
        public void Expect(int tag, int openOrClose)
        {
            var h = Header();
            if (h.Tag != tag || h.Length != openOrClose) throw new FormatException($"Expected {(openOrClose == -1 ? "opening" : "closing")} tag {tag}");
        }

        public BACnetValue AppValue()
        {
            var (tag, context, len) = Header();
            if (context) throw new FormatException("Expected an application tag");
            var type = (BACnetDataType)tag;
            // A Boolean has no content octets, so it returns before Bytes. Its length field is
            // nonzero for true.
            if (type == BACnetDataType.Boolean) return new(type, len != 0);
            var d = Bytes(len);
            // A signed value is sign-extended by shifting its top octet's sign bit into bit 31 and
            // shifting back arithmetically. For example, FF 7F becomes 0xFF7F0000 and then -129.
            // Real needs exactly 4 octets and Double exactly 8. A character string's first octet
            // selects the set: 0 is UTF-8, 4 is UCS-2 big-endian, and any other value is read as
            // Latin-1. Null consumes its octets and yields null, and any other type or length
            // throws FormatException.
            object? value = type switch
            {
                BACnetDataType.Null => null,
                BACnetDataType.UnsignedInteger or BACnetDataType.Enumerated => ToUnsigned(d),
                BACnetDataType.SignedInteger when d.Length is > 0 and <= 4 =>
                    (int)(ToUnsigned(d) << (32 - 8 * d.Length)) >> (32 - 8 * d.Length),
                BACnetDataType.Real when len == 4 => BinaryPrimitives.ReadSingleBigEndian(d),
                BACnetDataType.Double when len == 8 => BinaryPrimitives.ReadDoubleBigEndian(d),
                BACnetDataType.CharacterString when len > 0 => d[0] switch
                {
                    0 => Encoding.UTF8.GetString(d, 1, len - 1),
                    4 => Encoding.BigEndianUnicode.GetString(d, 1, len - 1),
                    _ => Encoding.Latin1.GetString(d, 1, len - 1)
                },
                _ => throw new FormatException($"Unsupported application tag {tag} ({len} octets)")
            };
            return new(type, value);
        }
    }

    // ── Names of the standard's enumerations, for messages ─────────────────────

    private static readonly string[] ErrorClasses =
        ["device", "object", "property", "resources", "security", "services", "vt", "communication"];

    /// <summary>
    /// Only the codes listed here have names; others show as their decimal number in ErrorText.
    /// </summary>
    private static readonly Dictionary<uint, string> ErrorCodes = new()
    {
        [0] = "other", [2] = "configuration-in-progress", [3] = "device-busy", [9] = "invalid-data-type",
        [27] = "read-access-denied", [29] = "service-request-denied", [30] = "timeout",
        [31] = "unknown-object", [32] = "unknown-property", [36] = "unsupported-object-type",
        [37] = "value-out-of-range", [40] = "write-access-denied", [42] = "invalid-array-index",
        [50] = "property-is-not-an-array"
    };

    /// <summary>
    /// Indexed by reason number, so the order must follow the standard's numbering.
    /// </summary>
    private static readonly string[] RejectReasons =
        ["other", "buffer-overflow", "inconsistent-parameters", "invalid-parameter-data-type", "invalid-tag",
         "missing-required-parameter", "parameter-out-of-range", "too-many-arguments", "undefined-enumeration",
         "unrecognized-service"];

    private static readonly string[] AbortReasons =
        ["other", "buffer-overflow", "invalid-apdu-in-this-state", "preempted-by-higher-priority-task",
         "segmentation-not-supported"];

    /// <summary>
    /// Numbers past the end of the table are shown in decimal.
    /// </summary>
    private static string Name(IReadOnlyList<string> names, uint n) => n < names.Count ? names[(int)n] : n.ToString();

    /// <summary>
    /// For example, ErrorText(2, 32) gives "BACnet Error: class property, code unknown-property".
    /// </summary>
    public static string ErrorText(uint errorClass, uint errorCode) =>
        $"BACnet Error: class {Name(ErrorClasses, errorClass)}, code {(ErrorCodes.TryGetValue(errorCode, out var c) ? c : errorCode.ToString())}";

    public static string RejectText(byte reason) => $"BACnet Reject: {Name(RejectReasons, reason)}";
    public static string AbortText(byte reason) => $"BACnet Abort: {Name(AbortReasons, reason)}";
}
