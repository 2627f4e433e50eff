namespace Reporting
{
    /// <summary>
    /// One step of a run, executed against the report's directory session.
    /// </summary>
    internal interface IOperationHandler
    {
        App.Columns.Lookup Execute(ErrorReport report);
    }
}
