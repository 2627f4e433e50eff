/*
 * Turns a password template into a list of tokens, checks it against a password policy and builds
 * a password from it. Parse reads the template from left to right. Each braced token found in
 * JetonsConnus and each other allowed printable character becomes a PasswordToken, and error
 * messages are collected along the way. It then totals Longueur and counts the character families
 * in Sortes. CheckPolicy and BuildPassword both call Parse first and stop when it reports errors.
 * BuildPassword then fills each token from the name initials and the groups of the DateNaissance
 * match. The PasswordToken instances held in JetonsConnus are shared by every parse.
 */
using System;
using System.Collections.Generic;
using Annotations;
using App.Commands;
using Core;
using Messages = Resources.Messages;

namespace ComptesAD.Interface.Formulaires;

/// <summary>
/// Gabarit de mot de passe : des jetons entre accolades pour l'initiale du prénom ou du nom et les parties de la date de naissance, le reste en caractères fixes.
/// </summary>
public sealed class ModeleMotDePasseSaisi
{
    /// <summary>Modèle proposé par défaut.</summary>
    public const string PatternTemplate = "{P}{n}{jj}{mm}{aaaa}";

    /// <summary>
    /// Localizer rebuilds this on each access. It is only inserted into the error messages about
    /// braces and unknown tokens.
    /// </summary>
    private static string ListeJetons => Localizer.Translate(Messages.Fi());

    /// <summary>
    /// Kind decides how BuildPassword fills the token. Count is what the token adds to Longueur.
    /// FixedChar only matters for the Messages.FN() kind that Parse creates for literal characters.
    /// </summary>
    private sealed class PasswordToken
    {
        private readonly string kind;
        private readonly bool isUpperCase;
        private readonly int count;
        private readonly char fixedChar;

        public PasswordToken(string kind, bool isUpperCase, int count, char fixedChar)
        {
            this.kind = kind;
            this.isUpperCase = isUpperCase;
            this.count = count;
            this.fixedChar = fixedChar;
        }

        public string Kind() { return kind; }
        public bool IsUpperCase() { return isUpperCase; }
        public int Count() { return count; }
        public char FixedChar() { return fixedChar; }
    }

    /// <summary>
    /// Keys include both braces, because Parse looks up the substring running from '{' through '}'.
    /// Lookup is ordinal, so case matters, and key pairs sharing a kind differ only in IsUpperCase.
    /// With the counts below, two initials, two 2-count tokens and one 4-count token give Longueur
    /// 1+1+2+2+4 = 10.
    /// </summary>
    private static readonly Dictionary<string, PasswordToken> JetonsConnus = new(StringComparer.Ordinal)
    {
        [Messages.FT()] = new PasswordToken(Messages.dx(), true, 1, '\0'),
        [Messages.Ft()] = new PasswordToken(Messages.dx(), false, 1, '\0'),
        [Messages.FU()] = new PasswordToken(Messages.dX(), true, 1, '\0'),
        [Messages.Fu()] = new PasswordToken(Messages.dX(), false, 1, '\0'),
        [Messages.FV()] = new PasswordToken(Messages.Fr(), false, 2, '\0'),
        [Messages.Fv()] = new PasswordToken(Messages.FS(), false, 2, '\0'),
        [Messages.FW()] = new PasswordToken(Messages.Fs(), false, 4, '\0'),
        [Messages.Fw()] = new PasswordToken(Messages.FX(), false, 2, '\0'),
    };

    /// <summary>
    /// BuildPassword needs a successful match and reads its groups 1, 2 and 3.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex DateNaissance = new(Messages.Fx(), System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Tokens in template order. Unknown braced tokens and rejected characters leave no entry.
    /// </summary>
    private readonly List<PasswordToken> jetons = [];

    private readonly List<string> erreurs = [];

    private ModeleMotDePasseSaisi()
    {
    }

    public IReadOnlyList<string> Erreurs => erreurs;

    public int Longueur { get; private set; }

    /// <summary>Nombre de familles de caractères (majuscules, minuscules, chiffres, autres) parmi lesquelles le modèle puise.</summary>
    public int Sortes { get; private set; }

    /// <summary>
    /// Skips a message already present, so an unknown token repeated in the template is reported
    /// once. Different unknown tokens still give separate messages.
    /// </summary>
    private void AjouterErreur(string message)
    {
        if (!erreurs.Contains(message))
        {
            erreurs.Add(message);
        }
    }

