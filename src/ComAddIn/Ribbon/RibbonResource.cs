/*
 * Loads the ribbon XML that is embedded in this assembly and returns it as text.
 */
using System.IO;
using System.Reflection;

namespace TalveVia.ComAddIn.Ribbon
{
    internal static class RibbonResource
    {
        /// <summary>
        /// This must match the embedded resource's manifest name exactly; on a mismatch
        /// GetManifestResourceStream returns null, so Read returns null instead of throwing.
        /// </summary>
        private const string ResourceName = "TalveVia.ComAddIn.Ribbon.Ribbon.xml";

        public static string Read()
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
            {
                // Callers must handle a null result when the resource is absent.
                if (stream is null)
                {
                    return null;
                }

                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
