/*
 * Holds fixed absolute paths on the embedded Linux target. Evaluation folders sit under
 * RootLocation, and LinuxScriptPaths appends each script's file name to the folder it was given.
 */
namespace DortaTor.Desktop.Kitana.Plugins.Hardware.IIO.Utility.Linux
{
    public static class EmbeddedPaths
    {
        public static readonly string RootLocation = "/root/eval";
        public static readonly string ScriptsLocation = RootLocation + "/bin";
        public static readonly string CarriersLocation = RootLocation + "/carriers";
        internal static readonly string ActiveLocation = RootLocation + "/evb_active";


        internal static readonly string DefaultKernelFile = "/boot/zynq-common/uImage";
        /// <summary>
        /// Static initializers run in text order, so ScriptsLocation is already set when this
        /// instance is built. Moved above it, the instance would get null and every script path
        /// would start at "/".
        /// </summary>
        internal static readonly LinuxScriptPaths ScriptPaths = new LinuxScriptPaths(ScriptsLocation);
    }

    internal class LinuxScriptPaths
    {
        string scriptRootLocation;

        internal LinuxScriptPaths(string rootLocation)
        {
            this.scriptRootLocation = rootLocation;
        }

        /// <summary>
        /// Each path is rebuilt on every access. From EmbeddedPaths this gives
        /// "/root/eval/bin/do_overlay.sh", and likewise for the others.
        /// </summary>
        internal string DoOverlay => scriptRootLocation + "/do_overlay.sh";
        internal string LoadEvbOverlay => scriptRootLocation + "/load_evb_overlay.sh";
        internal string LoadBitstream => scriptRootLocation + "/load_bitstream.sh";
        internal string CheckForDtNode => scriptRootLocation + "/check_for_dt_node.sh";
        internal string ConfigureLeds => scriptRootLocation + "/configure_leds.sh";
        internal string GetDtProperty => scriptRootLocation + "/get_dt_property.sh";
        internal string GetSha1Sum => scriptRootLocation + "/get_sha1sum.sh";
        internal string SetDtProperty => scriptRootLocation + "/set_dt_property.sh";
    }
}
