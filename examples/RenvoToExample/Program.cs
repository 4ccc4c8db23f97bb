/*
 * Reads the file named by the first argument twice: once through a RenvoTo instance to count and
 * print its records, and again through the static HexToBin to build the image when a second path
 * is given. The two reads are independent, so a checksum mismatch shows up only as a null image.
 * The exit code is 1 for missing arguments or no image, and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using Intel.SSR.Formats.RenvoTo;

namespace RenvoToExample
{
    /// <summary>
    /// Prints the records of a .hex or .mcs file and, given a second path, writes its binary image there.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: RenvoToExample <file.hex|file.mcs> [image.bin]");
                return 1;
            }

            RenvoTo hexFile = new RenvoTo(args[0]);
            // Passing true reads to the end of the file, so the end-of-file record is the last
            // item printed.
            List<RenvoToLine> records = hexFile.ReadFile(true);
            Console.WriteLine("Records: {0}", hexFile.GetNumberOfRecords());
            foreach (RenvoToLine record in records)
            {
                // Records without a data buffer print an empty data column.
                Console.WriteLine("address {0:X4} type {1:X2} count {2} data {3}", record.Address, record.RecordType, record.ByteCount,
                    record.Data == null ? "" : Convert.ToHexString(record.Data.Data));
            }

            if (args.Length > 1)
            {
                // HexToBin opens the file again by path rather than reusing the records already
                // read.
                byte[] image = RenvoTo.HexToBin(args[0]);
                if (image == null)
                {
                    Console.WriteLine("No image: checksum mismatch");
                    return 1;
                }
                System.IO.File.WriteAllBytes(args[1], image);
                Console.WriteLine("Wrote {0} bytes to {1}", image.Length, args[1]);
            }
            return 0;
        }
    }
}
