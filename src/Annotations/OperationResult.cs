/*
 * Represents the outcome of an operation as an immutable object with a success flag, an optional
 * error code, a message and an integer severity. Instances can only be created through three
 * static factories, because the constructor is private. Each factory fixes some fields: Success
 * and Failure both leave the code null and use Messages.Empty() as the message, while FromError
 * always stores severity 0.
 */
#nullable enable
using Resources;

namespace Annotations
{
    /// <summary>
    /// Sealed and immutable, with all fields readonly and set once in the private constructor.
    /// </summary>
    public sealed class OperationResult
    {
        private readonly bool isSuccess;
        private readonly string? errorCode;
        private readonly string message;
        /// <summary>
        /// FromError always stores 0 here; only Success and Failure let the caller choose the
        /// value.
        /// </summary>
        private readonly int severity;

        private OperationResult(bool success, string? code, string message, int severity)
        {
            isSuccess = success;
            errorCode = code;
            this.message = message;
            this.severity = severity;
        }

        public bool IsSuccess() => isSuccess;

        /// <summary>
        /// This is a property, while the other accessors are methods, so callers read it without
        /// parentheses. It is null for every result made by Success or Failure.
        /// </summary>
        public string? ErrorCode => errorCode;

        public string Message() => message;

        public int Severity() => severity;

        /// <summary>
        /// The severity is stored as given, with no range check, so any int, including negative
        /// values, is kept.
        /// </summary>
        public static OperationResult Success(int severity) => new OperationResult(success: true, code: null, message: Messages.Empty(), severity: severity);

        /// <summary>
        /// The code and message are stored as given, and the result is marked unsuccessful with
        /// severity 0.
        /// </summary>
        public static OperationResult FromError(string code, string message) => new OperationResult(success: false, code, message, severity: 0);

        /// <summary>
        /// Differs from Success only in the flag: both store a null code and the Messages.Empty()
        /// message.
        /// </summary>
        public static OperationResult Failure(int severity) => new OperationResult(success: false, code: null, message: Messages.Empty(), severity: severity);
    }
}
