/*
 * Edits Node-RED flows for one device and seeds a default set of nodes. Both operations read the
 * whole flow document from _nodeRedClient, change its JSON in place and write the whole document
 * back. EditDevice finds the function node whose id is the device's RelatedId and rewrites
 * assignments in its JavaScript source with regular expressions. It then follows wires to update
 * the settings of the Modbus client or serial-port configuration node linked to that function.
 * AddDefaultConfiguration adds default nodes only when no exec node runs ifconfig. Both report
 * progress over _websocketManager to feedbackClientId and return true only when SetFlows answers
 * with a rev different from the one read.
 */
using Rentenia.Configurator.Infrastructure.NodeRedClient;
using Rentenia.Configurator.Infrastructure.NodeRedClient.Model;
using Rentenia.Configurator.Infrastructure.WebSocket;
using Rentenia.Configurator.InternalApi.Application.Utilities;
using Rentenia.Configurator.InternalApi.Dto;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Text.RegularExpressions;

namespace Rentenia.Configurator.InternalApi.Application.Controllers
{
    public partial class NodeRedController : INodeRedController
    {
        /// <summary>
        /// Turns any value into a double-quoted, escaped JSON string literal, which is also a valid
        /// JavaScript string literal and can be spliced into function source. The value is
        /// formatted through interpolation first, so null yields an empty quoted literal and 42
        /// yields "42" with its quotes.
        /// </summary>
        private static string ToJsStringLiteral(object value)
        {
            return JsonConvert.ToString($"{value}");
        }
        /// <summary>
        /// Returns false when the flows come back empty, when nothing matched or when the engine
        /// keeps the same rev. Only protocol MODBUS and the SERIAL/P1 pair are handled; any other
        /// combination leaves the flows untouched.
        /// </summary>
        public async Task<bool> EditDevice(
            Guid feedbackClientId,
            DeviceInfo deviceInfo,
            CancellationToken cancellationToken)
        {
            bool result = false;

            string nodeRedJson = await _nodeRedClient.GetFlows(cancellationToken);

            bool flowsChanged = false;

            if (!string.IsNullOrEmpty(nodeRedJson))
            {
                JObject json = JObject.Parse(nodeRedJson);

                // The node list sits under flows, next to the rev that is compared after saving.
                // Every node is an object in this one array, so the lookups below search it by id
                // and type.
                JArray flows = (JArray)json["flows"];

                if (deviceInfo.CommunicationProtocol == "MODBUS")
                {
                    // Only the first function node with this id is edited. A RelatedId that
                    // matches no function node leaves flowsChanged false and nothing is saved.
                    JToken devFunction = flows.FirstOrDefault(x =>
                        (string)x["type"] == "function"
                        && (string)x["id"] == deviceInfo.RelatedId);

                    if (devFunction != null)
                    {
                        string devFunc = (string)devFunction["func"];

                        // Only a quoted run of word characters matches, e.g. device = "ABC1"
                        // becomes device = "<DeviceType>", and Regex.Replace changes every
                        // occurrence. deviceType is rewritten only when no device assignment
                        // exists.
                        if (Regex.IsMatch(devFunc, "device = \"\\w+\""))
                        {
                            string deviceLiteral = ToJsStringLiteral(deviceInfo.DeviceType);
                            // The replacement goes through a MatchEvaluator, so any $ in the
                            // literal is inserted as text and not read as a group reference.
                            devFunc = Regex.Replace(devFunc, "device = \"\\w+\"", _ => $"device = {deviceLiteral}");
                            flowsChanged = true;
                        }
                        else if (Regex.IsMatch(devFunc, "deviceType = \"\\d+\""))
                        {
                            string deviceTypeLiteral = ToJsStringLiteral(deviceInfo.DeviceType);
                            devFunc = Regex.Replace(devFunc, "deviceType = \"\\d+\"", _ => $"deviceType = {deviceTypeLiteral}");
                            flowsChanged = true;
                        }

                        // Only quoted digits match, e.g. assetId = "12" with AssetId 7 becomes
                        // assetId = "7".
                        if (Regex.IsMatch(devFunc, "assetId = \"\\d+\""))
                        {
                            string assetIdLiteral = ToJsStringLiteral(deviceInfo.AssetId);
                            devFunc = Regex.Replace(devFunc, "assetId = \"\\d+\"", _ => $"assetId = {assetIdLiteral}");
                            flowsChanged = true;
                        }

                        JToken modbusServerNode = null;
                        // The first target on output port 0 starts a walk along first wires until
                        // a modbus-flex-getter is reached. That node's server property names the
                        // modbus-client configuration node. An empty port 0 leaves
                        // modbusServerNode null.
                        if (devFunction["wires"][0].HasValues)
                        {
                            string connectedToNodeId = (string)devFunction["wires"][0][0];

                            // First throws InvalidOperationException when a wire points to an id
                            // that is not in the array.
                            JToken connectedNode = flows.First(x => (string)x["id"] == connectedToNodeId);

                            while ((string)connectedNode["type"] != "modbus-flex-getter")
                            {
                                if (connectedNode["wires"][0].HasValues)
                                {
                                    connectedToNodeId = (string)connectedNode["wires"][0][0];
                                    connectedNode = flows.First(x => (string)x["id"] == connectedToNodeId);
                                }
                                else
                                {
                                    // A node with no outgoing wire ends the walk early. The server
                                    // lookup then runs on that node and finds a client only if it
                                    // has a matching server property.
                                    break;
                                }
                            }

                            modbusServerNode = flows.FirstOrDefault(x => (string)x["type"] == "modbus-client" && (string)x["id"] == (string)connectedNode["server"]);
                        }

                        // Connection settings are applied only when Settings is non-empty. The TCP
                        // and RTU branches differ only in the configuration type they deserialize
                        // and the client fields they write.
                        if (deviceInfo.CommunicationProtocolType == "TCP"
                            && !string.IsNullOrEmpty(deviceInfo.Settings))
                        {
                            // Settings must hold JSON for this configuration type, and malformed
                            // JSON throws here.
                            ModbusTcpConfiguration config = JsonConvert.DeserializeObject<ModbusTcpConfiguration>(deviceInfo.Settings);

                            // Unlike the quoted fields, modbusId is a bare number, e.g. modbusId =
                            // 3 becomes modbusId = <SlaveId>, and a plain replacement string is
                            // used here.
                            if (Regex.IsMatch(devFunc, "modbusId = \\d+"))
                            {
                                devFunc = Regex.Replace(devFunc, "modbusId = \\d+", $"modbusId = {config.SlaveId}");
                                flowsChanged = true;
                            }

                            // ModifyRegisterList returns the rewritten function source, or
                            // null/empty when there is nothing to change.
                            string modifiedFunc = ModifyRegisterList(devFunc, config.Registers);
                            if (!string.IsNullOrEmpty(modifiedFunc))
                            {
                                devFunc = modifiedFunc;
                                flowsChanged = true;
                            }

                            // HasValues is false for an object with no properties, so such a node
                            // does not get host and port.
                            if (modbusServerNode != null && modbusServerNode.HasValues)
                            {
                                // Assigning through the JToken edits the node inside json, so the
                                // change is serialized with the rest of the document.
                                modbusServerNode["tcpHost"] = config.Host;
                                modbusServerNode["tcpPort"] = config.Port;
                                flowsChanged = true;
                            }
                        }
                        else if (deviceInfo.CommunicationProtocolType == "RTU"
                            && !string.IsNullOrEmpty(deviceInfo.Settings))
                        {
                            ModbusRtuConfiguration config = JsonConvert.DeserializeObject<ModbusRtuConfiguration>(deviceInfo.Settings);

                            if (Regex.IsMatch(devFunc, "modbusId = \\d+"))
                            {
                                devFunc = Regex.Replace(devFunc, "modbusId = \\d+", $"modbusId = {config.SlaveId}");
                                flowsChanged = true;
                            }

                            string modifiedFunc = ModifyRegisterList(devFunc, config.Registers);
                            if (!string.IsNullOrEmpty(modifiedFunc))
                            {
                                devFunc = modifiedFunc;
                                flowsChanged = true;
                            }

                            if (modbusServerNode != null && modbusServerNode.HasValues)
                            {
                                // These are the modbus-client node's serial field names, which
                                // differ in spelling and case from the serial-port node fields set
                                // in the P1 branch.
                                modbusServerNode["serialPort"] = config.SerialPort;
                                modbusServerNode["serialBaudrate"] = config.Baudrate;
                                modbusServerNode["serialDatabits"] = config.DataBits;
                                modbusServerNode["serialParity"] = config.Parity;
                                modbusServerNode["serialStopbits"] = config.StopBits;
                                flowsChanged = true;
                            }
                        }

                        // The source is written back even when unchanged. Whether anything is
                        // saved depends on flowsChanged, not on this assignment.
                        devFunction["func"] = devFunc;
                    }
                }
                else if (deviceInfo.CommunicationProtocol == "SERIAL"
                   && deviceInfo.CommunicationProtocolType == "P1")
                {
                    // Settings are deserialized before the function lookup. A malformed Settings
                    // string throws here even when no node matches; without Settings the serial
                    // port is left as it is, as in the Modbus branches.
                    SerialConfiguration config = string.IsNullOrEmpty(deviceInfo.Settings) ? null : JsonConvert.DeserializeObject<SerialConfiguration>(deviceInfo.Settings);

                    JToken devFunction = flows.FirstOrDefault(x =>
                        (string)x["type"] == "function"
                        && (string)x["id"] == deviceInfo.RelatedId);

                    if (devFunction != null)
                    {
                        string devFunc = (string)devFunction["func"];

                        // In these patterns the dot is a regex wildcard, so any single character
                        // between msg and deviceType also matches.
                        if (Regex.IsMatch(devFunc, "msg.deviceType = \"\\w+\""))
                        {
                            string deviceTypeLiteral = ToJsStringLiteral(deviceInfo.DeviceType);
                            devFunc = Regex.Replace(devFunc, "msg.deviceType = \"\\w+\"", _ => $"msg.deviceType = {deviceTypeLiteral}");
                            flowsChanged = true;
                        }

                        if (Regex.IsMatch(devFunc, "msg.assetId = \"\\d+\""))
                        {
                            string assetIdLiteral = ToJsStringLiteral(deviceInfo.AssetId);
                            devFunc = Regex.Replace(devFunc, "msg.assetId = \"\\d+\"", _ => $"msg.assetId = {assetIdLiteral}");
                            flowsChanged = true;
                        }

                        devFunction["func"] = devFunc;

                        // Finds a serial in node whose output wires, flattened over all ports,
                        // include this function's id, i.e. the node feeding it. Its serial
                        // property names the serial-port configuration node.
                        JToken serialInNode = flows.FirstOrDefault(x => (string)x["type"] == "serial in"
                                                            && x["wires"].SelectMany(y => y).Values<string>().Contains((string)devFunction["id"]));
                        if (serialInNode != null && config != null)
                        {
                            // First throws when the serial-port node named by the serial in node
                            // is missing.
                            JToken serialNode = flows.First(x => (string)x["type"] == "serial-port" && (string)x["id"] == (string)serialInNode["serial"]);
                            serialNode["serialport"] = config.SerialPort;
                            serialNode["serialbaud"] = config.Baudrate;
                            serialNode["databits"] = config.DataBits;
                            serialNode["stopbits"] = config.StopBits;
                            serialNode["parity"] = config.Parity;

                            flowsChanged = true;
                        }
                    }
                }

                // When nothing matched, no request is sent and result stays false.
                if (flowsChanged)
                {
                    await _websocketManager.TryToSendFeedbackMessagesAsync(
                        new FeedbackMessages
                        {
                            ClientId = feedbackClientId,
                            Messages =
                            [
                                new FeedbackMessage
                                {
                                    CommandType = FeedbackMessageCommandType.Log,
                                    Message = $"Modified nodes related to {deviceInfo.Name}"
                                }
                            ]
                        }, cancellationToken);

                    // The whole document is serialized, including the rev that was read, and sent
                    // in a single SetFlows call.
                    string newNodeRedJson = json.ToString();

                    SetFlowsResponse response = await _nodeRedClient.SetFlows(newNodeRedJson, cancellationToken);
                    // A new rev means the engine accepted the flows. An equal rev is treated as
                    // failure, and result stays false.
                    if (response.Rev != (string)json["rev"])
                    {
                        await _websocketManager.TryToSendFeedbackMessagesAsync(
                            new FeedbackMessages
                            {
                                ClientId = feedbackClientId,
                                Messages =
                                [
                                    new FeedbackMessage
                                    {
                                        CommandType = FeedbackMessageCommandType.Log,
                                        Message = $"Successfuly updated Node-Red flow with new rev {response.Rev}"
                                    }
                                ]
                            }, cancellationToken);

                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true only when defaults were added and accepted. Empty flows, an existing
        /// default setup or an unchanged rev all give false.
        /// </summary>
        public async Task<bool> AddDefaultConfiguration(
            Guid feedbackClientId,
            string localId,
            string projectName,
            BrokerSettings brokerSettings,
            CancellationToken cancellationToken)
        {
            bool result = false;

            await _websocketManager.TryToSendFeedbackMessagesAsync(
                    new FeedbackMessages
                    {
                        ClientId = feedbackClientId,
                        Messages =
                        [
                                new FeedbackMessage
                                {
                                    CommandType = FeedbackMessageCommandType.Debug,
                                    Message = "Start adding default configuration"
                                }
                        ]
                    }, cancellationToken);

            string nodeRedJson = await _nodeRedClient.GetFlows(cancellationToken);

            if (!string.IsNullOrEmpty(nodeRedJson))
            {
                // Package installation runs before the marker check, so it also happens when the
                // defaults already exist.
                await VerifyAndInstallNpmPackagesIfNeeded(feedbackClientId, cancellationToken);

                JObject json = JObject.Parse(nodeRedJson);

                JArray flows = (JArray)json["flows"];

                // An exec node whose command is ifconfig marks an earlier default setup. All on an
                // empty array is true, so an empty flow list also gets defaults.
                if (flows.All(x => !((string)x["type"] == "exec" && (string)x["command"] == "ifconfig")))
                {
                    // CreateDefault receives the same JArray that json holds, so only nodes it
                    // places in that array reach the serialized document below.
                    _nodeRedHelper.CreateDefault(flows, localId, projectName, brokerSettings);

                    await _websocketManager.TryToSendFeedbackMessagesAsync(
                        new FeedbackMessages
                        {
                            ClientId = feedbackClientId,
                            Messages =
                            [
                                new FeedbackMessage
                                {
                                    CommandType = FeedbackMessageCommandType.Log,
                                    Message = "Default nodes prepared"
                                }
                            ]
                        }, cancellationToken);

                    string newNodeRedJson = json.ToString();

                    SetFlowsResponse response = await _nodeRedClient.SetFlows(newNodeRedJson, cancellationToken);
                    // The same rev check as in EditDevice applies here: an unchanged rev leaves
                    // result false, with no warning sent.
                    if (response.Rev != (string)json["rev"])
                    {
                        await _websocketManager.TryToSendFeedbackMessagesAsync(
                            new FeedbackMessages
                            {
                                ClientId = feedbackClientId,
                                Messages =
                                [
                                    new FeedbackMessage
                                    {
                                        CommandType = FeedbackMessageCommandType.Log,
                                        Message = "Changes successfuly accepted by Node-Red"
                                    }
                                ]
                            }, cancellationToken);

                        result = true;
                    }
                }
                else
                {
                    // The warning is the only outcome of this branch; no flows are written and
                    // result stays false.
                    await _websocketManager.TryToSendFeedbackMessagesAsync(
                    new FeedbackMessages
                    {
                        ClientId = feedbackClientId,
                        Messages =
                        [
                                new FeedbackMessage
                                {
                                    CommandType = FeedbackMessageCommandType.Warn,
                                    Message = "Default configuration probably exists. No changes in flow"
                                }
                        ]
                    }, cancellationToken);
                }
            }
            return result;
        }
    }
}
