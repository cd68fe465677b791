// Key exchange with a paired device and decryption of its scans (forge).
var cyvavel = cyvavel || {};

cyvavel.security = {
    // A new random AES key, and the same key RSA-OAEP encrypted with the device's public key (PEM),
    // both base64.
    newKey: function (publicKeyPem) {
        var key = forge.random.getBytesSync(32);
        return {
            key: forge.util.encode64(key),
            wrapped: forge.util.encode64(forge.pki.publicKeyFromPem(publicKeyPem).encrypt(key, "RSA-OAEP"))
        };
    },

    // The text that a device encrypted with AES-CBC under the key; all arguments base64.
    decrypt: function (key, iv, data) {
        var decipher = forge.cipher.createDecipher("AES-CBC", forge.util.decode64(key));
        decipher.start({ iv: forge.util.decode64(iv) });
        decipher.update(forge.util.createBuffer(forge.util.decode64(data)));
        if (!decipher.finish()) {
            throw new Error("The data could not be decrypted.");
        }
        return forge.util.decodeUtf8(decipher.output.getBytes());
    }
};
