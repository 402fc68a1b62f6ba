using System;

namespace SecurePullPrint.JobParser
{
    /// <summary>
    /// This is a selected list of attribute values.
    /// Only for things we need to analyze in the stream.
    /// </summary>
    public enum Pcl6AttrId : short
    {
        PaletteDepth = 2,
        ColorSpace = 3,
        NullBrush = 4,
        NullPen = 5,
        PaletteData = 6,
        PaletteIndex = 7,
        PatternSelectID = 8,
        GrayLevel = 9,
        RGBColor = 11,
        PatternOrigin = 12,
        NewDestinationSize = 13,
        PrimaryArray = 14,
        PrimaryDepth = 15,
        AllObjectTypes = 29,
        TextObjects = 30,
        VectorObjects = 31,
        RasterObjects = 32,
        DeviceMatrix = 33,
        DitherMatrixDataType = 34,
        DitherOrigin = 35,
        MediaDestination = 36,
        MediaSize = 37,
        MediaSource = 38,
        MediaType = 39,
        Orientation = 40,                       // PortraitOriention 0; Landscape 1 ...
        PageAngle = 41,
        PageOrigin = 42,
        PageScale = 43,
        ROP3 = 44,
        TxMode = 45,
        CustomMediaSize = 47,
        CustomMediaSizeUnits = 48,
        PageCopies = 49,
        DitherMatrixSize = 50,
        DitherMatrixDepth = 51,
        SimplexPageMode = 52,
        DuplexPageMode = 53,                    // DuplexHorizontalBinding 0; DuplexVerticalBinding 1
        DuplexPageSide = 54,                    // FrontMediaSide 0; BackMediaSide 1
        ArcDirection = 65,                      // ClockWise 0; CounterClockWise 1
        BoundingBox = 66,
        DashOffset = 67,
        EllipseDimension = 68,
        EndPoint = 69,
        FillMode = 70,
        LineCapStyle = 71,
        LineJoinStyle = 72,                     // MiterJoin 0; RoundJoin; BevelJoin; NoJoin
        MiterLength = 73,
        LineDashStyle = 74,
        PenWidth = 75,
        Point = 76,
        NumberOfPoints = 77,
        SolidLine = 78,
        StartPoint = 79,
        PointType = 80,
        ControlPoint1 = 81,
        ControlPoint2 = 82,
        ClipRegion = 83,
        ClipMode = 84,
        ColorDepthArray = 97,                   // Array of ColorDepth enum
        ColorDepth = 98,                        // ColorDepth enum: OneBit, FourBit, EightBit
        BlockHeight = 99,
        ColorMapping = 100,
        CompressMode = 101,
        DestinationBox = 102,
        DestinationSize = 103,
        PatternPersistence = 104,
        PatternDefineID = 105,
        SourceHeight = 107,
        SourceWidth = 108,
        StartLine = 109,
        PadBytesMultiple = 110,
        BlockByteLength = 111,
        NumberOfScanLines = 115,
        PrintableArea = 116,
        TumbleMode = 117,
        ContentOrientation = 118,
        FeedOrientation = 119,
        ColorTreatment = 120,
        CommentData = 129,
        DataOrg = 130,
        Measure = 134,
        SourceType = 136,
        UnitsPerMeasure = 137,
        QueryKey = 138,
        StreamName = 139,
        StreamDataLength = 140,
        ErrorReport = 143,
        VUExtension = 145,
        VUDataLength = 146,
        VUAttr1 = 147,
        VUAttr2 = 148,
        VUAttr3 = 149,
        CharAngle = 161,
        CharCode = 162,
        CharDataSize = 163,
        CharScale = 164,
        CharShear = 165,
        CharSize = 166,
        FontHeaderLength = 167,
        FontName = 168,
        FontFormat = 169,
        SymbolSet = 170,
        TextData = 171,
        CharSubModeArray = 172,               // NoSubstitution 0; VSubstitution 1;
        PCLSelectFont = 173,
        XSpacingData = 175,
        YSpacingData = 176,
        CharBoldValue = 177,
    }

    /// <summary>
    /// Overlapping with Operators
    /// </summary>
    public enum Pcl6Tag : byte
    {
        /// <summary>
        /// Operator values share byte space with the data-type and attribute tags below.
        /// </summary>
        BeginSession = 65,             // Operator 0x41
        EndSession = 66,               // 0x42
        BeginPage = 67,                // 0x43
        EndPage = 68,                  // 0x44
        VendorUnique = 70,             // 0x46
        Comment = 71,                  // 0x47
        OpenDataSource = 72,           // 0x48
        CloseDataSource = 73,          // 0x49
        EchoComment = 74,              // 0x4A
        Query = 75,                    // 0x4B

