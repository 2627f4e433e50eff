using Core;
using Models;

namespace Reporting;

/// <summary>
/// Convertit les métadonnées d'un résultat en fiche de contact.
/// </summary>
public static class ResultMapper
{
    /// <summary>
    /// The result is flagged when any listed value equals 512 or 519. Values that are neither int
    /// nor long are skipped.
    /// </summary>
    public static ContactInfo ToResult(Client client)
    {
        DataBag bag = client.GetMetadataNode();
        bool flagged = false;
        foreach (object item in bag.GetList(Resources.Messages.mV()))
        {
            int flags;
            if (item is int intValue)
            {
                flags = intValue;
            }
            else if (item is long longValue)
            {
                // The unchecked cast keeps only the low 32 bits of a long outside int range.
                flags = (int)longValue;
            }
            else
            {
                continue;
            }
            if (flags == 512 || flags == 519)
            {
                flagged = true;
            }
        }

        return new ContactInfo(
            bag.GetString(Resources.Messages.dX()) ?? Resources.Messages.a(),
            bag.GetString(Resources.Messages.Nu()) ?? Resources.Messages.a(),
            flagged,
            bag.GetBool(Resources.Messages.EM(), false),
            false,
            false);
    }
}
