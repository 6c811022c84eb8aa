/*
 * Hooks a Visual Studio macro project into the IDE and tidies documents when they are saved. The
 * host gives _Startup its site, window handle and title. Startup then fetches each named
 * environment event source and the DTE object from that site and stores them in the static
 * properties of EnvironmentEvents and in _ApplicationObjects.DTE. Storing DocumentEvents attaches
 * DocumentSaved, whose handler rewrites the saved document through DTE.Find and saves it again,
 * using a static flag to skip the save it raised itself. Shutdown releases the site, then
 * ShutdownHelper passes each stored object to ReleaseObject and nulls its property, which also
 * detaches the save handler.
 */
namespace ace_guidelines {
    /// <summary>
    /// Marked as a VB standard module, so its static helpers are called by class name;
    /// ShutdownHelper relies on ReleaseObject for every object it drops.
    /// </summary>
    [Microsoft.VisualBasic.CompilerServices.StandardModule()]
    public sealed class _Utility {
        // Function to terminate the program being debugged
        public static void StopDebugging() {
            // Thread.Abort raises ThreadAbortException on the calling thread, so the macro that
            // called this unwinds from here instead of returning normally.
            System.Threading.Thread.CurrentThread.Abort();
        }
        /// <summary>
        /// Only runtime-callable wrappers are released; an ordinary managed object passes the check
        /// and is left alone.
        /// </summary>
        private static void ReleaseIfComObject(object o) {
            if (System.Runtime.InteropServices.Marshal.IsComObject((o))) {
                // ReleaseComObject lowers the wrapper's reference count, and a wrapper whose count
                // reaches zero can no longer be used, which is why ShutdownHelper nulls each
                // reference right after releasing it.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(o);
            }
        }

        // Do a nice type-safe release of 'o'.
        public static void ReleaseObject(object o) {
            // Any exception from the check or the release is caught and discarded, so
            // ShutdownHelper can walk every property, even ones Startup never filled, without
            // stopping partway.
            try {
                ReleaseIfComObject(o);
            }
            catch (System.Exception ex) {
                // Setting and then clearing the VB project error records the exception in Err and
                // resets it at once, leaving no error state for later VB runtime calls.
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
        }

    }

    /// <summary>
    /// Startup reads m_pSite without a null check, so SetSite must run before it; Shutdown releases
    /// what Startup stored.
    /// </summary>
    public class _Startup : Microsoft.VisualBasic.CompilerServices.IVbHost, System.Windows.Forms.IWin32Window {
        /// <summary>
        /// Site that supplies the event sources and the DTE object; read by Startup and released by
        /// Shutdown.
        /// </summary>
        public  Microsoft.Vsa.IVsaSite m_pSite;
        public  string m_strTitle;
        /// <summary>
        /// Owner window handle; zero means there is no parent window, as GetParentWindow shows.
        /// </summary>
        public  System.IntPtr m_Handle;
        public  Microsoft.VisualBasic.CompilerServices.HostServices m_VBHost;

        public void SetSite(Microsoft.Vsa.IVsaSite o) {
            m_pSite = o;
        }

        public void SetTitle(string str) {
            m_strTitle = str;
        }

        public void SetHandle(int handle) {
            // The int is widened to a pointer-sized handle, so SetHandle(0) leaves m_Handle equal
            // to IntPtr.Zero.
            m_Handle = new System.IntPtr(handle);
        }

        public void PushVBHostIntoLibrary() {
            m_VBHost = new Microsoft.VisualBasic.CompilerServices.HostServices();
            // Registering this object as the VB runtime's host lets the runtime query it, through
            // the IVbHost methods below, for a parent window and a window title.
            Microsoft.VisualBasic.CompilerServices.HostServices.VBHost = this;
        }

        public System.Windows.Forms.IWin32Window GetParentWindow() {
            // Example: after SetHandle(0) this returns null; after a nonzero handle it returns
            // this object, whose Handle property exposes that value as an IWin32Window.
            if (m_Handle.Equals(System.IntPtr.Zero)) {
                return null;
            } else {
                return this;
            }
        }

        public string GetWindowTitle() {
            return m_strTitle;
        }

        public System.IntPtr Handle {
            get {
                return m_Handle;
            }
        }

        /// <summary>
        /// Empty hook that Startup calls first, so code added here runs before any event source is
        /// fetched.
        /// </summary>
        public void StartupHelper() {
        }

