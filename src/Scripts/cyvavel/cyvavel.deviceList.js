// The paired devices: their keys, the messages for the host made from their scans, and the
// device that each feedback goes to.
var cyvavel = cyvavel || {};

cyvavel.separator = "#CYVAVEL_SEPARATOR#";

// The JSON text of a setting's value with each escape written as \\uXXXX, the form in which the
// host stores it and hands it back unchanged.
cyvavel.settingText = function (value) {
    return JSON.stringify(value).replace(/\\(u[0-9a-fA-F]{4}|.)/g, function (escape) {
        return "\\\\u" + ("000" + JSON.parse("\"" + escape + "\"").charCodeAt(0).toString(16)).slice(-4);
    });
};

cyvavel.DeviceList = function (devices) {
    this.devices = devices || [];
    this.senders = {};
};

cyvavel.DeviceList.prototype.find = function (id) {
    return this.devices.filter(function (device) { return device.id === id; })[0];
};

cyvavel.DeviceList.prototype.add = function (device) {
    this.remove(device.id);
    this.devices.push(device);
};

cyvavel.DeviceList.prototype.remove = function (id) {
    this.devices = this.devices.filter(function (device) { return device.id !== id; });
};

// Lists the devices in the element, each with a button that calls onRemove with its id.
cyvavel.DeviceList.prototype.render = function (element, onRemove) {
    $(element).empty().append($.map(this.devices, function (device) {
        return $("<li>").text(device.name).append(
            $("<button type='button'>Remove</button>").click(function () { onRemove(device.id); }));
    }));
};

// The host messages for a data message of the relay: the decrypted scan, split at splitChars with
// splitKeys typed between the parts, then the keys after each scan. Only the last part carries
// the uuid, so that the host answers once. None when the sender is not paired.
cyvavel.DeviceList.prototype.receive = function (message, settings) {
    var device = this.find(message.from);
    if (!device) {
        return [];
    }
    var separator = cyvavel.separator;
    var mode = settings.quickInsert ? "quickInsert" : "keys";
    var text = cyvavel.security.decrypt(device.key, message.iv, message.data);
    var parts = settings.splitChars ? text.split(settings.splitChars) : [text];
    var posts = [];
    this.senders[message.uuid] = device.id;
    parts.forEach(function (part, i) {
        if (i > 0 && settings.splitKeys) {
            posts.push("simulateKeys" + separator + settings.splitKeys);
        }
        posts.push(i < parts.length - 1 ? ["data", mode, part].join(separator) : ["data", message.uuid, mode, part].join(separator));
    });
    if (settings.simulateKeys) {
        posts.push("simulateKeys" + separator + settings.simulateKeys);
    }
    return posts;
};

// The relay message that answers the device that sent the scan with this uuid.
cyvavel.DeviceList.prototype.feedback = function (uuid, success, message) {
    var to = this.senders[uuid];
    delete this.senders[uuid];
    return { type: "feedback", to: to, uuid: uuid, success: success, message: message };
};
