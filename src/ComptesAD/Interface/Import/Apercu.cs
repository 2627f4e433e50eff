/*
 * Holds the data types behind an import preview: counter cards, category descriptors, per-category
 * line counts, per-line decisions and operation errors read from service data. CarteApercu is the
 * only one here that notifies bindings, and only when its Active value changes; the rest are plain
 * holders. DecisionsApercu keeps each kind of decision in an OrderedMap, so decisions enumerate in
 * the order their keys were first set. ActionsLigne bundles the callbacks that take a preview line
 * and a new value.
 */
#nullable enable
namespace ComptesAD.Interface.Import { using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
/// <summary>
/// Each callback receives the affected line plus the new value; this class only stores them and
/// never invokes them.
/// </summary>
public sealed class ActionsLigne
{
private readonly Action<LigneApercu, bool> cocher;
private readonly Action<LigneApercu, string> identifiant;
private readonly Action<LigneApercu, bool> effacerIne;
private readonly Action<LigneApercu, bool> nouvelIdentifiant;
private readonly Action<LigneApercu, string> repondre;
private readonly Action<LigneApercu, string> repondreLibre;
public ActionsLigne(Action<LigneApercu, bool> cocher, Action<LigneApercu, string> identifiant, Action<LigneApercu, bool> effacerIne, Action<LigneApercu, bool> nouvelIdentifiant, Action<LigneApercu, string> repondre, Action<LigneApercu, string> repondreLibre)
{
this.cocher = cocher;
this.identifiant = identifiant;
this.effacerIne = effacerIne;
this.nouvelIdentifiant = nouvelIdentifiant;
this.repondre = repondre;
this.repondreLibre = repondreLibre;
}
public Action<LigneApercu, bool> Cocher
{
get { return cocher; }
}
public Action<LigneApercu, string> Identifiant
{
get { return identifiant; }
}
public Action<LigneApercu, bool> EffacerIne
{
get { return effacerIne; }
}
public Action<LigneApercu, bool> NouvelIdentifiant
{
get { return nouvelIdentifiant; }
}
public Action<LigneApercu, string> Repondre
{
get { return repondre; }
}
public Action<LigneApercu, string> RepondreLibre
{
get { return repondreLibre; }
}
}
public sealed class CarteApercu : global::Annotations.ObservableObject
{
private bool active;
private readonly string code;
private readonly string libelle;
private readonly int nombre;
private readonly bool alerte;
private readonly string? sousTexte;
private readonly global::System.Windows.Input.ICommand montrer;
public CarteApercu(string code, string libelle, int nombre, bool alerte, string? sousTexte, global::System.Windows.Input.ICommand montrer)
{
this.code = code;
this.libelle = libelle;
this.nombre = nombre;
this.alerte = alerte;
this.sousTexte = sousTexte;
this.montrer = montrer;
}
public string Code
{
get { return code; }
}
public string Libelle
{
get { return libelle; }
}
public int Nombre
{
get { return nombre; }
}
/// <summary>
/// Recomputed on every read from Nombre, which cannot change after construction.
/// </summary>
public string NombreTexte
=>  global::Annotations.CodeFormatter.FormatNumber(Nombre);
public bool Alerte
{
get { return alerte; }
}
public string? SousTexte
{
get { return sousTexte; }
}
public global::System.Windows.Input.ICommand Montrer
{
get { return montrer; }
}
public bool Active
{
get { return active; }
// On a real change a second notification goes out under another resource-provided property name;
// setting the same value raises neither.
set { if (this.SetProperty<global::System.Boolean>(ref active, value, global::Resources.Messages.aKb())) { OnPropertyChanged(global::Resources.Messages.aKC()); } }
}
public string IdAutomatisation
=>  global::Resources.Messages.aKc() + Code;
/// <summary>
/// Built as label, separator, formatted count, then the subtext with its prefix only when SousTexte
/// is non-null, then a translated suffix only while active. An inactive card with no subtext ends
/// right after the count.
/// </summary>
public string NomAccessible
=>  Libelle + global::Resources.Messages.Ei() + NombreTexte + ((SousTexte == null) ? global::Resources.Messages.a() : (global::Resources.Messages.fL() + SousTexte)) + (active ? global::App.Commands.Localizer.Translate(global::Resources.Messages.aKD()) : global::Resources.Messages.a());
}
/// <summary>
/// Immutable descriptor; the alert and optional flags default to false when not given.
/// </summary>
public sealed class CategorieApercu
{
private readonly string code;
private readonly string carte;
private readonly bool alerte;
private readonly bool facultative;
public CategorieApercu(string code, string carte, bool alerte = false, bool facultative = false)
{
this.code = code;
this.carte = carte;
this.alerte = alerte;
this.facultative = facultative;
}
public string Code
{
get { return code; }
}
public string Carte
{
get { return carte; }
}
public bool Alerte
{
get { return alerte; }
}
public bool Facultative
{
get { return facultative; }
}
}
public sealed class ComptesCategories
{
private int groupesRepris;
/// <summary>
/// Both maps compare keys ordinally, so category codes that differ only by case are counted
/// separately.
/// </summary>
private readonly global::System.Collections.Generic.Dictionary<string, int> lignes = new global::System.Collections.Generic.Dictionary<string, int>(global::System.StringComparer.Ordinal);
private readonly global::System.Collections.Generic.Dictionary<string, int> decoches = new global::System.Collections.Generic.Dictionary<string, int>(global::System.StringComparer.Ordinal);
public global::System.Collections.Generic.Dictionary<string, int> Lignes
{
get { return lignes; }
}
public global::System.Collections.Generic.Dictionary<string, int> Decoches
{
get { return decoches; }
}
public int GroupesRepris
{
get { return groupesRepris; }
set { groupesRepris = value; }
}
public int GetLineCount(string categorie)
=>  this.Lignes.TryGetValue(categorie, out var count) ? count : 0;
public int GetUncheckedCount(string categorie)
=>  this.Decoches.TryGetValue(categorie, out var count) ? count : 0;
}
}
namespace Annotations { using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
/// <summary>
/// Pairs a list, which fixes enumeration order, with a dictionary for lookups. Both must hold the
/// same keys, and each mutating method keeps them in step.
/// </summary>
public sealed class OrderedMap<T0> : global::System.Collections.Generic.IEnumerable<global::System.Collections.Generic.KeyValuePair<string, T0>>, global::System.Collections.IEnumerable
{
private readonly global::System.Collections.Generic.List<string> keys;
private readonly global::System.Collections.Generic.Dictionary<string, T0> values;
public OrderedMap()
{
keys = new global::System.Collections.Generic.List<string>();
values = new global::System.Collections.Generic.Dictionary<string, T0>(global::System.StringComparer.Ordinal);
}
public int Count
=>  this.keys.Count;
public void Set(string key, T0 value)
{
// Overwriting an existing key keeps its first position; for example Set a, Set b, Set a enumerates
// a then b.
if (!this.values.ContainsKey(key)) { this.keys.Add(key); }
this.values[key] = value;
}
public bool Remove(string key)
{
// The list is touched only after the dictionary confirms the key existed; removal from the list is
// a linear search.
if (!this.values.Remove(key)) { return false; }
this.keys.Remove(key);
return true;
}
public bool ContainsKey(string key)
=>  this.values.ContainsKey(key);
public bool TryGetValue(string key, out T0 value)
=>  this.values.TryGetValue(key, out value);
public void Clear()
{
this.keys.Clear();
this.values.Clear();
}
public global::System.Collections.Generic.IEnumerator<global::System.Collections.Generic.KeyValuePair<string, T0>> GetEnumerator()
{
// Adding a new key during enumeration changes the list, and the list enumerator then throws.
// Overwriting an existing key does not change the list.
foreach (var key in this.keys) { yield return new global::System.Collections.Generic.KeyValuePair<string, T0>(key, this.values[key]); }
}
global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator()
=>  GetEnumerator();
}
}
namespace ComptesAD.Interface.Import { using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
public sealed class DecisionsApercu
{
private readonly global::Annotations.OrderedMap<bool> coches = new global::Annotations.OrderedMap<bool>();
private readonly global::Annotations.OrderedMap<string> identifiants = new global::Annotations.OrderedMap<string>();
private readonly global::Annotations.OrderedMap<string> reponses = new global::Annotations.OrderedMap<string>();
private readonly global::Annotations.OrderedMap<bool> effacerEmployeeId = new global::Annotations.OrderedMap<bool>();
private readonly global::Annotations.OrderedMap<bool> nouvelIdentifiant = new global::Annotations.OrderedMap<bool>();
/// <summary>
/// Three-state value: null stays distinct from an explicit false.
/// </summary>
private bool? retirerProtection;
/// <summary>
/// Starts true, while the other members start empty or null.
/// </summary>
private bool sectionSuppressions = true;
public global::Annotations.OrderedMap<bool> Coches
{
get { return coches; }
}
public global::Annotations.OrderedMap<string> Identifiants
{
get { return identifiants; }
}
public global::Annotations.OrderedMap<string> Reponses
{
get { return reponses; }
}
public global::Annotations.OrderedMap<bool> EffacerEmployeeId
{
get { return effacerEmployeeId; }
}
public global::Annotations.OrderedMap<bool> NouvelIdentifiant
{
get { return nouvelIdentifiant; }
}
public bool? RetirerProtection
{
get { return retirerProtection; }
set { retirerProtection = value; }
}
public bool SectionSuppressions
{
get { return sectionSuppressions; }
set { sectionSuppressions = value; }
}
}
public sealed class ErreurOperation
{
private readonly string identifiant;
private readonly string eleve;
private readonly string action;
private readonly string message;
/// <summary>
/// Each of the four fields falls back to the same resource string when its key is missing from the
/// bag.
/// </summary>
public ErreurOperation(global::Core.DataBag data)
{
identifiant = data.GetString(global::Resources.Messages.dv()) ?? global::Resources.Messages.a();
eleve = data.GetString(global::Resources.Messages.dW()) ?? global::Resources.Messages.a();
action = data.GetString(global::Resources.Messages.dw()) ?? global::Resources.Messages.a();
message = data.GetString(global::Resources.Messages.du()) ?? global::Resources.Messages.a();
}
public string Identifiant
{
get { return identifiant; }
}
public string Eleve
{
get { return eleve; }
}
public string Action
{
get { return action; }
}
public string Message
{
get { return message; }
}
}
}
