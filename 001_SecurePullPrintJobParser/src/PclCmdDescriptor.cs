/*
 * Maps PCL command signatures, as built by PclCmd.Signature, to descriptive entries for display. A
 * static catalog holds one shared descriptor per known signature. GetDescriptor tries the exact
 * key, then the same key with its last character replaced by '?', and otherwise logs the miss and
 * returns the shared Unknown entry. A few catalog entries are also exposed as named static fields,
 * resolved through that same lookup while the type initializes.
 */
using System.Collections.Generic;

namespace SecurePullPrint.JobParser
{
    public class PclCmdDescriptor
    {
        /// <summary>
        /// Keys are signatures: a lone character for two-character escapes such as "E", or the
        /// parameterized char, an optional group char, '#' in place of the value and the upper-case
        /// command char, as in "&amp;l#X" or "%#X". Keys ending in '?' are wildcards reached only
        /// through the fallback in GetDescriptor. The default comparer is case-sensitive and PclCmd
        /// upper-cases only the command char, so group letters must stay lower-case here. Keys must
        /// be unique: a duplicate makes the collection initializer throw, which leaves the whole
        /// type failing to initialize.
        /// </summary>
        private static readonly Dictionary<string, PclCmdDescriptor> KnownDescriptors = new Dictionary<string, PclCmdDescriptor>
        {
            {"!", new PclCmdDescriptor("Unknown !")},
            {"\"", new PclCmdDescriptor("Unknown \"")},
            {"#", new PclCmdDescriptor("Unknown #")},
            {"$", new PclCmdDescriptor("Unknown $")},
            {"%#A", new PclCmdDescriptor("Enter PCL Mode (from HPGL only!)")},
            {"%#B", new PclCmdDescriptor("Enter HP-GL/2 Mode")},
            {"%#X", new PclCmdDescriptor("Universal Exit Language Command")},
            {"&a#C", new PclCmdDescriptor("Horizontal Cursor Positioning, Columns")},
            {"&a#G", new PclCmdDescriptor("Duplex Page Side Selection Command (next=0,front=1,back=2")},
            {"&a#H", new PclCmdDescriptor("Horizontal Cursor Positioning, Decipoints")},
            {"&a#L", new PclCmdDescriptor("Left Margin Command")},
            {"&a#M", new PclCmdDescriptor("Right Margin Command")},
            {"&a#P", new PclCmdDescriptor("Print Direction Command, 0 90 180 270")},
            {"&a#R", new PclCmdDescriptor("Vertical Cursor Positioning, Rows")},
            {"&a#V", new PclCmdDescriptor("Vertical Cursor Positioning, Decipoints")},
            {"&b#F", new PclCmdDescriptor("Color Finish Mode")},
            {"&b#M", new PclCmdDescriptor("Monochrome Print Mode (0=mixed render algorithm,1=using gray-scale equivalent)")},
            {"&b#W", new PclCmdDescriptor("Configure AppleTalk", true)},
            {"&c#T", new PclCmdDescriptor("Character Text Path Direction (horizontal=0, vertical-rotated=-1)")},
            {"&d#@", new PclCmdDescriptor("Disable Underline Command")},
            {"&d#D", new PclCmdDescriptor("Underline Command (fixed=0, float=3)")},
            {"&f#S", new PclCmdDescriptor("Push/Pop Cursor Position Command (Push=0, Pop=1)")},
            {"&f#X", new PclCmdDescriptor("Macro Control (define=0,stopdef=1,exec=2,Call=3,...)")},
            {"&f#Y", new PclCmdDescriptor("Macro ID")},
            {"&k#H", new PclCmdDescriptor("Horizontal Motion Index (HMI) in 1/120")},
            {"&k#G", new PclCmdDescriptor("Line Termination Command (CR-LF-FF=0,CR&LF-LF-FF=1,...)")},
            {"&k#W", new PclCmdDescriptor("Print carriage direction. (Unidirectional left-right=0,bidirectional=1,...)")},
            {"&l#A", new PclCmdDescriptor("Page Size Command (letter=2,exec=1,legal=3,ledg=6,A4=26,...)")},
            {"&l#C", new PclCmdDescriptor("Vertical Motion Index")},
            {"&l#D", new PclCmdDescriptor("Line Spacing Command (in lines/inch)")},
            {"&l#E", new PclCmdDescriptor("Top Margin Command (in lines VMI)")},
            {"&l#F", new PclCmdDescriptor("Text Length Command (in lines VMI)")},
            {"&l#G", new PclCmdDescriptor("Output Bin Selection Command (upper=1, lower=2)")},
            {"&l#H", new PclCmdDescriptor("Paper Source Command (prev=0,spec=1,man=2,menv=3,lower=4,opt=5,env=6,auto=7)")},
            {"&l#L", new PclCmdDescriptor("Perforation Skip Command (disable=0,enable=1)")},
            {"&l#M", new PclCmdDescriptor("Media type (plain paper=0)")},
            {"&l#O", new PclCmdDescriptor("Orientation Command (port=0,land=1,revport=2,revl=3)")},
            {"&l#P", new PclCmdDescriptor("Page length, number of lines Obsolete")},
            {"&l#S", new PclCmdDescriptor("Duplex/Simplex Command (none=0,long=1,short=2)")},
            {"&l#T", new PclCmdDescriptor("Job Seperation Command")},
            {"&l#U", new PclCmdDescriptor("Left Offset Registration Command")},
            {"&l#X", new PclCmdDescriptor("Number of Copies Command")},
            {"&l#Z", new PclCmdDescriptor("Top Offset Registration Command")},
            {"&n#W", new PclCmdDescriptor("Alphanumeric ID Command", true, 1)},
            {"&p#I", new PclCmdDescriptor("Palette Control ID, specifies the ID to be used by the Palette Control command")},
            {"&p#C", new PclCmdDescriptor("Palette Control (0,1,2,6=Copy Palette, ...)")},
            {"&p#S", new PclCmdDescriptor("Select Palette, #=Pallete ID number")},
            {"&p#W", new PclCmdDescriptor("Escapement encapsulated text", true)},
            {"&p#X", new PclCmdDescriptor("Transparent print Data Command, #=number of bytes", true)},
            {"&r#F", new PclCmdDescriptor("Flush All Pages Command (completepgs=0,allpgs=1)")},
            {"&s#C", new PclCmdDescriptor("End of Line Character Wrap (nowrap=1, wrap=0)")},
            {"&u#D", new PclCmdDescriptor("Unit of Measure Setting. (dots::96,100,120,...)")},
            {"'", new PclCmdDescriptor("Unknown '")},
            {"(#?", new PclCmdDescriptor("Symbol Set Command, Primary (normally 0-16)")},
            {"(#@", new PclCmdDescriptor("Select Default Font Command")},
            {"(#X", new PclCmdDescriptor("Font Selection by ID Command")},
            {"(f#W", new PclCmdDescriptor("Download Symbol Set", true)},
            {"(s#B", new PclCmdDescriptor("Font Selection Stroke Weight Command (3=bold, -3=light)")},
            {"(s#H", new PclCmdDescriptor("Font Selection Pitch Command (practical range 4-999.75)")},
            {"(s#P", new PclCmdDescriptor("Font Selection Spacing Command (Fixed Spacing=0, Proportional=1)")},
            {"(s#Q", new PclCmdDescriptor("Print quality (Draft=1, Letter=2)")},
            {"(s#S", new PclCmdDescriptor("Font Selection Style Command (italic=||1,cond=||4,comp=||8,expand=||24,outline=||32,shadow=||128)")},
            {"(s#T", new PclCmdDescriptor("Font Selection Typeface Family (Courier=4099, Arial=16602, Times=4101, Univers=4148)")},
            {"(s#V", new PclCmdDescriptor("Font Selection Height Command")},
            {"(s#W", new PclCmdDescriptor("Download Character Definition", true)},
            {")#?", new PclCmdDescriptor("Secondary Symbol Set Command")},
            {")s#W", new PclCmdDescriptor("Download Font Header", true)},
            {"*b#B", new PclCmdDescriptor("Grey Balance (DJ?) (default=0, enable=1, disable=2)")},
            {"*b#V", new PclCmdDescriptor("Transfer Raster by Color Plane", true)},
            {"*b#Y", new PclCmdDescriptor("Raster Y Offset Command")},
            {"*b#M", new PclCmdDescriptor("Set Compression Method Command (none=0,rl=1,tiff4=2,dr=3,adaptive=5")},
            {"*b#W", new PclCmdDescriptor("Transfer Raster Data by row/block)", true)},
            {"*c#A", new PclCmdDescriptor("Horizontal Rectangle Size Command, PCL units (dots)")},
            {"*c#B", new PclCmdDescriptor("Vertical Rectangle Size Command, PCL Units (dots)")},
            {"*c#D", new PclCmdDescriptor("Font ID Command")},
            {"*c#E", new PclCmdDescriptor("Character Code Command")},
            {"*c#F", new PclCmdDescriptor("Font Control Command (delallsoft=0,delalltemp=1,dellastsoft=2,delchar=3,maketemp=4,makeperm=5,copyastemp=6)")},
            {"*c#G", new PclCmdDescriptor("pattern ID (Area Fill ID) Command (value is percent shade or pattern id number)")},
            {"*c#H", new PclCmdDescriptor("Horizontal Rectangle Size Command, Decipoints")},
            {"*c#K", new PclCmdDescriptor("HP-GL/2 Plot Horizontal Size")},
            {"*c#L", new PclCmdDescriptor("HP-GL/2 Plot Vertical Size")},
            {"*c#P", new PclCmdDescriptor("Fill Rectangular Area Command (blank=0,white=1,shade=2,hatch=3,user=4,current=5)")},
            {"*c#Q", new PclCmdDescriptor("pattern Control Command (delall=0,deltemp=1,dellast=2,maketemp=4,makeperm=5)")},
            {"*c#R", new PclCmdDescriptor("Symbol Set ID Code Command")},
            {"*c#S", new PclCmdDescriptor("Symbol Set Control Command 0,1,2,3,4,5")},
            {"*c#T", new PclCmdDescriptor("Set Picture Frame Anchor Point (for HPGL graphics)")},
            {"*c#V", new PclCmdDescriptor("Vertical Rectangle Size Command, Decipoints")},
            {"*c#W", new PclCmdDescriptor("Download User-Defined Pattern", true)},
            {"*c#X", new PclCmdDescriptor("Horizontal Picture Frame Size, Decipoints (defines pfw for HPGL graphics)")},
            {"*c#Y", new PclCmdDescriptor("Vertical Picture Frame Size, Decipoints (defines pfh for HPGL graphics)")},
            {"*d#W", new PclCmdDescriptor("Custom colour palette configuration", true)},
            {"*g#W", new PclCmdDescriptor("Configure Raster Data", true)},
            {"*i#W", new PclCmdDescriptor("Color Set Viewing Illuminant", true)},
            {"*l#O", new PclCmdDescriptor("RGB Logical Operation")},
            {"*l#R", new PclCmdDescriptor("Pixel Placement (0 = grid intersection, 1 = grid center)")},
            {"*l#W", new PclCmdDescriptor("Color Modification Lookup Tables", true)},
            {"*m#W", new PclCmdDescriptor("Download Dither Matrix", true)},
            {"*o#D", new PclCmdDescriptor("Raster Graphics Depletion")},
            {"*o#M", new PclCmdDescriptor("Print Quality (Economy/Draft=0)")},
            {"*o#Q", new PclCmdDescriptor("Raster Graphics Shingling")},
            {"*o#W", new PclCmdDescriptor("Driver function configuration", true)},
            {"*p#N", new PclCmdDescriptor("Print Mode for Graphics (default=0,bidirectional=1,left-right=2,right-left=3,conditional bidirectional=4)")},
            {"*p#P", new PclCmdDescriptor("Push/Pop Palette (push=0,pop=1)")},
            {"*p#R", new PclCmdDescriptor("Set pattern Reference Point Command (rotate=0,fixed=1)")},
            {"*p#X", new PclCmdDescriptor("Horizontal Cursor Positioning, PCL units (dots)")},
            {"*p#Y", new PclCmdDescriptor("Vertical Cursor Positioning, PCL units (dots)")},
            {"*r#A", new PclCmdDescriptor("Start Raster Graphics Command (atdefault=0,atcursor=1)")},
            {"*r#B", new PclCmdDescriptor("LJ III/IIID of *rC End Raster Graphics Command. See pg 15-36 PCL5 Tech Ref (Oct 1992).")},
            {"*r#C", new PclCmdDescriptor("End Raster Graphics, as *rB plus: Set compression mode and left margin to 0 ")},
            {"*r#F", new PclCmdDescriptor("Raster Graphics Presentation Mode Command (logical=0,physical=3)")},
            {"*r#J", new PclCmdDescriptor("Render Raster Image method (errdif=4)")},
            {"*r#Q", new PclCmdDescriptor("Set Graphics Quality (Draft=1,Letter=2)")},
            {"*r#S", new PclCmdDescriptor("Raster Width Command")},
            {"*r#T", new PclCmdDescriptor("Raster Height Command")},
            {"*r#U", new PclCmdDescriptor("Simple Color Make palette (1=b/w,3=3planes device RGB palette,-3=3planes device CMY palette")},
            {"*s#I", new PclCmdDescriptor("Inquire Status readback Entity Command (font=0,macro=1,userpattern=2,symbolset=3fontextended=4)")},
            {"*s#M", new PclCmdDescriptor("Free Space Command")},
            {"*s#T", new PclCmdDescriptor("Set Status Readback Location Type Command (none=0,current=1,all=2,internal=3,download=4,cart=5,rom=7)")},
            {"*s#U", new PclCmdDescriptor("Set Status Readback Location Unit Command (all=0, then Highest to Lowest priority device)")},
            {"*s#X", new PclCmdDescriptor("Echo Command")},
            {"*t#H", new PclCmdDescriptor("Destination Raster Width")},
            {"*t#I", new PclCmdDescriptor("Gamma Correction, Optimize color gamuts with white/black reference adjustment")},
            {"*t#J", new PclCmdDescriptor("Render Algorithm Use printer internal rendering to optimise color")},
            {"*t#R", new PclCmdDescriptor("Raster Graphics Resolution Command (75,100,150,200,300,600,1200)")},
            {"*t#V", new PclCmdDescriptor("Destination Raster Height")},
            {"*t#W", new PclCmdDescriptor("GPIS data transfer", true)},
            {"*v#A", new PclCmdDescriptor("Color Component 1")},
            {"*v#B", new PclCmdDescriptor("Color Component 2")},
            {"*v#C", new PclCmdDescriptor("Color Component 3")},
            {"*v#I", new PclCmdDescriptor("Assign Color Index (n is the #bits per index)")},
            {"*v#N", new PclCmdDescriptor("Source Transparency Mode (trans=0,opaque=1)")},
            {"*v#O", new PclCmdDescriptor("Pattern transparency Mode (trans=0,opaque=1)")},
            {"*v#S", new PclCmdDescriptor("Choose forground color from palette default is 0, range is modulo(palette size)+")},
            {"*v#T", new PclCmdDescriptor("Select Current Pattern Command (black=0,white=1,shade=2,hatch=3,user=4)")},
            {"*v#W", new PclCmdDescriptor("Configure Color Image data", true)},
            {"+", new PclCmdDescriptor("Unknown +")},
            {",", new PclCmdDescriptor("Unknown ,")},
            {"-", new PclCmdDescriptor("Unknown -")},
            {".", new PclCmdDescriptor("Unknown .")},
            {"/", new PclCmdDescriptor("Unknown /")},
            {"=", new PclCmdDescriptor("Half-Line Feed Command")},
            {"9", new PclCmdDescriptor("Clear Margins Horizontal")},
            {"E", new PclCmdDescriptor("Reset printer")},
            {"Y", new PclCmdDescriptor("Display Functions")},
            {"Z", new PclCmdDescriptor("Stop Display Functions")}
        };

