using System.Windows;
using System.Windows.Controls;

namespace ComptesAD.App.Vues
{
	/// <summary>Panneau de réglages.</summary>
	public partial class VueReglages : UserControl
	{
		/// <summary>Construit la vue.</summary>
		public VueReglages()
		{
			// Builds the visual tree declared in VueReglages.xaml before any use.
			InitializeComponent();
		}
	}
}
