using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;

using SolraBex.Configuration;

using PCLStorage;

namespace SolraBex.Diagnostics.Logging.Backends
{
    /// <summary>
    /// Writes lines to the live file of a log folder. The live file is rolled to the next numbered
    /// name before a line would take it past MaxPerFileBytes, or when RollLogCommand arrives on the
    /// command stream; only the newest MaxFileCount numbered files are kept.
    /// </summary>
    public class RollingFileWriter : IDisposable
    {
        /// <summary>
        /// Fills the pattern's {0} for the live file. Rolled files get a number instead, so only they
        /// match the uploaders' pattern.
        /// </summary>
        private const string LiveFileTag = "current";

        private readonly object _lock = new object();
        private readonly string _folder;
        private readonly string _prefix;
        private readonly string _suffix;
        private readonly long _maxPerFileBytes;
        private readonly int _maxFileCount;
        private readonly IDisposable _commands;

        private StreamWriter _writer;
        private long _length;

        private RollingFileWriter(Builder builder)
        {
            // The settings are read once here, so later changes do not reach a running writer.
            string[] parts = builder.FileNamePattern.Value.Split(new[] { "{0}" }, StringSplitOptions.None);
            _folder = builder.LogDir.Path;
            _prefix = parts[0];
            _suffix = parts.Length > 1 ? parts[1] : string.Empty;
            _maxPerFileBytes = builder.MaxPerFileBytes.Value;
            _maxFileCount = builder.MaxFileCount.Value;

            RollLogCommand = new RollCommand { FileNamePattern = builder.FileNamePattern.Value };
            Open();

            if (builder.CommandStream != null)
            {
                _commands = builder.CommandStream.Where(command => command == RollLogCommand).Subscribe(_ => Roll());
            }
        }

        /// <summary>
        /// Pushing this object into the command stream rolls the live file.
        /// </summary>
        public object RollLogCommand { get; private set; }

        private string LivePath { get { return Path.Combine(_folder, _prefix + LiveFileTag + _suffix); } }

        public void WriteLine(string line)
        {
            lock (_lock)
            {
                long bytes = _writer.Encoding.GetByteCount(line + _writer.NewLine);

                if (_length > 0 && _length + bytes > _maxPerFileBytes)
                {
                    RollFile();
                }

                _writer.WriteLine(line);
                _length += bytes;
            }
        }

        public void Flush()
        {
            lock (_lock)
            {
                _writer.Flush();
            }
        }

        public Task FlushAsync()
        {
            return Task.Run(() => Flush());
        }

        public void Dispose()
        {
            if (_commands != null)
            {
                _commands.Dispose();
            }

            lock (_lock)
            {
                _writer.Dispose();
            }
        }

        private void Roll()
        {
            lock (_lock)
            {
                // An empty live file is left as it is, so no empty file is rolled or uploaded.
                if (_length > 0)
                {
                    RollFile();
                }
            }
        }

        private void RollFile()
        {
            _writer.Dispose();

            long[] numbers = RolledNumbers();
            long next = numbers.Length > 0 ? numbers.Last() + 1 : 1;
            File.Move(LivePath, Path.Combine(_folder, _prefix + next + _suffix));

            // The oldest files, those with the lowest numbers, go first.
            foreach (long number in numbers.Take(Math.Max(0, numbers.Length + 1 - _maxFileCount)))
            {
                File.Delete(Path.Combine(_folder, _prefix + number + _suffix));
            }

            Open();
        }

        private long[] RolledNumbers()
        {
            return Directory.GetFiles(_folder)
                            .Select(Path.GetFileName)
                            .Where(name => name.Length > _prefix.Length + _suffix.Length && name.StartsWith(_prefix) && name.EndsWith(_suffix))
                            .Select(name => name.Substring(_prefix.Length, name.Length - _prefix.Length - _suffix.Length))
                            .Where(number => number.All(char.IsDigit))
                            .Select(long.Parse)
                            .OrderBy(number => number)
                            .ToArray();
        }

        private void Open()
        {
            var stream = new FileStream(LivePath, FileMode.Append, System.IO.FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            _writer = new StreamWriter(stream, new UTF8Encoding(false));
            _length = stream.Length;
        }

        private class RollCommand
        {
            public string FileNamePattern;

            public override string ToString()
            {
                return "RollLogCommand " + FileNamePattern;
            }
        }

        public class Builder
        {
            public IFolder LogDir { get; set; }

            /// <summary>
            /// A file name with {0} where the live file has "current" and rolled files their number.
            /// </summary>
            public Configurable<string> FileNamePattern { get; set; }

            public Configurable<long> MaxPerFileBytes { get; set; }

            public Configurable<int> MaxFileCount { get; set; }

            /// <summary>
            /// Optional; the writer rolls when its RollLogCommand comes by on it.
            /// </summary>
            public IObservable<object> CommandStream { get; set; }

            public RollingFileWriter Build()
            {
                return new RollingFileWriter(this);
            }
        }
    }
}
