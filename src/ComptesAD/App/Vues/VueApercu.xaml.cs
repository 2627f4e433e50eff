/*
 * Code-behind for VueApercu; its constructor only loads the XAML markup.
 */
namespace ComptesAD.App.Vues;

public partial class VueApercu
{
    public VueApercu() => InitializeComponent();

}
