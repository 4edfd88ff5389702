/*
 * Ensures that the requested npm packages exist in the Node-RED folder named by the NodeRedPath
 * setting. It runs npm list once and checks each requested name against that output. It then runs
 * npm install for each missing package, and restarts the Node-RED service through sudo systemctl
 * only if at least one install succeeded. The returned flag is true only when the list ran and no
 * install failed, and the array carries progress and error messages for the caller.
 */
using CliWrap;
using CliWrap.Buffered;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Rentenia.Configurator.InternalApi.Application.Services;

public class CommandLineService : ICommandLineService
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<CommandLineService> _logger;

    public CommandLineService(
        IConfiguration configuration,
        ILogger<CommandLineService> logger
    )
    {
        _configuration = configuration;
        _logger = logger;
    }

    public async Task<(bool result, string[] executionInfos)> InstallNpmPackagesIfNeeded(
        string[] packageNames,
        CancellationToken cancellationToken
    )
    {
        // With NodeRedPath missing or empty, nothing runs and the caller gets false with no
        // messages.
        var result = false;
        var executionInfo = new List<string>();
        var nodeRedPath = _configuration["NodeRedPath"];

        if (!string.IsNullOrEmpty(nodeRedPath))
        {
            var commandResult = await Cli
                .Wrap("npm")
                .WithArguments("list")
                .WithWorkingDirectory(nodeRedPath)
                .WithValidation(CommandResultValidation.None)
                .ExecuteBufferedAsync();

            _logger.LogInformation(
                $"Execution npm list - status: {commandResult.IsSuccess}, output: {commandResult.StandardOutput}"
            );

            if (commandResult.IsSuccess)
            {
                var packageList = commandResult.StandardOutput;
                // A failed install sets this back to false, but the loop still tries the remaining
                // packages.
                result = true;

                var installedPackageCount = 0;

                foreach (var packageName in packageNames)
                {
                    // Plain substring match on the whole npm list output, so a name contained in
                    // another package's name counts as installed. A tag such as @latest is left
                    // out, since the list shows the installed version in its place.
                    var tagIndex = packageName.LastIndexOf('@');
                    if (packageList.Contains(tagIndex > 0 ? packageName[..tagIndex] : packageName))
                    {
                        _logger.LogInformation("Package " + packageName + " exists");
                    }
                    else
                    {
                        commandResult = await Cli
                            .Wrap("npm")
                            .WithArguments(new[] { "install", "--", packageName })
                            .WithWorkingDirectory(nodeRedPath)
                            .WithValidation(CommandResultValidation.None)
                            .ExecuteBufferedAsync();

                        _logger.LogInformation(
                            $"Execution npm install {packageName} - status: {commandResult.IsSuccess}, output: {commandResult.StandardOutput}"
                        );

                        if (commandResult.IsSuccess)
                        {
                            installedPackageCount++;
                        }
                        else
                        {
                            _logger.LogWarning("Cmd error - " + commandResult.StandardError);

                            executionInfo.Add("Problem with install package " + packageName);
                            result = false;
                        }
                    }
                }

                // The restart also happens when some installs failed, so result can be false while
                // the messages report a restart.
                if (installedPackageCount > 0)
                {
                    executionInfo.Add($"Installed {installedPackageCount} packages");
                    
                    commandResult = await Cli
                        .Wrap("sudo")
                        .WithArguments("systemctl restart nodered")
                        .WithWorkingDirectory(nodeRedPath)
                        .WithValidation(CommandResultValidation.None)
                        .ExecuteBufferedAsync();

                    // A failed restart adds no message and leaves result unchanged.
                    if (commandResult.IsSuccess)
                    {
                        // The token is observed only here, so cancelling now throws after the
                        // installs and the restart have already run.
                        await Task.Delay(5000, cancellationToken);

                        executionInfo.Add("Node-Red has been restarted");
                    }
                }
                else if (result)
                {
                    executionInfo.Add("All required packages exist");
                }
            }
            else
            {
                _logger.LogWarning("Cmd error - " + commandResult.StandardError);

                executionInfo.Add("Problem with getting package list");
            }
        }

        return (result, executionInfo.ToArray());
    }
}
