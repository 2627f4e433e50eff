/*
 * Builds every directory and file location the application uses, starting from an install mode,
 * optional explicit base and reports directories, and optional overrides for the shared and
 * per-user data roots. Create first resolves the base, local and reports directories. It then
 * derives the config, primary-file, log, cache, temp, backup and plugins paths beneath the base
 * tree, and the two user files beneath the local directory, before handing all twelve values to
 * the constructor. The object compares, hashes and prints by value over those twelve paths, and
 * can be copied with Clone or unpacked with Deconstruct.
 */
using System;
using System.Collections.Generic;
using System.IO;
using App.Commands;

namespace Core
{
	/// <summary>
	/// Chemins de l'application dérivés du répertoire de base et du répertoire local de l'utilisateur.
	/// </summary>
	public sealed class AppPaths : IEquatable<AppPaths>
	{
		
		/// <summary>
		/// Stores the values exactly as given, with no validation or normalisation; only Create
		/// resolves full paths and rejects bad input.
		/// </summary>
		public AppPaths
		(
			string baseDirectory, string primaryFile, string configDirectory, string reportsDirectory, string localDirectory, string logFile
			, string cacheDirectory, string tempDirectory, string backupDirectory, string pluginsDirectory, string userSettingsFile, string userStateFile
		) {
			this.BaseDirectory = baseDirectory; this.PrimaryFile = primaryFile; this.ConfigDirectory = configDirectory; this.ReportsDirectory = reportsDirectory; this.LocalDirectory = localDirectory; this.LogFile = logFile;
			this.CacheDirectory = cacheDirectory; this.TempDirectory = tempDirectory; this.BackupDirectory = backupDirectory; this.PluginsDirectory = pluginsDirectory; this.UserSettingsFile = userSettingsFile; this.UserStateFile = userStateFile;
		}
		/// <summary>
		/// The class is sealed, so this is always typeof(AppPaths); it still takes part in both
		/// Equals and GetHashCode.
		/// </summary>
		private System.Type EqualityContract => typeof(AppPaths);
		public string BaseDirectory { get; init; }
		
		public string PrimaryFile { get; init; }
		
		public string ConfigDirectory { get; init; }
		
		public string ReportsDirectory { get; init; }
		
		public string LocalDirectory { get; init; }
		
		public string LogFile { get; init; }
		
		public string CacheDirectory { get; init; }
		
		public string TempDirectory { get; init; }
		
		public string BackupDirectory { get; init; }
		
		public string PluginsDirectory { get; init; }
		
		/// <summary>
		/// Unlike the other properties, this one and UserStateFile can be set after construction.
		/// Because GetHashCode includes them, changing either one changes the instance's hash code.
		/// </summary>
		public string UserSettingsFile { get; set; }
		
		public string UserStateFile { get; set; }
		
		/// <summary>
		/// A null commonRoot or localRoot falls back to the matching Environment special folder;
		/// passing them in lets callers redirect both roots.
		/// </summary>
		public static AppPaths Create
		(
			global::Access.InstallMode mode, string baseDirectory, string reportsDirectory, string commonRoot = null, string localRoot = null
		) {
			
			string baseDir; 
			string localDir;
			string configDir;
			string reportsDir;
			
			// Both explicit arguments are checked before any other rule applies, so a rejected
			// prefix raises the exception with code 500 even in AllUsers mode; null or empty
			// candidates are skipped.
			foreach (string candidate in new[] { baseDirectory, reportsDirectory }) {
				if (!string.IsNullOrEmpty(candidate) && (candidate.StartsWith(global::Resources.Messages.gN(), global::System.StringComparison.Ordinal) || candidate.StartsWith(global::Resources.Messages.aeo(), StringComparison.Ordinal)))
					throw new ServiceException(global::Resources.Messages.aeP(), Localizer.Format(global::Resources.Messages.aep(), new object[] { candidate }), 500, null);
			}
			
			// The else on the next-but-one line belongs to the mode test. An AllUsers install with
			// no base directory throws; any other mode uses the shared data root plus the
			// application subfolder; an explicit value is made absolute against the current
			// directory.
			if (string.IsNullOrEmpty(baseDirectory))
				if (mode == global::Access.InstallMode.AllUsers)
					throw new ServiceException(global::Resources.Messages.aeQ(), Localizer.Translate(global::Resources.Messages.aeq()), 500, null);
				else baseDir = Path.Combine(commonRoot ?? System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), global::Resources.Messages.gS());
			else baseDir = Path.GetFullPath(baseDirectory);
			