        /// <summary>
        /// Shared fallback for every unmatched signature. It and the catalog are declared before
        /// the named fields below because static initializers run in text order: GetDescriptor,
        /// called from those fields, needs KnownDescriptors already built, and a miss there would
        /// return this field, which must not still be null.
        /// </summary>
        public static readonly PclCmdDescriptor Unknown = new PclCmdDescriptor("<Unknown/Error>");
        //Some constant commands for direct use
        public static readonly PclCmdDescriptor UEL = GetDescriptor("%#X");
        /// <summary>
        /// Each named field resolves through the catalog, so it is the very instance that a
        /// matching command's Descriptor returns and can be compared by reference. A key typed here
        /// that is absent from the catalog would quietly become Unknown, with an error logged
        /// during type initialization.
        /// </summary>
        public static readonly PclCmdDescriptor ResetPrinter = GetDescriptor("E");
        public static readonly PclCmdDescriptor NumberOfCopies = GetDescriptor("&l#X");
        public static readonly PclCmdDescriptor SimplexDuplex = GetDescriptor("&l#S");
        public static readonly PclCmdDescriptor PageSize = GetDescriptor("&l#A");
        public static readonly PclCmdDescriptor Orientation = GetDescriptor("&l#O");

        /// <summary>
        /// Private, so instances come only from the catalog and Unknown, and each signature maps to
        /// a single shared object. hasData and extraBytes default to false and 0, which is what
        /// most catalog entries use.
        /// </summary>
        private PclCmdDescriptor(string description, bool hasData=false, int extraBytes=0)
        {
            this.Description = description;
            this.HasData = hasData;
            this.ExtraBytes = extraBytes;
        }

