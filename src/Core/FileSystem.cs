using System;
using System.Collections.Generic;
using System.IO;

namespace Core
{
    /// <summary>Accès aux fichiers du programme.</summary>
    public interface FileSystem
    {
        bool FileExists(string path);

        bool DirectoryExists(string path);

        string ReadAllText(string path);

        byte[] ReadAllBytes(string path);

        /// <summary>Remplace le contenu du fichier ; <paramref name="withBom"/> écrit la marque d'ordre UTF-8.</summary>
        void WriteAllText(string path, string text, bool withBom);

        /// <summary>Ajoute une ligne et sa fin de ligne ; la marque d'ordre n'est écrite que dans un fichier neuf.</summary>
        void AppendText(string path, string line, bool withBom);

        void WriteStream(string path, Stream content);

        void WriteObject(string path, Serializable2 value);

        /// <summary>Crée le fichier, qui ne doit pas exister, et le garde ouvert jusqu'à la libération.</summary>
        IDisposable CreateExclusive(string path, byte[] content);

        /// <summary>Ouvre le fichier en ajout, en le créant au besoin.</summary>
        ByteSink OpenAppend(string path);

        DateTimeOffset GetLastWriteTime(string path);

        IReadOnlyList<string> GetFiles(string directory, string pattern);

        IReadOnlyList<string> GetDirectories(string directory);

        void CreateDirectory(string path);

        void DeleteFile(string path);

        /// <summary>Supprime le dossier et son contenu.</summary>
        void DeleteDirectory(string path);

        void MoveFile(string source, string destination);
    }

    /// <summary>Fichier ouvert en ajout.</summary>
    public interface ByteSink : IDisposable
    {
        /// <summary>Longueur actuelle du fichier.</summary>
        long Length();

        /// <summary>Ajoute les octets ; <paramref name="flush"/> les écrit aussitôt sur le disque.</summary>
        void Append(byte[] data, bool flush);
    }
}
