/*
 * Turns one journal entry from an API bag into three display strings. These are the file name, a
 * label made of the formatted date followed by ModeleJournaux.Libelle of that file, and a readable
 * size. FormatSize picks bytes, kilobytes or megabytes using thresholds of 1024 and 1048576.
 */
using System;
using Annotations;
using Core;

namespace ComptesAD.Interface.Ecrans
{
    /// <summary>
    /// Journal d'une application, tel que le sert l'API.
    /// </summary>
    public sealed class JournalApplication
    {
        private readonly string application;

        private readonly string fichier;

        private readonly string taille;

        public JournalApplication(DataBag source)
        {
            fichier = source.GetString(Resources.Messages.FileKey()) ?? Resources.Messages.EmptyText();
            application = CodeFormatter.FormatDate(source.GetString(Resources.Messages.DateKey())) + ModeleJournaux.Libelle(Fichier);
            object obj = source[Resources.Messages.SizeKey()];
            // The size is used directly when the bag holds a long, which keeps values beyond int
            // range. Otherwise GetInt is asked, with 0 as its default.
            long num = ((obj is long) ? ((long)obj) : source.GetInt(Resources.Messages.SizeKey(), 0));
            taille = FormatSize(num);
        }

        public string Application => application;

        public string Fichier => fichier;

        public string Taille => taille;

        /// <summary>Décrit une taille en octets de manière lisible.</summary>
        public static string FormatSize(long octets)
        {
            // Below 1024 the exact byte count is shown with the byte unit.
            if (octets < 1024)
            {
                return CodeFormatter.FormatNumber(octets) + Resources.Messages.BytesUnit();
            }
            // Larger values are divided and rounded away from zero, so 1536 bytes gives 1.5 and
            // shows as 2 kilobytes. For the same reason, 1048575 bytes shows as 1024 kilobytes,
            // because the megabyte branch starts only at 1048576.
            if (octets < 1048576)
            {
                return CodeFormatter.FormatNumber((long)Math.Round((double)octets / 1024.0, MidpointRounding.AwayFromZero)) + Resources.Messages.KilobytesUnit();
            }
            return CodeFormatter.FormatNumber((long)Math.Round((double)octets / 1048576.0, MidpointRounding.AwayFromZero)) + Resources.Messages.MegabytesUnit();
        }
    }
}
