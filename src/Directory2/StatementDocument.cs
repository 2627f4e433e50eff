using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Access;
using App.Columns;
using App.Commands;
using AsyncCommands;

namespace Directory2
{
	/// <summary>Compose le rapport sous forme de document fixe A4, en fiches de compte ou en planche d&apos;étiquettes.</summary>
	public sealed class StatementDocument : INotifier
	{
		/// <summary>
		/// 12 mm on each side plus two 93 mm cards fill the A4 width: 12 + 2 × 93 + 12 = 210 mm.
		/// </summary>
		private const double MarginMm = 12d;
		private const double CardWidthMm = 93d;

		private FixedPage page;
		private double top;
		private int column;
		private double rowHeight;
		private int labelIndex;
		private int itemCount;
		private bool rendering;

		/// <summary>Ouvre un nouveau rapport avec son format et son code.</summary>
		public void Notify(FormatSpec format, string code, int numero)
		{
			spec = format ?? FormatSpec.Default;
			reportCode = code ?? Resources.Messages.Unnamed;
		}

		/// <summary>Ouvre la section d&apos;un compte sur une nouvelle page.</summary>
		public void NotifyUser(string compte, int numero)
		{
			accountName = compte;
			// Each account's labels start again at the first slot of the sheet.
			labelIndex = 0;
			// Only the card layout gets the account header. Label pages stay bare, since their
			// slots sit at fixed offsets on the page.
			NewPage(!IsReady);
		}

		/// <summary>Ajoute un compte et son code, en étiquette ou en fiche selon le format.</summary>
		public void Broadcast(FicheLabels libelles, char[] code)
		{
			// The count includes every account, whether it is laid out as a label or as a card.
			int courant = ItemCount;
			ItemCount = courant + 1;
			if (IsReady)
			{
				AddLabel(libelles, code);
				return;
			}
			AddCard(libelles, code);
		}

		/// <summary>Ferme le flux d&apos;un rapport ; sans effet ici, tout vit dans le document fixe.</summary>
		public void Flush()
		{
		}

		/// <summary>Efface les glyphes des codes déjà composés.</summary>
		public void ClearElements()
		{
			foreach (GlyphText glyphe in glyphs)
			{
				glyphe.ClearIndices();
			}
			glyphs.Clear();
		}

		/// <summary>Mention traduite imprimée au bas de chaque fiche.</summary>
		public static string DefaultTitle => Localizer.Translate(Resources.Messages.DefaultTitle);

		/// <summary>Mention traduite imprimée sous la planche de calibrage.</summary>
		public static string DefaultSubtitle => Localizer.Translate(Resources.Messages.DefaultSubtitle);

		/// <summary>Le document composé.</summary>
		public FixedDocument Document => document;

		/// <summary>Le nombre de comptes ajoutés.</summary>
		public int ItemCount
		{
			get { return itemCount; }
			private set { itemCount = value; }
		}

		/// <summary>Vrai quand le format courant imprime une planche d&apos;étiquettes.</summary>
		public bool IsReady => spec.Style == PrintStyle.Labels;

		/// <summary>Les dimensions du papier du format courant.</summary>
		public PaperFormat GetData => spec.Dimensions;

		/// <summary>Vrai depuis qu&apos;une planche de calibrage a été composée.</summary>
		public bool IsRendering
		{
			get { return rendering; }
			private set { rendering = value; }
		}

		/// <summary>Convertit une longueur en millimètres en unités de composition, à 96 DPI.</summary>
		public static double MillimetresToPixels(double A)
		{
			// 25.4 mm gives 96 units, and the 210 mm A4 width gives about 793.7.
			return A * 96d / 25.4;
		}

		/// <summary>Convertit une longueur en millimètres en unités de composition, à 96 DPI.</summary>
		public static double MillimetresToPixels(decimal A)
		{
			return MillimetresToPixels((double)A);
		}

		/// <summary>Convertit une taille de police en points en unités de composition.</summary>
		public static double PointsToPixels(double A)
		{
			// 12 pt gives 16 units.
			return A * 96d / 72d;
		}