        BeginFontHeader = 79,          // 0x4F
        ReadFontHeader = 80,           // 0x50
        EndFontHeader = 81,            // 0x51
        BeginChar = 82,                // 0x52
        ReadChar = 83,                 // 0x53
        EndChar = 84,                  // 0x54
        RemoveFont = 85,               // 0x55
        SetCharAttributes = 86,        // 0x56
        SetDefaultGS = 87,             // 0x57
        SetColorTreatment = 88,        // 0x58
        BeginStream = 91,              // 0x5B

        ReadStream = 92,               // 0x5C
        EndStream = 93,                // 0x5D
        ExecStream = 94,               // 0x5E
        RemoveStream = 95,             // 0x5F
        PopGS = 96,                    // 0x60
        PushGS = 97,                   // 0x61

        SetClipReplace = 98,           // 0x62
        SetBrushSource = 99,           // 0x63
        SetCharAngle = 100,            // 0x64
        SetCharScale = 101,            // 0x65
        SetCharShear = 102,            // 0x66
        SetClipIntersect = 103,        // 0x67

        SetClipRectangle = 104,        // 0x68
        SetClipToPage = 105,           // 0x69
        SetColorSpace = 106,           // 0x6A
        SetCursor = 107,               // 0x6B
        SetCursorRel = 108,            // 0x6C
        SetHalftoneMethod = 109,       // 0x6D
        SetFillMode = 110,             // 0x6E
        SetFont = 111,                 // 0x6F
        SetLineDash = 112,             // 0x70
        SetLineCap = 113,              // 0x71
        SetLineJoin = 114,             // 0x72
        SetMiterLimit = 115,           // 0x73

        SetPageDefaultCTM = 116,       // 0x74
        SetPageOrigin = 117,           // 0x75
        SetPageRotation = 118,         // 0x76
        SetPageScale = 119,            // 0x77
        SetPatternTxMode = 120,        // 0x78

        SetPenSource = 121,            // 0x79
        SetPenWidth = 122,             // 0x7A
        SetROP = 123,                  // 0x7B
        SetSourceTxMode = 124,         // 0x7C
        SetCharBoldValue = 125,        // 0x7D
        SetNeutralAxis = 126,          // 0x7E
        SetClipMode = 127,             // 0x7F

        SetPathToClip = 128,           // 0x80
        SetCharSubMode = 129,          // 0x81
        CloseSubPath = 132,            // 0x84
        NewPath = 133,                 // 0x85
        PaintPath = 134,               // 0x86

        ArcPath = 145,                 // 0x91
        SetColorTrapping = 146,        // 0x92
        BezierPath = 147,              // 0x93
        SetAdaptiveHalftoning = 148,   // 0x94
        BezierRelPath = 149,           // 0x95

        Chord = 150,                   // 0x96
        ChordPath = 151,               // 0x97
        Ellipse = 152,                 // 0x98
        EllipsePath = 153,             // 0x99

        LinePath = 155,                // 0x9B
        LineRelPath = 157,             // 0x9D
        Pie = 158,                     // 0x9E
        PiePath = 159,                 // 0x9F
        Rectangle = 160,               // 0xA0
        RectanglePath = 161,           // 0xA1
        RoundRectangle = 162,          // 0xA2
        RoundRectanglePath = 163,      // 0xA3

        Text = 168,                    // 0xA8
        TextPath = 169,                // 0xA9
        SystemText = 170,              // 0xAA

        BeginImage = 176,              // 0xB0
        ReadImage = 177,               // 0xB1
        EndImage = 178,                // 0xB2
        BeginRastPattern = 179,        // 0xB3
        ReadRastPattern = 180,         // 0xB4
        EndRastPattern = 181,          // 0xB5
        BeginScan = 182,               // 0xB6
        EndScan = 184,                 // 0xB8

        ScanLineRel = 185,             // 0xB9

        PassThrough = 191,             // 0xBF

        /// <summary>
        /// Tags from here up are data-type markers, not operators.
        /// </summary>
        ubyte = 192,                    // DataType
        uint16 = 193,
        uint32 = 194,
        sint16 = 195,
        sint32 = 196,
        real32 = 197,
        //Reserved  ...

