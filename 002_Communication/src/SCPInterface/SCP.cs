/*
 * Loads patient and test details from an SCP record's header, section 0 table and section 1 tagged
 * fields, and writes an edited copy. Every constructor passes a stream at the record start to
 * ConstructionHelper, which fills the public fields and keeps the section lengths and 1-based
 * pointers. Save then needs that same record as input. It rebuilds section 1 from the current
 * field values and shifts later section pointers by the size change. It then rebuilds section 0,
 * copies the remaining bytes unchanged and recomputes the section 1, section 0 and whole-file
 * CRCs.
 */
using BobsMethods;
using Communication.IO.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SCPInterface
{
    public class SCP
    {
        public DateTime TestDate;
        public String Path;
        public String EldeRa_Comments;
        public String EldeRa_Interpretation;
        public Boolean EldeRa_InterpretationConfirmed;

        /// <summary>
        /// Tag bytes of section 1 fields. Any tag not handled in the switches is skipped on load
        /// and copied through on save. End (0xFF) terminates the field list.
        /// </summary>
        private enum Section1Field: byte
        {
            LastName = 0x00,
            FirstName = 0x01,
            ID = 0x02,
            SecondLastName = 0x03,
            Age = 0x04,
            BirthDate = 0x05,
            Height = 0x06,
            Weight = 0x07,
            Gender = 0x08,
            TestingDeviceID = 0x0E,
            TestDate = 0x19,
            TestTime = 0x1A,
            End = 0xFF,
            EldeRa_Interpretation = 0xC9,
            EldeRa_Comments = 0xCA,
            EldeRa_InterpretationConfirmed = 0xCC,
        }
        /// <summary>
        /// Save writes the enum value straight back as the field's single byte, so these numbers
        /// must stay equal to the file's encoding.
        /// </summary>
        public enum Sex: byte
        {
            Unspecified = 0,
            Male = 1,
            Female = 2,
        }

        /// <summary>
        /// Length is the total record length from header bytes 2-5. Save updates it and the lists
        /// below to describe the output it wrote.
        /// </summary>
        private Int32 Length;
        private UInt16 CRC;
        private UInt16 Section0CRC;
        private UInt16 Section1CRC;
        /// <summary>
        /// Both lists are indexed by position in the section 0 table: index 0 is section 0's own
        /// entry and index 1 is treated as section 1. Pointers are 1-based byte positions, so every
        /// Seek subtracts one.
        /// </summary>
        private List<Int32> SectionPointers = new List<int>();
        private List<Int32> SectionLengths = new List<int>();

        public string ID;
        public string FirstName;
        public string LastName;
        public DateTime BirthDate = DateTime.MinValue;
        public Sex Gender;
        public int Height;
        /// <summary>
        /// The Weight field fills at most one of these, chosen by its unit byte. The getters below
        /// derive the other.
        /// </summary>
        private int? _WeightKG;
        private int? _WeightLB;
        /// <summary>
        /// Returns the stored kilogram value, else the converted pound value, else 0 when no weight
        /// was read. WeightLB mirrors this the other way round.
        /// </summary>
        public int WeightKG { get { return (_WeightKG ?? (_WeightLB == null ? 0 : BobsMethods.Conversion.GetConversion<int>(_WeightLB.Value, BobsMethods.Conversion.UnitType.pounds, BobsMethods.Conversion.UnitType.kilograms))); } }
        public int WeightLB { get { return (_WeightLB ?? (_WeightKG == null ? 0 : BobsMethods.Conversion.GetConversion<int>(_WeightKG.Value, BobsMethods.Conversion.UnitType.kilograms, BobsMethods.Conversion.UnitType.pounds))); } }


        /// <summary>
        /// Blank names become "STAT" and "TEST", and dates before 1753-01-01 are raised to that
        /// date before comparing. Records that stored those placeholders can therefore match.
        /// String comparison is ordinal and case-sensitive, and the date must match to the tick.
        /// </summary>
        public Boolean IsForPatient(String firstName, String lastName, DateTime dob)
        {
            if (String.IsNullOrWhiteSpace(firstName)) firstName = "STAT";
            if (String.IsNullOrWhiteSpace(lastName)) lastName = "TEST";
            if (dob < new DateTime(1753, 1, 1)) dob = new DateTime(1753, 1, 1);
            return (firstName.Equals(this.FirstName) && lastName.Equals(this.LastName) && dob.Equals(this.BirthDate));
        }

        /// <summary>
        /// Reads strictly forward, while the end test uses the absolute Position, so the stream
        /// must start at the record's first byte. Section 1 is taken to follow section 0 directly
        /// and to end at 6 + section 0 length + section 1 length.
        /// </summary>
        private void ConstructionHelper(Stream scpStream)
        {
            byte[] buf = new byte[1000];

            //Read in Header
            scpStream.Read(buf, 0, 6);
            // The header holds the file CRC in bytes 0-1 and the total length in bytes 2-5.
            this.CRC = LittleEndianBitConverter.ToUInt16(buf, 0);
            this.Length = LittleEndianBitConverter.ToInt32(buf, 2);

            //Read in Section 0
            scpStream.Read(buf, 0, 16);
            this.Section0CRC = LittleEndianBitConverter.ToUInt16(buf, 0);
            // After section 0's 16-byte header come 10-byte table entries; the code takes each
            // entry's length from offset 2 and its pointer from offset 6. Example: a
            // Section0Length of 136 runs i = 16, 26, …, 126, which reads 12 entries.
            int Section0Length = LittleEndianBitConverter.ToInt32(buf, 4);
            for (int i=16; i<Section0Length; i+=10)
            {
                scpStream.Read(buf, 0, 10);
                this.SectionLengths.Add(LittleEndianBitConverter.ToInt32(buf, 2));
                this.SectionPointers.Add(LittleEndianBitConverter.ToInt32(buf, 6));
            }

            //Read in Section 1
            scpStream.Read(buf, 0, 16);
            // Only section 1's CRC is kept from its 16-byte header. The tagged fields start right
            // after it.
            this.Section1CRC = LittleEndianBitConverter.ToUInt16(buf, 0);
            int scpFields = 0;
            // Each field is a 1-byte tag, a 2-byte value length and then the value.
            while (scpStream.Position < (this.SectionLengths[1]+Section0Length+6))
            {
                scpStream.Read(buf, 0, 3);
                Section1Field fieldID = (Section1Field)buf[0];
                UInt16 fieldLength = LittleEndianBitConverter.ToUInt16(buf, 1);

                //SCPs containing applcation directives seem to waste a couple fields.
                //Not sure what the fields are, but by my calculations, they must 
                //be zero length.
                if (scpStream.Position>=(this.SectionLengths[1]+Section0Length+6)) break;

                // Counts handled fields only; the default case takes the increment back.
                scpFields++;
                // The buffer grows only for values longer than its current size, starting at 1000
                // bytes.
                if (fieldLength > buf.Length) buf = new byte[fieldLength];
                scpStream.Read(buf, 0, fieldLength);
                switch (fieldID)
                {
                    case Section1Field.LastName:
                        // Text values end with a terminator byte that fieldLength-1 drops: "DOE"
                        // plus terminator has fieldLength 4. When the byte before the terminator
                        // is 0x01, the text is cut at its first space, and Substring throws if
                        // there is no space.
                        this.LastName = Encoding.ASCII.GetString(buf, 0, fieldLength-1);
                        if (buf[fieldLength-2] == 0x01)
                            this.LastName = this.LastName.Substring(0, this.LastName.IndexOf(' '));
                        break;
                    case Section1Field.FirstName:
                        this.FirstName = Encoding.ASCII.GetString(buf, 0, fieldLength - 1);
                        if (buf[fieldLength - 2] == 0x01)
                            this.FirstName = this.FirstName.Substring(0, this.FirstName.IndexOf(' '));
                        break;
                    case Section1Field.ID:
                        this.ID = Encoding.ASCII.GetString(buf, 0, fieldLength - 1);
                        if (buf[fieldLength - 2] == 0x01)
                            this.ID = this.ID.Substring(0, this.ID.IndexOf(' '));
                        break;
                    case Section1Field.BirthDate:
                        // Four 0xFF bytes mean no date, which leaves BirthDate at
                        // DateTime.MinValue. Otherwise the bytes are a 2-byte year, a month and a
                        // day, so year 1990, month 5, day 20 gives 20 May 1990. An impossible date
                        // such as month 0 makes the DateTime constructor throw.
                        if(buf[0] != 0xFFu || buf[1] != 0xFFu || buf[2] != 0xFF || buf[3] != 0xFF)
                            this.BirthDate = new DateTime(LittleEndianBitConverter.ToUInt16(buf, 0), buf[2], buf[3]);
                        break;
                    case Section1Field.Gender:
                        // Any value other than 1 or 2 maps to Unspecified instead of failing.
                        switch(buf[0])
                        {
                            case 1:
                            this.Gender = Sex.Male;
                            break;

                            case 2:
                            this.Gender = Sex.Female;
                            break;

                            default:
                            this.Gender = Sex.Unspecified;
                                break;
                        }
                        break;
                    case Section1Field.Height:
                        // The value is a 2-byte number followed by a unit byte. Only unit 1 is
                        // accepted; any other unit throws and aborts construction.
                        if (buf[2] == 1)
                            this.Height = LittleEndianBitConverter.ToUInt16(buf, 0);
                        else
                            throw new NotImplementedException(String.Format("Height for unit {0} not yet handled", buf[2]));
                        break;
                    case Section1Field.Weight:
                        // Unit 1 fills the kilogram slot and unit 3 the pound slot. The other slot
                        // stays null, so the getters convert.
                        if (buf[2] == 1)
                            this._WeightKG = LittleEndianBitConverter.ToUInt16(buf, 0);
                        else if (buf[2] == 3)
                            this._WeightLB = LittleEndianBitConverter.ToUInt16(buf, 0);
                        else
                            throw new NotImplementedException(String.Format("Weight for unit {0} not yet handled", buf[2]));
                        break;
                    case Section1Field.TestDate:
                        // The date is set to local midnight. TestTime adds to whatever TestDate
                        // holds at that moment, so the time survives only if its tag comes after
                        // the date tag; a later TestDate replaces it.
                        this.TestDate = new DateTime(LittleEndianBitConverter.ToUInt16(buf, 0), buf[2], buf[3], 0, 0, 0, DateTimeKind.Local);
                        break;
                    case Section1Field.TestTime:
                        this.TestDate = this.TestDate.AddHours(buf[0]);
                        this.TestDate = this.TestDate.AddMinutes(buf[1]);
                        this.TestDate = this.TestDate.AddSeconds(buf[2]);
                        break;
                    case Section1Field.EldeRa_Interpretation:
                        // Byte 0 is the confirmation flag that Save rewrites, so the text starts
                        // at byte 1. Using fieldLength-2 excludes both the flag and the
                        // terminator: fieldLength 7 gives 5 characters.
                        this.EldeRa_Interpretation = Encoding.ASCII.GetString(buf, 1, fieldLength-2);
                        break;
                    case Section1Field.EldeRa_Comments:
                        this.EldeRa_Comments = Encoding.ASCII.GetString(buf, 0, fieldLength-1);
                        break;
                    case Section1Field.EldeRa_InterpretationConfirmed:
                        this.EldeRa_InterpretationConfirmed = (buf[0]==0x01);
                        break;
                    // Unknown tags were already read past above, so their values are simply
                    // discarded.
                    default:
                        scpFields--;
                        break;
                }
                // Twelve equals the number of handled cases. A repeated tag is counted again,
                // though, and can end reading sooner.
                if (scpFields >= 12) break;
            }
        }

        /// <summary>
        /// The caller keeps ownership of the stream; it is neither disposed nor rewound.
        /// </summary>
        public SCP(Stream scpStream)
        {
            //Validate input
            if (scpStream == null) { throw new ArgumentNullException("scpStream"); }

            //Populate this object
            ConstructionHelper(scpStream);
        }
        public SCP(Byte[] byteArray)
        {
            //Validate input
            if (byteArray == null) { throw new ArgumentNullException("byteArray"); }

            //Populate this oject
            using (MemoryStream memoryStream = new MemoryStream(byteArray)) { ConstructionHelper(memoryStream); }
        }
        /// <summary>
        /// Only this constructor records Path.
        /// </summary>
        public SCP(String filePath)
        {
            //Validate input
            this.Path = filePath ?? throw new ArgumentNullException("filePath");

            //Populate this object
            using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read)) { ConstructionHelper(fileStream); }
        }

        /// <summary>
        /// inputStream must be the record this object was loaded from, or the output of its last
        /// Save, and it must be seekable. outputStream must start empty at position 0 and be
        /// readable, writable and seekable, because the file CRC is read back from it. Null text
        /// fields that have a tag in the input make GetBytes throw.
        /// </summary>
        public void Save(Stream inputStream, Stream outputStream)
        {
            byte[] buf = new byte[1000];
            Boolean interpFound = false;
            Boolean commentsFound = false;
            // Starts at 16 to count the section 1 header.
            int newSection1Length = 16;
            byte[] tempArray = null;
            byte[] section1 = null;
            byte[] section0 = null;
            int inputSection1Length = 0;

            //Construct Section 1
            using (MemoryStream infoStream = new MemoryStream())
            {
                // Pointer-1 is the section start and +16 skips the header, which lands on the
                // first tag.
                inputStream.Seek(SectionPointers[1]+15, SeekOrigin.Begin);
                Section1Field fieldID = (Section1Field)inputStream.ReadByte();
                // This first pass only notes whether the interpretation and comments tags exist.
                // It skips each value by seeking over its declared length until the End tag.
                do
                {
                    if (fieldID == Section1Field.EldeRa_Comments)
                        commentsFound = true;
                    else if (fieldID == Section1Field.EldeRa_Interpretation)
                        interpFound = true;

                    inputStream.Read(buf, 0, 2);
                    inputStream.Seek(LittleEndianBitConverter.ToUInt16(buf, 0), SeekOrigin.Current);
                    fieldID = (Section1Field)inputStream.ReadByte();
                } while (fieldID != Section1Field.End);

                // The second pass starts again at the section start. The original length at header
                // offset 4 is kept to find where the rest of the record begins. The header is
                // copied unchanged; its CRC and length are patched below.
                inputStream.Seek(SectionPointers[1] - 1, SeekOrigin.Begin);
                inputStream.Read(buf, 0, 16);
                inputSection1Length = LittleEndianBitConverter.ToInt32(buf, 4);
                infoStream.Write(buf, 0, 16);
                inputStream.Read(buf, 0, 3);
                while(buf[0] != 0xFF)
                {
                    fieldID = (Section1Field)buf[0];
                    UInt16 fieldLength = LittleEndianBitConverter.ToUInt16(buf, 1);

                    //Always copy in the first byte in the field ID
                    infoStream.WriteByte((byte)fieldID);
                    // The 3 counts the tag and length bytes; each case adds its own value bytes.
                    newSection1Length += 3;
                    tempArray = null;

                    //Some fields require mocifying (patient data), most just get dumped right back in.
                    if (fieldLength > buf.Length) buf = new byte[fieldLength];
                    // The old value is always read, even when it is replaced, so the next Read
                    // lands on the next tag.
                    inputStream.Read(buf, 0, fieldLength);
                    switch (fieldID)
                    {
                        case Section1Field.LastName:
                            // Written as the current text plus a terminator: "DOE" gives length 4
                            // and 7 bytes in all with the tag and length.
                            tempArray = Encoding.ASCII.GetBytes(this.LastName);
                            infoStream.Write(LittleEndianBitConverter.GetBytes((ushort)(tempArray.Length + 1)), 0, 2);
                            infoStream.Write(tempArray, 0, tempArray.Length);
                            infoStream.WriteByte(0x00);
                            newSection1Length += tempArray.Length+1;
                            break;
                        case Section1Field.FirstName:
                            tempArray = Encoding.ASCII.GetBytes(this.FirstName);
                            infoStream.Write(LittleEndianBitConverter.GetBytes((ushort)(tempArray.Length + 1)), 0, 2);
                            infoStream.Write(tempArray, 0, tempArray.Length);
                            infoStream.WriteByte(0x00);
                            newSection1Length += tempArray.Length + 1;
                            break;
                        case Section1Field.ID:
                            tempArray = Encoding.ASCII.GetBytes(this.ID);
                            infoStream.Write(LittleEndianBitConverter.GetBytes((ushort)(tempArray.Length + 1)), 0, 2);
                            infoStream.Write(tempArray, 0, tempArray.Length);
                            infoStream.WriteByte(0x00);
                            newSection1Length += tempArray.Length + 1;
                            break;
                        case Section1Field.BirthDate:
                            // Always written as 4 bytes from BirthDate. A BirthDate still at
                            // MinValue writes year 1, month 1, day 1.
                            infoStream.Write(LittleEndianBitConverter.GetBytes((ushort)4), 0, 2);
                            infoStream.Write(LittleEndianBitConverter.GetBytes((ushort)this.BirthDate.Year), 0, 2);
                            infoStream.WriteByte((byte)this.BirthDate.Month);
                            infoStream.WriteByte((byte)this.BirthDate.Day);
                            newSection1Length += 4;
                            break;
                        case Section1Field.Gender:
                            infoStream.Write(LittleEndianBitConverter.GetBytes((ushort)1), 0, 2);
                            infoStream.WriteByte((byte)this.Gender);
                            newSection1Length++;
                            break;
                        case Section1Field.Height:
                            // Height is always written with unit byte 1.
                            infoStream.Write(LittleEndianBitConverter.GetBytes((ushort)3), 0, 2);
                            infoStream.Write(LittleEndianBitConverter.GetBytes((ushort)this.Height), 0, 2);
                            infoStream.WriteByte(0x01);
                            newSection1Length += 3;
                            break;
                        case Section1Field.Weight:
                            // Weight is always written in kilograms with unit 1. WeightKG converts
                            // when the file stored pounds.
                            infoStream.Write(LittleEndianBitConverter.GetBytes((ushort)3), 0, 2);
                            infoStream.Write(LittleEndianBitConverter.GetBytes((ushort)this.WeightKG), 0, 2);
                            infoStream.WriteByte(0x01);
                            newSection1Length += 3;
                            break;
                        case Section1Field.TestDate:
                            infoStream.Write(LittleEndianBitConverter.GetBytes((ushort)4), 0, 2);
                            infoStream.Write(LittleEndianBitConverter.GetBytes((ushort)this.TestDate.Year), 0, 2);
                            infoStream.WriteByte((byte)this.TestDate.Month);
                            infoStream.WriteByte((byte)this.TestDate.Day);
                            newSection1Length += 4;
                            break;
                        case Section1Field.TestTime:
                            // Writes back hour, minute and second, the inverse of the additions
                            // made on load.
                            infoStream.Write(LittleEndianBitConverter.GetBytes((ushort)3), 0, 2);
                            infoStream.WriteByte((byte)this.TestDate.Hour);
                            infoStream.WriteByte((byte)this.TestDate.Minute);
                            infoStream.WriteByte((byte)this.TestDate.Second);
                            newSection1Length += 3;
                            break;
                        case Section1Field.EldeRa_Interpretation:
                            tempArray = Encoding.ASCII.GetBytes(this.EldeRa_Interpretation);
                            infoStream.Write(LittleEndianBitConverter.GetBytes((ushort)(tempArray.Length + 2)), 0, 2);
                            // Confirmed forces the flag to 0x01. Unconfirmed keeps the file's
                            // original flag byte, so a flag already set there is never cleared.
                            if (this.EldeRa_InterpretationConfirmed)
                                infoStream.WriteByte(0x01);
                            else
                                infoStream.WriteByte(buf[0]);
                            infoStream.Write(tempArray, 0, tempArray.Length);
                            infoStream.WriteByte(0x00);
                            newSection1Length += (tempArray.Length+2);
                            break;
                        case Section1Field.EldeRa_Comments:
                            tempArray = Encoding.ASCII.GetBytes(this.EldeRa_Comments);
                            infoStream.Write(LittleEndianBitConverter.GetBytes((ushort)(tempArray.Length + 1)), 0, 2);
                            infoStream.Write(tempArray, 0, tempArray.Length);
                            infoStream.WriteByte(0x00);
                            newSection1Length += (tempArray.Length+1);
                            break;
                        case Section1Field.EldeRa_InterpretationConfirmed:
                            infoStream.Write(LittleEndianBitConverter.GetBytes((ushort)1), 0, 2);
                            infoStream.WriteByte(this.EldeRa_InterpretationConfirmed ? (byte)0x01 : (byte)0x00);
                            newSection1Length++;
                            break;
                        default:
                            // Unhandled tags are copied verbatim with their original length.
                            infoStream.Write(LittleEndianBitConverter.GetBytes(fieldLength), 0, 2);
                            infoStream.Write(buf, 0, fieldLength);
                            newSection1Length += fieldLength;
                            break;
                    }
                    // Reads the next tag and length. The loop ends on tag 0xFF, whose value is
                    // never copied.
                    inputStream.Read(buf, 0, 3);
                }

                // Missing tags are appended before End only for non-null values. The +5 is tag 1 +
                // length 2 + flag 1 + terminator 1.
                if (!interpFound && this.EldeRa_Interpretation != null)
                {
                    infoStream.WriteByte((byte)Section1Field.EldeRa_Interpretation);
                    tempArray = Encoding.ASCII.GetBytes(this.EldeRa_Interpretation);
                    infoStream.Write(LittleEndianBitConverter.GetBytes((ushort)(tempArray.Length + 2)), 0, 2);
                    infoStream.WriteByte((byte)(this.EldeRa_InterpretationConfirmed ? 0x01 : 0x00));
                    infoStream.Write(tempArray, 0, tempArray.Length);
                    infoStream.WriteByte(0x00);
                    newSection1Length += (tempArray.Length + 5);
                }

                if (!commentsFound && this.EldeRa_Comments != null)
                {
                    infoStream.WriteByte((byte)Section1Field.EldeRa_Comments);
                    tempArray = Encoding.ASCII.GetBytes(this.EldeRa_Comments);
                    infoStream.Write(LittleEndianBitConverter.GetBytes((ushort)(tempArray.Length+1)), 0, 2);
                    infoStream.Write(tempArray, 0, tempArray.Length);
                    infoStream.WriteByte(0x00);
                    // The +4 is the 3 tag and length bytes plus the terminator.
                    newSection1Length += (tempArray.Length + 4);
                }

                // Writes the End tag with a zero length.
                infoStream.WriteByte(0xFF);
                infoStream.WriteByte(0x00);
                infoStream.WriteByte(0x00);
                newSection1Length += 3;

                // A zero byte after End keeps the section length even: 151 becomes 152.
                if(newSection1Length%2 != 0)
                {
                    infoStream.WriteByte(0x00);
                    newSection1Length++;
                }

                // Patches the length at header offset 4. CalcCRCITT reads from the current
                // position, so seeking to 2 keeps the CRC bytes out of their own sum.
                infoStream.Seek(4, SeekOrigin.Begin);
                infoStream.Write(LittleEndianBitConverter.GetBytes(newSection1Length), 0, 4);

                infoStream.Seek(2, SeekOrigin.Begin);
                this.Section1CRC = CRCTool.CalcCRCITT(infoStream);
                infoStream.Seek(0, SeekOrigin.Begin);
                infoStream.Write(BobsMethods.LittleEndianBitConverter.GetBytes(this.Section1CRC), 0, 2);
                section1 = infoStream.ToArray();
            }

            // Example: if section 1 grows from 100 to 120 bytes, the record length rises by 20 and
            // a section 2 pointer of 237 becomes 257. Pointers of 0 stay 0. Indexes 0 and 1 are
            // not shifted.
            int section1SizeChange = (newSection1Length-this.SectionLengths[1]);
            this.Length += section1SizeChange;
            this.SectionLengths[1] = newSection1Length;
            for(int i=2; i<this.SectionPointers.Count; i++)
            {
                if (SectionPointers[i] > 0)
                    this.SectionPointers[i] += section1SizeChange;
            }

            using (MemoryStream memStream = new MemoryStream())
            {
                // Section 0 keeps its size. The 28 bytes are the 16-byte header, the 10-byte
                // section 0 entry and the first 2 bytes of section 1's entry. The new length is
                // written, the old one skipped and the pointer copied.
                inputStream.Seek(this.SectionPointers[0] - 1, SeekOrigin.Begin);
                inputStream.Read(buf, 0, 28);
                memStream.Write(buf, 0, 28);
                memStream.Write(LittleEndianBitConverter.GetBytes(this.SectionLengths[1]), 0, 4);

                inputStream.Seek(4, SeekOrigin.Current);
                inputStream.Read(buf, 0, 4);
                memStream.Write(buf, 0, 4);

                // For each later entry the first 6 bytes are copied, the shifted pointer is
                // written and the old one skipped. This relies on table order matching the list
                // indexes.
                for (int i = 2; i < this.SectionPointers.Count; i++)
                {
                    inputStream.Read(buf, 0, 6);
                    memStream.Write(buf, 0, 6);
                    memStream.Write(LittleEndianBitConverter.GetBytes(this.SectionPointers[i]), 0, 4);
                    inputStream.Seek(4, SeekOrigin.Current);
                }

                // Section 0's CRC covers offset 2 to the end, computed the same way as section
                // 1's.
                memStream.Seek(2, SeekOrigin.Begin);
                this.Section0CRC = CRCTool.CalcCRCITT(memStream);
                memStream.Seek(0, SeekOrigin.Begin);
                memStream.Write(BobsMethods.LittleEndianBitConverter.GetBytes(this.Section0CRC), 0, 2);
                section0 = memStream.ToArray();
            }

            //Write the scp to the outputStream
            outputStream.Write(buf, 0, 2);
            outputStream.Write(LittleEndianBitConverter.GetBytes(this.Length), 0, 4);
            outputStream.Write(section0, 0, section0.Length);
            outputStream.Write(section1, 0, section1.Length);
            // Everything after the original section 1's end is copied byte for byte, which is why
            // later pointers only shift by the size change.
            inputStream.Seek(this.SectionPointers[1]-1+inputSection1Length, SeekOrigin.Begin);
            Int32 readSize = inputStream.Read(buf, 0, buf.Length);
            while (readSize > 0)
            {
                outputStream.Write(buf, 0, readSize);
                readSize = inputStream.Read(buf, 0, buf.Length);
            }
            
            // The file CRC covers bytes 2 to the end of the output. The stream is left positioned
            // at its end.
            outputStream.Seek(2, SeekOrigin.Begin);
            this.CRC = CRCTool.CalcCRCITT(outputStream);
            outputStream.Seek(0, SeekOrigin.Begin);
            outputStream.Write(LittleEndianBitConverter.GetBytes(this.CRC), 0, 2);
            outputStream.Seek(0, SeekOrigin.End);
        }
        /// <summary>
        /// Returns the edited record as an array. inputStream has the same requirements as in the
        /// two-stream Save.
        /// </summary>
        public byte[] Save(Stream inputStream)
        {
            using (MemoryStream memStream = new MemoryStream())
            {
                this.Save(inputStream, memStream);
                return (memStream.ToArray());
            }
        }
        /// <summary>
        /// CreateNew throws if outputFile already exists. ReadWrite is needed because the CRC pass
        /// reads the output back.
        /// </summary>
        public void Save(string inputFile, string outputFile)
        {
            using (FileStream istream = File.Open(inputFile, FileMode.Open, FileAccess.Read))
            {
                using (FileStream ostream = File.Open(outputFile, FileMode.CreateNew, FileAccess.ReadWrite))
                {
                    this.Save(istream, ostream);
                }
            }
        }
    }
}
