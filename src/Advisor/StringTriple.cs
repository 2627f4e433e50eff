/*
 * Holds three public, mutable strings that the constructor fills in argument order. Nothing here
 * checks any of them for null.
 */
using System.Runtime.CompilerServices;

#pragma warning disable
namespace Advisor
{
    internal sealed class StringTriple
    {
        public StringTriple(string first, string second, string third)
        {
            this.First = first;
            this.Second = second;
            this.Third = third;
        }

        public string First;

        public string Second;

        public string Third;
    }
}
