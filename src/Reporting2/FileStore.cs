using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Core;

namespace Reporting2
{
    /// <summary>Accès aux fichiers du disque.</summary>
    public sealed class FileStore : FileSystem
    {
        private static readonly Encoding Utf8WithBom = new UTF8Encoding(true);

        public bool FileExists(string path) => File.Exists(path);

        public bool DirectoryExists(string path) => System.IO.Directory.Exists(path);

        public string ReadAllText(string path) => File.ReadAllText(path, Encoding.UTF8);

        public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);

        public void WriteAllText(string path, string text, bool withBom)
        {
            File.WriteAllText(path, text, withBom ? Utf8WithBom : Encodings.Utf8);
        }

        public void AppendText(string path, string line, bool withBom)
        {
            File.AppendAllText(path, line + "\n", withBom ? Utf8WithBom : Encodings.Utf8);
        }

        public void WriteStream(string path, Stream content)
        {
            using (FileStream output = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                content.CopyTo(output);
            }
        }

        public void WriteObject(string path, Serializable2 value)
        {
            this.WriteAllText(path, Json.Serialize(value, false), false);
        }

        public IDisposable CreateExclusive(string path, byte[] content)
        {
            // The file exists only while it is held: released (or its process gone), the path is free again.
            FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096, FileOptions.DeleteOnClose);
            stream.Write(content, 0, content.Length);
            stream.Flush(true);
            return stream;
        }

        public ByteSink OpenAppend(string path)
        {
            return new AppendSink(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read));
        }

        public DateTimeOffset GetLastWriteTime(string path)
        {
            return new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero);
        }

        public IReadOnlyList<string> GetFiles(string directory, string pattern)
        {
            return System.IO.Directory.GetFiles(directory, pattern);
        }

        public IReadOnlyList<string> GetDirectories(string directory)
        {
            return System.IO.Directory.GetDirectories(directory);
        }

        public void CreateDirectory(string path) => System.IO.Directory.CreateDirectory(path);

        public void DeleteFile(string path) => File.Delete(path);

        public void DeleteDirectory(string path) => System.IO.Directory.Delete(path, true);

        public void MoveFile(string source, string destination) => File.Move(source, destination);

        private sealed class AppendSink : ByteSink
        {
            private readonly FileStream stream;

            public AppendSink(FileStream stream)
            {
                this.stream = stream;
            }

            public long Length() => this.stream.Length;

            public void Append(byte[] data, bool flush)
            {
                this.stream.Write(data, 0, data.Length);
                if (flush)
                {
                    this.stream.Flush(true);
                }
            }

            public void Dispose() => this.stream.Dispose();
        }
    }

    /// <summary>Aléa cryptographique.</summary>
    public sealed class SecureRandom : ConfigStore
    {
        public void NextBytes(byte[] buffer) => System.Security.Cryptography.RandomNumberGenerator.Fill(buffer);

        public int Next(int maximum) => System.Security.Cryptography.RandomNumberGenerator.GetInt32(maximum);
    }

    /// <summary>Horloge du système, en heure locale.</summary>
    public sealed class SystemClock : ProgressReporter
    {
        public DateTimeOffset CurrentTime() => DateTimeOffset.Now;

        public CalendarDate CurrentDate() => CalendarDate.FromDateTimeOffset(this.CurrentTime());
    }
}
