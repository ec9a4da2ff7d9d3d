using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using NortaFen;

namespace Client.Tests
{
    internal static class TestData
    {
        /// <summary>
        /// The active proxy of the control-plane stand-in's profile.json.
        /// </summary>
        internal static Profile Profile()
        {
            using (var stream = File.OpenRead(Path.Combine(Env.Root, "stubs", "control-plane", "profile.json")))
                return ((RemoteProfile)new DataContractJsonSerializer(typeof(RemoteProfile)).ReadObject(stream)).proxies.First();
        }
    }
}
