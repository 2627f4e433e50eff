/*
 * Carries the outcome of building a catalog: a validity flag, the validation state, the account
 * ids offered in questions, a bag of counters, and a kind plus candidate ids for each question.
 * RuleHelper.BuildCatalog creates it and registers it for the catalog, and
 * RuleHelper.ConvertToResult looks it up again. Every field is read-only after the constructor.
 */
namespace Advisor
{
    [global::Annotations.ByteTag(1)]
    [global::Annotations.Bytes(0)]
    public sealed class ComputationResult
    {
        private readonly bool isValid;

        private readonly global::Advisor.ValidationState status;

        /// <summary>
        /// As BuildCatalog fills it, this lists every account offered in an account question, in
        /// question order.
        /// </summary>
        private readonly global::System.Collections.Generic.IReadOnlyList<global::System.Guid> ruleIds;

        /// <summary>
        /// As BuildCatalog fills it, this holds the account counters keyed by message resources.
        /// </summary>
        private readonly global::Core.DataBag settings;

        /// <summary>
        /// Messages and GroupIds run in parallel: entry n of each describes the catalog's n-th
        /// answer, and a class question has an empty id list.
        /// </summary>
        private readonly global::System.Collections.Generic.IReadOnlyList<string> messages;

        private readonly global::System.Collections.Generic.IReadOnlyList<global::System.Collections.Generic.IReadOnlyList<global::System.Guid>> groupIds;

        [global::System.Runtime.CompilerServices.SpecialName]
        public bool IsValid()
        {
            return isValid;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public global::Advisor.ValidationState Status()
        {
            return status;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public global::System.Collections.Generic.IReadOnlyList<global::System.Guid> RuleIds()
        {
            return ruleIds;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public global::Core.DataBag Settings()
        {
            return settings;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public global::System.Collections.Generic.IReadOnlyList<string> Messages()
        {
            return messages;
        }

        [global::System.Runtime.CompilerServices.SpecialName]
        public global::System.Collections.Generic.IReadOnlyList<global::System.Collections.Generic.IReadOnlyList<global::System.Guid>> GroupIds()
        {
            return groupIds;
        }

        public ComputationResult(bool isValid, global::Advisor.ValidationState status, global::System.Collections.Generic.IReadOnlyList<global::System.Guid> ruleIds, global::Core.DataBag settings, global::System.Collections.Generic.IReadOnlyList<string> messages, global::System.Collections.Generic.IReadOnlyList<global::System.Collections.Generic.IReadOnlyList<global::System.Guid>> groupIds)
        {
            this.isValid = isValid;
            this.status = status;
            this.ruleIds = ruleIds;
            this.settings = settings;
            this.messages = messages;
            this.groupIds = groupIds;
        }
    }
}
