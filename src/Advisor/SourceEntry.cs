/*
 * Pairs a Document2 with a name, and both are required.
 */
using Models;
using Resources;
using System;

namespace Advisor;

public sealed class SourceEntry
{
    private readonly string name;

    private readonly Document2 source;

    public string GetName()
    {
        return name;
    }

    public Document2 GetSource()
    {
        return source;
    }

    public SourceEntry(string name, Document2 source)
    {
        this.name = name ?? throw new ArgumentNullException(Messages.Em());
        this.source = source ?? throw new ArgumentNullException(Messages.EM());
    }

    /// <summary>
    /// Takes the name from the document's code, with a resource fallback when the source or its
    /// code is null. A null source still throws from the main constructor.
    /// </summary>
    public SourceEntry(Document2 source)
        : this(source?.GetCode() ?? Messages.a(), source)
    {
    }
}
