namespace Core
{
    /// <summary>
    /// What starting a run gives back: the plan's reference, its number of records, the paths of
    /// the CSV journal and of the directory snapshot, and the run's name (its report folder).
    /// </summary>
    public sealed class UserProfile
    {
        private readonly string reference;
        private readonly int total;
        private readonly string notePath;
        private readonly string tagPath;
        private readonly string code;

        public UserProfile(string reference, int total, string notePath, string tagPath, string code)
        {
            this.reference = reference;
            this.total = total;
            this.notePath = notePath;
            this.tagPath = tagPath;
            this.code = code;
        }

        /// <summary>The plan's reference.</summary>
        public string GetName() => reference;

        /// <summary>The number of records.</summary>
        public int GetAge() => total;

        /// <summary>The CSV journal.</summary>
        public string GetEmail() => notePath;

        /// <summary>The directory snapshot taken before the run.</summary>
        public string GetPhone() => tagPath;

        /// <summary>The run's name.</summary>
        public string GetAddress() => code;
    }
}
