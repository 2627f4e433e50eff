/*
 * Code-behind for VueConfirmation; its constructor only loads the XAML markup.
 */
namespace ComptesAD.App.Vues;

public partial class VueConfirmation
{
    public VueConfirmation() => InitializeComponent();
}
