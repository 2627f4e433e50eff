/*
 * Code-behind for VueFin; its constructor only loads the XAML markup.
 */
namespace ComptesAD.App.Vues;

public partial class VueFin
{
    public VueFin() => InitializeComponent();
}
