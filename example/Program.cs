// The start: does the macros engine's part against the Visual Studio stand-in, then opens and
// saves each file named on the command line, so that the macros clean it in place.
namespace example {
    public static class Program {
        /// <summary>
        /// Loads the macro project into the host as the macros engine does.
        /// </summary>
        public static ace_guidelines._Startup Load(Microsoft.Vsa.IVsaSite site) {
            var macros = new ace_guidelines._Startup();
            macros.SetSite(site);
            macros.SetTitle("Visual Studio");
            macros.SetHandle(0);
            macros.PushVBHostIntoLibrary();
            macros.Startup();
            return macros;
        }

        public static void Main(string[] args) {
            var host = new VisualStudio.Host();
            ace_guidelines._Startup macros = Load(host);
            foreach (string path in args) {
                host.Open(path).Save("");
            }
            macros.Shutdown();
        }
    }
}
