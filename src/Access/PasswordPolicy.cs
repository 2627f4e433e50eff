/*
 * Describes password requirements and sizes generated passwords to meet them. FromRequest builds a
 * policy from a document's layout and entries. Estimate resolves a strength, grows the unit count
 * until the length covers the minimum, and computes entropy from the per-character and
 * per-separator bit constants.
 */
#nullable enable
using System;
using App.Commands;
using Core;
using Models;
using Resources;
using Messages = Resources.Messages;

namespace Access;

public sealed class PasswordPolicy
{
    private const int StandardUnits = 2;
    private const int StrongUnits = 4;
    private const int MaximumUnits = 32;

    /// <summary>
    /// log2(56) ≈ 5.807 bits per character and log2(8) = 3 bits per separator, used by Estimate.
    /// </summary>
    public static readonly double CharacterBits = Math.Log(56d, 2d);
    public static readonly double SeparatorBits = Math.Log(8d, 2d);

    public PasswordPolicy(int minimumLength, bool requireDigits, int maximumRepeats, bool requireSymbols, bool? requireMixedCase = null)
    {
        MinimumLength = minimumLength;
        RequireDigits = requireDigits;
        MaximumRepeats = maximumRepeats;
        RequireSymbols = requireSymbols;
        // When no mixed-case flag is given, mixed case is required whenever digits or symbols are.
        RequireMixedCase = requireMixedCase ?? (requireDigits | requireSymbols);
    }

    public int MinimumLength { get; }

    public bool RequireDigits { get; }

    public int MaximumRepeats { get; }

    public bool RequireSymbols { get; }

    public bool RequireMixedCase { get; }

    /// <summary>
    /// Matches the length Estimate aims for: requiring symbols adds 2, so 12 becomes 14.
    /// </summary>
    public int EffectiveMinimumLength => MinimumLength + (RequireSymbols ? 2 : 0);

    /// <summary>
    /// All zeros and false, so Estimate resolves Auto to Strong, since MaximumRepeats 0 is outside
    /// 1 to 10.
    /// </summary>
    public static PasswordPolicy Default => new PasswordPolicy(0, false, 0, false, null);

    public static PasswordPolicy FromRequest(Document document)
    {
        if (document == null)
        {
            throw new ArgumentNullException(Messages.DocumentArgument());
        }

        int minimumLength = 0;
        bool requireSymbols = false;
        bool requireDigits = false;
        var layout = document.Layout;
        if (layout != null)
        {
            minimumLength = layout.Width;
            requireDigits = layout.IsWide;
            // Symbols are required when the layout is not tall, and also when any entry is
            // unlocked.
            if (!layout.IsTall)
            {
                requireSymbols = true;
            }
        }

        bool requireMixedCase = requireDigits;
        foreach (DocumentHeader entry in document.Entries())
        {
            if (entry.IsLocked)
            {
                // Locked entries raise the minimum length to the largest entry size seen; an
                // active locked entry forces mixed case.
                if (entry.Size > minimumLength)
                {
                    minimumLength = entry.Size;
                }
                if (entry.IsActive)
                {
                    requireMixedCase = true;
                }
            }
            else
            {
                requireSymbols = true;
            }
        }

        // MaximumRepeats comes from the document's revision. Mixed case is passed explicitly, so
        // the constructor default is not used here.
        return new PasswordPolicy(minimumLength, requireDigits, document.Revision(), requireSymbols, requireMixedCase | requireSymbols);
    }

    public static PasswordEstimate Estimate(PasswordPolicy? politique, PasswordStrength kind)
    {
        var policy = politique ?? Default;
        var resolved = kind;
        if (resolved == PasswordStrength.Auto)
        {
            // Auto resolves to Standard only for MaximumRepeats from 1 to 10, and to Strong
            // otherwise.
            resolved = policy.MaximumRepeats >= 1 && policy.MaximumRepeats <= 10
                ? PasswordStrength.Standard
                : PasswordStrength.Strong;
        }
        if (resolved != PasswordStrength.Standard && resolved != PasswordStrength.Strong)
        {
            // Any other resolved strength throws a ServiceException with status 500, labelled with
            // the kind as passed in.
            throw new ServiceException(
                Messages.UnsupportedStrengthCode(),
                Localizer.Format(Messages.UnsupportedStrengthText(), new object[] { EnumLabels.GetLabel(kind) }),
                500,
                null);
        }

        int units = resolved == PasswordStrength.Strong ? StrongUnits : StandardUnits;
        int minimumLength = policy.MinimumLength;
        if (policy.RequireSymbols)
        {
            minimumLength += 2;
        }
        // Example: minimum 12 with symbols gives 14. Standard starts at 2 units (length 10 < 14),
        // grows to 3 (length 14), and stops; units never exceed 32.
        while (units * 4 + 2 < minimumLength && units < MaximumUnits)
        {
            units++;
        }

        // Two characters' worth of bits per unit plus two separators, rounded to one decimal: 2
        // units gives 29.2, 3 gives 40.8, 4 gives 52.5.
        double entropy = Math.Round(units * 2 * CharacterBits + 2d * SeparatorBits, 1);
        return new PasswordEstimate(resolved, units, units * 4 + 2, entropy, minimumLength);
    }
}
