/*
 * Turns access-right masks and inheritance scopes into localized labels. Normalize folds the four
 * generic bits into specific bits and always sets FlagMega. Describe, DescribeShort and SameLabel
 * compare masks only in that normalized form, so masks that differ only in generic bits or in
 * FlagMega get the same label. DescribeKind labels the Priority scope that RecordCodec.ByteToKind
 * produces from entry flags.
 */
using System.Globalization;
using Messages = Resources.Messages;

namespace App.Commands
{
    /// <summary>Libellés des masques de droits d'accès et des portées d'héritage.</summary>
    public static class CodeLabels
    {
        public const int FlagOne = 0x1;
        public const int FlagThirtyTwo = 0x20;
        public const int FlagMega = 0x100000;
        public const int MaskAll = 0x1F01FF;
        public const int LabelCodeA = 0x301BF;
        public const int LabelCodeB = 0x1301BF;
        public const int LabelCodeC = 0x1200A9;
        public const int LabelCodeD = 0x120089;
        public const int LabelCodeE = 0x120116;
        public const int LabelCodeF = 0x1200A0;

        /// <summary>
        /// The four generic bits are bits 31 down to 28, and Normalize removes all of them from its
        /// result.
        /// </summary>
        const uint GENERIQUE_LECTURE = 0x80000000;
        const uint GENERIQUE_ECRITURE = 0x40000000;
        const uint GENERIQUE_EXECUTION = 0x20000000;
        const uint GENERIQUE_TOUT = 0x10000000;

        public const int LabelCodeG = 0x21;

        ///<summary>Remplace les droits génériques par les droits spécifiques correspondants.</summary>
        public static int Normalize(int code)
        {
            // Each test reads generic bits that are still present, because they are cleared only
            // after all four tests; clearing them first would lose them. Example: 0x10000000 gains
            // MaskAll to give 0x101F01FF, then loses bit 28 to give 0x1F01FF. FlagMega is already
            // set, so the result equals Normalize(MaskAll).
            uint masque = (uint)code;
            if ((masque & GENERIQUE_TOUT) != 0)
                masque |= (uint)MaskAll;
            if ((masque & GENERIQUE_LECTURE) != 0)
                masque |= (uint)LabelCodeD;
            if ((masque & GENERIQUE_ECRITURE) != 0)
                masque |= (uint)LabelCodeE;
            if ((masque & GENERIQUE_EXECUTION) != 0)
                masque |= (uint)LabelCodeF;
            masque &= ~(GENERIQUE_LECTURE | GENERIQUE_ECRITURE | GENERIQUE_EXECUTION | GENERIQUE_TOUT);
            masque |= (uint)FlagMega;
            return (int)masque;
        }

        public static string Describe(int code)
        {
            // Each candidate is normalized too, and the first equal one wins. The fallback formats
            // the original code in hex, not the normalized one.
            int normalise = Normalize(code);
            if (normalise == Normalize(MaskAll))
                return Localizer.Translate(Messages.DroitControleTotal);
            if (normalise == Normalize(LabelCodeA))
                return Messages.DroitModification;
            if (normalise == Normalize(LabelCodeG))
                return Localizer.Translate(Messages.DroitParcours);
            if (normalise == Normalize(LabelCodeC))
                return Localizer.Translate(Messages.DroitLectureExecution);
            if (normalise == Normalize(LabelCodeD))
                return Messages.DroitLecture;
            return Localizer.Format(Messages.DroitSpecial, new object[] { ((uint)code).ToString(Messages.FormatHexadecimal, CultureInfo.InvariantCulture) });
        }

        public static string DescribeShort(int code)
        {
            int normalise = Normalize(code);
            if (normalise == Normalize(MaskAll))
                return Localizer.Translate(Messages.DroitControleTotal);
            // LabelCodeB differs from LabelCodeA only by FlagMega, so both normalize to 0x1301BF
            // and this label covers either one.
            if (normalise == Normalize(LabelCodeB))
                return Messages.DroitModificationCourt;
            if (normalise == Normalize(LabelCodeC))
                return Messages.DroitLectureExecutionCourt;
            return Localizer.Format(Messages.DroitSpecial, new object[] { ((uint)code).ToString(Messages.FormatHexadecimal, CultureInfo.InvariantCulture) });
        }

        public static string DescribeKind(Priority portee)
        {
            switch (portee)
            {
                case Priority.Low:
                    return Localizer.Translate(Messages.PorteeDossierSeulement);
                case Priority.Normal:
                    return Localizer.Translate(Messages.PorteeDossierEtEnfants);
                case Priority.High:
                    return Localizer.Translate(Messages.PorteeEnfantsSeulement);
                // Any other scope gets the generic label, including Priority.Critical, which
                // RecordCodec.ByteToKind returns for unrecognized flag combinations.
                default:
                    return Localizer.Translate(Messages.PorteeSpeciale);
            }
        }

        public static bool SameLabel(int premier, int second)
            => Normalize(premier) == Normalize(second);

        /// <summary>
        /// The uint cast prints a code with bit 31 set as its unsigned 32-bit value, without a
        /// minus sign.
        /// </summary>
        public static string FormatCode(int code)
            => Messages.PrefixeHexadecimal + ((uint)code).ToString(Messages.FormatHexadecimal, CultureInfo.InvariantCulture);
    }
}
