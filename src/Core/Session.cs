namespace Core
{
    /// <summary>Contexte d'une exécution : le domaine, les paramètres, la clé et le renouvellement du bail.</summary>
    public sealed class Session
    {
        private readonly global::Models.Document owner;
        private readonly global::Models.RootSettings policy;
        private readonly bool autoRenew;

        public Session(global::Models.Document owner, global::Models.RootSettings policy, global::App.Commands.SigningKey secret, bool autoRenew)
        {
            this.owner = owner;
            this.policy = policy;
            this.Secret = secret;
            this.autoRenew = autoRenew;
        }

        public global::Models.Document GetOwner() => this.owner;

        public global::Models.RootSettings GetPolicy() => this.policy;

        public bool GetAutoRenew() => this.autoRenew;

        public global::App.Commands.SigningKey Secret { get; }
    }
}