		/// <summary>Compose une planche de calibrage : cadres numérotés des étiquettes, règles graduées et légende du format.</summary>
		public void RenderReport(PaperFormat format)
		{
			// Stays true from here on; nothing shown sets it back.
			IsRendering = true;
			// Forces the label style, so IsReady is true for any later Broadcast.
			spec = new FormatSpec(PrintStyle.Labels, format, PageOrientation.Auto);
			NewPage(false);
			double margeGauche, margeHaut, bas;
			TextBlock legende;
			// Frames and numbers use the same slot offsets as AddLabel, so the printed sheet can
			// be laid over real labels.
			for (int m = 0; m < format.Capacity; m++)
			{
				Rectangle cadre = new Rectangle { Width = MillimetresToPixels(format.Width), Height = MillimetresToPixels(format.Height), Stroke = Brushes.Black, StrokeThickness = 0.75 };
				Place(cadre, MillimetresToPixels(format.ColumnOffset(m)), MillimetresToPixels(format.RowOffset(m)));
				// Slot numbers are 1-based: slot m prints m + 1.
				TextBlock numero = new TextBlock { Text = (m + 1).ToString(CultureInfo.InvariantCulture), FontSize = PointsToPixels(8d), Foreground = Grey(102) };
				Place(numero, MillimetresToPixels(format.ColumnOffset(m)) + MillimetresToPixels(1.5), MillimetresToPixels(format.RowOffset(m)) + MillimetresToPixels(1d));
			}
			margeGauche = (double)format.MarginLeft;
			margeHaut = (double)format.MarginTop;
			// The horizontal rule runs from 55 to 155 mm, centred on the 210 mm width, at half the
			// left margin down. The vertical rule runs from 100 to 200 mm, at half the top margin
			// across.
			DrawScale(true, 55d, margeGauche / 2d);
			DrawScale(false, 100d, margeHaut / 2d);
			// The legend goes 2 mm below the bottom edge of the last slot. It reads slot Capacity
			// - 1, so the format needs at least one slot.
			bas = (double)(format.RowOffset(format.Capacity - 1) + format.Height) + 2d;
			legende = new TextBlock { Width = MillimetresToPixels(186d), TextWrapping = TextWrapping.Wrap, FontSize = PointsToPixels(8d), Foreground = Brushes.Black };
			legende.Inlines.Add(new Bold(new Run(Localizer.Format(Resources.Messages.FormatCaption, new object[] { format.Code }))));
			legende.Inlines.Add(new Run(DefaultSubtitle));
			Place(legende, MillimetresToPixels(MarginMm), MillimetresToPixels(bas));
		}

		/// <summary>Trace une règle de 100 mm graduée au centimètre, horizontale ou verticale.</summary>
		private void DrawScale(bool horizontale, double position, double marge)
		{
			double x = horizontale ? position : marge;
			double y = horizontale ? marge : position;
			Line axe = new Line { X1 = MillimetresToPixels(x), Y1 = MillimetresToPixels(y), X2 = MillimetresToPixels(horizontale ? x + 100d : x), Y2 = MillimetresToPixels(horizontale ? y : y + 100d), Stroke = Brushes.Black, StrokeThickness = 0.75 };
			page.Children.Add(axe);
			for (int n = 0; n <= 10; n++)
			{
				// End ticks reach 2.5 mm on each side of the axis, and inner ticks reach 1.25 mm.
				double longueur = (n == 0 || n == 10) ? 2.5 : 1.25;
				// The rule sits marge from the page edge, so the cap keeps ticks 0.5 mm clear of
				// that edge. For example, marge 2 mm caps ticks at 1.5 mm.
				double demi = Math.Min(longueur, marge - 0.5);
				double px = horizontale ? x + n * 10 : x;
				double py = horizontale ? y : y + n * 10;
				page.Children.Add(new Line { X1 = MillimetresToPixels(horizontale ? px : px - demi), Y1 = MillimetresToPixels(horizontale ? py - demi : py), X2 = MillimetresToPixels(horizontale ? px : px + demi), Y2 = MillimetresToPixels(horizontale ? py + demi : py), Stroke = Brushes.Black, StrokeThickness = 0.75 });
			}
			if (horizontale)
			{
				// Only the horizontal rule is captioned. The 2.6 mm offset puts the text just past
				// the 2.5 mm end tick.
				Place(new TextBlock { Text = Resources.Messages.ScaleZero, FontSize = PointsToPixels(7d) }, MillimetresToPixels(x - 1d), MillimetresToPixels(y + 2.6));
				Place(new TextBlock { Text = Localizer.Translate(Resources.Messages.ScaleEnd), FontSize = PointsToPixels(7d) }, MillimetresToPixels(x + 98d), MillimetresToPixels(y + 2.6));
			}
		}

		/// <summary>Ajoute une page A4 au document, avec en option l&apos;en-tête du compte.</summary>
		private void NewPage(bool avecEntete)
		{
			page = new FixedPage { Width = MillimetresToPixels(210m), Height = MillimetresToPixels(297m), Background = Brushes.White };
			PageContent contenu = new PageContent();
			((IAddChild)contenu).AddChild(page);
			Document.Pages.Add(contenu);
			// Layout state restarts on each page: left column, empty row, and the top margin.
			column = 0;
			rowHeight = 0d;
			top = MillimetresToPixels(MarginMm);
			if (!avecEntete)
			{
				return;
			}
			TextBlock titre = new TextBlock { Text = reportCode + Resources.Messages.Separator() + accountName, FontSize = PointsToPixels(14d), FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Black };
			Border entete = new Border { Child = titre, BorderBrush = Grey(85), BorderThickness = new Thickness(0d, 0d, 0d, 1d), Padding = new Thickness(0d, 0d, 0d, MillimetresToPixels(2d)), Width = MillimetresToPixels(186d) };
			Place(entete, MillimetresToPixels(MarginMm), top);
			// Content starts 8 mm below the header, whose measured height depends on how the title
			// wraps.
			top += MeasureHeight(entete, entete.Width) + MillimetresToPixels(8d);
		}

