using System;
using System.Collections;
using System.Collections.Generic;
using Core;
using Messages = Resources.Messages;

namespace ComptesAD.Interface.Formulaires;

/// <summary>
/// Configuration de travail : un arbre de paramètres (<see cref="DataBag"/>) adressé par des chemins pointés, complété des réglages par défaut.
/// </summary>
public sealed class ConfigurationTravail
{
    private readonly DataBag dico;

    public ConfigurationTravail(DataBag? dico)
    {
        // A null bag starts empty. Defaults are written into the result of Clone(), never into the
        // bag passed in.
        this.dico = ApplyDefaults(dico == null ? new DataBag() : dico.Clone());
    }

    /// <summary>Arbre des paramètres, complété des réglages par défaut à la construction.</summary>
    public DataBag Dico => dico;

    /// <summary>Branche parente de la feuille désignée par un chemin pointé, les branches intermédiaires manquantes étant créées ; <paramref name="cle"/> reçoit le dernier segment.</summary>
    private DataBag ResolveParent(string chemin, out string cle)
    {
        // "a.b.c" walks branches "a" then "b" and returns "c" in cle; a path with no dot resolves
        // to the root. Missing branches are created and stored, so even the read methods can add
        // branches to Dico.
        var segments = chemin.Split('.');
        var courant = Dico;
        for (var l = 0; l < segments.Length - 1; l++)
        {
            var branche = courant.GetBag(segments[l]);
            if (branche == null)
            {
                branche = new DataBag();
                courant[segments[l]] = branche;
            }
            courant = branche;
        }
        cle = segments[segments.Length - 1];
        return courant;
    }

    /// <summary>Valeur d'un chemin pointé, null si absente.</summary>
    public object? GetValue(string chemin)
    {
        return ResolveParent(chemin, out var cle).Get(cle, null);
    }

    /// <summary>Chaîne d'un chemin pointé, chaîne vide si absente.</summary>
    public string GetText(string chemin)
    {
        return ResolveParent(chemin, out var cle).GetString(cle) ?? Messages.a();
    }

    /// <summary>Entier d'un chemin pointé.</summary>
    public int GetInt(string chemin, int defaut)
    {
        return ResolveParent(chemin, out var cle).GetInt(cle, defaut);
    }

    /// <summary>Booléen d'un chemin pointé.</summary>
    public bool GetBool(string chemin, bool defaut)
    {
        return ResolveParent(chemin, out var cle).GetBool(cle, defaut);
    }

    /// <summary>Chaînes d'un chemin pointé.</summary>
    public IReadOnlyList<string> GetList(string chemin)
    {
        return ResolveParent(chemin, out var cle).GetStrings(cle);
    }

    /// <summary>Fixe la valeur d'un chemin pointé.</summary>
    public void SetValue(string chemin, object? valeur)
    {
        ResolveParent(chemin, out var cle)[cle] = valeur;
    }

    /// <summary>Entier lu au début de <paramref name="texte"/> (signe facultatif), ou <paramref name="defaut"/> si le texte n'en commence pas par un.</summary>
    public static int ParseInt(string? texte, int defaut)
    {
        // " -42abc" gives -42, while "abc", "" and a lone "-" give defaut.
        var chiffres = (texte ?? Messages.a()).Trim();
        var position = 0;
        var negatif = false;
        if (position < chiffres.Length && (chiffres[position] == '-' || chiffres[position] == '+'))
        {
            negatif = chiffres[position] == '-';
            position++;
        }
        long valeur = 0;
        var debut = position;
        // Reading stops once the value reaches 100,000,000, so at most nine significant digits are
        // used and the result fits in an int. For example, "1234567890" gives 123456789.
        while (position < chiffres.Length && chiffres[position] >= '0' && chiffres[position] <= '9' && valeur < 100_000_000L)
        {
            valeur = valeur * 10 + (chiffres[position] - '0');
            position++;
        }
        return position == debut ? defaut : (int)(negatif ? -valeur : valeur);
    }

    /// <summary>Crée la branche sous la clé donnée si elle manque.</summary>
    private static void EnsureBranch(DataBag parent, string cle, Func<DataBag> creer)
    {
        // Any value under the key that is not a DataBag is replaced. An existing branch is left as
        // is, and keys missing inside it are not filled.
        if (parent.Get(cle, null) is not DataBag)
        {
            parent[cle] = creer();
        }
    }

    /// <summary>Branche bâtie de paires (clé, valeur).</summary>
    private static DataBag Branch(params (string, object?)[] paires)
    {
        DataBag branche = new DataBag();
        foreach (var (cle, valeur) in paires)
        {
            branche[cle] = valeur;
        }
        return branche;
    }

