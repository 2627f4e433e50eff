/*
 * Code-behind for VueJournaux; its constructor only loads the XAML markup.
 */
namespace ComptesAD.App.Vues;

public partial class VueJournaux
{
    public VueJournaux() => InitializeComponent();

}
