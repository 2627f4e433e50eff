/*
 * Sends search, lookup, add, modify, rename, delete, password and DACL-protection calls to an
 * Active Directory server as LDAP requests over System.DirectoryServices.Protocols. The
 * constructor only configures the connection. Bind must succeed before anything is sent, because
 * each request goes through SendRequest, and its EnsureCanOperate check refuses a disposed or
 * unbound instance. Reads use FindEntry for single base-scope lookups or SearchEntries for paged
 * scans, and ToSearchEntry converts the results. Library exceptions are mapped to the
 * application's error types at the point where each request is sent.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Net;

using ActiveDirectorySync;
using Advisor;
using App.Commands;
using Core;
using Directory;
using Reporting;
using DirectoryException = Directory.DirectoryException;
using Messages = Resources.Messages;
using ResultCode = Directory.ResultCode;

namespace Directory2
{
  /// <summary>
  /// Connexion SDK géré <c>System.DirectoryServices.Protocols</c> vers un annuaire Microsoft AD.
  /// </summary>
  public sealed class LdapDirectory : IDirectoryClient, IConnectionInfo, IDisposable
  {
    /// <summary>
    /// The one connection for this instance. AutoBind is off, so a request before Bind is refused
    /// by EnsureCanOperate rather than binding implicitly.
    /// </summary>
    private readonly LdapConnection _connection;
    private readonly string _server;
    private readonly int _port;
    private readonly bool _useSsl;
    /// <summary>
    /// Set only after a successful bind. Bind checks it to return early, and EnsureCanOperate
    /// checks it before every request.
    /// </summary>
    private bool _isBound;
    private bool _isDisposed;
    private readonly NetworkCredential? _credential;
    private readonly string _connectionUri;
    private const string SecurityDescriptorAttributeName = "nTSecurityDescriptor";

    public string ConnectionUri => _connectionUri;

    public bool IsReadOnly => false;

    public string Server => _server;

    public int Port => _port;

    public bool UseSsl => _useSsl;

    /// <summary>
    /// 3268 and 3269 are the global catalog ports, plain and SSL. The constructor also uses this
    /// flag to choose the ConnectionUri prefix.
    /// </summary>
    public bool IsGlobalCatalog => _port == 3268 || _port == 3269;

    public TimeSpan Timeout
    {
      get => _connection.Timeout;
      set => _connection.Timeout = value;
    }

    public LdapDirectory(string host, int port, bool useSsl, NetworkCredential? compte = null)
    {
      _credential = compte;
      if (string.IsNullOrEmpty(host))
      {
        throw new ArgumentException(Messages.HostRequiredMessage, Messages.HostParamName);
      }
      _server = host;
      _port = port;
      _useSsl = useSsl;
      // IsGlobalCatalog reads _port, so _port must be assigned before this line. For example, host
      // "dc1" on port 3268 gets Messages.GlobalCatalogPrefix in front, while port 389 keeps the
      // bare host.
      _connectionUri = IsGlobalCatalog ? Messages.GlobalCatalogPrefix + host : host;

      // true marks the host as a fully qualified DNS name, and false selects TCP rather than
      // connectionless UDP.
      var identifier = new LdapDirectoryIdentifier(host, port, true, false);
      _connection = new LdapConnection(identifier)
      {
        AuthType = AuthType.Negotiate,
        AutoBind = false,
        Timeout = LdapConstants.DefaultTimeout
      };

      LdapSessionOptions options = _connection.SessionOptions;
      options.ProtocolVersion = 3;
      options.ReferralChasing = ReferralChasingOptions.None;
      // Over SSL the channel is already encrypted, so Negotiate signing and sealing are switched
      // off and the constructor returns early. Without SSL, the two lines below switch both on.
      if (useSsl)
      {
        options.SecureSocketLayer = true;
        options.Signing = false;
        options.Sealing = false;
        return;
      }

      options.Signing = true;
      options.Sealing = true;
    }

    public void Bind()
    {
      // Once a bind has succeeded, later calls do nothing. A failed bind leaves _isBound false, so
      // Bind can be called again.
      if (_isBound) return;

      try
      {
        // With no NetworkCredential, the bind sends no explicit account and Negotiate uses the
        // process's default credentials.
        if (_credential == null)
        {
          _connection.Bind();
        }
        else
        {
          _connection.Bind(_credential);
        }

        _isBound = true;
      }
      catch (LdapException ldapException)
      {
        throw TranslateBindError(ldapException.ErrorCode, ldapException.ServerErrorMessage, ldapException);
      }
      catch (DirectoryOperationException directoryOperationException)
      {
        // A DirectoryOperationException may carry no response, in which case a null code is passed
        // to TranslateBindError.
        int? resultCode = directoryOperationException.Response != null ? (int)directoryOperationException.Response.ResultCode : (int?)null;
        throw TranslateBindError(resultCode, directoryOperationException.Response?.ErrorMessage, directoryOperationException);
      }
    }

    /// <summary>
    /// Transient codes become the LdapErrorMapper directory error, except code 81 on an SSL
    /// connection, which falls through to the bind-failure path. Every other failure becomes a
    /// ServiceException with status 500 that carries the host and the error code in its DataBag.
    /// </summary>
    private Exception TranslateBindError(int? errorCode, string? detail, Exception exception)
    {
      if (AdErrorMessages.IsTransientCode(errorCode))
      {
        if (!_useSsl || errorCode != 81)
        {
          return LdapErrorMapper.CreateDirectoryError(Messages.BindOperation, errorCode, detail, exception);
        }
      }

      // An empty or null server detail falls back to the exception's own message text.
      string detailText = string.IsNullOrEmpty(detail) ? exception.Message : detail!;
      // The invalid-credentials text is used only when an explicit credential was given and the
      // code is 49 (LDAP invalidCredentials). For example, a default-credential bind failing with
      // 49 gets the plain bind-failed text, or the SSL one when _useSsl is set.
      string message = _credential != null && errorCode == 49
        ? Localizer.Format(Messages.InvalidCredentialsFormat, new object[] { _server, detailText })
        : _useSsl
          ? Localizer.Format(Messages.SslBindFailedFormat, new object[] { _server, detailText })
          : Localizer.Format(Messages.BindFailedFormat, new object[] { _server, detailText });
      var data = new DataBag();
      data[Messages.HostParamName] = _server;
      data[Messages.ErrorCodeKey()] = errorCode;
      return new ServiceException(Messages.BindFailedCode, message, 500, data);
    }

    private void EnsureCanOperate()
    {
      // Disposal is checked before the bind state, so a disposed instance reports
      // ObjectDisposedException even if it had been bound.
      if (_isDisposed)
        throw new ObjectDisposedException(Messages.DirectoryObjectName);

      if (!_isBound)
        throw new InvalidOperationException(Messages.NotBoundMessage);
    }

    /// <summary>
    /// Only DirectoryOperationException and LdapException are translated, using operationName for
    /// context. Any other exception passes through unchanged.
    /// </summary>
    private DirectoryResponse SendRequest(DirectoryRequest request, string operationName)
    {
      EnsureCanOperate();
      try
      {
        return _connection.SendRequest(request);
      }
      catch (DirectoryOperationException operationException)
      {
        throw LdapErrorMapper.FromOperationException(operationException, operationName);
      }
      catch (LdapException ldapException)
      {
        throw LdapErrorMapper.FromLdapException(ldapException, operationName);
      }
    }

    /// <summary>
    /// Maps the request's ResultCode onto an LDAP scope: Success gives Base, Warning gives
    /// OneLevel, and any other value gives Subtree. SearchEntries relies on the same Success value
    /// to skip paging for base searches.
    /// </summary>
    private static SearchScope ConvertScope(ResultCode scope)
    {
      return scope switch
      {
        ResultCode.Success => SearchScope.Base,
        ResultCode.Warning => SearchScope.OneLevel,
        _ => SearchScope.Subtree,
      };
    }

    /// <summary>
    /// Every value is read as byte[] so binary data survives. Attributes flagged by
    /// AdAttributeHelpers.IsExcludedAttribute keep their raw bytes, and all others are decoded as
    /// UTF-8 strings. Attribute names pass through StripAfterSemicolon before they are stored.
    /// </summary>
    private static SearchEntry ToSearchEntry(SearchResultEntry entry)
    {
      var attributes = new List<KeyValuePair<string, IReadOnlyList<object>>>();
      foreach (DirectoryAttribute attribute in entry.Attributes.Values)
      {
        object[] values = attribute.GetValues(typeof(byte[]));
        var copies = new object[values.Length];
        bool keepBinary = AdAttributeHelpers.IsExcludedAttribute(attribute.Name);
        for (int i = 0; i < values.Length; i++)
        {
          var value = (byte[])values[i];
          copies[i] = keepBinary ? (object)value : Encodings.Utf8.GetString(value);
        }
        attributes.Add(new KeyValuePair<string, IReadOnlyList<object>>(AdAttributeHelpers.StripAfterSemicolon(attribute.Name), copies));
      }
      return new SearchEntry(entry.DistinguishedName, attributes);
    }

    public DirectoryServerInfo OpenSession()
    {
      // An empty base DN addresses the root DSE. If nothing comes back, a DirectoryException
      // naming the server is thrown instead of returning partial info.
      SearchEntry? rootDse = FindEntry(Messages.EmptyText(), AdAttributeHelpers.DomainPropertyNames, SecurityDescriptorMode.None, Messages.ReadRootDseOperation);
      if (rootDse == null)
      {
        throw new DirectoryException(Localizer.Format(Messages.RootDseNotFoundFormat, new object[] { _server }), null, null, false, null);
      }
      // A missing or unparsable flag counts as false, and a missing USN counts as 0. Missing
      // strings fall back to Messages.EmptyText().
      bool isFunctional = AdAttributeHelpers.ParseBooleanText(rootDse.GetFirstString(Messages.FunctionalFlagAttribute)).GetValueOrDefault();
      return new DirectoryServerInfo(
        rootDse.GetFirstString(Messages.DefaultNamingContextAttribute) ?? Messages.EmptyText(),
        rootDse.GetFirstString(Messages.SchemaNamingContextAttribute) ?? Messages.EmptyText(),
        rootDse.GetFirstString(Messages.ConfigurationNamingContextAttribute) ?? Messages.EmptyText(),
        rootDse.GetFirstString(Messages.DnsHostNameAttribute()) ?? Messages.EmptyText(),
        rootDse.GetFirstString(Messages.ServerNameAttribute) ?? Messages.EmptyText(),
        rootDse.GetStringValues(Messages.SupportedControlAttribute),
        isFunctional,
        rootDse.GetInt64(Messages.HighestCommittedUsnAttribute).GetValueOrDefault());
    }

    /// <summary>
    /// Performs a base-scope lookup of one entry with Messages.AnyObjectFilter. It returns null
    /// when the response has no entries, and also when the send fails with SubCode() 32 (LDAP
    /// noSuchObject). Callers therefore see a missing object as null, while every other failure
    /// propagates.
    /// </summary>
    private SearchEntry? FindEntry(string baseDn, IReadOnlyList<string>? attributs, SecurityDescriptorMode mode, string operationName)
    {
      // For an empty base DN the attribute list is sent as given, or as an empty array when null;
      // in LDAP an empty list asks for all user attributes. Other bases go through
      // WithRequiredAttributes.
      string[] attributeNames = string.IsNullOrEmpty(baseDn) ? attributs == null ? Array.Empty<string>() : ToStringArray(attributs) : AdAttributeHelpers.WithRequiredAttributes(attributs);
      var request = new SearchRequest(baseDn, Messages.AnyObjectFilter, SearchScope.Base, attributeNames);

      // In Dacl mode the security descriptor flag control is added, so the server returns the DACL
      // part of the descriptor for this request.
      if (mode == SecurityDescriptorMode.Dacl)
      {
        request.Controls.Add(new SecurityDescriptorFlagControl(SecurityMasks.Dacl));
      }

      SearchResponse response;
      try
      {
        response = (SearchResponse)SendRequest(request, operationName);
      }
      catch (DirectoryException exception) when (exception.SubCode().GetValueOrDefault() == 32)
      {
        return null;
      }

      // Only the first entry is converted. A base-scope search addresses a single object.
      if (response.Entries.Count == 0) return null;
      return ToSearchEntry(response.Entries[0]);
    }

    private static string[] ToStringArray(IReadOnlyList<string> attributes)
    {
      var result = new string[attributes.Count];
      for (int i = 0; i < attributes.Count; i++) result[i] = attributes[i];
      return result;
    }

    /// <summary>
    /// Collects every entry of one search across all pages. For any scope other than Base, a paging
    /// control is attached, sized by request.TimeoutMs when it is positive and 500 otherwise. For
    /// example, TimeoutMs 0 requests pages of 500 entries, while TimeoutMs 200 requests pages of
    /// 200.
    /// </summary>
    public IReadOnlyList<SearchEntry> SearchEntries(ChannelRequest request)
    {
      if (request == null) throw new ArgumentNullException(Messages.RequestParamName);
      var items = new List<SearchEntry>();

      var ldapRequest = new SearchRequest(request.Name, request.Route, ConvertScope(request.Endpoint), AdAttributeHelpers.WithRequiredAttributes(request.Headers));
      PageResultRequestControl? pageControl = null;

      if (request.Endpoint != ResultCode.Success)
      {
        pageControl = new PageResultRequestControl(request.TimeoutMs > 0 ? request.TimeoutMs : 500);
        ldapRequest.Controls.Add(pageControl);
      }

      if (request.Mode == SecurityDescriptorMode.Dacl)
      {
        ldapRequest.Controls.Add(new SecurityDescriptorFlagControl(SecurityMasks.Dacl));
      }

      // Each round resends the same request object. The cookie from the PageResultResponseControl
      // is copied into its page control, and a missing or empty cookie ends the loop. Without
      // paging, exactly one round runs.
      while (true)
      {
        var response = (SearchResponse)SendRequest(ldapRequest, Messages.SearchOperation);
        foreach (SearchResultEntry entry in response.Entries) items.Add(ToSearchEntry(entry));

        if (pageControl == null) break;
        byte[]? cookie = null;
        foreach (DirectoryControl control in response.Controls)
          if (control is PageResultResponseControl pageResponse) cookie = pageResponse.Cookie;
        if (cookie == null || cookie.Length == 0) break;
        pageControl.Cookie = cookie;
      }
      return items;
    }

    /// <summary>
    /// The GUID is turned into an escaped string that serves as the base DN. Requesting the
    /// security descriptor attribute switches the lookup to Dacl mode.
    /// </summary>
    public SearchEntry? FindByGuid(Guid guid, params string[] attributs)
      => FindEntry(AdAttributeHelpers.ToEscapedGuidString(guid), attributs, GetDescriptorMode(attributs), Messages.FindByGuidOperation);

    public SearchEntry? FindByDn(string dn, params string[] attributs)
    {
      // Unlike FindByGuid, an empty DN is rejected here, because an empty base would read the root
      // DSE instead.
      if (string.IsNullOrEmpty(dn)) throw new ArgumentException(Messages.DnRequiredMessage, Messages.DnParamName);
      return FindEntry(dn, attributs, GetDescriptorMode(attributs), Messages.FindByDnOperation);
    }

    /// <summary>
    /// A null list gives None. A name matching Messages.SecurityDescriptorAttribute ignoring case
    /// gives Dacl, so a caller's capitalisation does not matter.
    /// </summary>
    private static SecurityDescriptorMode GetDescriptorMode(IReadOnlyList<string>? attributs)
    {
      if (attributs == null) return SecurityDescriptorMode.None;
      foreach (string attribute in attributs)
        if (string.Equals(attribute, Messages.SecurityDescriptorAttribute, StringComparison.OrdinalIgnoreCase)) return SecurityDescriptorMode.Dacl;
      return SecurityDescriptorMode.None;
    }

    /// <summary>
    /// Byte arrays are added as binary values and strings as text. Anything else is converted with
    /// the invariant culture, so for example 1.5 is always sent as "1.5" whatever the current
    /// culture.
    /// </summary>
    private static void AddValue(DirectoryAttribute attribute, object value)
    {
      if (value is byte[] bytes)
      {
        attribute.Add(bytes);
        return;
      }
      if (value is string text)
      {
        attribute.Add(text);
        return;
      }
      attribute.Add(Convert.ToString(value, CultureInfo.InvariantCulture) ?? Messages.EmptyText());
    }

    /// <summary>
    /// Attributes with no values are skipped rather than sent empty. The DN passed in is returned
    /// as given, without reading anything back from the server.
    /// </summary>
    public string AddEntry(string dn, IReadOnlyList<FormattedMessage> attributes)
    {
      if (string.IsNullOrEmpty(dn)) throw new ArgumentException(Messages.DnRequiredMessage, Messages.DnParamName);
      if (attributes == null) throw new ArgumentNullException(Messages.AttributesParamName);

      var request = new AddRequest(dn, Array.Empty<DirectoryAttribute>());
      foreach (FormattedMessage attribute in attributes)
      {
        if (attribute.Arguments.Count == 0) continue;
        var directory = new DirectoryAttribute(attribute.Key, Array.Empty<object>());
        foreach (object value in attribute.Arguments) AddValue(directory, value);
        request.Attributes.Add(directory);
      }
      SendRequest(request, Messages.AddOperation);
      return dn;
    }

    public void ModifyEntry(string dn, IReadOnlyList<DiagnosticMessage> modifications, bool permissive = false)
      => ModifyEntry(dn, modifications, permissive, Messages.ModifyOperation);

    /// <summary>
    /// An empty modification list returns before SendRequest, so no request is made and no bind or
    /// disposal check runs in that case.
    /// </summary>
    private void ModifyEntry(string dn, IReadOnlyList<DiagnosticMessage> modifications, bool permissive, string operationName)
    {
      if (string.IsNullOrEmpty(dn))
      {
        throw new ArgumentException(Messages.DnRequiredMessage, Messages.DnParamName);
      }
      if (modifications == null)
      {
        throw new ArgumentNullException(Messages.ModificationsParamName);
      }
      if (modifications.Count == 0)
      {
        return;
      }

      var request = new ModifyRequest(dn, Array.Empty<DirectoryAttributeModification>());
      foreach (DiagnosticMessage modification in modifications)
      {
        var directoryModification = new DirectoryAttributeModification
        {
          Name = modification.Key,
          Operation = ConvertOperation(modification.Kind)
        };
        // Primary maps to Replace in ConvertOperation. A Primary change must carry at least one
        // value and no empty string, and either violation throws ArgumentException before anything
        // is sent.
        if (modification.Kind == AdjustmentKind.Primary)
        {
          if (modification.Arguments.Count == 0)
            throw new ArgumentException(Messages.EmptyValuePrefix + modification.Key + Messages.EmptyValueSuffix, Messages.ModificationsParamName);
          foreach (object value in modification.Arguments)
            if (value is string s && s.Length == 0)
              throw new ArgumentException(Messages.EmptyValuePrefix + modification.Key + Messages.EmptyValueSuffix, Messages.ModificationsParamName);
        }
        foreach (object value in modification.Arguments)
        {
          AddValue(directoryModification, value);
        }
        request.Modifications.Add(directoryModification);
      }

      // The permissive modify control asks the server to accept adding a value that is already
      // present, or deleting one that is absent, instead of failing.
      if (permissive)
      {
        request.Controls.Add(new PermissiveModifyControl());
      }

      SendRequest(request, operationName);
    }

    /// <summary>
    /// None maps to Add, Secondary to Delete, and every other kind, Primary included, to Replace.
    /// </summary>
    private static DirectoryAttributeOperation ConvertOperation(AdjustmentKind kind)
    {
      return kind switch
      {
        AdjustmentKind.None => DirectoryAttributeOperation.Add,
        AdjustmentKind.Secondary => DirectoryAttributeOperation.Delete,
        _ => DirectoryAttributeOperation.Replace,
      };
    }

    /// <summary>
    /// Cuts the leading RDN off using the parent part from StringEscaper.RemainingAfterComma. For
    /// example, with "CN=A,OU=B" and a parent of "OU=B", the length 9 − 4 − 1 = 4 gives "CN=A". A
    /// DN with no parent is returned whole, and spaces before the comma are trimmed.
    /// </summary>
    private static string GetRdn(string dn)
    {
      string parent = StringEscaper.RemainingAfterComma(dn);
      if (parent.Length == 0) return dn;
      return dn.Substring(0, dn.Length - parent.Length - 1).TrimEnd(' ');
    }

    public string MoveEntry(string dn, string newParentDn, string? nouveauRdn)
    {
      if (string.IsNullOrEmpty(dn))
      {
        throw new ArgumentException(Messages.DnRequiredMessage, Messages.DnParamName);
      }
      if (string.IsNullOrEmpty(newParentDn))
      {
        throw new ArgumentException(Messages.NewParentRequiredMessage, Messages.NewParentParamName);
      }
      // When no new RDN is given, the entry keeps its current RDN under the new parent.
      string rdn = string.IsNullOrEmpty(nouveauRdn) ? GetRdn(dn) : nouveauRdn!;
      // DeleteOldRdn removes the old naming value from the entry instead of keeping it as an extra
      // attribute value.
      var request = new ModifyDNRequest(dn, newParentDn, rdn) { DeleteOldRdn = true };
      SendRequest(request, Messages.RenameOperation);
      // The result is built locally from the RDN and the target parent; it is not read back from
      // the server.
      return rdn + Messages.DnSeparator() + newParentDn;
    }

    public string RenameEntry(string dn, string newRdn)
    {
      if (string.IsNullOrEmpty(dn))
      {
        throw new ArgumentException(Messages.DnRequiredMessage, Messages.DnParamName);
      }
      if (string.IsNullOrEmpty(newRdn))
      {
        throw new ArgumentException(Messages.NewRdnRequiredMessage, Messages.NewRdnParamName);
      }

      // The parent stays the same. For a DN without a parent, the parent is empty and the returned
      // DN is just newRdn.
      string parentDn = StringEscaper.RemainingAfterComma(dn);
      var request = new ModifyDNRequest(dn, parentDn, newRdn) { DeleteOldRdn = true };
      SendRequest(request, Messages.MoveOperation);
      return parentDn.Length == 0 ? newRdn : newRdn + Messages.DnSeparator() + parentDn;
    }

    public void DeleteEntry(string dn, bool deleteTree = false)
    {
      if (string.IsNullOrEmpty(dn)) throw new ArgumentException(Messages.DnRequiredMessage, Messages.DnParamName);
      var request = new DeleteRequest(dn);
      // With TreeDeleteControl, the server removes the entry together with everything beneath it.
      // Without it, deleting an entry that has children is left to the server to refuse.
      if (deleteTree) request.Controls.Add(new TreeDeleteControl());
      SendRequest(request, deleteTree ? Messages.TreeDeleteOperation : Messages.DeleteOperation);
    }

    public void SetPassword(string dn, char[] password)
    {
      if (string.IsNullOrEmpty(dn)) throw new ArgumentException(Messages.DnRequiredMessage, Messages.DnParamName);
      // The password is encoded as quoted Unicode before the modify. The finally block wipes the
      // encoded bytes whether the modify succeeds or throws.
      byte[] encoded = UnicodePasswordEncoder.EncodeQuotedPassword(password);
      try
      {
        ModifyEntry(dn, new DiagnosticMessage[] { UnicodePasswordEncoder.ParseSecret(encoded) }, false, Messages.SetPasswordOperation);
      }
      finally
      {
        UnicodePasswordEncoder.ClearBytes(encoded);
      }
    }

    /// <summary>
    /// Reads only the security descriptor, using the DACL control. A missing entry becomes a
    /// DirectoryException with sub-code 32 instead of the null that FindEntry returns.
    /// </summary>
    private SearchEntry ReadEntryWithDescriptor(string dn, string operationName)
    {
      SearchEntry? entry = FindEntry(dn, new[] { Messages.SecurityDescriptorAttribute }, SecurityDescriptorMode.Dacl, operationName);
      if (entry == null)
      {
        throw new DirectoryException(Localizer.Format(Messages.EntryNotFoundFormat, new object[] { operationName }), null, 32, false, null);
      }
      return entry;
    }

    private static byte[] GetSecurityDescriptor(SearchEntry entry, string operationName)
    {
      // The lookup can succeed but still return no descriptor bytes, in which case a
      // DirectoryException with code 50 is thrown.
      byte[]? descriptor = entry.GetBytes(Messages.SecurityDescriptorAttribute);
      if (descriptor == null)
      {
        throw new DirectoryException(Localizer.Format(Messages.SecurityDescriptorMissingFormat, new object[] { operationName }), null, 50, false, null);
      }
      return descriptor;
    }

    /// <summary>
    /// Replaces the attribute value while sending the DACL flag control, so only the DACL part of
    /// the written descriptor is applied by the server.
    /// </summary>
    private void WriteSecurityDescriptor(string dn, byte[] value, string operationName)
    {
      var request = new ModifyRequest(dn, Array.Empty<DirectoryAttributeModification>());
      var modification = new DirectoryAttributeModification
      {
        Name = Messages.SecurityDescriptorAttribute,
        Operation = DirectoryAttributeOperation.Replace,
      };
      modification.Add(value);
      request.Modifications.Add(modification);
      request.Controls.Add(new SecurityDescriptorFlagControl(SecurityMasks.Dacl));
      SendRequest(request, operationName);
    }

    /// <summary>
    /// Reads the entry's descriptor by GUID and reports
    /// SecurityDescriptorCodec.HasAllSecurityFlags. A missing entry or descriptor throws rather
    /// than returning false.
    /// </summary>
    public bool IsDaclProtected(Guid guid)
      => SecurityDescriptorCodec.HasAllSecurityFlags(GetSecurityDescriptor(ReadEntryWithDescriptor(AdAttributeHelpers.ToEscapedGuidString(guid), Messages.ReadDaclProtectionOperation), Messages.ReadDaclProtectionOperation));

    /// <summary>
    /// The entry is written only when its current state differs from isProtected, so repeating a
    /// call changes nothing. Clearing protection stops after that step. Setting it also inspects
    /// the parent: if HasDaclSecurityFlag is false for the parent's descriptor, the parent is
    /// rewritten with ModifyAccessEntries(parentDescriptor, true, true).
    /// </summary>
    public void SetDaclProtected(Guid guid, bool isProtected)
    {
      SearchEntry entry = ReadEntryWithDescriptor(AdAttributeHelpers.ToEscapedGuidString(guid), Messages.SetDaclProtectionOperation);
      byte[] descriptor = GetSecurityDescriptor(entry, Messages.SetDaclProtectionOperation);
      if (SecurityDescriptorCodec.HasAllSecurityFlags(descriptor) != isProtected)
      {
        WriteSecurityDescriptor(entry.DistinguishedName(), SecurityDescriptorCodec.ModifyAccessEntries(descriptor, isProtected, false), Messages.SetDaclProtectionOperation);
      }

      if (!isProtected)
      {
        return;
      }

      // The parent is taken from the entry's returned DN, not from the GUID string used to find
      // it. An entry without a parent ends the method here.
      string parentDn = StringEscaper.RemainingAfterComma(entry.DistinguishedName());
      if (parentDn.Length == 0)
      {
        return;
      }

      // A missing parent entry and a parent without descriptor bytes both yield null here and
      // raise the same error.
      byte[]? parentDescriptor = FindEntry(parentDn, new[] { Messages.SecurityDescriptorAttribute }, SecurityDescriptorMode.Dacl, Messages.SetDaclProtectionOperation)?.GetBytes(Messages.SecurityDescriptorAttribute);
      if (parentDescriptor == null)
      {
        throw new DirectoryException(Localizer.Translate(Messages.ParentSecurityDescriptorMissing), null, 50, false, null);
      }
      if (SecurityDescriptorCodec.HasDaclSecurityFlag(parentDescriptor))
      {
        return;
      }
      try
      {
        WriteSecurityDescriptor(parentDn, SecurityDescriptorCodec.ModifyAccessEntries(parentDescriptor, true, true), Messages.SetDaclProtectionOperation);
      }
      catch (DirectoryException exception)
      {
        // A failed parent write is rewrapped with a message, keeping the result code, sub-code,
        // retryable flag and the original exception as the inner exception.
        throw new DirectoryException(Localizer.Format(Messages.ParentUpdateFailedFormat, new object[] { exception.Message }), exception.ResultCode(), exception.SubCode(), exception.IsRetryable(), exception);
      }
    }

    public void Dispose()
    {
      // Disposal is idempotent, and setting _isDisposed makes every later request fail in
      // EnsureCanOperate.
      if (_isDisposed) return;

      _isDisposed = true;
      _connection.Dispose();
    }
  }
}
