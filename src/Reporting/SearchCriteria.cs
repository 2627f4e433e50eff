/*
 * Holds one search definition as read-only properties set by the constructor. Only Path can change
 * afterwards, and only from inside the assembly.
 */
using System.Collections.Generic;
using Core;
using Messages = Resources.Messages;

namespace Reporting
{
    public sealed class SearchCriteria
    {
        public int Priority { get; }

        public string Label { get; }

        public string? Domain { get; }

        public IReadOnlyList<string> Classes { get; }

        public DataBag Origin { get; }

        public string? Filter { get; }

        public string? Server { get; }

        /// <summary>
        /// Starts as Messages.a() and is the only property that can be assigned after construction.
        /// </summary>
        public string Path { get; internal set; } = Messages.a();

        public bool IsActive { get; }

        /// <summary>
        /// Stores every argument as given, with no validation, so nulls pass through to the
        /// nullable properties.
        /// </summary>
        public SearchCriteria(int priorite, string libelle, string? dn, IReadOnlyList<string> classes,
                              DataBag origine, string? filtre, string? serveur, bool actif)
        {
            Priority = priorite;
            Label = libelle;
            Domain = dn;
            Classes = classes;
            Origin = origine;
            Filter = filtre;
            Server = serveur;
            IsActive = actif;
        }

        /// <summary>
        /// Indique si un serveur explicite est configuré.
        /// </summary>
        public bool HasServer => !string.IsNullOrEmpty(Server);
    }
}
