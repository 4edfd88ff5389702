/*
 * Host and port of the MQTT broker written into mqtt-broker nodes; the port is kept as text.
 */
namespace Rentenia.Configurator.InternalApi.Dto;

public class BrokerSettings
{
    public string Host { get; set; }
    public string Port { get; set; }
}
