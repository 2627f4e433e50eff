/*
 * Holds one password as a char array together with its serialized text and an entropy figure.
 * Dispose zeroes the char array in place and sets IsDisposed, but the text string is left
 * unchanged.
 */
using Resources;
using System;
namespace Access
{
    public sealed class GeneratedPassword : IDisposable
    {
        private bool disposed;
        /// <summary>
        /// The array is stored by reference, so Dispose also blanks the array the caller passed in.
        /// </summary>
        private readonly char[] chars;
        private readonly string text;
        private readonly double entropy;

        public char[] Chars
        {
            get { return chars; }
        }

        public string Text
        {
            get { return text; }
        }

        public int Length
        {
            get { return Chars.Length; }
        }

        public double Entropy
        {
            get { return entropy; }
        }

        public bool IsDisposed
        {
            get { return disposed; }
        }

        public GeneratedPassword(char[] chars, string text, double entropy)
        {
            this.chars = chars ?? throw new ArgumentNullException(Messages.qq());
            this.text = text ?? throw new ArgumentNullException(Messages.vD());
            this.entropy = entropy;
        }

        public void Dispose()
        {
            Array.Clear(Chars, 0, Chars.Length);
            disposed = true;
        }
    }
}
