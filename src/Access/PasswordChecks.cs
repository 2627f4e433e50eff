/*
 * Fills in recommended passwords for a submission's records when naming is at template level, and
 * reports on that work as validation messages. ApplyRecommendations tests each record with
 * IsAccepted, finds its dossier through the record's roles and the holder's document by code, then
 * has RecommendPassword render the template and serialize it through the protector. Records that
 * get no password leave a localized note on their dossier instead. BuildValidationMessages applies
 * the same IsAccepted test and template validation without changing anything, reporting an invalid
 * template or the accounts still lacking a passphrase.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using App.Accounts;
using App.Commands;
using Core;
using Models;
using Resources;
using Messages = Resources.Messages;
using Record = App.Accounts.Record;

namespace Access;

public static class PasswordChecks
{
    public const string TemplatePassword = "MODELE_MOT_DE_PASSE";
    public const string PasswordWithoutDate = "MOTS_DE_PASSE_SANS_DATE";
    public const string PasswordWithBirthDate = "MOTS_DE_PASSE_DATE_NAISSANCE";

    /// <summary>
    /// Each property translates on every read. RecommendPassword leaves DefaultMessage when no
    /// document limit is found, FailureMessage when the template renders nothing, and
    /// SuccessMessage when the rendered password contains a name word.
    /// </summary>
    public static string DefaultMessage => Localizer.Translate(TemplatePassword);
    public static string FailureMessage => Localizer.Translate(PasswordWithBirthDate);
    public static string SuccessMessage => Localizer.Translate(PasswordWithoutDate);

    /// <summary>
    /// Decides which records can receive a recommended password; a null record throws rather than
    /// returning false.
    /// </summary>
    public static bool IsAccepted(Record record)
    {
        if (record == null)
        {
            throw new ArgumentNullException(Messages.RecordArgument());
        }
        // Records of these two action kinds qualify unconditionally.
        if (record.Domain() == ActionKind.SyncObject || record.Domain() == ActionKind.UpdateGroup)
        {
            return true;
        }
        if (record.Domain() == ActionKind.RenamePage)
        {
            // For RenamePage the flag must be stored as a real bool true in the record's limit
            // bag; a missing key, a string "true" or any other type counts as false.
            object? value = record.Limit().Get(Messages.RecommendPasswordKey(), null);
            return value is bool flag && flag;
        }
        return false;
    }

    public static Submission ApplyRecommendations(Submission submission, IReadOnlyList<Document2>? documents, NameSettings settings, PasswordPolicy? politique, IPasswordProtector protector)
    {
        if (submission == null)
        {
            throw new ArgumentNullException(Messages.SubmissionArgument());
        }
        if (settings == null)
        {
            throw new ArgumentNullException(Messages.SettingsArgument());
        }
        if (protector == null)
        {
            throw new ArgumentNullException(Messages.ProtectorArgument());
        }
        // Any naming level other than Template returns the very same submission instance.
        if (settings.Level != NamingLevel.Template)
        {
            return submission;
        }

        var template = PasswordTemplate.Parse(settings.Alias);
        // If the template fails validation against the policy (which may be null), nothing is
        // generated; BuildValidationMessages reports that case as an error instead.
        if (template.Validate(politique).Count > 0)
        {
            return submission;
        }

        // Documents are indexed by code, and a null list counts as empty. For duplicate codes the
        // first document wins.
        var documentsByCode = new Dictionary<string, Document2>(StringComparer.Ordinal);
        foreach (var document in documents ?? Array.Empty<Document2>())
        {
            if (!documentsByCode.ContainsKey(document.GetCode()))
            {
                documentsByCode[document.GetCode()] = document;
            }
        }

        // Dossiers are keyed by Identifier; unlike documents, a later duplicate overwrites an
        // earlier one.
        var dossiersById = new Dictionary<string, App.Accounts.Dossier>(StringComparer.Ordinal);
        foreach (var dossier in submission.Links())
        {
            dossiersById[dossier.Identifier] = dossier;
        }

        // Holds at most one note per dossier: the first failure message met for that dossier is
        // kept.
        var notes = new Dictionary<string, string>(StringComparer.Ordinal);
        var records = new List<Record>(submission.References().Count);
        bool changed = false;

        foreach (var record in submission.References())
        {
            // Records that do not qualify, or that already carry a passphrase, are copied
            // unchanged, so an existing passphrase is never replaced.
            if (!IsAccepted(record) || record.Passphrase != null)
            {
                records.Add(record);
                continue;
            }

            App.Accounts.Dossier? dossier = null;
            // The first role that names a known dossier with a holder is used, so the order of the
            // record's roles decides which dossier applies.
            foreach (string role in record.Roles())
            {
                if (dossiersById.TryGetValue(role, out var candidate) && candidate.Holder() != null)
                {
                    dossier = candidate;
                    break;
                }
            }

            Document2? holderDocument = null;
            if (dossier?.Holder() != null)
            {
                // The holder's FirstValue is treated as a document code. If no document matches,
                // holderDocument stays null and RecommendPassword falls back to the default
                // message.
                documentsByCode.TryGetValue(dossier.Holder().FirstValue, out holderDocument);
            }

            string? passphrase = RecommendPassword(record, dossier, holderDocument, template, protector, out string? message);
            if (passphrase != null)
            {
                records.Add(record.WithPassphrase(passphrase));
                changed = true;
            }
            else
            {
                records.Add(record);
                // A failure only becomes a note when a dossier was found; a record with no
                // matching dossier fails silently.
                if (dossier != null && message != null && !notes.ContainsKey(dossier.Identifier))
                {
                    notes[dossier.Identifier] = message;
                }
            }
        }

        // With no new passphrase and no note, the original submission is returned as is.
        if (!changed && notes.Count == 0)
        {
            return submission;
        }

        // Dossiers are rebuilt in their original order, with AddNote applied only to those that
        // collected a message.
        var dossiers = new List<App.Accounts.Dossier>(submission.Links().Count);
        foreach (var dossier in submission.Links())
        {
            dossiers.Add(notes.TryGetValue(dossier.Identifier, out var note) ? dossier.AddNote(note) : dossier);
        }
        return submission.WithReferencesAndLinks(records, dossiers);
    }

    /// <summary>
    /// Returns the serialized password, or null with message set to the reason; message is null
    /// only when a password is returned.
    /// </summary>
    private static string? RecommendPassword(Record record, App.Accounts.Dossier? dossier, Document2? document, PasswordTemplate template, IPasswordProtector protector, out string? message)
    {
        message = DefaultMessage;
        // A null document yields a null limit, so both cases return null with the default message.
        CalendarDate? limit = document?.GetLimit();
        if (!limit.HasValue)
        {
            return null;
        }

        // The template is rendered from the document's description, footer and limit date; a null
        // result means no password could be built.
        char[]? chars = template.Render(document!.GetDescription(), document.GetFooter(), limit.Value);
        if (chars == null)
        {
            message = FailureMessage;
            return null;
        }

        try
        {
            // The two name words come from different fallback chains. The first name is taken from
            // the record's End bag, then the dossier's ClosedOn bag, then the beneficiary
            // category. The last name tries the record, then the beneficiary category, then
            // ClosedOn under the alternate key.
            string? firstWord = record.End?.GetString(Messages.FirstNameKey())
                ?? dossier?.ClosedOn()?.GetString(Messages.FirstNameKey())
                ?? dossier?.Beneficiary()?.Category();
            string? lastWord = record.End?.GetString(Messages.LastNameKey())
                ?? dossier?.Beneficiary()?.Category()
                ?? dossier?.ClosedOn()?.GetString(Messages.AlternateLastNameKey());

            // A rendered password containing any word extracted from the names is rejected.
            if (PasswordGenerator.ContainsAny(chars, PasswordGenerator.ExtractWords(firstWord, lastWord)))
            {
                message = SuccessMessage;
                return null;
            }

            message = null;
            return protector.Serialize(chars);
        }
        finally
        {
            // The buffer is wiped on every path after rendering, including when Serialize throws,
            // so the protector must have copied the characters before it returns.
            Array.Clear(chars, 0, chars.Length);
        }
    }

    public static IReadOnlyList<ValidationMessage> BuildValidationMessages(Submission submission, NameSettings? settings, PasswordPolicy? politique)
    {
        if (submission == null)
        {
            throw new ArgumentNullException(Messages.SubmissionArgument());
        }

        var messages = new List<ValidationMessage>();
        // A null setting or a non-template level yields an empty list.
        if (settings == null || settings.Level != NamingLevel.Template)
        {
            return messages;
        }

        int eligible = 0;
        var pendingAccounts = new List<object>();
        // Ensures each first role is listed once, so several records sharing a first role count as
        // one pending account.
        var seen = CollectionHelpers.CreateIgnoreCaseSet();
        foreach (var record in submission.References())
        {
            if (IsAccepted(record))
            {
                eligible++;
                // Eligible counts every accepted record, with or without a passphrase. Only those
                // without one that have at least one role are pending, and only their first role
                // is reported.
                if (record.Passphrase == null && record.Roles().Count > 0 && seen.Add(record.Roles()[0]))
                {
                    pendingAccounts.Add(record.Roles()[0]);
                }
            }
        }

        // With no eligible records the list stays empty, even if the template itself is invalid.
        if (eligible == 0)
        {
            return messages;
        }

        IReadOnlyList<string> problems = PasswordTemplate.Parse(settings.Alias).Validate(politique);
        // An invalid template yields a single Error carrying only the first problem, and no
        // pending-account warning is added.
        if (problems.Count > 0)
        {
            messages.Add(new ValidationMessage(
                Messages.InvalidTemplateCode(),
                MessageSeverity.Error,
                Localizer.Format(Messages.InvalidTemplateText(), new object[] { settings.Alias, problems[0] }),
                null));
            return messages;
        }

        // A valid template always produces an Info message, followed by a Warning only when
        // accounts are pending.
        messages.Add(new ValidationMessage(
            Messages.TemplateAcceptedCode(),
            MessageSeverity.Info,
            Localizer.Format(Messages.TemplateAcceptedText(), new object[] { settings.Alias }),
            null));

        int pendingCount = pendingAccounts.Count;
        if (pendingCount > 0)
        {
            var details = new DataBag();
            details[Messages.AccountsKey()] = pendingAccounts;
            // One pending account uses the singular text; otherwise the count is formatted with
            // the invariant culture, e.g. 3 becomes "3".
            string text = pendingCount == 1
                ? Localizer.Translate(Messages.OneAccountPendingText())
                : Localizer.Format(Messages.AccountsPendingText(), new object[] { pendingCount.ToString(CultureInfo.InvariantCulture) });
            messages.Add(new ValidationMessage(Messages.AccountsPendingCode(), MessageSeverity.Warning, text, details));
        }

        return messages;
    }
}
