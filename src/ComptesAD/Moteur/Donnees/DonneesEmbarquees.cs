using System.Collections.Generic;
using System.IO;
using global::Core;

namespace ComptesAD.Moteur.Donnees
{
    /// <summary>
    /// Données embarquées du moteur : les en-têtes de colonnes connus, les particules des noms, les
    /// mots interdits dans les mots de passe et le gabarit des fiches.
    /// </summary>
    public static class DonneesEmbarquees
    {
        private const string Donnees = "ComptesAD.Moteur.Donnees.donnees.json";
        private const string Gabarit = "ComptesAD.Moteur.Donnees.gabarit.html";

        private static string Lire(string nom)
        {
            using (Stream flux = typeof(DonneesEmbarquees).Assembly.GetManifestResourceStream(nom))
            using (StreamReader lecteur = new StreamReader(flux, Encodings.Utf8))
            {
                return lecteur.ReadToEnd();
            }
        }

        /// <summary>Les orthographes d'en-tête connues, par champ.</summary>
        public static KeyedLists LoadSettings()
        {
            Dictionary<string, IReadOnlyList<string>> listes = new Dictionary<string, IReadOnlyList<string>>();
            DataBag entetes = Json.ParseObject(Lire(Donnees)).GetBag("entetes") ?? new DataBag();
            foreach (string cle in entetes.Keys())
            {
                listes[cle] = entetes.GetStrings(cle);
            }
            return new KeyedLists(listes);
        }

        /// <summary>Les particules des noms de famille.</summary>
        public static StringSet LoadStringSet()
        {
            return new StringSet(Json.ParseObject(Lire(Donnees)).GetStrings("particules"));
        }

        /// <summary>Les deux listes de mots interdits.</summary>
        public static ListPair LoadPairs()
        {
            IReadOnlyList<object> mots = Json.ParseObject(Lire(Donnees)).GetList("mots");
            return new ListPair(Mots(mots, 0), Mots(mots, 1));
        }

        /// <summary>Le gabarit HTML des fiches.</summary>
        public static string LoadText()
        {
            return Lire(Gabarit);
        }

        private static IReadOnlyList<string> Mots(IReadOnlyList<object> listes, int index)
        {
            List<string> resultat = new List<string>();
            if (index < listes.Count && listes[index] is IReadOnlyList<object> liste)
            {
                foreach (object mot in liste)
                {
                    if (mot is string texte)
                    {
                        resultat.Add(texte);
                    }
                }
            }
            return resultat;
        }
    }
}
