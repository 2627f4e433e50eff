/*
 * Turns numeric directory error codes into message keys and then into translated text.
 * ResolveMessage is the entry point: a retryable flag or a transient LDAP code wins outright, then
 * the first code goes through GetErrorMessage, then the second through GetSecondaryMessage, and
 * anything still unmatched gets a generic key. Several cases depend on the DirectoryOperation
 * being performed, so the same code can yield different keys for a password change and for other
 * operations. LookupMessageByTag compares a key against the same resource accessors the lookup
 * methods return and translates the one that matches.
 */
using App.Commands;
using Reporting;

namespace Advisor
{
    public static class AdErrorMessages
    {
        public const string NotFoundTag = "AD-INTROUVABLE";

        public const string InvalidNameTag = "AD-1316";

        public const string PasswordPolicyTag = "AD-8305";

        public const string ConstraintTag = "AD-8648";

        public const string SyntaxTag = "AD-1325";

        public const string PermissionTag = "AD-DROITS";

        public const string ProtectedTag = "AD-PROTEGE";

        public const string UnwillingTag = "AD-8213";

        public const string InvalidValueTag = "AD-VALEUR";

        public const string UnreachableTag = "AD-INJOIGNABLE";

        public const string EncryptionTag = "AD-CHIFFREMENT";

        public const string OtherTag = "AD-AUTRE";

        public const string AlreadyDoneTag = "DEJA_FAIT";

        /// <summary>
        /// Numeric codes. The switches below repeat these values as literals, so changing a
        /// constant here does not change which case matches.
        /// </summary>
        public const int AccessDeniedCode = 5;

        public const int GeneralFailureCode = 31;

        public const int AttributeErrorCode = 1315;

        public const int NameErrorCode = 1316;

        public const int RestrictionCode = 1325;

        public const int ReferralErrorCode = 1377;

        public const int ReferralChaseErrorCode = 1378;

        public const int UnwillingCode = 8213;

        public const int ProtectedCode = 8332;

        public const int RefreshCode = 8240;

        public const int PasswordPolicyCode = 8305;

        public const int TimeLimitCode = 8322;

        public const int RecordsRequiredCode = 8344;

        public const int ConstraintCode = 8648;

        public const int OperationsErrorCode = 20;

        public const int ParameterErrorCode = 16;

        public const int IndexErrorCode = 19;

        public const int NotSupportedCode = 21;

        public const int NoSuchObjectCode = 32;

        public const int InvalidCredentialsCode = 49;

        public const int InsufficientRightsCode = 50;

        public const int BusyCode = 51;

        public const int UnavailableCode = 52;

        public const int UnwillingServerCode = 53;

        public const int NamingViolationCode = 64;

        public const int NotAllowedOnNonLeafCode = 66;

        public const int AlreadyExistsCode = 68;

        public const int ServerDownCode = 81;

        public const int TimeoutCode = 85;

        public const int ConnectionRefusedCode = 91;

        public const int StrongAuthRequiredCode = 8;

        /// <summary>
        /// Shares the value 49 with InvalidCredentialsCode, so both names denote the same code.
        /// </summary>
        public const int LoginFailureCode = 49;

        public static string LocalizedFallbackMessage() => Localizer.Translate(Resources.Messages.qr());

        /// <summary>
        /// Lifted comparisons against a null code are all false, so null is never transient. These
        /// five codes are also the ones GetSecondaryMessage groups under a single key.
        /// </summary>
        public static bool IsTransientCode(int? code)
        {
            return code == ServerDownCode || code == TimeoutCode || code == ConnectionRefusedCode || code == UnavailableCode || code == BusyCode;
        }

