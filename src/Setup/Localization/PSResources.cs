/*
 * Looks up the wizard's localised strings and image. Each Get method prefixes its key with a
 * namespace from Namespaces and reads it from one shared ResourceManager, in the culture
 * Initialize set.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Resources;

namespace Torvonix.Setup.Localization
{
    /// <summary>
    /// The wizard's localised strings, kept in PSResources.resx under "Namespace.Key" names. It
    /// answers in the current UI culture until Initialize picks another.
    /// </summary>
    internal static class PSResources
    {
        private static readonly ResourceManager s_Manager = new ResourceManager(typeof(PSResources));
        private static CultureInfo s_Culture;

        internal static void Initialize(CultureInfo culture)
        {
            // This applies to every lookup after the call; passing null returns to the current UI
            // culture.
            s_Culture = culture;
        }

        internal static Image ApplicationImage
        {
            get { return Properties.Resources.Torvonix; }
        }

        internal static class Resource
        {
            internal static String GetMessage(String key)
            {
                // Example: GetMessage("EmptyInstallFolder") looks up Namespaces._Message, then a
                // dot, then EmptyInstallFolder.
                return GetString(String.Format("{0}.{1}", Namespaces._Message, key));
            }

            internal static String GetLiteral(String key)
            {
                return GetString(String.Format("{0}.{1}", Namespaces._Literal, key));
            }

            internal static String GetButtonText(String key)
            {
                return GetString(String.Format("{0}.{1}", Namespaces._Button, key));
            }

            internal static String GetString(String key)
            {
                // A key with no entry in any culture gives null, not an exception.
                return s_Manager.GetString(key, s_Culture);
            }
        }
    }
}
