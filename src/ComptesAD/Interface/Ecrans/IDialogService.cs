using System;
using System.Threading.Tasks;
using Annotations;
using Core;

namespace ComptesAD.Interface.Ecrans;

/// <summary>Le client des requêtes que les écrans envoient au moteur.</summary>
public interface IDialogService
{
    /// <summary>Envoie une requête et rend la réponse du moteur.</summary>
    Task<ServiceResponse> SendRequest(string route, DataBag body);

    /// <summary>Exécute un travail hors du fil de l’interface.</summary>
    Task<T> RunInBackground<T>(Func<T> work);
}
