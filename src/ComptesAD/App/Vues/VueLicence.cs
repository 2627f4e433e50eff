/*
 * Code-behind for VueLicence; its constructor only loads the XAML markup.
 */
namespace ComptesAD.App.Vues;

public partial class VueLicence
{
    public VueLicence() => InitializeComponent();
}
