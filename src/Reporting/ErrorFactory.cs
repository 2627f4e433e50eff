/*
 * Builds the exceptions used to report directory failures, each with a message assembled from
 * resource fragments around the given name or value. Every DirectoryException receives an extended
 * code or null, then an LDAP result code equal to one of the constants below, then a flag that is
 * true only in ServerUnavailable, then null. The methods hold no state, so each call returns a new
 * exception for the caller to throw.
 */
using System;
using System.Globalization;
using Directory;
using Messages = Resources.Messages;

namespace Reporting
{
    internal static class ErrorFactory
    {
        /// <summary>
        /// The factories pass these numbers as literals, so changing a constant here does not
        /// change any exception built below.
        /// </summary>
        public const int NoSuchObjectCode = 32;
        public const int ConstraintViolationCode = 19;
        public const int AttributeOrValueExistsCode = 20;
        public const int NoSuchAttributeCode = 16;
        public const int InvalidAttributeSyntaxCode = 21;
        public const int InsufficientAccessRightsCode = 50;
        public const int UnwillingToPerformCode = 53;
        public const int NamingViolationCode = 64;
        public const int NotAllowedOnNonLeafCode = 66;
        public const int EntryAlreadyExistsCode = 68;
        public const int ServerDownCode = 81;
        public const int ReferralCode = 10;

        public static DirectoryException ObjectNotFound(string name)
        {
            return new DirectoryException(Messages.mz() + name + Messages.NA(), 8240, 32, false, null);
        }

        /// <summary>
        /// UserExists and NameExists share result code 68 and the Messages.NB() tail but use
        /// different extended codes, which lets callers tell the two cases apart.
        /// </summary>
        public static DirectoryException UserExists(string name)
        {
            return new DirectoryException(Messages.Na() + name + Messages.NB(), 1316, 68, false, null);
        }

        public static DirectoryException NameExists(string name)
        {
            return new DirectoryException(Messages.Nb() + name + Messages.NB(), 8305, 68, false, null);
        }

        public static DirectoryException AccountNameConflict(string name)
        {
            // Several factories report a constraint violation (19); they differ only in extended
            // code and message.
            return new DirectoryException(Messages.NC() + name + Messages.Nc(), 8648, 19, false, null);
        }

        public static DirectoryException InvalidAccountName(string name)
        {
            return new DirectoryException(Messages.ND() + name + Messages.NB(), 1315, 19, false, null);
        }

        public static DirectoryException ValueOutOfRange()
        {
            // All three ValueOutOfRange overloads report the same codes and differ only in how
            // much detail the message carries.
            return new DirectoryException(Messages.Nd(), 8322, 19, false, null);
        }

        public static DirectoryException ValueOutOfRange(int limit)
        {
            // The limit is formatted with the invariant culture, so its digits do not depend on
            // the current locale.
            return new DirectoryException(Messages.NE() + limit.ToString(CultureInfo.InvariantCulture) + Messages.Ne(), 8322, 19, false, null);
        }

        public static DirectoryException ValueOutOfRange(string attribute, int minimum, int maximum)
        {
            // For example, attribute x with minimum 0 and maximum 10 yields NF, x, EB, 0, Nf, 10
            // and NG, joined in that order.
            return new DirectoryException(Messages.NF() + attribute + Messages.EB() + minimum.ToString(CultureInfo.InvariantCulture) + Messages.Nf() + maximum.ToString(CultureInfo.InvariantCulture) + Messages.NG(), 8322, 19, false, null);
        }

        public static DirectoryException PasswordRestriction()
        {
            return new DirectoryException(Messages.Ng(), 1325, 53, false, null);
        }

        public static DirectoryException OperationRefused()
        {
            // Passing null as the extended code leaves only the LDAP result code for callers to
            // inspect. OperationRefused, ServerUnavailable, Referral, InvalidSyntax and Rejected
            // all do this.
            return new DirectoryException(Messages.NH(), null, 53, false, null);
        }

        public static DirectoryException AccessDenied(string name)
        {
            return new DirectoryException(Messages.Nh() + name + Messages.Mb(), 8344, 50, false, null);
        }

        public static DirectoryException PermissionDenied(string name)
        {
            // Both access failures use result code 50. PermissionDenied differs in its extended
            // code, 5, and in its message fragments.
            return new DirectoryException(Messages.NI() + name + Messages.jW(), 5, 50, false, null);
        }

        public static DirectoryException NotAllowedOnNonLeaf()
        {
            return new DirectoryException(Messages.Ni(), 8332, 66, false, null);
        }

        public static DirectoryException MemberAlreadyInGroup(string name)
        {
            // The two membership errors share the Messages.NJ() prefix but use different result
            // codes: 20 when the member already exists and 53 when it is absent.
            return new DirectoryException(Messages.NJ() + name + Messages.Nj(), 1378, 20, false, null);
        }

        public static DirectoryException MemberNotInGroup(string name)
        {
            return new DirectoryException(Messages.NJ() + name + Messages.NK(), 1377, 53, false, null);
        }

        public static DirectoryException AttributeMissing(string attribute)
        {
            return new DirectoryException(Messages.Nk() + attribute + Messages.NL(), 8325, 16, false, null);
        }

        public static DirectoryException ServerUnavailable(string server)
        {
            // This is the only factory that passes true as the fourth argument.
            return new DirectoryException(Messages.Nl() + server + Messages.NM(), null, 81, true, null);
        }

        public static DirectoryException Referral(string target)
        {
            return new DirectoryException(Messages.Nm() + target + Messages.NN(), null, 10, false, null);
        }

        public static DirectoryException OperationRefused(string name)
        {
            // Reports the same codes as the parameterless OperationRefused, but embeds the name in
            // a different message.
            return new DirectoryException(Messages.Nn() + name + Messages.NO(), null, 53, false, null);
        }

        public static DirectoryException OperationNotPermitted()
        {
            return new DirectoryException(Messages.No(), 8357, 53, false, null);
        }

        public static DirectoryException InvalidSyntax(string attribute)
        {
            return new DirectoryException(Messages.NP() + attribute + Messages.Np(), null, 21, false, null);
        }

        public static DirectoryException InvalidSyntax(string attribute, string value)
        {
            // This message names the value before the attribute; the one-argument overload names
            // only the attribute.
            return new DirectoryException(Messages.NQ() + value + Messages.Nq() + attribute + Messages.NR(), null, 21, false, null);
        }

        public static DirectoryException AttributeRefused(string attribute)
        {
            // Shares the Messages.Nk() prefix with AttributeMissing but reports 53 with its own
            // extended code, rather than 16.
            return new DirectoryException(Messages.Nk() + attribute + Messages.Nr(), 8346, 53, false, null);
        }

        public static DirectoryException InvalidName(string name, string detail)
        {
            return new DirectoryException(Messages.NS() + name + Messages.Ns() + detail + Messages.Mb(), 8306, 64, false, null);
        }

        public static DirectoryException Rejected(string name)
        {
            return new DirectoryException(Messages.NT() + name + Messages.Nt(), null, 53, false, null);
        }

        public static NotSupportedException NotSupported(string name)
        {
            // This is not a DirectoryException, so a catch block for DirectoryException alone will
            // not handle it.
            return new NotSupportedException(Messages.NU() + name + Messages.jW());
        }
    }
}
