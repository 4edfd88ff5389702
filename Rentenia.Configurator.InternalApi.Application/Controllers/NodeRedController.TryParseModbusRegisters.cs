/*
 * Pulls the registers array literal out of script lines, puts the slave id in place of the
 * modbusId placeholder, and parses the result with Newtonsoft into ModbusRegister objects. An
 * empty array comes back if no line declares registers or parsing yields null.
 */
using CliWrap;
using Flurl.Util;
using Rentenia.Configurator.InternalApi.Dto;
using Newtonsoft.Json;

namespace Rentenia.Configurator.InternalApi.Application.Controllers;

public partial class NodeRedController : INodeRedController
{
    /// <summary>
    /// Tries to parse modbus registers.
    /// </summary>
    /// <param name="funcLines">Function lines.</param>
    /// <param name="slaveId">Slave id used for the unit id.</param>
    private ModbusRegister[] TryParseModbusRegisters(string[] funcLines, int slaveId)
    {
        var modbusRegisters = Array.Empty<ModbusRegister>();

        if (funcLines.Any(x => x.Contains("let registers") || x.Contains("var registers")))
        {
            funcLines = funcLines.Where(x => x.Length > 0).ToArray();
            // Joins the lines, removes every space, and keeps the text from the first "registers="
            // up to the first "]", then re-adds the bracket. For example, "let registers =
            // [{address: 1}];" becomes "[{address:1}]".
            var json = string.Join("", funcLines).Replace(" ", "").SplitOnFirstOccurence("registers=")[1].SplitOnFirstOccurence("]")[0] + "]";

            // Because spaces are already gone, only these two key forms are matched, unquoted
            // first.
            if (json.Contains("unitid:modbusId"))
            {
                json = json.Replace("unitid:modbusId", $"unitid:{slaveId}");
            }
            else if (json.Contains("\"unitid\":modbusId"))
            {
                json = json.Replace("\"unitid\":modbusId", $"\"unitid\":{slaveId}");
            }

            // Doubled commas are collapsed before parsing.
            json = json.Replace(",,", ",");

            dynamic parsedRegisters = JsonConvert.DeserializeObject(json);

            if (parsedRegisters != null)
            {
                // The parsed top-level value must be an array. Lowercase keys map onto
                // ModbusRegister properties.
                modbusRegisters = ((IEnumerable<dynamic>)parsedRegisters).Select(x => new ModbusRegister
                {
                    Value = x.value,
                    Address = x.address,
                    UnitId = x.unitid,
                    Quantity = x.quantity,
                    Fc = x.fc,
                    DataType = x.datatype,
                    Scale = x.scale,
                    Interval = x.interval,
                }).ToArray();
            }
        }

        return modbusRegisters;
    }
}
