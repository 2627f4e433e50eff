/*
 * Code-behind for VueDemarrage; its constructor only loads the XAML markup.
 */
namespace ComptesAD.App.Vues;

public partial class VueDemarrage
{
    public VueDemarrage() => InitializeComponent();
}
