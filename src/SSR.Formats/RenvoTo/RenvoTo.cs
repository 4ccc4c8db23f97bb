using System;
using System.Collections.Generic;
using System.Linq;
using Intel.SSR.Common.Data;

namespace Intel.SSR.Formats.RenvoTo
{
  /// <summary>
  /// One text record. Line is the trimmed text, LineHexBuffer holds every byte after the colon
  /// (count, address, type, data, checksum), and Data holds the data field only.
  /// </summary>
  public class RenvoToLine : ICloneable
    {
        /// <summary>
        /// Gets or sets the byte count.
        /// </summary>
        /// <value>
        /// The byte count.
        /// </value>
        public int ByteCount { get; set; }
        /// <summary>
        /// Gets or sets the address.
        /// </summary>
        /// <value>
        /// The address.
        /// </value>
       public uint Address { get; set; }
        /// <summary>
        /// Gets or sets the type of the record.
        /// </summary>
        /// <value>
        /// The type of the record.
        /// </value>
       public byte RecordType { get; set; }
        /// <summary>
        /// Gets or sets the checksum.
        /// </summary>
        /// <value>
        /// The checksum.
        /// </value>
       public byte Checksum { get; set; }
        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        /// <value>
        /// The data.
        /// </value>
       public BitsData Data { get; set; }
        /// <summary>
        /// Gets or sets the line.
        /// </summary>
        /// <value>
        /// The line.
        /// </value>
       public string Line { get; set; }
        /// <summary>
        /// Gets or sets the line hex buffer.
        /// </summary>
        /// <value>
        /// The line hex buffer.
        /// </value>
       public BitsData LineHexBuffer { get; set; }

       /// <summary>
       /// Clones this instance.
       /// </summary>
       /// <returns></returns>
       public object Clone()
       {
           // MemberwiseClone shares the BitsData objects. Both buffers are replaced by copies, so
           // editing a clone's bytes leaves the stored list untouched.
           RenvoToLine clone = (RenvoToLine)this.MemberwiseClone();

           if (!BitsData.IsNull(this.Data))
           {
               clone.Data = new BitsData(this.Data);
           }
           if (!BitsData.IsNull(this.LineHexBuffer))
           {
               clone.LineHexBuffer = new BitsData(this.LineHexBuffer);
           }
           return clone;

       }
    }

