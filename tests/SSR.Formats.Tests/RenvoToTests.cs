/*
 * Tests write hex record lines to a uniquely named temporary file and then check what RenvoTo
 * makes of it: the accepted extensions, how each line is decoded, when reading stops, padding,
 * paging, binary images and alignment. Each test builds its own file and reader, so the tests
 * share no state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Intel.SSR.Formats.RenvoTo;
using Xunit;

namespace SSR.Formats.Tests
{
    public class RenvoToTests
    {
        // 4 bytes 00-11-22-33 at 0x0000, 4 bytes 44-55-66-77 at 0x0010 and 0x0020, 3 bytes AA-BB-CC at 0x0008, end of file
        const string Data0 = ":040000000011223396";
        const string Data10 = ":040010004455667776";
        const string Data20 = ":040020004455667766";
        /// <summary>
        /// Three bytes, so its length is not a multiple of four; the padding and alignment tests
        /// rely on that.
        /// </summary>
        const string Data8 = ":03000800AABBCCC4";
        const string EndOfFile = ":00000001FF";

        static string WriteFile(string extension, params string[] lines)
        {
            // A new GUID per call keeps tests from sharing files. The caller picks the extension
            // because the constructor accepts only some of them.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
            // Every line, including the last, ends with CRLF.
            File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n");
            return path;
        }

        [Fact]
        public void Constructor_AcceptsHexAndMcs_RefusesMissingFileAndOtherExtension()
        {
            Assert.Equal(1, new RenvoTo(WriteFile(".mcs", EndOfFile)).GetNumberOfRecords());
            // An uppercase extension is accepted, so the extension check ignores case.
            Assert.Equal(1, new RenvoTo(WriteFile(".HEX", EndOfFile)).GetNumberOfRecords());
            Assert.Contains("does not exist", Assert.Throws<Exception>(() => new RenvoTo(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".hex"))).Message);
            Assert.Contains("formats", Assert.Throws<Exception>(() => new RenvoTo(WriteFile(".txt", EndOfFile))).Message);
        }

        [Fact]
        public void ReadFile_DecodesEachLine_AndStopsAtEndOfFileRecord()
        {
            // The end-of-file record comes before Data8, so reading stops there. That gives three
            // records, with the end record itself counted and Data8 never read.
            List<RenvoToLine> records = new RenvoTo(WriteFile(".hex", Data0, Data10, EndOfFile, Data8)).ReadFile(true);

            Assert.Equal(3, records.Count);
            Assert.Equal(4, records[1].ByteCount);
            Assert.Equal(0x10u, records[1].Address);
            Assert.Equal(0, records[1].RecordType);
            Assert.Equal(0x76, records[1].Checksum);
            Assert.Equal(new byte[] { 0x44, 0x55, 0x66, 0x77 }, records[1].Data.Data);
            Assert.Equal(Data10, records[1].Line);
            // The buffer holds every byte decoded after the colon: count, two address bytes, type,
            // data, then checksum.
            Assert.Equal(new byte[] { 0x04, 0x00, 0x10, 0x00, 0x44, 0x55, 0x66, 0x77, 0x76 }, records[1].LineHexBuffer.Data);
            Assert.Equal(1, records[2].RecordType);

            string lineFeedOnly = WriteFile(".hex");
            File.WriteAllText(lineFeedOnly, Data0 + "\n" + Data10 + "\n" + EndOfFile + "\n");
            // LF-only line endings parse the same, and Line keeps no line ending.
            Assert.Equal(new[] { Data0, Data10, EndOfFile }, new RenvoTo(lineFeedOnly).ReadFile(true).ConvertAll(r => r.Line));
        }

        [Fact]
        public void ReadFile_StopsAtLimitAddress_UnlessReadingToEnd()
        {
            RenvoTo hexFile = new RenvoTo(WriteFile(".hex", Data0, Data10, EndOfFile));

            // With a limit of 0x10, only the record at 0x0000 is returned, so a record starting at
            // the limit is excluded.
            Assert.Single(hexFile.ReadFile(false, 0x10));
            Assert.Equal(3, hexFile.ReadFile(true, 0x10).Count);
        }

        [Fact]
        public void ReadFile_PadsDataToMultipleOfFourWithFF_OnlyWhenAllowed()
        {
            RenvoTo hexFile = new RenvoTo(WriteFile(".hex", Data8, EndOfFile));
            Assert.Equal(3, hexFile.ReadFile(true)[0].ByteCount);

            // The setting is changed on the same instance and applies to the next ReadFile call.
            hexFile.AllowPaddingData = true;
            RenvoToLine record = hexFile.ReadFile(true)[0];

            // Three bytes round up to four, and the added byte is 0xFF.
            Assert.Equal(4, record.ByteCount);
            Assert.Equal(new byte[] { 0xAA, 0xBB, 0xCC, 0xFF }, record.Data.Data);
        }

        [Fact]
        public void ReadFile_RefusesLineWithoutColon()
        {
            RenvoTo hexFile = new RenvoTo(WriteFile(".hex", Data0, "040010004455667776", EndOfFile));

            Assert.Equal("Wrong HEX file format", Assert.Throws<Exception>(() => hexFile.ReadFile(true)).Message);
        }

        [Fact]
        public void GetNumberOfRecords_CountsRecordsUpToEndOfFile()
        {
            Assert.Equal(4, new RenvoTo(WriteFile(".hex", Data0, Data8, Data10, EndOfFile)).GetNumberOfRecords());
        }

        [Fact]
        public void GetNextRecords_PagesIndependentCopies_NullPastEnd()
        {
            RenvoTo hexFile = new RenvoTo(WriteFile(".hex", Data0, Data10, EndOfFile));

            // Three records in pages of two give two, then one, then null.
            List<RenvoToLine> page = hexFile.GetNextRecords(2);
            Assert.Equal(2, page.Count);
            page[0].Data.Data[0] = 0xEE;
            page[0].LineHexBuffer.Data[0] = 0xEE;
            Assert.Single(hexFile.GetNextRecords(2));
            Assert.Null(hexFile.GetNextRecords(2));

            // Resetting starts paging again from the first record, whose values are unchanged by
            // the edits above, so each page holds copies.
            hexFile.ResetRecordsPointer();
            RenvoToLine first = hexFile.GetNextRecords(1)[0];
            Assert.Equal(0x00, first.Data.Data[0]);
            Assert.Equal(0x04, first.LineHexBuffer.Data[0]);
        }

        [Fact]
        public void HexToBin_FillsGapsWithFF_AndAppliesSegmentAndLinearAddressRecords()
        {
            // segment 0x0001 moves the next record to 0x10; linear 0x0000 moves the one after back to its own address;
            // a start linear address record (05) leaves the image as it is
            byte[] image = RenvoTo.HexToBin(WriteFile(".hex", ":020000020001FB", Data0, ":020000040000FA", Data20, ":04000005000000CD2A", EndOfFile));

            // Segment 0x0001 times 16 puts Data0 at 0x10..0x13, and linear 0 puts Data20 at
            // 0x20..0x23. The length is 0x24, one past the highest byte written.
            Assert.Equal(0x24, image.Length);
            Assert.All(image[0..0x10], b => Assert.Equal(0xFF, b));
            Assert.Equal(new byte[] { 0x00, 0x11, 0x22, 0x33 }, image[0x10..0x14]);
            Assert.All(image[0x14..0x20], b => Assert.Equal(0xFF, b));
            Assert.Equal(new byte[] { 0x44, 0x55, 0x66, 0x77 }, image[0x20..]);
        }

        [Fact]
        public void HexToBin_KeepsHighestAddress_WhenRecordsAreOutOfOrder()
        {
            byte[] image = RenvoTo.HexToBin(WriteFile(".hex", Data10, Data0, EndOfFile));

            // Data10 ends at 0x14 = 20, and the later Data0 does not shrink the image.
            Assert.Equal(20, image.Length);
            Assert.Equal(new byte[] { 0x00, 0x11, 0x22, 0x33 }, image[0..4]);
            Assert.Equal(new byte[] { 0x44, 0x55, 0x66, 0x77 }, image[16..]);
        }

        [Fact]
        public void HexToBin_ReturnsNullOnChecksumMismatch()
        {
            // The last byte is one above Data0's checksum of 0x96, so the check fails.
            string path = WriteFile(".hex", ":040000000011223397", EndOfFile);
            Assert.Null(RenvoTo.HexToBin(path));
            // the file is released, so it can be opened exclusively
            new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Fact]
        public void AllignTo_AddsPatternRecordUpToMultipleOfSize_OnlyWhenNotAligned()
        {
            RenvoTo hexFile = new RenvoTo(WriteFile(".hex", Data8, EndOfFile));
            List<RenvoToLine> records = hexFile.ReadFile(true);

            // Data8 ends at 0x0B, and the next multiple of 8 is 0x10, so five 0xEE bytes are added
            // as a new record appended after the end record.
            hexFile.AllignTo(records, 8, 0xEE);
            Assert.Equal(3, records.Count);
            Assert.Equal(5, records[2].ByteCount);
            Assert.Equal(new byte[] { 0xEE, 0xEE, 0xEE, 0xEE, 0xEE }, records[2].Data.Data);

            // The data now ends on a multiple of 8, so a second call adds nothing.
            hexFile.AllignTo(records, 8, 0xEE);
            Assert.Equal(3, records.Count);
        }
    }
}
