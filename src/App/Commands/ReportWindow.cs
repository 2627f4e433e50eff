using System;
using System.Drawing;
using System.Windows.Forms;
using Resources;

namespace App.Commands
{
    /// <summary>
    /// Fenêtre du compte rendu de préparation du partage ; sans compte rendu (options incomplètes),
    /// elle affiche l'usage de la commande.
    /// </summary>
    public sealed class ReportWindow : Form
    {
        public ValidationReport CurrentReport { get; }

        public ReportWindow(CommandOptions options, IDocumentStore store, ValidationReport rapport)
        {
            CurrentReport = rapport;
            Text = MessageText.HeaderText;
            FormBorderStyle = FormBorderStyle.Sizable; MaximizeBox = true; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            ClientSize = new Size(720, 480);
            Font = new Font(Messages.PoliceUi(), 9f);
            string texte = rapport == null ? Localizer.Format(Messages.aGW(), CommandOptions.HelpText) : rapport.ToText();
            var compteRendu = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                Text = texte.Replace("\r\n", "\n").Replace("\n", Environment.NewLine), Location = new Point(12, 12), Size = new Size(696, 420),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                TabStop = false, BackColor = SystemColors.Window, Font = new Font(Messages.PoliceMono(), 9f) };
            Controls.Add(compteRendu);
            var fermer = new Button { Text = Localizer.Translate(Messages.BoutonFermer()), DialogResult = DialogResult.OK,
                Size = new Size(100, 28), Location = new Point(608, 442), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            Controls.Add(fermer);
            AcceptButton = fermer;
            CancelButton = fermer;
        }
    }
}
