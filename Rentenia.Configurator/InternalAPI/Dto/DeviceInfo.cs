namespace Rentenia.Configurator.InternalApi.Dto;

public class DeviceInfo
{
    public string RelatedId { get; set; }
    public string Name { get; set; }
    public string DeviceType { get; set; }
    public string AssetId { get; set; }
    public string CommunicationProtocol { get; set; }
    public string CommunicationProtocolType { get; set; }

    /// <summary>
    /// JSON text of a ModbusTcpConfiguration, ModbusRtuConfiguration or SerialConfiguration.
    /// </summary>
    public string Settings { get; set; }
}
