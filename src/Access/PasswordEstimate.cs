/*
 * Immutable result of PasswordPolicy.Estimate: the resolved strength, unit count, symbol count,
 * rounded entropy in bits and the minimum length the estimate was sized for.
 */
namespace Access;

public sealed class PasswordEstimate
{
    public PasswordEstimate(PasswordStrength kind, int units, int symbols, double entropy, int minimumLength = 0)
    {
        Kind = kind;
        Units = units;
        Symbols = symbols;
        Entropy = entropy;
        MinimumLength = minimumLength;
    }

    public PasswordStrength Kind { get; }

    public int Units { get; }

    public int Symbols { get; }

    public double Entropy { get; }

    public int MinimumLength { get; }
}
