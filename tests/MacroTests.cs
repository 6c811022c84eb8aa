/*
 * Checks that the macros loaded by example.Program.Load store the host's event sources, its DTE
 * and themselves as the VB host, and that saving a document cleans it by file type. The
 * constructor gives every test a new host and a fresh temporary folder, and Dispose shuts the
 * macros down and deletes the folder. The tests share the static state of EnvironmentEvents,
 * _ApplicationObjects and HostServices, so they run one at a time with parallelization disabled.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ace_guidelines.tests {
    using System.IO;
    using Xunit;

    /// <summary>
    /// Each test loads the macros into a new Visual Studio stand-in as the example does.
    /// </summary>
    public class MacroTests : System.IDisposable {
        /// <summary>
        /// Each name must match a static property of EnvironmentEvents, or GetProperty returns null
        /// and Source throws.
        /// </summary>
        private static readonly string[] Sources = { "DTEEvents", "DocumentEvents", "WindowEvents", "TaskListEvents", "FindEvents", "OutputWindowEvents", "SelectionEvents", "BuildEvents", "SolutionEvents", "SolutionItemsEvents", "MiscFilesEvents", "DebuggerEvents" };
        private readonly VisualStudio.Host host = new VisualStudio.Host();
        /// <summary>
        /// A random name, so each test writes into its own empty folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly _Startup macros;

        public MacroTests() {
            Directory.CreateDirectory(folder);
            macros = example.Program.Load(host);
        }

        public void Dispose() {
            macros.Shutdown();
            Directory.Delete(folder, true);
        }

        private static object Source(string name) {
            // The properties are static, so GetValue takes a null target.
            return typeof(EnvironmentEvents).GetProperty(name).GetValue(null);
        }

        private string Save(string name, string text) {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            // The file is read back after the save, so the returned text is whatever the save
            // handler left on disk.
            host.Open(path).Save("");
            return File.ReadAllText(path);
        }

        /// <summary>
        /// A site that answers null for every source and global.
        /// </summary>
        private class SiteWithoutEvents : Microsoft.Vsa.IVsaSite {
            public object GetEventSourceInstance(string itemName, string eventSourceName) {
                return null;
            }

            public object GetGlobalInstance(string name) {
                return null;
            }
        }

        [Fact]
        public void LoadStoresEverySourceTheDteAndTheVbHost() {
            foreach (string name in Sources) {
                Assert.Same(host.GetEventSourceInstance("EnvironmentEvents", name), Source(name));
            }
            Assert.Same(host.GetGlobalInstance("DTE"), _ApplicationObjects.DTE);
            Assert.Same(macros, Microsoft.VisualBasic.CompilerServices.HostServices.VBHost);
        }

        [Fact]
        public void LoadKeepsASourceTheSiteAnswersNullFor() {
            // This is a second Load after the constructor's, and it must not overwrite the sources
            // the first Load stored.
            example.Program.Load(new SiteWithoutEvents());
            foreach (string name in Sources) {
                Assert.Same(host.GetEventSourceInstance("EnvironmentEvents", name), Source(name));
            }
        }

        [Theory]
        [InlineData("a.cpp", "int\tmain()  \r\n{\t \r\n}\t", "int  main()\r\n{\r\n}")]
        [InlineData("c.mpd", "a\tb  \nc \n", "a\tb\nc\n")]
        [InlineData("d.mk", "all:\n\tcc x.c  \n", "all:\n\tcc x.c  \n")]
        public void SaveCleansToTheGuidelines(string name, string text, string cleaned) {
            Assert.Equal(cleaned, Save(name, text));
        }

        [Fact]
        public void SaveCleansTheSavedDocumentNotTheActiveOne() {
            string saved = Path.Combine(folder, "a.cpp"), other = Path.Combine(folder, "b.cpp");
            File.WriteAllText(saved, "x\t");
            File.WriteAllText(other, "y");
            EnvDTE.Document document = host.Open(saved);
            // Opening b.cpp after a.cpp means the cleaned document and the one opened last differ.
            host.Open(other);
            document.Save("");
            Assert.Equal("x", File.ReadAllText(saved));
        }

        [Fact]
        public void NestedSaveOnlyClearsTheFlagSoTheNextSaveIsCleaned() {
            Assert.Equal("x", Save("a.cpp", "x\t"));
            // Saving a second time must clean again, not be skipped.
            Assert.Equal("y", Save("a.cpp", "y \t"));
        }

        [Fact]
        public void FailureShowsAMessageBoxOwnedThroughTheVbHost() {
            // With no DTE the save handler fails, leaves the file untouched and shows a message
            // box.
            _ApplicationObjects.DTE = null;
            string title = null;
            // The message box blocks Save, so this timer closes every open form and records its
            // title.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) => {
                // Forms are copied first because closing one changes OpenForms during enumeration.
                foreach (System.Windows.Forms.Form form in new System.Collections.ArrayList(System.Windows.Forms.Application.OpenForms)) {
                    title = form.Text;
                    form.Close();
                }
            };
            timer.Start();
            Assert.Equal("x\t", Save("a.cpp", "x\t"));
            timer.Stop();
            Assert.Equal("ACE Guideline Macros", title);

            Microsoft.VisualBasic.CompilerServices.IVbHost vbHost = Microsoft.VisualBasic.CompilerServices.HostServices.VBHost;
            Assert.Equal("Visual Studio", vbHost.GetWindowTitle());
            // There is no parent window until SetHandle is called.
            Assert.Null(vbHost.GetParentWindow());
            macros.SetHandle(42);
            Assert.Same(macros, vbHost.GetParentWindow());
            Assert.Equal(new System.IntPtr(42), vbHost.GetParentWindow().Handle);
        }

        [Fact]
        public void ShutdownReleasesEverythingAndUnhooksTheHandler() {
            macros.Shutdown();
            Assert.Null(macros.m_pSite);
            Assert.Null(_ApplicationObjects.DTE);
            foreach (string name in Sources) {
                Assert.Null(Source(name));
            }
            // Releasing null must not throw.
            _Utility.ReleaseObject(null);
            // Restoring the DTE shows that the file stays unchanged only because Shutdown unhooked
            // the handler.
            _ApplicationObjects.DTE = (EnvDTE._DTE)host.GetGlobalInstance("DTE");
            Assert.Equal("x\t", Save("a.cpp", "x\t"));
        }

        [Fact]
        public void StopDebuggingAbortsTheCurrentThread() {
            bool aborted = false, ranOn = false;
            var thread = new System.Threading.Thread(() => {
                try {
                    _Utility.StopDebugging();
                    ranOn = true;
                }
                catch (System.Threading.ThreadAbortException) {
                    aborted = true;
                }
            });
            thread.Start();
            // Join waits for the thread, so both flags are final before they are checked.
            thread.Join();
            Assert.True(aborted);
            Assert.False(ranOn);
        }
    }
}
