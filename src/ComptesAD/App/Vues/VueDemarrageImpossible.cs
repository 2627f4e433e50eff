/*
 * Code-behind for VueDemarrageImpossible; its constructor only loads the XAML markup.
 */
namespace ComptesAD.App.Vues;

public partial class VueDemarrageImpossible
{
    public VueDemarrageImpossible() => InitializeComponent();
}
