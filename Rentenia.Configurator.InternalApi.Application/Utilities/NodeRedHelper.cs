/*
 * Generates Node-RED nodes as JObjects and appends them to a flows array that the caller owns and
 * that is changed in place. Every node goes through AddNode, which puts first a 16-hex-digit id
 * that GetUniqueId has checked against that same array, so ids are unique only within it. The Add
 * methods return ids so the caller can wire the pieces together: an inject feeds a device
 * function, the function feeds a flex getter, and the dynamic parsing function feeds a buffer
 * parser. C# values placed inside JavaScript go through JsonConvert.ToString, which turns them
 * into quoted, escaped string literals. The Get methods return JSON or code text for the caller to
 * splice in.
 */
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Rentenia.Configurator.InternalApi.Dto;

namespace Rentenia.Configurator.InternalApi.Application.Utilities;

/// <summary>
/// Builds the Node-RED nodes that the controller adds to the flows. Each Add method appends its
/// nodes to the given flows array and returns the id of the node that the caller wires next.
/// </summary>
public class NodeRedHelper
{
    /// <summary>
    /// Client nodes get no tab ("z"), position or wires, so they sit in the flows as configuration
    /// nodes that getters point at through "server". A host of meter.local gives the name "Modbus
    /// meter.local"; unit_id takes the slave id.
    /// </summary>
    public string AddModbusTcpClient(JArray flows, ModbusTcpConfiguration settings)
    {
        return AddNode(flows, new JObject
        {
            { "type", "modbus-client" },
            { "name", $"Modbus {settings.Host}" },
            { "clienttype", "tcp" },
            { "tcpHost", settings.Host },
            { "tcpPort", settings.Port },
            { "tcpType", "DEFAULT" },
            { "unit_id", settings.SlaveId }
        });
    }

    /// <summary>
    /// Serial counterpart of the TCP client: the serial link fields are copied as given, and the
    /// name is built from the port, for example "Modbus /dev/ttyACM0".
    /// </summary>
    public string AddModbusRtuClient(JArray flows, ModbusRtuConfiguration settings)
    {
        return AddNode(flows, new JObject
        {
            { "type", "modbus-client" },
            { "name", $"Modbus {settings.SerialPort}" },
            { "clienttype", "serial" },
            { "serialPort", settings.SerialPort },
            { "serialType", "RTU-BUFFERD" },
            { "serialBaudrate", settings.Baudrate },
            { "serialDatabits", settings.DataBits },
            { "serialParity", settings.Parity },
            { "serialStopbits", settings.StopBits },
            { "unit_id", settings.SlaveId }
        });
    }

    /// <summary>
    /// Only x and y are read from position. The getter starts with two empty output arrays, and the
    /// caller fills in its wiring.
    /// </summary>
    public string AddFlexGetter(JArray flows, string tabId, string clientId, JObject position, string namePrefix)
    {
        return AddNode(flows, new JObject
        {
            { "type", "modbus-flex-getter" },
            { "z", tabId },
            { "name", $"{namePrefix} getter" },
            { "server", clientId },
            { "keepMsgProperties", true },
            { "x", position["x"] },
            { "y", position["y"] },
            { "wires", new JArray { new JArray(), new JArray() } }
        });
    }

    /// <summary>
    /// The function declares the device, its asset id, its modbus id and its register list, and
    /// sends one flex getter request a register. The controller reads these lines back.
    /// </summary>
    public string AddDeviceFlexGetterFunction(JArray flows, string name, string deviceType, string assetId, string tabId, string flexGetterId, JObject position, int slaveId, ModbusRegister[] registers)
    {
        // Camel-case names make the serialized keys match what the JavaScript reads: fc, address,
        // quantity, value, scale, with DataType written as datatype.
        var jsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };
        // The first Replace puts each register on its own line. The second inserts a lowercase
        // unitid key just before quantity whose value is the JavaScript constant modbusId, so
        // every request goes to the device's slave id. For example
        // ..."address":0,...,"quantity":2... becomes ..."address":0,...,"unitid":
        // modbusId,"quantity":2...
        var registerList = JsonConvert.SerializeObject(registers, jsonSettings)
            .Replace("},{", "},\n    {")
            .Replace("\"quantity", "\"unitid\": modbusId,\"quantity");

