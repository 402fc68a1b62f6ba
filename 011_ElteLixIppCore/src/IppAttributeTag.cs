/*
 * Byte tags of the IPP encoding. Tags below 0x10 are delimiters and the 0x10 group marks
 * out-of-band values. The 0x20 group holds integer types, the 0x30 group octet-string types and
 * the 0x40 group character-string types.
 */
namespace ElteLix.IppCore
{
    public enum IppAttributeTag : byte
    {
        Reserved = 0x00, //reserved
        /// <summary>
        /// A member without an initializer takes the previous value plus one, so
        /// OperationAttributes is 0x01 and UnsupportedAttributes is 0x05.
        /// </summary>
        OperationAttributes, //x01
        JobAttributes, //x02
        EndOfAttributes, //x03
        PrinterAttributes, //x04
        UnsupportedAttributes, //x05
        ReservedForFuture, //x06
        ReservedForChunking = 0x0f,
        Unsupported = 0x10,
        ReservedForDefault = 0x11,
        Unknown = 0x12,
        NoValue = 0x13,
        ReservedForOutOfBand = 0x14,
        Reserved2 = 0x20,
        Integer = 0x21,
        /// <summary>
        /// Boolean is 0x22 and Enum 0x23 by the same rule.
        /// </summary>
        Boolean,
        Enum,
        ReservedForInteger = 0x24,
        OctetString = 0x30,
        /// <summary>
        /// Counting on from OctetString, DateTime is 0x31, up to NameWithLanguage at 0x36.
        /// </summary>
        DateTime,
        Resolution,
        RangeOfInteger,
        BegCollection,
        TextWithLanguage,
        NameWithLanguage,
        EndCollection = 0x37,
        Reserved3 = 0x40,
        TextWithoutLanguage = 0x41,
        /// <summary>
        /// NameWithoutLanguage is 0x42.
        /// </summary>
        NameWithoutLanguage,
        Reserved4 = 0x43,
        Keyword = 0x44,
        /// <summary>
        /// Counting on from Keyword, Uri is 0x45, MimeMediaType 0x49 and MemberAttributeName 0x4A.
        /// </summary>
        Uri,
        UriScheme,
        Charset,
        NaturalLanguage,
        MimeMediaType,
        MemberAttributeName,
        Reserved6 = 0x60
    }
}
