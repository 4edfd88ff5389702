/*
 * Adds a device to the Node-RED flow configuration: it fetches the current flows, appends nodes to
 * the tab labelled "DAQ" and writes the whole configuration back. For Modbus devices it reuses or
 * creates a client node, a flex getter for that client, a per-device function triggered by the DAQ
 * inject, and shared parsing and message formatting functions. For P1 serial devices it adds a
 * data handler unless a serial-port node already uses that port. Progress and errors go to the
 * caller as websocket feedback messages addressed by the feedback client id.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rentenia.Configurator.Infrastructure.NodeRedClient;
using Rentenia.Configurator.Infrastructure.WebSocket;
using Rentenia.Configurator.InternalApi.Application.Utilities;
using Rentenia.Configurator.InternalApi.Dto;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Rentenia.Configurator.InternalApi.Application.Controllers;

public partial class NodeRedController : INodeRedController {

   /// <summary>
   /// Returns true only when at least one node was added and the save reported a revision different
   /// from the one read; an empty flows response, a missing DAQ tab, an unsupported protocol or an
   /// unchanged revision all return false.
   /// </summary>
   public async Task<bool> AddDevice(Guid feedbackClientId, DeviceInfo deviceInfo, CancellationToken cancellationToken) {
      bool result = false;
      // A null or empty response skips all work, so the method returns false without sending any
      // feedback.
      var flowsJson = await _nodeRedClient.GetFlows(cancellationToken);
      if (!string.IsNullOrEmpty(flowsJson)) {
         JObject config = JObject.Parse(flowsJson);
         // The helper calls append to this same array inside config, which is why
         // config.ToString() later carries every added node.
         JArray flows = (JArray)config["flows"];
         // Comparing against this count after the branches is the only test for whether anything
         // was added and needs saving.
         int initialNodeCount = flows.Count;
         // The tab id found here becomes the "z" (tab) value of every node looked up or created
         // below.
         var daqTab = flows.FirstOrDefault(x => (string)x["type"] == "tab" && (string)x["label"] == "DAQ");
         if (daqTab != null) {
            string daqTabId = (string)daqTab["id"];
            // Protocol combinations other than MODBUS with TCP or RTU, or SERIAL with P1, fall
            // through without adding nodes, so nothing is saved.
            if (deviceInfo.CommunicationProtocol == "MODBUS" && !string.IsNullOrEmpty(deviceInfo.Settings)) {
               // Default positions used when the tab has no flex getter yet.
               JObject flexGetterPosition = new() { { "x", 730 }, { "y", 240 } };
               JObject functionPosition = new JObject { { "x", 330 }, { "y", 240 } };
               // Picks the flex getter with the largest y, the lowest one on the canvas, so new
               // nodes stack beneath it; a getter at y 280 puts the new getter at y 320.
               var flexGetter = flows
                  .Where(x => (string)x["type"] == "modbus-flex-getter" && (string)x["z"] == daqTabId)
                  .OrderByDescending(x => (int)x["y"])
                  .FirstOrDefault();
               if (flexGetter != null) {
                  flexGetterPosition["x"] = flexGetter["x"];
                  flexGetterPosition["y"] = (int)flexGetter["y"] + 40;
                  string flexGetterId = (string)flexGetter["id"];
                  // Finds the lowest function on the tab that wires into that getter; if one
                  // exists, both new nodes go 40 below it, e.g. a function at (330, 360) gives the
                  // new function (330, 400) and the new getter y 400 at the old getter's x.
                  var flexGetterFunction = flows
                     .Where(x => (string)x["type"] == "function" && (string)x["z"] == daqTabId && x["wires"].SelectMany(y => y).Values<string>().Contains(flexGetterId))
                     .OrderByDescending(x => (int)x["y"])
                     .FirstOrDefault();
                  if (flexGetterFunction != null) {
                     flexGetterPosition["y"] = (int)flexGetterFunction["y"] + 40;
                     functionPosition["x"] = flexGetterFunction["x"];
                     functionPosition["y"] = (int)flexGetterFunction["y"] + 40;
                  }
               }
               // Stays empty when an existing flex getter is reused, which tells the block at the
               // end that no parser wiring is needed.
               string newFlexGetterId = string.Empty;
               if (deviceInfo.CommunicationProtocolType == "TCP") {
                  // The settings JSON must match the TCP shape here; the host becomes part of the
                  // node name prefix.
                  ModbusTcpConfiguration tcpSettings = JsonConvert.DeserializeObject<ModbusTcpConfiguration>(deviceInfo.Settings);
                  string nodeNamePrefix = $"Modbus {tcpSettings.Host}";
                  // A client is reused only when both host and port match, so the same host on
                  // another port gets its own client.
                  var modbusClient = flows.FirstOrDefault(x => (string)x["type"] == "modbus-client" && (string)x["clienttype"] == "tcp" && (string)x["tcpHost"] == tcpSettings.Host && (int)x["tcpPort"] == tcpSettings.Port);
                  if (modbusClient == null) {
                     // Modbus client not found, need to create a new one with separate flex getter
                     var newModbusTcpClientId = _nodeRedHelper.AddModbusTcpClient(flows, tcpSettings);
                     // A brand-new client needs its own flex getter before the device function can
                     // be wired to it.
                     newFlexGetterId = _nodeRedHelper.AddFlexGetter(flows, daqTabId, newModbusTcpClientId, flexGetterPosition, nodeNamePrefix);
                     var newDeviceFlexGetterFunction = _nodeRedHelper.AddDeviceFlexGetterFunction(flows, deviceInfo.Name, deviceInfo.DeviceType, deviceInfo.AssetId, daqTabId, newFlexGetterId, functionPosition, tcpSettings.SlaveId, tcpSettings.Registers);
                     // The DAQ inject is the inject on this tab whose name contains "DAQ"; the new
                     // function id is appended to its first output so each inject also triggers
                     // this device.
                     var daqInject = flows.FirstOrDefault(x => (string)x["type"] == "inject" && (string)x["z"] == daqTabId && ((string)x["name"]).Contains("DAQ"));
                     if (daqInject != null) {
                        ((JArray)daqInject["wires"][0]).Add(newDeviceFlexGetterFunction);
                     } else {
                        // Without such an inject, the helper creates one on the tab, passing 15
                        // and the new function as its target.
                        _nodeRedHelper.AddDaqInject(flows, 15, daqTabId, newDeviceFlexGetterFunction);
                     }
                  } else {
                     // Modbus client found
                     var flexGetterForModbusClient = flows.FirstOrDefault(x => (string)x["type"] == "modbus-flex-getter" && (string)x["z"] == daqTabId && (string)x["server"] == (string)modbusClient["id"]);
                     // The client exists but has no flex getter on the DAQ tab, so one is created
                     // for it and the device is wired as in the new-client case.
                     if (flexGetterForModbusClient == null) {
                        newFlexGetterId = _nodeRedHelper.AddFlexGetter(flows, daqTabId, (string)modbusClient["id"], flexGetterPosition, nodeNamePrefix);
                        var newDeviceFlexGetterFunction = _nodeRedHelper.AddDeviceFlexGetterFunction(flows, deviceInfo.Name, deviceInfo.DeviceType, deviceInfo.AssetId, daqTabId, newFlexGetterId, functionPosition, tcpSettings.SlaveId, tcpSettings.Registers);
                        var daqInject = flows.FirstOrDefault(x => (string)x["type"] == "inject" && (string)x["z"] == daqTabId && ((string)x["name"]).Contains("DAQ"));
                        if (daqInject != null) {
                           ((JArray)daqInject["wires"][0]).Add(newDeviceFlexGetterFunction);
                        } else {
                           _nodeRedHelper.AddDaqInject(flows, 15, daqTabId, newDeviceFlexGetterFunction);
                        }
                     } else {
                        // Both client and getter exist, so only the device function is added and
                        // newFlexGetterId stays empty.
                        var newDeviceFlexGetterFunction = _nodeRedHelper.AddDeviceFlexGetterFunction(flows, deviceInfo.Name, deviceInfo.DeviceType, deviceInfo.AssetId, daqTabId, (string)flexGetterForModbusClient["id"], functionPosition, tcpSettings.SlaveId, tcpSettings.Registers);
                        var daqInject = flows.FirstOrDefault(x => (string)x["type"] == "inject" && (string)x["z"] == daqTabId && ((string)x["name"]).Contains("DAQ"));
                        if (daqInject != null) {
                           ((JArray)daqInject["wires"][0]).Add(newDeviceFlexGetterFunction);
                        } else {
                           _nodeRedHelper.AddDaqInject(flows, 15, daqTabId, newDeviceFlexGetterFunction);
                        }
                     }
                  }
               } else if (deviceInfo.CommunicationProtocolType == "RTU") {
                  // The settings JSON must match the RTU shape; its serial port drives both the
                  // node name and the client lookup.
                  ModbusRtuConfiguration serialSettings = JsonConvert.DeserializeObject<ModbusRtuConfiguration>(deviceInfo.Settings);
                  // A port ending in "ACM0", such as "/dev/ttyACM0", is named "Serial onboard
                  // RS485 port"; "/dev/ttyUSB0" gives "Serial /dev/ttyUSB0 port".
                  string nodeNamePrefix = serialSettings.SerialPort.EndsWith("ACM0") ? $"Serial onboard RS485 port" : $"Serial {serialSettings.SerialPort} port";
                  // Serial clients are matched by port alone, so devices on one port share a
                  // client.
                  var modbusClient = flows.FirstOrDefault(x => (string)x["type"] == "modbus-client" && (string)x["clienttype"] == "serial" && (string)x["serialPort"] == serialSettings.SerialPort);
                  if (modbusClient == null) {
                     // Modbus client not found, need to create a new one with separate flex getter
                     var newModbusRtuClientId = _nodeRedHelper.AddModbusRtuClient(flows, serialSettings);
                     newFlexGetterId = _nodeRedHelper.AddFlexGetter(flows, daqTabId, newModbusRtuClientId, flexGetterPosition, nodeNamePrefix);
                     var newDeviceFlexGetterFunction = _nodeRedHelper.AddDeviceFlexGetterFunction(flows, deviceInfo.Name, deviceInfo.DeviceType, deviceInfo.AssetId, daqTabId, newFlexGetterId, functionPosition, serialSettings.SlaveId, serialSettings.Registers);
                     var daqInject = flows.FirstOrDefault(x => (string)x["type"] == "inject" && (string)x["z"] == daqTabId && ((string)x["name"]).Contains("DAQ"));
                     if (daqInject != null) {
                        ((JArray)daqInject["wires"][0]).Add(newDeviceFlexGetterFunction);
                     } else {
                        _nodeRedHelper.AddDaqInject(flows, 15, daqTabId, newDeviceFlexGetterFunction);
                     }
                  } else {
                     // Modbus client found
                     var flexGetterForModbusClient = flows.FirstOrDefault(x => (string)x["type"] == "modbus-flex-getter" && (string)x["z"] == daqTabId && (string)x["server"] == (string)modbusClient["id"]);
                     if (flexGetterForModbusClient == null) {
                        // Same recovery as the TCP branch: a getter is added for the existing
                        // serial client before the device function.
                        newFlexGetterId = _nodeRedHelper.AddFlexGetter(flows, daqTabId, (string)modbusClient["id"], flexGetterPosition, nodeNamePrefix);
                        var newDeviceFlexGetterFunction = _nodeRedHelper.AddDeviceFlexGetterFunction(flows, deviceInfo.Name, deviceInfo.DeviceType, deviceInfo.AssetId, daqTabId, newFlexGetterId, functionPosition, serialSettings.SlaveId, serialSettings.Registers);
                        var daqInject = flows.FirstOrDefault(x => (string)x["type"] == "inject" && (string)x["z"] == daqTabId && ((string)x["name"]).Contains("DAQ"));
                        if (daqInject != null) {
                           ((JArray)daqInject["wires"][0]).Add(newDeviceFlexGetterFunction);
                        } else {
                           _nodeRedHelper.AddDaqInject(flows, 15, daqTabId, newDeviceFlexGetterFunction);
                        }
                     } else {
                        // Reuses the existing getter; only the per-device function and its inject
                        // wiring are added.
                        var newDeviceFlexGetterFunction = _nodeRedHelper.AddDeviceFlexGetterFunction(flows, deviceInfo.Name, deviceInfo.DeviceType, deviceInfo.AssetId, daqTabId, (string)flexGetterForModbusClient["id"], functionPosition, serialSettings.SlaveId, serialSettings.Registers);
                        var daqInject = flows.FirstOrDefault(x => (string)x["type"] == "inject" && (string)x["z"] == daqTabId && ((string)x["name"]).Contains("DAQ"));
                        if (daqInject != null) {
                           ((JArray)daqInject["wires"][0]).Add(newDeviceFlexGetterFunction);
                        } else {
                           _nodeRedHelper.AddDaqInject(flows, 15, daqTabId, newDeviceFlexGetterFunction);
                        }
                     }
                  }
               }
               // Only a freshly created flex getter has an unwired output, so only then is it
               // connected onward.
               if (!string.IsNullOrEmpty(newFlexGetterId)) {
                  // The getter is looked up again by id to reach its wires array.
                  var newFlexGetter = flows.FirstOrDefault(x => (string)x["id"] == newFlexGetterId && (string)x["z"] == daqTabId);
                  // A single "dynamic parsing" function on the tab is shared by every getter when
                  // it already exists.
                  var existingDynamicParsingFunction = flows.FirstOrDefault(x => (string)x["type"] == "function" && (string)x["z"] == daqTabId && (string)x["name"] == "dynamic parsing");
                  // attach create new parsing function or attach to already existing one
                  if (existingDynamicParsingFunction != null) {
                     // Appending to the getter's first output sends its readings to the shared
                     // parser.
                     string existingDynamicParsingFunctionId = (string)existingDynamicParsingFunction["id"];
                     ((JArray)newFlexGetter["wires"][0]).Add(existingDynamicParsingFunctionId);
                  } else {
                     // When no parser exists, one is created and the new getter feeds it; the
                     // buffer-parser on the tab is then wired to the message formatter.
                     var newFunctionNodeId = _nodeRedHelper.AddModbusDataParser(flows, daqTabId);
                     ((JArray)newFlexGetter["wires"][0]).Add(newFunctionNodeId);
                     // create|append mqttout
                     var bufferParser = flows.FirstOrDefault(x => (string)x["type"] == "buffer-parser" && (string)x["z"] == daqTabId);
                     // A "prepare mqtt message" function is reused if present, else created, so
                     // the tab keeps one formatter.
                     var existingMessageFormatter = flows.FirstOrDefault(x => (string)x["type"] == "function" && (string)x["z"] == daqTabId && (string)x["name"] == "prepare mqtt message");
                     if (existingMessageFormatter != null) {
                        ((JArray)bufferParser["wires"][0]).Add(existingMessageFormatter["id"]);
                     } else {
                        string newDataMessageFormatterFunctionId = _nodeRedHelper.AddDataMessageFormatter(flows, daqTabId);
                        ((JArray)bufferParser["wires"][0]).Add(newDataMessageFormatterFunctionId);
                     }
                  }
               }
            } else if (deviceInfo.CommunicationProtocol == "SERIAL" && deviceInfo.CommunicationProtocolType == "P1" && !string.IsNullOrEmpty(deviceInfo.Settings)) {
               // For P1 devices the settings must match the serial configuration shape.
               SerialConfiguration serialSettings = JsonConvert.DeserializeObject<SerialConfiguration>(deviceInfo.Settings);
               // An existing serial-port node for the same port counts as occupied: an error is
               // sent and nothing is added, so the method returns false.
               var serialPort = flows.FirstOrDefault(x => (string)x["type"] == "serial-port" && (string)x["serialport"] == serialSettings.SerialPort);
               if (serialPort == null) {
                  // The handler always goes at this fixed position.
                  JObject handlerPosition = new JObject { { "x", 330 }, { "y", 720 } };
                  string dataHandlerId = _nodeRedHelper.AddP1Handler(flows, daqTabId, handlerPosition, deviceInfo.Name, deviceInfo.AssetId, serialSettings);
                  // Single throws unless exactly one node has the returned id.
                  var dataHandler = flows.Single(x => (string)x["id"] == dataHandlerId);
                  // The handler's first output goes to the shared message formatter, created when
                  // missing.
                  var existingMessageFormatter = flows.FirstOrDefault(x => (string)x["type"] == "function" && (string)x["z"] == daqTabId && (string)x["name"] == "prepare mqtt message");
                  if (existingMessageFormatter != null) {
                     ((JArray)dataHandler["wires"][0]).Add(existingMessageFormatter["id"]);
                  } else {
                     string newDataMessageFormatterFunctionId = _nodeRedHelper.AddDataMessageFormatter(flows, daqTabId);
                     ((JArray)dataHandler["wires"][0]).Add(newDataMessageFormatterFunctionId);
                  }
               } else {
                  // Only feedback is sent here; flows stays unchanged, so no save follows.
                  await _websocketManager.TryToSendFeedbackMessagesAsync(new FeedbackMessages() {
                     ClientId = feedbackClientId,
                     Messages = new FeedbackMessage[] { new() { CommandType = FeedbackMessageCommandType.Error, Message = $"Serial port {serialSettings.SerialPort} is already occupied!" } }
                  }, cancellationToken);
               }
            }
            // With 40 nodes read and 44 after the branches, the message reads "Prepared 4 new
            // nodes to insert".
            if (flows.Count > initialNodeCount) {
               await _websocketManager.TryToSendFeedbackMessagesAsync(new FeedbackMessages() {
                  ClientId = feedbackClientId,
                  Messages = new FeedbackMessage[] { new() { CommandType = FeedbackMessageCommandType.Feedback, Message = $"Prepared {flows.Count - initialNodeCount} new nodes to insert" } }
               }, cancellationToken);
               // The whole object is sent back, including the revision read earlier.
               string newFlows = config.ToString();
               var setFlowsResponse = await _nodeRedClient.SetFlows(newFlows, cancellationToken);
               // Success is judged by the returned revision differing from the one read; an
               // identical revision leaves result false and sends no message.
               if (setFlowsResponse.Rev != (string)config["rev"]) {
                  await _websocketManager.TryToSendFeedbackMessagesAsync(new FeedbackMessages() {
                     ClientId = feedbackClientId,
                     Messages = new FeedbackMessage[] { new() { CommandType = FeedbackMessageCommandType.Feedback, Message = "Successfuly updated Node-Red flow with new rev " + setFlowsResponse.Rev } }
                  }, cancellationToken);
                  result = true;
               }
            }
         } else {
            // Without a DAQ tab nothing is changed and only this error is reported.
            await _websocketManager.TryToSendFeedbackMessagesAsync(new FeedbackMessages() {
               ClientId = feedbackClientId,
               Messages = new FeedbackMessage[] { new() { CommandType = FeedbackMessageCommandType.Error, Message = "Default \"DAQ\" tab not found" } }
            }, cancellationToken);
         }
      }
      return result;
   }
}
