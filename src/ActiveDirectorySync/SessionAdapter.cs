#nullable enable
using System;
using Core;
using Messages = Resources.Messages;

namespace ActiveDirectorySync
{
  public sealed class SessionAdapter : ISessionAdapter
  {
    private readonly Models.Document document;
    private readonly Reporting.OperationRunner runner;

    public SessionAdapter(Models.Document document, Reporting.OperationRunner runner)
    {
      this.document = document ?? throw new ArgumentNullException(Messages.DocumentParameter());
      this.runner = runner ?? throw new ArgumentNullException(Messages.RunnerParameter());
    }

    public Models.Document GetConnection() => this.document;

    public Reporting.OperationRunner GetSettings() => this.runner;

    public string GetEndpoint() => this.document.Title;

    public bool IsConnected() => this.document.IsOpen();

    public Models.Dossier Execute(Models.RootSettings settings, App.Commands.SigningKey key) => Reporting.CatalogBuilder.Build(this.document, settings, key, this.runner.GetClientInfo());

    public App.Accounts.Credential? Read(Models.RootSettings settings)
    {
      return Reporting.AccountProvisioner.LoadContext(this.document, settings);
    }

    public void Write(Models.RootSettings settings, string accountName, App.Accounts.ValidityPeriod? verrou, bool enable, bool force)
    {
      Reporting.AccountProvisioner.ProvisionAccount(this.document, settings, accountName, verrou, enable, force, this.runner.GetClientInfo());
    }

    public Access.ProvisionStatus Bind(Models.RootSettings settings, App.Commands.SigningKey? secret) => Reporting.AccountProvisioner.QueryStatus(this.document, settings, secret);

    public App.Columns.Lookup Fetch(App.Accounts.Record record, ProgramContext program, RunContext run) => this.runner.Execute(record, program, run);

    public bool TryPing()
    {
      IDirectoryClient? client = this.document.Notes as IDirectoryClient;
      if (client == null)
      {
        return false;
      }

      // A read-only wrapper is unwrapped so its inner LDAP directory's timeout can be adjusted.
      // Any other client is probed with its current timeout.
      Directory2.LdapDirectory? directory = client as Directory2.LdapDirectory ?? (client as App.Models.ReadOnlyLdapDirectory)?.Inner as Directory2.LdapDirectory;
      TimeSpan? previousTimeout = directory?.Timeout;
      try
      {
        // The short timeout applies only to the probe. The finally block puts the earlier value
        // back whether the call succeeds or throws.
        directory?.Timeout = Reporting.LdapConstants.ShortTimeout;
        client.OpenSession();
        return true;
      }
      catch (global::Directory.DirectoryException)
      {
        // Only directory errors mean "not reachable". Any other exception propagates to the
        // caller.
        return false;
      }
      finally
      {
        // The timeout is restored only when a previous value was actually read. A directory that
        // reported no timeout keeps the short one.
        if (directory != null && previousTimeout.HasValue)
        {
          directory.Timeout = previousTimeout.Value;
        }
      }
    }
  }
}
