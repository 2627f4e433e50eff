/*
 * Code-behind for VueFiches; its constructor only loads the XAML markup.
 */
namespace ComptesAD.App.Vues;

public partial class VueFiches
{
    public VueFiches() => InitializeComponent();
}
