/*
 * Appends CSV records to a journal file through a ByteSink. The constructor looks at the bytes
 * already in the file, opens it for append and prepares it. WriteEntry then adds one encoded line
 * per record until Dispose releases the sink.
 */
namespace Core
{
    /// <summary>
    /// Journal CSV en ajout : écrit l'en-tête dans un fichier vide puis une ligne par enregistrement.
    /// </summary>
    public sealed class JournalWriter : System.IDisposable
    {
        private ByteSink sink;
        private readonly string path;
        public string Path()
        {
            return this.path;
        }

        public JournalWriter(FileSystem files, string path)
        {
            this.path = path;
            // Existing content is read before the append handle opens, so emptiness and a missing
            // final line ending are judged on the file as it was.
            byte[] existing = files.FileExists(path) ? files.ReadAllBytes(path) : new byte[0];
            bool isEmpty = existing.Length == 0;
            bool needsNewline = TextBytes.EndsWithoutNewline(existing);
            ByteSink output = files.OpenAppend(path);
            try
            {
                if (output.Length() == 0L)
                {
                    output.Append(TextBytes.Utf8Preamble, false);
                }

                if (needsNewline)
                {
                    // CR LF keeps new output from joining a last line that had no line ending.
                    output.Append(new byte[]{13, 10}, false);
                }

                if (isEmpty)
                {
                    output.Append(TextBytes.Utf8NoBom.GetBytes(global::App.Columns.ProfileRecord.JoinFieldNames + Resources.Messages.Iv()), false);
                }
            }
            catch (System.Exception)
            {
                // Disposing here releases the handle when preparation fails, because the
                // constructor never finishes and the caller gets no object to dispose.
                output.Dispose();
                throw;
            }

            this.sink = output;
        }

        public void WriteEntry(global::App.Columns.ProfileRecord record)
        {
            if (this.sink is null)
            {
                throw new System.ObjectDisposedException(this.Path());
            }

            this.sink.Append(TextBytes.Utf8NoBom.GetBytes(record.ToLine() + Resources.Messages.Iv()), false);
        }

        public void Dispose()
        {
            // A second call does nothing because sink is already null; later WriteEntry calls
            // throw ObjectDisposedException.
            this.sink?.Dispose();
            this.sink = null;
        }

        public static string EscapeValue(string valeur)
        {
            // Null input takes a fallback value first; three sequences are then replaced, in
            // order, by the same substitute.
            return (valeur ?? Resources.Messages.a()).Replace(Resources.Messages.aEa(), Resources.Messages.EF()).Replace(Resources.Messages.HL(), Resources.Messages.EF()).Replace(Resources.Messages.wm(), Resources.Messages.EF());
        }
    }
}
