/*
 * Reads the deployed Node-RED flows and turns them into a device configuration, reporting progress
 * and problems to a feedback client over the websocket manager. The raw flows JSON is read once as
 * a dynamic object, and its flows array is then searched several times: once for the project
 * function node, once for MQTT brokers, then for Modbus clients with their getters, and finally
 * for serial ports with their serial-in nodes. Each device found becomes a DeviceInfo whose
 * Settings field holds camelCase JSON. A missing piece sends an Error message instead of throwing,
 * and the result is returned with that piece left unset.
 */
using Rentenia.Configurator.InternalApi.Dto;
using Rentenia.Configurator.Infrastructure.NodeRedClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System.Text.RegularExpressions;

namespace Rentenia.Configurator.InternalApi.Application.Controllers
{
    public partial class NodeRedController : INodeRedController
    {
        public async Task<NodeRedDeviceConfiguration> GetConfiguration(Guid feedbackClientId, CancellationToken cancellationToken)
        {
            // Awaited before the flows are fetched, so the client gets the start notice before any
            // parsing message.
            await _websocketManager.TryToSendFeedbackMessagesAsync(new FeedbackMessages()
            {
                ClientId = feedbackClientId,
                Messages = new FeedbackMessage[]
                {
                    new FeedbackMessage()
                    {
                        CommandType = FeedbackMessageCommandType.Debug,
                        Message = "Start getting node-red configuration"
                    }
                }
            }, cancellationToken);

            NodeRedDeviceConfiguration configuration = new NodeRedDeviceConfiguration();

            // One settings object is shared by every Settings serialization below, so properties
            // such as SlaveId come out as "slaveId".
            JsonSerializerSettings serializerSettings = new JsonSerializerSettings()
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };

            // The body is read as a JSON object whose flows property holds the array of all nodes,
            // and every search below runs over that one array.
            string configBody = await _nodeRedClient.GetFlows(cancellationToken);

