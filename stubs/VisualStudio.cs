// Plain stand-in for Visual Studio, the host program that loads the macro project. It is not a
// rebuild: it serves the site, the DTE, its event sources and documents opened from files, and
// only the members that the macro code calls work; any other EnvDTE member throws.
namespace VisualStudio {
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Answers the called members of an EnvDTE interface by method name and throws
    /// NotImplementedException for the rest.
    /// </summary>
    public class StandIn : System.Runtime.Remoting.Proxies.RealProxy {
        private readonly Dictionary<string, Func<object[], object>> members;

        public StandIn(Type type, Dictionary<string, Func<object[], object>> members) : base(type) {
            this.members = members;
        }

        public override System.Runtime.Remoting.Messaging.IMessage Invoke(System.Runtime.Remoting.Messaging.IMessage msg) {
            var call = (System.Runtime.Remoting.Messaging.IMethodCallMessage)msg;
            Func<object[], object> member;
            if (!members.TryGetValue(call.MethodName, out member)) {
                return new System.Runtime.Remoting.Messaging.ReturnMessage(new NotImplementedException(call.MethodName), call);
            }
            return new System.Runtime.Remoting.Messaging.ReturnMessage(member(call.Args), null, 0, call.LogicalCallContext, call);
        }
    }

    /// <summary>
    /// The site that the macros engine hands to _Startup.
    /// </summary>
    public class Host : Microsoft.Vsa.IVsaSite {
        private class Document {
            public string Path;
            public string Text;
            public EnvDTE.Document Proxy;
        }

        private static readonly System.Text.Encoding Encoding = new System.Text.UTF8Encoding(false);
        private readonly Dictionary<string, object> eventSources = new Dictionary<string, object>();
        private readonly List<EnvDTE._dispDocumentEvents_DocumentSavedEventHandler> documentSaved = new List<EnvDTE._dispDocumentEvents_DocumentSavedEventHandler>();
        private readonly EnvDTE._DTE dte;
        private Document active;

        public Host() {
            var none = new Dictionary<string, Func<object[], object>>();
            var sources = new Dictionary<string, Type> {
                { "DTEEvents", typeof(EnvDTE.DTEEvents) }, { "WindowEvents", typeof(EnvDTE.WindowEvents) },
                { "TaskListEvents", typeof(EnvDTE.TaskListEvents) }, { "FindEvents", typeof(EnvDTE.FindEvents) },
                { "OutputWindowEvents", typeof(EnvDTE.OutputWindowEvents) }, { "SelectionEvents", typeof(EnvDTE.SelectionEvents) },
                { "BuildEvents", typeof(EnvDTE.BuildEvents) }, { "SolutionEvents", typeof(EnvDTE.SolutionEvents) },
                { "SolutionItemsEvents", typeof(EnvDTE.ProjectItemsEvents) }, { "MiscFilesEvents", typeof(EnvDTE.ProjectItemsEvents) },
                { "DebuggerEvents", typeof(EnvDTE.DebuggerEvents) },
            };
            foreach (var source in sources) {
                eventSources[source.Key] = new StandIn(source.Value, none).GetTransparentProxy();
            }
            eventSources["DocumentEvents"] = new StandIn(typeof(EnvDTE.DocumentEvents), new Dictionary<string, Func<object[], object>> {
                { "add_DocumentSaved", args => { documentSaved.Add((EnvDTE._dispDocumentEvents_DocumentSavedEventHandler)args[0]); return null; } },
                { "remove_DocumentSaved", args => { documentSaved.Remove((EnvDTE._dispDocumentEvents_DocumentSavedEventHandler)args[0]); return null; } },
            }).GetTransparentProxy();
            object find = new StandIn(typeof(EnvDTE.Find), new Dictionary<string, Func<object[], object>> {
                { "FindReplace", args => FindReplace((string)args[1], (string)args[3]) },
            }).GetTransparentProxy();
            dte = (EnvDTE._DTE)new StandIn(typeof(EnvDTE._DTE), new Dictionary<string, Func<object[], object>> {
                { "get_Find", args => find },
            }).GetTransparentProxy();
        }

        public object GetEventSourceInstance(string itemName, string eventSourceName) {
            object source;
            if (itemName == "EnvironmentEvents" && eventSources.TryGetValue(eventSourceName, out source)) {
                return source;
            }
            return null;
        }

        public object GetGlobalInstance(string name) {
            return name == "DTE" ? dte : null;
        }

        /// <summary>
        /// Opens a file as the active document; Activate makes it the active one again, and Save
        /// writes the text back, then raises DocumentSaved, as any save does.
        /// </summary>
        public EnvDTE.Document Open(string path) {
            var document = new Document { Path = path, Text = Encoding.GetString(System.IO.File.ReadAllBytes(path)) };
            document.Proxy = (EnvDTE.Document)new StandIn(typeof(EnvDTE.Document), new Dictionary<string, Func<object[], object>> {
                { "get_Name", args => System.IO.Path.GetFileName(path) },
                { "Save", args => Save(document) },
                { "Activate", args => { active = document; return null; } },
            }).GetTransparentProxy();
            active = document;
            return document.Proxy;
        }

        private object Save(Document document) {
            System.IO.File.WriteAllBytes(document.Path, Encoding.GetBytes(document.Text));
            foreach (var handler in documentSaved) {
                handler(document.Proxy);
            }
            return EnvDTE.vsSaveStatus.vsSaveSucceeded;
        }

        /// <summary>
        /// Replaces every match in the active document. The pattern is in the old dialect, of
        /// which the callers use ":Zs" (one space separator) and "$" (the end of a line).
        /// </summary>
        private object FindReplace(string pattern, string replacement) {
            var regex = new System.Text.RegularExpressions.Regex(pattern.Replace(":Zs", "\\p{Zs}").Replace("$", "(?=\\r?\\n|\\z)"));
            if (!regex.IsMatch(active.Text)) {
                return EnvDTE.vsFindResult.vsFindResultNotFound;
            }
            active.Text = regex.Replace(active.Text, replacement);
            return EnvDTE.vsFindResult.vsFindResultReplaced;
        }
    }
}