		private void Place(UIElement element, double gauche, double haut)
		{
			FixedPage.SetLeft(element, gauche);
			FixedPage.SetTop(element, haut);
			page.Children.Add(element);
		}

		private static double MeasureHeight(FrameworkElement element, double largeur)
		{
			// An infinite height lets the element report its wrapped height at the given width.
			element.Measure(new Size(largeur, double.PositiveInfinity));
			return element.DesiredSize.Height;
		}

		private static SolidColorBrush Grey(byte niveau)
		{
			return new SolidColorBrush(Color.FromRgb(niveau, niveau, niveau));
		}

		private static TextBlock CreateText(string texte, double points, bool gras = false, Brush couleur = null, double margeBas = 0d, bool retour = true)
		{
			// Text that does not wrap stays on one line and ends in an ellipsis when it is too
			// long.
			return new TextBlock { Text = texte, FontSize = PointsToPixels(points), FontWeight = gras ? FontWeights.Bold : FontWeights.Normal, Foreground = couleur ?? Brushes.Black, TextWrapping = retour ? TextWrapping.Wrap : TextWrapping.NoWrap, TextTrimming = retour ? TextTrimming.None : TextTrimming.CharacterEllipsis, Margin = new Thickness(0d, 0d, 0d, MillimetresToPixels(margeBas)) };
		}

		private GlyphRunElement CreateCode(char[] code, double points, double espacement, Thickness marge)
		{
			GlyphText glyphe = GlyphText.Create(code, PointsToPixels(points), true, espacement);
			// Kept so ClearElements can wipe these glyphs later.
			glyphs.Add(glyphe);
			return new GlyphRunElement(glyphe) { Margin = marge, HorizontalAlignment = HorizontalAlignment.Left };
		}

		/// <summary>Ajoute une fiche de compte encadrée en pointillés, deux par rangée.</summary>
		private void AddCard(FicheLabels libelles, char[] code)
		{
			StackPanel fiche = new StackPanel { Margin = new Thickness(MillimetresToPixels(6d), MillimetresToPixels(5d), MillimetresToPixels(6d), MillimetresToPixels(5d)) };
			fiche.Children.Add(CreateText(reportCode, 9d, false, Grey(68), 2d, true));
			fiche.Children.Add(CreateText(libelles.Label2 + Resources.Messages.Separator() + libelles.Label1, 12d, true, null, 2d, true));
			TextBlock identifiant = new TextBlock { FontSize = PointsToPixels(11d), Foreground = Brushes.Black, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0d, 0d, 0d, MillimetresToPixels(1d)) };
			identifiant.Inlines.Add(new Run(Localizer.Translate(Resources.Messages.AccountPrefix)));
			identifiant.Inlines.Add(new Bold(new Run(libelles.Label4)));
			fiche.Children.Add(identifiant);
			fiche.Children.Add(CreateText(Resources.Messages.CodeCaption, 11d, false, null, 1d, true));
			fiche.Children.Add(CreateCode(code, 18d, 1d, new Thickness(0d, MillimetresToPixels(1d), 0d, MillimetresToPixels(2d))));
			fiche.Children.Add(CreateText(DefaultTitle, 9d, false, null, 1d, true));
			fiche.Children.Add(CreateText(libelles.Label5, 9d, false, null, 1d, true));
			Rectangle cadre = new Rectangle { Stroke = Grey(102), StrokeThickness = 1d, StrokeDashArray = new DoubleCollection { 4d, 3d } };
			Grid bloc = new Grid { Width = MillimetresToPixels(CardWidthMm) };
			bloc.Children.Add(cadre);
			bloc.Children.Add(fiche);
			double hauteur = MeasureHeight(bloc, bloc.Width);
			// A page break only ever comes before a left card, so a right card always shares its
			// left card's row. The 285 mm limit leaves a 12 mm bottom margin on the 297 mm page.
			if (column == 0 && top + hauteur > MillimetresToPixels(285d))
			{
				NewPage(false);
			}
			// Pins the block to its measured height so the dashed frame encloses the content.
			bloc.Height = hauteur;
			// The left card sits at x 12 mm and the right card at 12 + 93 = 105 mm.
			Place(bloc, MillimetresToPixels(MarginMm) + column * MillimetresToPixels(CardWidthMm), top);
			// Once the right card is placed, the row advances by the height of its taller card.
			rowHeight = Math.Max(rowHeight, hauteur);
			if (column == 1)
			{
				top += rowHeight;
				rowHeight = 0d;
				column = 0;
				return;
			}
			column = 1;
		}