        ubyte_array = 200,              // First Byte of data contains the total number of bytes for the array
        uint16_array = 201,
        uint32_array = 202,
        sint16_array = 203,
        sint32_array = 204,
        real32_array = 205,
        //Reserved  ...

        // X,Y Pair as 2 ubyte_array...
        ubyte_xy = 208,
        uint16_xy = 209,
        uint32_xy = 210,
        sint16_xy = 211,
        sint32_xy = 212,
        real32_xy = 213,
        //Reserved  ...

        // X,Y Pairs, as 4 ubyte_array, representing Coordinate Pairs for: 
        // 1) Starting or top-left corner
        // 2) Next point clockwise or right-most corner.
        // 3) Next point clockwise or bottom-most corner.
        // 4) Final point (left-most corner).
        ubyte_box = 224,
        uint16_box = 225,
        uint32_box = 226,
        sint16_box = 227,
        sint32_box = 228,
        real32_box = 229,
        //Reserved  ...

        // Default value used in the following situations:
        // 1) If an Operator does not have an Attribute Value when its associated Tag indentifies it as “set to default.”
        // 2) If an Attribute is specified and no Attribute Value is provided.Whenever an Operator with no Attribute Value is provided.  The default value is always zero.
        attr_ubyte = 248,   // Note this is not DataType being used.
        attr_uint16 = 249,  // Note this is not DataType being used.
        dataLength = 250,       // This Tag appears as an Attribute.Attribute Value is a single UINT16 specifying the number of Byte-data that follows these Attributes in the stream.
        dataLengthByte = 251,   // This Tag appears as an Attribute.Attribute Value is a single UByte specifying the number of Byte-data that follows these Attributes in the stream.
    }

    /// <summary>
    /// Since PCL XL 2.0
    /// </summary>
    public enum PCL6StreamBinding : byte
    {
        /// <summary>
        /// Binding byte at the start of an XL stream that selects its encoding.
        /// </summary>
        PclxlAscii = 39,
        BigEndian = 40,
        LittleEndian = 41,
    }

    /// <summary>
    /// ArcDirection Attribute
    /// </summary>
    public enum ArcDirection
    {
        eClockWise = 0,
        eCounterClockWise = 1,
    }

    /// <summary>
    /// ColorDepth Attribute
    /// </summary>
    public enum ColorDepth
    {
        e1Bit = 0,
        e4Bit = 1,
        e8Bit = 2,
    }

    /// <summary>
    /// ClipMode Attribute
    /// </summary>
    public enum ClipMode
    {
        eNonZeroWinding = 0,
        eEvenOdd = 1,
    }

    /// <summary>
    /// ClipRegion Attribute
    /// </summary>
    public enum ClipRegion
    {
        eInterior = 0,
        eExterior = 1,
    }

    /// <summary>
    /// ColorMapping Attribute
    /// </summary>
    public enum ColorMapping
    {
        eDirectPixel = 0,
        eIndexedPixel = 1,
    }

    /// <summary>
    /// ColorSpace Attribute
    /// </summary>
    public enum ColorSpace
    {
        eGray = 1,
        eRGB = 2,
    }

    /// <summary>
    /// ColorTreatment Attribute
    /// </summary>
    public enum ColorTreatment
    {
        eNoTreatment = 0,
        eScreenMatch = 1,
        eVivid = 2,
    }

    /// <summary>
    /// CompressMode Attribute
    /// </summary>
    public enum CompressMode
    {
        eNoCompression = 0,
        eRLECompression = 1,
        eJPEGCompression = 2,
        eDeltaRowCompression = 3,
    }

    /// <summary>
    /// DuplexPageMode Attribute
    /// </summary>
    public enum DuplexPageMode
    {
        eDuplexHorizontalBinding = 0,
        eDuplexVerticalBinding = 1,
    }

    /// <summary>
    /// DuplexPageSide Attribute
    /// </summary>
    public enum DuplexPageSide
    {
        eFrontMediaSide = 0,
        eBackMediaSide = 1,
    }

    /// <summary>
    /// DataOrg Attribute
    /// </summary>
    public enum DataOrg
    {
        eBinaryHighByteFirst = 0,
        eBinaryLowByteFirst = 1,
    }

    /// <summary>
    /// DataSource Attribute
    /// </summary>
    public enum DataSource
    {
        eDefault = 0,
    }

    /// <summary>
    /// DataType should use Pcl6Tag now.
    /// </summary>
    public enum DataType
    {
        eUByte = 0,
        eSByte = 1,
        eUint16 = 2,
        eSint16 = 3,
    }