    /// <summary>Complète un arbre de paramètres : version du schéma et branches par défaut.</summary>
    public static DataBag ApplyDefaults(DataBag racine)
    {
        // The version is set only when the key is absent or null; any existing value is kept
        // whatever its type.
        if (racine.Get(Messages.eU(), null) == null)
        {
            racine[Messages.eU()] = 1;
        }
        EnsureBranch(racine, Messages.eu(), () => Branch((Messages.dX(), Messages.a()), (Messages.Ge(), Messages.a())));
        EnsureBranch(racine, Messages.eV(), () => Branch((Messages.ft(), Messages.a()), (Messages.iv(), Messages.a())));
        EnsureBranch(racine, Messages.ev(), () => Branch((Messages.iQ(), Messages.a()), (Messages.GT(), Messages.LA()), (Messages.kz(), Messages.gl()), (Messages.ir(), Messages.a()), (Messages.@is(), Messages.a()), (Messages.Le(), true)));
        EnsureBranch(racine, Messages.eW(), () => Branch((Messages.hu(), Messages.up()), (Messages.hV(), Messages.ake()), (Messages.Lh(), false), (Messages.hv(), Messages.uQ())));
        EnsureBranch(racine, Messages.dv(), () => Branch((Messages.Li(), Messages.uw()), (Messages.Lk(), Messages.Ll()), (Messages.LL(), Messages.LM()), (Messages.LO(), 20), (Messages.ew(), Branch((Messages.eX(), Messages.ex()), (Messages.eY(), 2))), (Messages.LS(), Messages.Fb()), (Messages.LU(), new List<object>())));
        // This sub-branch is checked separately because EnsureBranch skips an existing parent
        // branch, which may lack this nested branch or hold something else under its key.
        if (racine.GetBag(Messages.dv()).Get(Messages.ew(), null) is not DataBag)
        {
            racine.GetBag(Messages.dv())[Messages.ew()] = Branch((Messages.eX(), Messages.ex()), (Messages.eY(), 2));
        }
        EnsureBranch(racine, Messages.ey(), () => Branch((Messages.dW(), Messages.uN()), (Messages.Lw(), true), (Messages.hw(), Messages.Uf()), (Messages.hx(), Messages.UG())));
        EnsureBranch(racine, Messages.eZ(), () => Branch((Messages.eb(), Messages.Lx())));
        EnsureBranch(racine, Messages.ez(), () => Branch((Messages.iU(), Messages.Lz()), (Messages.lC(), true), (Messages.lc(), true)));
        EnsureBranch(racine, Messages.FA(), () => Branch((Messages.lf(), Messages.a()), (Messages.lI(), Messages.akF()), (Messages.lG(), Messages.a()), (Messages.akf(), Messages.a()), (Messages.Fa(), true), (Messages.lj(), Messages.lK()), (Messages.FB(), Messages.FC())));
        // A missing or non-bool value here is forced to true.
        if (racine.GetBag(Messages.FA()).Get(Messages.Fa(), null) is not bool)
        {
            racine.GetBag(Messages.FA())[Messages.Fa()] = true;
        }
        // Any value that differs ordinally from Messages.Fb(), including a missing one, is
        // replaced with Messages.FC().
        if (!string.Equals(racine.GetBag(Messages.FA()).GetString(Messages.FB()), Messages.Fb(), StringComparison.Ordinal))
        {
            racine.GetBag(Messages.FA())[Messages.FB()] = Messages.FC();
        }
        EnsureBranch(racine, Messages.Fc(), () => Branch((Messages.lN(), 90), (Messages.Er(), false)));
        EnsureBranch(racine, Messages.FD(), () => Branch((Messages.lP(), 10), (Messages.lp(), 50), (Messages.lQ(), 25), (Messages.lq(), 60), (Messages.lR(), 5), (Messages.lr(), 30), (Messages.lS(), 20)));
        EnsureBranch(racine, Messages.Fd(), () => new DataBag());
        // A value that is not an IList, or no value, becomes an empty list.
        if (racine.Get(Messages.ET(), null) is not IList)
        {
            racine[Messages.ET()] = new List<object?>();
        }
        // Only a missing or null value gets 7 or 12; values of any other type are kept.
        if (racine.Get(Messages.FE(), null) == null)
        {
            racine[Messages.FE()] = 7;
        }
        if (racine.Get(Messages.Fe(), null) == null)
        {
            racine[Messages.Fe()] = 12;
        }
        return racine;
    }
}
