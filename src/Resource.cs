/*
 * Loading helpers. Load retries a Resources path in lowercase when the exact path finds nothing.
 * Embedded reads a named manifest resource from the plugin assembly into a byte array and throws
 * if that resource is absent.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Huissier
{
    internal static class Resource
    {
        public static T Load<T>(string path) where T : Object
        {
            var o = Resources.Load<T>(path);
            if (!o) o = Resources.Load<T>(path.ToLowerInvariant());
            return o;
        }

        public static byte[] Embedded(string name)
        {
            using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null) throw new FileNotFoundException("Embedded resource missing: " + name);
                using (var ms = new MemoryStream()) { stream.CopyTo(ms); return ms.ToArray(); }
            }
        }
    }
}
