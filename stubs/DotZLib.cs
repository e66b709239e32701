// Stand-in for the DotZLib compressor library, which is not served: hands on to SharpZipLib's zlib
// inflater, and throws on a file that is not zlib data.
using System.IO;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace DelSole.DotZLibCompressor
{
    public static class DotZLib
    {
        public static void Decompress(string source, string destination)
        {
            using (InflaterInputStream input = new InflaterInputStream(File.OpenRead(source)))
            using (MemoryStream output = new MemoryStream())
            {
                input.CopyTo(output);
                File.WriteAllBytes(destination, output.ToArray());
            }
        }
    }
}
