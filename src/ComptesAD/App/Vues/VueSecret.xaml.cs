using System.Windows;
using System.Windows.Controls;

namespace ComptesAD.App.Vues
{
	/// <summary>Rendu du secret courant.</summary>
	public partial class VueSecret : UserControl
	{
		/// <summary>Construit la vue.</summary>
		public VueSecret()
		{
			// Builds the visual tree declared in VueSecret.xaml before any use.
			InitializeComponent();
		}
	}
}
