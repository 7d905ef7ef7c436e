using System.Threading.Tasks;

namespace AudioOutputPlugin.Services.Compressor
{
    internal interface ICompressor
    {
        /// <summary>
        /// The path of the compressed copy of the file, or the path itself when the file is
        /// missing or compression is off.
        /// </summary>
        Task<string> Compress(string path);
    }
}
