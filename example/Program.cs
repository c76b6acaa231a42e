using System;

namespace BelteVio.Example
{
    // The host application's part: store the file named on the command line, find it again and write it back out.
    public static class Program
    {
        public static void Main(string[] args)
        {
            string file = args[0];
            IProcessLargeZalsalinFiles processor = new LargeFileProcessor();
            processor.SetConnectData("localhost/beltevio", "beltevio", "beltevio");
            // Zero lets the 1.2 MB test files through; at 2 the same calls give 0.
            processor.SetSizeThreshold(0);

            double rawId = processor.WriteFileToBlob(file, "example", "stored by the example", "example", 1, 1);
            Console.WriteLine("WriteFileToBlob: " + rawId);
            // Same arguments as the store above, so this repeats its raw id.
            Console.WriteLine("FindaMatchingRawId: " + processor.FindaMatchingRawId(file, "example", "stored by the example", "example", 1, 1));
            Console.WriteLine("GetBlobSize: " + processor.GetBlobSize(rawId));
            Console.WriteLine("WriteBlobToFile: " + processor.WriteBlobToFile(file + ".copy", rawId));
        }
    }
}
