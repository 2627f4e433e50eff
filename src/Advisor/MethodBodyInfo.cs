/*
 * Attaches a record of method-body data to a catalog object through a static ConditionalWeakTable.
 * The table holds each catalog weakly, so a record stays reachable only while its catalog does,
 * and no explicit removal is needed. Associate stores the pairing, and Lookup later finds it by
 * reading the catalog off a submission.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using App.Columns;
using Core;
using App.Accounts;

#pragma warning disable
namespace Advisor
{
    internal sealed class MethodBodyInfo
    {
        /// <summary>
        /// ConditionalWeakTable.Add throws ArgumentException when the catalog already has a record,
        /// so each catalog can be associated once, and this method offers no way to replace a
        /// record.
        /// </summary>
        internal static void Associate(global::App.Columns.Catalog catalog, MethodBodyInfo info)
        {
            MethodBodyInfo.Associations.Add(catalog, info);
        }

        /// <summary>
        /// Returns null in three cases: the submission is null, its Access is null, or no record
        /// was ever associated with that catalog.
        /// </summary>
        internal static MethodBodyInfo Lookup(Submission submission)
        {
            global::App.Columns.Catalog access = submission?.Access;
            MethodBodyInfo result;
            if (access == null || !MethodBodyInfo.Associations.TryGetValue(access, out result))
            {
                return null;
            }
            return result;
        }

        public CookieData Counter = new CookieData();

        public List<KeyValuePair<string, SlotInfo>> NamedSlots = new List<KeyValuePair<string, SlotInfo>>();

        public List<KeyValuePair<string, SlotInfo>> IndexedSlots = new List<KeyValuePair<string, SlotInfo>>();

        public List<string> Labels = new List<string>();

        public List<string> Locals = new List<string>();

        public List<string> Sources = new List<string>();

        public int StartLine;

        public int EndLine;

        public int StartColumn;

        public int EndColumn;

        public int ILOffset;

        public int ILSize;

        public List<DataBag> Children = new List<DataBag>();

        public List<DataBag> Nested = new List<DataBag>();

        public DataBag Scope;

        public int LocalCount;

        public int ParamCount;

        public int Flags;

        public List<string> Comments = new List<string>();

        public int Version;

        public int Depth;

        public CalendarDate Method;

        public int Order;

        /// <summary>
        /// Keys are compared by reference, so two distinct but equal catalogs get separate entries.
        /// </summary>
        private static readonly ConditionalWeakTable<global::App.Columns.Catalog, MethodBodyInfo> Associations = new ConditionalWeakTable<global::App.Columns.Catalog, MethodBodyInfo>();
    }
}
