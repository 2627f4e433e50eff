/*
 * Parses a command-line argument array into an immutable options object. Parse walks the items
 * left to right. Each item must begin with '-' or '/' and may carry a value after its first colon.
 * Otherwise the value is taken from the following item by a local helper that advances the same
 * index as the loop. Names are matched case-insensitively against resource-defined option names.
 * Unknown, removed, disabled or badly valued options throw ServiceException, and one rule across
 * options is checked after the loop.
 */
using System;
using System.Globalization;
namespace Directory
{
/// <summary>
/// Holds values that are fixed at construction and exposed only through accessor methods.
/// </summary>
public sealed class CommandLineOptions
{
	private readonly global::Access.InstallMode mode;

	private readonly bool force;

	private readonly string server;

	private readonly string database;

	private readonly string output;

	private readonly int depth;

	private readonly bool recursive;

	private readonly string filter;

	private readonly string prefix;

	private readonly string suffix;

	private readonly int timeoutMinutes;

	private readonly string tag;

	private readonly string domain;

	private readonly string directory;

	private readonly bool dryRun;

	private readonly bool verbose;

	public global::Access.InstallMode Mode()
	{
		return this.mode;
	}

	public bool Force()
	{
		return this.force;
	}

	public string Server()
	{
		return this.server;
	}

	public string Database()
	{
		return this.database;
	}

	public string Output()
	{
		return this.output;
	}

	public int Depth()
	{
		return this.depth;
	}

	public bool Recursive()
	{
		return this.recursive;
	}

	public string Filter()
	{
		return this.filter;
	}

	public string Prefix()
	{
		return this.prefix;
	}

	public string Suffix()
	{
		return this.suffix;
	}

	public int TimeoutMinutes()
	{
		return this.timeoutMinutes;
	}

	public string Tag()
	{
		return this.tag;
	}

	public string Domain()
	{
		return this.domain;
	}

	public string Directory()
	{
		return this.directory;
	}

	public bool DryRun()
	{
		return this.dryRun;
	}

	public bool Verbose()
	{
		return this.verbose;
	}

	/// <summary>
	/// Filter counts only when non-empty, while Domain counts whenever it is non-null. So Domain ""
	/// makes this true, but Filter "" does not.
	/// </summary>
	public bool HasCustomSettings()
	{
		return this.Verbose() || this.Recursive() || !string.IsNullOrEmpty(this.Filter()) || this.Depth() != 0 || this.Domain() != null;
	}

	/// <summary>
	/// The defaults match the starting values in Parse: CurrentUser mode, a 30-minute timeout, and
	/// null, false or zero for everything else.
	/// </summary>
	public CommandLineOptions(global::Access.InstallMode mode = global::Access.InstallMode.CurrentUser, bool force = false, string server = null, string database = null, string output = null, int depth = 0, bool recursive = false, string filter = null, string prefix = null, string suffix = null, int timeoutMinutes = 30, string tag = null, string domain = null, string directory = null, bool dryRun = false, bool verbose = false)
	{
		this.mode = mode;
		this.force = force;
		this.server = server;
		this.database = database;
		this.output = output;
		this.depth = depth;
		this.recursive = recursive;
		this.filter = filter;
		this.prefix = prefix;
		this.suffix = suffix;
		this.timeoutMinutes = timeoutMinutes;
		this.tag = tag;
		this.domain = domain;
		this.directory = directory;
		this.dryRun = dryRun;
		this.verbose = verbose;
	}

	public static string ProgramName
	{
		get
		{
			return global::App.Commands.Localizer.Translate(global::Resources.Messages.ProgramNameKey());
		}
	}

	private static global::Core.ServiceException RemovedOption(string option)
	{
		// The message is the formatted option text followed by a hint and then the program name,
		// joined by plain concatenation.
		return new global::Core.ServiceException(global::Resources.Messages.ArgumentErrorCode(), global::App.Commands.Localizer.Format(global::Resources.Messages.RemovedOptionFormat(), new object[]{option}) + global::Resources.Messages.RemovedOptionHint() + CommandLineOptions.ProgramName, 2, null);
	}

	private static global::Core.ServiceException InvalidArgument(string message)
	{
		return new global::Core.ServiceException(global::Resources.Messages.ArgumentErrorCode(), message, 2, null);
	}