        // The $$ raw string makes only double braces interpolate, so the single braces stay
        // JavaScript. The function sends one message per register, with the register's value as
        // topic and the register attached, and returns null so no extra message leaves it.
        var code = $$"""
            const device = {{JsonConvert.ToString(deviceType)}};
            const assetId = {{JsonConvert.ToString(assetId)}};
            const modbusId = {{slaveId}};
            let registers = {{registerList}};
            for (const register of registers) {
                const payload = {fc: register.fc, unitid: register.unitid, address: register.address, quantity: register.quantity};
                node.send({topic: register.value, deviceType: device, assetId: assetId, register: register, payload: payload});
            }
            return null;
            """;

        // The function's single output goes to the flex getter whose id was passed in.
        return AddFunction(flows, tabId, name, code, position, flexGetterId);
    }

    /// <summary>
    /// Fires once a second after deploy (once with onceDelay "1") and then every seconds, which
    /// Node-RED takes as a string. It starts with a single output wire to functionId.
    /// </summary>
    public string AddDaqInject(JArray flows, int seconds, string tabId, string functionId)
    {
        return AddNode(flows, new JObject
        {
            { "type", "inject" },
            { "z", tabId },
            { "name", "DAQ poll" },
            { "props", new JArray() },
            { "repeat", seconds.ToString() },
            { "crontab", "" },
            { "once", true },
            { "onceDelay", "1" },
            { "topic", "" },
            { "x", 110 },
            { "y", 240 },
            { "wires", new JArray { new JArray(functionId) } }
        });
    }

    /// <summary>
    /// Adds the "dynamic parsing" function, which turns a flex getter reply into a buffer-parser
    /// request, wired to a new buffer-parser node. Returns the function's id.
    /// </summary>
    public string AddModbusDataParser(JArray flows, string tabId)
    {
        // The buffer parser is created first so that the parsing function can be wired to its id.
        // It takes both the data (msg.payload) and the parse specification (msg.spec) from the
        // message.
        var bufferParserId = AddNode(flows, new JObject
        {
            { "type", "buffer-parser" },
            { "z", tabId },
            { "name", "modbus values" },
            { "data", "payload" },
            { "dataType", "msg" },
            { "specification", "spec" },
            { "specificationType", "msg" },
            { "items", new JArray() },
            { "resultType", "keyvalue" },
            { "resultTypeType", "return" },
            { "outputs", 1 },
            { "x", 1150 },
            { "y", 240 },
            { "wires", new JArray { new JArray() } }
        });

        // The function builds a one-item spec from msg.register, which the device function
        // attached and the getter keeps because of keepMsgProperties. A register {value: "power",
        // datatype: "float", scale: 0.1} gives the item {name: "power", type: "floatbe", offset:
        // 0, scale: 0.1}. An unknown datatype falls back to uint16be, and a missing or zero scale
        // falls back to 1.
        const string code = """
            const types = {float: "floatbe", int16: "int16be", uint16: "uint16be", int32: "int32be", uint32: "uint32be"};
            const register = msg.register;
            msg.spec = {
                options: {resultType: "keyvalue", singleResult: true},
                items: [{name: register.value, type: types[register.datatype] || "uint16be", offset: 0, scale: register.scale || 1}]
            };
            msg.payload = msg.responseBuffer.buffer;
            return msg;
            """;

        return AddFunction(flows, tabId, "dynamic parsing", code, new JObject { { "x", 950 }, { "y", 240 } }, bufferParserId);
    }

    public string AddDataMessageFormatter(JArray flows, string tabId)
    {
        // The logdata object and its devices map are copied before the merge, so the stored global
        // is replaced rather than changed in place. In the merge, an already stored deviceType for
        // that asset wins over msg.deviceType, payload keys overwrite older readings, and
        // timestamp is set last. The pulse snippet refers to newLogdata and is meant to go before
        // global.set.
        const string code = """
            let logdata = global.get("logdata") || {};
            let newLogdata = Object.assign({}, logdata, {devices: Object.assign({}, logdata.devices)});
            newLogdata.devices[msg.assetId] = Object.assign({deviceType: msg.deviceType}, newLogdata.devices[msg.assetId], msg.payload, {timestamp: Date.now()});
            global.set("logdata", newLogdata);
            return msg;
            """;

        // The formatter is created with no outgoing wires.
        return AddFunction(flows, tabId, "prepare mqtt message", code, new JObject { { "x", 1350 }, { "y", 480 } });
    }

    /// <summary>
    /// Adds a serial port, the "serial in" node that reads it, and the P1 function that it feeds.
    /// Returns the function's id.
    /// </summary>
    public string AddP1Handler(JArray flows, string tabId, JObject position, string name, string assetId, SerialConfiguration settings)
    {
        // With out "char" and newline "!", the serial node ends a message at each "!" character,
        // so one message holds one block of text.
        var serialPortId = AddNode(flows, new JObject
        {
            { "type", "serial-port" },
            { "name", "" },
            { "serialport", settings.SerialPort },
            { "serialbaud", settings.Baudrate },
            { "databits", settings.DataBits },
            { "parity", settings.Parity },
            { "stopbits", settings.StopBits },
            { "newline", "!" },
            { "bin", "false" },
            { "out", "char" },
            { "addchar", "" }
        });

        // Each line is matched for an id and the number in the parentheses after it. For example
        // "1-0:1.8.1(000123.456*kWh)" sets values["1-0:1.8.1"] = 123.456. Lines without a match
        // are skipped, and the unit after the number is dropped.
        var code = $$"""
            msg.deviceType = "P1";
            msg.assetId = {{JsonConvert.ToString(assetId)}};
            const values = {};
            for (const line of String(msg.payload).split("\n")) {
                const match = line.match(/^(\d+-\d+:\d+\.\d+\.\d+)\((\d+\.?\d*)/);
                if (match) {
                    values[match[1]] = Number(match[2]);
                }
            }
            msg.payload = values;
            return msg;
            """;
        // The function is placed 220 to the right of the serial in node, so x 100 gives 320.
        var functionId = AddFunction(flows, tabId, "P1 telegram", code, new JObject { { "x", (int)position["x"] + 220 }, { "y", position["y"] } });

        // The serial in node is added last because it needs both the port id and the function id.
        // Its own id is not returned.
        AddNode(flows, new JObject
        {
            { "type", "serial in" },
            { "z", tabId },
            { "name", name },
            { "serial", serialPortId },
            { "x", position["x"] },
            { "y", position["y"] },
            { "wires", new JArray { new JArray(functionId) } }
        });

        return functionId;
    }

    /// <summary>
    /// The default node set, read from the embedded DefaultConfig.json.
    /// </summary>
    public string GetDefaultConfig()
    {
        // The manifest resource name must match exactly. If it does not, the stream is null and
        // the StreamReader constructor throws ArgumentNullException.
        using var stream = typeof(NodeRedHelper).Assembly.GetManifestResourceStream("DefaultConfig.json");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Adds the default nodes with the logic id, the project name and the broker filled in.
    /// </summary>
    public void CreateDefault(JArray flows, string localId, string projectName, BrokerSettings brokerSettings)
    {
        // The resource is parsed again on each call, so every call appends new node objects. Their
        // ids are kept as written in the resource and are not drawn from GetUniqueId.
        foreach (var node in JArray.Parse(GetDefaultConfig()))
        {
            if ((string)node["type"] == "function")
            {
                // Only the empty placeholders are filled in, so a function whose logic_id or
                // projectname already holds a value is left unchanged. For example, localId L1
                // gives logic_id: "L1".
                node["func"] = ((string)node["func"])
                    .Replace("logic_id: \"\"", $"logic_id: \"{localId}\"")
                    .Replace("projectname: \"\"", $"projectname: \"{projectName}\"");
            }
            else if ((string)node["type"] == "mqtt-broker")
            {
                // Every mqtt-broker node in the default set gets the same host and port, with the
                // port kept as text.
                node["broker"] = brokerSettings.Host;
                node["port"] = brokerSettings.Port;
            }

            flows.Add(node);
        }
    }

    /// <summary>
    /// A "websocket out" node and the client it uses, pointed at this program's Node-RED socket.
    /// </summary>
    public string GetWebsocketOut()
    {
        // Both ids are fixed here rather than drawn from GetUniqueId. The websocket out node finds
        // its websocket-client through the "client" field, which holds the second node's id.
        return """
            [
              {"id": "930232847dc151d2", "type": "websocket out", "z": "5be98c668f933e55", "name": "local websocket", "server": "", "client": "3c1e7a9b5d2f4e60", "x": 600, "y": 100, "wires": []},
              {"id": "3c1e7a9b5d2f4e60", "type": "websocket-client", "path": "ws://localhost:5000/ws/nodered", "tls": "", "wholemsg": "false", "hb": "0", "subprotocol": ""}
            ]
            """;
    }

    /// <summary>
    /// Inserted before the logdata is stored: a pulse meter's running count becomes the difference
    /// since its last reading.
    /// </summary>
    public string GetDataFormatterPulseCalculationLogic()
    {
        // The snippet uses newLogdata, so it only works when spliced in after that variable is
        // declared. It keeps previous readings per asset in node context. For a "pulse" device
        // type (any case), readings of 100 and then 130 are stored as 0 and then 30, because the
        // first reading has nothing to subtract. It ends with a blank line so the code that
        // follows starts on its own line.
        return """
            let lastMeterReadings = context.get('lastMeterReadings') || {};
            if (String(msg.deviceType).toLowerCase().includes("pulse")) {
                const lastReading = lastMeterReadings[msg.assetId] || {};
                for (const key of Object.keys(msg.payload)) {
                    newLogdata.devices[msg.assetId][key] = key in lastReading ? msg.payload[key] - lastReading[key] : 0;
                }
                lastMeterReadings[msg.assetId] = msg.payload;
                context.set('lastMeterReadings', lastMeterReadings);
            }

            """;
    }

    /// <summary>
    /// 16 hex digits, as Node-RED writes its ids, that no node in the flows uses yet.
    /// </summary>
    public string GetUniqueId(JArray flows)
    {
        string id;
        do
        {
            // Eight random bytes give 16 lowercase hex characters. The loop draws again whenever
            // any node in flows already has that id.
            id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        }
        while (flows.Any(x => (string)x["id"] == id));

        return id;
    }

    /// <summary>
    /// Without wiredTo, the single output is left as an empty array.
    /// </summary>
    private string AddFunction(JArray flows, string tabId, string name, string code, JObject position, string wiredTo = null)
    {
        return AddNode(flows, new JObject
        {
            { "type", "function" },
            { "z", tabId },
            { "name", name },
            { "func", code },
            { "outputs", 1 },
            { "x", position["x"] },
            { "y", position["y"] },
            { "wires", new JArray { wiredTo is null ? new JArray() : new JArray(wiredTo) } }
        });
    }

    /// <summary>
    /// The id is inserted as the first property and the node is added before returning, so the next
    /// GetUniqueId call sees this id.
    /// </summary>
    private string AddNode(JArray flows, JObject node)
    {
        var id = GetUniqueId(flows);
        node.AddFirst(new JProperty("id", id));
        flows.Add(node);
        return id;
    }
}
