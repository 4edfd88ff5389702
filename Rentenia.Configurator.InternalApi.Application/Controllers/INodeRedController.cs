/*
 * Declares cancellable async operations that read or change a device configuration for one
 * feedback client, identified by its Guid; each change operation returns only a bool.
 */
using Rentenia.Configurator.InternalApi.Dto;

namespace Rentenia.Configurator.InternalApi.Application.Controllers;

public interface INodeRedController
{
    Task<NodeRedDeviceConfiguration> GetConfiguration(
        Guid feedbackClientId,
        CancellationToken cancellationToken);

    Task<bool> AddDevice(
        Guid feedbackClientId,
        DeviceInfo deviceInfo,
        CancellationToken cancellationToken);

    Task<bool> AddDefaultConfiguration(
        Guid feedbackClientId,
        string localId,
        string projectName,
        BrokerSettings brokerSettings,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes logicId where AddDefaultConfiguration takes localId, and nothing in this interface
    /// ties the two values together.
    /// </summary>
    Task<bool> EditDefaultConfiguration(
        Guid feedbackClientId,
        string logicId,
        string projectName,
        BrokerSettings brokerSettings,
        CancellationToken cancellationToken);

    Task<bool> EditDevice(
        Guid feedbackClientId,
        DeviceInfo deviceInfo,
        CancellationToken cancellationToken);
}
