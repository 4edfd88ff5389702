// Settings of the Node-RED that the configurator edits: it listens on 127.0.0.1:1880, keeps its
// flows and installed node packages in ./data, and signs in the user of the configurator's
// NodeRedSettings (the host's appsettings.json), whose password is hashed here at start.
const path = require("path");
const bcrypt = require("bcryptjs");
const credentials = require("../Rentenia.Configurator.InternalAPI.Host/appsettings.json").NodeRedSettings;

const userDir = path.join(__dirname, "data");

module.exports = {
    uiHost: "127.0.0.1",
    uiPort: 1880,
    userDir: userDir,
    fileWorkingDirectory: userDir,
    flowFile: "flows.json",
    adminAuth: {
        type: "credentials",
        users: [{
            username: credentials.UserName,
            password: bcrypt.hashSync(credentials.Password, 8),
            permissions: "*"
        }]
    }
};
