/*
 * Tests the device endpoints against a FakeNodeRed preloaded either with WrittenFlows or with just
 * a DAQ tab. WrittenFlows is a hand-written flow set holding a project node, a broker, a Modbus
 * TCP device and a P1 chain. Read tests check what GetConfiguration extracts from function code,
 * client nodes and serial nodes, and which feedback it sends when something cannot be read. Write
 * tests add or edit devices through the endpoints, then inspect node types, wiring, post counts
 * and feedback. Tcp, Rtu and P1 build DeviceInfo values whose Settings hold the serialized
 * protocol settings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rentenia.Configurator.InternalApi.Dto;
using Rentenia.Configurator.Tests.Helpers;

namespace Rentenia.Configurator.Tests;

/// <summary>
/// GetConfiguration, AddDevice and EditDevice through the host's endpoints.
/// </summary>
public class DeviceTests : IClassFixture<ConfiguratorFactory>
{
    private readonly ConfiguratorFactory _factory;
    private FakeNodeRed NodeRed => _factory.NodeRed;

    public DeviceTests(ConfiguratorFactory factory) => _factory = factory;

    /// <summary>
    /// In this flow set, p1 carries logic_id and projectname inside its logdata call, and f1 is a
    /// device function wired to getter g1, whose server is client c1. f1's code starts with a
    /// commented-out device line, and the read test expects energyMeter, so that commented line is
    /// not the one read. s1, i1 and f2 form a serial port, serial in and P1 function chain.
    /// </summary>
    private const string WrittenFlows = """
        [
          {"id": "t1", "type": "tab", "label": "DAQ"},
          {"id": "p1", "type": "function", "z": "t1", "name": "set project info", "wires": [[]],
           "func": "global.set(\"logdata\", {logic_id: \"L1\", projectname: \"Farm\", devices: {}});\nreturn null;"},
          {"id": "b1", "type": "mqtt-broker", "broker": "localhost", "port": "1883"},
          {"id": "c1", "type": "modbus-client", "clienttype": "tcp", "tcpHost": "meter.local", "tcpPort": "502", "unit_id": "1"},
          {"id": "g1", "type": "modbus-flex-getter", "z": "t1", "server": "c1", "x": 700, "y": 240, "wires": [[], []]},
          {"id": "f1", "type": "function", "z": "t1", "name": "Meter A", "x": 300, "y": 240, "wires": [["g1"]],
           "func": "// const device = \"old\";\nconst device = \"energyMeter\";\nconst assetId = \"1001\";\nconst modbusId = 3;\nlet registers = [\n    {\"value\": \"power\", \"address\": 0, \"unitid\": modbusId, \"quantity\": 2, \"fc\": 3, \"datatype\": \"float\", \"scale\": 0.1, \"interval\": 10}\n];\nreturn null;"},
          {"id": "s1", "type": "serial-port", "serialport": "/dev/ttyUSB0", "serialbaud": "115200", "databits": "8", "parity": "none", "stopbits": "1"},
          {"id": "i1", "type": "serial in", "z": "t1", "name": "Kitchen meter", "serial": "s1", "wires": [["f2"]]},
          {"id": "f2", "type": "function", "z": "t1", "name": "P1 telegram", "wires": [[]],
           "func": "msg.deviceType = \"P1\";\nmsg.assetId = \"1004\";\nreturn msg;"}
        ]
        """;

    /// <summary>
    /// Quantity, function code and interval are fixed, so registers differ only in value, address,
    /// data type and scale.
    /// </summary>
    private static ModbusRegister Register(string value, int address, string dataType, double scale) =>
        new() { Value = value, Address = address, Quantity = 2, Fc = 3, DataType = dataType, Scale = scale, Interval = 10 };

    /// <summary>
    /// Every TCP device uses port 502 and the device type energyMeter.
    /// </summary>
    private static DeviceInfo Tcp(string name, string assetId, string host, int slaveId, params ModbusRegister[] registers) => new()
    {
        Name = name, DeviceType = "energyMeter", AssetId = assetId, CommunicationProtocol = "MODBUS", CommunicationProtocolType = "TCP",
        Settings = JsonConvert.SerializeObject(new ModbusTcpConfiguration { Host = host, Port = 502, SlaveId = slaveId, Registers = registers })
    };

    /// <summary>
    /// The RTU builder fixes the name Heat meter, asset 1003, 9600 baud, no parity, 8 data bits and
    /// 1 stop bit.
    /// </summary>
    private static DeviceInfo Rtu(string serialPort, int slaveId, params ModbusRegister[] registers) => new()
    {
        Name = "Heat meter", DeviceType = "heatMeter", AssetId = "1003", CommunicationProtocol = "MODBUS", CommunicationProtocolType = "RTU",
        Settings = JsonConvert.SerializeObject(new ModbusRtuConfiguration { SerialPort = serialPort, Baudrate = 9600, Parity = "none", DataBits = 8, StopBits = 1, SlaveId = slaveId, Registers = registers })
    };

    /// <summary>
    /// Asset 1004 matches f2 in WrittenFlows.
    /// </summary>
    private static DeviceInfo P1(string name, string serialPort) => new()
    {
        Name = name, DeviceType = "P1", AssetId = "1004", CommunicationProtocol = "SERIAL", CommunicationProtocolType = "P1",
        Settings = JsonConvert.SerializeObject(new SerialConfiguration { SerialPort = serialPort, Baudrate = 115200, Parity = "none", DataBits = 8, StopBits = 1 })
    };

    /// <summary>
    /// The expected registers are changed in place so that UnitId equals the slave id, as read-back
    /// registers carry it. Both sides go through the same JSON serialization, so every property is
    /// compared. ToObject matches keys without regard to case, so unitid and datatype fill UnitId
    /// and DataType.
    /// </summary>
    internal static void AssertRegisters(ModbusRegister[] expected, int slaveId, string settings)
    {
        foreach (var register in expected)
        {
            register.UnitId = slaveId;
        }

        Assert.Equal(JsonConvert.SerializeObject(expected), JsonConvert.SerializeObject(JObject.Parse(settings)["registers"].ToObject<ModbusRegister[]>()));
    }

    /// <summary>
    /// Returns the raw JSON reply, which callers cast to bool.
    /// </summary>
    private async Task<JToken> AddDevice(BrowserSocket browser, DeviceInfo device) => await _factory.Call(HttpMethod.Post, "devices", browser, device);

    private async Task<JToken[]> GetDevices(BrowserSocket browser) => (await _factory.Call(HttpMethod.Get, "configuration", browser))["configuredDevices"].ToArray();

    /// <summary>
    /// Just the DAQ tab, the minimum the add tests need; AddDeviceNeedsTheDaqTab shows that adding
    /// fails without it.
    /// </summary>
    private static JToken DaqFlows() => JArray.Parse("""[{"id": "t1", "type": "tab", "label": "DAQ"}]""");

    [Fact]
    public async Task GetConfigurationReadsProjectBrokerAndDevicesFromTheFlows()
    {
        NodeRed.Flows = JArray.Parse(WrittenFlows);
        var browser = await _factory.ConnectBrowser();

        var configuration = await _factory.Call(HttpMethod.Get, "configuration", browser);

        Assert.Equal("L1", (string)configuration["logicId"]);
        Assert.Equal("Farm", (string)configuration["projectName"]);
        Assert.Equal("localhost", (string)configuration["brokerSettings"]["host"]);
        Assert.Equal("1883", (string)configuration["brokerSettings"]["port"]);
        var devices = configuration["configuredDevices"];
        // Each device is identified by its function node, so the related ids are f1 and f2 in flow
        // order.
        Assert.Equal(["f1", "f2"], devices.Select(x => (string)x["relatedId"]));
        Assert.Equal("energyMeter", (string)devices[0]["deviceType"]);
        Assert.Equal("1001", (string)devices[0]["assetId"]);
        Assert.Equal("TCP", (string)devices[0]["communicationProtocolType"]);
        var tcp = JObject.Parse((string)devices[0]["settings"]);
        // Host and port match client c1, while the slave id 3 matches modbusId in f1's code, not
        // c1's unit_id of 1.
        Assert.Equal(("meter.local", 502, 3), ((string)tcp["host"], (int)tcp["port"], (int)tcp["slaveId"]));
        AssertRegisters([Register("power", 0, "float", 0.1)], 3, (string)devices[0]["settings"]);
        // The P1 device's name comes from serial in node i1, not from the function's name "P1
        // telegram".
        Assert.Equal(("Kitchen meter", "P1", "P1", "1004"), ((string)devices[1]["name"], (string)devices[1]["communicationProtocolType"], (string)devices[1]["deviceType"], (string)devices[1]["assetId"]));
        Assert.Equal(115200, (int)JObject.Parse((string)devices[1]["settings"])["baudrate"]);
        Assert.True(await browser.Received("Found 2 devices"));
    }

    [Fact]
    public async Task GetConfigurationReportsWhatItCannotRead()
    {
        var flows = JArray.Parse(WrittenFlows);
        flows.Remove(flows.Single(x => (string)x["id"] == "p1"));
        // f1 now quotes the device with single quotes and takes assetId from msg, so neither is a
        // plain double-quoted literal.
        flows.Single(x => (string)x["id"] == "f1")["func"] = "const device = 'energyMeter';\nconst assetId = msg.assetId;\nreturn null;";
        // f2 puts a commented-out deviceType line before the real one.
        flows.Single(x => (string)x["id"] == "f2")["func"] = "msg.deviceId = msg.payload.id;\n// msg.deviceType = \"old\";\nmsg.deviceType = \"P1\";\nreturn msg;";
        NodeRed.Flows = flows;
        var browser = await _factory.ConnectBrowser();

        var configuration = await _factory.Call(HttpMethod.Get, "configuration", browser);

        Assert.Null((string)configuration["logicId"]);
        var devices = configuration["configuredDevices"];
        // The single-quoted device reads as "unknown", the non-literal asset id as null, and the
        // commented line in f2 does not hide P1.
        Assert.Equal(("unknown", null, "P1"), ((string)devices[0]["deviceType"], (string)devices[0]["assetId"], (string)devices[1]["deviceType"]));
        // Without modbusId in the code, the slave id comes back as 1, and a feedback line says so.
        Assert.Equal(1, (int)JObject.Parse((string)devices[0]["settings"])["slaveId"]);
        Assert.True(await browser.Received("Node with information about the project not found!"));
        Assert.True(await browser.Received("Modbus slave address not found"));
    }

    [Fact]
    public async Task EditDeviceRewritesAModbusTcpAndAP1DeviceAndTheyReadBack()
    {
        NodeRed.Flows = JArray.Parse(WrittenFlows);
        var browser = await _factory.ConnectBrowser();
        var tcp = Tcp("Meter A", "2001", "meter2.local", 9, Register("flow", 8, "uint32", 0.5), Register("volume", 10, "float", 1));
        // RelatedId names the function node that the edit rewrites.
        tcp.RelatedId = "f1";
        tcp.DeviceType = "gasMeter";
        var p1 = P1("Kitchen meter", "/dev/ttyUSB1");
        p1.RelatedId = "f2";
        p1.AssetId = "2004";
        p1.DeviceType = "P1meter";

        // Each PUT replies true on success.
        Assert.True((bool)await _factory.Call(HttpMethod.Put, "devices", browser, tcp));
        Assert.True((bool)await _factory.Call(HttpMethod.Put, "devices", browser, p1));
        var devices = await GetDevices(browser);

        Assert.Equal(("gasMeter", "2001"), ((string)devices[0]["deviceType"], (string)devices[0]["assetId"]));
        var settings = JObject.Parse((string)devices[0]["settings"]);
        Assert.Equal(("meter2.local", 9), ((string)settings["host"], (int)settings["slaveId"]));
        // Both new registers replace the old one and read back with slave id 9.
        AssertRegisters([Register("flow", 8, "uint32", 0.5), Register("volume", 10, "float", 1)], 9, (string)devices[0]["settings"]);
        Assert.Equal(("P1meter", "2004"), ((string)devices[1]["deviceType"], (string)devices[1]["assetId"]));
        Assert.Equal("/dev/ttyUSB1", (string)JObject.Parse((string)devices[1]["settings"])["serialPort"]);
        Assert.True(await browser.Received("Modified nodes related to Meter A"));
        // The feedback names the fake's revision after the last post.
        Assert.True(await browser.Received($"Successfuly updated Node-Red flow with new rev {NodeRed.Rev}"));
    }

    [Fact]
    public async Task AddDeviceCreatesAModbusTcpClientAndReusesItForTheSameHost()
    {
        NodeRed.Flows = (JArray)DaqFlows();
        var browser = await _factory.ConnectBrowser();

        // Both devices share host meter.local with different slave ids, 3 and 4.
        Assert.True((bool)await AddDevice(browser, Tcp("Meter A", "1001", "meter.local", 3, Register("power", 0, "float", 0.1))));
        Assert.True((bool)await AddDevice(browser, Tcp("Meter B", "1002", "meter.local", 4, Register("count", 4, "uint16", 1))));

        var client = Assert.Single(NodeRed.Nodes("modbus-client"));
        // Only one client exists, and its unit_id is 3 from the first device, so the second add
        // reused it.
        Assert.Equal(("tcp", "meter.local", 502, 3), ((string)client["clienttype"], (string)client["tcpHost"], (int)client["tcpPort"], (int)client["unit_id"]));
        var getter = Assert.Single(NodeRed.Nodes("modbus-flex-getter"));
        Assert.Equal(((string)client["id"], "t1"), ((string)getter["server"], (string)getter["z"]));
        // Both device functions are wired to the one shared getter.
        var functions = NodeRed.Nodes("function").Where(x => x["wires"][0].Values<string>().Contains((string)getter["id"])).ToArray();
        Assert.Equal(["Meter A", "Meter B"], functions.Select(x => (string)x["name"]));
        var inject = Assert.Single(NodeRed.Nodes("inject"));
        // The single inject feeds both functions, in the order they were added.
        Assert.Equal(functions.Select(x => (string)x["id"]), inject["wires"][0].Values<string>());
        // Following the first output of each node traces getter, then dynamic parsing, then buffer
        // parser, then the formatter.
        var parser = NodeRed.Node((string)getter["wires"][0][0]);
        Assert.Equal("dynamic parsing", (string)parser["name"]);
        var bufferParser = NodeRed.Node((string)parser["wires"][0][0]);
        Assert.Equal("prepare mqtt message", (string)NodeRed.Node((string)bufferParser["wires"][0][0])["name"]);
        Assert.True(await browser.Received("Prepared 7 new nodes to insert"));
        Assert.True(await browser.Received($"Successfuly updated Node-Red flow with new rev {NodeRed.Rev}"));
    }

    [Fact]
    public async Task AddDeviceCreatesAModbusRtuClient()
    {
        NodeRed.Flows = (JArray)DaqFlows();
        var browser = await _factory.ConnectBrowser();

        // An RTU device on /dev/ttyACM0 with slave 7 and one int16 register.
        Assert.True((bool)await AddDevice(browser, Rtu("/dev/ttyACM0", 7, Register("temp", 2, "int16", 0.01))));

        var client = Assert.Single(NodeRed.Nodes("modbus-client"));
        // The serial link fields from Rtu arrive unchanged in the client node.
        Assert.Equal(("serial", "/dev/ttyACM0", 9600, "none", 8, 1), ((string)client["clienttype"], (string)client["serialPort"], (int)client["serialBaudrate"], (string)client["serialParity"], (int)client["serialDatabits"], (int)client["serialStopbits"]));
        // The getter name is the prefix "Serial onboard RS485 port" plus " getter".
        Assert.Equal("Serial onboard RS485 port getter", (string)Assert.Single(NodeRed.Nodes("modbus-flex-getter"))["name"]);
    }

    [Fact]
    public async Task AddDeviceAddsAP1HandlerOnceAPort()
    {
        NodeRed.Flows = (JArray)DaqFlows();
        var browser = await _factory.ConnectBrowser();

        Assert.True((bool)await AddDevice(browser, P1("Kitchen meter", "/dev/ttyUSB0")));
        // Saving the post count shows that the refused second add sends nothing to Node-RED.
        var posts = NodeRed.FlowPosts;
        // A second P1 device on the same port is refused with false.
        Assert.False((bool)await AddDevice(browser, P1("Hall meter", "/dev/ttyUSB0")));

        var port = Assert.Single(NodeRed.Nodes("serial-port"));
        Assert.Equal(("/dev/ttyUSB0", 115200), ((string)port["serialport"], (int)port["serialbaud"]));
        var serialIn = Assert.Single(NodeRed.Nodes("serial in"));
        Assert.Equal(("Kitchen meter", (string)port["id"]), ((string)serialIn["name"], (string)serialIn["serial"]));
        // The serial in node's first wire leads to the P1 function, whose own wire leads to the
        // formatter.
        var handler = NodeRed.Node((string)serialIn["wires"][0][0]);
        Assert.Equal("prepare mqtt message", (string)NodeRed.Node((string)handler["wires"][0][0])["name"]);
        Assert.Equal(posts, NodeRed.FlowPosts);
        Assert.True(await browser.Received("Serial port /dev/ttyUSB0 is already occupied!"));
    }

    [Fact]
    public async Task AddDeviceNeedsTheDaqTab()
    {
        // With no flows there is no DAQ tab to place the nodes on.
        NodeRed.Flows = [];
        var browser = await _factory.ConnectBrowser();

        Assert.False((bool)await AddDevice(browser, P1("Kitchen meter", "/dev/ttyUSB0")));

        // A failed add leaves the flows empty and reports that the tab was not found.
        Assert.Empty(NodeRed.Flows);
        Assert.True(await browser.Received("tab not found"));
    }
}
