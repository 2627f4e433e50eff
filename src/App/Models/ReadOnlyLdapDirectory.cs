/*
 * Lets callers read from a directory through another IDirectoryClient but never change it. Session
 * opening, searches, lookups and IsDaclProtected are forwarded to the inner client. Every write
 * method throws the 409 ServiceException from CreateReadOnlyError and does not call the inner
 * client.
 */
using System;
using System.Collections.Generic;

using ActiveDirectorySync;
using App.Commands;
using Core;
using Directory;
using Reporting;
using Messages = Resources.Messages;

namespace App.Models
{
  public sealed class ReadOnlyLdapDirectory : IDirectoryClient, IConnectionInfo, IDisposable
  {
    public const string ReadOnlyTag = "LECTURE_SEULE";
    private readonly IDirectoryClient _inner;

    public static string ReadOnlyMessage => Localizer.Translate(Messages.ReadOnlyMessageKey);

    public ReadOnlyLdapDirectory(IDirectoryClient inner)
    {
      // A null inner client fails here at construction, so the forwarding members below never meet
      // null.
      _inner = inner ?? throw new ArgumentNullException(Messages.InnerParamName);
    }

    public IDirectoryClient Inner => _inner;

    /// <summary>
    /// Casts the inner client, so an inner client that does not implement IConnectionInfo throws
    /// InvalidCastException on this read.
    /// </summary>
    public string ConnectionUri => ((IConnectionInfo)_inner).ConnectionUri;

    public bool IsReadOnly => true;

    public static ServiceException CreateReadOnlyError()
      => new ServiceException(Messages.ReadOnlyCode, ReadOnlyMessage, 409, null);

    public DirectoryServerInfo OpenSession() => _inner.OpenSession();

    public IReadOnlyList<SearchEntry> SearchEntries(ChannelRequest request) => _inner.SearchEntries(request);

    public SearchEntry? FindByGuid(Guid guid, params string[] attributs)
      => _inner.FindByGuid(guid, attributs);

    public SearchEntry? FindByDn(string dn, params string[] attributs) => _inner.FindByDn(dn, attributs);

    public string AddEntry(string dn, IReadOnlyList<FormattedMessage> attributes) => throw CreateReadOnlyError();

    public void ModifyEntry(string dn, IReadOnlyList<DiagnosticMessage> modifications, bool permissive = false) => throw CreateReadOnlyError();

    public string MoveEntry(string dn, string newParentDn, string? nouveauRdn) => throw CreateReadOnlyError();

    public string RenameEntry(string dn, string newRdn) => throw CreateReadOnlyError();

    public void DeleteEntry(string dn, bool deleteTree = false) => throw CreateReadOnlyError();

    public void SetPassword(string dn, char[] password) => throw CreateReadOnlyError();

    public bool IsDaclProtected(Guid guid) => _inner.IsDaclProtected(guid);

    public void SetDaclProtected(Guid guid, bool isProtected) => throw CreateReadOnlyError();

    /// <summary>
    /// The wrapper owns the inner client: disposing the wrapper disposes the inner client too.
    /// </summary>
    public void Dispose()
    {
      _inner.Dispose();
    }
  }
}