    /// <summary>
    /// DitherMatrix Attribute
    /// </summary>
    public enum DitherMatrix
    {
        eDeviceBest = 0,
    }

    /// <summary>
    /// Units for Measure in Drawing
    /// </summary>
    public enum Measure
    {
        eInch = 0,
        eMillimeter = 1,
        eTenthsOfAMillimeter = 2,
    }

    /// <summary>
    /// MediaSize Attribute
    /// </summary>
    public enum MediaSize
    {
        eLetterPaper = 0,
        eLegalPaper = 1,
        eA4Paper = 2,
        eExecPaper = 3,
        eLedgerPaper = 4,
        eA3Paper = 5,
        eCOM10Envelope = 6,
        eMonarchEnvelope = 7,
        eC5Envelope = 8,
        eDLEnvelope = 9,
        eJB4Paper = 10,
        eJB5Paper = 11,
        eB5Envelope = 12,
        eB5Paper = 13,
        eJPostcard = 14,
        eJDoublePostcard = 15,
        eA5Paper = 16,
        eA6Paper = 17,
        eJB6Paper = 18,
        JIS8K = 19,
        JIS16K = 20,
        JISExec = 21,
        eDefaultPaperSize = 96,
    }

    /// <summary>
    /// MediaSource Attribute
    /// </summary>
    public enum MediaSource
    {
        eDefaultSource = 0,
        eAutoSelect = 1,
        eManualFeed = 2,
        eMultiPurposeTray = 3,
        eUpperCassette = 4,
        eLowerCassette = 5,
        eEnvelopeTray = 6,
        eThirdCassette = 7,
    }

    /// <summary>
    /// MediaDestination Attribute
    /// </summary>
    public enum MediaDestination
    {
        eDefaultDestination = 0,
        eFaceDownBin = 1,
        eFaceUpBin = 2,
        eJobOffsetBin = 3,
    }

    /// <summary>
    /// NeutralAxis Attribute
    /// </summary>
    public enum NeutralAxis
    {
        eTonerBlack = 0,
        eProcessBlack = 1,
    }

    /// <summary>
    /// Orientation Attribute
    /// </summary>
    public enum Orientation
    {
        ePortraitOrientation = 0,
        eLandscapeOrientation = 1,
        eReversePortrait = 2,
        eReverseLandscape = 3,
        eDefaultOrientation = 4,
    }

    /// <summary>
    /// FillMode Attribute
    /// </summary>
    public enum FillMode
    {
        eNonZeroWinding = 0,
        eEvenOdd = 1,
    }

    /// <summary>
    /// HalftoneMethod Attribute
    /// </summary>
    public enum HalftoneMethod
    {
        eHighLPI = 0,
        eMediumLPI = 1,
        eLowLPI = 2,
    }

    /// <summary>
    /// AdaptiveHalftone Attribute
    /// </summary>
    public enum AdaptiveHalftone
    {
        eDisable = 0,
        eEnable = 1,
    }

    /// <summary>
    /// ColorTrapping Attribute
    /// </summary>
    public enum ColorTrapping
    {
        eDisable = 0,
        eMax = 1,
        eNormal = 2,
        eLight = 3,
    }

    /// <summary>
    /// LineCap Attribute
    /// </summary>
    public enum LineCap
    {
        eButtCap = 0,
        eRoundCap = 1,
        eSquareCap = 2,
        eTriangleCap = 3
    }

    /// <summary>
    /// LineJoin Attribute
    /// </summary>
    public enum LineJoin
    {
        eMiterJoin = 0,
        eRoundJoin = 1,
        eBevelJoin = 2,
        eNoJoin = 3
    }

    /// <summary>
    /// ErrorReport Attribute
    /// </summary>
    public enum ErrorReport
    {
        eNoReporting = 0,
        eBackChannel = 1,
        eErrorPage = 2,
        eBackChAndErrPage = 3,
        eNWBackChannel = 4,
        eNWErrorPage = 5,
        eNWBackChAndErrPage = 6
    }

    /// <summary>
    /// CharSubModeArray
    /// </summary>
    public enum CharSubModeArray
    {
        eNoSubstitution = 0,
        eVerticalSubstitution = 1,
    }

    /// <summary>
    /// PatternPersistence Attribute
    /// </summary>
    public enum PatternPersistence
    {
        eTempPattern = 0,
        ePagePattern = 1,
        eSessionPattern = 2,
    }
}
