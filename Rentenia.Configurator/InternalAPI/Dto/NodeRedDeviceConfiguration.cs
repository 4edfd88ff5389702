/*
 * Project, broker and device list as GetConfiguration returns them after reading the Node-RED
 * flows.
 */
namespace Rentenia.Configurator.InternalApi.Dto;

public class NodeRedDeviceConfiguration
{
    public string LogicId { get; set; }
    public string ProjectName { get; set; }
    public BrokerSettings BrokerSettings { get; set; }
    public DeviceInfo[] ConfiguredDevices { get; set; } = [];
}
