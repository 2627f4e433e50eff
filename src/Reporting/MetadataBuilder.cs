using System;
using System.Collections.Generic;
using System.Globalization;
using Core;
using Messages = Resources.Messages;

namespace Reporting
{
    public static class MetadataBuilder
    {
        public const string ModuleIdentifier = "766ddcd8-acd0-445e-f3b9-a7f9b6744f2a";
        public const string AssemblyIdentifier = "ec43e873-cce8-4640-b4ab-07ffe4ab5bcd";

        /// <summary>
        /// Names that are equal after normalization always give the same GUID, so names that differ
        /// only in case share one. The method takes 32 hex characters from offset 7 of the hash
        /// text and parses them two at a time into 16 bytes.
        /// </summary>
        public static Guid ComputeGuid(string name)
        {
            string str = Hashes.HashText(Messages.Oc() + NameNormalizer.Normalize(name)).Substring(7, 32);
            byte[] b = new byte[16];
            for (int index = 0; index < 16; ++index)
                b[index] = byte.Parse(str.Substring(2 * index, 2), NumberStyles.HexNumber, (IFormatProvider)CultureInfo.InvariantCulture);
            return new Guid(b);
        }

        private static Binding AddEntry(
          List<Binding> records,
          string kind,
          string path,
          params KeyValuePair<string, object>[] attributs)
        {
            // The record's GUID comes from its path, so adding the same path twice gives two
            // records with the same GUID.
            Binding b = new Binding(MetadataBuilder.ComputeGuid(path), kind, path);
            foreach (KeyValuePair<string, object> keyValuePair in attributs)
                b.Attributes[keyValuePair.Key] = keyValuePair.Value;
            records.Add(b);
            return b;
        }

        private static KeyValuePair<string, object> Pair(string name, object valeur) => new KeyValuePair<string, object>(name, valeur);

        public static string FormatTypeName(Client client) => Messages.OD() + client.GetPrefixedName();

        public static string FormatEnumName(Client client) => Messages.Od() + client.GetPrefixedName();

        /// <summary>
        /// Example: "a.b.c" gives "A". A name with no dot is returned whole, uppercased.
        /// </summary>
        public static string GetRootNamespace(string name) => name.Split('.')[0].ToUpperInvariant();

        public static string GetDisplayName(DataBag node) => node.GetString(Messages.MT()) ?? Messages.OE();

        public static string FormatQualifiedName(Client client, DataBag node) => Messages.Oe() + MetadataBuilder.GetRootNamespace(node.GetString(Messages.nB()) ?? Messages.a()) + Messages.OF() + MetadataBuilder.GetDisplayName(node) + Messages.Of() + client.GetPrefixedName();

        public static string FormatFullName(Client client, DataBag node) => Messages.OG() + MetadataBuilder.FormatQualifiedName(client, node);

        /// <summary>
        /// Prefers the host node named by the root node, matched case-insensitively. Without that
        /// name, it takes the first node whose secondary flag is unset. It falls back to the first
        /// node, and returns null only when there are none.
        /// </summary>
        public static DataBag FindPrimaryEntry(Client client)
        {
            string str = client.GetRootNode().GetString(Messages.Og());
            foreach (DataBag c in client.GetHostNodes())
            {
                string name = c.GetString(Messages.nB()) ?? Messages.a();
                if (str != null ? string.Equals(name, str, StringComparison.OrdinalIgnoreCase) : !c.GetBool(Messages.fS(), false))
                    return c;
            }
            return client.GetHostNodes().Count > 0 ? client.GetHostNodes()[0] : (DataBag)null;
        }

        public static string FormatReference(Client client, DataBag node) => Messages.Oe() + StringEscaper.EscapeDnValue(node.GetString(Messages.dX())) + Messages.OH() + client.GetDisplayName();

