/*
 * Holds one criterion: its definition, position, label, optional ids, default and override bags,
 * its values and a reference text, all as public fields set by the constructor.
 */
namespace Advisor
{
    [global::Annotations.ByteTag(2)]
    [global::Annotations.Bytes(0)]
    internal sealed class CriterionInfo
    {
        public global::Access.ActionKind Definition;

        public int Position;

        public global::App.Accounts.OptionalId Options;

        public global::Core.DataBag Defaults;

        public global::Core.DataBag Overrides;

        [global::Annotations.Bytes(1)]
        public string Label = global::Resources.Messages.Empty();

        [global::Annotations.Bytes(1)]
        public global::Core.DataBag Values = new global::Core.DataBag();

        [global::Annotations.Bytes(1)]
        public string Reference = global::Resources.Messages.Empty();

        public CriterionInfo(global::Access.ActionKind definition, int position, [global::Annotations.Bytes(1)] string libelle, global::App.Accounts.OptionalId options, global::Core.DataBag defaults, global::Core.DataBag overrides, global::Core.DataBag values, [global::Annotations.Bytes(1)] string refTri)
        {
            this.Definition = definition;
            Position = position;
            Label = libelle;
            Options = options;
            Defaults = defaults;
            this.Overrides = overrides;
            // A null values bag becomes an empty one, so Values is not null right after
            // construction; Label and Reference take the given strings as they are.
            this.Values = values ?? new global::Core.DataBag();
            Reference = refTri;
        }
    }
}