        /// <summary>
        /// Each property is released and then set to null through its setter, in the same order
        /// Startup filled them, with DTE handled last.
        /// </summary>
        public void ShutdownHelper() {
            _Utility.ReleaseObject(EnvironmentEvents.DTEEvents);
            ace_guidelines.EnvironmentEvents.DTEEvents = null;

            // Nulling DocumentEvents runs its setter, which removes DocumentSaved from the source
            // it held.
            _Utility.ReleaseObject(EnvironmentEvents.DocumentEvents);
            ace_guidelines.EnvironmentEvents.DocumentEvents = null;

            _Utility.ReleaseObject(EnvironmentEvents.WindowEvents);
            ace_guidelines.EnvironmentEvents.WindowEvents = null;

            _Utility.ReleaseObject(EnvironmentEvents.TaskListEvents);
            ace_guidelines.EnvironmentEvents.TaskListEvents = null;

            _Utility.ReleaseObject(EnvironmentEvents.FindEvents);
            ace_guidelines.EnvironmentEvents.FindEvents = null;

            _Utility.ReleaseObject(EnvironmentEvents.OutputWindowEvents);
            ace_guidelines.EnvironmentEvents.OutputWindowEvents = null;

            _Utility.ReleaseObject(EnvironmentEvents.SelectionEvents);
            ace_guidelines.EnvironmentEvents.SelectionEvents = null;

            _Utility.ReleaseObject(EnvironmentEvents.BuildEvents);
            ace_guidelines.EnvironmentEvents.BuildEvents = null;

            _Utility.ReleaseObject(EnvironmentEvents.SolutionEvents);
            ace_guidelines.EnvironmentEvents.SolutionEvents = null;

            _Utility.ReleaseObject(EnvironmentEvents.SolutionItemsEvents);
            ace_guidelines.EnvironmentEvents.SolutionItemsEvents = null;

            _Utility.ReleaseObject(EnvironmentEvents.MiscFilesEvents);
            ace_guidelines.EnvironmentEvents.MiscFilesEvents = null;

            _Utility.ReleaseObject(EnvironmentEvents.DebuggerEvents);
            ace_guidelines.EnvironmentEvents.DebuggerEvents = null;

            _Utility.ReleaseObject(_ApplicationObjects.DTE);
            ace_guidelines._ApplicationObjects.DTE = null;

        }

