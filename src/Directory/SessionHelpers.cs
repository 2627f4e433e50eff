/*
 * Handlers over a ParticipantSession turn the session's current document, plan and key store into
 * DataBag replies, and some of them apply changes back to the session. SessionHelpers walks the
 * directory tree for up to three recognised group roles and reuses them in the export payload and
 * in per-account entries. It also imports settings and activates or replaces the signing key,
 * collecting validation errors into one ServiceException. FileCleaner purges profile data on disk
 * and resets the session. MetricsReporter builds the status bag, and JournalHandlers and
 * ItemHandlers list, open, purge and count journals and report items. ImportItems and
 * ReplaceSecret clear the cached page number on the session's criteria, and ResolveCachedCount
 * fills it again on its next successful run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Resources;

namespace Directory
{
    public static class SessionHelpers
    {
        /// <summary>
        /// Gathers, for each supported language whose catalog has the key aa, that language's text
        /// normalized in Tree mode. Languages without the key add nothing, so an unknown key gives
        /// an empty set. The set is rebuilt on every call, and CrawlRelated may call it up to three
        /// times for each child group it inspects. Tree mode is the same normalization CrawlRelated
        /// applies to descriptions, so Contains compares texts prepared the same way.
        /// </summary>
        private static HashSet<string> GetLocalizedVariants(string aa)
        {
            HashSet<string> ab;
            ab = global::App.Commands.CollectionHelpers.CreateIgnoreCaseSet();
            {
                string ae;
                foreach (string ac in global::App.Commands.Localizer.SupportedLanguages)
                {
                    {
                        ae = ac;
                        string af = null;
                        // TryGetValue leaves af null on a miss, and only found texts reach the
                        // set.
                        if (global::App.Commands.Localizer.GetCatalog(ae).TryGetValue(aa, out af))
                        {
                            ab.Add(global::App.Commands.TextNormalizer.NormalizeWithMode(af, global::App.Commands.ViewMode.Tree));
                        }
                    }
                }
                return ab;
            }
        }

        /// <summary>
        /// Walks child groups breadth first from the current period owner's Phone value and maps
        /// each group's normalized description to one of three role keys, keeping the first group
        /// Name found for each role. The walk stops when the queue empties, after 60 dequeued
        /// nodes, or once all three roles are in the bag. The bag only ever receives those three
        /// keys, so Count() &lt; 3 means some role is still missing. The conditions are checked
        /// only between dequeues, so every child of the current node is still scanned after the
        /// third role appears.
        /// </summary>
        public static global::Core.DataBag CrawlRelated(ParticipantSession aa)
        {
            global::Core.DataBag ab;
            ab = new global::Core.DataBag();
            global::Models.Document ac;
            ac = SyncHelpers.RequireCurrentPeriod(aa);
            Queue<KeyValuePair<string, int>> ad;
            ad = new Queue<KeyValuePair<string, int>>();
            // Each queue entry pairs a group key with its depth; the start node has depth 0.
            ad.Enqueue(new KeyValuePair<string, int>(ac.Owner().Phone, 0));
            int ae;
            ae = 0;
            // ae counts dequeued nodes, not groups seen, so a node with many children costs one
            // step.
            while (ad.Count > 0 && ae < 60 && ab.Count() < 3)
            {
                KeyValuePair<string, int> af;
                af = ad.Dequeue();
                ae++;
                string ag;
                // An empty key is handed to GetChildGroups as null rather than as an empty string.
                ag = af.Key.Length == 0 ? null : af.Key;
                {
                    global::Reporting.DirectoryItem ai;
                    foreach (global::Reporting.DirectoryItem ah in aa.GetProviders().Resolver().GetChildGroups(ac, ag))
                    {
                        {
                            ai = ah;
                            string aj;
                            // Normalized the same way as the catalog texts in
                            // GetLocalizedVariants, so the ordinal and set comparisons below match
                            // like-for-like.
                            aj = global::App.Commands.TextNormalizer.NormalizeWithMode(ai.Description, global::App.Commands.ViewMode.Tree);
                            string ak = null;
                            // The first two roles match on either of two exact texts or on a
                            // localized variant. The third role, tested last, matches on a prefix
                            // or a localized variant, so a description matching an earlier role
                            // never reaches it.
                            if (string.Equals(aj, Messages._l15982_a66ee83368923f09_aB, StringComparison.Ordinal) || string.Equals(aj, Messages._l15983_a584b48cf275bbf4_aB, StringComparison.Ordinal) || GetLocalizedVariants(Messages._l15984_a6d449cc2f9d5bdc_aB).Contains(aj))
                            {
                                ak = Messages._l15985_a3fc8c3d439ea82e_aB;
                            }
                            else if (string.Equals(aj, Messages._l15986_a9bfcfa8fee6f079_aB, StringComparison.Ordinal) || string.Equals(aj, Messages._l15987_a8d1456f849a6375_aB, StringComparison.Ordinal) || GetLocalizedVariants(Messages._l15988_a1080c2742cadb23_aB).Contains(aj))
                            {
                                ak = Messages._l15989_af08b27c88c218ec_aB;
                            }
                            else if (aj.StartsWith(Messages._l15990_a963bce7dcaa46c3_aB, StringComparison.Ordinal) || GetLocalizedVariants(Messages._l15991_a676552bfd1c79800_aB).Contains(aj))
                            {
                                ak = Messages._l15992_a59bc3ad07f9ac457_aB;
                            }
                            // The first group found for a role wins; later groups with the same
                            // role are ignored, and in breadth-first order that is the shallowest
                            // one.
                            if (ak != null && !ab.Contains(ak))
                            {
                                ab[ak] = ai.Name;
                            }
                            // Only groups with children are queued, and only from depths 0 and 1.
                            // Children are therefore inspected down to depth 3, but nodes at depth
                            // 2 never queue theirs.
                            if (ai.HasChildren && af.Value < 2)
                            {
                                ad.Enqueue(new KeyValuePair<string, int>(ai.Name, af.Value + 1));
                            }
                        }
                    }
                }
            }
            return ab;
        }

        /// <summary>
        /// Returns null when the current document has no layout. Otherwise it starts from the
        /// layout's width, wide flag and inverted tall flag, then folds the entries in. Any
        /// unlocked entry forces the third flag true. A locked entry raises the width to its Size
        /// if larger and sets the wide flag if active. Example: layout width 80 with locked entries
        /// of Size 100 and 60 gives 100.
        /// </summary>
        public static global::Core.DataBag BuildSummary(ParticipantSession aa)
        {
            global::Models.Document ab;
            ab = SyncHelpers.RequireCurrentPeriod(aa);
            global::Models.PageLayout ac;
            ac = ab.Layout;
            if (ac == null)
            {
                return null;
            }
            int ad;
            ad = ac.Width;
            bool ae;
            ae = ac.IsWide;
            bool af;
            // The flag starts true when the layout is not tall, and GetStatus raises a warning on
            // the same condition.
            af = !ac.IsTall;
            {
                global::Models.DocumentHeader aj;
                foreach (global::Models.DocumentHeader ai in ab.Entries())
                {
                    {
                        aj = ai;
                        if (!aj.IsLocked)
                        {
                            af = true;
                        }
                        else
                        {
                            if (aj.Size > ad)
                            {
                                ad = aj.Size;
                            }
                            if (aj.IsActive)
                            {
                                ae = true;
                            }
                        }
                    }
                }
            }
            global::Core.DataBag ag;
            ag = new global::Core.DataBag();
            ag[Messages._l15993_aed60d35aa23c20f_aB] = ad;
            ag[Messages._l15994_a07826928e91f54f_aB] = ae;
            ag[Messages._l15995_ac5340ea782a330d_aB] = ab.Revision();
            ag[Messages._l15996_ab5c43da2e3cb8dd_aB] = af;
            // This key is set to true on every non-null summary.
            ag[Messages._l15997_a21768c2dc968417_aB] = true;
            global::Models.RootSettings am;
            am = aa.Certificate;
            int an;
            // With no certificate the strength value is 0; otherwise the certificate's kind is
            // cast through int to PasswordStrength.
            an = am == null ? 0 : (int)am.Names.Kind;
            global::Access.PasswordStrength ah;
            ah = (global::Access.PasswordStrength)an;
            try
            {
                global::Access.PasswordEstimate ak;
                // MapPlan needs both the document and the strength; its three results fill the
                // estimate fields below.
                ak = aa.GetProviders().Finalizer().MapPlan(ab, ah);
                ag[Messages._l15998_a8ab14c67ae52d9d_aB] = global::Access.EnumLabels.GetLabel(ak.Kind);
                ag[Messages._l15999_a962c39ec63c2363_aB] = ak.Symbols;
                ag[Messages._l16000_a19771efc7eb5ec5c_aB] = ak.Entropy;
            }
            catch (Exception ap) when (!(ap is global::Core.ServiceException al) || !string.Equals(al.ErrorCode(), Messages._p16941_a794ab496aa43ba92_aB, StringComparison.Ordinal))
            {
                // The filter lets a ServiceException carrying that one error code escape to the
                // caller. Every other exception, including other ServiceExceptions, is absorbed,
                // and the three estimate fields are set to null so the keys still exist.
                ag[Messages._l15998_a8ab14c67ae52d9d_aB] = null;
                ag[Messages._l15999_a962c39ec63c2363_aB] = null;
                ag[Messages._l16000_a19771efc7eb5ec5c_aB] = null;
            }
            return ag;
        }

        /// <summary>
        /// Builds the export reply from default settings stamped with the owner's Name and any
        /// roles CrawlRelated finds. It adds the certificate, a list copy of the document's items
        /// and BuildSummary's bag, which is null when the document has no layout.
        /// RequireCurrentPeriod runs here and again inside CrawlRelated and BuildSummary.
        /// </summary>
        public static object BuildExportPayload(global::Core.DataBag aa, ParticipantSession ab)
        {
            global::Models.Document ac;
            ac = SyncHelpers.RequireCurrentPeriod(ab);
            global::Core.DataBag ad;
            ad = SyncHelpers.BuildDefaultSettings();
            ad.GetBag(Messages._l16001_a752e923c37cd388_aB)[Messages._l16002_aaf171b6e1871864_aB] = ac.Owner().Name;
            global::Core.DataBag ae;
            ae = CrawlRelated(ab);
            {
                string ah;
                // The roles are copied in a fixed order, and roles the crawl did not find are left
                // out of the sub-bag rather than written as null.
                foreach (string ag in new[] { Messages._l15985_a3fc8c3d439ea82e_aB, Messages._l15989_af08b27c88c218ec_aB, Messages._l15992_a59bc3ad07f9ac457_aB })
                {
                    {
                        ah = ag;
                        if (ae.Contains(ah))
                        {
                            ad.GetBag(Messages._l16003_a73714b19fdbf8939_aB)[ah] = ae[ah];
                        }
                    }
                }
            }
            global::Core.DataBag ai;
            ai = new global::Core.DataBag();
            ai[Messages._l16004_a5aed4a7bee56ce5e_aB] = ab.Certificate;
            ai[Messages._l16005_ab032f133ca28de0d_aB] = ad;
            // A new List<object> is made from Items(), which must be castable to
            // IEnumerable<object>; the cast fails for a sequence of value types.
            ai[Messages._l16006_aa55adc2203c429c7_aB] = new List<object>((IEnumerable<object>)ac.Items());
            ai[Messages._l16007_a582e27e09806d0b9_aB] = BuildSummary(ab);
            return ai;
        }

        /// <summary>
        /// Turns a restriction reason into a translated label, using the second form of each pair
        /// when ab is false. Callers pass whether some count exceeds one. BuiltIn and Critical
        /// share their pair of texts, Excluded has a single text whatever ab is, and every other
        /// value falls to the default pair.
        /// </summary>
        private static string GetKindLabel(global::Access.RestrictionReason aa, bool ab)
        {
            switch (aa)
            {
                case global::Access.RestrictionReason.Excluded:
                    return global::App.Commands.Localizer.Translate(Messages._l116008_a5045533ec1c3c850_aB);
                case global::Access.RestrictionReason.BuiltIn:
                case global::Access.RestrictionReason.Critical:
                    return ab ? global::App.Commands.Localizer.Translate(Messages._l116009_a36aa4139f7bc38ef_aB) : global::App.Commands.Localizer.Translate(Messages._l116010_a19993eb3a530a80c_aB);
                case global::Access.RestrictionReason.Privileged:
                    return ab ? global::App.Commands.Localizer.Translate(Messages._l116011_ad1f784cce22ac58f_aB) : global::App.Commands.Localizer.Translate(Messages._l116012_a3ed20811ec4bd24c_aB);
                default:
                    return ab ? global::App.Commands.Localizer.Translate(Messages._l116013_af748ea63bd2a3ebb_aB) : global::App.Commands.Localizer.Translate(Messages._l116014_ab7153ca067f21a60_aB);
            }
        }

        /// <summary>
        /// Groups the entry's group names by restriction reason, keeping kinds in the order they
        /// are first seen and names in their original order. Unnamed groups are skipped. A value of
        /// 0 becomes Privileged and Critical becomes BuiltIn, so no resulting key is ever Critical.
        /// Example: groups (A, Critical), (B, BuiltIn), (C, 0) give [BuiltIn: A, B] and
        /// [Privileged: C].
        /// </summary>
        private static List<KeyValuePair<global::Access.RestrictionReason, List<string>>> GroupByKind(global::AsyncCommands.UserEntry aa)
        {
            var ab = new List<KeyValuePair<global::Access.RestrictionReason, List<string>>>();
            foreach (global::Reporting.NamedValue ad in aa.Groups())
            {
                if (ad.GetName().Length == 0) continue;
                global::Access.RestrictionReason ae = ad.GetValue() == 0 ? global::Access.RestrictionReason.Privileged : ad.GetValue() == global::Access.RestrictionReason.Critical ? global::Access.RestrictionReason.BuiltIn : ad.GetValue();
                List<string> af = null;
                // A linear search over the short list; keys are unique, so at most one pair
                // matches.
                foreach (var ah in ab)
                {
                    if (ah.Key == ae) af = ah.Value;
                }
                if (af == null)
                {
                    af = new List<string>();
                    ab.Add(new KeyValuePair<global::Access.RestrictionReason, List<string>>(ae, af));
                }
                af.Add(ad.GetName());
            }
            return ab;
        }

        /// <summary>
        /// Builds reply bags in two passes. The first pass makes one status bag for each entry
        /// whose LastName equals one of the three role keys CrawlRelated assigns, and skips all
        /// other entries. The second pass makes a warning bag for each of those entries with
        /// WarningDays above zero. All status bags therefore come before all warning bags, in input
        /// order. An empty input gives an empty list.
        /// </summary>
        public static List<object> BuildEntries(IReadOnlyList<global::AsyncCommands.UserEntry> aa)
        {
            var ab = new List<object>();
            var ac = new List<global::AsyncCommands.UserEntry>();
            {
                string ag;
                string ah;
                bool? ai;
                string aj;
                global::Core.DataBag ak;
                foreach (global::AsyncCommands.UserEntry ae in aa)
                {
                    {
                        string af = ae.LastName();
                        // C# == on strings is an ordinal comparison, like the explicit Ordinal
                        // comparisons used in the second pass.
                        if (af == Messages._l15985_a3fc8c3d439ea82e_aB)
                        {
                            ag = Messages._l6001_ad3baaa50dcaa4c54_aB;
                            ah = Messages._l6002_a296217aa40ff03c0_aB;
                            // The first two roles take their flag from MustChangePassword and the
                            // third from PasswordNeverExpires.
                            ai = ae.MustChangePassword();
                        }
                        else if (af == Messages._l15989_af08b27c88c218ec_aB)
                        {
                            ag = Messages._l6015_a21f385bae84d093f_aB;
                            ah = Messages._l6002_a296217aa40ff03c0_aB;
                            ai = ae.MustChangePassword();
                        }
                        else if (af == Messages._l15992_a59bc3ad07f9ac457_aB)
                        {
                            ag = Messages._l6016_aae23115db10e29d4_aB;
                            ah = Messages._l6017_ad72af8791c31d54c_aB;
                            ai = ae.PasswordNeverExpires();
                        }
                        else
                        {
                            continue;
                        }
                        aj = SyncHelpers.NormalizeName(ae.FirstName());
                        ak = new global::Core.DataBag();
                        ak[Messages._l16018_a5e923b66f6af6de4_aB] = ag;
                        // A disabled entry takes the first message and a false flag whatever its
                        // password flag says. Only enabled entries can reach the true branch.
                        if (!ae.IsEnabled())
                        {
                            ak[Messages._l16019_a175e66acf0b3da25_aB] = false;
                            ak[Messages._l16020_a0f8929b459d3b3bb_aB] = global::App.Commands.Localizer.Format(Messages._l6017_a1fd34dbd96f6e743_aB, new object[] { aj });
                        }
                        else if (ai.GetValueOrDefault())
                        {
                            ak[Messages._l16019_a175e66acf0b3da25_aB] = true;
                            ak[Messages._l16020_a0f8929b459d3b3bb_aB] = global::App.Commands.Localizer.Format(Messages._l6021_a4bf87801799db3f5_aB, new object[] { ah, aj });
                        }
                        else
                        {
                            ak[Messages._l16019_a175e66acf0b3da25_aB] = false;
                            ak[Messages._l16020_a0f8929b459d3b3bb_aB] = global::App.Commands.Localizer.Format(Messages._l6027_a0c193b615ea0cc85_aB, new object[] { ah, aj });
                        }
                        ab.Add(ak);
                        // Only entries that matched a role get this far, so skipped entries are
                        // never queued for warnings.
                        if (ae.WarningDays() > 0)
                        {
                            ac.Add(ae);
                        }
                    }
                }
            }
            {
                foreach (global::AsyncCommands.UserEntry am in ac)
                {
                    int an;
                    string ao;
                    an = am.WarningDays();
                    // Labels the second and third roles by their own texts, and every other role
                    // by a shared text.
                    ao = string.Equals(am.LastName(), Messages._l15989_af08b27c88c218ec_aB, StringComparison.Ordinal) ? global::App.Commands.Localizer.Translate(Messages._l16030_a2f888c08aa6be1c2_aB) : (string.Equals(am.LastName(), Messages._l15992_a59bc3ad07f9ac457_aB, StringComparison.Ordinal) ? global::App.Commands.Localizer.Translate(Messages._l16031_a323dd7b8fab8676a_aB) : global::App.Commands.Localizer.Translate(Messages._l16032_a4e862f8005ca0241_aB));
                    var ap = GroupByKind(am);
                    var aq = new global::Core.DataBag();
                    aq[Messages._l16018_a5e923b66f6af6de4_aB] = Messages._l16034_ab103f031e0fce1cb_aB;
                    aq[Messages._l16019_a175e66acf0b3da25_aB] = false;
                    // The day count is written with the invariant culture, so digits do not depend
                    // on the user's locale.
                    string ar = global::App.Commands.Localizer.Format(Messages._l6044_a5291823f1b30c134_aB, new object[] { ao, an.ToString((IFormatProvider)CultureInfo.InvariantCulture) });
                    string @as = global::App.Commands.Localizer.Translate(Messages._l16047_a1bdd3fe0d7de5404_aB);
                    // Exactly one day swaps both the sentence and the closing text for their
                    // single-day forms; 0 cannot occur here because only counts above zero were
                    // queued.
                    if (an == 1)
                    {
                        ar = global::App.Commands.Localizer.Format(Messages._l6048_a1e71203ef21ebc34_aB, new object[] { ao });
                        @as = global::App.Commands.Localizer.Translate(Messages._l16050_a981284bf70a9086c_aB);
                    }
                    // With no kinds, at stays Protected and au stays empty, so ax is a fixed text.
                    // With one kind, its names are joined and the separator is also appended once
                    // at the end. Example: names A and B give A, separator, B, separator, then the
                    // label.
                    if (ap.Count <= 1)
                    {
                        global::Access.RestrictionReason at = global::Access.RestrictionReason.Protected;
                        string[] au = new string[0];
                        {
                            foreach (KeyValuePair<global::Access.RestrictionReason, List<string>> aw in ap)
                            {
                                {
                                    var av = aw;
                                    at = av.Key;
                                    au = av.Value.ToArray();
                                }
                            }
                        }
                        string ax;
                        ax = au.Length == 0 ? Messages._l4297_a0b825d3b8c02f451_aB : string.Join(Messages._l334_a11bc68a97468bc9a_aB, au) + Messages._l334_a11bc68a97468bc9a_aB;
                        aq[Messages._l16020_a0f8929b459d3b3bb_aB] = ar + Messages._l428_a1601965e2f8651a8_aB + ax + GetKindLabel(at, an > 1) + Messages._l2547_ac837ee25ad1b4280_aB + @as;
                    }
                    else
                    {
                        var ay = new List<string>();
                        {
                            // With two or more kinds, each kind gives its joined names and its
                            // label, whose form depends on whether that kind holds more than one
                            // name. The pieces are then joined into the outer formatted message.
                            foreach (KeyValuePair<global::Access.RestrictionReason, List<string>> az in ap)
                            {
                                ay.Add(string.Join(Messages._l334_a11bc68a97468bc9a_aB, az.Value.ToArray()) + Messages._l428_a1601965e2f8651a8_aB + GetKindLabel(az.Key, az.Value.Count > 1) + Messages._l2547_ac837ee25ad1b4280_aB);
                            }
                        }
                        aq[Messages._l16020_a0f8929b459d3b3bb_aB] = global::App.Commands.Localizer.Format(Messages._l6066_a80b93e6af78ba41d_aB, new object[] { ar, string.Join(Messages._l15635_a37a1b17d9caa40bd_aB, ay.ToArray()) });
                    }
                    ab.Add(aq);
                }
            }
            return ab;
        }

        /// <summary>
        /// Wraps the error list in a bag under one key and returns, without throwing, a
        /// ServiceException with a fixed code, the message aa and status 200. The caller throws it.
        /// </summary>
        private static global::Core.ServiceException CreateValidationException(string aa, IReadOnlyList<AccountValidator.ValidationError> ab)
        {
            var ac = new global::Core.DataBag();
            ac[Messages._l16071_aeb380a39b85a28e_aB] = new List<object>((IEnumerable<object>)ab);
            return new global::Core.ServiceException(Messages._l16072_abc3fdc374f8df72d_aB, aa, 200, ac);
        }

        /// <summary>
        /// The order of steps matters. Pending changes are checked first, then the required section
        /// is validated, and any error stops the import before anything changes. Entries are built
        /// from the sections resolved for the new settings before SetPlan stores them. The cached
        /// page number is then cleared so that ResolveCachedCount recomputes it. A random key is
        /// created only when the session has none and Bind reports Absent, and the reply's third
        /// value says whether that happened.
        /// </summary>
        public static object ImportItems(global::Core.DataBag aa, ParticipantSession ab)
        {
            SyncHelpers.CheckNoPendingChanges(ab, false);
            global::Core.DataBag ai;
            ai = SyncHelpers.GetRequiredSection(aa, Messages._l16004_a5aed4a7bee56ce5e_aB);
            IReadOnlyList<AccountValidator.ValidationError> ac;
            ac = AccountValidator.ValidateEntry(ai, ab.Context, ab.GetProviders().Target());
            if (ac.Count > 0)
            {
                throw CreateValidationException(global::App.Commands.Localizer.Translate(Messages._l16074_a99e60b21e65de3e5_aB), ac);
            }
            global::Models.RootSettings ad;
            // Copy() gives the settings object that is both stored by SetPlan and passed to Bind
            // and GetSections.
            ad = global::Models.RootSettings.Read(global::Core.FieldReader.FromValues(ai)).Copy();
            global::Models.Document ae;
            ae = SyncHelpers.RequireCurrentPeriod(ab);
            List<object> af;
            af = BuildEntries(ab.GetProviders().Resolver().GetSections(ae, ad));
            SyncHelpers.SetPlan(ab, ad);
            ab.GetCriteria().SetPageNumber(null);
            bool ag;
            ag = false;
            // The && short-circuits, so Bind runs only when the session has no keystore.
            if (ab.Keystore == null && SyncHelpers.RequireSession(ab).Bind(ad, null) == global::Access.ProvisionStatus.Absent)
            {
                SyncHelpers.ApplyRecord(ab, global::App.Commands.SigningKey.FromRandom(ab.GetNotifier()));
                ag = true;
            }
            var ak = new global::Core.DataBag();
            ak[Messages._l16076_a0107ba4cb47660e7_aB] = true;
            ak[Messages._l16077_a1da8a32a4ae160dd_aB] = af;
            ak[Messages._l16078_af65f59c82102490d_aB] = ag;
            return ak;
        }

        /// <summary>
        /// Serializes the current plan into a ConfigurationFile with format value 1 and returns it
        /// with a file name built around the current date. The key itself is embedded only when the
        /// flag asks for it, and asking without a keystore throws. The keystore's fingerprint is
        /// passed whenever a keystore exists, even when the key is left out. ActivateKey reads its
        /// text from the same reply key and checks for the same marker value passed first here.
        /// </summary>
        public static object CreateShareLink(global::Core.DataBag aa, ParticipantSession ab)
        {
            global::Models.RootSettings ac;
            ac = SyncHelpers.RequireCurrentPlan(ab);
            var ad = SyncHelpers.GetRequiredBool(aa, Messages._l16079_ab40c03ab7b0d9b2a_aB);
            if (ad && ab.Keystore == null) throw SyncHelpers.CreateException(Messages._l6081_a3d02a6186cd11e18_aB, Labels.Heading(), 200, null);
            var ag = new global::Core.DataBag();
            ag[Messages._l16082_af56a50321a79e4e6_aB] = Messages._l16083_a82ea9999758ed7fe_aB + ab.GetClock().CurrentDate() + Messages._l7052_a00f26ddcbffb719c_aB;
            global::Models.ConfigurationFile ae;
            ae = new global::Models.ConfigurationFile(Messages._l16094_ac6fae3c33409f737_aB, 1, ab.GetClock().CurrentTime(), ac.Metadata.Name, ac, ad ? ab.Keystore : null, ab.Keystore?.ComputeDefaultFingerprint());
            ag[Messages._l16105_a5fb9c276adc434ba_aB] = global::Core.Json.Serialize(ae, false);
            return ag;
        }

        /// <summary>
        /// Parses a shared file and installs its key. Unreadable JSON, a non-object, or a wrong
        /// marker fail at once with one error. Otherwise the remaining checks all run before
        /// anything is thrown, so the caller gets every error together: version must be 1, the
        /// section must exist, an embedded key must decode to 32 bytes, and a stated fingerprint
        /// must equal the key's. Without a key the file is accepted but nothing is applied, and the
        /// reply carries a warning bag.
        /// </summary>
        public static object ActivateKey(global::Core.DataBag aa, ParticipantSession ab)
        {
            SyncHelpers.CheckNoPendingChanges(ab, true);
            string ac;
            ac = SyncHelpers.GetRequiredString(aa, Messages._l16105_a5fb9c276adc434ba_aB);
            bool ad;
            ad = SyncHelpers.GetBoolOrDefault(aa, Messages._l16107_a96bac1274aa7d824_aB, false);
            global::Core.DataBag ae;
            ae = null;
            try
            {
                // A ServiceException from the parser and a result that is not a DataBag both leave
                // ae null and end in the same error below.
                ae = global::Core.Json.DeserializeAny(ac) as global::Core.DataBag;
            }
            catch (global::Core.ServiceException)
            {
                ae = null;
            }
            if (ae == null || !string.Equals(ae.GetString(Messages._l15998_a8ab14c67ae52d9d_aB), Messages._l16094_ac6fae3c33409f737_aB, StringComparison.Ordinal))
            {
                throw CreateValidationException(global::App.Commands.Localizer.Translate(Messages._l16109_ad1b3ae1f48f6528b_aB), new[] { new AccountValidator.ValidationError(Messages._l15998_a8ab14c67ae52d9d_aB, global::App.Commands.Localizer.Translate(Messages._l16110_a02445cb8ddcf6ba0_aB)) });
            }
            var af = new List<AccountValidator.ValidationError>();
            // A missing version reads as 0 and is reported like any other value but 1.
            if (ae.GetInt(Messages._l16111_a5c7d29bfac384623_aB, 0) != 1)
            {
                af.Add(new AccountValidator.ValidationError(Messages._l16111_a5c7d29bfac384623_aB, global::App.Commands.Localizer.Translate(Messages._l16112_a559620b2c464aff5_aB)));
            }
            global::Core.DataBag ag;
            ag = ae.GetBag(Messages._l16004_a5aed4a7bee56ce5e_aB);
            if (ag == null)
            {
                af.Add(new AccountValidator.ValidationError(Messages._l16004_a5aed4a7bee56ce5e_aB, global::App.Commands.Localizer.Translate(Messages._l16114_ae3da94cfced11388_aB)));
            }
            global::App.Commands.SigningKey ah;
            ah = null;
            // The key check runs only when the field is present; a file without it passes
            // validation and takes the no-key branch.
            if (ae.Get(Messages._l16115_a02f4d72b4bed9f29_aB, null) != null)
            {
                try
                {
                    ah = global::App.Commands.SigningKey.FromBase64(ae.GetString(Messages._l16115_a02f4d72b4bed9f29_aB));
                }
                catch (global::Core.ServiceException)
                {
                    ah = null;
                }
                // The length is measured by round-tripping through Base64; 32 bytes encode to 44
                // characters. A key of any other length is disposed and treated as invalid.
                if (ah != null && Convert.FromBase64String(ah.ToBase64()).Length != 32)
                {
                    ah.Dispose();
                    ah = null;
                }
                if (ah == null)
                {
                    af.Add(new AccountValidator.ValidationError(Messages._l16115_a02f4d72b4bed9f29_aB, global::App.Commands.Localizer.Translate(Messages._l16117_a517f7d032b52e16b_aB)));
                }
            }
            string ai;
            ai = null;
            if (ah != null)
            {
                ai = ah.ComputeDefaultFingerprint();
                var al = ae.GetString(Messages._l16118_a8336f40baa659a1a_aB);
                if (al != null && !string.Equals(al, ai, StringComparison.Ordinal))
                {
                    af.Add(new AccountValidator.ValidationError(Messages._l16118_a8336f40baa659a1a_aB, global::App.Commands.Localizer.Translate(Messages._l16120_a8f0ed08bf541b813_aB)));
                }
            }
            if (af.Count > 0)
            {
                // The key is disposed before throwing because it will not be applied.
                ah?.Dispose();
                throw CreateValidationException(global::App.Commands.Localizer.Translate(Messages._l16109_ad1b3ae1f48f6528b_aB), af);
            }
            bool aj;
            aj = false;
            List<object> ak;
            ak = new List<object>();
            if (ah != null)
            {
                global::Models.RootSettings am;
                try
                {
                    // ag cannot be null here: a missing section added an error and threw above.
                    am = global::Models.RootSettings.Read(global::Core.FieldReader.FromValues(ag));
                }
                catch (global::Core.ServiceException ap)
                {
                    ah.Dispose();
                    throw CreateValidationException(global::App.Commands.Localizer.Translate(Messages._l16109_ad1b3ae1f48f6528b_aB), new[] { new AccountValidator.ValidationError(Messages._l16004_a5aed4a7bee56ce5e_aB, ap.Message) });
                }
                global::App.Accounts.Credential an;
                an = SyncHelpers.RequireSession(ab).Read(am);
                // A stored credential whose Name differs from the new key's fingerprint stops
                // activation. Activation goes ahead when no credential exists.
                if (an != null && !string.Equals(an.Name(), ai, StringComparison.Ordinal))
                {
                    ah.Dispose();
                    throw SyncHelpers.CreateException(Messages._l7051_a665c8bfb175dd95e_aB, global::App.Commands.Localizer.Translate(Messages._l16121_a239e34039311dba8_aB), 200, null);
                }
                global::App.Commands.SigningKey ao;
                ao = ab.Keystore;
                // Replacing a different existing key needs the second flag from the request, which
                // defaults to false. With it set, a backup is made before the new key is applied.
                if (ao != null && !ao.KeyEquals(ah))
                {
                    if (!ad)
                    {
                        ah.Dispose();
                        throw SyncHelpers.CreateException(Messages._l16122_ade22ae137e4a1389_aB, global::App.Commands.Localizer.Translate(Messages._l16124_aff2160c3bb07501c_aB), 200, null);
                    }
                    SyncHelpers.CreateBackupPath(ab);
                }
                // When the existing key equals the new one, the session keeps its own object and
                // the duplicate is disposed.
                if (ao == null || !ao.KeyEquals(ah))
                {
                    SyncHelpers.ApplyRecord(ab, ah);
                }
                else
                {
                    ah.Dispose();
                }
                // A successful activation leaves the session marked not connected.
                ab.SetConnected(false);
                aj = true;
            }
            else
            {
                global::Core.DataBag aq;
                aq = new global::Core.DataBag();
                aq[Messages._l16018_a5e923b66f6af6de4_aB] = Messages._l16127_a402a1fcb8a21fa09_aB;
                aq[Messages._l16020_a0f8929b459d3b3bb_aB] = global::App.Commands.Localizer.Translate(Messages._l16130_a0db94622763b62ad_aB);
                ak.Add(aq);
            }
            var au = new global::Core.DataBag();
            au[Messages._l16004_a5aed4a7bee56ce5e_aB] = ag;
            au[Messages._l16131_a7c8b2024b8e81b64_aB] = aj;
            au[Messages._l16132_a97d302e221c35cb3_aB] = ak;
            return au;
        }

        /// <summary>
        /// Replaces the secret by a new random key once the phrase the screen asks for is typed
        /// (refused read-only, as the screen refuses it); the old key file is kept aside first, as
        /// ActivateKey does. The directory's state account is handed to the new key, as a run's
        /// lease writes it, and the session is marked connected until a run ends the reassociation.
        /// </summary>
        public static object ReplaceSecret(global::Core.DataBag aa, ParticipantSession ab)
        {
            // Both checks run before the phrase is read, so a running or pending session is
            // refused whatever was typed.
            SyncHelpers.CheckNotRunning(ab);
            SyncHelpers.CheckNoPendingChanges(ab, true);
            if (!global::Annotations.TextNormalizer.Matches(SyncHelpers.GetRequiredString(aa, Messages.ef()), global::Annotations.ExtraStrings.ExtraText11()))
            {
                // A mismatch is reported against the same field the phrase was read from.
                throw global::Core.ServiceException.CreateForField(Messages.ef());
            }
            SyncHelpers.CreateBackupPath(ab);
            global::App.Commands.SigningKey ac = global::App.Commands.SigningKey.FromRandom(ab.GetNotifier());
            global::Core.ISessionAdapter ad = SyncHelpers.RequireSession(ab);
            // The state account is rewritten with the new fingerprint only when the session
            // already holds a record for the certificate.
            if (ad.Read(ab.Certificate) != null)
            {
                ad.Write(ab.Certificate, ac.ComputeDefaultFingerprint(), null, false, false);
            }
            SyncHelpers.ApplyRecord(ab, ac);
            ab.SetConnected(true);
            // Clearing the cached page number makes the next ResolveCachedCount run the session
            // again with the new key.
            ab.GetCriteria().SetPageNumber(null);
            return new global::Core.DataBag();
        }
    }

    public static class FileCleaner
    {
        /// <summary>
        /// Runs only on an AllUsers host and otherwise throws with status 404. It deletes profile
        /// directories that lie under the base directory, clears report subdirectories and
        /// pattern-matched report files, removes three paths if they exist as files, and deletes
        /// pattern-matched files in the base directory. It then optionally copies one file over
        /// another and resets the session's certificate, signer, connection, submissions, file
        /// records, criteria and token.
        /// </summary>
        public static object Purge(global::Core.DataBag aa, ParticipantSession ab)
        {
            if (ab.GetHost() != global::Access.InstallMode.AllUsers)
            {
                throw SyncHelpers.CreateException(Messages._l6222_a1d657eaef2d343f5_aB, global::App.Commands.Localizer.Translate(Messages._l16133_a2b0ca301048edbd5_aB), 404, null);
            }
            SyncHelpers.CheckNoPendingChanges(ab, true);
            var ac = ab.GetProfile();
            string ad;
            ad = Path.GetFullPath(ac.BaseDirectory);
            string ar;
            ar = ad.TrimEnd(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
            string ae;
            char ai;
            ai = Path.DirectorySeparatorChar;
            // The prefix is the full base path with exactly one trailing separator. Example: a
            // base of C:\data\ gives C:\data\, so C:\data2\x does not match and the base itself is
            // never deleted by the prefix test.
            ae = ar + ai;
            {
                string av;
                foreach (string au in new[] { ac.PrimaryFile, ac.ConfigDirectory, Path.Combine(ad, Messages._l16134_a2010fd1029b14360_aB) })
                {
                    {
                        av = au;
                        string al;
                        al = Path.GetFullPath(av);
                        // The test is ordinal, so a case difference in the path makes it fail and
                        // the directory is kept.
                        if (al.StartsWith(ae, StringComparison.Ordinal) && ab.GetStore().DirectoryExists(al))
                        {
                            ab.GetStore().DeleteDirectory(al);
                        }
                    }
                }
            }
            string af;
            af = Path.GetFullPath(ac.ReportsDirectory);
            // Only the reports directory's contents are removed; the directory itself stays.
            if (af.StartsWith(ae, StringComparison.Ordinal) && ab.GetStore().DirectoryExists(af))
            {
                foreach (string an in ab.GetStore().GetDirectories(af))
                {
                    ab.GetStore().DeleteDirectory(an);
                }
                foreach (string ao in ab.GetStore().GetFiles(af, Messages._l16137_a9cfe0c285cd5086b_aB))
                {
                    ab.GetStore().DeleteFile(ao);
                }
            }
            {
                string ap;
                // These three paths get no prefix test and are tested with FileExists and removed
                // with DeleteFile.
                foreach (string aw in new[] { ac.LogFile, ac.CacheDirectory, ac.TempDirectory })
                {
                    {
                        ap = aw;
                        if (ab.GetStore().FileExists(ap))
                        {
                            ab.GetStore().DeleteFile(ap);
                        }
                    }
                }
            }
            if (ab.GetStore().DirectoryExists(ad))
            {
                foreach (string aq in ab.GetStore().GetFiles(ad, Messages._l16138_a9279bac31f718a51_aB))
                {
                    ab.GetStore().DeleteFile(aq);
                }
            }
            string ag;
            ag = ab.Language;
            string ah;
            ah = ab.Title;
            // The copy runs only when both paths are set and the source exists. The whole source
            // file is read into memory before being written to the target, and the callback runs
            // only after a copy.
            if (!string.IsNullOrEmpty(ag) && !string.IsNullOrEmpty(ah) && ab.GetStore().FileExists(ag))
            {
                ab.GetStore().WriteStream(ah, new MemoryStream(ab.GetStore().ReadAllBytes(ag)));
                ab.Callback?.Invoke();
            }
            // Session state is reset after the disk work, so an exception while deleting leaves
            // the session unchanged.
            ab.Certificate = null;
            ab.ReplaceSigner(null);
            ab.SetConnected(false);
            ab.GetSubmissions().Clear();
            ab.GetFileRecords().Clear();
            ab.GetCriteria().Reset();
            ab.Token = null;
            var at = new global::Core.DataBag();
            at[Messages._l16139_a1d7f017e767b15e0_aB] = true;
            return at;
        }
    }

    public static class MetricsReporter
    {
        /// <summary>
        /// Builds a warning bag from its three arguments; GetStatus uses it for every warning it
        /// adds.
        /// </summary>
        private static global::Core.DataBag CreateWarning(string aa, string ab, string ac)
        {
            var ad = new global::Core.DataBag();
            ad[Messages._l16018_a5e923b66f6af6de4_aB] = aa;
            ad[Messages._l16141_aadf5de5f2cf0c84e_aB] = ab;
            ad[Messages._l16020_a0f8929b459d3b3bb_aB] = ac;
            return ad;
        }

        /// <summary>
        /// Returns the cached page number when one is set. With no certificate it returns 0 without
        /// caching. Otherwise the session executes the certificate with the keystore, the active
        /// entries are counted, and the count is cached. A ServiceException carrying the one
        /// passing error code is rethrown. Any other is logged with its code and gives 0 uncached,
        /// so the next call tries again.
        /// </summary>
        public static int ResolveCachedCount(ParticipantSession aa)
        {
            if (aa.GetCriteria().GetPageNumber().HasValue) return aa.GetCriteria().GetPageNumber().Value;
            if (aa.Certificate == null) return 0;
            global::Models.Dossier ab;
            try
            {
                // A missing keystore throws from inside the argument list, within the try, so the
                // catch below handles it like any other ServiceException.
                ab = SyncHelpers.RequireSession(aa).Execute(aa.Certificate, aa.Keystore ?? throw new global::Core.ServiceException(Messages._l6081_a3d02a6186cd11e18_aB, Labels.Heading(), 200, null));
            }
            catch (global::Core.ServiceException ae)
            {
                if (string.Equals(ae.ErrorCode(), Messages._p16941_a794ab496aa43ba92_aB, StringComparison.Ordinal)) throw;
                aa.GetPolicy().WriteEntry(Messages._l16142_a19491cfb5480a0e9_aB + ae.ErrorCode() + Messages._l2547_ac837ee25ad1b4280_aB, ae);
                return 0;
            }
            int ac;
            ac = SyncHelpers.CountActive(ab);
            aa.GetCriteria().SetPageNumber(ac);
            return ac;
        }

        /// <summary>
        /// Lists the journal files in the config directory whose names match SeparatorRegex and
        /// whose second group sorts before a cutoff of now minus ab months. A missing directory
        /// gives an empty list. The comparison is ordinal on text, so it follows date order only as
        /// far as both texts share DateTimeFormatting.Format's layout. Example: ab = 6 sets the
        /// cutoff six months back, and ab = 0 sets it at the current time.
        /// </summary>
        public static List<string> FindOldFiles(ParticipantSession aa, int ab)
        {
            var ac = new List<string>();
            string ad;
            ad = aa.GetProfile().ConfigDirectory;
            if (!aa.GetStore().DirectoryExists(ad)) return ac;
            string ae;
            // AddMonths clamps the day to the target month's length, so 31 March minus one month
            // gives the last day of February.
            ae = global::Core.DateTimeFormatting.Format(aa.GetClock().CurrentTime().AddMonths(-ab), false);
            {
                string ah;
                foreach (string ag in aa.GetStore().GetFiles(ad, Messages._l16144_ad5680907cfebde5c_aB))
                {
                    {
                        ah = ag;
                        Match ai = SyncHelpers.SeparatorRegex.Match(Path.GetFileName(ah));
                        if (ai.Success && string.CompareOrdinal(ai.Groups[2].Value, ae) < 0)
                        {
                            ac.Add(ah);
                        }
                    }
                }
            }
            return ac;
        }

        /// <summary>
        /// Assembles the status reply: session and document fields, the cached count, the first
        /// pause reason, the writer's summary if any, schedule items over a limit, the old journal
        /// count, the recent pause records and a list of warnings. ResolveCachedCount may execute
        /// the session when nothing is cached, and FindOldFiles scans the config directory. Both
        /// can make this call slower than its field copies suggest.
        /// </summary>
        public static object GetStatus(global::Core.DataBag aa, ParticipantSession ab)
        {
            var ac = SyncHelpers.RequireCurrentPeriod(ab);
            var ad = ab.Certificate;
            var ae = SyncHelpers.ComputeStatus(ab);
            var af = ab.GetEnvironment();
            var ag = new global::Core.DataBag();
            ag[Messages._l16111_a5c7d29bfac384623_aB] = ab.GetDisplayName();
            ag[Messages._l16147_a30054e483e71fa73_aB] = global::Access.EnumLabels.GetLabel(ab.GetHost());
            ag[Messages._l16148_a6759684fcb1ecfb5_aB] = ab.IsOpen();
            ag[Messages._l16149_a66c40d82b7f7d115_aB] = ac.Owner().Name;
            ag[Messages._l16150_a118998d7090880d1_aB] = ac.Owner().Email;
            ag[Messages._l16151_aed9bc21f00aae9f1_aB] = ac.Title;
            ag[Messages._l16152_a885e0a6bece0261e_aB] = ac.Contact().Email;
            ag[Messages._l16153_a9b96e7e5209327e1_aB] = ac.Contact().IsExpired;
            ag[Messages._l16154_a5ed80e97b25f5d5a_aB] = ac.Reference();
            ag[Messages._l16155_ad667abf2db25a451_aB] = ad != null;
            ag[Messages._l16115_a02f4d72b4bed9f29_aB] = global::Access.EnumLabels.GetLabel(ae);
            ag[Messages._l16157_af2428a87551a2008_aB] = ResolveCachedCount(ab);
            // The same page of up to 10 records feeds the first-reason field here and the pause
            // list below.
            var ah = ab.GetProviders().Writer().GetPage(10);
            ag[Messages._l16158_a5493b36fd6ea46ff_aB] = ah.Count > 0 ? ah[0].GetReasonKind().ToString() : null;
            ag[Messages._l16159_a8c91270508f64a6b_aB] = ac.IsDraft();
            var ai = ab.GetProviders().Writer().GetSummary();
            global::Core.DataBag aj = null;
            if (ai != null)
            {
                aj = new global::Core.DataBag();
                aj[Messages._l16160_a457b0ee57528bb2b_aB] = ai.GetLabel();
                aj[Messages._l16161_a93665b657cef203b_aB] = ai.GetSequence();
                aj[Messages._l16162_a520b6e745b17f49e_aB] = ai.GetLevel();
                aj[Messages._l16163_a6aa0607bd5ad18e1_aB] = global::Core.DateTimeFormatting.Format(ai.GetTimestamp(), true);
                aj[Messages._l16164_ad6283d4784edd4fd_aB] = ai.GetIsFinal();
                aj[Messages._l16165_a953a9368ef5aa923_aB] = ai.Reason;
            }
            ag[Messages._l16166_a671c262a3d12badb_aB] = aj;
            int ak;
            // Without a certificate the limit threshold is 7; schedule items whose Limit exceeds
            // it are counted, and the earliest date text among them is kept.
            ak = ad?.MaxParallel ?? 7;
            int al; string am;
            al = 0; am = null;
            {
                global::Reporting2.ReportSection ar;
                foreach (global::Reporting2.ReportSection aq in ab.GetProviders().Reporter().GetScheduleItems())
                {
                    {
                        ar = aq;
                        if (ar.Limit() > ak)
                        {
                            al++;
                            string at;
                            at = ar.Date().ToString();
                            // Earliest is decided by ordinal comparison of the dates' ToString
                            // texts, not by comparing dates.
                            if (am == null || string.CompareOrdinal(at, am) < 0) am = at;
                        }
                    }
                }
            }
            global::Core.DataBag an;
            // The sub-bag is null when no item is over the threshold, rather than a bag holding 0.
            an = al > 0 ? new global::Core.DataBag() : null;
            if (an != null)
            {
                an[Messages._l16167_ae166c1f1806baaa2_aB] = al;
                an[Messages._l16168_ab64bcf4cd9401eac_aB] = am;
            }
            ag[Messages._l16169_aaa58b503b679a0bc_aB] = an;
            // Without a certificate, journals older than 12 months count as old.
            ag[Messages._l16170_a7ca76a3d1e426c11_aB] = FindOldFiles(ab, ad?.BatchSize ?? 12).Count;
            List<object> ao;
            ao = new List<object>();
            {
                global::Reporting2.PauseRecord aw;
                foreach (global::Reporting2.PauseRecord av in ah)
                {
                    {
                        aw = av;
                        var ax = new global::Core.DataBag();
                        ax[Messages._l16160_a457b0ee57528bb2b_aB] = aw.GetReasonText();
                        ax[Messages._l16171_aa2c17d767bf55c4b_aB] = aw.GetReasonKind().ToString();
                        ax[Messages._l16172_aa6280f501e9f370d_aB] = aw.GetCount();
                        ao.Add(ax);
                    }
                }
            }
            ag[Messages._l16173_ac30a35acaf6e8011_aB] = ao;
            var ap = new List<object>();
            var bk = ab.GetHost() == global::Access.InstallMode.AllUsers;
            if (!ac.Contact().IsVerified || af.Hidden()) ap.Add(CreateWarning(Messages._l16174_ab8ae07e3d3a4660b_aB, Messages._l16175_a458d77d65aec4cbc_aB, global::App.Commands.Localizer.Translate(Messages._l16176_a232efe367f1fcff2_aB)));
            if (af.Locked()) ap.Add(CreateWarning(Messages._l16177_a56bad29612af4d75_aB, Messages._l16178_acb57b6db8e3a2e38_aB, global::App.Commands.Localizer.Translate(Messages._l16179_a1af996934d0f9359_aB)));
            // == true keeps a null flag from adding the warning.
            if (af.OptionalFlag() == true) ap.Add(CreateWarning(Messages._l16180_a235010c1e9d21117_aB, Messages._l16178_acb57b6db8e3a2e38_aB, global::App.Commands.Localizer.Translate(Messages._l16181_a7ec390d54107703a_aB)));
            // The checks in this block run only when the host is not AllUsers.
            if (!bk)
            {
                if (ac.Contact().IsExpired) ap.Add(CreateWarning(Messages._l16182_a12328c02101b0527_aB, Messages._l16175_a458d77d65aec4cbc_aB, global::App.Commands.Localizer.Translate(Messages._l16183_afcc69cc4b5182225_aB)));
                if (!ac.IsDraft()) ap.Add(CreateWarning(Messages._l16184_a4a90a88a4ee1f46e_aB, Messages._l16178_acb57b6db8e3a2e38_aB, global::App.Commands.Localizer.Translate(Messages._l16185_a26d351ae9f059f9b_aB)));
                // Same condition as BuildSummary's third flag: a layout that is not tall, or any
                // unlocked entry. A null layout starts false here, where BuildSummary returns
                // null. The loop stops at the first unlocked entry.
                var ay = ac.Layout != null && !ac.Layout.IsTall;
                {
                    global::Models.DocumentHeader aA;
                    foreach (global::Models.DocumentHeader az in ac.Entries())
                    {
                        {
                            aA = az;
                            if (!aA.IsLocked)
                            {
                                ay = true;
                                break;
                            }
                        }
                    }
                }
                if (ay) ap.Add(CreateWarning(Messages._l16186_acad44e8a06ddbb7b_aB, Messages._l16175_a458d77d65aec4cbc_aB, global::App.Commands.Localizer.Translate(Messages._l16187_a2a05c2967fefda1b_aB)));
                if (ac.IsArchived()) ap.Add(CreateWarning(Messages._l16188_a91500ce03e7188fd_aB, Messages._l16178_acb57b6db8e3a2e38_aB, global::App.Commands.Localizer.Translate(Messages._l16189_a55a800bbcffcc3cf_aB)));
                // Example: revisions 0 and 11 warn, while 1 to 10 do not.
                if (ac.Revision() == 0 || ac.Revision() > 10) ap.Add(CreateWarning(Messages._l16190_a67ada1bb870c2626_aB, Messages._l16178_acb57b6db8e3a2e38_aB, global::App.Commands.Localizer.Translate(Messages._l16191_a10f0f467f4807ad2_aB)));
            }
            if (ae == global::Access.ProvisionStatus.Foreign) ap.Add(CreateWarning(Messages._l16192_a667cc6b057486f11_aB, Messages._l16178_acb57b6db8e3a2e38_aB, global::App.Commands.Localizer.Translate(Messages._l16193_a3ab13bf5d6f47d71_aB)));
            ag[Messages._l16132_a97d302e221c35cb3_aB] = ap;
            ag[Messages._l16194_aa11bf03c199a872a_aB] = ab.GetLogger();
            // A new list is built from DefaultFields on each call, so callers never receive the
            // shared array.
            ag[Messages._l16195_aa5250baacd049cc4_aB] = new List<object>((IEnumerable<object>)DefaultFields);
            return ag;
        }
        /// <summary>
        /// A static array shared by all calls; GetStatus copies it into each reply.
        /// </summary>
        public static readonly string[] DefaultFields = new string[] { Messages._l16201_aDefaultField1_aB, Messages._l16202_aDefaultField2_aB };

    }

    /// <summary>
    /// The runs' journals, the files MetricsReporter.FindOldFiles counts for the home screen: list,
    /// folder and purge.
    /// </summary>
    public static class JournalHandlers
    {
        /// <summary>
        /// Lists the journal files with the same pattern and regex that FindOldFiles uses, so the
        /// date shown is the text that FindOldFiles compares. A name the regex does not match gets
        /// a null date. A missing directory gives an empty list, and the directory path is returned
        /// either way.
        /// </summary>
        public static object ListJournals(global::Core.DataBag aa, ParticipantSession ab)
        {
            string dossier = ab.GetProfile().ConfigDirectory;
            var journaux = new List<object>();
            if (ab.GetStore().DirectoryExists(dossier))
            {
                foreach (string chemin in ab.GetStore().GetFiles(dossier, Messages._l16144_ad5680907cfebde5c_aB))
                {
                    Match date = SyncHelpers.SeparatorRegex.Match(Path.GetFileName(chemin));
                    var journal = new global::Core.DataBag();
                    journal[Messages.FileKey()] = Path.GetFileName(chemin);
                    journal[Messages.DateKey()] = date.Success ? date.Groups[2].Value : null;
                    // The size is found by reading the whole file into memory.
                    journal[Messages.SizeKey()] = (long)ab.GetStore().ReadAllBytes(chemin).Length;
                    journaux.Add(journal);
                }
            }
            var resultat = new global::Core.DataBag();
            resultat[Messages.jz()] = dossier;
            resultat[Messages.jZ()] = journaux;
            return resultat;
        }

        /// <summary>
        /// Opens the journals' folder with the system's shell: not opened when the folder does not
        /// exist or the shell cannot open it. The folder is given back either way.
        /// </summary>
        public static object OpenFolder(global::Core.DataBag aa, ParticipantSession ab)
        {
            string dossier = ab.GetProfile().ConfigDirectory;
            bool ouvert = false;
            if (ab.GetStore().DirectoryExists(dossier))
            {
                try
                {
                    // Start can return null when no new process is created, hence the conditional
                    // Dispose. Only Win32Exception is caught, and any other exception reaches the
                    // caller.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dossier) { UseShellExecute = true })?.Dispose();
                    ouvert = true;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                }
            }
            var resultat = new global::Core.DataBag();
            resultat[Messages.Gx()] = dossier;
            resultat[Messages.KA()] = ouvert;
            return resultat;
        }

        /// <summary>Deletes the journals older than the months given.</summary>
        public static object Purge(global::Core.DataBag aa, ParticipantSession ab)
        {
            // The required integer is the month count passed to FindOldFiles. The reply reports
            // how many files were found, each of which is then deleted in turn.
            List<string> anciens = MetricsReporter.FindOldFiles(ab, SyncHelpers.GetRequiredInt(aa, Messages.Ka()));
            foreach (string chemin in anciens)
            {
                ab.GetStore().DeleteFile(chemin);
            }
            var resultat = new global::Core.DataBag();
            resultat[Messages.jI()] = anciens.Count;
            return resultat;
        }
    }

    public static class ItemHandlers
    {
        /// <summary>
        /// The screens' notice that a lot's fiches were printed. Nothing in the engine keeps a
        /// printed state: the notice is taken and answered.
        /// </summary>
        public static object NotePrinted(global::Core.DataBag aa, ParticipantSession ab)
        {
            // The value is only required to be present; it is read and discarded.
            SyncHelpers.GetRequiredString(aa, global::ComptesAD.Interface.Termes.cle.Titre);
            return new global::Core.DataBag();
        }

        /// <summary>
        /// The lot name must be non-empty and match SuffixRegex before it is combined with the
        /// reports directory, and the combined directory must exist. Both failures raise the same
        /// exception. The directory path is returned.
        /// </summary>
        public static string ResolvePath(ParticipantSession aa, string lot)
        {
            if (string.IsNullOrEmpty(lot) || !SyncHelpers.SuffixRegex.IsMatch(lot)) throw SyncHelpers.CreateException(Messages._l6254_aa3d7edaff680d1d3_aB, Labels.CancelText(), 200, null);
            string ab;
            ab = Path.Combine(aa.GetProfile().ReportsDirectory, lot);
            if (!aa.GetStore().DirectoryExists(ab)) throw SyncHelpers.CreateException(Messages._l6254_aa3d7edaff680d1d3_aB, Labels.CancelText(), 200, null);
            return ab;
        }

        /// <summary>
        /// Returns every schedule item, as it stands, in one list.
        /// </summary>
        public static object ListItems(global::Core.DataBag aa, ParticipantSession ab)
        {
            var ac = new List<object>();
            {
                global::Reporting2.ReportSection ae;
                foreach (global::Reporting2.ReportSection ad in ab.GetProviders().Reporter().GetScheduleItems())
                {
                    {
                        ae = ad;
                        ac.Add(ae);
                    }
                }
            }
            var af = new global::Core.DataBag();
            af[Messages._l16167_ae166c1f1806baaa2_aB] = ac;
            return af;
        }

        /// <summary>
        /// Counts the lot's matching files before and after the reporter's CountByKey and takes the
        /// difference. A non-negative result from CountByKey replaces that difference. Example: 5
        /// files before, CountByKey returning -1 and 3 files after give 2, whereas CountByKey
        /// returning 4 gives 4.
        /// </summary>
        public static object CountItems(global::Core.DataBag aa, ParticipantSession ab)
        {
            string ac;
            ac = SyncHelpers.GetRequiredString(aa, Messages._l16196_a16bba001e24c0d46_aB);
            string ad;
            ad = ResolvePath(ab, ac);
            int ag;
            ag = new List<string>(ab.GetStore().GetFiles(ad, Messages._l16197_a28e24ef60fb49581_aB)).Count;
            int ae;
            ae = ab.GetProviders().Reporter().CountByKey(ad);
            int af;
            af = ag - new List<string>(ab.GetStore().GetFiles(ad, Messages._l16197_a28e24ef60fb49581_aB)).Count;
            if (ae >= 0)
            {
                af = ae;
            }
            var ah = new global::Core.DataBag();
            ah[Messages._l16198_ab09d8db52924f55b_aB] = af;
            return ah;
        }

        /// <summary>
        /// Chooses one lookup by precedence: a lot name first, then an id, then the all flag, and a
        /// request with none of these fails on the lot field. Example: a request with both a lot
        /// and an id counts by the lot and ignores the id. A negative id is rejected before the
        /// lookup runs.
        /// </summary>
        public static object GetItemIndex(global::Core.DataBag aa, ParticipantSession ab)
        {
            string ac;
            ac = SyncHelpers.GetOptionalString(aa, Messages._l16196_a16bba001e24c0d46_aB);
            int? ad;
            ad = SyncHelpers.GetOptionalInt(aa, Messages._l16199_a9e9163a1e6906b74_aB);
            bool ae;
            ae = SyncHelpers.GetBoolOrDefault(aa, Messages._l16200_a9f3ef1801bd2d4bb_aB, false);
            int af;
            if (ac != null)
            {
                af = ab.GetProviders().Reporter().CountByCode(ResolvePath(ab, ac));
            }
            else if (ad != null)
            {
                if (ad < 0) throw global::Core.ServiceException.CreateForField(Messages._l16199_a9e9163a1e6906b74_aB);
                af = ab.GetProviders().Reporter().LookupById(ad.Value);
            }
            else if (ae)
            {
                af = ab.GetProviders().Reporter().CountAll();
            }
            else
            {
                throw global::Core.ServiceException.CreateForField(Messages._l16196_a16bba001e24c0d46_aB);
            }
            var ag = new global::Core.DataBag();
            ag[Messages._l16198_ab09d8db52924f55b_aB] = af;
            return ag;
        }
    }
}
