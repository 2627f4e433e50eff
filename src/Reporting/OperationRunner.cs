/*
 * Runs one record's action against a document. Execute rejects a locked document and builds an
 * ErrorReport over the directory. It collects name values from the record, picks a fresh handler
 * by the record's action kind and runs it. Listed exception types become a failed Lookup through
 * ExceptionMapper, and a handler result without a correlation id gets the report id. The two
 * password factories start as the given generator's methods and can be replaced.
 */
using System;
using System.Collections.Generic;
using Access;
using ActiveDirectorySync;
using App.Accounts;
using App.Columns;
using App.Commands;
using Core;
using Directory;
using Models;
using Document = Models.Document;
using Dossier = Models.Dossier;
using Record = App.Accounts.Record;
using Resources;
using Messages = Resources.Messages;

namespace Reporting
{
    public sealed class OperationRunner
    {
        private readonly Document storage;

        private readonly FicheStore authority;

        private readonly RuntimeSource tracer;

        private readonly DocumentStore clock;

        private readonly ProgressReporter clientInfo;

        private readonly string rootTestFolder;

        /// <summary>
        /// Bound to generator.GeneratePassword in the constructor. It can be replaced through the
        /// RequestFactory property.
        /// </summary>
        private Func<Access.PasswordPolicy, PasswordStrength, string, string, GeneratedPassword> requestFactory;

        /// <summary>
        /// Bound to generator.FromInput in the constructor. It can be replaced through
        /// SetMessageFactory.
        /// </summary>
        private Func<string, GeneratedPassword> messageFactory;

        /// <summary>
        /// Every argument except racineDossiersEssai must be non-null, or ArgumentNullException is
        /// thrown. The generator itself is not stored, only its two methods.
        /// </summary>
        public OperationRunner(Document document, PasswordGenerator generator, FicheStore ficheStore, RuntimeSource runtimeSource, DocumentStore documentStore, ProgressReporter reporter, string racineDossiersEssai = null)
        {
            storage = (document ?? throw new ArgumentNullException(Messages.Ps()));
            if (generator == null)
            {
                throw new ArgumentNullException(Messages.ez());
            }
            authority = (ficheStore ?? throw new ArgumentNullException(Messages.PT()));
            tracer = (runtimeSource ?? throw new ArgumentNullException(Messages.gT()));
            clock = (documentStore ?? throw new ArgumentNullException(Messages.Pt()));
            clientInfo = (reporter ?? throw new ArgumentNullException(Messages.ox()));
            rootTestFolder = racineDossiersEssai;
            RequestFactory = new Func<Access.PasswordPolicy, PasswordStrength, string, string, GeneratedPassword>(generator.GeneratePassword);
            this.SetMessageFactory(new Func<string, GeneratedPassword>(generator.FromInput));
        }

        public Document GetStorage()
        {
            return storage;
        }

        public FicheStore GetAuthority()
        {
            return authority;
        }

        public RuntimeSource GetTracer()
        {
            return tracer;
        }

        public DocumentStore GetClock()
        {
            return clock;
        }

        public ProgressReporter GetClientInfo()
        {
            return clientInfo;
        }

        public string RootTestFolder
        {
            get
            {
                return rootTestFolder;
            }
        }

        public Func<Access.PasswordPolicy, PasswordStrength, string, string, GeneratedPassword> RequestFactory
        {
            get
            {
                return requestFactory;
            }
            set
            {
                requestFactory = value;
            }
        }

        public Func<string, GeneratedPassword> GetMessageFactory()
        {
            return messageFactory;
        }

        public void SetMessageFactory(Func<string, GeneratedPassword> factory)
        {
            messageFactory = factory;
        }

