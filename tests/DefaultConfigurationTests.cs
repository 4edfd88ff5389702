/*
 * Drives the default-configuration and configuration endpoints through ConfiguratorFactory against
 * a FakeNodeRed. The fixture is shared across the class, so each test first resets the flows. The
 * tests check the flows that were posted and the feedback texts that arrive on a connected browser
 * socket. Adding defaults succeeds only once, and editing changes the project and broker while
 * adding the local websocket and the pulse logic only once. A formatter without the logdata store
 * line is left alone, and GetConfiguration reads back the defaults together with a TCP, an RTU and
 * a P1 device.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rentenia.Configurator.InternalApi.Dto;
using Rentenia.Configurator.Tests.Helpers;

namespace Rentenia.Configurator.Tests;

/// <summary>
/// AddDefaultConfiguration and EditDefaultConfiguration through the host's endpoints.
/// </summary>
public class DefaultConfigurationTests : IClassFixture<ConfiguratorFactory>
{
    private readonly ConfiguratorFactory _factory;
    /// <summary>
    /// The fake lives on the class fixture and keeps its state between tests, which is why every
    /// test assigns Flows first.
    /// </summary>
    private FakeNodeRed NodeRed => _factory.NodeRed;

    public DefaultConfigurationTests(ConfiguratorFactory factory) => _factory = factory;

    private static readonly BrokerSettings Broker = new() { Host = "localhost", Port = "1883" };

    /// <summary>
    /// The query uses the key localId; My%20Farm arrives as "My Farm". The endpoint's JSON reply is
    /// cast to bool.
    /// </summary>
    private async Task<bool> AddDefaults(BrowserSocket browser) =>
        (bool)await _factory.Call(HttpMethod.Post, "default-configuration?localId=L1&projectName=My%20Farm", browser, Broker);

    /// <summary>
    /// The edit uses the key logicId and different values from AddDefaults, so the read-back shows
    /// whether they replaced the old ones.
    /// </summary>
    private async Task<bool> EditDefaults(BrowserSocket browser) =>
        (bool)await _factory.Call(HttpMethod.Put, "default-configuration?logicId=L2&projectName=My%20Barn", browser, new BrokerSettings { Host = "mqtt.rentenia.local", Port = "8883" });

    /// <summary>
    /// CommunicationProtocolType and DeviceType both take type, so read-back lists such as TCP,
    /// RTU, P1 can be compared with the names.
    /// </summary>
    private static DeviceInfo Device(string communicationProtocol, string type, string settings) => new()
    {
        Name = type + " meter", DeviceType = type, AssetId = "1001", CommunicationProtocol = communicationProtocol, CommunicationProtocolType = type, Settings = settings
    };

    [Fact]
    public async Task AddDefaultConfigurationAddsTheDefaultNodesOnce()
    {
        NodeRed.Flows = [];
        var browser = await _factory.ConnectBrowser();

        Assert.True(await AddDefaults(browser));
        // FlowPosts is saved after the first add so the test can show that the second add posts
        // nothing to Node-RED.
        var posts = NodeRed.FlowPosts;
        Assert.False(await AddDefaults(browser));

        // Exactly one exec node and one DAQ tab after two adds shows that the default set was
        // inserted only once.
        Assert.Equal("ifconfig", (string)Assert.Single(NodeRed.Nodes("exec"))["command"]);
        Assert.Equal("DAQ", (string)Assert.Single(NodeRed.Nodes("tab"))["label"]);
        Assert.Equal(posts, NodeRed.FlowPosts);
        Assert.True(await browser.Received("Changes successfuly accepted by Node-Red"));
        Assert.True(await browser.Received("Default configuration probably exists. No changes in flow"));
    }

    [Fact]
    public async Task EditDefaultConfigurationUpdatesTheProjectAndAddsItsNodesOnce()
    {
        NodeRed.Flows = [];
        var browser = await _factory.ConnectBrowser();
        await AddDefaults(browser);
        // A P1 device is added so that the flows already hold a device and its formatter before
        // the edit.
        await _factory.Call(HttpMethod.Post, "devices", browser, Device("SERIAL", "P1", JsonConvert.SerializeObject(new SerialConfiguration { SerialPort = "/dev/ttyUSB0" })));

        Assert.True(await EditDefaults(browser));
        // The second edit checks that the websocket out node and the pulse snippet are not added
        // again.
        await EditDefaults(browser);

        var configuration = await _factory.Call(HttpMethod.Get, "configuration", browser);
        Assert.Equal(("L2", "My Barn"), ((string)configuration["logicId"], (string)configuration["projectName"]));
        Assert.Equal(("mqtt.rentenia.local", "8883"), ((string)configuration["brokerSettings"]["host"], (string)configuration["brokerSettings"]["port"]));
        var websocketOut = Assert.Single(NodeRed.Nodes("websocket out"));
        // The websocket out node must reach a websocket-client node through its client id, and
        // that client must carry the expected path.
        Assert.Equal("ws://localhost:5000/ws/nodered", (string)NodeRed.Node((string)websocketOut["client"])["path"]);
        // The default node with this fixed id must list the websocket out node among the wires of
        // its first output.
        Assert.Contains((string)websocketOut["id"], NodeRed.Node("4a759a7c440e2f1e")["wires"][0].Values<string>());
        var formatter = (string)NodeRed.Nodes("function").Single(x => (string)x["name"] == "prepare mqtt message")["func"];
        // Splitting on the snippet's first line and skipping the first piece leaves one piece per
        // occurrence. One occurrence gives two pieces, so one remains.
        Assert.Single(formatter.Split("let lastMeterReadings = context.get('lastMeterReadings')").Skip(1));
        // The pulse logic has to run before the merged logdata is stored.
        Assert.True(formatter.IndexOf("lastMeterReadings") < formatter.IndexOf("global.set(\"logdata\", newLogdata)"));
        Assert.True(await browser.Received("Added local WebSocket"));
    }

    [Fact]
    public async Task EditDefaultConfigurationLeavesAFormatterWithoutItsLogdataMarker()
    {
        // This formatter stores logdata with single quotes and msg.payload, so it lacks the exact
        // global.set("logdata", newLogdata) text that marks where the pulse logic goes.
        NodeRed.Flows = JArray.Parse("""
            [
              {"id": "e1", "type": "exec", "command": "ifconfig"},
              {"id": "m1", "type": "function", "name": "prepare mqtt message", "func": "global.set('logdata', msg.payload);\nreturn msg;"}
            ]
            """);
        var browser = await _factory.ConnectBrowser();

        Assert.True(await EditDefaults(browser));

        // The edit still succeeds, but the formatter code comes back unchanged.
        Assert.Equal("global.set('logdata', msg.payload);\nreturn msg;", (string)NodeRed.Node("m1")["func"]);
    }

    [Fact]
    public async Task GetConfigurationReadsBackTheDefaultsAndTheAddedDevices()
    {
        NodeRed.Flows = [];
        var browser = await _factory.ConnectBrowser();
        // A single register is shared by both Modbus devices.
        var registers = new[] { new ModbusRegister { Value = "power", Address = 0, Quantity = 2, Fc = 3, DataType = "float", Scale = 0.1, Interval = 10 } };
        await AddDefaults(browser);
        // Devices are added in the order TCP, RTU, P1, and the name lists below expect the same
        // order back.
        await _factory.Call(HttpMethod.Post, "devices", browser, Device("MODBUS", "TCP", JsonConvert.SerializeObject(new ModbusTcpConfiguration { Host = "meter.local", Port = 502, SlaveId = 3, Registers = registers })));
        await _factory.Call(HttpMethod.Post, "devices", browser, Device("MODBUS", "RTU", JsonConvert.SerializeObject(new ModbusRtuConfiguration { SerialPort = "/dev/ttyUSB1", Baudrate = 9600, SlaveId = 5, Registers = registers })));
        await _factory.Call(HttpMethod.Post, "devices", browser, Device("SERIAL", "P1", JsonConvert.SerializeObject(new SerialConfiguration { SerialPort = "/dev/ttyUSB0", Baudrate = 115200 })));

        var configuration = await _factory.Call(HttpMethod.Get, "configuration", browser);

        // The values come from AddDefaults: L1, My Farm and the localhost broker.
        Assert.Equal(("L1", "My Farm", "localhost"), ((string)configuration["logicId"], (string)configuration["projectName"], (string)configuration["brokerSettings"]["host"]));
        var devices = configuration["configuredDevices"];
        Assert.Equal(["TCP meter", "RTU meter", "P1 meter"], devices.Select(x => (string)x["name"]));
        Assert.Equal(["TCP", "RTU", "P1"], devices.Select(x => (string)x["communicationProtocolType"]));
        Assert.Equal(["TCP", "RTU", "P1"], devices.Select(x => (string)x["deviceType"]));
        Assert.All(devices, x => Assert.Equal("1001", (string)x["assetId"]));
        // AssertRegisters sets UnitId on the shared register before comparing, first to 3 and then
        // to 5, because read-back registers carry the device's slave id.
        DeviceTests.AssertRegisters(registers, 3, (string)devices[0]["settings"]);
        DeviceTests.AssertRegisters(registers, 5, (string)devices[1]["settings"]);

        // The P1 baud rate is read back from the serial-port node.
        Assert.Equal(115200, (int)JObject.Parse((string)devices[2]["settings"])["baudrate"]);
    }
}
