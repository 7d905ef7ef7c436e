using System.Threading.Tasks;

namespace AudioOutputPlugin.Services.Compressor
{
    internal interface ICompressor
    {
        /// <summary>
        /// True once the cache of compressed files is loaded.
        /// </summary>
        bool Initialized { get; }

        /// <summary>
        /// The path of the compressed copy of the file, or the path itself when the file is
        /// missing or compression is off.
        /// </summary>
        Task<string> Compress(string path);
    }
}
