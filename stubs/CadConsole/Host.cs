// Console stand-in for the CAD host program's command line: loads plug-ins, registers their commands and LISP functions, runs input lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadConsole
{
    /// <summary>The host's dispatching: plug-in loading, the command and LISP function tables, one input line at a time.</summary>
    public class Host
    {
        public static readonly string[] PluginFiles = { "ArcGISForAutoCADA.dll", "AFANet.dll", "IndoorsForAutoCAD.dll" };
        private readonly Dictionary<string, (MethodInfo method, string name)> commands = new Dictionary<string, (MethodInfo, string)>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, MethodInfo> lispFunctions = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<(Document, Type), object> instances = new Dictionary<(Document, Type), object>();
        private readonly Stack<Queue<string>> answers = new Stack<Queue<string>>();
        private readonly Queue<(Document doc, string[] parts)> typed = new Queue<(Document, string[])>();
        private int asked, cancels;

        /// <summary>Where prompts read their answers once the answers given with a command are used up (the script or standard input); null cancels.</summary>
        public Func<string> Input { get; set; }
        /// <summary>Whether answers read from <see cref="Input"/> are printed after their prompt (for scripts and redirected input).</summary>
        public bool Echo { get; set; }

        public Host()
        {
            Editor.AnswerSource = Answer;
            CoreApp.LispInvoker = rb => { var a = rb.AsArray(); var r = Invoke((string)a[0].Value, a.Length > 1 ? new ResultBuffer(a.Skip(1).ToArray()) : null); return r.Length == 0 ? null : new ResultBuffer(r); };
            CoreApp.CommandRunner = (doc, parts) => RunCommand(doc, parts[0], parts.Skip(1));
            CoreApp.TypedInput = (doc, parts) => { typed.Enqueue((doc, parts)); if (answers.Count == 0) RunTyped(); };
            Register(new[] { typeof(HostCommands) });
        }

        /// <summary>A new drawing, made the active document (the document manager raises its events).</summary>
        public Document NewDrawing()
        {
            try { CoreApp.DocumentManager.Add(null); }
            catch (System.Exception e) { Console.WriteLine("A document event handler failed: " + Describe(e)); }
            return CoreApp.DocumentManager.MdiActiveDocument;
        }

        /// <summary>Loads the plug-in files that are found in the folder; a missing file is reported and skipped.</summary>
        public void LoadPlugins(string folder, bool initialize = true)
        {
            foreach (var file in PluginFiles)
            {
                var path = Path.GetFullPath(Path.Combine(folder, file));
                if (File.Exists(path)) Load(path, initialize);
                else Console.WriteLine("Plug-in not found: " + path);
            }
        }

        /// <summary>Loads an assembly as the host does: calls Initialize of its IExtensionApplication class, then registers its commands and LISP functions.</summary>
        public Assembly Load(string path, bool initialize = true)
        {
            var asm = Assembly.LoadFrom(path);
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            Console.WriteLine("Loaded " + asm.GetName().Name);
            var appType = types.FirstOrDefault(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface);
            if (initialize && appType != null)
            {
                try { ((IExtensionApplication)Activator.CreateInstance(appType, true)).Initialize(); Console.WriteLine(appType.FullName + " initialized"); }
                catch (System.Exception e) { Console.WriteLine(appType.FullName + ".Initialize failed: " + Describe(e)); }
            }
            Register(types);
            return asm;
        }

        /// <summary>Adds the [CommandMethod] (under the global name and group.name) and [LispFunction] methods of the types.</summary>
        public void Register(IEnumerable<Type> types)
        {
            foreach (var t in types)
            {
                try
                {
                    foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        foreach (var c in m.GetCustomAttributes<CommandMethodAttribute>())
                        {
                            commands[c.GlobalName] = (m, c.GlobalName.ToUpperInvariant());
                            if (!string.IsNullOrEmpty(c.GroupName)) commands[c.GroupName + "." + c.GlobalName] = commands[c.GlobalName];
                        }
                        foreach (var l in m.GetCustomAttributes<LispFunctionAttribute>()) lispFunctions[l.GlobalName] = m;
                    }
                }
                catch (System.Exception e) { Console.WriteLine("Cannot read the commands of " + t.FullName + ": " + e.Message); }
            }
        }

        /// <summary>Runs one input line: a command name (its prompts answered by the answers given, then by <see cref="Input"/>) or a LISP call "(name arg ...)" whose result is printed. False after QUIT.</summary>
        public bool Execute(string line, params string[] answers)
        {
            line = line.Trim();
            if (line.Equals("QUIT", StringComparison.OrdinalIgnoreCase)) return false;
            if (line.StartsWith("(")) Console.WriteLine(Lisp(line));
            else if (line.Length > 0) RunCommand(CoreApp.DocumentManager.MdiActiveDocument, line, answers);
            CoreApp.DocumentManager.MdiActiveDocument?.Editor.RaiseEnteringQuiescentState();
            return true;
        }

        /// <summary>Calls the LISP function of the expression "(name arg ...)" and gives its result in LISP form.</summary>
        public string Lisp(string expression)
        {
            try
            {
                var values = LispText.Parse(expression, CoreApp.DocumentManager.MdiActiveDocument.Editor);
                return LispText.Format(Invoke((string)values[0].Value, values.Length > 1 ? new ResultBuffer(values.Skip(1).ToArray()) : null));
            }
            catch (System.Exception e) { return "; error: " + Inner(e).Message; }
        }

        /// <summary>Calls a LISP function (arguments null when there are none, as the host passes them) and gives its result as typed values.</summary>
        public TypedValue[] Invoke(string name, ResultBuffer args)
        {
            if (!lispFunctions.TryGetValue(name, out var m)) throw new InvalidOperationException("no function definition: " + name.ToUpperInvariant());
            return LispText.ToValues(Call(m, CoreApp.DocumentManager.MdiActiveDocument, new object[] { args }));
        }

        /// <summary>Runs a command; a cancelled prompt cancels it. True when it ran to its end, neither failing nor cancelled.</summary>
        private bool RunCommand(Document doc, string name, IEnumerable<string> given)
        {
            name = name.Trim().TrimStart('\'', '_', '.');
            if (name.Length == 0) return false;
            if (name.Equals("MULTIPLE", StringComparison.OrdinalIgnoreCase)) return Multiple(doc, given);
            if (!commands.TryGetValue(name, out var cmd))
            {
                Console.WriteLine("Unknown command \"" + name.ToUpperInvariant() + "\".");
                return false;
            }
            answers.Push(new Queue<string>(given ?? new string[0]));
            doc.RaiseCommandEvent(nameof(Document.CommandWillStart), cmd.name);
            int cancelled = cancels;
            Queue<string> left;
            try
            {
                using (doc.LockDocument()) Call(cmd.method, doc, new object[0]);
                doc.RaiseCommandEvent(cancels == cancelled ? nameof(Document.CommandEnded) : nameof(Document.CommandCancelled), cmd.name);
            }
            catch (System.Exception e)
            {
                Console.WriteLine("\n; error in " + cmd.name + ": " + Describe(e));
                doc.RaiseCommandEvent(nameof(Document.CommandFailed), cmd.name);
                cancelled = -1;
            }
            finally { left = answers.Pop(); }
            if (answers.Count == 0) RunTyped(left);
            return cancels == cancelled;
        }

        /// <summary>The MULTIPLE modifier: runs the command named next again and again until a run is cancelled or fails (or asks for nothing); it ends as cancelled.</summary>
        private bool Multiple(Document doc, IEnumerable<string> given)
        {
            answers.Push(new Queue<string>(given ?? new string[0]));
            try
            {
                var name = Answer("Enter command name to repeat:")?.Trim();
                for (int before = -1; !string.IsNullOrEmpty(name) && before != asked; ) { before = asked; if (!RunCommand(doc, name, null)) break; }
            }
            finally { answers.Pop(); }
            if (answers.Count == 0) RunTyped();
            return false;
        }

        /// <summary>Text typed by SendStringToExecute runs once the command line is free; what is left of the answers given with the line that typed it answers it first.</summary>
        private void RunTyped(Queue<string> left = null)
        {
            if (typed.Count == 0) return;
            answers.Push(left ?? new Queue<string>());
            try { while (typed.Count > 0) { var (doc, parts) = typed.Dequeue(); RunCommand(doc, parts[0], parts.Skip(1)); } }
            finally { answers.Pop(); }
        }

        /// <summary>Calls a static method directly, an instance method on the one instance of its class for the document; waits for a returned task,
        /// and for the rest of an async void method, which the host's own thread runs before it reads the next input.</summary>
        private object Call(MethodInfo m, Document doc, object[] args)
        {
            object target = null;
            if (!m.IsStatic && !instances.TryGetValue((doc, m.DeclaringType), out target))
                instances[(doc, m.DeclaringType)] = target = Activator.CreateInstance(m.DeclaringType, true);
            var previous = SynchronizationContext.Current;
            var pending = new PendingWork();
            SynchronizationContext.SetSynchronizationContext(pending);
            object r;
            try { r = m.Invoke(target, args); }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
            pending.Wait();
            if (r is Task t) { t.GetAwaiter().GetResult(); return null; }
            return r;
        }

        /// <summary>Counts the async void methods started on it and the continuations posted to it (run on the thread pool) until all are done;
        /// an exception that an async void method throws is given back by <see cref="Wait"/>.</summary>
        private sealed class PendingWork : SynchronizationContext
        {
            private int count;
            private System.Exception error;

            public override void OperationStarted() => Change(1);
            public override void OperationCompleted() => Change(-1);
            public override SynchronizationContext CreateCopy() => this;

            public override void Post(SendOrPostCallback d, object state)
            {
                Change(1);
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { d(state); }
                    catch (System.Exception e) { lock (this) error ??= e; }
                    finally { Change(-1); }
                });
            }

            private void Change(int by) { lock (this) { count += by; Monitor.PulseAll(this); } }

            public void Wait()
            {
                lock (this) while (count > 0) Monitor.Wait(this);
                if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(error);
            }
        }

        private string Answer(string prompt)
        {
            Console.Write(prompt.Trim() + " ");
            var own = answers.FirstOrDefault(q => q.Count > 0);
            var a = own != null ? own.Dequeue() : Input?.Invoke();
            if (a?.Trim() == "^C") a = null; // a cancel typed as in the host's menu macros
            if (own != null || Echo || a == null) Console.WriteLine(a ?? "*Cancel*");
            asked++;
            if (a == null) cancels++;
            return a;
        }

        private static System.Exception Inner(System.Exception e) => e is TargetInvocationException && e.InnerException != null ? Inner(e.InnerException) : e;
        private static string Describe(System.Exception e) { e = Inner(e); return e.Message + " (" + e.GetType().Name + " in " + e.TargetSite?.DeclaringType?.FullName + "." + e.TargetSite?.Name + ")"; }
    }
}
