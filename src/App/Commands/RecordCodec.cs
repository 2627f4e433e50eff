/*
 * Writes access records as a descriptor holding only a DACL, and reads the DACL back into records.
 * Encode turns each record name into a binary SID with ParseText and each scope into inheritance
 * flags with KindToByte. Decode reverses this with FormatText and ByteToKind, checking every
 * offset and length against the buffer before reading. All multi-byte fields go through the
 * little-endian helpers at the end, except the six-byte SID authority, which is big-endian.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Messages = Resources.Messages;

namespace App.Commands
{
    /// <summary>
    /// Sérialisation binaire d'une liste d'entrées d'accès dans un descripteur de sécurité auto-relatif,
    /// et conversion des SID entre leur forme texte et leur forme binaire.
    /// </summary>
    public static class RecordCodec
    {
        const byte REVISION_DESCRIPTEUR = 1;
        const byte REVISION_ACL = 2;

        /// <summary>
        /// These control flags are written at offset 2 of the descriptor header. Encode sets both,
        /// and Decode requires the self-relative one.
        /// </summary>
        const ushort DRAPEAU_DACL_PRESENTE = 0x0004; // bit 2
        const ushort DRAPEAU_AUTO_RELATIF = 0x8000; // bit 15

        const byte TYPE_AUTORISATION = 0;
        const byte TYPE_REFUS = 1;

        const byte HERITAGE_OBJETS = 0x01;
        const byte HERITAGE_CONTENEURS = 0x02;
        const byte SANS_PROPAGATION = 0x04;
        const byte HERITAGE_SEULEMENT = 0x08;
        /// <summary>
        /// Inherited-entry flag. Decode maps it to Record.Flagged, but Encode never writes it,
        /// because KindToByte only returns inheritance bits.
        /// </summary>
        const byte DRAPEAU_HERITE = 0x10;

        /// <summary>
        /// The low four bits of the entry flags. ByteToKind ignores every bit outside them,
        /// including the inherited flag.
        /// </summary>
        const int MASQUE_HERITAGE = HERITAGE_OBJETS | HERITAGE_CONTENEURS | SANS_PROPAGATION | HERITAGE_SEULEMENT;

        /// <summary>
        /// The descriptor header is 20 bytes and its DACL offset field sits at byte 16. Encode
        /// places the ACL right after the header.
        /// </summary>
        const int TAILLE_ENTETE = 20;
        const int DECALAGE_DACL = 16;
        const int TAILLE_ENTETE_ACL = 8; // révision[1] inutilisé[1] taille[2] nombre[2] inutilisé[2]
        const int TAILLE_ENTETE_ACE = 8; // type[1] drapeaux[1] taille[2] masque[4]

        /// <summary>
        /// An authority must fit in six bytes (48 bits), and a SID holds at most 15
        /// sub-authorities.
        /// </summary>
        const ulong AUTORITE_MAX = 0xFFFFFFFFFFFF;
        const int SOUS_AUTORITES_MAX = 15;

        ///<summary>Construit un descripteur de sécurité auto-relatif contenant une DACL.</summary>
        public static byte[] Encode(IReadOnlyList<Record> records)
        {
            // Entries are built first so the total size is known before the output array is
            // allocated. A name that ParseText rejects throws here, before anything is returned.
            var entrees = new List<byte[]>();
            int tailleEntrees = 0;

            foreach (var record in records)
            {
                byte[] sid = ParseText(record.Name);
                // Entry layout is type, flags, 16-bit size, 32-bit mask, then the SID. A SID with
                // two sub-authorities is 8 + 2 * 4 = 16 bytes, so its entry is 24 bytes.
                byte[] entree = new byte[TAILLE_ENTETE_ACE + sid.Length];
                entree[0] = record.Visible ? TYPE_AUTORISATION : TYPE_REFUS;
                entree[1] = KindToByte(record.Kind);
                EcrireUInt16(entree, 2, entree.Length);
                EcrireUInt32(entree, 4, (uint)record.Id);

                Buffer.BlockCopy(sid, 0, entree, TAILLE_ENTETE_ACE, sid.Length);

                entrees.Add(entree);
                tailleEntrees += entree.Length;
            }

            // Example: two 24-byte entries give an ACL of 8 + 48 = 56 bytes and an output of 76
            // bytes. An empty list gives a 28-byte descriptor whose ACL has zero entries, which
            // Decode reads as an empty list rather than null.
            int tailleAcl = TAILLE_ENTETE_ACL + tailleEntrees;
            byte[] retour = new byte[TAILLE_ENTETE + tailleAcl];

            // Byte 1 and bytes 4 to 15 stay zero, so no owner, group or SACL offset is written.
            retour[0] = REVISION_DESCRIPTEUR;
            EcrireUInt16(retour, 2, DRAPEAU_AUTO_RELATIF | DRAPEAU_DACL_PRESENTE);
            EcrireUInt32(retour, DECALAGE_DACL, TAILLE_ENTETE);

            retour[TAILLE_ENTETE] = REVISION_ACL;
            EcrireUInt16(retour, TAILLE_ENTETE + 2, tailleAcl);
            EcrireUInt16(retour, TAILLE_ENTETE + 4, entrees.Count);

            int i = TAILLE_ENTETE + TAILLE_ENTETE_ACL;
            foreach (byte[] entree in entrees)
            {
                Buffer.BlockCopy(entree, 0, retour, i, entree.Length);
                i += entree.Length;
            }

            return retour;
        }

        ///<summary>Lit la DACL d'un descripteur de sécurité auto-relatif.</summary>
        ///<exception cref="FormatException">Lorsque le format n'est pas reconnu.</exception>
        public static IReadOnlyList<Record>? Decode(byte[] donnees)
        {
            // Checks run in buffer order: header size and revision first, then the self-relative
            // flag, then the DACL bounds.
            if (donnees.Length < TAILLE_ENTETE || donnees[0] != REVISION_DESCRIPTEUR)
                throw new FormatException(Messages.DescripteurInvalide);

            int drapeaux = LireUInt16(donnees, 2);
            if ((drapeaux & DRAPEAU_AUTO_RELATIF) == 0)
                throw new FormatException(Messages.DescripteurNonAutoRelatif);

            long offsetDacl = LireUInt32(donnees, DECALAGE_DACL);
            // Null means there is no DACL at all. This is distinct from a DACL with zero entries,
            // which yields an empty list.
            if ((drapeaux & DRAPEAU_DACL_PRESENTE) == 0 || offsetDacl == 0)
                return null;

            if (offsetDacl + TAILLE_ENTETE_ACL > donnees.Length)
                throw new FormatException(Messages.DaclTronquee);

            int dacl = (int)offsetDacl;
            int tailleAcl = LireUInt16(donnees, dacl + 2);
            int nombreEntrees = LireUInt16(donnees, dacl + 4);
            if (dacl + tailleAcl > donnees.Length)
                throw new FormatException(Messages.DaclDebordante);

            var retour = new List<Record>();
            int decalageCourant = dacl + TAILLE_ENTETE_ACL;
            for (int x = 0; x < nombreEntrees; x++)
            {
                // The first four bytes of an entry must lie inside the ACL before its size is
                // read. The size check that follows then covers the mask and the SID.
                if (decalageCourant + 4 > dacl + tailleAcl)
                    throw new FormatException(Messages.AceTronquee);
                byte type = donnees[decalageCourant];
                byte drapeauxAce = donnees[decalageCourant + 1];
                int longueur = LireUInt16(donnees, decalageCourant + 2);
                if (longueur < TAILLE_ENTETE_ACE || decalageCourant + longueur > dacl + tailleAcl)
                    throw new FormatException(Messages.AceInvalide);
                int masque = (int)LireUInt32(donnees, decalageCourant + 4);

                if (type == TYPE_AUTORISATION || type == TYPE_REFUS)
                {
                    // The SID is given the rest of the entry. FormatText reads only the bytes its
                    // own count needs and skips any that remain.
                    string sid = FormatText(donnees, decalageCourant + TAILLE_ENTETE_ACE, longueur - TAILLE_ENTETE_ACE);
                    retour.Add(new Record(sid, masque, ByteToKind(drapeauxAce), type == TYPE_AUTORISATION, (drapeauxAce & DRAPEAU_HERITE) != 0));
                }
                else // type d'entrée inconnu
                {
                    // An entry of any other type keeps its mask and inherited flag but gets
                    // Priority.Critical and a deny value, so the record count still equals the ACL
                    // entry count.
                    retour.Add(new Record(Messages.Vide(), masque, Priority.Critical, false, (drapeauxAce & DRAPEAU_HERITE) != 0));
                }
                // Advancing by the declared size keeps later entries aligned, even when the SID is
                // shorter than the entry.
                decalageCourant += longueur;
            }
            return retour;
        }

        ///<summary>Conversion d'une portée d'héritage en drapeaux d'entrée</summary>
        public static byte KindToByte(Priority portee)
        {
            // Low, Critical and any other scope all become 0, so a Critical scope read from flags
            // comes back as Low after a round trip.
            switch (portee)
            {
                case Priority.Normal:
                    return HERITAGE_OBJETS | HERITAGE_CONTENEURS;
                case Priority.High:
                    return HERITAGE_OBJETS | HERITAGE_CONTENEURS | HERITAGE_SEULEMENT;
                default:
                    return 0;
            }
        }

        ///<summary>Conversion des drapeaux d'entrée en portée d'héritage</summary>
        public static Priority ByteToKind(byte valeur)
        {
            // Examples: 0x03 gives Normal and 0x0B gives High. 0x13 is also Normal, because bit
            // 0x10 is masked off. 0x01 alone gives Critical.
            int heritage = valeur & MASQUE_HERITAGE;
            if (heritage == 0)
                return Priority.Low;
            if (heritage == (HERITAGE_OBJETS | HERITAGE_CONTENEURS))
                return Priority.Normal;
            if (heritage == (HERITAGE_OBJETS | HERITAGE_CONTENEURS | HERITAGE_SEULEMENT))
                return Priority.High;
            return Priority.Critical;
        }

        ///<summary>Convertit un SID texte en SID binaire.</summary>
        ///<exception cref="ArgumentException">Lorsque le SID n'est pas reconnu.</exception>
        public static byte[] ParseText(string sid)
        {
            string[] parties = (sid ?? Messages.Vide()).Split(new char[] { '-' });
            // The text needs at least a prefix, a revision and an authority, and the prefix is
            // compared without regard to case.
            if (parties.Length < 3 || !string.Equals(parties[0], Messages.PrefixeSid, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(Messages.SidInvalide + sid, Messages.ParametreSid);

            if (!byte.TryParse(parties[1], NumberStyles.None, CultureInfo.InvariantCulture, out byte revision) || revision != 1)
                throw new ArgumentException(Messages.RevisionSidInvalide + sid, Messages.ParametreSid);

            ulong autorite;
            string texteAutorite = parties[2];
            // The authority may be decimal, or hexadecimal after the hex prefix. The parse styles
            // reject signs, spaces and group separators.
            bool autoriteLue = texteAutorite.StartsWith(Messages.PrefixeHexadecimal, StringComparison.OrdinalIgnoreCase)
                ? ulong.TryParse(texteAutorite.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out autorite)
                : ulong.TryParse(texteAutorite, NumberStyles.None, CultureInfo.InvariantCulture, out autorite);
            if (!autoriteLue || autorite > AUTORITE_MAX)
                throw new ArgumentException(Messages.AutoriteSidInvalide + sid, Messages.ParametreSid);

            int nombreSousAutorites = parties.Length - 3;
            if (nombreSousAutorites > SOUS_AUTORITES_MAX)
                throw new ArgumentException(Messages.TropDeSousAutorites + sid, Messages.ParametreSid);

            // Eight header bytes (revision, count, six authority bytes) plus four bytes per
            // sub-authority. The authority is written most significant byte first, so 5 becomes 00
            // 00 00 00 00 05.
            byte[] retour = new byte[8 + 4 * nombreSousAutorites];
            retour[0] = revision;
            retour[1] = (byte)nombreSousAutorites;
            for (int i = 0; i < 6; i++)
                retour[2 + i] = (byte)(autorite >> 8 * (5 - i));

            for (int i = 0; i < nombreSousAutorites; i++)
            {
                // An empty part, such as one left by a trailing dash, fails parsing and throws.
                if (!uint.TryParse(parties[3 + i], NumberStyles.None, CultureInfo.InvariantCulture, out uint sousAutorite))
                    throw new ArgumentException(Messages.SousAutoriteInvalide + sid, Messages.ParametreSid);
                EcrireUInt32(retour, 8 + 4 * i, sousAutorite);
            }
            return retour;
        }

        ///<summary>Convertit un SID binaire en SID texte.</summary>
        ///<exception cref="FormatException">Lorsque le SID binaire n'est pas reconnu.</exception>
        public static string FormatText(byte[] donnees, int debut, int longueur)
        {
            // The eight header bytes must fit within both the given length and the buffer before
            // the count is read, and the space the count implies must then fit within both as
            // well.
            if (longueur < 8 || debut + 8 > donnees.Length)
                throw new FormatException(Messages.SidBinaireInvalide);

            int nombreSousAutorites = donnees[debut + 1];
            if (donnees[debut] != 1 || nombreSousAutorites > SOUS_AUTORITES_MAX || 8 + 4 * nombreSousAutorites > longueur || debut + 8 + 4 * nombreSousAutorites > donnees.Length)
                throw new FormatException(Messages.SidBinaireInvalide);

            ulong autorite = 0;
            for (int i = 0; i < 6; i++)
                autorite = autorite << 8 | donnees[debut + 2 + i];

            var texte = new StringBuilder(Messages.DebutSid);
            // Authorities above uint.MaxValue are printed in hex with the prefix and smaller ones
            // in decimal; ParseText accepts both forms.
            if (autorite > uint.MaxValue)
                texte.Append(Messages.PrefixeHexadecimal).Append(autorite.ToString(Messages.FormatAutoriteHexadecimale, CultureInfo.InvariantCulture));
            else
                texte.Append(autorite.ToString(CultureInfo.InvariantCulture));

            for (int i = 0; i < nombreSousAutorites; i++)
                texte.Append('-').Append(LireUInt32(donnees, debut + 8 + 4 * i).ToString(CultureInfo.InvariantCulture));

            return texte.ToString();
        }

        /// <summary>
        /// Little-endian, low byte first, so 0x0118 is stored as 0x18 followed by 0x01.
        /// </summary>
        static void EcrireUInt16(byte[] tampon, int position, int valeur)
        {
            tampon[position] = (byte)valeur;
            tampon[position + 1] = (byte)(valeur >> 8);
        }

        static void EcrireUInt32(byte[] tampon, int position, uint valeur)
        {
            tampon[position] = (byte)valeur;
            tampon[position + 1] = (byte)(valeur >> 8);
            tampon[position + 2] = (byte)(valeur >> 16);
            tampon[position + 3] = (byte)(valeur >> 24);
        }

        static int LireUInt16(byte[] tampon, int position)
            => tampon[position] | tampon[position + 1] << 8;

        static uint LireUInt32(byte[] tampon, int position)
            => tampon[position] | (uint)tampon[position + 1] << 8 | (uint)tampon[position + 2] << 16 | (uint)tampon[position + 3] << 24;
    }
}
