/*
 * Works on the directory connection of a resolved Document. It lists child entries under a base
 * for a tree view, creates a new entry beneath the Document's owner base, and summarizes the
 * accounts under the entries configured for the three roles. Each operation takes its connection
 * from DirectoryHelper2.GetDirectory. DirectoryException and NotSupportedException are turned into
 * the helper's directory exception, except in CreateEntry, which maps access-denied and
 * already-exists to its own ServiceExceptions. DirectoryItem and PolicyInfo are immutable holders
 * built from constructor values.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Access;
using ActiveDirectorySync;
using Advisor;
using App.Columns;
using App.Commands;
using Core;
using Directory;
using Models;
using Messages = Resources.Messages;

namespace Reporting
{
    public static class DirectoryHelper
    {
        /// <summary>
        /// Used as the size limit of every request and as the cap on how many listed entries
        /// ListChildEntries processes.
        /// </summary>
        public const int MaxResults = 500;

        /// <summary>
        /// Both are localized message texts used as errors, whatever their names suggest.
        /// ContainerClassFilter is also the failure result of CheckObjectGuid.
        /// </summary>
        public static string ObjectClassFilter => Localizer.Translate(Messages.InvalidNameMessage());

        public static string ContainerClassFilter => Localizer.Translate(Messages.ObjectNotFoundMessage());

        public static IReadOnlyList<DirectoryItem> ListChildEntries(Document resultat, string parent)
        {
            IDirectoryClient connexion = DirectoryHelper2.GetDirectory(resultat);
            // A null or empty parent falls back to the owner's Phone value, which CreateEntry also
            // treats as the default base.
            string basePourRequete = string.IsNullOrEmpty(parent) ? resultat.Owner().Phone : parent;

            try
            {
                IReadOnlyList<SearchEntry> resultats = connexion.SearchEntries(new ChannelRequest(
                    basePourRequete,
                    ResultCode.Warning,
                    Messages.OrganizationalUnitFilter(),
                    DirectoryHelper2.ToAttributeArray(new[] { Messages.DisplayAttribute() }),
                    MaxResults,
                    SecurityDescriptorMode.None));

                List<DirectoryItem> ous = new List<DirectoryItem>();
                List<string> clesTri = new List<string>();
                int countOU = 0;

                foreach (SearchEntry objOU in resultats)
                {
                    // Processing stops after MaxResults entries even if the search returned more.
                    if (countOU++ >= MaxResults) break;

                    // Each listed entry costs two more searches: one to test for child entries
                    // matching the same filter, and one to count accounts. The count is whatever
                    // the second search returns with MaxResults as its limit.
                    bool hasChildOU = connexion.SearchEntries(new ChannelRequest(
                        objOU.DistinguishedName(),
                        ResultCode.Warning,
                        Messages.OrganizationalUnitFilter(),
                        DirectoryHelper2.ToAttributeArray(Array.Empty<string>()),
                        MaxResults,
                        SecurityDescriptorMode.None)).Count > 0;

                    int nbComptes = connexion.SearchEntries(new ChannelRequest(
                        objOU.DistinguishedName(),
                        ResultCode.Warning,
                        Messages.AccountFilter(),
                        DirectoryHelper2.ToAttributeArray(Array.Empty<string>()),
                        MaxResults,
                        SecurityDescriptorMode.None)).Count;

                    string nomAffiche = DirectoryHelper2.GetDisplayName(objOU);

                    ous.Add(new DirectoryItem(
                        objOU.DistinguishedName(),
                        nomAffiche,
                        hasChildOU,
                        nbComptes
                    ));

                    // The key is the normalized display name, a separator and the upper-cased DN,
                    // so entries with equal names still sort in a fixed order. SortByKeys orders
                    // ous by these keys.
                    clesTri.Add(TextNormalizer.NormalizeWithMode(nomAffiche, ViewMode.Tree) +
                              Messages.SortKeySeparator() +
                              objOU.DistinguishedName().ToUpperInvariant());
                }

                return CollectionHelpers.SortByKeys<DirectoryItem>(ous, clesTri);
            }
            catch (Exception exception) when (
                (exception is DirectoryException) ||
                (exception is NotSupportedException)
            )
            {
                throw DirectoryHelper2.ToDirectoryException(exception, resultat.Title, false);
            }
        }

        public static string CreateEntry(
            Document resultat,
            string parentOU,
            string nom)
        {
            DirectoryHelper2.EnsureNotLocked(resultat);
            // The name must be non-null and not blank, carry no leading or trailing whitespace, be
            // at most 64 characters and not match Nom. Example: " Ventes" is refused for its
            // leading space.
            if (nom == null || nom.Trim().Length == 0 ||
                !string.Equals(nom.Trim(), nom, StringComparison.Ordinal) ||
                nom.Length > 64 ||
                Nom.IsMatch(nom))
            {
                throw new ServiceException(
                    Messages.InvalidNameCode(),
                    ObjectClassFilter, 200, null
                );
            }

            string defaultParent = resultat.Owner().Phone;
            // The parent must equal the owner base or end with it, both compared
            // case-insensitively. A null parent is tested as an empty string and refused unless
            // the base itself is empty.
            if (!StringEscaper.AreEqualIgnoreCase(parentOU, defaultParent))
            {
                if (!StringEscaper.EndsWithSuffix(
                    parentOU ?? Messages.Empty(),
                    defaultParent
                ))
                {
                    throw new ServiceException(
                        Messages.InvalidParentCode(),
                        Localizer.Format(
                            Messages.InvalidParentMessage(),
                            new object[] { resultat.Owner().Name }
                        ),
                        200, null
                    );
                }
            }

            IDirectoryClient connexion = DirectoryHelper2.GetDirectory(resultat);
            string presentationParent = StringEscaper.UnescapeValue(parentOU);

            try
            {
                // An existing match for the name under the parent skips creation and leads to the
                // already-exists error at the end.
                IReadOnlyList<SearchEntry> existantes = connexion.SearchEntries(new ChannelRequest(
                    parentOU,
                    ResultCode.Warning,
                    LdapFilters.BuildUserFilter(nom),
                    DirectoryHelper2.ToAttributeArray(Array.Empty<string>()),
                    MaxResults,
                    SecurityDescriptorMode.None
                ));

                if (existantes.Count == 0)
                {
                    // The DN is OuPrefix, the escaped name, DnSeparator and the parent. Its
                    // attributes come from BuildSearchFilters.
                    string distingue = connexion.AddEntry(
                        Messages.OuPrefix() +
                        StringEscaper.EscapeDnValue(nom) +
                        Messages.DnSeparator() +
                        parentOU,
                        BuildSearchFilters(nom)
                    );

                    // After creation the new entry is looked up by DN, and DACL protection is set
                    // through its GUID. A retryable or transient failure there propagates into the
                    // catch below.
                    CheckObjectGuid(
                        connexion,
                        connexion.FindByDn(distingue, DirectoryHelper2.ToAttributeArray(Array.Empty<string>()))?.ObjectGuid()
                    );

                    return distingue;
                }
            }
            catch (Exception exception) when (
                (exception is DirectoryException) ||
                (exception is NotSupportedException)
            )
            {
                // Access denied becomes a message naming the unescaped parent. Already-exists
                // falls through to the final throw, and any other failure is rethrown through the
                // helper.
                PolicyInfo echec = ExceptionMapper.ToFailure(exception, null, false, DirectoryOperation.Create, resultat.Title);

                if (string.Equals(
                    echec.Name,
                    Messages.AccessDeniedCode(),
                    StringComparison.Ordinal))
                {
                    throw new ServiceException(
                        Messages.AccessDeniedCode(),
                        Localizer.Format(
                            Messages.AccessDeniedMessage(),
                            new object[] { presentationParent }
                        ),
                        200, null
                    );
                }

                if (!string.Equals(
                    echec.Name,
                    Messages.AlreadyExistsCode(),
                    StringComparison.Ordinal))
                {
                    throw DirectoryHelper2.ToDirectoryException(exception, resultat.Title, false);
                }
            }

            // Reached when a matching entry already existed or when creation failed with
            // AlreadyExistsCode.
            throw new ServiceException(
                Messages.AlreadyExistsCode(),
                Localizer.Format(Messages.AlreadyExistsMessage(), new object[] { nom }),
                200, null
            );
        }

        /// <summary>
        /// The new entry's attributes are the object class OrganizationalUnitClass and the name
        /// under OuNameAttribute.
        /// </summary>
        internal static List<FormattedMessage> BuildSearchFilters(string nom) {
            return new List<FormattedMessage>() {
                new FormattedMessage(Messages.ObjectClassAttribute(), Messages.OrganizationalUnitClass()),
                new FormattedMessage(Messages.OuNameAttribute(), nom)
            };
        }

        /// <summary>
        /// Returns null on success. It returns ContainerClassFilter when the GUID is missing or
        /// empty, or when protection fails with a non-retryable, non-transient error. Retryable or
        /// transient errors are rethrown.
        /// </summary>
        internal static string CheckObjectGuid(IDirectoryClient connexion, Guid? identifiant) {
            if (!identifiant.HasValue || identifiant.Value == Guid.Empty) return ContainerClassFilter;

            try {
                connexion.SetDaclProtected(identifiant.Value, true);
                return null;
            } catch (DirectoryException ex) {
                if (ex.IsRetryable() || AdErrorMessages.IsTransientCode(ex.SubCode())) throw;
                return ContainerClassFilter;
            }
        }

        /// <summary>
        /// Builds one row per role in Roles order, plus a flat list of classified account names
        /// with their classification. Allowed groups and excluded names are read once and reused
        /// for every account.
        /// </summary>
        public static SearchPage ReadGroupMemberships(Document resultat, RootSettings configuration) {
            IDirectoryClient connexion = DirectoryHelper2.GetDirectory(resultat);
            HashSet<string> exclus = DirectoryHelper2.GetExcludedNames(configuration);
            List<DataBag> lignees = new List<DataBag>();
            List<NamedValue> associations = new List<NamedValue>();

            try {
                HashSet<string> autorises = DirectoryHelper2.GetAllowedGroups(connexion, resultat);

                foreach (string role in Roles) {
                    // Roles are compared by string value: PrimaryRole maps to GetIdentifier,
                    // SecondaryRole to GetDescription, and any other role to GetReference.
                    string prototype = role == Messages.PrimaryRole() ? configuration.Cache.GetIdentifier() : (role == Messages.SecondaryRole() ? configuration.Cache.GetDescription() : configuration.Cache.GetReference());
                    DataBag ligne = new DataBag();
                    ligne[Messages.Im()] = prototype;
                    ligne[Messages.PL()] = role;
                    ligne[Messages.FoundKey()] = false;
                    // Every key is set up front, so a role whose entry is missing still yields a
                    // full row with found false, null flags and zero counts.
                    ligne[Messages.PrimaryFlagKey()] = null;
                    ligne[Messages.SecondaryFlagKey()] = null;
                    ligne[Messages.PN()] = 0;
                    ligne[Messages.IdentifiedKey()] = 0;
                    ligne[Messages.ClassifiedKey()] = 0;

                    List<object> membresTrouves = new List<object>();
                    SearchEntry proprietaire = string.IsNullOrEmpty(prototype) ? null : connexion.FindByDn(prototype, DirectoryHelper2.ToAttributeArray(new[] { Messages.ControlAttribute() }));

                    if (proprietaire != null) {
                        // The row keeps the DN as the directory returns it, replacing the
                        // configured value.
                        ligne[Messages.Im()] = proprietaire.DistinguishedName();
                        ligne[Messages.FoundKey()] = true;

                        IReadOnlyList<string> valeurs = proprietaire.GetStringValues(Messages.ControlAttribute());
                        // The tertiary role fills only SecondaryFlagKey and the others only
                        // PrimaryFlagKey, so the unused flag stays null.
                        if (role == Messages.TertiaryRole()) {
                            ligne[Messages.SecondaryFlagKey()] = DirectoryHelper2.ContainsIgnoreCase(valeurs, Messages.SecondaryFlagValue());
                        } else {
                            ligne[Messages.PrimaryFlagKey()] = DirectoryHelper2.ContainsIgnoreCase(valeurs, Messages.PrimaryFlagValue());
                        }

                        IReadOnlyList<SearchEntry> comptes = connexion.SearchEntries(new ChannelRequest(
                            proprietaire.DistinguishedName(),
                            ResultCode.Failure,
                            Messages.AccountFilter(),
                            DirectoryHelper2.ToAttributeArray(new[] {
                                Messages.ObjectClassAttribute(),
                                Messages.AccountNameAttribute(),
                                Messages.AccountIdAttribute(),
                                Messages.AccountControlAttribute(),
                                Messages.LastLogonAttribute(),
                                Messages.PasswordLastSetAttribute(),
                                Messages.ObjectSidAttribute()
                            }),
                            MaxResults, SecurityDescriptorMode.None
                        ));

                        int identifies = 0;
                        int classes = 0;
                        // identifies counts accounts whose parsed AccountId has a Kind. classes
                        // counts those that ClassifyAccount assigns. Only classified accounts
                        // become members and associations.
                        foreach (SearchEntry compte in comptes) {
                            AccountId identifiant = AccountId.Parse(DirectoryHelper2.GetAttributeValue(compte, Messages.AccountIdAttribute()));
                            if (identifiant.Kind.HasValue) {
                                identifies++;
                            }

                            var classement = DirectoryHelper2.ClassifyAccount(compte, autorises, exclus);
                            if (classement.HasValue) {
                                classes++;
                                string nomCompte = DirectoryHelper2.GetAttributeValue(compte, Messages.AccountNameAttribute()) ?? Messages.Empty();
                                DataBag membre = new DataBag();
                                membre[Messages.hs()] = nomCompte;
                                membre[Messages.ClassificationKey()] = EnumLabels.GetLabel(classement.Value);
                                membresTrouves.Add(membre);
                                associations.Add(new NamedValue(nomCompte, classement.Value));
                            }
                        }

                        // PN holds the total number of accounts the search returned, classified or
                        // not.
                        ligne[Messages.PN()] = comptes.Count;
                        ligne[Messages.IdentifiedKey()] = identifies;
                        ligne[Messages.ClassifiedKey()] = classes;
                    }

                    // PO is set for every role, and it is an empty list when the entry was not
                    // found.
                    ligne[Messages.PO()] = membresTrouves;
                    lignees.Add(ligne);
                }
            } catch (Exception exception) when (
                (exception is DirectoryException) ||
                (exception is NotSupportedException)
            ) { throw DirectoryHelper2.ToDirectoryException(exception, resultat.Title, false); }

            // Associations accumulate across all roles, so the same account name can appear once
            // per role.
            return new SearchPage(lignees, associations, resultat.IsArchived());
        }

        /// <summary>
        /// A valid name must not match this pattern anywhere.
        /// </summary>
        private static readonly Regex Nom = new Regex(Messages.InvalidNamePattern(), RegexOptions.CultureInvariant);
        private static readonly string[] Roles = { Messages.PrimaryRole(), Messages.SecondaryRole(), Messages.TertiaryRole() };
    }

    /// <summary>
    /// ListChildEntries passes the entry's DN as Name and its display name as Description.
    /// </summary>
    public sealed class DirectoryItem {
        private readonly string _nom;
        private readonly string _description;
        private readonly bool _aDesEnfants;
        private readonly int _nombreEnfants;

        public string Name => _nom;

        public string Description => _description;

        public bool HasChildren => _aDesEnfants;

        public int ChildCount => _nombreEnfants;

        public DirectoryItem(string nom, string description, bool aDesEnfants, int nombreEnfants) {
            _nom = nom;
            _description = description;
            _aDesEnfants = aDesEnfants;
            _nombreEnfants = nombreEnfants;
        }
    }

    /// <summary>
    /// CreateEntry reads only Name from the PolicyInfo that ExceptionMapper.ToFailure returns,
    /// comparing it with the error codes.
    /// </summary>
    public sealed class PolicyInfo {
        private readonly string _nom;
        private readonly string _description;
        private readonly string _chemin;
        private readonly int? _longueurMinimale;
        private readonly int? _longueurMaximale;
        private readonly bool _actif;

        public string Name => _nom;

        public string Description => _description;

        public string Path => _chemin;

        public int? MinLength => _longueurMinimale;

        public int? MaxLength => _longueurMaximale;

        public bool Enabled => _actif;

        public PolicyInfo(string nom, string description, string chemin, int? longueurMinimale, int? longueurMaximale, bool actif) {
            _nom = nom;
            _description = description;
            _chemin = chemin;
            _longueurMinimale = longueurMinimale;
            _longueurMaximale = longueurMaximale;
            _actif = actif;
        }
    }
}
