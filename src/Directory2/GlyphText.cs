using System;
using System.Windows;
using System.Windows.Media;
using Messages = Resources.Messages;

namespace Directory2
{
    /// <summary>
    /// Glyphes d'un code à imprimer, composés directement depuis ses caractères : aucune chaîne
    /// n'est créée, et ClearIndices efface les glyphes une fois l'impression faite.
    /// </summary>
    public sealed class GlyphText
    {
        private readonly ushort[] indices;
        private readonly double[] advances;

        private GlyphText(GlyphTypeface typeface, double emSize, ushort[] indices, double[] advances)
        {
            Typeface = typeface;
            EmSize = emSize;
            this.indices = indices;
            this.advances = advances;
        }

        public GlyphTypeface Typeface { get; }

        public double EmSize { get; }

        public ushort[] Indices => indices;

        public double[] Advances => advances;

        public double Width
        {
            get
            {
                double largeur = 0d;
                foreach (double avance in advances)
                {
                    largeur += avance;
                }
                return largeur;
            }
        }

        public double Height => Typeface.Height * EmSize;

        public double Baseline => Typeface.Baseline * EmSize;

        /// <summary>
        /// mono selects the fixed-width font, otherwise the interface font; spacing is added after
        /// each glyph. A character the font lacks gets glyph 0.
        /// </summary>
        public static GlyphText Create(char[] text, double emSize, bool mono, double spacing)
        {
            GlyphTypeface police = FindTypeface(mono ? Messages.PoliceMono() : Messages.PoliceUi());
            ushort[] indices = new ushort[text.Length];
            double[] advances = new double[text.Length];
            for (int i = 0; i < text.Length; i++)
            {
                police.CharacterToGlyphMap.TryGetValue(text[i], out ushort glyphe);
                indices[i] = glyphe;
                advances[i] = police.AdvanceWidths[glyphe] * emSize + spacing;
            }
            return new GlyphText(police, emSize, indices, advances);
        }

        /// <summary>The named family, else the system's message font.</summary>
        private static GlyphTypeface FindTypeface(string famille)
        {
            foreach (FontFamily candidate in new[] { new FontFamily(famille), SystemFonts.MessageFontFamily })
            {
                if (new Typeface(candidate, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal).TryGetGlyphTypeface(out GlyphTypeface police))
                {
                    return police;
                }
            }
            throw new InvalidOperationException(famille);
        }

        public void ClearIndices()
        {
            Array.Clear(indices, 0, indices.Length);
            Array.Clear(advances, 0, advances.Length);
        }
    }

    /// <summary>Dessine un GlyphText en noir, à sa taille.</summary>
    public sealed class GlyphRunElement : FrameworkElement
    {
        private readonly GlyphText glyphes;

        public GlyphRunElement(GlyphText glyphes)
        {
            this.glyphes = glyphes;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            return new Size(glyphes.Width, glyphes.Height);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // A glyph run needs at least one glyph.
            if (glyphes.Indices.Length == 0)
            {
                return;
            }
            GlyphRun run = new GlyphRun(glyphes.Typeface, 0, false, glyphes.EmSize, (float)VisualTreeHelper.GetDpi(this).PixelsPerDip,
                glyphes.Indices, new Point(0d, glyphes.Baseline), glyphes.Advances, null, null, null, null, null, null);
            drawingContext.DrawGlyphRun(Brushes.Black, run);
        }
    }
}
