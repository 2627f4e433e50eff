/*
 * Holds a source document together with its code text, a target document, markers and flags
 * describing a symbol.
 */
using System.Runtime.CompilerServices;
using Models;
using App.Accounts;

namespace Advisor
{
    internal sealed class SymbolContext
    {
        /// <summary>
        /// Source and Target start as the same document. Text keeps the resource fallback when
        /// GetCode returns null. A null source throws NullReferenceException here.
        /// </summary>
        public SymbolContext(Document2 source)
        {
            this.Source = source;
            this.Target = source;
            this.Text = (source.GetCode() ?? Resources.Messages.a());
        }

        public string Text = Resources.Messages.a();

        public Document2 Source;

        public Document2 Target;

        public DirectoryAccount Handler;

        public global::Access.StartMarker? StartPosition;

        public global::Access.EndMarker? EndPosition;

        public bool IsAsync;

        public bool IsIterator;

        public string Prefix = Resources.Messages.a();

        public string Suffix = Resources.Messages.a();

        public bool IsStatic;

        public Question Parent;

        public DirectoryAccount Initializer;

        public bool IsExtern;

        public bool IsUnsafe;

        public string Extra = Resources.Messages.a();
    }
}
