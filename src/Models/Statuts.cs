/*
 * Immutable settings records, each written as one JSON object and read back from a
 * Core.FieldReader. A static Read pulls each field by key and passes it to the constructor, which
 * stores it in a readonly field; Write emits the same keys through a Core.JsonWriter between
 * BeginObject and EndContainer. Enum fields are written as the text from
 * Access.EnumLabels.GetLabel and read back by passing the matching LabelsFor...FindCode lookup to
 * GetItems. In NameSettings, ExtendedSettings and TimingSettings, optional fields are kept as
 * nullables: they are read only when the reader Has the key and written only when set, while their
 * getters supply a fallback and a Has... property reports presence. RootSettings joins the
 * sections: FromBag wraps a Core.DataBag in a FieldReader, and Read hands each nested object to
 * the matching type's Read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Models
{
    /// <summary>
    /// Target is written as GetLabel's text and read back through LabelsForQ.FindCode. Both must
    /// agree on the label for a value to read back as the same member.
    /// </summary>
    public sealed class ScopedValue : Core.Serializable2
    {
        /// <summary>
        /// Reads Target by matching its text against the LabelsForQ table and Count as an int, both
        /// from the reader it is given; ItemSettings.Read supplies that reader from the object
        /// under its scope key.
        /// </summary>
        public static ScopedValue Read(Core.FieldReader reader)
        {
            return new ScopedValue(reader.GetItems<Access.NamingMode>(Resources.Messages.TargetKey(), new Func<string, Access.NamingMode?>(Access.EnumLabels.LabelsForQ.FindCode)), reader.GetInt(Resources.Messages.CountKey()));
        }
        /// <summary>
        /// Writes exactly the two keys Read takes, Target as its label text and Count as a number,
        /// so the output can be read back by Read.
        /// </summary>
        public void Write(Core.JsonWriter writer, bool omitSensitive)
        {
            writer.BeginObject();
            writer.WriteName(Resources.Messages.TargetKey()).WriteString(Access.EnumLabels.GetLabel(this.Target));
            writer.WriteName(Resources.Messages.CountKey()).Write(this.Count);
            writer.EndContainer();
        }
        public ScopedValue(Access.NamingMode target, int count)
        {
            this.target = target;
            this.count = count;
        }
        public Access.NamingMode Target
        {
            get
            {
                return this.target;
            }
        }
        public int Count
        {
            get
            {
                return this.count;
            }
        }
        private readonly Access.NamingMode target;
        private readonly int count;
    }
    /// <summary>
    /// Item-level settings: a label, two Access.LoginFormat identifiers, a limit, a nested
    /// ScopedValue, an Access.RenamePolicy option and a tag list, all set once in the constructor.
    /// </summary>
    public sealed class ItemSettings : Core.Serializable2
    {
        /// <summary>
        /// Every key here is read without a Has check. PrimaryId and SecondaryId share the
        /// LabelsForLowerP table and the option uses LabelsForLowerQ. The scope is parsed by
        /// passing the nested object under ScopeKey to ScopedValue.Read.
        /// </summary>
        public static ItemSettings Read(Core.FieldReader reader)
        {
            return new ItemSettings(reader.GetString(Resources.Messages.LabelKey()), reader.GetItems<Access.LoginFormat>(Resources.Messages.PrimaryIdKey(), new Func<string, Access.LoginFormat?>(Access.EnumLabels.LabelsForLowerP.FindCode)), reader.GetItems<Access.LoginFormat>(Resources.Messages.SecondaryIdKey(), new Func<string, Access.LoginFormat?>(Access.EnumLabels.LabelsForLowerP.FindCode)), reader.GetInt(Resources.Messages.LimitKey()), ScopedValue.Read(reader.GetObject(Resources.Messages.ScopeKey())), reader.GetItems<Access.RenamePolicy>(Resources.Messages.OptionKey(), new Func<string, Access.RenamePolicy?>(Access.EnumLabels.LabelsForLowerQ.FindCode)), reader.GetStringList(Resources.Messages.ItemTagsKey()));
        }
        public void Write(Core.JsonWriter writer, bool omitSensitive)
        {
            writer.BeginObject();
            writer.WriteName(Resources.Messages.LabelKey()).WriteString(this.Label);
            // Both identifiers are written through the LoginFormat overload of GetLabel, which
            // must stay in step with the single LabelsForLowerP table Read uses for both.
            writer.WriteName(Resources.Messages.PrimaryIdKey()).WriteString(Access.EnumLabels.GetLabel(this.PrimaryId));
            writer.WriteName(Resources.Messages.SecondaryIdKey()).WriteString(Access.EnumLabels.GetLabel(this.SecondaryId));
            writer.WriteName(Resources.Messages.LimitKey()).Write(this.Limit);
            // Read expects this value as a nested object under ScopeKey and parses it with
            // ScopedValue.Read.
            writer.WriteName(Resources.Messages.ScopeKey()).Write(this.Scope);
            writer.WriteName(Resources.Messages.OptionKey()).WriteString(Access.EnumLabels.GetLabel(this.Option));
            // The tag list goes under ItemTagsKey, which is not the TagsKey that RootSettings uses
            // for its own list, so the two lists stay apart.
            writer.WriteName(Resources.Messages.ItemTagsKey()).Write(this.Tags);
            writer.EndContainer();
        }
        public ItemSettings(string label, Access.LoginFormat primaryId, Access.LoginFormat secondaryId, int limit, ScopedValue scope, Access.RenamePolicy option, IReadOnlyList<string> tags)
        {
            this.label = label;
            this.primaryId = primaryId;
            this.secondaryId = secondaryId;
            this.limit = limit;
            this.scope = scope;
            this.option = option;
            this.tags = tags;
        }
        public string Label
        {
            get
            {
                return this.label;
            }
        }
        public Access.LoginFormat PrimaryId
        {
            get
            {
                return this.primaryId;
            }
        }
        public Access.LoginFormat SecondaryId
        {
            get
            {
                return this.secondaryId;
            }
        }
        public int Limit
        {
            get
            {
                return this.limit;
            }
        }
        public ScopedValue Scope
        {
            get
            {
                return this.scope;
            }
        }
        public Access.RenamePolicy Option
        {
            get
            {
                return this.option;
            }
        }
        public IReadOnlyList<string> Tags
        {
            get
            {
                return this.tags;
            }
        }
        private readonly string label;
        private readonly Access.LoginFormat primaryId;
        private readonly Access.LoginFormat secondaryId;
        private readonly int limit;
        private readonly ScopedValue scope;
        private readonly Access.RenamePolicy option;
        private readonly IReadOnlyList<string> tags;
    }
    /// <summary>
    /// Label settings: a name, an enabled flag, a prefix and a suffix, all required on read.
    /// </summary>
    public sealed class LabelSettings : Core.Serializable2
    {
        public static LabelSettings Read(Core.FieldReader reader)
        {
            // The name is under dW, the key the settings validator reads here (NameKey is a plan step's).
            return new LabelSettings(reader.GetString(Resources.Messages.dW()), reader.GetBool(Resources.Messages.EnabledKey()), reader.GetString(Resources.Messages.PrefixKey()), reader.GetString(Resources.Messages.SuffixKey()));
        }
        public void Write(Core.JsonWriter writer, bool omitSensitive)
        {
            writer.BeginObject();
            // Uses the same dW key as Read, so a written name reads back into Name.
            writer.WriteName(Resources.Messages.dW()).WriteString(this.Name);
            writer.WriteName(Resources.Messages.EnabledKey()).Write(this.Enabled);
            writer.WriteName(Resources.Messages.PrefixKey()).WriteString(this.Prefix);
            writer.WriteName(Resources.Messages.SuffixKey()).WriteString(this.Suffix);
            writer.EndContainer();
        }
        public LabelSettings(string name, bool enabled, string prefix, string suffix)
        {
            this.name = name;
            this.enabled = enabled;
            this.prefix = prefix;
            this.suffix = suffix;
        }
        public string Name
        {
            get
            {
                return this.name;
            }
        }
        public bool Enabled
        {
            get
            {
                return this.enabled;
            }
        }
        public string Prefix
        {
            get
            {
                return this.prefix;
            }
        }
        public string Suffix
        {
            get
            {
                return this.suffix;
            }
        }
        private readonly string name;
        private readonly bool enabled;
        private readonly string prefix;
        private readonly string suffix;
    }
    /// <summary>
    /// Holds a single Access.ActivityState, read through the LabelsForU table and written as its
    /// GetLabel text.
    /// </summary>
    public sealed class WrapperSettings : Core.Serializable2
    {
        public static WrapperSettings Read(Core.FieldReader reader)
        {
            return new WrapperSettings(reader.GetItems<Access.ActivityState>(Resources.Messages.InnerKey(), new Func<string, Access.ActivityState?>(Access.EnumLabels.LabelsForU.FindCode)));
        }
        public void Write(Core.JsonWriter writer, bool omitSensitive)
        {
            writer.BeginObject();
            writer.WriteName(Resources.Messages.InnerKey()).WriteString(Access.EnumLabels.GetLabel(this.Inner));
            writer.EndContainer();
        }
        public WrapperSettings(Access.ActivityState inner)
        {
            this.inner = inner;
        }
        public Access.ActivityState Inner
        {
            get
            {
                return this.inner;
            }
        }
        private readonly Access.ActivityState inner;
    }
    /// <summary>
    /// Naming settings: the kind and two flags are required, while the level and the alias are
    /// optional, and an absent value stays distinct from any stored one.
    /// </summary>
    public sealed class NameSettings : Core.Serializable2
    {
        public static NameSettings Read(Core.FieldReader reader)
        {
            // Kind uses the LabelsForR table and the level uses LabelsForLowerR, so a label from
            // one table is not looked up in the other.
            Access.PasswordStrength kind = reader.GetItems<Access.PasswordStrength>(Resources.Messages.KindKey(), new Func<string, Access.PasswordStrength?>(Access.EnumLabels.LabelsForR.FindCode));
            bool isEnabled = reader.GetBool(Resources.Messages.IsEnabledKey());
            bool isHidden = reader.GetBool(Resources.Messages.IsHiddenKey());
            Access.NamingLevel? level;
            // The level is parsed only when its key exists; otherwise it stays null, HasLevel is
            // false and Write leaves the key out again.
            if (!reader.Has(Resources.Messages.LevelKey()))
            {
                level = default(Access.NamingLevel?);
            }
            else
            {
                level = new Access.NamingLevel?(reader.GetItems<Access.NamingLevel>(Resources.Messages.LevelKey(), new Func<string, Access.NamingLevel?>(Access.EnumLabels.LabelsForLowerR.FindCode)));
            }
            // The alias comes from LabelKey when present and is null otherwise; that null is what
            // lets the Alias getter fall back to the default text.
            return new NameSettings(kind, isEnabled, isHidden, level, reader.Has(Resources.Messages.LabelKey()) ? reader.GetString(Resources.Messages.LabelKey()) : null);
        }
        public void Write(Core.JsonWriter writer, bool omitSensitive)
        {
            writer.BeginObject();
            writer.WriteName(Resources.Messages.KindKey()).WriteString(Access.EnumLabels.GetLabel(this.Kind));
            writer.WriteName(Resources.Messages.IsEnabledKey()).Write(this.IsEnabled);
            writer.WriteName(Resources.Messages.IsHiddenKey()).Write(this.IsHidden);
            // Tests the stored nullable rather than Level, which never returns null, so an absent
            // level stays absent after a write and a later read.
            if (this.level != null)
            {
                writer.WriteName(Resources.Messages.LevelKey()).WriteString(Access.EnumLabels.GetLabel(this.level.Value));
            }
            // Writes the stored alias, not the Alias property, so the fallback from DefaultAlias
            // is never written out and HasAlias is still false after a read back.
            if (this.alias != null)
            {
                writer.WriteName(Resources.Messages.LabelKey()).WriteString(this.alias);
            }
            writer.EndContainer();
        }
        /// <summary>
        /// level and alias default to null, so callers that leave them out get an object whose
        /// HasLevel and HasAlias are both false.
        /// </summary>
        public NameSettings(Access.PasswordStrength kind, bool isEnabled, bool isHidden, Access.NamingLevel? level = null, string alias = null)
        {
            this.kind = kind;
            this.isEnabled = isEnabled;
            this.isHidden = isHidden;
            this.level = level;
            this.alias = alias;
        }
        public Access.PasswordStrength Kind
        {
            get
            {
                return this.kind;
            }
        }
        public bool IsEnabled
        {
            get
            {
                return this.isEnabled;
            }
        }
        public bool IsHidden
        {
            get
            {
                return this.isHidden;
            }
        }
        /// <summary>
        /// With no level stored this returns default(Access.NamingLevel), the enum's zero value;
        /// use HasLevel to tell that apart from a stored zero value.
        /// </summary>
        public Access.NamingLevel Level
        {
            get
            {
                return this.level.GetValueOrDefault();
            }
        }
        public bool HasLevel
        {
            get
            {
                return this.level != null;
            }
        }
        /// <summary>
        /// Example: built with a null alias, Alias returns Resources.Messages.DefaultAlias() and
        /// HasAlias is false; built with a non-null alias, both Alias and Write use that stored
        /// text.
        /// </summary>
        public string Alias
        {
            get
            {
                return this.alias ?? Resources.Messages.DefaultAlias();
            }
        }
        public bool HasAlias
        {
            get
            {
                return this.alias != null;
            }
        }
        /// <summary>
        /// True when the enabled flag is set or the level equals NamingLevel.Always. An absent
        /// level compares as the enum's zero value, so it counts only if Always is that zero value.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return this.IsEnabled || this.Level == Access.NamingLevel.Always;
            }
        }
        public const string Pattern = "{P}{n}{jj}{mm}{aaaa}";
        private readonly Access.PasswordStrength kind;
        private readonly bool isEnabled;
        private readonly bool isHidden;
        private readonly Access.NamingLevel? level;
        private readonly string alias;
    }
    /// <summary>
    /// Extended settings: title, description, owner and code strings plus a category are required,
    /// while the visibility flag and the rank are optional.
    /// </summary>
    public sealed class ExtendedSettings : Core.Serializable2
    {
        public static ExtendedSettings Read(Core.FieldReader reader)
        {
            string title = reader.GetString(Resources.Messages.TitleKey());
            string description = reader.GetString(Resources.Messages.DescriptionKey());
            string owner = reader.GetString(Resources.Messages.OwnerKey());
            // The code is under akf, the key the settings validator reads here (CodeKey is a plan step's).
            string code = reader.GetString(Resources.Messages.akf());
            bool? isVisible;
            // Visibility is read only when its key exists. Left null, IsVisible reports true and
            // Write omits the key.
            if (!reader.Has(Resources.Messages.VisibleKey()))
            {
                isVisible = default(bool?);
            }
            else
            {
                isVisible = new bool?(reader.GetBool(Resources.Messages.VisibleKey()));
            }
            // Category uses the LabelsForT table and rank uses LabelsForLowerT.
            Access.CopyOptions category = reader.GetItems<Access.CopyOptions>(Resources.Messages.CategoryKey(), new Func<string, Access.CopyOptions?>(Access.EnumLabels.LabelsForT.FindCode));
            Access.HomeFolderPolicy? rank;
            // The rank is parsed only when its key exists; otherwise it stays null and HasRank is
            // false.
            if (!reader.Has(Resources.Messages.RankKey()))
            {
                rank = default(Access.HomeFolderPolicy?);
            }
            else
            {
                rank = new Access.HomeFolderPolicy?(reader.GetItems<Access.HomeFolderPolicy>(Resources.Messages.RankKey(), new Func<string, Access.HomeFolderPolicy?>(Access.EnumLabels.LabelsForLowerT.FindCode)));
            }
            return new ExtendedSettings(title, description, owner, code, isVisible, category, rank);
        }
        public void Write(Core.JsonWriter writer, bool omitSensitive)
        {
            writer.BeginObject();
            writer.WriteName(Resources.Messages.TitleKey()).WriteString(this.Title);
            writer.WriteName(Resources.Messages.DescriptionKey()).WriteString(this.Description);
            writer.WriteName(Resources.Messages.OwnerKey()).WriteString(this.Owner);
            // Written under akf so the code lands on the same key Read takes it from.
            writer.WriteName(Resources.Messages.akf()).WriteString(this.Code);
            // Tests the stored nullable rather than IsVisible, so an absent flag is not written as
            // an explicit true.
            if (this.isVisible != null)
            {
                writer.WriteName(Resources.Messages.VisibleKey()).Write(this.isVisible.Value);
            }
            writer.WriteName(Resources.Messages.CategoryKey()).WriteString(Access.EnumLabels.GetLabel(this.Category));
            // Same rule for the rank: an absent rank is not written as the enum's zero value.
            if (this.rank != null)
            {
                writer.WriteName(Resources.Messages.RankKey()).WriteString(Access.EnumLabels.GetLabel(this.rank.Value));
            }
            writer.EndContainer();
        }
        /// <summary>
        /// Builds the copy from IsVisible and Rank, which replace nulls with their fallbacks, so
        /// the clone always has HasVisible and HasRank true and its Write emits both keys. Example:
        /// a source read without the visibility key gives a clone whose flag is stored, and
        /// written, as true.
        /// </summary>
        public ExtendedSettings Clone()
        {
            return new ExtendedSettings(this.Title, this.Description, this.Owner, this.Code, new bool?(this.IsVisible), this.Category, new Access.HomeFolderPolicy?(this.Rank));
        }
        public ExtendedSettings(string title, string description, string owner, string code, bool? isVisible, Access.CopyOptions category, Access.HomeFolderPolicy? rank)
        {
            this.title = title;
            this.description = description;
            this.owner = owner;
            this.code = code;
            this.isVisible = isVisible;
            this.category = category;
            this.rank = rank;
        }
        public string Title
        {
            get
            {
                return this.title;
            }
        }
        public string Description
        {
            get
            {
                return this.description;
            }
        }
        public string Owner
        {
            get
            {
                return this.owner;
            }
        }
        public string Code
        {
            get
            {
                return this.code;
            }
        }
        /// <summary>
        /// Example: no stored flag gives true, a stored true gives true, and only a stored false
        /// gives false.
        /// </summary>
        public bool IsVisible
        {
            get
            {
                return this.isVisible.GetValueOrDefault(true);
            }
        }
        public bool HasVisible
        {
            get
            {
                return this.isVisible != null;
            }
        }
        public Access.CopyOptions Category
        {
            get
            {
                return this.category;
            }
        }
        /// <summary>
        /// With no rank stored this returns default(Access.HomeFolderPolicy); HasRank tells that
        /// apart from a stored zero value.
        /// </summary>
        public Access.HomeFolderPolicy Rank
        {
            get
            {
                return this.rank.GetValueOrDefault();
            }
        }
        public bool HasRank
        {
            get
            {
                return this.rank != null;
            }
        }
        private readonly string title;
        private readonly string description;
        private readonly string owner;
        private readonly string code;
        private readonly Access.CopyOptions category;
        private readonly bool? isVisible;
        private readonly Access.HomeFolderPolicy? rank;
    }
    /// <summary>
    /// Holds a required maximum count and a strict flag, written back under the same keys Read
    /// takes them from.
    /// </summary>
    public sealed class LimitSettings : Core.Serializable2
    {
        public static LimitSettings Read(Core.FieldReader reader)
        {
            return new LimitSettings(reader.GetInt(Resources.Messages.MaxCountKey()), reader.GetBool(Resources.Messages.StrictKey()));
        }
        public void Write(Core.JsonWriter writer, bool omitSensitive)
        {
            writer.BeginObject();
            writer.WriteName(Resources.Messages.MaxCountKey()).Write(this.MaxCount);
            writer.WriteName(Resources.Messages.StrictKey()).Write(this.IsStrict);
            writer.EndContainer();
        }
        public LimitSettings(int maxCount, bool isStrict)
        {
            this.maxCount = maxCount;
            this.isStrict = isStrict;
        }
        public int MaxCount
        {
            get
            {
                return this.maxCount;
            }
        }
        public bool IsStrict
        {
            get
            {
                return this.isStrict;
            }
        }
        private readonly int maxCount;
        private readonly bool isStrict;
    }
    /// <summary>
    /// Timing settings: five required ints, plus a maximum and a minimum wait that are optional and
    /// get fallbacks in their getters.
    /// </summary>
    public sealed class TimingSettings : Core.Serializable2
    {
        public static TimingSettings Read(Core.FieldReader reader)
        {
            int startDelay = reader.GetInt(Resources.Messages.StartDelayKey());
            int endDelay = reader.GetInt(Resources.Messages.EndDelayKey());
            int retryCount = reader.GetInt(Resources.Messages.RetryCountKey());
            int timeout = reader.GetInt(Resources.Messages.TimeoutKey());
            int interval = reader.GetInt(Resources.Messages.IntervalKey());
            int? maxWait;
            // Each wait is parsed only when its key exists and is otherwise left null.
            if (!reader.Has(Resources.Messages.MaxWaitKey()))
            {
                maxWait = default(int?);
            }
            else
            {
                maxWait = new int?(reader.GetInt(Resources.Messages.MaxWaitKey()));
            }
            int? minWait;
            if (!reader.Has(Resources.Messages.MinWaitKey()))
            {
                minWait = default(int?);
            }
            else
            {
                minWait = new int?(reader.GetInt(Resources.Messages.MinWaitKey()));
            }
            return new TimingSettings(startDelay, endDelay, retryCount, timeout, interval, maxWait, minWait);
        }
        public void Write(Core.JsonWriter writer, bool omitSensitive)
        {
            writer.BeginObject();
            writer.WriteName(Resources.Messages.StartDelayKey()).Write(this.StartDelay);
            writer.WriteName(Resources.Messages.EndDelayKey()).Write(this.EndDelay);
            writer.WriteName(Resources.Messages.RetryCountKey()).Write(this.RetryCount);
            writer.WriteName(Resources.Messages.TimeoutKey()).Write(this.Timeout);
            writer.WriteName(Resources.Messages.IntervalKey()).Write(this.Interval);
            // Tests the stored nullables, so the getters' fallbacks of 30 and 20 are never written
            // and an absent wait stays absent after a round trip.
            if (this.maxWait != null)
            {
                writer.WriteName(Resources.Messages.MaxWaitKey()).Write(this.maxWait.Value);
            }
            if (this.minWait != null)
            {
                writer.WriteName(Resources.Messages.MinWaitKey()).Write(this.minWait.Value);
            }
            writer.EndContainer();
        }
        public TimingSettings(int startDelay, int endDelay, int retryCount, int timeout, int interval, int? maxWait, int? minWait)
        {
            this.startDelay = startDelay;
            this.endDelay = endDelay;
            this.retryCount = retryCount;
            this.timeout = timeout;
            this.interval = interval;
            this.maxWait = maxWait;
            this.minWait = minWait;
        }
        public int StartDelay
        {
            get
            {
                return this.startDelay;
            }
        }
        public int EndDelay
        {
            get
            {
                return this.endDelay;
            }
        }
        public int RetryCount
        {
            get
            {
                return this.retryCount;
            }
        }
        public int Timeout
        {
            get
            {
                return this.timeout;
            }
        }
        public int Interval
        {
            get
            {
                return this.interval;
            }
        }
        /// <summary>
        /// Example: with no stored value MaxWait returns 30; with a stored 45 it returns 45.
        /// </summary>
        public int MaxWait
        {
            get
            {
                return this.maxWait.GetValueOrDefault(30);
            }
        }
        /// <summary>
        /// Falls back to 20 when absent. Nothing here compares it with MaxWait, so a stored minWait
        /// of 40 with no maxWait yields MinWait 40 and MaxWait 30.
        /// </summary>
        public int MinWait
        {
            get
            {
                return this.minWait.GetValueOrDefault(20);
            }
        }
        private readonly int startDelay;
        private readonly int endDelay;
        private readonly int retryCount;
        private readonly int timeout;
        private readonly int interval;
        private readonly int? maxWait;
        private readonly int? minWait;
    }
    /// <summary>
    /// Top-level settings: a version, the nested sections, a bag of extra sections, a tag list and
    /// two ints, each read by key and written back under the same keys.
    /// </summary>
    public sealed class RootSettings : Core.Serializable2
    {
        public int Version
        {
            get
            {
                return this.version;
            }
        }
        public LabelPair Metadata
        {
            get
            {
                return this.metadata;
            }
        }
        public FlaggedText Connection
        {
            get
            {
                return this.connection;
            }
        }
        public ScopedEntry Cache
        {
            get
            {
                return this.cache;
            }
        }
        public ServiceSetting Security
        {
            get
            {
                return this.security;
            }
        }
        public ItemSettings Items
        {
            get
            {
                return this.items;
            }
        }
        public LabelSettings Labels
        {
            get
            {
                return this.labels;
            }
        }
        public WrapperSettings Wrapper
        {
            get
            {
                return this.wrapper;
            }
        }
        public NameSettings Names
        {
            get
            {
                return this.names;
            }
        }
        public ExtendedSettings Extended
        {
            get
            {
                return this.extended;
            }
        }
        public LimitSettings Limits
        {
            get
            {
                return this.limits;
            }
        }
        public TimingSettings Timing
        {
            get
            {
                return this.timing;
            }
        }
        public Core.DataBag Extras
        {
            get
            {
                return this.extras;
            }
        }
        public IReadOnlyList<string> Tags
        {
            get
            {
                return this.tags;
            }
        }
        public int MaxParallel
        {
            get
            {
                return this.maxParallel;
            }
        }
        public int BatchSize
        {
            get
            {
                return this.batchSize;
            }
        }
        /// <summary>
        /// Wraps the bag in a FieldReader built with the root path, a fixed 500 and the root error
        /// code, then parses it with Read.
        /// </summary>
        public static RootSettings FromBag(Core.DataBag bag)
        {
            return Read(new Core.FieldReader(bag, Resources.Messages.RootPath(), 500, Resources.Messages.RootErrorCode()));
        }
        public static RootSettings Read(Core.FieldReader reader)
        {
            // A missing extras key yields a new empty DataBag, so an absent section and an empty
            // one both read as an empty bag.
            Core.DataBag extras = reader.GetValuesOfOrNull(Resources.Messages.ExtrasKey()) ?? new Core.DataBag();
            // Each extras value must itself be a DataBag. The first one that is not aborts the
            // read with the exception from BuildRequest, whose message ends with that entry's key.
            // This check runs before any other field is read.
            foreach (KeyValuePair<string, object> entry in extras)
            {
                if (entry.Value as Core.DataBag == null)
                {
                    throw reader.BuildRequest(Resources.Messages.InvalidExtraMessage() + entry.Key, null);
                }
            }
            // Sections are read in constructor order and each nested object goes to its type's
            // Read. Extras are stored as extras.Clone() rather than as the bag iterated above.
            // Missing tags become an empty array, so Tags is not null after a read. Version,
            // MaxParallel and BatchSize are plain ints with no range check here.
            return new RootSettings(reader.GetInt(Resources.Messages.VersionKey()), LabelPair.Read(reader.GetObject(Resources.Messages.MetadataKey())), FlaggedText.Read(reader.GetObject(Resources.Messages.ConnectionKey())), ScopedEntry.Read(reader.GetObject(Resources.Messages.CacheKey())), ServiceSetting.Read(reader.GetObject(Resources.Messages.SecurityKey())), ItemSettings.Read(reader.GetObject(Resources.Messages.ItemsKey())), LabelSettings.Read(reader.GetObject(Resources.Messages.LabelsKey())), WrapperSettings.Read(reader.GetObject(Resources.Messages.WrapperKey())), NameSettings.Read(reader.GetObject(Resources.Messages.NamesKey())), ExtendedSettings.Read(reader.GetObject(Resources.Messages.ExtendedKey())), LimitSettings.Read(reader.GetObject(Resources.Messages.LimitsKey())), TimingSettings.Read(reader.GetObject(Resources.Messages.TimingKey())), extras.Clone(), reader.GetStringListOrNull(Resources.Messages.TagsKey()) ?? new string[0], reader.GetInt(Resources.Messages.MaxParallelKey()), reader.GetInt(Resources.Messages.BatchSizeKey()));
        }
        /// <summary>
        /// Writes every key Read takes. Tags and extras are written even when empty, so input that
        /// lacked those keys gains them after a round trip.
        /// </summary>
        public void Write(Core.JsonWriter writer, bool omitSensitive)
        {
            writer.BeginObject();
            writer.WriteName(Resources.Messages.VersionKey()).Write(this.Version);
            writer.WriteName(Resources.Messages.MetadataKey()).Write(this.Metadata);
            writer.WriteName(Resources.Messages.ConnectionKey()).Write(this.Connection);
            writer.WriteName(Resources.Messages.CacheKey()).Write(this.Cache);
            writer.WriteName(Resources.Messages.SecurityKey()).Write(this.Security);
            writer.WriteName(Resources.Messages.ItemsKey()).Write(this.Items);
            writer.WriteName(Resources.Messages.LabelsKey()).Write(this.Labels);
            writer.WriteName(Resources.Messages.WrapperKey()).Write(this.Wrapper);
            writer.WriteName(Resources.Messages.NamesKey()).Write(this.Names);
            writer.WriteName(Resources.Messages.ExtendedKey()).Write(this.Extended);
            writer.WriteName(Resources.Messages.LimitsKey()).Write(this.Limits);
            writer.WriteName(Resources.Messages.TimingKey()).Write(this.Timing);
            // The cast selects the writer's Write overload that takes object for the bag.
            writer.WriteName(Resources.Messages.ExtrasKey()).Write((object)this.Extras);
            writer.WriteName(Resources.Messages.TagsKey()).Write(this.Tags);
            writer.WriteName(Resources.Messages.MaxParallelKey()).Write(this.MaxParallel);
            writer.WriteName(Resources.Messages.BatchSizeKey()).Write(this.BatchSize);
            writer.EndContainer();
        }
        /// <summary>
        /// Reuses every section and list by reference except Extended, which is rebuilt through
        /// ExtendedSettings.Clone. As a result the copy's Extended reports HasVisible and HasRank
        /// as true even when the source's did not.
        /// </summary>
        public RootSettings Copy()
        {
            return new RootSettings(this.Version, this.Metadata, this.Connection, this.Cache, this.Security, this.Items, this.Labels, this.Wrapper, this.Names, this.Extended.Clone(), this.Limits, this.Timing, this.Extras, this.Tags, this.MaxParallel, this.BatchSize);
        }
        /// <summary>
        /// Replaces only the extras. The bag is stored as given; it is neither cloned nor checked
        /// entry by entry as Read does.
        /// </summary>
        public RootSettings WithExtras(Core.DataBag extras)
        {
            return new RootSettings(this.Version, this.Metadata, this.Connection, this.Cache, this.Security, this.Items, this.Labels, this.Wrapper, this.Names, this.Extended, this.Limits, this.Timing, extras, this.Tags, this.MaxParallel, this.BatchSize);
        }
        /// <summary>
        /// Stores its arguments with no null or range checks; the per-entry extras check exists
        /// only on the Read and FromBag path.
        /// </summary>
        public RootSettings(int version, LabelPair metadata, FlaggedText connection, ScopedEntry cache, ServiceSetting security, ItemSettings items, LabelSettings labels, WrapperSettings wrapper, NameSettings names, ExtendedSettings extended, LimitSettings limits, TimingSettings timing, Core.DataBag extras, IReadOnlyList<string> tags, int maxParallel, int batchSize)
        {
            this.version = version;
            this.metadata = metadata;
            this.connection = connection;
            this.cache = cache;
            this.security = security;
            this.items = items;
            this.labels = labels;
            this.wrapper = wrapper;
            this.names = names;
            this.extended = extended;
            this.limits = limits;
            this.timing = timing;
            this.extras = extras;
            this.tags = tags;
            this.maxParallel = maxParallel;
            this.batchSize = batchSize;
        }
        private readonly int version;
        private readonly LabelPair metadata;
        private readonly FlaggedText connection;
        private readonly ScopedEntry cache;
        private readonly ServiceSetting security;
        private readonly ItemSettings items;
        private readonly LabelSettings labels;
        private readonly WrapperSettings wrapper;
        private readonly NameSettings names;
        private readonly ExtendedSettings extended;
        private readonly LimitSettings limits;
        private readonly TimingSettings timing;
        private readonly Core.DataBag extras;
        private readonly IReadOnlyList<string> tags;
        private readonly int maxParallel;
        private readonly int batchSize;
    }
    /// <summary>
    /// Profile record of five required strings, each written back under the key Read takes it from.
    /// </summary>
    public sealed class ProfileInfo : Core.Serializable2
    {
        public static ProfileInfo Read(Core.FieldReader reader)
        {
            return new ProfileInfo(reader.GetString(Resources.Messages.ProfileNameKey()), reader.GetString(Resources.Messages.EmailKey()), reader.GetString(Resources.Messages.PhoneKey()), reader.GetString(Resources.Messages.AddressKey()), reader.GetString(Resources.Messages.WebsiteKey()));
        }
        public void Write(Core.JsonWriter writer, bool omitSensitive)
        {
            writer.BeginObject();
            writer.WriteName(Resources.Messages.ProfileNameKey()).WriteString(this.Name);
            writer.WriteName(Resources.Messages.EmailKey()).WriteString(this.Email);
            writer.WriteName(Resources.Messages.PhoneKey()).WriteString(this.Phone);
            writer.WriteName(Resources.Messages.AddressKey()).WriteString(this.Address);
            writer.WriteName(Resources.Messages.WebsiteKey()).WriteString(this.Website);
            writer.EndContainer();
        }
        public ProfileInfo(string name, string email, string phone, string address, string website)
        {
            this.name = name;
            this.email = email;
            this.phone = phone;
            this.address = address;
            this.website = website;
        }
        public string Name
        {
            get
            {
                return this.name;
            }
        }
        public string Email
        {
            get
            {
                return this.email;
            }
        }
        public string Phone
        {
            get
            {
                return this.phone;
            }
        }
        public string Address
        {
            get
            {
                return this.address;
            }
        }
        public string Website
        {
            get
            {
                return this.website;
            }
        }
        private readonly string name;
        private readonly string email;
        private readonly string phone;
        private readonly string address;
        private readonly string website;
    }
    /// <summary>
    /// Group record of a required name and two required string lists, members and aliases, written
    /// back under the same keys.
    /// </summary>
    public sealed class GroupSettings : Core.Serializable2
    {
        public static GroupSettings Read(Core.FieldReader reader)
        {
            return new GroupSettings(reader.GetString(Resources.Messages.GroupNameKey()), reader.GetStringList(Resources.Messages.MembersKey()), reader.GetStringList(Resources.Messages.AliasesKey()));
        }
        public void Write(Core.JsonWriter writer, bool omitSensitive)
        {
            writer.BeginObject();
            writer.WriteName(Resources.Messages.GroupNameKey()).WriteString(this.GroupName);
            writer.WriteName(Resources.Messages.MembersKey()).Write(this.Members);
            writer.WriteName(Resources.Messages.AliasesKey()).Write(this.Aliases);
            writer.EndContainer();
        }
        public GroupSettings(string groupName, IReadOnlyList<string> members, IReadOnlyList<string> aliases)
        {
            this.groupName = groupName;
            this.members = members;
            this.aliases = aliases;
        }
        public string GroupName
        {
            get
            {
                return this.groupName;
            }
        }
        public IReadOnlyList<string> Members
        {
            get
            {
                return this.members;
            }
        }
        public IReadOnlyList<string> Aliases
        {
            get
            {
                return this.aliases;
            }
        }
        private readonly string groupName;
        private readonly IReadOnlyList<string> members;
        private readonly IReadOnlyList<string> aliases;
    }
}
