/*
 * Describes a named class through public fields: name, aliases, child parties, kind, imports and
 * project detail. Strings and lists are preset, so of the reference fields only Aliases starts
 * null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using App.Accounts;

#pragma warning disable
namespace Advisor
{
    internal sealed class ClassDescriptor
    {
        public string Name = Resources.Messages.a();

        public IReadOnlyList<string> Aliases;

        public IReadOnlyList<Party> Children = Array.Empty<Party>();

        public string Kind = Resources.Messages.a();

        public List<string> Imports = new List<string>();

        public global::Access.DetailKind Project;
    }
}
