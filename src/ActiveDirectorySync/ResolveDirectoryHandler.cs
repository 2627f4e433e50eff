/*
 * Creates a user folder from a template folder. If the object named by the report id still
 * resolves, it returns an already-exists error instead. In the all-users install mode with a root
 * test folder, both paths are moved under that folder before the tracer copies the template. A new
 * name reported by the tracer is passed back under the template key.
 */
#nullable enable
using System;
using System.IO;
using Resources;
using Messages = Resources.Messages;
using Reporting;
using Access;
using Core;
using App.Columns;

namespace ActiveDirectorySync
{
    internal sealed class ResolveDirectoryHandler : IOperationHandler
    {
        public Lookup Execute(ErrorReport h)
        {
            string login = h.GetDetails().GetString(Messages.LoginKey()) ?? Messages.Empty();
            string path = h.GetDetails().GetString(Messages.PathKey()) ?? Messages.Empty();
            string template = h.GetDetails().GetString(Messages.TemplateKey()) ?? Messages.Empty();
            Guid? id = h.GetReportId();
            // With no report id, or with an id that no longer resolves, creation goes ahead.
            if (id.HasValue && PageValidator.FindPage(h, id.Value) != null)
            {
                return h.CreateError(Messages.AlreadyExistsCode(), (string?)null, (string?)null);
            }
            if (h.GetPlatformInfo() == InstallMode.AllUsers && !string.IsNullOrEmpty(h.GetStorage().RootTestFolder))
            {
                string basePath = h.GetStorage().RootTestFolder;
                path = PathHelper.CombinePaths(basePath, login);
                // Only the template's last path segment is kept, and it is placed in the templates
                // folder under the root test folder.
                template = PathHelper.CombinePaths(Path.Combine(basePath, Messages.TemplatesFolderName()), PathHelper.GetLastSegment(template));
            }
            h.AddMessage(Messages.CreateFolderMessage(), h.GetReportId());
            RenameResult result = h.GetStorage().GetTracer().CreateFromTemplate(path, template);
            DataBag? details = null;
            if (result.NewName() != null)
            {
                details = new DataBag();
                details[Messages.TemplateKey()] = result.NewName();
            }
            return new Lookup(result.Status(), result.Reason(), result.Detail(), h.GetReportId(), details);
        }
    }
}
