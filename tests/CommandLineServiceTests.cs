/*
 * Tests ICommandLineService.InstallNpmPackagesIfNeeded against a throwaway Node-RED folder. xUnit
 * makes a new instance for every test, so the constructor rebuilds the folder and Dispose deletes
 * it each time. Each test resolves the service from a host whose NodeRedPath setting points at the
 * folder, or at an empty path. It then checks the returned flag and the exact list of messages.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Rentenia.Configurator.InternalApi.Application.Services;
using Rentenia.Configurator.Tests.Helpers;

namespace Rentenia.Configurator.Tests;

/// <summary>
/// npm runs in a temporary Node-RED user folder whose one package is already installed, so no
/// test downloads a package.
/// </summary>
public class CommandLineServiceTests : IClassFixture<ConfiguratorFactory>, IDisposable
{
    private readonly ConfiguratorFactory _factory;
    /// <summary>
    /// A field initializer also runs once per test instance, so each test gets its own folder named
    /// with the node-red- prefix.
    /// </summary>
    private readonly string _nodeRedPath = Directory.CreateTempSubdirectory("node-red-").FullName;

    public CommandLineServiceTests(ConfiguratorFactory factory)
    {
        _factory = factory;
        Directory.CreateDirectory(Path.Combine(_nodeRedPath, "node_modules", "left-pad"));
        // The manifest lists left-pad 1.0.0, and node_modules holds a matching package.json, so
        // left-pad counts as installed.
        File.WriteAllText(Path.Combine(_nodeRedPath, "package.json"), """{"name": "node-red-project", "version": "1.0.0", "dependencies": {"left-pad": "1.0.0"}}""");
        File.WriteAllText(Path.Combine(_nodeRedPath, "node_modules", "left-pad", "package.json"), """{"name": "left-pad", "version": "1.0.0"}""");
    }

    public void Dispose() => Directory.Delete(_nodeRedPath, true);

    /// <summary>
    /// WithWebHostBuilder makes a derived factory whose NodeRedPath setting overrides the
    /// configured one before the service is resolved.
    /// </summary>
    private ICommandLineService Service(string nodeRedPath) =>
        _factory.WithWebHostBuilder(builder => builder.UseSetting("NodeRedPath", nodeRedPath)).Services.GetRequiredService<ICommandLineService>();

    [Theory]
    [InlineData("left-pad")]
    [InlineData("left-pad@latest")]
    public async Task PackagesAlreadyInstalledNeedNothing(string packageName)
    {
        // Both the bare name and the @latest form are expected to count as already installed.
        var (result, executionInfos) = await Service(_nodeRedPath).InstallNpmPackagesIfNeeded([packageName], CancellationToken.None);

        Assert.True(result);
        Assert.Equal(["All required packages exist"], executionInfos);
    }

    [Fact]
    public async Task AFailedInstallIsReported()
    {
        // Only the failing package is named in the result; left-pad, which is present, adds no
        // message.
        var (result, executionInfos) = await Service(_nodeRedPath).InstallNpmPackagesIfNeeded(["left-pad", "_invalid name"], CancellationToken.None);

        Assert.False(result);
        Assert.Equal(["Problem with install package _invalid name"], executionInfos);
    }

    [Fact]
    public async Task AnUnreadablePackageListIsReported()
    {
        // The manifest now lists right-pad, which has no folder in node_modules; the expected
        // outcome is the package-list message, not an install attempt.
        File.WriteAllText(Path.Combine(_nodeRedPath, "package.json"), """{"name": "node-red-project", "version": "1.0.0", "dependencies": {"left-pad": "1.0.0", "right-pad": "1.0.0"}}""");

        var (result, executionInfos) = await Service(_nodeRedPath).InstallNpmPackagesIfNeeded(["left-pad"], CancellationToken.None);

        Assert.False(result);
        Assert.Equal(["Problem with getting package list"], executionInfos);
    }

    [Fact]
    public async Task NothingRunsWithoutANodeRedPath()
    {
        // An empty NodeRedPath gives false with no messages at all.
        var (result, executionInfos) = await Service("").InstallNpmPackagesIfNeeded(["left-pad"], CancellationToken.None);

        Assert.False(result);
        Assert.Empty(executionInfos);
    }
}
