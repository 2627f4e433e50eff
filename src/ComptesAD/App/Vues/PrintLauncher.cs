using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Annotations;
using App.Columns;
using ComptesAD.Interface.Ecrans;
using Core;
using Directory;
using Directory2;
using Localizer = global::App.Commands.Localizer;
using Messages = global::Resources.Messages;

namespace ComptesAD.App.Vues;

/// <summary>
/// Imprime les fiches d'un lot et les planches de calibrage : le moteur compose le document hors
/// du fil de l'interface, à travers <see cref="DispatchingWriter" />, puis la fenêtre l'imprime.
/// </summary>
public sealed class PrintLauncher : PrintJob
{
    private readonly RequestServer _services;
    private readonly Func<Window> _fenetre;

    public PrintLauncher(RequestServer services, Func<Window> fenetre)
    {
        _services = services;
        _fenetre = fenetre;
    }

    /// <summary>
    /// Tag est le lot, Classes les classes retenues ; Identifier, Description et Hint sont le
    /// format, la planche et le tri choisis (ChoixImpression.ComputeSelection).
    /// </summary>
    public override async Task<OperationResult> Print(StyledElement element)
    {
        var impression = new PrintDialog();
        // A cancelled dialog is neither a success nor an error: nothing is shown.
        if (impression.ShowDialog() != true)
        {
            return OperationResult.Failure(0);
        }
        ParticipantSession? session = _services.Session;
        if (session == null)
        {
            return OperationResult.FromError(Messages.ImpressionImpossible(), Localizer.Translate(Messages.ImpressionImpossible()));
        }
        FormatSpec format = element.Identifier() == Messages.FormatSheetValue()
            ? new FormatSpec(PrintStyle.Labels, PaperFormat.FromCode(element.Description()), PageOrientation.Auto)
            : FormatSpec.Default;
        var document = new StatementDocument();
        var sortie = new DispatchingWriter(_fenetre().Dispatcher, document);
        try
        {
            int nombre = await Task.Run(() => session.GetProviders().Reporter().CountSchedule(element.Tag, element.Classes, null, format, sortie)).ConfigureAwait(true);
            impression.PrintDocument(document.Document.DocumentPaginator, element.Tag);
            return OperationResult.Success(nombre);
        }
        catch (ServiceException ex)
        {
            return OperationResult.FromError(ex.ErrorCode(), ex.Message);
        }
        finally
        {
            document.ClearElements();
        }
    }

    public override Task PrintCalibration(string planche)
    {
        var impression = new PrintDialog();
        if (impression.ShowDialog() == true)
        {
            var document = new StatementDocument();
            document.RenderReport(PaperFormat.FromCode(planche));
            impression.PrintDocument(document.Document.DocumentPaginator, StatementDocument.DefaultSubtitle);
        }
        return Task.CompletedTask;
    }
}
