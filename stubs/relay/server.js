// Stand-in for the vendor's relay server: pairs a phone and a PC by a code and forwards their
// messages (JSON over websocket). Usage: node server.js PORT
const { WebSocketServer } = require("ws");

const port = Number(process.argv[2] || 8080);
const clients = new Map();
const offers = new Map();
const server = new WebSocketServer({ host: "127.0.0.1", port });

function send(socket, message) {
    socket.send(JSON.stringify(message));
}

server.on("connection", (socket, request) => {
    const id = new URL(request.url, "ws://127.0.0.1").searchParams.get("id");
    clients.set(id, socket);
    console.log(`connected ${id}`);
    socket.on("message", (data) => {
        let message;
        try {
            message = JSON.parse(data);
        } catch (e) {
            return;
        }
        if (message.type === "offer") {
            offers.set(message.code, { ...message, from: id });
            console.log(`offer ${message.code} from ${id}`);
        } else if (message.type === "pair") {
            const offer = offers.get(message.code);
            offers.delete(message.code);
            send(socket, offer || { type: "error", message: "Unknown pairing code." });
            console.log(`pair ${message.code} by ${id}: ${offer ? "paired with " + offer.from : "unknown code"}`);
        } else if (message.to) {
            const target = clients.get(message.to);
            if (target) {
                send(target, { ...message, from: id });
            } else {
                send(socket, { type: "error", message: `${message.to} is not connected.` });
            }
            console.log(`${message.type} ${id} -> ${message.to}${target ? "" : " (offline)"}`);
        }
    });
    socket.on("close", () => {
        if (clients.get(id) === socket) {
            clients.delete(id);
        }
        console.log(`disconnected ${id}`);
    });
});

server.on("listening", () => console.log(`relay listening on ws://127.0.0.1:${port}`));