			// Uses the same subfolder name as the default base directory, so with default roots
			// the two paths differ only by their root folder.
			localDir = Path.Combine(localRoot ?? System.Environment.GetFolderPath(
				System.Environment.SpecialFolder.LocalApplicationData
			), global::Resources.Messages.gS());
			
			// Example: with reportsDirectory empty, an AllUsers install puts reports under
			// baseDir, while any other mode puts them under localDir with a different subfolder
			// name.
			if (!string.IsNullOrEmpty(reportsDirectory))
				reportsDir = Path.GetFullPath(reportsDirectory);
			else if (mode == global::Access.InstallMode.AllUsers)
				reportsDir = Path.Combine(baseDir, global::Resources.Messages.PT());
			else reportsDir = Path.Combine(localDir, global::Resources.Messages.aeR());
			
			// Config must be computed before the plugins path, which is nested inside it.
			configDir = Path.Combine(baseDir, global::Resources.Messages.jZ());
			
			string primaryFile = Path.Combine(baseDir, global::Resources.Messages.aer());
			
			var pluginsDir = Path.Combine(configDir, global::Resources.Messages.aeU());
			// The argument order must match the constructor's parameter order. Log, cache, temp
			// and backup all sit directly under baseDir, and the two user files under localDir.
			return new AppPaths
			(
				baseDir                                                             , 
				primaryFile                                                         , 
				configDir                                                           , 
				reportsDir                                                          , 
				localDir                                                            , 
				Path.Combine(baseDir, global::Resources.Messages.aeS())             , 
				Path.Combine(baseDir, global::Resources.Messages.aes())             , 
				Path.Combine(baseDir, global::Resources.Messages.aeT())             , 
				Path.Combine(baseDir, global::Resources.Messages.aet())             , 
				pluginsDir                                                          , 
				Path.Combine(localDir, global::Resources.Messages.gv())             , 
				Path.Combine(localDir, global::Resources.Messages.gW())
			);
		}
		
		/// <summary>
		/// Output is two fixed message fragments, the member list, a space and a closing brace.
		/// </summary>
		public override string ToString() {
			
			var sb = new System.Text.StringBuilder();
			sb.Append(global::Resources.Messages.aeu());
			sb.Append(global::Resources.Messages.aeV());
			
			// PrintMembers always returns true, so the space before the closing brace is always
			// appended.
			if (this.PrintMembers(sb)) sb.Append(' ');
			
			sb.Append('}');
			return sb.ToString();
		}
		
		private bool PrintMembers(System.Text.StringBuilder builder) {
			// Throws InsufficientExecutionStackException when the stack is nearly exhausted
			// instead of overflowing it.
			global::System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
			builder.Append(global::Resources.Messages.aev());
			// Null properties append nothing, leaving only the surrounding label fragments.
			builder.Append(this.BaseDirectory);
			builder.Append(global::Resources.Messages.aeW());
			builder.Append(this.PrimaryFile);
			builder.Append(global::Resources.Messages.aew());
			builder.Append(this.ConfigDirectory);
			builder.Append(global::Resources.Messages.aeX());
			builder.Append(this.ReportsDirectory);
			builder.Append(global::Resources.Messages.aex());
			builder.Append(this.LocalDirectory);
			builder.Append(global::Resources.Messages.aeY());
			builder.Append(this.LogFile);
			builder.Append(global::Resources.Messages.aey());
			builder.Append(this.CacheDirectory);
			builder.Append(global::Resources.Messages.aeZ());
			builder.Append(this.TempDirectory);
			builder.Append(global::Resources.Messages.aez());
			builder.Append(this.BackupDirectory);
			builder.Append(global::Resources.Messages.aFA());
			builder.Append(this.PluginsDirectory);
			builder.Append(global::Resources.Messages.aFa());
			builder.Append(this.UserSettingsFile);
			builder.Append(global::Resources.Messages.aFB());
			builder.Append(this.UserStateFile);
			return true;
		}
		
