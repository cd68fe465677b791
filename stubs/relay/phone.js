// Stand-in for the phone app: offers a pairing code with its RSA public key, takes the AES key
// that the PC sends when paired, then sends each scan given on the command line, and each line
// typed on standard input, encrypted, and prints the feedback it gets.
// Usage: node phone.js ws://127.0.0.1:PORT [scan ...]
const crypto = require("crypto");
const forge = require("node-forge");
const readline = require("readline");
const WebSocket = require("ws");

const [url, ...scans] = process.argv.slice(2);
const id = "phone-" + crypto.randomBytes(6).toString("hex");
const code = String(crypto.randomInt(1000000)).padStart(6, "0").replace(/^(...)/, "$1-");
const keys = forge.pki.rsa.generateKeyPair(2048);
const socket = new WebSocket(`${url}?id=${id}`);
let pc = null;

function send(message) {
    socket.send(JSON.stringify(message));
}

function scan(text) {
    const iv = forge.random.getBytesSync(16);
    const cipher = forge.cipher.createCipher("AES-CBC", pc.key);
    cipher.start({ iv });
    cipher.update(forge.util.createBuffer(forge.util.encodeUtf8(text)));
    cipher.finish();
    const uuid = crypto.randomUUID();
    send({ type: "data", to: pc.id, uuid, iv: forge.util.encode64(iv), data: forge.util.encode64(cipher.output.getBytes()) });
    console.log(`sent ${uuid}: ${text}`);
}

socket.on("open", () => {
    send({ type: "offer", code, name: "Phone " + id.slice(-4), publicKey: forge.pki.publicKeyToPem(keys.publicKey) });
    console.log(`pairing code: ${code}`);
});

socket.on("message", (data) => {
    const message = JSON.parse(data);
    if (message.type === "paired") {
        pc = { id: message.from, key: keys.privateKey.decrypt(forge.util.decode64(message.key), "RSA-OAEP") };
        console.log(`paired with ${message.name}`);
        scans.forEach(scan);
        readline.createInterface({ input: process.stdin }).on("line", scan);
    } else if (message.type === "feedback") {
        console.log(`feedback ${message.uuid}: ${message.success ? "success" : "error: " + message.message}`);
    } else if (message.type === "error") {
        console.log(`error: ${message.message}`);
    }
});

socket.on("close", () => process.exit());
