namespace Rentenia.Configurator.InternalApi.Application.Services;

/// <summary>
/// One call covers the whole package list and returns a single flag plus a list of messages, so callers
/// check both values together rather than one result per package.
/// </summary>
public interface ICommandLineService
{
    /// <summary>
    /// Installs packages using NPM.
    /// </summary>
    /// <param name="packageNames">
    /// Package names to install. Each package name can include a well-know tag (e.g. @latest)
    /// but may not contain a path.
    /// </param>
    /// <param name="cancellationToken">Cancellation Token</param>
    /// <returns>
    /// <list type="table">
    /// <item>
    ///     <term>first item in tuple</term>
    ///     <description>'true' if installed otherwise 'false'</description>
    /// </item>
    /// <item>
    ///     <term>second item in tuple</term>
    ///     <description> Messages on what was found, installed or failed</description>
    /// </item>
    /// </list>
    /// </returns>
    public Task<(bool result, string[] executionInfos)> InstallNpmPackagesIfNeeded(string[] packageNames, CancellationToken cancellationToken);
    
}
