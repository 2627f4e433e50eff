using App.Commands;
using System;
using System.Windows.Markup;

namespace ComptesAD.App.Controles
{
    /// <summary>
    /// Extension de balise renvoyant le texte traduit d'une clé :
    /// <c>{l:Texte Cle=MaCle}</c> ou <c>{l:Texte MaCle}</c>.
    /// </summary>
    [MarkupExtensionReturnType(typeof(string))]
    public sealed class TexteExtension : MarkupExtension
    {
        [ConstructorArgument("cle")]
        public string   Cle          { get; set; } = "";

        public TexteExtension() { }
        public TexteExtension(string cle) { Cle = cle; }

        /// <summary>
        /// The text is looked up once, when the markup is loaded. The returned string is not
        /// refreshed afterwards.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider) => Localizer.Translate(Cle);
    }
}