		/// <summary>Ajoute une étiquette dans la case suivante de la planche, en changeant de page quand elle est pleine.</summary>
		private void AddLabel(FicheLabels libelles, char[] code)
		{
			PaperFormat format = GetData;
			// Slots run from 0 to Capacity - 1, and a full sheet opens a fresh page.
			if (labelIndex == format.Capacity)
			{
				NewPage(false);
				labelIndex = 0;
			}
			// Longer codes get smaller type: over 20 characters 9 pt, 15 to 20 characters 11 pt,
			// otherwise 13 pt.
			double taille = code.Length > 20 ? 9 : code.Length > 14 ? 11 : 13;
			StackPanel contenu = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
			contenu.Children.Add(CreateText(libelles.Label3, 10.5, true, null, 0d, true));
			contenu.Children.Add(CreateText(libelles.Label1, 9.5, false, null, 0d, false));
			contenu.Children.Add(CreateText(libelles.Label4, 9.5, false, null, 0d, false));
			contenu.Children.Add(CreateCode(code, taille, 0d, new Thickness(0d, MillimetresToPixels(1d), 0d, 0d)));
			// ClipToBounds keeps overflowing text inside this label's own slot. Tag records the
			// slot index.
			Border etiquette = new Border { Width = MillimetresToPixels(format.Width), Height = MillimetresToPixels(format.Height), Padding = new Thickness(MillimetresToPixels(3d), MillimetresToPixels(2d), MillimetresToPixels(3d), MillimetresToPixels(2d)), Child = contenu, ClipToBounds = true, Tag = labelIndex };
			Place(etiquette, MillimetresToPixels(format.ColumnOffset(labelIndex)), MillimetresToPixels(format.RowOffset(labelIndex)));
			labelIndex++;
		}

		/// <summary>Les glyphes des codes composés, effacés par <see cref="M:Directory2.StatementDocument.ClearElements" />.</summary>
		private readonly System.Collections.Generic.List<GlyphText> glyphs = new List<GlyphText>();

		/// <summary>Le format du rapport en cours.</summary>
		private FormatSpec spec = FormatSpec.Default;

		/// <summary>Le code du rapport.</summary>
		private string reportCode = Resources.Messages.Unnamed;

		/// <summary>Le nom du compte en cours.</summary>
		private string accountName = Resources.Messages.Unnamed;

		/// <summary>Le document dans lequel s&apos;ajoutent les pages.</summary>
		private readonly System.Windows.Documents.FixedDocument document = new FixedDocument();

		/// <summary>Un nouveau rapport, au format de page A4.</summary>
		public StatementDocument()
		{
			// A4 in layout units is about 793.7 × 1122.5.
			Document.DocumentPaginator.PageSize = new Size(MillimetresToPixels(210m), MillimetresToPixels(297m));
		}
	}
	/// <summary>Aiguille un rapport dans le thread de l&apos;interface.</summary>
	internal sealed class DispatchingWriter : INotifier
	{
		private readonly System.Windows.Threading.Dispatcher dispatcher;
		private readonly INotifier inner;

		/// <summary>Relaie les appels vers <paramref name="cible" /> par le répartiteur donné.</summary>
		public DispatchingWriter(Dispatcher repartiteur, INotifier cible)
		{
			dispatcher = repartiteur;
			inner = cible;
		}

		/// <summary>Ouvre un rapport sur le thread de l&apos;interface.</summary>
		public void Notify(FormatSpec h, string i, int j)
		{
			// Invoke blocks until the interface thread has run the call, so calls keep their order
			// and exceptions reach the caller. When called from that thread itself, it runs
			// directly.
			dispatcher.Invoke(new Action(() => inner.Notify(h, i, j)));
		}
		/// <summary>Ouvre la section d&apos;un compte sur le thread de l&apos;interface.</summary>
		public void NotifyUser(string h, int i)
		{
			dispatcher.Invoke(new Action(() => inner.NotifyUser(h, i)));
		}
		/// <summary>Ajoute un compte sur le thread de l&apos;interface.</summary>
		public void Broadcast(FicheLabels h, char[] i)
		{
			dispatcher.Invoke(new Action(() => inner.Broadcast(h, i)));
		}

		/// <summary>Ferme un rapport sur le thread de l&apos;interface.</summary>
		public void Flush()
		{
			dispatcher.Invoke(new Action(() => inner.Flush()));
		}
	}
}
