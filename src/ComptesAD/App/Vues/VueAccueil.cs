/*
 * Code-behind for VueAccueil; its constructor only loads the XAML markup.
 */
namespace ComptesAD.App.Vues;

public partial class VueAccueil
{
    public VueAccueil() => InitializeComponent();
}
