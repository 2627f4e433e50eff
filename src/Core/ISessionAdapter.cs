namespace Core
{
    /// <summary>
    /// The session's directory: the connected domain seen through the run's operations.
    /// SessionAdapter implements it.
    /// </summary>
    public interface ISessionAdapter
    {
        string GetEndpoint();

        bool IsConnected();

        Models.Dossier Execute(Models.RootSettings settings, App.Commands.SigningKey key);

        App.Accounts.Credential? Read(Models.RootSettings settings);

        void Write(Models.RootSettings settings, string accountName, App.Accounts.ValidityPeriod? verrou, bool enable, bool force);

        Access.ProvisionStatus Bind(Models.RootSettings settings, App.Commands.SigningKey? secret);

        App.Columns.Lookup Fetch(App.Accounts.Record record, ProgramContext program, RunContext run);

        bool TryPing();
    }
}
