/*
 * Reads directory data for the plan loader interface by delegating listing and creation to
 * DirectoryHelper and turning each returned data bag into a UserEntry. GetSections reads one page
 * of group memberships and passes each item, together with the page's warnings, through
 * ParseEntry, which is public and static so one bag can also be parsed alone. No state is kept
 * between calls.
 */
using System;
using System.Collections.Generic;
using Access;
using Core;
using Directory;
using Models;
using Reporting;

namespace AsyncCommands
{
    public sealed class PlanLoader : IPlanLoader
    {
        /// <summary>Entrées enfants du conteneur donné.</summary>
        public IReadOnlyList<DirectoryItem> GetChildGroups(Document document, string parent)
        {
            return DirectoryHelper.ListChildEntries(document, parent);
        }

        public string GetGroupName(Document document, string path, string name)
        {
            // Returns whatever string DirectoryHelper.CreateEntry produces for the path and name.
            return DirectoryHelper.CreateEntry(document, path, name);
        }

        /// <summary>Entrées lues pour les réglages donnés.</summary>
        public IReadOnlyList<UserEntry> GetSections(Document document, RootSettings settings)
        {
            SearchPage page = DirectoryHelper.ReadGroupMemberships(document, settings);
            List<UserEntry> entries = new List<UserEntry>();
            foreach (DataBag item in page.Items)
            {
                // Each item gets the page's warnings as its shared fallback list, so an item with
                // no entries of its own may inherit them; output order follows page.Items.
                entries.Add(ParseEntry(item, page.Warnings));
            }
            return entries;
        }

        /// <summary>
        /// Entrée lue depuis un objet : les protections communes servent de
        /// repli quand l'entrée n'en porte aucune et que sa valeur de
        /// routage le permet.
        /// </summary>
        public static UserEntry ParseEntry(DataBag bag, IReadOnlyList<NamedValue> protegesCommuns)
        {
            List<NamedValue> list = new List<NamedValue>();
            foreach (object item in bag.GetList(Resources.Messages.PO()))
            {
                // List items that are not data bags are skipped.
                DataBag entry = item as DataBag;
                if (entry != null)
                {
                    RestrictionReason? protection = EnumLabels.LabelsForLowerL.FindCode(entry.GetString(Resources.Messages.GH()));
                    // A code that FindCode cannot resolve gives null and falls back to
                    // RestrictionReason.Protected; a missing name falls back to the resource
                    // default string.
                    list.Add(new NamedValue(entry.GetString(Resources.Messages.hs()) ?? Resources.Messages.a(), protection.GetValueOrDefault(RestrictionReason.Protected)));
                }
            }
            // The fallback applies only when nothing was parsed, a shared list was given, and the
            // routing value equals the resource value exactly (ordinal, case-sensitive).
            if (list.Count == 0 && protegesCommuns != null && string.Equals(bag.GetString(Resources.Messages.PL()), Resources.Messages.iQ(), StringComparison.Ordinal))
            {
                list.AddRange(protegesCommuns);
            }
            string routingAttribute = bag.GetString(Resources.Messages.Im()) ?? Resources.Messages.a();
            string routingValue = bag.GetString(Resources.Messages.PL()) ?? Resources.Messages.a();
            // Defaults to true when the member is absent.
            bool groupUniversal = bag.GetBool(Resources.Messages.Pl(), true);
            // The pattern match keeps these three-valued: a missing or non-boolean value becomes
            // null, not false.
            bool? readCredentials = bag.Get(Resources.Messages.PM(), null) is bool flag ? new bool?(flag) : null;
            bool? driveMaps = bag.Get(Resources.Messages.Pm(), null) is bool flag2 ? new bool?(flag2) : null;
            // Missing counts default to 0.
            int userCount = bag.GetInt(Resources.Messages.PN(), 0);
            int computerCount = bag.GetInt(Resources.Messages.fw(), 0);
            int projectCount = bag.GetInt(Resources.Messages.Pn(), 0);
            return new UserEntry(
                routingAttribute,
                routingValue,
                groupUniversal,
                readCredentials,
                driveMaps,
                userCount,
                computerCount,
                projectCount,
                list);
        }
    }
}
