using System.Threading.Tasks;
using Annotations;

namespace ComptesAD.Interface.Ecrans;

/// <summary>L’impression des fiches, fournie par la fenêtre.</summary>
public abstract class PrintJob
{
    /// <summary>Imprime le document décrit.</summary>
    public abstract Task<OperationResult> Print(StyledElement document);

    /// <summary>Imprime la planche de calibrage choisie.</summary>
    public abstract Task PrintCalibration(string planche);
}