	public static CommandLineOptions Parse(string[] args)
	{
		global::Access.InstallMode mode = global::Access.InstallMode.CurrentUser;
		bool force = false;
		string server = null;
		string database = null;
		string output = null;
		int depth = 0;
		bool recursive = false;
		string filter = null;
		string prefix = null;
		string suffix = null;
		int timeoutMinutes = 30;
		string tag = null;
		string domain = null;
		string directory = null;
		bool dryRun = false;
		bool verbose = false;
		int index = 0;
		// The index moves here and also inside ReadValue, so an option written as two items, such
		// as "-server srv1", consumes both of them in one pass.
		while (index < args.Length)
		{
			string argument = args[index];
			// && binds tighter than ||, so an item is rejected when it is shorter than 2
			// characters or starts with neither '-' nor '/'. "-" and "x" fail; "/x" passes.
			if (argument.Length < 2 || argument[0] != '-' && argument[0] != '/')
			{
				throw CommandLineOptions.InvalidArgument(global::App.Commands.Localizer.Format(global::Resources.Messages.NotAnOptionFormat(), new object[]
				{
					argument,
					CommandLineOptions.ProgramName
				}));
			}
			string name = argument.Substring(1);
			string value = null;
			int separator = name.IndexOf(':');
			// The colon must come after at least one character. "/mode:AllUsers" gives name "mode"
			// and value "AllUsers". "-:x" keeps the name ":x" with no value, and "-server:" gives
			// the value "".
			if (separator > 0)
			{
				value = name.Substring(separator + 1);
				name = name.Substring(0, separator);
			}
			index++;
			// The raw-case name is kept for error messages, and only the lowered key is compared.
			// A resource option name containing upper-case letters could therefore never match.
			string key = name.ToLowerInvariant();
			if (key == "?" || key == "h" || key == global::Resources.Messages.OptionAide() || key == global::Resources.Messages.OptionHelp())
			{
				// Help forms set dryRun instead of stopping, so later items are still parsed and
				// can still throw.
				dryRun = true;
			}
			else if (key == global::Resources.Messages.OptionMode())
			{
				string modeValue = ReadValue();
				// The mode value is compared ignoring case, and any value other than the two known
				// modes throws.
				if (string.Equals(modeValue, global::Resources.Messages.ModeCurrentUser(), StringComparison.OrdinalIgnoreCase))
				{
					mode = global::Access.InstallMode.CurrentUser;
				}
				else if (string.Equals(modeValue, global::Resources.Messages.ModeAllUsers(), StringComparison.OrdinalIgnoreCase))
				{
					mode = global::Access.InstallMode.AllUsers;
				}
				else
				{
					throw CommandLineOptions.InvalidArgument(global::App.Commands.Localizer.Format(global::Resources.Messages.InvalidModeFormat(), new object[]
					{
						modeValue
					}));
				}
			}
			else if (key == global::Resources.Messages.OptionForce())
			{
				// ReadFlag never takes the next item. "-force" means true, and "-force:value" must
				// be one of the true or false aliases.
				force = ReadFlag();
			}
			else if (key == global::Resources.Messages.OptionServer())
			{
				server = ReadValue();
			}
			else if (key == global::Resources.Messages.OptionDatabase())
			{
				database = ReadValue();
			}
			else if (key == global::Resources.Messages.OptionOutput())
			{
				output = ReadValue();
			}
			else if (key == global::Resources.Messages.OptionPrefix())
			{
				prefix = ReadValue();
			}
			else if (key == global::Resources.Messages.OptionSuffix())
			{
				string date = ReadValue();
				// The text is accepted if it parses either as a calendar date or as a date-time
				// offset. The original text is stored, not the parsed value.
				if (!global::Core.CalendarDate.TryParse(date).HasValue && !global::Core.DateTimeFormatting.TryParseDateTimeOffset(date).HasValue)
				{
					throw CommandLineOptions.InvalidArgument(global::App.Commands.Localizer.Format(global::Resources.Messages.InvalidDateFormat(), new object[]
					{
						date
					}));
				}
				suffix = date;
			}
			else if (key == global::Resources.Messages.OptionTimeout())
			{
				// NumberStyles.None rejects signs and whitespace, so "90" is accepted while "+5",
				// " 5", "0" and "1441" all throw.
				timeoutMinutes = ReadInt(1, 1440);
			}
			else if (key == global::Resources.Messages.OptionTag())
			{
				tag = ReadValue();
			}
			else if (key == global::Resources.Messages.OptionLanguage())
			{
				string language = ReadValue();
				// An unsupported language name throws, naming the value as given.
				if (!global::App.Commands.Localizer.IsSupportedLanguage(language))
				{
					throw CommandLineOptions.InvalidArgument(global::App.Commands.Localizer.Format(global::Resources.Messages.UnsupportedLanguageFormat(), new object[]
					{
						language
					}));
				}
			}
			else if (key == global::Resources.Messages.ObsoleteOption1() || key == global::Resources.Messages.ObsoleteOption2() || key == global::Resources.Messages.ObsoleteOption3() || key == global::Resources.Messages.ObsoleteOption4() || key == global::Resources.Messages.ObsoleteOption5() || key == global::Resources.Messages.ObsoleteOption6())
			{
				// The removed-option error quotes the whole item as typed, including its prefix
				// and any value.
				throw CommandLineOptions.RemovedOption(argument);
			}
			else if (key == global::Resources.Messages.OptionDisabled())
			{
				throw new global::Core.ServiceException(global::Resources.Messages.DisabledOptionCode(), global::App.Commands.Localizer.Translate(global::Resources.Messages.DisabledOptionKey()), 2, null);
			}
			else
			{
				throw CommandLineOptions.InvalidArgument(global::App.Commands.Localizer.Format(global::Resources.Messages.UnknownOptionFormat(), new object[]
				{
					argument,
					CommandLineOptions.ProgramName
				}));
			}

			// This local function captures the current iteration's value, name and the shared
			// index. An inline value wins, even when it is empty. Otherwise it consumes
			// args[index] and advances index, and it throws when no item is left.
			string ReadValue()
			{
				if (value != null)
				{
					return value;
				}
				if (index >= args.Length)
				{
					throw CommandLineOptions.InvalidArgument(global::App.Commands.Localizer.Format(global::Resources.Messages.MissingValueFormat(), new object[]
					{
						name,
						CommandLineOptions.ProgramName
					}));
				}
				return args[index++];
			}

			bool ReadFlag()
			{
				if (value == null)
				{
					return true;
				}
				if (string.Equals(value, global::Resources.Messages.TrueValue(), StringComparison.OrdinalIgnoreCase) || string.Equals(value, global::Resources.Messages.TrueAlias(), StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
				if (string.Equals(value, global::Resources.Messages.FalseValue(), StringComparison.OrdinalIgnoreCase) || string.Equals(value, global::Resources.Messages.FalseAlias(), StringComparison.OrdinalIgnoreCase))
				{
					return false;
				}
				throw CommandLineOptions.InvalidArgument(global::App.Commands.Localizer.Format(global::Resources.Messages.InvalidValueFormat(), new object[]
				{
					name,
					value
				}));
			}

			// The value passes through ReadValue, so it can be inline or the next item. Text that
			// does not parse and a number outside [minimum, maximum] both report the same
			// invalid-value error.
			int ReadInt(int minimum, int maximum)
			{
				string text = ReadValue();
				int number;
				if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out number) || number < minimum || number > maximum)
				{
					throw CommandLineOptions.InvalidArgument(global::App.Commands.Localizer.Format(global::Resources.Messages.InvalidValueFormat(), new object[]
					{
						name,
						text
					}));
				}
				return number;
			}
		}
		// This check runs after the loop, so -suffix is rejected without AllUsers mode no matter
		// where -mode appears.
		if (suffix != null && mode != global::Access.InstallMode.AllUsers)
		{
			throw CommandLineOptions.InvalidArgument(global::App.Commands.Localizer.Translate(global::Resources.Messages.SuffixRequiresAllUsersKey()));
		}
		return new CommandLineOptions(mode, force, server, database, output, depth, recursive, filter, prefix, suffix, timeoutMinutes, tag, domain, directory, dryRun, verbose);
	}
}
}
