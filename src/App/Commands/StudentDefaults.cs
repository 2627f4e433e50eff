namespace App.Commands
{
    public static class StudentDefaults
    {
        public const string StudentNameWithClassFormat = "Élève {classe} (géré par ComptesAD)";

        public const string StudentNameWaiting = "Élève en attente de classe (géré par ComptesAD)";

        public static bool FillMissingDefaults(Core.DataBag bag)
        {
            // Returns false when there is no defaults bag. Values that are null or whitespace are
            // filled in, and the result tells whether anything changed.
            Core.DataBag defaults = bag.Get(Resources.Messages.ey(), null) as Core.DataBag;
            if (defaults == null)
            {
                return false;
            }
            bool changed = false;
            if ((defaults.GetString(Resources.Messages.hw()) ?? Resources.Messages.a()).Trim().Length == 0)
            {
                defaults[Resources.Messages.hw()] = Resources.Messages.Uf();
                changed = true;
            }
            if ((defaults.GetString(Resources.Messages.hx()) ?? Resources.Messages.a()).Trim().Length == 0)
            {
                defaults[Resources.Messages.hx()] = Resources.Messages.UG();
                changed = true;
            }
            return changed;
        }
    }
}
