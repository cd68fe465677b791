using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace SmartKeyboardWedge
{
    /// <summary>
    /// Keeps a value in a file, as JSON encrypted for the current user, and writes it again
    /// whenever the value reports a change.
    /// </summary>
    public class EncryptedSettings<T> where T : ISettingsChanged
    {
        private readonly string path;

        public T Value { get; }

        public EncryptedSettings(T defaultValue, string path)
        {
            this.path = path;
            Value = File.Exists(path) ? Read() : defaultValue;
            Value.SettingsChanged = Write;
        }

        private T Read()
        {
            byte[] json = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(json));
        }

        private void Write()
        {
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Value));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser));
        }
    }
}
