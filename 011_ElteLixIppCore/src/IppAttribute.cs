/*
 * Models one IPP attribute as a singly linked chain of wire records, each holding a tag, raw name
 * bytes and raw value bytes. Additional values follow as nodes with empty names. A collection is
 * flattened to a BegCollection node, then a MemberAttributeName node plus value nodes per member,
 * then an EndCollection node. The constructors turn .NET values into this chain through
 * GetRawValueBytes, GetBytes serializes it, and Parse rebuilds it from wire bytes with
 * BinaryBytesReaderBE. GetValue walks the chain back into .NET values through GetSingleValue,
 * which advances a by-ref cursor node by node.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace ElteLix.IppCore
{
    /// <summary>
    /// Represents an IPP attribute.
    /// </summary>
    public class IppAttribute
    {
        /// <summary>
        /// Shared zero-length array used for the empty names of additional values and the empty
        /// values of collection markers; no shown code writes into it.
        /// </summary>
        private static readonly byte[] EmptyBytes = new byte[] { };

        /// <summary>
        /// Maps attribute names to enum types, so enum strings can be parsed in GetRawValueBytes
        /// and integers shown as member names in InternalDump; lookups use the default
        /// case-sensitive comparer.
        /// </summary>
        private static Dictionary<string, Type> KnownEnumTypes = new Dictionary<string, Type>() {
            { "printer-state"                   , typeof(PrinterState)},
            { "operations-supported"            , typeof(IppOperation) },
            { "job-state"                       , typeof(JobState)},
            { "finishings"                      , typeof(Finishings) },
            { "finishings-default"              , typeof(Finishings) },
            { "finishings-supported"            , typeof(Finishings) },
            { "print-quality"                   , typeof(PrintQuality) },
            { "print-quality-supported"         , typeof(PrintQuality) },
            { "print-quality-default"           , typeof(PrintQuality) },
            { "orientation-requested"           , typeof(OrientationRequested) },
            { "orientation-requested-default"   , typeof(OrientationRequested) },
            { "orientation-requested-supported" , typeof(OrientationRequested) },
        };

        /// <summary>
        /// Cache for ToString, cleared by SetNextValue.
        /// </summary>
        string text = null;

        /// <summary>
        /// Wraps raw wire bytes as given, without copying them or checking that they fit the tag;
        /// Parse and the collection code build chain nodes with it.
        /// </summary>
        public IppAttribute(IppAttributeTag tag, byte[] nameBytes, byte[] valueBytes)
        {
            if (nameBytes == null)
                throw new ArgumentNullException( "nameBytes");
            if (valueBytes == null)
                throw new ArgumentNullException( "valueBytes");

            Tag = tag;
            NameRawBytes = nameBytes;
            ValueRawBytes = valueBytes;
        }

        /// <summary>
        /// Builds this node and any linked nodes from a .NET value: a byte array is copied, an
        /// array becomes one node per element, a Collection becomes its encoded member sequence,
        /// and any other value goes through GetRawValueBytes.
        /// </summary>
        public IppAttribute(IppAttributeTag tag, string name, object value)
        {
            if (name == null)
                throw new ArgumentNullException("name");

            Tag = tag;

            NameRawBytes = Encoding.UTF8.GetBytes(name);
            if (value is byte[])
            {
                // Cloned so later changes to the caller's array don't alter the attribute.
                ValueRawBytes = (byte[])(value as byte[]).Clone();
            }
            else if (value is Array)
            {
                /*
                 * Process array into linked list
                 */

                IppAttribute head = null;

                // An empty array leaves this single node with an empty value and no next node.
                ValueRawBytes = EmptyBytes;

                // After each element, head points at the current last node of the chain so the
                // next element is appended after it.
                foreach (var memberOrValue in value as Array)
                {
                    var v = memberOrValue as Collection;
                    if (v != null)
                    {
                        // Encodes the member Collection as its own chain whose first node is a
                        // nameless BegCollection.
                        var t = new IppAttribute(IppAttributeTag.BegCollection, "", v);
                        if (head == null)
                        {
                            // For the first element this node itself stands in for the
                            // BegCollection start, so t's first node is dropped and only its
                            // members and EndCollection are attached.
                            head = NextValue = t.NextValue;
                        }
                        else
                        {
                            // Later collections are linked whole; their nameless BegCollection
                            // node marks an additional value.
                            head = head.NextValue = t;
                        }
                    }
                    else
                    {
                        // The recursion only computes the value bytes for one element, and a
                        // itself is never linked into the chain.
                        var a = new IppAttribute(tag, name, memberOrValue);
                        if (head == null)
                        {
                            // The first plain element fills this node's value and later ones
                            // become nameless nodes, so Integer with new[] {1, 2} gives this node
                            // 00 00 00 01 followed by a nameless node holding 00 00 00 02.
                            head = this;

                            head.ValueRawBytes = a.ValueRawBytes;
                        }
                        else
                        {
                            head.NextValue = new IppAttribute(a.Tag, EmptyBytes, a.ValueRawBytes);
                        }
                    }

                    // Moves head past everything just appended, including a collection's members
                    // and its EndCollection.
                    head = GetTail(head);
                }

            }
            else if (value is Collection)
            {
                if (tag != IppAttributeTag.BegCollection)
                    throw new ArgumentException("Attribute tag must be Collection when value is an IPP Collection");

                /*
                    o TAG
                    o name-length (value is zero for additional values)
                    o name
                    o value-length (value is zero for all member attribute values and the "end-collection" attribute value)
                    o value
                */

                ValueRawBytes = EmptyBytes;

                // The chain becomes BegCollection (this node), then for each member a
                // MemberAttributeName node holding the member's name followed by the member's
                // nameless value nodes, and finally an EndCollection node.
                var tail = this;

                foreach (var e in value as Collection)
                {
                    tail = AppendCollectionEntry(tail, e);
                }

                // Closing marker with an empty name and an empty value; GetCollection stops when
                // it reaches it.
                tail = tail.NextValue = new IppAttribute(IppAttributeTag.EndCollection, EmptyBytes, EmptyBytes);
            }
            else
            {
                ValueRawBytes = GetRawValueBytes(tag, name, value);
            }
        }

        /// <summary>
        /// Copies one node, or with cloneLinks the whole chain recursively; the byte arrays are
        /// shared with attr, not copied.
        /// </summary>
        IppAttribute(IppAttribute attr, bool cloneLinks = false)
        {
            if (attr == null)
                throw new ArgumentNullException("attr");

            Tag = attr.Tag;
            NameRawBytes = attr.NameRawBytes;
            ValueRawBytes = attr.ValueRawBytes;

            if (cloneLinks && attr.NextValue != null)
            {
                NextValue = new IppAttribute(attr.NextValue, cloneLinks);
            }
        }

        /// <summary>
        /// Gets the tag of this attribute.
        /// </summary>
        public IppAttributeTag Tag { get; private set; }

        /// <summary>
        /// Gets the raw name bytes of this attribute.
        /// </summary>
        public byte[] NameRawBytes { get; private set; }

        /// <summary>
        /// Gets the raw value bytes of this attribute.
        /// </summary>
        public byte[] ValueRawBytes { get; private set; }

        /// <summary>
        /// Gets the next value of this attribute.
        /// </summary>
        public IppAttribute NextValue { get; private set; }

        /// <summary>
        /// Gets the name of this attribute.
        /// </summary>
        public string Name { get { return Encoding.UTF8.GetString(NameRawBytes, 0, NameRawBytes.Length); } }

        /// <summary>
        /// Gets the value of first element of this attribute. If this attribute holds an array, call <code><see cref="GetValue{T}"/></code> and cast the result to array of <code>T</code>.
        /// </summary>
        /// <typeparam name="T">The type of value. For <code>Collection</code> type, use <code><see cref="Collection"/></code></typeparam>
        /// <returns>Value, or default(T) if such conversion is not possible</returns>
        public T GetValueNoThrow<T>()
        {
            // Any exception from decoding, including an unexpected tag or too few value bytes,
            // yields default(T).
            try
            {
                return GetValue<T>();
            }
            catch
            {
                return default(T);
            }
        }

        /// <summary>
        /// Gets the value of first element of this attribute. If this attribute holds an array, call <code><see cref="GetValue{T}"/></code> and cast the result to array of <code>T</code>.
        /// </summary>
        /// <typeparam name="T">The type of value. For <code>Collection</code> type, use <code><see cref="Collection"/></code></typeparam>
        public T GetValue<T>()
        {
            // Array targets other than byte[] decode every node of the chain, then copy the values
            // into a typed array; Array.Copy unboxes each object, so an element type that doesn't
            // match the decoded values throws.
            if (typeof(T).IsArray && typeof(T) != typeof(byte[]))
            {
                var vals = GetMultipleValues(typeof(T).GetElementType());
                var arr = Array.CreateInstance(typeof(T).GetElementType(), vals.Length);
                Array.Copy(vals, arr, vals.Length);

                return (T)(object)arr;
            }
            else
            {
                // A NoValue node with no bytes yields default(T) directly, because decoding gives
                // null there, and null can't be unboxed into a value type.
                if (Tag == IppAttributeTag.NoValue && ValueRawBytes.Length == 0)
                    return default(T);

                // head is passed by ref and moved along the chain, but only the first decoded
                // value is returned.
                IppAttribute head = this;

                return (T)GetSingleValue(typeof(T), ref head);
            }
        }

        /// <summary>
        /// Gets the raw bytes of this attribute for wire transfer.
        /// </summary>
        /// <returns></returns>
        public byte[] GetBytes()
        {
            // Writes the tag, a two-byte name length, the name, a two-byte value length and the
            // value, then appends the next node's bytes recursively. The short casts keep the low
            // 16 bits, so lengths up to 65535 still produce their correct wire bytes.
            List<byte> result = new List<byte>();
            result.Add((byte)Tag);
            result.AddRange(BinaryReaderBE.GetBytes((short)NameRawBytes.Length));
            result.AddRange(NameRawBytes);
            result.AddRange(BinaryReaderBE.GetBytes((short)ValueRawBytes.Length));
            result.AddRange(ValueRawBytes);
            if (NextValue != null)
            {
                result.AddRange(NextValue.GetBytes());
            }

            return result.ToArray();
        }

        public static IppAttribute Parse(byte[] bytes)
        {
            /*
             * attribute = value-tag
             *             name-length
             *             name
             *             value-length
             *             value
             */

            var r = new BinaryBytesReaderBE(bytes);

            IppAttribute head = null;
            IppAttribute tail = null;

            // Each pass reads one wire record. Arguments are evaluated left to right, so the tag
            // is read first, then the name length and name, then the value length and value.
            while (!r.EOF)
            {
                var attr = new IppAttribute((IppAttributeTag)r.ReadByte(),
                                            r.ReadBytes(r.ReadInt16()),
                                            r.ReadBytes(r.ReadInt16()));

                if (head == null)
                {
                    tail = head = attr;
                }
                else
                {
                    // Only nameless records may follow the first one, so the input must hold a
                    // single attribute with its additional values; a second named record throws.
                    if (attr.NameRawBytes.Length == 0)
                    {
                        tail = tail.NextValue = attr;
                    }
                    else
                    {
                        throw new InvalidOperationException();
                    }
                }
            }

            return head;
        }

        /// <summary>
        /// Returns null for names not in KnownEnumTypes.
        /// </summary>
        public static Type GetEnumTypeForKnownAttribute(string name)
        {
            if (!KnownEnumTypes.TryGetValue(name, out var ret))
                return null;

            return ret;
        }

        /// <summary>
        /// Dumps the attribute value to a string. Call this method with a debuggin breakpoint to display a readable value.
        /// </summary>
        /// <returns></returns>
        public string Dump()
        {
            return InternalDump();
        }

        /// <summary>
        /// Encodes one scalar value for the given tag; name is used only to find the enum type for
        /// Enum strings and in error text.
        /// </summary>
        private static byte[] GetRawValueBytes(IppAttributeTag tag, string name, object value)
        {
            switch (tag)
            {
                case IppAttributeTag.Unsupported:
                case IppAttributeTag.Unknown:
                case IppAttributeTag.NoValue:
                    // The literal string "null" is accepted the same way as a null reference.
                    if (value == null || value as string == "null")
                        return EmptyBytes;
                    else
                        throw new ArgumentException("value must be null for 'Unsupported', 'Unknown', or 'NoValue' attribute.");

                case IppAttributeTag.Integer:
                    // Convert.ToInt32 accepts boxed numbers, numeric strings and enum members, and
                    // the result is written as four bytes, high byte first.
                    return BinaryReaderBE.GetBytes(Convert.ToInt32(value));
                case IppAttributeTag.Boolean:
                    return new[] { Convert.ToBoolean(value) ? (byte)1 : (byte)0 };

                case IppAttributeTag.Enum:
                    var intVal = 0;
                    // Numbers and enum members convert directly. Strings are tried first as
                    // decimal, then as a dash-separated member name of the enum registered for
                    // this attribute, so "print-quality" with "high" looks up a member named High
                    // in PrintQuality.
                    if (value is ValueType)
                    {
                        intVal = Convert.ToInt32(value);
                    }
                    else if (value is string)
                    {
                        if (!int.TryParse(value as string, out intVal))
                        {
                            if (KnownEnumTypes.TryGetValue(name, out var type))
                            {
                                intVal = Convert.ToInt32(Enum.Parse(type, IppFormatter.DashSeparatedToCamelCase((string)value)));
                            }
                            else
                            {
                                throw new ArgumentException("Cannot parse enum string. Attribute '" + name + "' is not registered as a wellknown enum type.");
                            }
                        }
                    }
                    else
                    {
                        throw new ArgumentException("Invalid value type for 'Enum' attribute.");
                    }

                    return BinaryReaderBE.GetBytes(intVal);

                case IppAttributeTag.OctetString:

                    // A byte[] value doesn't reach this case through the public constructor, which
                    // copies arrays itself; strings are read as hex.
                    if (value == null)
                        return EmptyBytes;

                    if (value as string != null)
                    {
                        var data = new List<byte>();
                        int? firstDigit = null;

                        // Characters other than 0-9 and A-F are skipped and digits are paired high
                        // then low, so "0a:ff" gives 0A FF; a final unpaired digit is dropped.
                        foreach (var ch in ((string)value).ToUpper())
                        {
                            var digit = (ch >= '0' && ch <= '9') ? ch - '0' :
                                        (ch >= 'A' && ch <= 'F') ? ch - 'A' + 10 : -1;

                            if (digit >= 0)
                            {
                                if (firstDigit != null)
                                {
                                    data.Add((byte)(firstDigit.Value * 0x10 + digit));
                                    firstDigit = null;
                                }
                                else
                                {
                                    firstDigit = digit;
                                }
                            }
                        }

                        return data.ToArray();
                    }
                    else
                    {
                        throw new ArgumentException("Invalid value for 'OctetString' attribute. Pass a byte[] or a valid hex string.");
                    }

                case IppAttributeTag.DateTime:

                    // Both paths produce the eleven-byte layout from DateTimeOffsetToBytes; a null
                    // or unparsable string throws.
                    if (value is System.DateTimeOffset && value as string == null)
                    {
                        var dt = (System.DateTimeOffset)value;

                        return DateTimeOffsetToBytes(dt);
                    }
                    else if (System.DateTimeOffset.TryParse(value as string, out var dto))
                    {
                        return DateTimeOffsetToBytes(dto);
                    }
                    else
                    {
                        throw new ArgumentException("Invalid value for 'DateTime' attribute. Pass a DateTimeOffset value, or a valid string.");
                    }

                case IppAttributeTag.Resolution:
                    if (value is Resolution res)
                    {
                        // Nine bytes: cross-feed resolution and feed resolution as four bytes
                        // each, then the unit byte.
                        return BinaryReaderBE.GetBytes((int)res.CrossFeedResolution)
                            .Concat(BinaryReaderBE.GetBytes((int)res.FeedResoltion))
                            .Concat(new[] { res.Unit })
                            .ToArray();
                    }
                    else
                    {
                        throw new System.ArgumentException("Value must be Resolution for 'Resolution' attribute");
                    }

                case IppAttributeTag.RangeOfInteger:
                    if (value is RangeOfIntegers range)
                    {
                        // Eight bytes: the lower bound, then the upper bound.
                        return BinaryReaderBE.GetBytes(range.LowerBound)
                            .Concat(BinaryReaderBE.GetBytes(range.UpperBound))
                            .ToArray();
                    }
                    else
                    {
                        throw new System.ArgumentException("Value must be RangeOfInteger for 'RangeOfInteger' attribute");
                    }

                case IppAttributeTag.TextWithLanguage:
                case IppAttributeTag.NameWithLanguage:
                case IppAttributeTag.TextWithoutLanguage:
                case IppAttributeTag.NameWithoutLanguage:
                    if (value is string str)
                    {
                        var data = Encoding.UTF8.GetBytes(str);

                        // The with-language forms write a two-byte length and the fixed language
                        // "en", then a two-byte length and the text, so "A4" becomes 00 02 'e' 'n'
                        // 00 02 'A' '4'.
                        if (tag == IppAttributeTag.TextWithLanguage ||
                            tag == IppAttributeTag.NameWithLanguage)
                        {
                            const string lang = "en";
                            var langBytes = Encoding.UTF8.GetBytes(lang);
                            return BinaryReaderBE.GetBytes((short)langBytes.Length)
                                .Concat(langBytes)
                                .Concat(BinaryReaderBE.GetBytes((short)data.Length))
                                .Concat(data)
                                .ToArray();
                        }
                        else
                        {
                            return data;
                        }
                    }
                    else
                    {
                        throw new System.ArgumentException("Value must be string for 'Text' and 'Name' attribute");
                    }

                case IppAttributeTag.Keyword:
                    if (value is string keyword)
                    {
                        return Encoding.UTF8.GetBytes(keyword);
                    }
                    else if (value is Enum keywordEnum)
                    {
                        return Encoding.UTF8.GetBytes(IppFormatter.CamelCaseToDashSeparated(Convert.ToString(keywordEnum)));
                    }
                    else
                    {
                        throw new System.ArgumentException("Value must be string or enum for 'Keyword' attribute");
                    }

                case IppAttributeTag.Uri:

                    // A Uri instance is written as its ToString text without the absolute check;
                    // any other value must form an absolute URI.
                    var val = Convert.ToString(value);

                    if (value is Uri || Uri.TryCreate(val, UriKind.Absolute, out _))
                    {
                        return Encoding.UTF8.GetBytes(val);
                    }
                    else
                    {
                        throw new System.ArgumentException("Value must be Uri or valid uri string for 'Uri' attribute");
                    }

                case IppAttributeTag.UriScheme:
                case IppAttributeTag.Charset:
                case IppAttributeTag.NaturalLanguage:
                case IppAttributeTag.MimeMediaType:
                case IppAttributeTag.MemberAttributeName:
                    if (value is string stringValue)
                    {
                        return Encoding.UTF8.GetBytes(stringValue);
                    }
                    else
                    {
                        throw new System.ArgumentException(String.Format("Value must be string for '{0}' attribute", tag));
                    }

                // Collection markers given a non-Collection value, and any unlisted tag, throw
                // here.
                default:
                    throw new System.NotSupportedException(string.Format("Attribute type '{0}' is not supported.", tag));
            }
        }

        /// <summary>
        /// Returns attr itself when it has no next node.
        /// </summary>
        private static IppAttribute GetTail(IppAttribute attr)
        {
            while (attr.NextValue != null)
                attr = attr.NextValue;

            return attr;
        }

        /// <summary>
        /// Copies the entry chain first so that clearing the name doesn't change the caller's
        /// attribute. It then links a MemberAttributeName node that carries the name as its value,
        /// followed by the nameless copy, and returns the new tail.
        /// </summary>
        private static IppAttribute AppendCollectionEntry(IppAttribute tail, IppAttribute entry)
        {
            var entryClone = new IppAttribute(entry, true);

            tail = tail.NextValue = new IppAttribute(IppAttributeTag.MemberAttributeName, EmptyBytes, entryClone.NameRawBytes);
            entryClone.NameRawBytes = EmptyBytes;

            tail = tail.NextValue = entryClone;

            tail = GetTail(tail);

            return tail;
        }

        /// <summary>
        /// Decodes the node at head by its tag, then moves head to the following node, so repeated
        /// calls walk a chain one value at a time; a BegCollection consumes everything through its
        /// EndCollection.
        /// </summary>
        private static object GetSingleValue(ref IppAttribute head)
        {
            object ret;

            switch (head.Tag)
            {
                case IppAttributeTag.Integer:
                    // Only the first four bytes are read, and static ReadInt32 keeps the sign, so
                    // FF FF FF FE gives -2.
                    ret = BinaryReaderBE.ReadInt32(head.ValueRawBytes, 0);
                    break;
                case IppAttributeTag.Boolean:
                    ret = head.ValueRawBytes[0] != 0;
                    break;
                case IppAttributeTag.Enum:
                    // Folds all the value bytes high first, so 00 00 00 03 gives 3.
                    ret = head.ValueRawBytes.Aggregate(0, (s, b) => s * 0x100 + b);
                    break;
                case IppAttributeTag.OctetString:
                    ret = head.ValueRawBytes;
                    break;
                case IppAttributeTag.Resolution:
                    var xFeedResolution = BinaryReaderBE.ReadInt32(head.ValueRawBytes, 0);
                    var feedResolution = (uint)BinaryReaderBE.ReadInt32(head.ValueRawBytes, 4);
                    var unit = head.ValueRawBytes[8];

                    ret = new Resolution((uint)xFeedResolution, feedResolution, unit);
                    break;
                case IppAttributeTag.RangeOfInteger:
                    var lower = BinaryReaderBE.ReadInt32(head.ValueRawBytes, 0);
                    var upper = BinaryReaderBE.ReadInt32(head.ValueRawBytes, 4);
                    ret = new RangeOfIntegers(lower, upper);
                    break;
                case IppAttributeTag.DateTime:
                    ret = BytesToDateTimeOffset(head.ValueRawBytes);
                    break;

                case IppAttributeTag.TextWithLanguage:
                case IppAttributeTag.NameWithLanguage:
                    var r = new BinaryBytesReaderBE(head.ValueRawBytes);
                    // The value holds a two-byte language length, the language, a two-byte text
                    // length and the text; only the text is returned.
                    var language = r.ReadBytes(r.ReadInt16());
                    var textBytes = r.ReadBytes(r.ReadInt16());
                    var languageString = Encoding.UTF8.GetString(language);
                    ret = Encoding.UTF8.GetString(textBytes);
                    break;

                case IppAttributeTag.Uri:
                    var s = Encoding.UTF8.GetString(head.ValueRawBytes, 0, head.ValueRawBytes.Length);
                    // Empty text yields null; any other text must form a URI or the Uri
                    // constructor throws.
                    ret = String.IsNullOrEmpty(s) ? null : new Uri(s);
                    break;

                case IppAttributeTag.TextWithoutLanguage:
                case IppAttributeTag.NameWithoutLanguage:
                case IppAttributeTag.Keyword:
                case IppAttributeTag.UriScheme:
                case IppAttributeTag.Charset:
                case IppAttributeTag.NaturalLanguage:
                case IppAttributeTag.MimeMediaType:
                case IppAttributeTag.MemberAttributeName:
                    ret = Encoding.UTF8.GetString(head.ValueRawBytes, 0, head.ValueRawBytes.Length);
                    break;

                case IppAttributeTag.BegCollection:
                    // GetCollection leaves head on the EndCollection node, which the step below
                    // then skips.
                    ret = GetCollection(ref head);
                    break;

                default:
                    // Tags without a decoder, such as NoValue or Unknown, yield null.
                    ret = null;
                    break;
            }

            head = head.NextValue;

            return ret;
        }

        // head = BegCollection
        private static Collection GetCollection(ref IppAttribute head)
        {
            // Each member is rebuilt as a detached copy that takes its name from the value of the
            // preceding MemberAttributeName node, and the source chain is left untouched. A chain
            // that ends before an EndCollection throws NullReferenceException.
            var col = new Collection();

            while (true)
            {
                // Member-attribute outter header
                head = head.NextValue;

                if (head.Tag == IppAttributeTag.EndCollection)
                {
                    break;
                }

                /*
                    o TAG
                    o name-length (value is zero for additional values)
                    o name
                    o value-length (value is zero for all member attribute values and the "end-collection" attribute value)
                    o value
                */

                // keep value bytes for start header
                var startValueBytes = head.ValueRawBytes;

                // Member attribute
                head = head.NextValue;
                // The value node is copied without links and given the member name, because on the
                // wire its own name is empty.
                var memberAttribute = new IppAttribute(head, false) { NameRawBytes = startValueBytes };
                col.Add(memberAttribute);

                // level counts the nested collections still open; while it is above zero, every
                // node belongs to this member, including inner MemberAttributeName and
                // EndCollection markers.
                var level = memberAttribute.Tag == IppAttributeTag.BegCollection ? 1 : 0;

                // A member stops at the next MemberAttributeName or EndCollection at level 0. For
                // the chain Beg, Name(m), Int 1, Int 2, End, member m gets the values 1 and 2, and
                // the outer loop then meets End.
                while ((level > 0) ||
                        (head.NextValue.Tag != IppAttributeTag.MemberAttributeName &&
                         head.NextValue.Tag != IppAttributeTag.EndCollection))
                {
                    memberAttribute.NextValue = new IppAttribute(head = head.NextValue, false);
                    memberAttribute = memberAttribute.NextValue;

                    if (memberAttribute.Tag == IppAttributeTag.EndCollection)
                        level--;
                    if (memberAttribute.Tag == IppAttributeTag.BegCollection)
                        level++;
                }
            }

            return col;
        }

        /// <summary>
        /// Clears the cached dump so the next ToString reflects the new link.
        /// </summary>
        internal void SetNextValue(IppAttribute next)
        {
            NextValue = next;

            text = null;
        }

        /// <summary>
        /// Reads the eleven-byte layout: a two-byte year, then month, day, hour, minute, second,
        /// tenths of a second, a '+' or '-' sign byte, and the offset hours and minutes. Tenths 7
        /// become 700 ms, and '-', 5, 30 give an offset of -05:30.
        /// </summary>
        private static DateTimeOffset BytesToDateTimeOffset(byte[] bytes)
        {
            var utc = new TimeSpan(bytes[9], bytes[10], 0);

            return new DateTimeOffset(
                BinaryReaderBE.ReadInt16(bytes, 0),
                bytes[2], bytes[3],
                bytes[4], bytes[5], bytes[6],
                bytes[7] * 100,
                bytes[8] == '-' ? utc.Negate() : utc);
        }

        /// <summary>
        /// Inverse of BytesToDateTimeOffset. Milliseconds are cut to tenths, so 789 ms is stored as
        /// 7 and read back as 700, and a negative offset is stored as its magnitude with a '-' sign
        /// byte.
        /// </summary>
        private static byte[] DateTimeOffsetToBytes(DateTimeOffset dto)
        {
            var utc = dto.Offset;
            var sign = utc < TimeSpan.Zero;
            if (sign)
                utc = utc.Negate();

            return new[]
            {
                (byte)(dto.Year / 0x100),
                (byte)(dto.Year % 0x100),

                (byte)dto.Month,
                (byte)dto.Day,
                (byte)dto.Hour,
                (byte)dto.Minute,
                (byte)dto.Second,
                (byte)(dto.Millisecond / 100),
                (byte)(sign ? '-' : '+'),
                (byte)utc.Hours,
                (byte)utc.Minutes,
            };
        }

        /// <summary>
        /// Asking for byte[] returns the raw value bytes for any tag; otherwise the tag decoder
        /// runs and its result is then adapted to type.
        /// </summary>
        static object GetSingleValue(Type type, ref IppAttribute head)
        {
            object o;
            if (type == typeof(byte[]))
            {
                o = head.ValueRawBytes;
                head = head.NextValue;
            }
            else
            {
                o = GetSingleValue(ref head);
            }

            // Enum targets accept decoded integers through Enum.ToObject, which also takes numbers
            // with no named member, and keyword strings converted from dash-separated to camel
            // case.
            if (typeof(Enum).IsAssignableFrom(type))
            {
                if (o is int intVal)
                {
                    return Enum.ToObject(type, intVal);
                }
                else if (o is string stringVal)
                {
                    try
                    {
                        return Enum.Parse(type, IppFormatter.DashSeparatedToCamelCase(stringVal));
                    }
                    catch
                    {
                        // Enum types whose name ends in Keyword_Name get a message pointing to the
                        // string accessor; other parse failures rethrow the original exception.
                        if (type.Name.EndsWith("Keyword_Name"))
                        {
                            throw new InvalidOperationException("Cannot not deserialize unknown keyword|name as enum. Please get the value as string.");
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }

            // null passes unchanged for any requested type.
            if (o == null || type.IsAssignableFrom(o.GetType()))
                return o;

            // Lets octet strings be read as UTF-8 text.
            if (o is byte[] && type == typeof(string))
            {
                return Encoding.UTF8.GetString(o as byte[]);
            }

            throw new InvalidOperationException("GetSingleValue() cannot yield the desired type");
        }

        /// <summary>
        /// Adds one decoded value per step; a collection consumes all of its nodes, so a chain
        /// holding two collections yields two entries.
        /// </summary>
        private object[] GetMultipleValues(Type t)
        {
            var list = new List<object>();

            var head = this;
            while (head != null)
            {
                list.Add(GetSingleValue(t, ref head));
            }

            return list.ToArray();
        }

        /// <summary>
        /// The dump is cached after the first call until SetNextValue clears it.
        /// </summary>
        public override string ToString()
        {
            return text ?? (text = InternalDump());
        }

        private string InternalDump()
        {
            // Formats one decoded value: integers of registered enum attributes as member names,
            // byte arrays as dash-separated hex, collections and attributes as line arrays, and
            // DateTimeOffset in round-trip form.
            Func<object, object> convert = v =>
            {
                if (v is int && IppAttribute.KnownEnumTypes.ContainsKey(Name))
                {
                    return Convert.ToString(Enum.ToObject(IppAttribute.KnownEnumTypes[Name], v));
                }
                else if (v is byte[])
                {
                    return BitConverter.ToString(v as byte[]);
                }
                else if (v is IppAttribute valIA)
                {
                    return valIA.Dump()
                        .Split(new[] { "\r\n" }, StringSplitOptions.None);
                }
                else if (v is Collection valCol)
                {
                    return valCol.Dump();
                }
                else if (v is DateTimeOffset valDto)
                {
                    return valDto.ToString("o");
                }
                else
                {
                    return Convert.ToString(v);
                }
            };

            var parts = new List<string>();

            // A single value becomes one line. Several values become a header line followed either
            // by each collection's lines or by the values indented between braces.
            if (NextValue == null)
                parts.Add($"[{this.Tag}] {this.Name}:{convert(this.GetValue<object>())}");
            else
            {
                parts.Add($"[{this.Tag}] {this.Name}:");

                var list = GetMultipleValues(typeof(object));

                if (list.All(x => x is Collection))
                {
                    foreach (Collection col in list)
                    {
                        parts.AddRange(col.Dump());
                    }
                }
                else
                {
                    parts.Add("{");

                    foreach (var item in list)
                    {
                        var o = convert(item);
                        if (o as string[] != null)
                            parts.AddRange(o as string[]);
                        else
                            parts.Add("  " + o);
                    }

                    parts.Add("}");
                }
            }

            // Every line gets a two-space indent, so nested dumps gain two more spaces per level.
            return "  " + String.Join("\r\n  ", parts);
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class IppAttributeAttribute : Attribute
    {
        public IppAttributeTag Type { get; set; }
        public IppAttributeTag AlternativeType { get; set; }
        public int StringLength { get; set; }
        public Type EnumType { get; set; }
        public bool IsOneSetOf { get; set; }
        public RequiredByIpp RequiredBy { get; set; }
    }

    /// <summary>
    /// GetRawValueBytes encodes this as eight bytes, lower bound first; the constructor doesn't
    /// check the bounds against each other.
    /// </summary>
    [System.ComponentModel.TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]
    public class RangeOfIntegers
    {
        public RangeOfIntegers(int lower, int upper)
        {
            this.LowerBound = lower;
            this.UpperBound = upper;
        }

        public int LowerBound { get; private set; }

        public int UpperBound { get; private set; }

        public override string ToString()
        {
            return string.Format("[{0}, {1}]", this.LowerBound, this.UpperBound);
        }
    }

    /// <summary>
    /// Encoded as nine bytes (cross-feed, feed, unit); decoding reads the four-byte fields as int
    /// and casts them to uint.
    /// </summary>
    [System.ComponentModel.TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]
    public class Resolution
    {
        public const byte DPI = 3;

        public Resolution(uint xFeed, uint feed, byte unit)
        {
            CrossFeedResolution = xFeed;
            FeedResoltion = feed;
            Unit = unit;
        }

        /// <summary>
        /// Cross feed resolution.
        /// </summary>
        public uint CrossFeedResolution { get; private set; }

        /// <summary>
        /// Feed resolution; Valid only when Unit is DPI
        /// </summary>
        public uint FeedResoltion { get; private set; }

        /// <summary>
        /// Unit of the resolution; Use DPI here
        /// </summary>
        public byte Unit { get; private set; }

        public override string ToString()
        {
            return string.Format("{0} * {1} unit:{2}", CrossFeedResolution, FeedResoltion, Unit);
        }
    }

    /// <summary>
    /// Represents an IPP attribute value of type Collection.
    /// </summary>
    public class Collection : List<IppAttribute>
    {
        /// <summary>
        /// Returns the member dumps as lines wrapped in a pair of braces, so InternalDump can add
        /// them to its own line list.
        /// </summary>
        internal string[] Dump()
        {
            var parts = new List<string>();

            parts.Add("{");

            foreach (var item in this)
            {
                parts.AddRange(item.Dump().Split(new[] { "\r\n" }, StringSplitOptions.None));
            }

            parts.Add("}");
            return parts.ToArray();
        }

        /// <summary>
        /// Returns a string description of this collection.
        /// </summary>
        public override string ToString()
        {
            return $"Collection, count = {this.Count}";
        }
    }

    /// <summary>
    /// DashSeparatedToCamelCase&lt;T&gt; parses straight into enum T through DashSeparatedToEnum
    /// and throws FormatException on unknown names.
    /// </summary>
    static class IppFormatterExtensions
    {
        public static string CamelCaseToDashSeparated(this Enum e)
        {
            return IppFormatter.CamelCaseToDashSeparated(Convert.ToString(e));
        }

        public static T DashSeparatedToCamelCase<T>(this string str) where T : struct
        {
            return IppFormatter.DashSeparatedToEnum<T>(str);
        }
    }

    /// <summary>
    /// A collection of string/enum conversions used for IPP.
    /// </summary>
    public static class IppFormatter
    {
        /// <summary>
        /// Format camel case string to dash-separated one.
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string CamelCaseToDashSeparated(string str)
        {
            // Inserts a dash before each upper-case letter except at the start and lowercases
            // every character, so PrintQuality gives print-quality and a run of capitals such as
            // ABC gives a-b-c.
            var sb = new StringBuilder();
            foreach (var ch in str)
            {
                if (Char.IsUpper(ch) && sb.Length != 0)
                    sb.Append('-');

                sb.Append(Char.ToLower(ch));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Format dash-separated string to camel case one.
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string DashSeparatedToCamelCase(string str)
        {
            // Drops dashes and upper-cases the first letter of each part while lowercasing the
            // rest, so print-quality gives PrintQuality; leading or repeated dashes add nothing.
            var sb = new StringBuilder();
            var upperNext = true;
            foreach (var ch in str)
            {
                if (ch == '-')
                {
                    upperNext = true;
                }
                else
                {
                    sb.Append(upperNext ? Char.ToUpper(ch) : Char.ToLower(ch));
                    upperNext = false;
                }
            }

            return sb.ToString();
        }

        public static T DashSeparatedToEnum<T>(string str) where T : struct
        {
            // Enum.TryParse here is case-sensitive and also accepts numeric strings, so "3" parses
            // even with no matching member name.
            if (Enum.TryParse<T>(DashSeparatedToCamelCase(str), out var val))
                return val;
            else
                throw new FormatException("Cannot parse '" + str + "' to " + typeof(T));
        }
    }
}