        internal static List<Binding> BuildMetadataRecords(Client client)
        {
            List<Binding> records = new List<Binding>();
            string str1 = client.GetPrefixedName();
            MetadataBuilder.AddEntry(records, Messages.iW(), str1);
            string enumName = MetadataBuilder.FormatEnumName(client);
            List<object> objectList = new List<object>();
            foreach (string n in client.GetDefaultNode().GetStrings(Messages.Oh()))
                objectList.Add((object)n);
            Binding d1 = MetadataBuilder.AddEntry(records, Messages.MQ(), enumName, MetadataBuilder.Pair(Messages.OI(), (object)7));
            if (objectList.Count > 0)
                d1.Attributes[Messages.Oi()] = (object)objectList;
            // When the client is locked, the enum record and the type record reference each other.
            if (client.IsLocked())
                d1.Attributes[Messages.OJ()] = (object)new List<object>()
        {
          (object) MetadataBuilder.FormatTypeName(client)
        };
            IReadOnlyList<string> strings = client.GetDefaultNode().GetStrings(Messages.Nv());
            // With no hosts configured, the local machine stands as the only host.
            if (strings.Count == 0)
                strings = (IReadOnlyList<string>)new string[1]
                {
          client.GetMachineName()
                };
            foreach (string p in (IEnumerable<string>)strings)
            {
                // The local machine's entry takes the alternate host name and the display name as
                // its path. Any other host uses its first DNS label uppercased and a namespaced
                // path.
                bool flag = string.Equals(p, client.GetMachineName(), StringComparison.OrdinalIgnoreCase);
                string hostName = flag ? client.GetAltHostName() : p.Split('.')[0].ToUpperInvariant();
                string hostPath = flag ? client.GetDisplayName() : Client.ToNamespacedPath(p);
                MetadataBuilder.AddEntry(records, Messages.MR(), Messages.Oe() + StringEscaper.EscapeDnValue(hostName) + Messages.n() + enumName, MetadataBuilder.Pair(Messages.Oj(), (object)hostPath), MetadataBuilder.Pair(Messages.NV(), (object)p), MetadataBuilder.Pair(Messages.OK(), (object)hostName), MetadataBuilder.Pair(Messages.ml(), (object)3));
            }
            string str3 = string.Concat(Messages.Ok(), str1);
            MetadataBuilder.AddEntry(records, Messages.MS(), str3);
            HashSet<string> stringSet = new HashSet<string>((IEqualityComparer<string>)StringComparer.OrdinalIgnoreCase);
            foreach (DataBag cn in client.GetHostNodes())
            {
                string name = MetadataBuilder.GetDisplayName(cn);
                // Display names are deduplicated case-insensitively, so nodes sharing one produce
                // a single pair of records.
                if (stringSet.Add(name))
                {
                    MetadataBuilder.AddEntry(records, Messages.MT(), string.Concat(Messages.Oe(), StringEscaper.EscapeDnValue(name), Messages.n(), str3));
                    MetadataBuilder.AddEntry(records, Messages.MU(), string.Concat(Messages.OL(), StringEscaper.EscapeDnValue(name), Messages.n(), str3));
                }
            }
            foreach (DataBag node in client.GetHostNodes())
            {
                string nodeName = node.GetString(Messages.nB()) ?? Messages.a();
                bool isSecondary = node.GetBool(Messages.fS(), false);
                // The secondary flag only selects the record kind; both kinds get the same
                // attributes.
                string eq1 = isSecondary ? Messages.Mx() : Messages.MW();
                MetadataBuilder.AddEntry(records, Messages.MV(), MetadataBuilder.FormatQualifiedName(client, node), MetadataBuilder.Pair(Messages.Ol(), (object)nodeName), MetadataBuilder.Pair(Messages.OM(), (object)string.Concat(Messages.Oe(), MetadataBuilder.GetRootNamespace(nodeName), Messages.kP(), client.GetDisplayName())));
                MetadataBuilder.AddEntry(records, eq1, MetadataBuilder.FormatFullName(client, node), MetadataBuilder.Pair(Messages.EW(), (object)1), MetadataBuilder.Pair(Messages.Om(), (object)new List<object>()
        {
          (object) client.GetDisplayName(),
          (object) str1,
          (object) client.GetPrefixedPath()
        }), MetadataBuilder.Pair(Messages.ON(), (object)new List<object>()
        {
          (object) client.GetDisplayName(),
          (object) str1,
          (object) client.GetPrefixedPath()
        }));
            }
            string str4 = string.Concat(Messages.On(), str1);
            MetadataBuilder.AddEntry(records, Messages.MI(), str4);
            MetadataBuilder.AddEntry(records, Messages.MI(), Messages.OO() + str4);
            MetadataBuilder.AddEntry(records, Messages.My(), Messages.Oo() + str4);
            string str5 = string.Concat(Messages.OP(), str4);
            MetadataBuilder.AddEntry(records, Messages.MI(), str5);
            Binding d2 = MetadataBuilder.AddEntry(records, Messages.Mz(), MetadataBuilder.FormatTypeName(client), MetadataBuilder.Pair(Messages.Op(), (object)new Guid(Messages.OQ()).ToByteArray()), MetadataBuilder.Pair(Messages.Oq(), (object)1), MetadataBuilder.Pair(Messages.OR(), (object)4));
            if (client.IsLocked())
                d2.Attributes[Messages.Or()] = (object)new List<object>()
        {
          (object) enumName
        };
            MetadataBuilder.AddEntry(records, Messages.Mz(), Messages.OS() + str5, MetadataBuilder.Pair(Messages.Op(), (object)new Guid(Messages.Os()).ToByteArray()), MetadataBuilder.Pair(Messages.Oq(), (object)1), MetadataBuilder.Pair(Messages.OR(), (object)7));
            string str6 = string.Concat(Messages.OT(), client.GetDisplayName());
            MetadataBuilder.AddEntry(records, Messages.MI(), str6);
            string str7 = string.Concat(Messages.Ot(), str6);
            MetadataBuilder.AddEntry(records, Messages.ma(), str7);
            foreach (DataBag policy in client.GetBackupNodes())
            {
                // Disabled backup nodes produce no record. Missing numbers are written as 0 and
                // missing flags as false.
                if (PasswordPolicy.IsEnabled(policy))
                {
                    List<object> objectList1 = new List<object>();
                    foreach (string s1 in policy.GetStrings(Messages.OU()))
                        objectList1.Add((object)s1);
                    Binding d3 = MetadataBuilder.AddEntry(records, Messages.mb(), MetadataBuilder.FormatReference(client, policy), MetadataBuilder.Pair(Messages.Ou(), (object)policy.GetInt(Messages.OV(), 0)), MetadataBuilder.Pair(Messages.Ov(), (object)policy.GetInt(Messages.OW(), 0)), MetadataBuilder.Pair(Messages.Ow(), (object)policy.GetBool(Messages.OX(), false)), MetadataBuilder.Pair(Messages.Ox(), (object)policy.GetInt(Messages.mL(), 0)));
                    // This attribute is written only when the source has it, while the name list
                    // below is always written, possibly empty.
                    if (policy.Contains(Messages.OY()))
                        d3.Attributes[Messages.Oy()] = (object)policy.GetInt(Messages.OY(), 0);
                    d3.Attributes[Messages.OZ()] = (object)objectList1;
                }
            }
            return records;
        }

        internal static void FillMetadataAttributes(Client client, DataBag target)
        {
            // An existing value is kept here; every other attribute below is overwritten.
            if (!target.Contains(Messages.mn()))
                target[Messages.mn()] = (object)client.GetUserName();
            // Keeps only the first label with its case unchanged, unlike the host names above.
            target[Messages.Oz()] = (object)client.GetMachineName().Split('.')[0];
            target[Messages.oA()] = (object)client.GetSettingsNode().GetInt(Messages.OW(), 0);
            target[Messages.oa()] = (object)(client.GetSettingsNode().GetBool(Messages.OX(), false) ? 1 : 0);
            target[Messages.mL()] = (object)client.GetSettingsNode().GetInt(Messages.mL(), 0);
            target[Messages.oB()] = (object)client.GetSettingsNode().GetInt(Messages.OY(), 0);
            target[Messages.OI()] = (object)7;
            DataBag s = MetadataBuilder.FindPrimaryEntry(client);
            // Without host nodes this attribute is left as it was.
            if (s == null)
                return;
            target[Messages.ob()] = (object)MetadataBuilder.FormatFullName(client, s);
        }
    }
}
