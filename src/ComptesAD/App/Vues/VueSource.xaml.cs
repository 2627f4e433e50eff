using System.Windows;
using System.Windows.Controls;
using ComptesAD.Interface.Ecrans;

namespace ComptesAD.App.Vues
{
	/// <summary>Première action de la barre latérale : choix du compte de service puis connexion à l&apos;annuaire.</summary>
	public partial class VueSource : UserControl
	{
		/// <summary>Recopie le mot de passe saisi dans <see cref="P:ComptesAD.Interface.Ecrans.ModeleSource.MotDePasse" />, le champ ne pouvant pas être lié.</summary>
		private void MotDePasseChange(object sender, RoutedEventArgs e)
		{
			ModeleSource modele = DataContext as ModeleSource;
			if (modele != null)
			{
				// Copied on every change, so the model always holds the whole current text.
				modele.MotDePasse = ChampMotDePasse.Password;
			}
		}
		/// <summary>Vide le champ visuel quand le modèle est occupé et que son mot de passe a été effacé.</summary>
		private void ModeleChange(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Occupe")
			{
				ModeleSource modele = DataContext as ModeleSource;
				// Clear raises PasswordChanged, which writes the same empty string back to the
				// model.
				if (modele != null && modele.Occupe && modele.MotDePasse.Length == 0)
				{
					ChampMotDePasse.Clear();
				}
			}
		}
		/// <summary>Construit la vue et suit les changements du modèle pour purger le mot de passe.</summary>
		public VueSource()
		{
			InitializeComponent();
			// Detaching from the previous model stops it from keeping this view alive or calling
			// into a view it no longer feeds.
			DataContextChanged += (s, e) =>
			{
				ModeleSource ancien = e.OldValue as ModeleSource;
				if (ancien != null)
				{
					ancien.PropertyChanged -= ModeleChange;
				}
				ModeleSource nouveau = e.NewValue as ModeleSource;
				if (nouveau != null)
				{
					nouveau.PropertyChanged += ModeleChange;
				}
			};
		}
	}
}
