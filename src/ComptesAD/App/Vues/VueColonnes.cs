/*
 * Code-behind for VueColonnes; its constructor only loads the XAML markup.
 */
namespace ComptesAD.App.Vues;

public partial class VueColonnes
{
    public VueColonnes() => InitializeComponent();
}
