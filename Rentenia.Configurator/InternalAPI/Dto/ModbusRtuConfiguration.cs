/*
 * Serial Modbus RTU link settings and registers to poll; AddModbusRtuClient copies the link fields
 * into a modbus-client node and SlaveId into unit_id.
 */
namespace Rentenia.Configurator.InternalApi.Dto;

public class ModbusRtuConfiguration
{
    public string SerialPort { get; set; }
    public int Baudrate { get; set; }
    public string Parity { get; set; }
    public int DataBits { get; set; }
    public int StopBits { get; set; }
    public int SlaveId { get; set; }
    public ModbusRegister[] Registers { get; set; } = [];
}
