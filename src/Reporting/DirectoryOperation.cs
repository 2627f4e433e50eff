namespace Reporting
{
    /// <summary>
    /// The directory operation a handler is running, for error messages and retries; formerly
    /// x, OperationPhase, ExceptionInfo, OperationKind. None must be 0 (the default of a report).
    /// </summary>
    public enum DirectoryOperation
    {
        None,
        Rename,
        Create,
        CreateWithPassword,
        Password,
        UpdateMembers
    }
}
