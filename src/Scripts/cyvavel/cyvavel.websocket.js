// The connection to the relay: connects as ?id=clientId, reconnects after a drop until closed.
var cyvavel = cyvavel || {};

cyvavel.Socket = function (url, id, onMessage, onStatus) {
    this.url = url + (url.indexOf("?") < 0 ? "?" : "&") + "id=" + encodeURIComponent(id);
    this.onMessage = onMessage;
    this.onStatus = onStatus;
    this.closed = false;
    this.connect();
};

cyvavel.Socket.prototype.connect = function () {
    var self = this;
    try {
        this.socket = new WebSocket(this.url);
    } catch (e) {
        this.onStatus(false);
        return;
    }
    this.socket.onopen = function () { self.onStatus(true); };
    this.socket.onmessage = function (event) { self.onMessage(JSON.parse(event.data)); };
    this.socket.onclose = function () {
        self.onStatus(false);
        if (!self.closed) {
            setTimeout(function () { if (!self.closed) { self.connect(); } }, 3000);
        }
    };
};

// False when the relay is not connected.
cyvavel.Socket.prototype.send = function (message) {
    if (this.socket && this.socket.readyState === 1) {
        this.socket.send(JSON.stringify(message));
        return true;
    }
    return false;
};

cyvavel.Socket.prototype.close = function () {
    this.closed = true;
    if (this.socket) {
        this.socket.close();
    }
};
