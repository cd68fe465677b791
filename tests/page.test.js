// The page scripts' rules, run in node against the scripts as the page embeds them.
const assert = require("assert");
const fs = require("fs");
const path = require("path");
const test = require("node:test");
const vm = require("vm");
const forge = require("node-forge");

const page = vm.createContext({ forge });
for (const name of ["cyvavel.security.js", "cyvavel.deviceList.js"]) {
    vm.runInContext(fs.readFileSync(path.join(__dirname, "../src/Scripts/cyvavel", name), "utf8"), page);
}
const { cyvavel } = page;
const separator = "#CYVAVEL_SEPARATOR#";
const phoneKeys = forge.pki.rsa.generateKeyPair(1024);

// A paired device list and what the phone encrypts with the key it was sent.
function paired() {
    const key = cyvavel.security.newKey(forge.pki.publicKeyToPem(phoneKeys.publicKey));
    const phoneKey = phoneKeys.privateKey.decrypt(forge.util.decode64(key.wrapped), "RSA-OAEP");
    const devices = new cyvavel.DeviceList([{ id: "phone-1", name: "Phone", key: key.key }]);
    const scan = (text, from = "phone-1", uuid = "uuid-1") => {
        const iv = forge.random.getBytesSync(16);
        const cipher = forge.cipher.createCipher("AES-CBC", phoneKey);
        cipher.start({ iv });
        cipher.update(forge.util.createBuffer(forge.util.encodeUtf8(text)));
        cipher.finish();
        return { type: "data", from, uuid, iv: forge.util.encode64(iv), data: forge.util.encode64(cipher.output.getBytes()) };
    };
    return { devices, scan };
}

test("a scan encrypted with the wrapped key is decrypted and posted", () => {
    const { devices, scan } = paired();
    assert.deepStrictEqual(Array.from(devices.receive(scan("Größe 4711"), {})), [["data", "uuid-1", "keys", "Größe 4711"].join(separator)]);
    assert.deepStrictEqual(Array.from(devices.receive(scan("x"), { quickInsert: true })), [["data", "uuid-1", "quickInsert", "x"].join(separator)]);
});

test("data from a device that is not paired is refused", () => {
    const { devices, scan } = paired();
    assert.strictEqual(devices.receive(scan("secret", "phone-2"), {}).length, 0);
    devices.remove("phone-1");
    assert.strictEqual(devices.receive(scan("secret"), {}).length, 0);
});

test("split keys go between the parts and the keys after the scan come last", () => {
    const { devices, scan } = paired();
    const posts = devices.receive(scan("a|b|c"), { splitChars: "|", splitKeys: "{TAB}", simulateKeys: "{ENTER}" });
    assert.deepStrictEqual(Array.from(posts), [
        ["data", "keys", "a"], ["simulateKeys", "{TAB}"], ["data", "keys", "b"], ["simulateKeys", "{TAB}"],
        ["data", "uuid-1", "keys", "c"], ["simulateKeys", "{ENTER}"]
    ].map((parts) => parts.join(separator)));
});

test("feedback goes to the device that sent the scan", () => {
    const { devices, scan } = paired();
    devices.add({ id: "phone-2", name: "Other", key: devices.find("phone-1").key });
    devices.receive(scan("one", "phone-2", "uuid-2"), {});
    devices.receive(scan("two", "phone-1", "uuid-3"), {});
    assert.deepStrictEqual({ ...devices.feedback("uuid-3", false, "No focus") }, { type: "feedback", to: "phone-1", uuid: "uuid-3", success: false, message: "No focus" });
    assert.strictEqual(devices.feedback("uuid-2", true).to, "phone-2");
});

test("setting values go out in the form the host hands back unchanged", () => {
    assert.strictEqual(cyvavel.settingText('{ENTER}"\\\n'), '"{ENTER}\\\\u0022\\\\u005c\\\\u000a"');
    assert.strictEqual(cyvavel.settingText([{ id: "a", on: true }]), '[{"id":"a","on":true}]');
});
