/*
 * Carries a DataBag and a flag through plain read-write properties with no checks, so Perime stays
 * null until it is set.
 */
using Core;

namespace ComptesAD.Interface.Ecrans
{
    /// <summary>
    /// Paramètres de l'écran d'aperçu.
    /// </summary>
    public sealed class ParametresApercu
    {
        private DataBag perime;
        private bool expire;

        public DataBag Perime
        {
            get { return perime; }
            set { perime = value; }
        }

        public bool Expire
        {
            get { return expire; }
            set { expire = value; }
        }
    }
}
