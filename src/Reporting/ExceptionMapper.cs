/*
 * Turns an exception into a PolicyInfo holding a code, message, type name, optional result and sub
 * codes, and a retryable flag. Single-inner AggregateException layers are peeled off first. A
 * ServiceException keeps its own code and message. A DirectoryException is resolved to a tag
 * through AdErrorMessages, and UnauthorizedAccessException gets the Messages.PJ() tag. When no tag
 * results, the code is Messages.Pp() and the message is the exception text passed through
 * FileLogger.Redact with the given names.
 */
using System;
using System.Collections.Generic;
using Advisor;
using App.Commands;
using Core;
using Directory;
using Resources;
using Messages = Resources.Messages;

namespace Reporting
{
    public static class ExceptionMapper
    {
        public static PolicyInfo ToFailure(Exception exception, IEnumerable<string> noms, bool appendHint)
        {
            // This overload passes DirectoryOperation.None and a null server. The server-tagged message
            // then uses Messages.a() in place of a server name.
            return ExceptionMapper.ToFailure(exception, noms, appendHint, DirectoryOperation.None, null);
        }

        /// <summary>
        /// A null exception throws ArgumentNullException. Each other path returns a PolicyInfo.
        /// </summary>
        public static PolicyInfo ToFailure(Exception exception, IEnumerable<string> noms, bool appendHint, DirectoryOperation code, string serveur)
        {
            if (exception == null)
            {
                throw new ArgumentNullException(Messages.PP());
            }
            Exception inner = ExceptionMapper.Unwrap(exception);
            // Falls back to the short name when FullName is null.
            string typeName = inner.GetType().FullName ?? inner.GetType().Name;
            ServiceException serviceError = inner as ServiceException;
            if (serviceError != null)
            {
                // A ServiceException is retryable only when its error code equals Messages.gA()
                // exactly.
                return new PolicyInfo(serviceError.ErrorCode(), serviceError.Message, typeName, default(int?), default(int?), string.Equals(serviceError.ErrorCode(), Messages.gA(), StringComparison.Ordinal));
            }
            string tag = null;
            int? resultCode = default(int?);
            int? subCode = default(int?);
            bool retryable = false;
            DirectoryException directoryError = inner as DirectoryException;
            if (directoryError != null)
            {
                resultCode = directoryError.ResultCode();
                subCode = directoryError.SubCode();
                retryable = (directoryError.IsRetryable() || AdErrorMessages.IsTransientCode(directoryError.SubCode()));
                tag = AdErrorMessages.ResolveExceptionMessage(directoryError, code);
                // A resolved Messages.Pp() tag is treated like no tag, so it takes the generic
                // redacted path below.
                if (string.Equals(tag, Messages.Pp(), StringComparison.Ordinal))
                {
                    tag = null;
                }
            }
            else if (inner is UnauthorizedAccessException)
            {
                tag = Messages.PJ();
            }
            if (tag == null)
            {
                return new PolicyInfo(Messages.Pp(), FileLogger.Redact(inner.Message, ExceptionMapper.CopyNames(noms)), typeName, resultCode, subCode, retryable);
            }
            string message;
            if (string.Equals(tag, Messages.PQ(), StringComparison.Ordinal))
            {
                // This tag formats the server name into its message and is always retryable,
                // whatever the directory error said.
                message = Localizer.Format(Messages.Pq(), serveur ?? Messages.a());
                retryable = true;
            }
            else if (string.Equals(tag, Messages.PR(), StringComparison.Ordinal))
            {
                message = Localizer.Translate(Messages.Pr());
            }
            else
            {
                message = AdErrorMessages.LookupMessageByTag(tag);
            }
            // The hint is appended only for the Messages.PJ() tag and only when appendHint is
            // true.
            if (string.Equals(tag, Messages.PJ(), StringComparison.Ordinal) && appendHint)
            {
                message += Messages.PS() + AdErrorMessages.LocalizedFallbackMessage();
            }
            return new PolicyInfo(tag, message, typeName, resultCode, subCode, retryable);
        }

        /// <summary>
        /// Peels AggregateException layers only while each has exactly one inner exception. For
        /// example, an aggregate wrapping an aggregate that wraps X yields X, while an aggregate
        /// with two inner exceptions is returned as is.
        /// </summary>
        private static Exception Unwrap(Exception exception)
        {
            Exception current = exception;
            for (; ;)
            {
                AggregateException aggregate = current as AggregateException;
                if (aggregate != null && aggregate.InnerExceptions.Count == 1 && aggregate.InnerException != null)
                {
                    current = aggregate.InnerException;
                    continue;
                }
                break;
            }
            return current;
        }

        /// <summary>
        /// A null sequence yields an empty list, so Redact always receives a list.
        /// </summary>
        private static List<string> CopyNames(IEnumerable<string> noms)
        {
            List<string> names = new List<string>();
            if (noms != null)
            {
                foreach (string name in noms)
                {
                    names.Add(name);
                }
            }
            return names;
        }
    }
}
