// Stands in for ODK.WPF.Helper.ODKContext of the maker's ODK library (not served here): the AP file
// server settings that APClient builds its address from. Each starts from the environment variable
// ODKContext__<name> (the same name that fills the configuration section "ODKContext") and can be
// set by the program at start.
using System;

namespace ODK.WPF.Helper
{
    public static class ODKContext
    {
        /// <summary>Host name or address of the AP file server.</summary>
        public static string APServer { get; set; } = Environment.GetEnvironmentVariable("ODKContext__APServer") ?? "127.0.0.1";

        /// <summary>Port of the AP file server; 80 is left out of the address.</summary>
        public static int APPPort { get; set; } = int.TryParse(Environment.GetEnvironmentVariable("ODKContext__APPPort"), out int port) ? port : 5081;

        /// <summary>Folder of the AP service on the server; empty means "ODKV60".</summary>
        public static string APPath { get; set; } = Environment.GetEnvironmentVariable("ODKContext__APPath") ?? "";
    }
}