    /// <summary>
    /// Reads records from a .hex or .mcs file. It keeps the last list read, which record counting
    /// and paging both use.
    /// </summary>
    public class RenvoTo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RenvoTo"/> class.
        /// </summary>
        public RenvoTo()
        {
            this.AllowPaddingData = false;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="RenvoTo"/> class.
        /// </summary>
        /// <param name="pathToFile">The path to file.</param>
        /// <exception cref="System.Exception">
        /// File:{0} does not exist
        /// or
        /// The file should be:{0} or {1} formats
        /// </exception>
       public RenvoTo(string pathToFile)
            : this()
        {
            if (!System.IO.File.Exists(pathToFile))
            {
                throw new Exception(string.Format("File:{0} does not exist", pathToFile));
            }
            //check if file type is OK
            if (System.IO.Path.GetExtension(pathToFile).ToLower() != ".hex" && System.IO.Path.GetExtension(pathToFile).ToLower() != ".mcs")
            {
                throw new Exception(string.Format("The file should be:{0} or {1} formats", ".hex", "mcs"));
            }

             // The path is stored only after both checks pass.
             PathToFile = pathToFile;
        }
        /// <summary>
        /// Gets or sets the path to file.
        /// </summary>
        /// <value>
        /// The path to file.
        /// </value>
        public string PathToFile { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [allow padding data].
        /// </summary>
        /// <value>
        /// <c>true</c> if [allow padding data]; otherwise, <c>false</c>.
        /// </value>
        public bool AllowPaddingData { get; set; }

        /// <summary>
        /// Gets the number of records.
        /// </summary>
        /// <returns></returns>
        public int GetNumberOfRecords()
        {
            // The first call reads the whole file. Later calls reuse the stored list even if the
            // file has changed since.
            if (readList == null)
            {
                ReadFile(true,0);
            }
            return readList.Count;
        }

        /// <summary>
        /// Every ReadFile call replaces this list. The paging pointer is not reset by that.
        /// </summary>
        private List<RenvoToLine> readList;

        /// <summary>
        /// Resets the records pointer.
        /// </summary>
        public void ResetRecordsPointer()
        {
            recordsIndex = 0;
        }

        /// <summary>
        /// Gets the next records.
        /// </summary>
        /// <param name="numberOfRecords">The number of records.</param>
        /// <returns></returns>
        public List<RenvoToLine> GetNextRecords(int numberOfRecords)
        {
            List<RenvoToLine> hexLines=new List<RenvoToLine>(); 
          
            int lastRecordIndex=0;
            try
            {

                if (readList == null)
                {
                    ReadFile(true,0);
                }

                // Past the end this returns null, not an empty list.
                if (recordsIndex >= readList.Count)
                {
                    return null;
                }

                // The end is clamped, so the last page may be short. With 3 records, index 2 and a
                // request for 2, one record is returned.
                if (recordsIndex + numberOfRecords < readList.Count)
                {
                    lastRecordIndex = recordsIndex + numberOfRecords;

                }
                else
                {
                    lastRecordIndex = readList.Count;
                }
                for (int i = recordsIndex; i < lastRecordIndex; i++)
                {
                    // Copies are handed out so callers cannot alter the stored records.
                    hexLines.Add((RenvoToLine)readList[i].Clone());
                }
                

            //increment the records pointer with the number of returned records
            recordsIndex += numberOfRecords;
            return hexLines;
            }
            catch (Exception ex)
            {

                throw ex;
            }
        }

        private int recordsIndex=0;

        /// <summary>
        /// Maps one hex digit of either case to 0–15. Any other character yields 0 instead of an
        /// error.
        /// </summary>
        static byte ASCIItoHEX(char ch)
        {

            if (ch >= '0' && ch <= '9') return (Byte)(ch - '0');
            if (ch >= 'A' && ch <= 'F') return (Byte)(ch - 'A' + 10);
            if (ch >= 'a' && ch <= 'f') return (Byte)(ch - 'a' + 10);
            return 0;
        }

        /// <summary>
        /// Hexes to bin.
        /// </summary>
        /// <param name="pathToFile">The path to file.</param>
        /// <returns></returns>
        public static byte[] HexToBin(string pathToFile)
        {
            // Builds a flat image in which unwritten bytes are 0xFF. Its length is the highest
            // written address + 1, e.g. data ending at 0x23 gives 0x24 bytes.
            Byte byteCount, addressHi, addressLo;
            int offset, address;
            Byte checkSum, recordType, calSum;
            Int32 lineNumber;
            Int32 lineCounter = 0; 
            char[] line = new Char[512];
            Int32 counter;
            System.IO.StreamReader hexFile;
            String sLine = "";


            Byte[] pFlash;
            byte[] binImage = null;

            long fileLength=0;
            int highestAddress = 0;
          

            try
            {
                System.IO.FileInfo hexFileInfo = new System.IO.FileInfo(pathToFile);
                fileLength=hexFileInfo.Length;
                hexFile = new System.IO.StreamReader(new System.IO.FileStream(pathToFile, System.IO.FileMode.Open, System.IO.FileAccess.Read));
                // The buffer is the file length plus 1024 bytes. A data record reaching past it
                // throws rather than growing the buffer.
                pFlash = new Byte[fileLength + 1024];
            }
            catch
            {
                // Any failure here returns null, the same result as a checksum mismatch.
                return null;
            }
            
            if (hexFile != System.IO.StreamReader.Null)
            {
                lineNumber = 0;
                offset = 0;
                // Bytes that no record writes come out as 0xFF.
                for (counter = 0; counter < pFlash.Length; counter++)
                    pFlash[counter] = 0xff;
                while (true)
                {
                    // calSum is a byte, so each addition wraps modulo 256, as the checksum rule
                    // needs.
                    calSum = 0;
                    lineCounter = 0;
                    sLine = hexFile.ReadLine();

                    if (sLine == null) break;
                    line = sLine.ToCharArray();

                    // The first character of each line must be ':'. lineNumber counts from 0.
                    if (line[lineCounter++] != ':')
                        throw new Exception("Error in Flash Hex File Line " + lineNumber.ToString());

                    byteCount = (Byte)((ASCIItoHEX(line[lineCounter++]) << 4) + ASCIItoHEX(line[lineCounter++]));
                    calSum += byteCount;

                    addressHi = (Byte)((ASCIItoHEX(line[lineCounter++]) << 4) + ASCIItoHEX(line[lineCounter++]));
                    calSum += addressHi;

                    addressLo = (Byte)((ASCIItoHEX(line[lineCounter++]) << 4) + ASCIItoHEX(line[lineCounter++]));
                    calSum += addressLo;

                    recordType = (Byte)((ASCIItoHEX(line[lineCounter++]) << 4) + ASCIItoHEX(line[lineCounter++]));
                    calSum +=recordType;

                    // A 16-bit address, to which the offset from the latest type 2 or type 4
                    // record is added.
                    address = (addressHi << 8) + addressLo;

                    if (recordType == 0)
                    {
                        // The long sum keeps the bounds test itself from overflowing. The file is
                        // closed before the throw.
                        if (offset < 0 || (long)offset + address + byteCount > pFlash.Length)
                        {
                            hexFile.Close();
                            throw new Exception("Error in Flash Hex File Line " + lineNumber.ToString());
                        }
                        for (counter = 0; counter < byteCount; counter++)
                        {
                            pFlash[offset + address + counter] = (Byte)((ASCIItoHEX(line[lineCounter++]) << 4) + ASCIItoHEX(line[lineCounter++]));
                            calSum += pFlash[offset + address + counter];
                            // The maximum is tracked rather than the last byte written, so records
                            // that are out of order still give the full image.
                            if (offset + address + counter > highestAddress)
                                highestAddress = offset + address + counter;
                        }

                    }
                   
                   
                    // The end-of-file record returns at once. Its checksum is not read, and lines
                    // after it are ignored.
                    if (recordType == 1)
                    {
                        hexFile.Close();
                        if (pFlash != null)
                        {
                            binImage=new byte[highestAddress+1];
                            System.Buffer.BlockCopy(pFlash, 0, binImage, 0,binImage.Length);
                            return binImage;
                        }
                        else
                        {
                            return null;
                        }
                    }
                    if (recordType == 2)
                    {
                        addressHi = (Byte)((ASCIItoHEX(line[lineCounter++]) << 4) + ASCIItoHEX(line[lineCounter++]));
                        calSum += addressHi;
                        addressLo = (Byte)((ASCIItoHEX(line[lineCounter++]) << 4) + ASCIItoHEX(line[lineCounter++]));
                        calSum += addressLo;
                        // Segment value × 16, e.g. 0x0001 moves later records up by 0x10.
                        offset = (addressHi << 8) + addressLo;
                        offset = offset << 4;
                    }
                    
                    if (recordType == 4)
                    {
                        addressHi = (Byte)((ASCIItoHEX(line[lineCounter++]) << 4) + ASCIItoHEX(line[lineCounter++]));
                        calSum += addressHi;
                        addressLo = (Byte)((ASCIItoHEX(line[lineCounter++]) << 4) + ASCIItoHEX(line[lineCounter++]));
                        calSum += addressLo;
                        // Linear value × 65536, e.g. 0x0001 moves later records up by 0x10000. A
                        // value of 0 resets the offset to zero.
                        offset = (addressHi << 8) + addressLo;
                        offset = offset << 16;
                    }
                    // Types 3 and 5 carry start addresses, which the image does not use.
                    if (recordType == 3 || recordType == 5)
                    {
                        lineNumber++;
                    }
                    else
                    {
                        checkSum = (Byte)((ASCIItoHEX(line[lineCounter++]) << 4) + ASCIItoHEX(line[lineCounter++]));
                        // The checksum is the two's complement of the byte sum. For 04 00 00 00 00
                        // 11 22 33 the sum is 0x6A and 0x100 − 0x6A = 0x96. A sum of 0 gives 0
                        // after the cast.
                        calSum = (Byte)(0x100 - calSum);
                        if (checkSum != calSum)
                        {
                            hexFile.Close();
                            // A mismatch returns null, not an exception, and the file is closed
                            // first.
                            return null;
                        }
                        lineNumber++;
                    }
                }
                
                // Text that ends without an end-of-file record still yields the image.
                hexFile.Close();
                if (pFlash != null)
                {
                    binImage = new byte[highestAddress + 1];
                    System.Buffer.BlockCopy(pFlash, 0, binImage, 0, binImage.Length);
                    return binImage;
                }
                else
                {
                    return null;
                }
            }
            return null;
        }


        /// <summary>
        /// Reads the file.
        /// </summary>
        /// <param name="readToEnd">if set to <c>true</c> [read to end].</param>
        /// <param name="limitAddress">The limit address.</param>
        /// <returns></returns>
        /// <exception cref="System.Exception">
        /// Wrong HEX file format
        /// </exception>
        public List<RenvoToLine> ReadFile(bool readToEnd,uint limitAddress=0)
        {
            //Read from begining to the end
            readList = new List<RenvoToLine>();

            // A new array is made for each padded record, so records never share one.
            byte[] dataPadding = null;
            string line = string.Empty;

            string[] lines;
            char[] lineBreaks = new char[] { '\r', '\n' };


            // The whole file is read into memory and the reader is closed before parsing.
            using (var textReader = new System.IO.StreamReader(PathToFile))
            {
                line = textReader.ReadToEnd();
            }

            try
            {
                //Read from file
               lines = line.Split(lineBreaks);

                // Splitting on '\r' and '\n' separately leaves empty pieces between CRLF pairs.
                // Dropping them lets both CRLF and LF files parse.
                foreach (var l in lines.Where(n => n.Length > 0).ToArray())
                {
                    line = l.Trim().Trim('\n').Trim();

                    //Check if the line is format [:]DDDDDDDD
                    if (!line.StartsWith(":"))
                    {
                        throw new Exception("Wrong HEX file format");
                    }

                    //Have Intel Format
                    RenvoToLine hexLine = new RenvoToLine();

                    hexLine.Line = line;

                    // Trim removes colons at both ends. An odd digit count throws FormatException.
                    hexLine.LineHexBuffer = new BitsData(line.Trim(new char[] { ':' }), true);

                    //Decode the intel format
                    hexLine.ByteCount = int.Parse(line.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);

                    // The address is parsed before the type so that the limit test can use it.
                    hexLine.Address = uint.Parse(line.Substring(3, 4), System.Globalization.NumberStyles.HexNumber);
                    //break when limit address reached
                    if (!readToEnd)
                    {
                        // This compares the 16-bit field only, without any type 2 or type 4
                        // offset. It stops at the first record of any type at or above the limit,
                        // and a limit of 0 returns an empty list.
                        if (hexLine.Address >= limitAddress)
                        {
                            break;
                        }
                    }

                    hexLine.RecordType = byte.Parse(line.Substring(7, 2), System.Globalization.NumberStyles.HexNumber);

                    // The end-of-file record is kept but not parsed further, so Checksum stays 0
                    // and Data stays null.
                    if (hexLine.RecordType == 0x01)
                    {
                        //Register the line
                        readList.Add(hexLine);
                        //Last line - break;
                        break;
                    }

                    //If exist Data
                    if (hexLine.ByteCount > 0)
                    {
                        //get checksum
                        hexLine.Checksum = byte.Parse(line.Substring(9 + hexLine.ByteCount * 2, 2), System.Globalization.NumberStyles.HexNumber);

                        //Load data
                        hexLine.Data = new BitsData(line.Substring(9, hexLine.ByteCount * 2), true);

                        //Allow Padding
                        if (AllowPaddingData)
                        {
                            //Check if data is multiple of 4,if not add bytes to have multiple of 4
                            //Padding with FF
                            if ((hexLine.Data.Data.Length % 4) != 0)
                            {
                                // 3 bytes gives 3 + (4 − 3) = 4. After this, ByteCount no longer
                                // matches the count in Line or LineHexBuffer.
                                int newSize = hexLine.Data.Data.Length + (4 - (hexLine.Data.Data.Length % 4));

                                dataPadding = new byte[newSize];
                                for (int i = 0; i < dataPadding.Length; i++)
                                {
                                    dataPadding[i] = 0xFF;
                                }
                                Buffer.BlockCopy(hexLine.Data.Data, 0, dataPadding, 0, hexLine.Data.Data.Length);
                                hexLine.Data.Data = dataPadding;
                                //Update
                                hexLine.ByteCount = hexLine.Data.Data.Length;
                            }
                        }
                    }
                    readList.Add(hexLine);

                }

                return readList;
            }
            catch (Exception ex)
            {

                throw ex;
            }



        }
           

        /// <summary>
        /// Make the data Length a multiple of sizeInBytes
        /// </summary>
        /// <param name="list"></param>
        /// <param name="sizeInBytes"></param>
        /// <param name="pattern"></param>
        public void AllignTo(List<RenvoToLine> list, int sizeInBytes, byte pattern)
        {
            //Calculate the size
            int dataSize = 0;
            for (int i = 0; i < list.Count; i++)
            {
                // The count includes every record, including the end-of-file record (0) and any
                // padding already added by ReadFile.
                dataSize += list[i].ByteCount;
            }
            //size is ok
            if (dataSize % sizeInBytes == 0)
            {
                // An empty list or an aligned total adds nothing. sizeInBytes must be nonzero, or
                // the modulo throws DivideByZeroException.
                return;
            }
            //add more data
            RenvoToLine hexLine = new RenvoToLine();

            // 3 bytes aligned to 8 gives 8 − 3 = 5 pattern bytes.
            hexLine.ByteCount = sizeInBytes - (dataSize % sizeInBytes);
            // The record is appended after the last one, even after the end-of-file record, at
            // address 0 with Line and LineHexBuffer null.
            hexLine.Address = 0;
            hexLine.Checksum = 0;
            hexLine.RecordType = 0;
            byte[] paddingData = new byte[hexLine.ByteCount];
            for (int i = 0; i < paddingData.Length; i++)
            {
                paddingData[i] = pattern;
            }
            //Write data
            hexLine.Data = new BitsData(paddingData);
            //add the line
            list.Add(hexLine);
        }
    }
}
