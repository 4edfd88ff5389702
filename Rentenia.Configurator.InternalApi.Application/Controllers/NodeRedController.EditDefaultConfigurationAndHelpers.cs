/*
 * Reads the Node-RED flow document, brings a project flow up to date with the helper's default
 * nodes and the given broker settings, and writes it back. Flows are fetched once, required npm
 * packages are checked, and then every edit changes the parsed copy in place. One SetFlows call at
 * the end saves the result, and success is judged by a changed revision. Progress and problems go
 * to the feedback client as websocket messages rather than exceptions. The remaining helpers work
 * on a function node's source split into lines: they strip comments, swap the registers array or
 * read the Modbus address.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Rentenia.Configurator.InternalApi.Application.Utilities;
using Rentenia.Configurator.Infrastructure.NodeRedClient;
using Rentenia.Configurator.InternalApi.Application.Services;
using Rentenia.Configurator.Infrastructure.WebSocket;
using Rentenia.Configurator.InternalApi.Dto;
using Newtonsoft.Json.Linq;

namespace Rentenia.Configurator.InternalApi.Application.Controllers
{
    /// <summary>
    /// Implements INodeRedController
    /// </summary>
    public partial class NodeRedController : INodeRedController
    {
        #region public methods

        /// <summary>
        /// Adapts the default config from Node-RED and sends it back to Node-RED
        /// </summary>
        /// <param name="feedbackClientId"></param>
        /// <param name="logicId"></param>
        /// <param name="projectName"></param>
        /// <param name="brokerSettings"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<bool> EditDefaultConfiguration(Guid feedbackClientId, string logicId, string projectName, BrokerSettings brokerSettings, CancellationToken cancellationToken)
        {
            // Stays false unless the flows are written back and Node-RED answers with a different
            // revision. An empty flow response, or a flow set with no exec node running ifconfig,
            // also leaves it false.
            bool result = false;

            // Nothing is sent back to Node-RED until the single SetFlows call near the end, so a
            // failure part way through leaves the running flows untouched.
            string nodeRedJson = await _nodeRedClient.GetFlows(cancellationToken);

            // An empty answer skips everything, including the package check.
            if (!string.IsNullOrEmpty(nodeRedJson))
            {
                // First verify if all by default required packages are installed
                await VerifyAndInstallNpmPackagesIfNeeded(feedbackClientId, cancellationToken);

                // The response must be an object holding a flows array and a rev value, and that
                // rev is compared after saving.
                var config = JObject.Parse(nodeRedJson);
                // Only a flow set holding an exec node whose command is ifconfig is treated as one
                // to edit. Otherwise nothing below runs and nothing is written.
                var flows = (JArray)config["flows"];

                //  set & edit settings

                if (flows.Any(x => (string)x["type"] == "exec" && (string)x["command"] == "ifconfig"))
                {
                    // The project info node is matched on its source with all spaces and newlines
                    // removed, so logic_id : "x" and logic_id:"x" match alike. The node must also
                    // set the logdata global.
                    var nodeWithInfoAboutProject = flows.FirstOrDefault(x => {
                        bool isFunctionNode = (string)x["type"] == "function";
                        string? funcBody = string.Empty;
                        if(isFunctionNode) {
                            funcBody = ((string)x["func"])!.Replace(" ", "").Replace("\n", "");
                        }
                        return isFunctionNode && funcBody.Contains("{logic_id:\"") && funcBody.Contains("global.set(\"logdata\",");
                        });
                    if (nodeWithInfoAboutProject != null)
                    {
                        // Update logic id or insert the passed logic id.
                        var funcBody = (string)nodeWithInfoAboutProject["func"]!;
                        // Splitting the stripped body on braces and keeping the first chunk with
                        // logic_id gives the object literal's fields. Splitting that on commas
                        // yields pairs such as logic_id:"A1" and projectname:"". Single throws
                        // unless exactly one pair starts with logic_id:, and the same holds below
                        // for projectname:.
                        var pairs = funcBody.Replace(" ", "").Replace("\n", "").Split(new char[] { '{', '}' }, StringSplitOptions.RemoveEmptyEntries)
                            .First(x => x.Contains("logic_id:\"")).Split(",");
                        // Removing the key and the quotes leaves the bare value, so logic_id:""
                        // gives an empty string and logic_id:"A1" gives A1, which picks the branch
                        // below.
                        var logicIdPart = pairs.Single(x => x.StartsWith("logic_id:")).Replace("logic_id:", "").Replace("\"", "");

                        if(string.IsNullOrEmpty(logicIdPart))
                        {
                            // An empty value is filled in with or without a space after the colon.
                            funcBody = Regex.Replace(funcBody, "logic_id:\\s*\"\"", _ => $"logic_id: \"{logicId}\"");
                        }
                        else
                        {
                            // Only the logic_id field's value is replaced, not the same text
                            // elsewhere in the function.
                            funcBody = Regex.Replace(funcBody, "logic_id:\\s*\"[^\"]*\"", _ => $"logic_id: \"{logicId}\"");
                        }
                        // The pair list comes from the stripped text, so the old value is matched
                        // in the body by its field, not by its text: a name holding a space, such
                        // as My Project, is read here as MyProject.
                        var projectNamePart = pairs.Single(x => x.StartsWith("projectname:")).Replace("projectname:", "").Replace("\"", "");
                        // Both branches write the same text, projectname: followed by one space
                        // and the quoted name. Only the pattern differs, either the empty value or
                        // any quoted value.
                        if(string.IsNullOrEmpty(projectNamePart))
                        {
                            funcBody = Regex.Replace(funcBody, "projectname:\\s*\"\"", _ => $"projectname: \"{projectName}\"");
                        }
                        else
                        {
                            // Like the logic id, only the projectname field's value is replaced.
                            funcBody = Regex.Replace(funcBody, "projectname:\\s*\"[^\"]*\"", _ => $"projectname: \"{projectName}\"");
                        }
                        // The edited source is stored on the node object inside flows, so it is
                        // part of the JSON saved at the end.
                        nodeWithInfoAboutProject["func"] = funcBody;
                    }

                    // Broker config nodes are collected across all tabs. With none, the broker
                    // settings are not applied anywhere.
                    var mqttBrokers = flows.Where(x => (string)x["type"] == "mqtt-broker").ToArray();
                    if (mqttBrokers.Length > 0)
                    {
                        // With more than one broker, only one whose address contains rentenia is
                        // changed, so other brokers keep their settings; if none matches, nothing
                        // is changed.
                        if (mqttBrokers.Length > 1)
                        {
                            // Multiple Brokers:
                            var renteniaBroker = mqttBrokers.FirstOrDefault(x => ((string)x["broker"] ?? string.Empty).Contains("rentenia"));
                            if (renteniaBroker != null)
                            {
                                // Host and port replace the node's values, and the node's other
                                // fields are left as they were.
                                renteniaBroker["broker"] = brokerSettings.Host;
                                renteniaBroker["port"] = brokerSettings.Port;
                            }
                        }
                        else
                        {
                            // A single broker is changed whatever its address.
                            mqttBrokers[0]["broker"] = brokerSettings.Host;
                            mqttBrokers[0]["port"] = brokerSettings.Port;
                        }
                    }

                    // The default node set is parsed as a JSON array and is the source of every
                    // function body copied below.
                    string defaultConfig = _nodeRedHelper.GetDefaultConfig();
                    JArray defaultNodes = JArray.Parse(defaultConfig);

                    // The inject node is matched by its exact name, which has two spaces, and only
                    // the first target on its first output is followed.
                    var log1minNode = flows.FirstOrDefault(x => (string)x["type"] == "inject" && (string)x["name"] == "LOG  1min");
                    if (log1minNode != null && log1minNode["wires"][0].HasValues)
                    {
                        // Update function in node
                        var id = (string)log1minNode["wires"][0][0];
                        // The wired target must be a function node. Any other node type counts as
                        // not found and gets the error message below.
                        var currentNode = flows.FirstOrDefault(x => (string)x["type"] == "function" && (string)x["id"] == id);
                        // The default counterpart is looked up by a fixed id rather than by name.
                        var defaultNode = defaultNodes.FirstOrDefault(x => (string)x["id"] == "4a759a7c440e2f1e");
                        if (currentNode != null && defaultNode != null)
                        {
                            // Update content of function
                            if ((string)currentNode["func"] != (string)defaultNode["func"])
                            {
                                // The body is replaced only when the text differs, so an
                                // up-to-date node sends no feedback message.
                                currentNode["func"] = (string)defaultNode["func"]!;
                                await _websocketManager.TryToSendFeedbackMessagesAsync(new FeedbackMessages
                                {
                                    ClientId = feedbackClientId,
                                    Messages = new[] { new FeedbackMessage { CommandType = FeedbackMessageCommandType.Information, Message = $"Node 'set serialnumber & logdata' updated" } }
                                }, cancellationToken);
                            }

                            // verify if there is already a webSocket out
                            if(flows.FirstOrDefault(x => (string)x["type"] == "websocket out" && (string)x["z"] == (string)currentNode["z"]) == null)
                            {
                                // Add websocket as second node
                                var configString = _nodeRedHelper.GetWebsocketOut();
                                // This is reached only when no websocket out node exists on the
                                // same tab, the z value, as the function node; one on another tab
                                // does not count. A fresh id is taken from the helper with the
                                // current flows passed in.
                                var uniqueId = _nodeRedHelper.GetUniqueId(flows);
                                // The template's two fixed ids are replaced as text. One becomes
                                // the function node's tab id, so the new nodes land on that tab,
                                // and the other becomes uniqueId, the id the function node is then
                                // wired to.
                                var websocketOutNodes = JArray.Parse(configString.Replace("5be98c668f933e55", (string)currentNode["z"]!).Replace("930232847dc151d2", uniqueId));
                                // The nodes are added only if the template yields exactly two.
                                // Otherwise nothing is added and no message is sent.
                                if (websocketOutNodes.Count == 2)
                                {
                                    // Both template nodes go to the end of the flows array. The
                                    // new id is appended to the function's first output, keeping
                                    // the targets it already had.
                                    flows.Add(websocketOutNodes[0]);
                                    flows.Add(websocketOutNodes[1]);

                                    // Connect websocket node
                                    ((JArray)currentNode["wires"][0]!).Add(uniqueId);

                                    await _websocketManager.TryToSendFeedbackMessagesAsync(new FeedbackMessages
                                    {
                                        ClientId = feedbackClientId,
                                        Messages = new[] { new FeedbackMessage { CommandType = FeedbackMessageCommandType.Information, Message = $"Added local WebSocket" } }
                                    }, cancellationToken);
                                }
                            }
                        }
                        else
                        {
                            // Sent when either the wired function node or the default node with
                            // that id is missing. An inject node that is missing, or has no wire
                            // on its first output, sends nothing.
                            await _websocketManager.TryToSendFeedbackMessagesAsync(new FeedbackMessages
                            {
                                ClientId = feedbackClientId,
                                Messages = new[] { new FeedbackMessage { CommandType = FeedbackMessageCommandType.Error, Message = $"Node 'set serialnumber & logdata' not found" } }
                            }, cancellationToken);
                        }
                    }

                    // Each name is matched by type and exact name in both the flows and the
                    // defaults. Only the first match on each side is used, so a second function
                    // node with the same name keeps its code.
                    List<string> nodesToUpdate = new List<string>() { "reset asset data", "Send or buffer mqtt message", "set connection state", "permission to send history", "Process history messages", "Process data file" };
                    foreach (var nodeName in nodesToUpdate)
                    {
                        var nodeToUpdate = flows.FirstOrDefault(x => (string)x["type"] == "function" && (string)x["name"] == nodeName);
                        var defaultNode = defaultNodes.FirstOrDefault(x => (string)x["type"] == "function" && (string)x["name"] == nodeName);
                        // A node missing from either side gives an error message, and the loop
                        // goes on with the next name.
                        if (nodeToUpdate != null && defaultNode != null)
                        {
                            // Update content of function
                            if ((string)nodeToUpdate["func"] != (string)defaultNode["func"])
                            {
                                // The whole body is overwritten with the default, so local edits
                                // to these nodes are replaced.
                                nodeToUpdate["func"] = (string)defaultNode["func"]!;
                                await _websocketManager.TryToSendFeedbackMessagesAsync(new FeedbackMessages
                                {
                                    ClientId = feedbackClientId,
                                    Messages = new[] { new FeedbackMessage { CommandType = FeedbackMessageCommandType.Information, Message = $"Node '{nodeName}' updated" } }
                                }, cancellationToken);
                            }
                        } 
                        else
                        {
                            await _websocketManager.TryToSendFeedbackMessagesAsync(new FeedbackMessages
                            {
                                ClientId = feedbackClientId,
                                Messages = new[] { new FeedbackMessage { CommandType = FeedbackMessageCommandType.Error, Message = $"Node '{nodeName}' not found" } }
                            }, cancellationToken);
                        }
                    }

                    // Pulse calculation of meters
                    var prepareMqttMessageNode = flows.FirstOrDefault(x => (string)x["type"] == "function" && (string)x["name"] == "prepare mqtt message");

                    if (prepareMqttMessageNode != null)
                    {
                        // Update content of function
                        var funcAsText = (string)prepareMqttMessageNode["func"]!;
                        // The pulse logic is added at most once: a body that already reads
                        // lastMeterReadings from context is left alone.
                        if (!funcAsText.Contains("let lastMeterReadings = context.get('lastMeterReadings')"))
                        {
                            // Locate position to add code
                            int posToAdd = funcAsText.IndexOf("// **Sla de bijgewerkte logdata");
                            // This falls back to the global.set of logdata. If neither marker
                            // exists, the function is left as it is.
                            if(posToAdd < 0) {
                                posToAdd = funcAsText.IndexOf("global.set(\"logdata\", newLogdata)");
                            }
                            if (posToAdd >= 0)
                            {
                                // Insert puts the helper's code directly before the marker. For
                                // example, with the marker at index 120, characters 0 to 119 stay
                                // first, then the new code, then the marker line and the rest.
                                prepareMqttMessageNode["func"] = funcAsText.Insert(posToAdd, _nodeRedHelper.GetDataFormatterPulseCalculationLogic());

                                // This message is sent only when code was actually inserted.
                                await _websocketManager.TryToSendFeedbackMessagesAsync(new FeedbackMessages
                                {
                                    ClientId = feedbackClientId,
                                    Messages = new[] { new FeedbackMessage { CommandType = FeedbackMessageCommandType.Information, Message = $"For node 'prepare mqtt message' added pulse calculations" } }
                                }, cancellationToken);
                            }
                        }
                    }

                    // The whole config is written back, the rev value included, as indented JSON.
                    string newFlows = config.ToString();
                    var response = await _nodeRedClient.SetFlows(newFlows, cancellationToken);

                    // If Node-RED returns the same revision, result stays false even though the
                    // request was made.
                    if (response.Rev != (string)config["rev"]!)
                    {
                        result = true;
                    }
                }
            }

            return result;
        }

        #endregion


        #region private methods

        /// <summary>
        /// Lines containing // are cut off beginning at //.
        /// </summary>
        /// <param name="lines">The lines</param>
        private void RemoveComments(string[] lines)
        {
            // The array is changed in place and nothing is returned. Each line is cut at its first
            // //, wherever it appears, so "a = 1; // x" becomes "a = 1; ". Lines without one stay
            // as they are.
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Contains("//"))
                {
                    int posOfComment = lines[i].IndexOf("//");
                    lines[i] = lines[i].Substring(0, posOfComment);
                }
            }
        }

        /// <summary>
        /// Builds the package list for the host, reports its size, asks the command line service to
        /// install what is missing and relays its output lines. A failed result is reported as a
        /// message and does not stop the caller.
        /// </summary>
        private async Task VerifyAndInstallNpmPackagesIfNeeded(Guid feedbackClientId, CancellationToken cancellationToken)
        {
            List<string> requiredPackages = new List<string>();
            // On Unix the list has six packages, the four shared ones plus two more. Any other
            // platform gets only the four shared ones.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                requiredPackages.AddRange(new[] { "node-red-contrib-buffer-parser", "node-red-contrib-modbus", "node-red-contrib-semaphore", "node-red-contrib-bigfile", "node-red-node-pi-gpio", "node-red-node-serialport" });
            }
            else // windows (or other)
            {
                requiredPackages.AddRange(new[] { "node-red-contrib-buffer-parser", "node-red-contrib-modbus", "node-red-contrib-semaphore", "node-red-contrib-bigfile" });
            }

            await _websocketManager.TryToSendFeedbackMessagesAsync(new FeedbackMessages
            {
                ClientId = feedbackClientId,
                Messages = new[] { new FeedbackMessage { CommandType = FeedbackMessageCommandType.Information, Message = $"Checking required packages - {requiredPackages.Count} items" } }
            }, cancellationToken);

            // The service returns a success flag and the lines it produced. With success and no
            // lines, no second message is sent.
            var (success, executionInfos) = await _commandLineService.InstallNpmPackagesIfNeeded(requiredPackages.ToArray(), cancellationToken);

            if (success)
            {
                if (executionInfos.Length > 0)
                {
                    await _websocketManager.TryToSendFeedbackMessagesAsync(new FeedbackMessages
                    {
                        ClientId = feedbackClientId,
                        Messages = executionInfos.Select(x => new FeedbackMessage { CommandType = FeedbackMessageCommandType.Information, Message = x }).ToArray()
                    }, cancellationToken);
                }
            }
            else
            {
                List<FeedbackMessage> messages = new List<FeedbackMessage>
                {
                    new FeedbackMessage { CommandType = FeedbackMessageCommandType.Error, Message = $"Problem with verification of packages" }
                };

                // On failure the output lines are still sent after the one error message, each
                // tagged as information.
                messages.AddRange(executionInfos.Select(x => new FeedbackMessage { CommandType = FeedbackMessageCommandType.Information, Message = x }).ToArray());

                await _websocketManager.TryToSendFeedbackMessagesAsync(new FeedbackMessages
                {
                    ClientId = feedbackClientId,
                    Messages = messages.ToArray()
                }, cancellationToken);
            }
        }

        /// <summary>
        /// Rebuilds a function's source with its registers array replaced by the given registers.
        /// If no line declares let registers or var registers, the result is an empty string, not
        /// the input.
        /// </summary>
        private string ModifyRegisterList(string functionBody, ModbusRegister[] registers)
        {
            string newFunction = string.Empty;

            var jsonSettings = new JsonSerializerSettings() {
                ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
            };
            // Property names are camel-cased, so a Quantity property is written as quantity, which
            // the text replacement below depends on.
            var json = JsonConvert.SerializeObject(registers, jsonSettings);
            // Add newlines for better readability
            json = json.Replace("},{", "},\n    {").Replace("\"quantity", "\"unitid\": modbusId,\"quantity");

            // Before every quantity key the text "unitid": modbusId, has been inserted, so each
            // entry refers to a modbusId variable in the function's own code. The array is
            // therefore JavaScript rather than strict JSON.
            var funcLines = functionBody.Split("\n", StringSplitOptions.None);

            // Only the first line holding the declaration is used, and it is matched later by
            // exact text.
            var regsLine = funcLines.FirstOrDefault(x => x.Contains("let registers") || x.Contains("var registers"));

            if (!string.IsNullOrEmpty(regsLine))
            {
                // found marks that the declaration line was reached. writtenNew marks that the new
                // array is out, after which every remaining line is copied unchanged.
                bool found = false;
                bool writtenNew = false;
                foreach (var funcLine in funcLines)
                {
                    if (writtenNew)
                    {
                        // Just after the array in the new function.
                        newFunction += funcLine + "\n";
                        continue;
                    }

                    if (found)
                    {
                        // Loop until the end with ]
                        if (funcLine.Contains("]"))
                        {
                            // Lines of the old array are dropped up to and including the first
                            // line containing ], which is then stood in for by the new
                            // declaration.
                            newFunction += $"let registers = {json};\n";
                            writtenNew = true;
                        }
                        continue;
                    }
                    else
                    {
                        if(funcLine == regsLine)
                        {
                            found = true;
                            // Maybe all data is in one line
                            if (regsLine.Contains("]"))
                            {
                                // For example, the lines "let registers = [", "{...}", "];" and
                                // "return msg;" become "let registers = [json];" and "return
                                // msg;". The new line always starts with let, and the old
                                // indentation is not kept.
                                newFunction += $"let registers = {json};\n";
                                writtenNew = true;
                            }
                        }
                        else
                        {
                            // Every copied line gets a newline added, so the result ends in a
                            // newline even if the input did not.
                            newFunction += $"{funcLine}\n";
                        }
                    }
                }
            }

            return newFunction;
        }

        /// <summary>
        /// Reads the address from the first line declaring modbusId or slaveAddress with const, var
        /// or let. 0 is returned when no such line exists or its value is not a whole number from 0
        /// to 255.
        /// </summary>
        private int GetModbusSlaveAddress(string[] funcLines)
        {
            int addr = 0;

            var line = funcLines.FirstOrDefault(x => x.Contains("const modbusId") || x.Contains("const slaveAddress") || x.Contains("var modbusId") || x.Contains("var slaveAddress") || x.Contains("let modbusId") || x.Contains("let slaveAddress"));

            if (line != null)
            {
                // Semicolons are dropped and the text after the first = is taken. byte.TryParse
                // allows surrounding spaces, so "const modbusId = 17;" gives 17, while 300 or a
                // hex value such as 0x11 fails and leaves 0.
                var value = line.Replace(";", "").Split("=", StringSplitOptions.None)[1];
                if (byte.TryParse(value, out var innerAddr))
                {
                    addr = innerAddr;
                }
            }

            return addr;
        }


        #endregion
    }
}
