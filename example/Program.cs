using System;
using System.IO;

namespace PrilaRo.NoCompress.Example
{
    public class Program
    {
        /// <summary>
        /// Packs the files of a folder that match a pattern into a bundle, lists the bundle and
        /// unpacks it. Arguments: folder, pattern, bundle path, folder to unpack into.
        /// </summary>
        public static int Main(string[] args)
        {
            string message = GZipCompress.Compress(args[0], args[2], args[1]);
            if (message != null)
            {
                Console.WriteLine(message);
                return 1;
            }
            using (Stream fs = File.OpenRead(args[2]))
            {
                foreach (SerializeFileInfo item in GZipCompress.DeCompress(fs))
                {
                    Console.WriteLine(item.FileName + " " + item.FileBuffer.Length);
                }
            }
            GZipCompress.DeCompress(args[2], args[3], "");
            return 0;
        }
    }
}
