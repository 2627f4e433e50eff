/*
 * Builds a fixed-size modal dialog that shows a read-only multiline message, an optional read-only
 * command line with a copy button, and a right-aligned row of buttons whose DialogResult closes
 * the form. The constructor lays out controls from top to bottom using a running vertical offset,
 * then places the buttons from right to left. The static Show creates the form and calls
 * ShowDialog inside a using block, so the form is disposed once it closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Resources;

namespace App.Commands
{
    public sealed class MessageDialog : Form
    {
        private readonly TextBox _message;
        private readonly TextBox _commande;

        public MessageDialog(string titre, string message, string commande, params (string Libelle, DialogResult Resultat)[] boutons)
        {
            Text = titre;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent; AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            // The form is 50 pixels taller when a command row is shown. The command block moves
            // the buttons from 182 to 238, and 238 + 28 = 266 still fits inside 280, just as 182 +
            // 28 = 210 fits inside 230.
            ClientSize = new Size(560, commande == null ? 230 : 280);
            Font = new System.Drawing.Font(Messages.PoliceUi(), 9f);
            _message = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Text = message.Replace(Messages.LN(), Messages.LR()).Replace(Messages.LR(), Messages.LN()), Location = new Point(12, 12), Size = new Size(536, 160), TabStop = false, BackColor = SystemColors.Window };
            Controls.Add(_message);

            int sous = 182;
            if (commande != null)
            {
                Controls.Add(new Label { Text = Localizer.Translate(Messages.DescEquivalenteCommande()), Location = new Point(12, sous), AutoSize = true });
                _commande = new TextBox { ReadOnly = true, Text = commande, Location = new Point(12, sous + 20), Size = new Size(430, 23), BackColor = SystemColors.Window, Font = new System.Drawing.Font(Messages.PoliceMono(), 9f) };
                var copier = new Button { Text = Localizer.Translate(Messages.BoutonCopier()), Location = new Point(448, sous + 19), Size = new Size(100, 25) };
                copier.Click += (s, e) => CopyToClipboard(commande);
                Controls.Add(_commande); Controls.Add(copier); sous += 56;
            }

            // When no buttons are given, a single close button that returns OK is added, so the
            // loop below always sets an AcceptButton and a CancelButton.
            if (boutons.Length == 0)
                boutons = new[] { (Localizer.Translate(Messages.BoutonFermer()), DialogResult.OK) };
            int x = ClientSize.Width - 12;
            // Buttons are placed from the last to the first, starting at the right margin with an
            // 8-pixel gap. Each is at least 100 pixels wide, or its text width plus 24. With two
            // 100-pixel buttons, the last lands at x = 448 and the first at x = 340.
            for (int i = boutons.Length - 1; i >= 0; i--)
            {
                var bouton = new Button { Text = boutons[i].Libelle, DialogResult = boutons[i].Resultat, Size = new Size(Math.Max(100, TextRenderer.MeasureText(boutons[i].Libelle, Font).Width + 24), 28) };
                x -= bouton.Width;
                bouton.Location = new Point(x, sous); x -= 8;
                Controls.Add(bouton);
                // Enter triggers the first button and Escape triggers the last. With a single
                // button, both keys trigger it.
                if (i == 0) AcceptButton = bouton;
                if (i == boutons.Length - 1) CancelButton = bouton;
            }
        }

        public string GetMessage() => _message.Text; public string CommandText => _commande?.Text;
        /// <summary>
        /// A busy clipboard or a non-STA thread is silently ignored, so the copy does nothing and
        /// no error reaches the user.
        /// </summary>
        public static void CopyToClipboard(string texte)
        {
            try { Clipboard.SetText(texte); }
            catch (System.Runtime.InteropServices.ExternalException) { /* presse-papiers occupé */ }
            catch (System.Threading.ThreadStateException) { /* thread STA invalide */ }
        }
        /// <summary>
        /// With a null owner, the dialog is shown without a parent window.
        /// </summary>
        public static DialogResult Show(IWin32Window proprietaire, string titre, string message, string commande = null)
        {
            using (var fenetre = new MessageDialog(titre, message, commande))
                return proprietaire == null ? fenetre.ShowDialog() : fenetre.ShowDialog(proprietaire);
        }
    }
}
