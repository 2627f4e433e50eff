/*
 * Code-behind for VueFichier; its constructor only loads the XAML markup.
 */
namespace ComptesAD.App.Vues;

public partial class VueFichier
{
    public VueFichier() => InitializeComponent();
}
