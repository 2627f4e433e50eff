using System.Windows;
using System.Windows.Controls;
using ComptesAD.Interface.Import;

namespace ComptesAD.App.Controles
{
    /// <summary>
    /// Choisit, par cellule d'aperçu, le template simple ou complet selon la colonne et l'état
    /// de la ligne.
    /// </summary>
    public sealed class SelecteurCellule : DataTemplateSelector
    {
        public string Colonne { get; set; } = "";

        public DataTemplate Simple { get; set; }
        public DataTemplate Complet { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject conteneur)
        {
            // Items that are not LigneApercu, including null, get the simple template.
            if (!(item is LigneApercu l)) return Simple;
            // Column names are compared exactly and case-sensitively. Any other name, including
            // the empty default, falls through to the remarks and check-box test.
            bool modifiable = Colonne == "appliquer"
                ? l.Modifiable
                : Colonne == "identifiant"
                    ? l.IdentifiantModifiable
                    : (l.ARemarques || l.CaseEffacerIne || l.CaseNouvelIdentifiant);
            return modifiable ? Complet : Simple;
        }
    }
}