        /// <summary>
        /// A lookup that finds no source returns null, and the property then keeps whatever it held
        /// before.
        /// </summary>
        public void Startup() {
            StartupHelper();
            // m_pSite must already be set; with a null site this line throws before any property
            // is filled.
            object o = m_pSite.GetEventSourceInstance("EnvironmentEvents", "DTEEvents");
            if (!ReferenceEquals(o, null)) {
                // A site object of another type makes this cast throw InvalidCastException, which
                // ends the rest of Startup.
                ace_guidelines.EnvironmentEvents.DTEEvents = (EnvDTE.DTEEvents)o;
                o = null;
            }
            o = m_pSite.GetEventSourceInstance("EnvironmentEvents", "DocumentEvents");
            if (!ReferenceEquals(o, null)) {
                // Assigning through the property rather than the field is what attaches
                // DocumentSaved.
                ace_guidelines.EnvironmentEvents.DocumentEvents = (EnvDTE.DocumentEvents)o;
                o = null;
            }
            o = m_pSite.GetEventSourceInstance("EnvironmentEvents", "WindowEvents");
            if (!ReferenceEquals(o, null)) {
                ace_guidelines.EnvironmentEvents.WindowEvents = (EnvDTE.WindowEvents)o;
                o = null;
            }
            o = m_pSite.GetEventSourceInstance("EnvironmentEvents", "TaskListEvents");
            if (!ReferenceEquals(o, null)) {
                ace_guidelines.EnvironmentEvents.TaskListEvents = (EnvDTE.TaskListEvents)o;
                o = null;
            }
            o = m_pSite.GetEventSourceInstance("EnvironmentEvents", "FindEvents");
            if (!ReferenceEquals(o, null)) {
                ace_guidelines.EnvironmentEvents.FindEvents = (EnvDTE.FindEvents)o;
                o = null;
            }
            o = m_pSite.GetEventSourceInstance("EnvironmentEvents", "OutputWindowEvents");
            if (!ReferenceEquals(o, null)) {
                ace_guidelines.EnvironmentEvents.OutputWindowEvents = (EnvDTE.OutputWindowEvents)o;
                o = null;
            }
            o = m_pSite.GetEventSourceInstance("EnvironmentEvents", "SelectionEvents");
            if (!ReferenceEquals(o, null)) {
                ace_guidelines.EnvironmentEvents.SelectionEvents = (EnvDTE.SelectionEvents)o;
                o = null;
            }
            o = m_pSite.GetEventSourceInstance("EnvironmentEvents", "BuildEvents");
            if (!ReferenceEquals(o, null)) {
                ace_guidelines.EnvironmentEvents.BuildEvents = (EnvDTE.BuildEvents)o;
                o = null;
            }
            o = m_pSite.GetEventSourceInstance("EnvironmentEvents", "SolutionEvents");
            if (!ReferenceEquals(o, null)) {
                ace_guidelines.EnvironmentEvents.SolutionEvents = (EnvDTE.SolutionEvents)o;
                o = null;
            }
            o = m_pSite.GetEventSourceInstance("EnvironmentEvents", "SolutionItemsEvents");
            if (!ReferenceEquals(o, null)) {
                // Solution items and miscellaneous files both arrive as ProjectItemsEvents, so
                // these two properties share a type and differ only in the source name looked up.
                ace_guidelines.EnvironmentEvents.SolutionItemsEvents = (EnvDTE.ProjectItemsEvents)o;
                o = null;
            }
            o = m_pSite.GetEventSourceInstance("EnvironmentEvents", "MiscFilesEvents");
            if (!ReferenceEquals(o, null)) {
                ace_guidelines.EnvironmentEvents.MiscFilesEvents = (EnvDTE.ProjectItemsEvents)o;
                o = null;
            }
            o = m_pSite.GetEventSourceInstance("EnvironmentEvents", "DebuggerEvents");
            if (!ReferenceEquals(o, null)) {
                ace_guidelines.EnvironmentEvents.DebuggerEvents = (EnvDTE.DebuggerEvents)o;
                o = null;
            }
            // DTE is fetched unconditionally and last; a null result is stored as null, and the
            // save handler needs it non-null to run Find.
            ace_guidelines._ApplicationObjects.DTE = (EnvDTE._DTE)m_pSite.GetGlobalInstance("DTE");
        }

        public void Shutdown() {
            // The site is released first, and then ShutdownHelper releases the event sources and
            // DTE it supplied.
            _Utility.ReleaseObject(m_pSite);
            m_pSite = null;
            ShutdownHelper();
        }
    }

    /// <summary>
    /// Event sources live in static properties so that whichever setter receives an object can wire
    /// that source's handlers.
    /// </summary>
    [Microsoft.VisualBasic.CompilerServices.StandardModule()]
    public sealed class EnvironmentEvents {
        #region Class EnvironmentEvents.Member Fields

        /// <summary>
        /// ContextStatic gives each context its own copy of these fields, and
        /// AccessedThroughProperty ties each field to the property that must be used to set it so
        /// that handler wiring happens.
        /// </summary>
        [System.Runtime.CompilerServices.AccessedThroughProperty("DTEEvents")]
        [System.ContextStatic()]
        private static EnvDTE.DTEEvents _DTEEvents;
        [System.Runtime.CompilerServices.AccessedThroughProperty("DocumentEvents")]
        [System.ContextStatic()]
        private static EnvDTE.DocumentEvents _DocumentEvents;
        [System.Runtime.CompilerServices.AccessedThroughProperty("WindowEvents")]
        [System.ContextStatic()]
        private static EnvDTE.WindowEvents _WindowEvents;
        [System.Runtime.CompilerServices.AccessedThroughProperty("TaskListEvents")]
        [System.ContextStatic()]
        private static EnvDTE.TaskListEvents _TaskListEvents;
        [System.Runtime.CompilerServices.AccessedThroughProperty("FindEvents")]
        [System.ContextStatic()]
        private static EnvDTE.FindEvents _FindEvents;
        [System.Runtime.CompilerServices.AccessedThroughProperty("OutputWindowEvents")]
        [System.ContextStatic()]
        private static EnvDTE.OutputWindowEvents _OutputWindowEvents;
        [System.Runtime.CompilerServices.AccessedThroughProperty("SelectionEvents")]
        [System.ContextStatic()]
        private static EnvDTE.SelectionEvents _SelectionEvents;
        [System.Runtime.CompilerServices.AccessedThroughProperty("BuildEvents")]
        [System.ContextStatic()]
        private static EnvDTE.BuildEvents _BuildEvents;
        [System.Runtime.CompilerServices.AccessedThroughProperty("SolutionEvents")]
        [System.ContextStatic()]
        private static EnvDTE.SolutionEvents _SolutionEvents;
        [System.Runtime.CompilerServices.AccessedThroughProperty("SolutionItemsEvents")]
        [System.ContextStatic()]
        private static EnvDTE.ProjectItemsEvents _SolutionItemsEvents;
        [System.Runtime.CompilerServices.AccessedThroughProperty("MiscFilesEvents")]
        [System.ContextStatic()]
        private static EnvDTE.ProjectItemsEvents _MiscFilesEvents;
        [System.Runtime.CompilerServices.AccessedThroughProperty("DebuggerEvents")]
        [System.ContextStatic()]
        private static EnvDTE.DebuggerEvents _DebuggerEvents;
        #endregion