            if (!string.IsNullOrEmpty(configBody))
            {
                dynamic config = JsonConvert.DeserializeObject(configBody);
                // The same array is reached two ways: as JToken through this variable for indexed
                // lookups, and as dynamic through config.flows for the Modbus and serial queries.
                JArray flows = (JArray)config["flows"];

                // For an empty flows array none of the searches run, and ConfiguredDevices is left
                // as the constructor set it.
                if (config != null && flows.Count > 0)
                {
                    List<DeviceInfo> connectedDevices = new List<DeviceInfo>();
                    JToken nodeWithInfoAboutProject = flows.FirstOrDefault(x =>
                    {
                        // The func text is read only for function nodes, so other node types are
                        // never asked for a func field.
                        bool isFunctionNode = (string)x["type"] == "function";
                        string funcStringContent = string.Empty;
                        if (isFunctionNode)
                        {
                            funcStringContent = ((string)x["func"]).Replace(" ", "").Replace("\n", "");
                        }
                        // Only spaces and line feeds are stripped before matching, so the object
                        // must open with logic_id as its first key, and the node must pass that
                        // object to global.set("logdata", ...). Only the first such node in flow
                        // order is used.
                        return isFunctionNode && funcStringContent.Contains("{logic_id:\"") && funcStringContent.Contains("global.set(\"logdata\",");
                    });

                    if (nodeWithInfoAboutProject != null)
                    {
                        // Example: global.set("logdata", {logic_id: "abc", projectname: "Main
                        // Hall"}) becomes
                        // global.set("logdata",{logic_id:"abc",projectname:"MainHall"}). The brace
                        // split gives three parts, and the middle part is the first one holding
                        // logic_id:". Its comma split gives logic_id:"abc" and
                        // projectname:"MainHall", and the next statement reduces these to abc.
                        string[] pairs = ((string)nodeWithInfoAboutProject["func"]).Replace(" ", "").Replace("\n", "")
                                                        .Split(new char[] { '{', '}' },
                                                                StringSplitOptions.RemoveEmptyEntries)
                                                        .First(x => x.Contains("logic_id:\""))
                                                        .Split(",");

                        // Single throws if logic_id is missing or appears twice in the literal; a
                        // comma inside a quoted value also breaks the pairs apart. The project
                        // name is read from the unstripped code, so a space in it stays.
                        configuration.LogicId = pairs.Single(x => x.StartsWith("logic_id:")).Replace("logic_id:", "").Replace("\"", "");
                        // The regex allows whitespace after the colon. If nothing matches, group 1
                        // is empty, so ProjectName becomes an empty string rather than null.
                        configuration.ProjectName = Regex.Match((string)nodeWithInfoAboutProject["func"], "projectname:\\s*\"([^\"]*)\"").Groups[1].Value;
                    }
                    else
                    {
                        // The search carries on without a LogicId or ProjectName, and brokers and
                        // devices are still collected.
                        await _websocketManager.TryToSendFeedbackMessagesAsync(new FeedbackMessages()
                        {
                            ClientId = feedbackClientId,
                            Messages = new FeedbackMessage[]
                            {
                                new FeedbackMessage()
                                {
                                    CommandType = FeedbackMessageCommandType.Error,
                                    Message = "Node with information about the project not found!"
                                }
                            }
                        }, cancellationToken);
                    }

                    // Host and port are only set when there is exactly one broker, or when several
                    // exist and one's broker address contains "rentenia". Otherwise BrokerSettings
                    // stays empty but non-null.
                    JToken[] brokers = flows.Where(x => (string)x["type"] == "mqtt-broker").ToArray();
                    // Created before the broker count is checked, so callers see a non-null object
                    // even with no broker nodes.
                    configuration.BrokerSettings = new BrokerSettings();
                    if (brokers.Length > 0)
                    {
                        if (brokers.Length > 1)
                        {
                            // The null-conditional guards brokers that have no broker field. The
                            // first broker in flow order whose address contains the text wins, and
                            // the match is case-sensitive.
                            JToken broker = brokers.FirstOrDefault(x => ((string)x["broker"])?.Contains("rentenia") == true);
                            if (broker != null)
                            {
                                configuration.BrokerSettings.Host = (string)broker["broker"];
                                configuration.BrokerSettings.Port = (string)broker["port"];
                            }
                        }
                        else
                        {
                            // With a single broker its address and port are taken as they are,
                            // without the text check used for several brokers.
                            configuration.BrokerSettings.Host = (string)brokers[0]["broker"];
                            configuration.BrokerSettings.Port = (string)brokers[0]["port"];
                        }

                    }

                    //Modbus
                    dynamic[] modbusClients = ((IEnumerable<dynamic>)config.flows).Where(x =>
                        x.type == "modbus-client"
                        ).ToArray();
                    // Modbus devices are found in three hops: a modbus-client config node, the
                    // modbus-flex-getter nodes whose server field holds that client's id, and the
                    // function nodes whose outputs are wired to each getter.
                    if (modbusClients.Length > 0)
                    {
                        foreach (dynamic modbusClient in modbusClients)
                        {
                            // The getter query runs over the whole flows array once for each
                            // client, and the match is by id, so getters on different tabs are
                            // included.
                            dynamic[] modbusGetters = ((IEnumerable<dynamic>)config.flows).Where(x =>
                                x.type == "modbus-flex-getter" && x.server == modbusClient.id
                                ).ToArray();
                            if (modbusGetters.Length > 0)
                            {
                                foreach (dynamic modbusGetter in modbusGetters)
                                {
                                    string getterId = (string)modbusGetter.id;
                                    // The wires field is an array per output port, flattened here.
                                    // A function node counts if any of its outputs feeds this
                                    // getter, so a function wired to two getters of one client
                                    // yields two devices.
                                    JToken[] connectedNodes = flows.Where(x => (string)x["type"] == "function"
                                                        && x["wires"].SelectMany(y => y).Values<string>().Contains(getterId)
                                                        ).ToArray();
                                    if (connectedNodes.Length > 0)
                                    {
                                        foreach (JToken connectedNode in connectedNodes)
                                        {
                                            // The DeviceType starts as "unknown" and is replaced
                                            // only if the code declares a device variable. AssetId
                                            // stays unset if there is no declaration.
                                            DeviceInfo devInfo = new DeviceInfo()
                                            {
                                                RelatedId = (string)connectedNode["id"],
                                                Name = (string)connectedNode["name"],
                                                DeviceType = "unknown",
                                                CommunicationProtocol = "MODBUS"
                                            };

                                            // Splitting on line feeds alone can leave a trailing
                                            // carriage return on each line, but the values below
                                            // are cut from between quotes, so it does not end up
                                            // in them.
                                            string[] linesOfCode = ((string)connectedNode["func"]).Split("\n");

                                            // The array itself is handed over and nothing is
                                            // reassigned, so the searches below read the same
                                            // array after the call.
                                            RemoveComments(linesOfCode);

                                            // Only the first matching line with a double quote is
                                            // used, and its value is the text between the first pair
                                            // of double quotes. A line such as const device = 'x'
                                            // with single quotes is passed over.
                                            string deviceTypeVar = linesOfCode.FirstOrDefault(x => (x.Contains("const device")
                                                                            || x.Contains("const deviceType")
                                                                            || x.Contains("var device")
                                                                            || x.Contains("var deviceType")
                                                                            || x.Contains("let device")
                                                                            || x.Contains("let deviceType"))
                                                                            && x.Contains("\"")
                                                                        );
                                            if (deviceTypeVar is not null)
                                            {
                                                // Example: const deviceType = "inverter"; splits on
                                                // the double quote into "const deviceType = ",
                                                // "inverter" and ";", and index 1 gives inverter.
                                                devInfo.DeviceType = deviceTypeVar.Split("\"")[1];
                                            }

                                            // Only const and let declarations are checked here,
                                            // and a var assetId line is not picked up.
                                            string assetIdVar = linesOfCode.FirstOrDefault(x => (x.Contains("const assetId")
                                                                            || x.Contains("let assetId"))
                                                                            && x.Contains("\"")
                                                                        );
                                            if (assetIdVar is not null)
                                            {
                                                devInfo.AssetId = assetIdVar.Split("\"")[1];
                                            }

                                            // Client type is compared case-sensitively, and values
                                            // other than tcp and serial fall to the error branch.
                                            if (modbusClient.clienttype == "tcp")
                                            {
                                                devInfo.CommunicationProtocolType = "TCP";
                                                // Host, port and unit id come from the modbus-client
                                                // node and are converted at runtime, since they are
                                                // dynamic.
                                                ModbusTcpConfiguration tcpSettings = new ModbusTcpConfiguration
                                                {
                                                    Host = modbusClient.tcpHost,
                                                    Port = modbusClient.tcpPort,
                                                    SlaveId = modbusClient.unit_id
                                                };

                                                //here we can try to parse modbus registers settings from code in the flow
                                                int slaveAddress = GetModbusSlaveAddress(linesOfCode);
                                                // Zero or a negative result counts as not found. In
                                                // that case the TCP settings keep the client node's
                                                // unit_id as SlaveId and get no registers.
                                                if (slaveAddress > 0)
                                                {
                                                    tcpSettings.SlaveId = slaveAddress;
                                                    tcpSettings.Registers = TryParseModbusRegisters(linesOfCode, slaveAddress);
                                                }
                                                else
                                                {
                                                    // The device is still serialized and added after
                                                    // this error, only without the slave id and
                                                    // registers from the code.
                                                    await _websocketManager.TryToSendFeedbackMessagesAsync(new FeedbackMessages()
                                                    {
                                                        ClientId = feedbackClientId,
                                                        Messages = new FeedbackMessage[]
                                                        {
                                                            new FeedbackMessage()
                                                            {
                                                                CommandType = FeedbackMessageCommandType.Error,
                                                                Message = "Modbus slave address not found"
                                                            }
                                                        }
                                                    }, cancellationToken);
                                                }

                                                // Settings holds a JSON string, not an object, so
                                                // the transport settings reach the caller already
                                                // serialized.
                                                devInfo.Settings = JsonConvert.SerializeObject(tcpSettings, serializerSettings);

                                            }
                                            else if (modbusClient.clienttype == "serial")
                                            {
                                                // Unlike TCP, the serial client node supplies no
                                                // slave id, so SlaveId is only set when the function
                                                // code yields a positive address.
                                                devInfo.CommunicationProtocolType = "RTU";
                                                ModbusRtuConfiguration serialSettings = new ModbusRtuConfiguration
                                                {
                                                    SerialPort = modbusClient.serialPort,
                                                    Baudrate = modbusClient.serialBaudrate,
                                                    Parity = modbusClient.serialParity,
                                                    DataBits = modbusClient.serialDatabits,
                                                    StopBits = modbusClient.serialStopbits
                                                };

                                                //here we can try to parse modbus registers settings from code in the flow
                                                int slaveAddress = GetModbusSlaveAddress(linesOfCode);
                                                if (slaveAddress > 0)
                                                {
                                                    serialSettings.SlaveId = slaveAddress;
                                                    serialSettings.Registers = TryParseModbusRegisters(linesOfCode, slaveAddress);
                                                }
                                                else
                                                {
                                                    await _websocketManager.TryToSendFeedbackMessagesAsync(new FeedbackMessages()
                                                    {
                                                        ClientId = feedbackClientId,
                                                        Messages = new FeedbackMessage[]
                                                        {
                                                            new FeedbackMessage()
                                                            {
                                                                CommandType = FeedbackMessageCommandType.Error,
                                                                Message = "Modbus slave address not found"
                                                            }
                                                        }
                                                    }, cancellationToken);
                                                }

                                                // Serialized even when the slave address was not
                                                // found, so the device keeps its port parameters
                                                // without registers.
                                                devInfo.Settings = JsonConvert.SerializeObject(serialSettings, serializerSettings);
                                            }
                                            else
                                            {
                                                // For this client type the device is still added,
                                                // but without Settings or CommunicationProtocolType.
                                                await _websocketManager.TryToSendFeedbackMessagesAsync(new FeedbackMessages()
                                                {
                                                    ClientId = feedbackClientId,
                                                    Messages = new FeedbackMessage[]
                                                    {
                                                        new FeedbackMessage()
                                                        {
                                                            CommandType = FeedbackMessageCommandType.Error,
                                                            Message = $"Modbus client type {modbusClient.clienttype} not implemented"
                                                        }
                                                    }
                                                }, cancellationToken);
                                            }

                                            // Reached for every client type, so each function node
                                            // found above adds exactly one entry for each getter
                                            // it feeds.
                                            connectedDevices.Add(devInfo);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Serial devices hang off serial-port config nodes, each linked to "serial in"
                    // nodes through their serial field.
                    dynamic[] serialClients = ((IEnumerable<dynamic>)config.flows)
                                                            .Where(x => x.type == "serial-port"
                                                            ).ToArray();
                    for (int i = 0; i < serialClients.Length; i++)
                    {
                        dynamic serialPort = serialClients[i];
                        // This is the same id join as for Modbus getters, but here the devices are
                        // found downstream of the input node rather than upstream.
                        dynamic[] serialConnectors = ((IEnumerable<dynamic>)config.flows).Where(x => x.type == "serial in" && x.serial == serialPort.id
                                                                ).ToArray();
                        if (serialConnectors.Length > 0)
                        {
                            foreach (dynamic serialConnector in serialConnectors)
                            {
                                // Only the targets of the first output port are read. These are
                                // the nodes the serial-in node sends its data to.
                                string[] connectedIds = ((IEnumerable<dynamic>)serialConnector.wires[0]).Select(x => (string)x).ToArray();

                                // The result keeps flow-array order, not wire order, and any
                                // targets that are not function nodes are dropped.
                                JToken[] connectedNodes = flows.Where(x => (string)x["type"] == "function"
                                         && connectedIds.Contains((string)x["id"])
                                        ).ToArray();

                                if (connectedNodes.Length > 0)
                                {
                                    // One device per serial-in node. When several function nodes
                                    // are wired to it, only the first in flow order is read, and
                                    // the device name comes from the serial-in node itself.
                                    DeviceInfo devInfo = new DeviceInfo()
                                    {
                                        RelatedId = (string)connectedNodes[0]["id"],
                                        Name = serialConnector.name,
                                        CommunicationProtocol = "SERIAL"
                                    };

                                    // The case-sensitive "P1" test on either name is the only way
                                    // CommunicationProtocolType gets a value on this path.
                                    if (((string)serialConnector.name).Contains("P1") || ((string)connectedNodes[0]["name"]).Contains("P1"))
                                    {
                                        devInfo.CommunicationProtocolType = "P1";
                                    }

                                    // As in the Modbus case, comments are removed first so a
                                    // commented-out msg.device line is not matched.
                                    string[] linesOfCode = ((string)connectedNodes[0]["func"]).Split("\n");
                                    RemoveComments(linesOfCode);

                                    // The "msg.device" test already covers "msg.deviceType"; the
                                    // first line with either and a double quote is used, with its
                                    // value taken from between the first two double quotes.
                                    string deviceTypeVar = linesOfCode.FirstOrDefault(x => (x.Contains("msg.device")
                                                                    || x.Contains("msg.deviceType"))
                                                                    && x.Contains("\"")
                                                                );
                                    // No "unknown" default is set on this path, so DeviceType
                                    // stays as DeviceInfo leaves it when no line matches.
                                    if (deviceTypeVar is not null)
                                    {
                                        devInfo.DeviceType = deviceTypeVar.Split("\"")[1];
                                    }

                                    // A line matches on any mention of msg.assetId that has a
                                    // double quote. The value is the text between the first two
                                    // quotes.
                                    string assetIdVar = linesOfCode.FirstOrDefault(x => x.Contains("msg.assetId")
                                                                    && x.Contains("\"")
                                                                );
                                    if (assetIdVar is not null)
                                    {
                                        devInfo.AssetId = assetIdVar.Split("\"")[1];
                                    }

                                    // All transport values come from the serial-port node, and
                                    // this model has no slave id or registers.
                                    SerialConfiguration serialSettings = new SerialConfiguration
                                    {
                                        Baudrate = serialPort.serialbaud,
                                        DataBits = serialPort.databits,
                                        SerialPort = serialPort.serialport,
                                        Parity = serialPort.parity,
                                        StopBits = serialPort.stopbits
                                    };

                                    devInfo.Settings = JsonConvert.SerializeObject(serialSettings, serializerSettings);

                                    connectedDevices.Add(devInfo);

                                }
                            }
                        }
                    }

                    // Modbus devices come first in the array, then serial devices, each group in
                    // the order its nodes were found.
                    configuration.ConfiguredDevices = connectedDevices.ToArray();
                }
            }

            await _websocketManager.TryToSendFeedbackMessagesAsync(new FeedbackMessages()
            {
                ClientId = feedbackClientId,
                Messages = new FeedbackMessage[]
                {
                    new FeedbackMessage()
                    {
                        // Sent on every path that gets this far, as the final message after any
                        // Debug or Error messages above.
                        CommandType = FeedbackMessageCommandType.Info,
                        Message = $"Found {configuration.ConfiguredDevices.Length} devices"
                    }
                }
            }, cancellationToken);

            // Parts that were not found are left unset. Only malformed data raises an exception
            // here, such as a logic_id pair that is missing or repeated.
            return configuration;
        }
    }
}
