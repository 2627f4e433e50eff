namespace Reporting2
{
    /// <summary>
    /// Soumission persistée avec son enregistrement d'exécution, pour la reprise.
    /// </summary>
    public sealed class ExecutionEnvelope : global::Core.Serializable2
    {
        private readonly global::App.Accounts.Submission info;
        /// <summary>Soumission enregistrée.</summary>
        public global::App.Accounts.Submission Info()
        {
            return info;
        }

        private readonly ExecutionRecord execution;
        /// <summary>Enregistrement d'exécution, null s'il est absent.</summary>
        public ExecutionRecord Execution
        {
            get
            {
                return execution;
            }
        }

        public ExecutionEnvelope(global::App.Accounts.Submission submission, ExecutionRecord execution)
        {
            this.info = submission;
            this.execution = execution;
        }

        /// <summary>Charge l'état depuis le fichier <paramref name="path"/>.</summary>
        /// <param name="files">Accès aux fichiers.</param>
        /// <param name="path">Chemin du fichier.</param>
        /// <returns>L'état chargé.</returns>
        public static ExecutionEnvelope Load(global::Core.FileSystem files, string path)
        {
            global::Core.DataBag bag;
            try
            {
                bag = global::Core.Json.ParseObject(files.ReadAllText(path));
            }
            catch (System.Exception ex) when (ex is global::Core.ServiceException or System.FormatException or System.InvalidCastException)
            {
                // Parse failures are rethrown as one service error that names the path. Exception
                // types not listed here reach the caller unchanged.
                throw new global::Core.ServiceException(Resources.Messages.amS(),
                    global::App.Commands.Localizer.Format(Resources.Messages.aNj(), new object[]{path}), 500, null);
            }

            global::Core.DataBag executionBag = bag.GetBag(Resources.Messages.adZ());
            // The execution object is removed before the rest is read as a submission, so
            // FromRecord never sees it.
            bag.Remove(Resources.Messages.adZ());
            return new ExecutionEnvelope(global::App.Accounts.Submission.FromRecord(bag), executionBag is null ? null : ExecutionRecord.Load(executionBag));
        }

        /// <summary>Persiste l'état dans le fichier <paramref name="path"/>.</summary>
        /// <param name="files">Accès aux fichiers.</param>
        /// <param name="path">Chemin du fichier.</param>
        public void Save(global::Core.FileSystem files, string path)
        {
            files.WriteAllText(path, global::Core.Json.Serialize(this, true), false);
        }

        /// <summary>Écrit la soumission et son enregistrement d'exécution dans le document JSON.</summary>
        public void Write(global::Core.JsonWriter writer, bool omitSensitive)
        {
            writer.BeginObject();
            this.Info().SerializeFields(writer);
            writer.WriteName(Resources.Messages.Ex()).Write<global::App.Accounts.Dossier>(this.Info().Links());
            // The references list goes under the key that ResumeState.ReadFileSummary counts as
            // entries.
            writer.WriteName(Resources.Messages.Ez()).Write<global::App.Accounts.Record>(this.Info().References());
            // The execution key is omitted when there is no record, and Load then gives a null
            // Execution.
            if (this.Execution is not null)
            {
                writer.WriteName(Resources.Messages.adZ()).Write(this.Execution);
            }

            writer.EndContainer();
        }
    }
}
