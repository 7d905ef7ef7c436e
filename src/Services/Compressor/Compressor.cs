using AudioOutputPlugin.Types;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace AudioOutputPlugin.Services.Compressor
{
    /// <summary>
    /// Caches loudness-compressed MP3 copies of audio files, keyed by the MD5 of the source file
    /// and stored as "&lt;hash&gt;.mp3".
    /// </summary>
    class Compressor : ICompressor
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private Dictionary<string, string> _compressedFiles;

        public bool Initialized { get; private set; }

        private string FfmpegExe => Path.Combine(Utilities.I.RootDir(), @"Binary\ffmpeg.exe");

        public Compressor()
        {
            _compressedFiles = new Dictionary<string, string>();

            // Loading the cache runs in the background; Compress can run before Initialized is
            // true and then miss cached entries.
            Task.Run(Init);
        }

        /// <summary>
        /// Gets the directory where compressed audio files are stored
        /// </summary>
        private string CompressedFilesDir
        {
            get
            {
                var dir = Path.Combine(Utilities.I.RootDir(), "CompressedFiles");
                // Creates the folder on every access so a deleted cache directory is recreated
                // when needed.
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        private async Task Init()
        {
            await LoadCompressedFiles();
            Initialized = true;
        }

        /// <summary>
        /// Compresses an audio file using ffmpeg
        /// </summary>
        /// <param name="path">The path of the file to compress</param>
        /// <returns>The path of the compressed file</returns>
        public async Task<string> Compress(string path)
        {
            var newPath = path;

            if (!File.Exists(path))
            {
                // A missing file or a disabled compressor both return the input path unchanged, so
                // callers can always use the result.
                return newPath;
            }

            if (!Utilities.I.SettingsModel.CompressorEnabled)
            {
                return newPath;
            }

            var hash = await Utilities.I.Md5File(path);

            if (_compressedFiles.ContainsKey(hash))
            {
                // A cache entry whose file was deleted is dropped and the file compressed again.
                if (!File.Exists(_compressedFiles[hash]))
                {
                    _compressedFiles.Remove(hash);
                    newPath = await CompressFile(path, hash);
                }
                else
                {
                    newPath = _compressedFiles[hash];
                }
            }
            else
            {
                newPath = await CompressFile(path, hash);
            }

            return newPath;
        }

        /// <summary>
        /// Loads all compressed audio files and adds their file path name to _compressedFiles
        /// </summary>
        private Task LoadCompressedFiles()
        {
            var files = Directory.GetFiles(CompressedFilesDir, "*.mp3");

            foreach (var filePath in files)
            {
                // The file name without its extension is the MD5 hash, because CompressFile names
                // output files that way.
                var key = Path.GetFileNameWithoutExtension(filePath);
                _compressedFiles[key] = filePath;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs a command to compression an audio file
        /// </summary>
        /// <param name="path">The path of the file to compress</param>
        /// <param name="hash">The md5 hash of the file to compress</param>
        /// <returns>The path of the compressed file</returns>
        private async Task<string> CompressFile(string path, string hash)
        {
            var newPath = string.Empty;

            using (var ms = new MemoryStream())
            using (Process process = new Process())
            {
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.FileName = FfmpegExe;

                var threshold = Utilities.I.SettingsModel.CompressorThreshold;
                var ratio = Utilities.I.SettingsModel.CompressorRatio;

                // ffmpeg writes MP3 to stdout ("-"); the output is buffered in memory and then
                // saved under the hash name.
                process.StartInfo.Arguments = $"-i \"{path}\" -af acompressor=threshold={threshold}:ratio={ratio} -f mp3 -";
                process.Start();

                await Task.Run(() =>
                {
                    // Reads stdout to the end, which returns once ffmpeg exits or closes the pipe.
                    process.StandardOutput.BaseStream.CopyTo(ms);
                });

                // A file ffmpeg cannot decode caches nothing and is played as it is.
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    return path;
                }

                ms.Position = 0;
                newPath = Path.Combine(CompressedFilesDir, $"{hash}.mp3");
                File.WriteAllBytes(newPath, ms.ToArray());
                _compressedFiles[hash] = newPath;
            }

            return newPath;
        }
    }
}