		public static bool operator != (AppPaths left, AppPaths right) { return !(left == right); }
		/// <summary>
		/// Two null references are equal through ReferenceEquals; a null left operand with a
		/// non-null right operand yields false without calling Equals.
		/// </summary>
		public static bool operator == (AppPaths left, AppPaths right) { return ReferenceEquals(left, right) || left is not null && left.Equals(right); }
		public override int GetHashCode() {
			// Starts from the type's hash, then folds in each of the twelve properties in
			// declaration order with the same multiplier; null strings contribute 0.
			int hash = EqualityComparer<System.Type>.Default.GetHashCode(this.EqualityContract);
			hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(BaseDirectory);
			hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(PrimaryFile);
			hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ConfigDirectory);
			hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ReportsDirectory);
			hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(LocalDirectory);
			hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(LogFile);
			hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(CacheDirectory);
			hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(TempDirectory);
			hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(BackupDirectory);
			hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(PluginsDirectory);
			hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(UserSettingsFile);
			hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(UserStateFile);
			return hash;
		}
		public override bool Equals(object obj) {
			return Equals(obj as AppPaths); }
		/// <summary>
		/// Strings are compared with the default ordinal, case-sensitive comparer, so paths that
		/// differ only in letter case or separator style are not equal.
		/// </summary>
		public bool Equals(AppPaths other) {
			return ReferenceEquals(this, other) || other is not null && this.EqualityContract == other.EqualityContract && EqualityComparer<string>.Default.Equals(BaseDirectory, other.BaseDirectory) && EqualityComparer<string>.Default.Equals(PrimaryFile, other.PrimaryFile) && EqualityComparer<string>.Default.Equals(ConfigDirectory, other.ConfigDirectory) && EqualityComparer<string>.Default.Equals(ReportsDirectory, other.ReportsDirectory) && EqualityComparer<string>.Default.Equals(LocalDirectory, other.LocalDirectory) && EqualityComparer<string>.Default.Equals(LogFile, other.LogFile) && EqualityComparer<string>.Default.Equals(CacheDirectory, other.CacheDirectory) && EqualityComparer<string>.Default.Equals(TempDirectory, other.TempDirectory) && EqualityComparer<string>.Default.Equals(BackupDirectory, other.BackupDirectory) && EqualityComparer<string>.Default.Equals(PluginsDirectory, other.PluginsDirectory) && EqualityComparer<string>.Default.Equals(UserSettingsFile, other.UserSettingsFile) && EqualityComparer<string>.Default.Equals(UserStateFile, other.UserStateFile); }
		/// <summary>
		/// Copies every property, including the two settable ones, through the private copy
		/// constructor.
		/// </summary>
		public AppPaths Clone() => new AppPaths(this);
		
		/// <summary>
		/// Copies references only; because strings are immutable, the copy and the original can
		/// still diverge later through the settable user-file properties.
		/// </summary>
		private AppPaths(AppPaths original) {
			BaseDirectory = original.BaseDirectory; 
			PrimaryFile = original.PrimaryFile; 
			ConfigDirectory = original.ConfigDirectory; 
			ReportsDirectory = original.ReportsDirectory; 
			LocalDirectory = original.LocalDirectory; 
			LogFile = original.LogFile;
			CacheDirectory = original.CacheDirectory; 
			TempDirectory = original.TempDirectory; 
			BackupDirectory = original.BackupDirectory; 
			PluginsDirectory = original.PluginsDirectory; 
			UserSettingsFile = original.UserSettingsFile; 
			UserStateFile = original.UserStateFile; 
		}
		
		/// <summary>
		/// The out parameters follow the constructor's order, so positional deconstruction lines up
		/// with construction.
		/// </summary>
		public void Deconstruct
		(
			out string baseDirectory, out string primaryFile, out string configDirectory, out string reportsDirectory, out string localDirectory, out string logFile, out string cacheDirectory, out string tempDirectory, out string backupDirectory, out string pluginsDirectory, out string userSettingsFile, out string userStateFile
		) {
			baseDirectory = BaseDirectory; 
			primaryFile = PrimaryFile; 
			configDirectory = ConfigDirectory; 
			reportsDirectory = ReportsDirectory; 
			localDirectory = LocalDirectory; 
			logFile = LogFile; 
			cacheDirectory = CacheDirectory; 
			tempDirectory = TempDirectory; 
			backupDirectory = BackupDirectory; 
			pluginsDirectory = PluginsDirectory; 
			userSettingsFile = UserSettingsFile; 
			userStateFile = UserStateFile; 
		}
		
	}
}