        public static EnvDTE.DTEEvents DTEEvents {
            get {
                return _DTEEvents;
            }
            // Synchronized on a static accessor locks on the type, so all of this class's setters
            // are serialized against each other.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set {
                // This setter has no handler to detach or attach, so it only stores the value; the
                // same holds for every property except DocumentEvents.
                if (!object.ReferenceEquals(_DTEEvents, null)) {
                }
                _DTEEvents = value;
                if (!object.ReferenceEquals(_DTEEvents, null)) {
                }
            }
        }

        public static EnvDTE.DocumentEvents DocumentEvents {
            get {
                return _DocumentEvents;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set {
                // The handler is detached from the old source before replacing it, otherwise saves
                // in the old source would still run it; assigning the same object again also
                // leaves exactly one subscription.
                if (!object.ReferenceEquals(_DocumentEvents, null)) {
                    _DocumentEvents.DocumentSaved -= DocumentEvents_DocumentSaved;
                }
                _DocumentEvents = value;
                if (!object.ReferenceEquals(_DocumentEvents, null)) {
                    _DocumentEvents.DocumentSaved += DocumentEvents_DocumentSaved;
                }
            }
        }

        public static EnvDTE.WindowEvents WindowEvents {
            get {
                return _WindowEvents;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set {
                if (!object.ReferenceEquals(_WindowEvents, null)) {
                }
                _WindowEvents = value;
                if (!object.ReferenceEquals(_WindowEvents, null)) {
                }
            }
        }

        public static EnvDTE.TaskListEvents TaskListEvents {
            get {
                return _TaskListEvents;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set {
                if (!object.ReferenceEquals(_TaskListEvents, null)) {
                }
                _TaskListEvents = value;
                if (!object.ReferenceEquals(_TaskListEvents, null)) {
                }
            }
        }

        public static EnvDTE.FindEvents FindEvents {
            get {
                return _FindEvents;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set {
                if (!object.ReferenceEquals(_FindEvents, null)) {
                }
                _FindEvents = value;
                if (!object.ReferenceEquals(_FindEvents, null)) {
                }
            }
        }

        public static EnvDTE.OutputWindowEvents OutputWindowEvents {
            get {
                return _OutputWindowEvents;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set {
                if (!object.ReferenceEquals(_OutputWindowEvents, null)) {
                }
                _OutputWindowEvents = value;
                if (!object.ReferenceEquals(_OutputWindowEvents, null)) {
                }
            }
        }

        public static EnvDTE.SelectionEvents SelectionEvents {
            get {
                return _SelectionEvents;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set {
                if (!object.ReferenceEquals(_SelectionEvents, null)) {
                }
                _SelectionEvents = value;
                if (!object.ReferenceEquals(_SelectionEvents, null)) {
                }
            }
        }

        public static EnvDTE.BuildEvents BuildEvents {
            get {
                return _BuildEvents;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set {
                if (!object.ReferenceEquals(_BuildEvents, null)) {
                }
                _BuildEvents = value;
                if (!object.ReferenceEquals(_BuildEvents, null)) {
                }
            }
        }

        public static EnvDTE.SolutionEvents SolutionEvents {
            get {
                return _SolutionEvents;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set {
                if (!object.ReferenceEquals(_SolutionEvents, null)) {
                }
                _SolutionEvents = value;
                if (!object.ReferenceEquals(_SolutionEvents, null)) {
                }
            }
        }

        public static EnvDTE.ProjectItemsEvents SolutionItemsEvents {
            get {
                return _SolutionItemsEvents;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set {
                if (!object.ReferenceEquals(_SolutionItemsEvents, null)) {
                }
                _SolutionItemsEvents = value;
                if (!object.ReferenceEquals(_SolutionItemsEvents, null)) {
                }
            }
        }

        public static EnvDTE.ProjectItemsEvents MiscFilesEvents {
            get {
                return _MiscFilesEvents;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set {
                if (!object.ReferenceEquals(_MiscFilesEvents, null)) {
                }
                _MiscFilesEvents = value;
                if (!object.ReferenceEquals(_MiscFilesEvents, null)) {
                }
            }
        }

        public static EnvDTE.DebuggerEvents DebuggerEvents {
            get {
                return _DebuggerEvents;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set {
                if (!object.ReferenceEquals(_DebuggerEvents, null)) {
                }
                _DebuggerEvents = value;
                if (!object.ReferenceEquals(_DebuggerEvents, null)) {
                }
            }
        }


        #region Class EnvironmentEvents.Member Methods
        /// <summary>
        /// Set just before the handler's own Save, and cleared by the next DocumentSaved call or by
        /// a failure; it is a plain static, not per context.
        /// </summary>
        private static bool bypass_;
        /// <summary>
        /// Files whose name ends in .mk return at once, untouched and without reading bypass_, and
        /// EndsWith is case-sensitive here, so Foo.MK is processed. Example: a line holding a, a
        /// tab, b and two trailing spaces becomes a, two spaces, b with nothing after it; in an
        /// .mpd file the tab stays and only the trailing spaces go.
        /// </summary>
        private static void DocumentEvents_DocumentSaved(EnvDTE.Document document) {
            // This is the event which is called from visual studio whenever a document is saved.
            if (document.Name.EndsWith(".mk"))
                return;
            if (!bypass_) {
                try {
                    // Tabs become two spaces in the whole current document, except in .mpd files,
                    // whose tabs are left alone. FindReplace acts on the active document, so the
                    // saved document is activated first.
                    document.Activate();
                    // Only the tab rule is skipped for .mpd; the trailing-space rule below runs
                    // for every processed file, and vsFindResultsNone keeps these replacements out
                    // of the find results windows.
                    if (!document.Name.EndsWith(".mpd"))
                        _ApplicationObjects.DTE.Find.FindReplace(EnvDTE.vsFindAction.vsFindActionReplaceAll, "\\t", (int)EnvDTE.vsFindOptions.vsFindOptionsRegularExpression, "  ", EnvDTE.vsFindTarget.vsFindTargetCurrentDocument, "", "", EnvDTE.vsFindResultsLocation.vsFindResultsNone);
                    // The pattern matches one or more space-separator characters anchored at a
                    // line end, and replacing them with an empty string deletes them.
                    _ApplicationObjects.DTE.Find.FindReplace(EnvDTE.vsFindAction.vsFindActionReplaceAll, ":Zs+$", (int)EnvDTE.vsFindOptions.vsFindOptionsRegularExpression, string.Empty, EnvDTE.vsFindTarget.vsFindTargetCurrentDocument, "", "", EnvDTE.vsFindResultsLocation.vsFindResultsNone);
                    // Set before Save so the nested DocumentSaved call fired by this Save takes
                    // the else branch. If Save throws, the handler clears the flag so the next
                    // real save is cleaned.
                    bypass_ = true;
                    // The empty name is the parameter's default, so the document is saved under
                    // its current name.
                    document.Save("");
                }
                catch (System.Exception ex) {
                    Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                    // Clearing the flag covers failures both before and after it was set, so the
                    // next user save is processed normally.
                    bypass_ = false;
                    // The error is shown in an OK-only message box instead of propagating out of
                    // the event handler.
                    Microsoft.VisualBasic.Interaction.MsgBox(ex.Message, Microsoft.VisualBasic.MsgBoxStyle.OkOnly, "ACE Guideline Macros");
                    Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                }
            } else {
                // Resetting here makes the skip one-shot; without it every later save would bypass
                // the cleanup.
                bypass_ = false;
            }
        }

        #endregion
    }

    /// <summary>
    /// Holds the DTE object that Startup stores and the save handler uses for Find; ContextStatic
    /// makes it per context like the event fields.
    /// </summary>
    [Microsoft.VisualBasic.CompilerServices.StandardModule()]
    public sealed class _ApplicationObjects {
        [System.ContextStatic()]
        public static EnvDTE._DTE DTE;
    }
}