        /// <summary>
        /// Returns a message key for the first code given to ResolveMessage, or null so the caller
        /// falls through to the second code. Several codes share a key; for example, 8344 and 5
        /// both return the same one.
        /// </summary>
        public static string GetErrorMessage(int code, Reporting.DirectoryOperation kind)
        {
            switch (code)
            {
                case 1316:
                    return Resources.Messages.PV();
                case 8305:
                    return Resources.Messages.PK();
                case 8648:
                    return Resources.Messages.Pv();
                case 1325:
                    return Resources.Messages.qS();
                case 8344:
                    return Resources.Messages.PJ();
                case 5:
                    return Resources.Messages.PJ();
                case 8213:
                    return Resources.Messages.qs();
                case 8332:
                    return Resources.Messages.qs();
                case 1315:
                    return Resources.Messages.pg();
                case 8322:
                    return Resources.Messages.pg();
                case 8240:
                    return Resources.Messages.pJ();
                case 1378:
                    return Resources.Messages.PR();
                case 1377:
                    return Resources.Messages.PR();
                // Code 31 maps only during a password operation. For any other kind it returns
                // null, and ResolveMessage goes on to the LDAP code.
                case 31:
                    if (kind != Reporting.DirectoryOperation.Password)
                    {
                        return null;
                    }
                    return Resources.Messages.qT();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Second-stage lookup, used when the first code is missing or unmapped. A null result
        /// sends ResolveMessage to its generic key.
        /// </summary>
        public static string GetSecondaryMessage(int code, Reporting.DirectoryOperation kind)
        {
            switch (code)
            {
                case 32:
                    return Resources.Messages.pJ();
                // 68 yields a different key when an account is being created with a password than
                // during other operations.
                case 68:
                    if (kind != Reporting.DirectoryOperation.CreateWithPassword)
                    {
                        return Resources.Messages.PK();
                    }
                    return Resources.Messages.PV();
                case 19:
                    if (kind != Reporting.DirectoryOperation.Password)
                    {
                        return Resources.Messages.pg();
                    }
                    return Resources.Messages.qS();
                case 53:
                    if (kind != Reporting.DirectoryOperation.Password)
                    {
                        return null;
                    }
                    return Resources.Messages.qS();
                case 50:
                    return Resources.Messages.PJ();
                case 66:
                    return Resources.Messages.qs();
                case 21:
                    return Resources.Messages.pg();
                case 64:
                    return Resources.Messages.pg();
                case 20:
                    if (kind != Reporting.DirectoryOperation.UpdateMembers)
                    {
                        return Resources.Messages.pg();
                    }
                    return Resources.Messages.PR();
                case 16:
                    if (kind != Reporting.DirectoryOperation.UpdateMembers)
                    {
                        return null;
                    }
                    return Resources.Messages.PR();
                // All transient codes share one key. ResolveMessage already returns early for
                // these through IsTransientCode, so this case only decides the result when
                // GetSecondaryMessage is called directly.
                case 51:
                case 52:
                case 81:
                case 85:
                case 91:
                    return Resources.Messages.PQ();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Trace: (31, 53, false, Password) is not transient, and GetErrorMessage(31, Password)
        /// returns the qT key. The same call with another kind gets null for 31, then null for 53
        /// outside a password operation, and ends with the generic Pp key. Any call with retryable
        /// true or ldapCode 81 returns PQ without looking at the first code.
        /// </summary>
        public static string ResolveMessage(int? win32Code, int? ldapCode, bool retryable, Reporting.DirectoryOperation kind)
        {
            if (retryable || IsTransientCode(ldapCode))
            {
                return Resources.Messages.PQ();
            }
            if (win32Code.HasValue)
            {
                string text = GetErrorMessage(win32Code.Value, kind);
                if (text != null)
                {
                    return text;
                }
            }
            if (ldapCode.HasValue)
            {
                string text2 = GetSecondaryMessage(ldapCode.Value, kind);
                if (text2 != null)
                {
                    return text2;
                }
            }
            return Resources.Messages.Pp();
        }

        /// <summary>
        /// Passes the exception's ResultCode as the first code and its SubCode as the LDAP code,
        /// together with IsRetryable.
        /// </summary>
        public static string ResolveExceptionMessage(global::Directory.DirectoryException error, Reporting.DirectoryOperation kind) => ResolveMessage(error.ResultCode(), error.SubCode(), error.IsRetryable(), kind);

        /// <summary>
        /// Takes a key as produced by the lookup methods and translates the resource paired with
        /// it. Comparison is exact string equality, tested in this order. A key that matches no
        /// branch returns Resources.Messages.a() without translation.
        /// </summary>
        public static string LookupMessageByTag(string tag)
        {
            if (tag == Resources.Messages.pJ())
            {
                return Localizer.Translate(Resources.Messages.qt());
            }
            if (tag == Resources.Messages.PV())
            {
                return Localizer.Translate(Resources.Messages.qU());
            }
            if (tag == Resources.Messages.qs())
            {
                return Localizer.Translate(Resources.Messages.qX());
            }
            if (tag == Resources.Messages.PK())
            {
                return Localizer.Translate(Resources.Messages.qu());
            }
            if (tag == Resources.Messages.Pv())
            {
                return Localizer.Translate(Resources.Messages.qV());
            }
            if (tag == Resources.Messages.qS())
            {
                return Localizer.Translate(Resources.Messages.qv());
            }
            if (tag == Resources.Messages.PJ())
            {
                return Localizer.Translate(Resources.Messages.qW());
            }
            if (tag == Resources.Messages.pg())
            {
                return Localizer.Translate(Resources.Messages.qx());
            }
            if (tag == Resources.Messages.pW())
            {
                return Localizer.Translate(Resources.Messages.qw());
            }
            if (tag == Resources.Messages.qT())
            {
                return Localizer.Translate(Resources.Messages.qY());
            }
            return Resources.Messages.a();
        }
    }
}
