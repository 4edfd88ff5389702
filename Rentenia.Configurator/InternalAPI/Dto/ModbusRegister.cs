using Newtonsoft.Json;

namespace Rentenia.Configurator.InternalApi.Dto;

/// <summary>
/// One register of a device's flex getter function. DataType is written as "datatype", the key
/// that the function's register list uses and GetConfiguration reads.
/// </summary>
public class ModbusRegister
{
    public string Value { get; set; }
    public int Address { get; set; }
    public int UnitId { get; set; }
    public int Quantity { get; set; }
    public int Fc { get; set; }

    [JsonProperty("datatype")]
    public string DataType { get; set; }

    public double Scale { get; set; }
    public int Interval { get; set; }
}