        /// <summary>
        /// Returns a new handler on each call. SyncMembers and SyncAllMembers share one handler
        /// type, told apart by the false or true flag. Any other kind throws a ServiceException
        /// built from Messages.PU(). Because Execute calls this inside its try, that exception is
        /// mapped to a failed Lookup like any handler error.
        /// </summary>
        private static IOperationHandler CreateHandler(ActionKind kind)
        {
            switch (kind)
            {
                case ActionKind.FindOrCreateContainer:
                    return new FindOrCreateContainerHandler();
                case ActionKind.CreateGroup:
                    return new CreateGroupHandler();
                case ActionKind.UpdateAttribute:
                    return new UpdateAttributeHandler();
                case ActionKind.UpdateObject:
                    return new UpdateObjectHandler();
                case ActionKind.RenamePage:
                    return new RenamePageHandler();
                case ActionKind.EditPage:
                    return new EditPageHandler();
                case ActionKind.SyncObject:
                    return new SyncObjectHandler();
                case ActionKind.UpdateGroup:
                    return new UpdateGroupHandler();
                case ActionKind.ModifyObject:
                    return new ModifyObjectHandler();
                case ActionKind.SyncMembers:
                    return new SyncMembersHandler(false);
                case ActionKind.SyncAllMembers:
                    return new SyncMembersHandler(true);
                case ActionKind.SavePage:
                    return new SavePageHandler();
                case ActionKind.DeletePage:
                    return new DeletePageHandler();
                case ActionKind.ResolveDirectory:
                    return new ResolveDirectoryHandler();
                default:
                    throw new ServiceException(Messages.PU(), Localizer.Translate(Messages.Pu()), 200, null);
            }
        }

        /// <summary>
        /// A null record throws before the lock check. EnsureNotLocked runs before the directory is
        /// obtained or any handler is created.
        /// </summary>
        public Lookup Execute(Record record, ProgramContext context, RunContext run)
        {
            if (record == null)
            {
                throw new ArgumentNullException(Messages.od());
            }
            DirectoryHelper2.EnsureNotLocked(storage);
            IDirectoryClient directory = DirectoryHelper2.GetDirectory(storage);
            ErrorReport report = new ErrorReport(storage, directory, record, context, run, this);
            List<string> names = new List<string>();
            // Values of these five keys from record.End, skipping empty ones, are later passed to
            // ExceptionMapper for redaction. A null End yields no names.
            using (IEnumerator<string> enumerator = ((IEnumerable<string>)(new string[]
            {
                Messages.hs(),
                Messages.mD(),
                Messages.hT(),
                Messages.md(),
                Messages.mE()
            })).GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    string key = enumerator.Current;
                    string value = record.End?.GetString(key);
                    if (!string.IsNullOrEmpty(value))
                    {
                        names.Add(value);
                    }
                }
            }
            Lookup result;
            try
            {
                result = OperationRunner.CreateHandler(record.Domain()).Execute(report);
            }
            catch (ServiceException ex) when (string.Equals(ex.ErrorCode(), Messages.ho(), StringComparison.Ordinal))
            {
                throw;
            }
            catch (Exception ex2) when (ex2 is DirectoryException || ex2 is ServiceException || ex2 is NotSupportedException || ex2 is UnauthorizedAccessException || ex2 is ArgumentException || ex2 is System.IO.IOException || ex2 is System.InvalidOperationException)
            {
                // The hint flag comes from report.CanSendReport(), the operation from
                // report.GetExceptionInfo() and the server name from the document title.
                PolicyInfo failure = ExceptionMapper.ToFailure(ex2, names, report.CanSendReport(), report.GetExceptionInfo(), storage.Title);
                // For these two failure names on SyncObject or EditPage records with a non-empty
                // path, a Locked cache entry is written. A ServiceException from that write is
                // ignored, so the failed Lookup is still returned.
                if (failure.Name == Messages.PV() || failure.Name == Messages.Pv())
                {
                    if (record.Domain() == ActionKind.SyncObject || record.Domain() == ActionKind.EditPage)
                    {
                        string path = record.End?.GetString(Messages.hs());
                        if (!string.IsNullOrEmpty(path))
                        {
                            try
                            {
                                CacheEntryWriter.WriteEntry(report, path, null, ReferenceTarget.Locked);
                            }
                            catch (ServiceException)
                            {
                            }
                        }
                    }
                }
                // The report's messages are returned under the Messages.PW() key in the failure
                // details.
                DataBag data = new DataBag();
                List<object> list = new List<object>();
                foreach (string text in report.GetMessages())
                {
                    list.Add(text);
                }
                data[Messages.PW()] = list;
                return new Lookup(ResultStatus.Failed, failure.Name, failure.Description, report.GetReportId(), data);
            }
            // A result that already has a correlation id is kept as is. Otherwise the report id is
            // attached when there is one.
            if (!result.CorrelationId().HasValue)
            {
                Guid? reportId = report.GetReportId();
                if (reportId != null)
                {
                    result = new Lookup(result.Kind(), result.Label(), result.Reference(), reportId, result.Details());
                }
            }
            return result;
        }
    }
}
