/*
 * Holds a tag name, a list of classes and three optional strings for one element, all fixed at
 * construction. The tag and classes are read through properties, while identifier, description and
 * hint are read through methods. None of the constructor inputs are checked.
 */
#nullable enable
using System.Collections.Generic;

namespace Annotations
{
    public sealed class StyledElement
    {
        private readonly string tag;

        /// <summary>
        /// The list instance passed to the constructor is stored by reference, so changes that its
        /// owner makes through another reference are visible through Classes.
        /// </summary>
        private readonly IReadOnlyList<string> classList;

        public string Tag => tag;
        public IReadOnlyList<string> Classes => classList;

        private readonly string? identifier;
        public string? Identifier() => identifier;

        private readonly string? description;
        public string? Description() => description;

        private readonly string? hint;
        public string? Hint() => hint;

        /// <summary>
        /// The lot parameter becomes Tag. The three optional strings default to null when omitted,
        /// and their accessors then return null.
        /// </summary>
        public StyledElement(string lot, IReadOnlyList<string> classes, string? identifier = null, string? description = null, string? hint = null)
        {
            tag = lot;
            classList = classes;
            this.identifier = identifier;
            this.description = description;
            this.hint = hint;
        }
    }
}
