/*
 * Describes the six import steps for a progress display. Each step has a 1-based number, a
 * translated name and whether it is done, current or upcoming relative to a given current step.
 * BuildSteps creates one instance per name in stepNames, and NomAccessible combines number, name
 * and status text into one formatted string.
 */
using System.Collections.Generic;
using App.Commands;

namespace ComptesAD.Interface.Ecrans
{
    /// <summary>
    /// Une étape de la suite de l'importation, avec son état (faite,
    /// courante ou à venir).
    /// </summary>
    public sealed class EtapeImport
    {
        /// <summary>
        /// Names are translated once, when the type is initialised, so they keep the language
        /// active at that moment.
        /// </summary>
        private static readonly string[] stepNames = new string[6]
        {
            Localizer.Translate(Resources.Messages.Step1Name()),
            Localizer.Translate(Resources.Messages.Step2Name()),
            Localizer.Translate(Resources.Messages.Step3Name()),
            Localizer.Translate(Resources.Messages.Step4Name()),
            Localizer.Translate(Resources.Messages.Step5Name()),
            Localizer.Translate(Resources.Messages.Step6Name())
        };

        private readonly int numero;

        private readonly string nom;

        private readonly bool faite;

        private readonly bool courante;

        public EtapeImport(int numero, string nom, int etapeCourante)
        {
            this.numero = numero;
            this.nom = nom;
            // Status comes only from comparing numbers. With etapeCourante 3, steps 1 and 2 are
            // done, 3 is current and 4 to 6 are neither. A value of 0 leaves every step upcoming,
            // and 7 marks all six done.
            faite = numero < etapeCourante;
            courante = numero == etapeCourante;
        }

        public int Numero => numero;

        public string Nom => nom;

        public bool Faite => faite;

        public bool Courante => courante;

        /// <summary>
        /// The status text is the done text, the current text, or the empty text for an upcoming
        /// step.
        /// </summary>
        public string NomAccessible => Localizer.Format(Resources.Messages.StepAccessibleFormat(), new object[] { Numero, Nom, Faite ? Resources.Messages.StepDoneText() : (Courante ? Localizer.Translate(Resources.Messages.StepCurrentText()) : Resources.Messages.EmptyText()) });

        /// <summary>
        /// Décrit les étapes dans l'ordre courant.
        /// <paramref name="etapeCourante"/>: numéro de l'étape courante.
        /// </summary>
        public static IReadOnlyList<EtapeImport> BuildSteps(int etapeCourante)
        {
            List<EtapeImport> list = new List<EtapeImport>();
            for (int i = 0; i < stepNames.Length; i++)
            {
                // Numbers are 1-based, so etapeCourante 1 marks the first name in stepNames as
                // current.
                list.Add(new EtapeImport(i + 1, stepNames[i], etapeCourante));
            }
            return list;
        }
    }
}
