/*
 * Modbus TCP host, port and slave id, with the registers polled from that device.
 */
namespace Rentenia.Configurator.InternalApi.Dto;

public class ModbusTcpConfiguration
{
    public string Host { get; set; }
    public int Port { get; set; }
    public int SlaveId { get; set; }
    public ModbusRegister[] Registers { get; set; } = [];
}
