namespace Core
{
    /// <summary>Objet qui s'écrit lui-même en JSON.</summary>
    public interface Serializable2
    {
        /// <summary>Écrit l'objet ; <paramref name="omitSensitive"/> demande d'omettre les champs sensibles.</summary>
        void Write(JsonWriter writer, bool omitSensitive);
    }
}
