/*
 * Code-behind for VueApplication; its constructor only loads the XAML markup.
 */
namespace ComptesAD.App.Vues;

public partial class VueApplication
{
    public VueApplication() => InitializeComponent();
}