        /// <summary>
        /// Human-readable text returned by ToString and so shown after the escape sequence in
        /// PclCmd.ToString.
        /// </summary>
        public string Description { get; }
        /// <summary>
        /// True on every "#W" catalog entry and on "&amp;p#X" and "*b#V"; in this class it is read
        /// only by ToString.
        /// </summary>
        public bool HasData { get; }
        /// <summary>
        /// Only "&amp;n#W" sets this, to 1; a positive value alone is enough for ToString to flag
        /// the entry as carrying data.
        /// </summary>
        public int ExtraBytes { get; }

        public override string ToString()
        {
            // Either flag marks the text: "&n#W" (HasData true, ExtraBytes 1) prints "Alphanumeric
            // ID Command [data]", while Unknown prints just "<Unknown/Error>".
            if (this.HasData || this.ExtraBytes > 0)
            {
                return this.Description + " [data]";
            }

            return this.Description;
        }

        /// <summary>
        /// Resolves a signature with at most two dictionary lookups and, for any non-null
        /// signature, returns a catalog entry or Unknown, never null. A null signature throws from
        /// TryGetValue before the fallback is reached.
        /// </summary>
        public static PclCmdDescriptor GetDescriptor(string signature)
        {
            //Try to match out a cataloged descriptor
            PclCmdDescriptor result;
            // Exact match comes first, so "(#X" and "(#@" resolve to their own entries and never
            // fall through to the "(#?" wildcard that shares their prefix.
            if (KnownDescriptors.TryGetValue(signature, out result))
            {
                return result;
            }
            //match sub-descriptor by replacing the last character with "?"
            if (signature.Length > 0)
            {
                // Wildcard pass: "(#U" is not cataloged, becomes "(#?" and resolves to the primary
                // symbol set entry; ")#N" likewise reaches ")#?". A one-char signature such as "Q"
                // becomes just "?", which has no key, and "(Empty)" becomes "(Empty?" and misses
                // too. The length check keeps Substring from getting a length of -1 on an empty
                // signature, which goes straight to the log instead.
                string calibratedSignature = signature.Substring(0, signature.Length - 1) + "?";
                if (KnownDescriptors.TryGetValue(calibratedSignature, out result))
                {
                    return result;
                }
            }
            //General error
            Logger.LogError("[PclCmdDescriptor.GetDescriptor] Unknown pcl signature: {0}", signature);
            // Every miss is logged, including repeats; PclCmd caches only per command, so each new
            // command carrying the same unknown signature logs again.
            return Unknown;
        }

        public static PclCmdDescriptor GetDescriptor(PclCmd cmd)
        {
            // Builds the key from the command's current Signature; PclCmd.Descriptor calls this
            // once per command and caches the result.
            return GetDescriptor(cmd.Signature);
        }

    }

}
