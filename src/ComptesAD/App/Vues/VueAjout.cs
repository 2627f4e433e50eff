/*
 * Code-behind for VueAjout; its constructor only loads the XAML markup.
 */
namespace ComptesAD.App.Vues;

public partial class VueAjout
{
    public VueAjout() => InitializeComponent();
}
