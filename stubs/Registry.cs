// Stand-in for the Windows registry (Microsoft.Win32.Registry), for builds off Windows, where there is none.
// HKEY_LOCAL_MACHINE is the folder registry/HKEY_LOCAL_MACHINE under the working directory; a key is a folder
// (backslashes in a key path separate folders) and a value is a file holding its text. A key or value that
// isn't there gives null, as in the real registry. Only the members that SelectCommPorts calls are here.
using System.IO;
using System.Linq;

namespace Microsoft.Win32
{
    public static class Registry
    {
        public static readonly RegistryKey LocalMachine = new RegistryKey(Path.Combine("registry", "HKEY_LOCAL_MACHINE"));
    }

    public sealed class RegistryKey
    {
        readonly string folder;

        internal RegistryKey(string folder)
        {
            this.folder = folder;
        }

        public RegistryKey OpenSubKey(string name)
        {
            string path = Path.Combine(folder, name.Replace('\\', Path.DirectorySeparatorChar));
            return Directory.Exists(path) ? new RegistryKey(path) : null;
        }

        public string[] GetSubKeyNames()
        {
            return Directory.GetDirectories(folder).Select(Path.GetFileName).ToArray();
        }

        public object GetValue(string name)
        {
            string path = Path.Combine(folder, name);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
    }
}
