namespace Reporting
{
    /// <summary>
    /// The verdict of a ValidationResult: nothing to write, something to write, or refused.
    /// </summary>
    public enum ValidationOutcome
    {
        Unchanged,
        Changed,
        Invalid
    }
}
