// Do not modify this file. It has been generated automatically by Fody.
#pragma warning disable

namespace Costura
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Threading;

    [CompilerGenerated]
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Taken around every read and write of nullCache, because ResolveAssembly reads and writes
        /// that dictionary and can be entered on several threads.
        /// </summary>
        private static object nullCacheLock = new object();

        /// <summary>
        /// Keys are full requested names (the raw ResolveEventArgs.Name string) that could not be
        /// found in embedded resources; only key presence is used, and a repeat request for the
        /// same string returns null at once without searching again.
        /// </summary>
        private static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();

        /// <summary>
        /// Turns a null culture into a string so ReadExistingAssembly can compare cultures with
        /// string.Equals and no null checks.
        /// </summary>
        private static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }
            return culture.Name;
        }

        /// <summary>
        /// Matches on simple name and culture only, both ignoring case; version and public key
        /// token are not compared, so any loaded version of the name satisfies the request, and the
        /// first match in GetAssemblies order wins.
        /// </summary>
        private static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName();

                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) && string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        private static void CopyTo(Stream source, Stream destination)
        {
            // The loop runs until Read returns 0, which marks the end of the source stream.
            var buffer = new Byte[81920];
            int bytes;

            while ((bytes = source.Read(buffer, 0, buffer.Length)) != 0) destination.Write(buffer, 0, bytes);
        }

        /// <summary>
        /// Resources named with ".compressed" are deflate data that is inflated fully into a
        /// MemoryStream rewound to position 0, giving callers a seekable stream whose Length
        /// ReadStream relies on; other names are returned as the raw manifest resource stream.
        /// </summary>
        private static Stream LoadStream(string fullName)
        {
            var thisAssembly = Assembly.GetExecutingAssembly();

            if (fullName.EndsWith(".compressed"))
            {
                using (var arrStream = thisAssembly.GetManifestResourceStream(fullName))
                using (var deflateStream = new DeflateStream(arrStream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(deflateStream, memStream);
                    memStream.Position = 0;

                    return memStream;
                }
            }

            return thisAssembly.GetManifestResourceStream(fullName);
        }

        /// <summary>
        /// Maps a lowercase lookup key to its resource name; an unmapped key gives null, which
        /// callers read as "not embedded here".
        /// </summary>
        private static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;

            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        private static byte[] ReadStream(Stream stream)
        {
            // The buffer is sized from stream.Length, so the stream must support Length, as the
            // MemoryStream built by LoadStream does.
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        private static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // The key is the lowercased simple name, prefixed with the culture name and a dot for
            // satellite requests, e.g. "Foo" with culture fr-FR gives "fr-FR.foo".
            var fullName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                fullName = requestedAssemblyName.CultureInfo.Name + "." + fullName;
            }

            byte[] assemblyData;
            using (var stream = LoadStream(assemblyNames, fullName))
            {
                if (stream == null)
                {
                    return null;
                }
                assemblyData = ReadStream(stream);
            }
            // Symbols are optional: with no symbol resource for the key, the assembly is loaded
            // from its bytes alone.
            using (var stream = LoadStream(symbolNames, fullName))
            {
                if (stream != null)
                {
                    var symbolData = ReadStream(stream);
                    return Assembly.Load(assemblyData, symbolData);
                }
            }

            return Assembly.Load(assemblyData);
        }

        /// <summary>
        /// AssemblyResolve handler that tries, in order, the negative cache, assemblies already
        /// loaded in the domain and then the embedded resources, and records a miss so later
        /// requests for the same name skip the search.
        /// </summary>
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            var requestedAssemblyName = new AssemblyName(e.Name);

            var existingAssembly = ReadExistingAssembly(requestedAssemblyName);

            if (existingAssembly != null)
            {
                return existingAssembly;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);

            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    nullCache[e.Name] = true;
                }

                // A miss still returns null unless the name is retargetable, in which case the
                // runtime's normal Assembly.Load is tried with the parsed name.
                if ((requestedAssemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }
            return assembly;
        }

        /// <summary>
        /// Field initializers run before the static constructor body, so this map exists when the
        /// constructor fills it.
        /// </summary>
        private static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();

        /// <summary>
        /// Nothing is added here, so assemblies are loaded without symbol data.
        /// </summary>
        private static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        static AssemblyLoader()
        {
            // The resource name has no ".compressed" suffix, so LoadStream returns it straight
            // from the manifest without inflating.
            assemblyNames.Add("alphafs", "costura.alphafs.dll");

        }
        /// <summary>
        /// 0 until the first Attach call, then 1 for the rest of the process.
        /// </summary>
        private static int isAttached;

        public static void Attach()
        {
            // Interlocked.Exchange sets the flag and returns the old value in one atomic step, so
            // only the first caller subscribes the handler and repeat calls cannot add it twice.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }


            var currentDomain = AppDomain.CurrentDomain;

            currentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}