    /// <summary>Analyse un modèle ; les erreurs relevées sont listées dans <see cref="Erreurs"/>.</summary>
    public static ModeleMotDePasseSaisi Parse(string? modele)
    {
        ModeleMotDePasseSaisi resultat = new();
        var texte = modele ?? Messages.a();
        // A blank or whitespace-only template returns at once, with Longueur and Sortes left at 0.
        if (texte.Trim().Length == 0)
        {
            resultat.erreurs.Add(Localizer.Format(Messages.FJ(), Messages.Fj()));
            return resultat;
        }
        var aDate = false;
        var position = 0;
        while (position < texte.Length)
        {
            var caractere = texte[position];
            if (caractere == '{')
            {
                // The search starts after the '{'. A second '{' before the '}' ends up inside the
                // token text and fails the lookup.
                var fin = texte.IndexOf('}', position + 1);
                if (fin < 0)
                {
                    resultat.AjouterErreur(Localizer.Format(Messages.FK(), ListeJetons));
                    // Parsing stops here, so no errors are reported for text after the unclosed
                    // brace.
                    break;
                }
                var jeton = texte.Substring(position, fin + 1 - position);
                if (!JetonsConnus.TryGetValue(jeton, out var connu))
                {
                    resultat.AjouterErreur(Localizer.Format(Messages.Fk(), jeton, ListeJetons));
                }
                else
                {
                    resultat.jetons.Add(connu);
                    if (connu.Kind() != Messages.dx() && connu.Kind() != Messages.dX())
                    {
                        aDate = true;
                    }
                }
                position = fin + 1;
                continue;
            }
            if (caractere == '}')
            {
                resultat.AjouterErreur(Localizer.Format(Messages.FL(), ListeJetons));
                position++;
                continue;
            }
            // Rejects space, control characters, anything above '~' (every non-ASCII character)
            // and any character listed in Messages.Fl().
            if (caractere <= ' ' || caractere > '~' || Messages.Fl().IndexOf(caractere) >= 0)
            {
                resultat.AjouterErreur(caractere == ' ' ? Localizer.Translate(Messages.Fm()) : Localizer.Format(Messages.FM(), new string(caractere, 1)));
                position++;
                continue;
            }
            resultat.jetons.Add(new PasswordToken(Messages.FN(), false, 1, caractere));
            position++;
        }
        // The missing-date error is added only when there are no other errors. A template of
        // initials plus an unknown token therefore reports only the unknown token.
        if (!aDate && resultat.erreurs.Count == 0)
        {
            resultat.erreurs.Add(Localizer.Translate(Messages.Fn()));
        }
        var majuscules = false;
        var minuscules = false;
        var chiffres = false;
        var autres = false;
        var longueur = 0;
        // Totals are computed even when errors exist, so Longueur and Sortes describe the tokens
        // that were accepted.
        foreach (var jeton in resultat.jetons)
        {
            longueur += jeton.Count();
            if (jeton.Kind() == Messages.dx() || jeton.Kind() == Messages.dX())
            {
                if (jeton.IsUpperCase())
                {
                    majuscules = true;
                }
                else
                {
                    minuscules = true;
                }
            }
            else if (jeton.Kind() == Messages.FN())
            {
                var fixe = jeton.FixedChar();
                if (fixe >= 'A' && fixe <= 'Z')
                {
                    majuscules = true;
                }
                else if (fixe >= 'a' && fixe <= 'z')
                {
                    minuscules = true;
                }
                else if (fixe >= '0' && fixe <= '9')
                {
                    chiffres = true;
                }
                else
                {
                    autres = true;
                }
            }
            else
            {
                // Every date kind counts as digits.
                chiffres = true;
            }
        }
        // More than 64 characters adds an error, but Longueur is still set to the full total.
        if (longueur > 64)
        {
            resultat.erreurs.Add(Localizer.Format(Messages.FO(), longueur.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
        resultat.Longueur = longueur;
        // The result ranges from 0 to 4. For example, an uppercase initial, a lowercase initial
        // and one date token give 1+1+1+0 = 3.
        resultat.Sortes = (majuscules ? 1 : 0) + (minuscules ? 1 : 0) + (chiffres ? 1 : 0) + (autres ? 1 : 0);
        return resultat;
    }

    /// <summary>Erreurs du modèle, sinon avertissements de la politique de mot de passe (longueur minimale et variété des caractères).</summary>
    public static IReadOnlyList<string> CheckPolicy(string? modele, DataBag? politique)
    {
        var analyse = Parse(modele);
        var resultats = new List<string>(analyse.erreurs);
        // The policy is skipped when the template has errors, or when the minimum-length entry is
        // not stored as an int, long or double. In that case only the parse errors are returned.
        if (resultats.Count > 0 || politique == null || (politique.Get(Messages.Fo(), null) is not int && politique.Get(Messages.Fo(), null) is not long && politique.Get(Messages.Fo(), null) is not double))
        {
            return resultats;
        }
        var longueurMin = politique.GetInt(Messages.Fo(), 0);
        var distincts = politique.GetBool(Messages.FP(), false);
        // When the Messages.FP() flag is set, two more characters are required. For example, a
        // minimum of 8 with the flag gives 10, so a template with Longueur 9 gets a warning whose
        // detail starts with "10".
        var exigee = longueurMin + (distincts ? 2 : 0);
        if (analyse.Longueur < exigee)
        {
            var detail = exigee.ToString(System.Globalization.CultureInfo.InvariantCulture) + (distincts ? Localizer.Format(Messages.Fp(), longueurMin.ToString(System.Globalization.CultureInfo.InvariantCulture)) : Messages.a());
            resultats.Add(Localizer.Format(Messages.FQ(), analyse.Longueur.ToString(System.Globalization.CultureInfo.InvariantCulture), detail));
        }
        // Variety is checked when either flag is set. Fewer than three character families adds a
        // warning.
        if ((politique.GetBool(Messages.Fq(), false) || distincts) && analyse.Sortes < 3)
        {
            resultats.Add(Localizer.Format(Messages.FR(), analyse.Sortes.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
        return resultats;
    }

    /// <summary>Mot de passe tiré du gabarit à partir du prénom, du nom et de la date de naissance, null si le modèle est invalide, la date non reconnue ou une initiale introuvable.</summary>
    public static string? BuildPassword(string? modele, string prenom, string nom, string naissance)
    {
        var analyse = Parse(modele);
        var date = DateNaissance.Match(naissance);
        // Only Parse errors and an unmatched date block generation. CheckPolicy warnings do not.
        if (analyse.erreurs.Count > 0 || !date.Success)
        {
            return null;
        }
        var initialePrenom = Initiale(prenom);
        var initialeNom = Initiale(nom);
        var m = new System.Text.StringBuilder();
        foreach (var jeton in analyse.jetons)
        {
            var sorte = jeton.Kind();
            if (sorte == Messages.FN())
            {
                m.Append(jeton.FixedChar());
                continue;
            }
            if (sorte == Messages.dx() || sorte == Messages.dX())
            {
                // Initiale always returns lowercase, so uppercasing happens only here, for tokens
                // marked IsUpperCase.
                var initiale = jeton.Kind() == Messages.dx() ? initialePrenom : initialeNom;
                if (initiale == null)
                {
                    // Returns null when the needed name has no a-z letter after normalization,
                    // even if earlier tokens were already appended.
                    return null;
                }
                m.Append(jeton.IsUpperCase() ? char.ToUpperInvariant(initiale.Value) : initiale.Value);
                continue;
            }
            if (sorte == Messages.Fr())
            {
                m.Append(date.Groups[3].Value);
                continue;
            }
            if (sorte == Messages.FS())
            {
                m.Append(date.Groups[2].Value);
                continue;
            }
            if (sorte == Messages.Fs())
            {
                m.Append(date.Groups[1].Value);
                continue;
            }
            // The last remaining kind, FX, takes group 1 from its third character on. For example,
            // "1987" gives "87".
            m.Append(date.Groups[1].Value.Substring(2));
        }
        return m.ToString();
    }

    /// <summary>Première lettre a-z de la forme normalisée de <paramref name="texte"/>, en minuscule, ou null si elle n'en a pas.</summary>
    private static char? Initiale(string texte)
    {
        // Scans the normalized, lowercased text and keeps the first character between 'a' and 'z'.
        var normalise = global::Annotations.TextNormalizer.ToAlphanumericKey(texte).ToLowerInvariant();
        for (var j = 0; j < normalise.Length; j++)
        {
            if (normalise[j] >= 'a' && normalise[j] <= 'z')
            {
                return normalise[j];
            }
        }
        return null;
    }
}
