/*
 * Holds the session adapter, document, optional reporting client and optional reload callback that
 * other code reads together. All four are set once in the constructor and are read-only
 * afterwards.
 */
#nullable enable
namespace Annotations;

public sealed class AppContext
{
    private readonly Core.ISessionAdapter configuration;

    private readonly Models.Document repository;

    private readonly Reporting.Client? simulation;

    private readonly System.Action? reload;

    /// <summary>
    /// simule and recharger may be null, so callers must check Simulation and Reload before using
    /// them.
    /// </summary>
    public AppContext(Core.ISessionAdapter configuration, Models.Document repository, Reporting.Client? simule, System.Action? recharger)
    {
        this.configuration = configuration;
        this.repository = repository;
        simulation = simule;
        reload = recharger;
    }

    public Core.ISessionAdapter Configuration => configuration;

    public Models.Document Repository => repository;

    public Reporting.Client? Simulation => simulation;

    public System.Action? Reload => reload;
}
