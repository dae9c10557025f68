using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace IXVETRA.Tests
{
    /// <summary>
    /// Answers the program's dialogs from the test, as a user would: each expected dialog, in order, is found among the
    /// open forms when it is the active one and handled.  A dialog that nothing expects is recorded and cancelled.
    /// Start runs the program from its start (Program.Main) and the script once the icon window is up.
    /// </summary>
    public sealed class Ui
    {
        /// <summary>
        /// One expected dialog: a label for logs and failures, the test that recognises the form,
        /// and what to do with it.
        /// </summary>
        sealed class Step
        {
            public string What;
            public Func<Form, bool> Match;
            public Action<Form> Act;
        }

        readonly Queue<Step> steps = new Queue<Step>();
        readonly List<string> problems = new List<string>();
        readonly Timer timer = new Timer();
        /// <summary>
        /// acted is the form last answered or cancelled, so it is not handled again while its
        /// queued action is still pending. waiting is the form that has been active with no
        /// matching step.
        /// </summary>
        Form acted, waiting;
        DateTime actedAt, waitingSince;

        public Ui()
        {
            // A Windows Forms timer ticks on the message loop, so it keeps firing inside modal
            // dialogs and inside WaitFor's DoEvents.
            timer.Interval = 100;
            timer.Tick += Tick;
            timer.Start();
        }

        public Ui On<T>(Action<T> act) where T : Form
        {
            return Add(typeof(T).Name, f => f is T, f => act((T)f));
        }

        /// <summary>A message box whose caption or text holds part; answered with the named button.</summary>
        public Ui OnMessage(string part, string button = "OK")
        {
            return Add("message '" + part + "' -> " + button,
                f => IsMessage(f) && (f.Text.Contains(part) || MessageText(f).Contains(part)),
                f => ClickText(f, button));
        }

        /// <summary>A file dialog: types the path and opens it.</summary>
        public Ui OnFile(string path)
        {
            return Add("file dialog -> " + path, f => f.GetType().FullName.Contains("CommonDialog"), f =>
            {
                foreach (Control c in f.Controls)
                    if (c is ComboBox && !(c.GetType().Name == "DirComboBox"))
                        c.Text = path;
                ClickText(f, "Open");
            });
        }

        /// <summary>True once every expected dialog has been answered.</summary>
        public bool Answered
        {
            get { return steps.Count == 0; }
        }

        public Ui Add(string what, Func<Form, bool> match, Action<Form> act)
        {
            steps.Enqueue(new Step { What = what, Match = match, Act = act });
            return this;
        }

        void Tick(object sender, EventArgs e)
        {
            Form active = null;
            // Forms are copied first. The last visible one in open order counts as active, and the
            // icon window and the progress form are never answered.
            foreach (Form f in new List<Form>(AllForms()))
                if (f.Visible && f.IsHandleCreated && !(f is Form1) && !(f is ProgressForm))
                    active = f;
            // A form just acted on gets 1.5 s to close, because its action runs later through
            // BeginInvoke.
            if (active == null || (active == acted && (DateTime.Now - actedAt).TotalSeconds < 1.5))
                return;
            // Only the head of the queue is tried, so dialogs must come in the order they were
            // added.
            if (steps.Count > 0 && steps.Peek().Match(active))
            {
                Step step = steps.Dequeue();
                Console.WriteLine("ANSWERED " + step.What);
                acted = active;
                actedAt = DateTime.Now;
                // An action's exception is recorded rather than thrown, so the timer keeps
                // running; Finish reports it.
                try { step.Act(active); }
                catch (Exception ex) { problems.Add(step.What + ": " + ex); }
                return;
            }
            // A form with no matching step must stay active for over 5 s before it counts as
            // unexpected, which gives it time to close by itself.
            if (waiting != active)
            {
                waiting = active;
                waitingSince = DateTime.Now;
            }
            else if ((DateTime.Now - waitingSince).TotalSeconds > 5)
            {
                string problem = "UNEXPECTED " + Describe(active) +
                    (steps.Count > 0 ? " while waiting for " + steps.Peek().What : "");
                Console.WriteLine(problem);
                problems.Add(problem);
                acted = active;
                actedAt = DateTime.Now;
                // Setting DialogResult closes a modal dialog, as its Cancel button would.
                active.DialogResult = DialogResult.Cancel;
            }
        }

        /// <summary>
        /// Application.OpenForms is non-generic; this yields it as Form so it can be copied into a
        /// List.
        /// </summary>
        static IEnumerable<Form> AllForms()
        {
            foreach (Form f in Application.OpenForms)
                yield return f;
        }

        /// <summary>
        /// Runs the program from its start; script runs once the icon window is shown, then this process ends with the
        /// scenario's result (the program's own Exit ends it too: a scenario that ends that way prints no result).
        /// </summary>
        public void Start(Action<Form1> script)
        {
            // Exceptions on the UI thread land here instead of ending the run, and they fail the
            // scenario in Finish.
            Application.ThreadException += (s, e) =>
            {
                Console.WriteLine("exception in the program: " + e.Exception);
                problems.Add("exception in the program: " + e.Exception);
            };
            Timer scriptTimer = new Timer();
            scriptTimer.Interval = 300;
            scriptTimer.Tick += (s, e) =>
            {
                Form1 main = null;
                foreach (Form f in new List<Form>(AllForms()))
                    if (f is Form1 && f.Visible)
                        main = (Form1)f;
                if (main == null)
                    return;
                // The timer is stopped before the script runs, so a script that pumps messages
                // does not start itself a second time.
                scriptTimer.Stop();
                Exception failure = null;
                try { script(main); }
                catch (Exception ex) { failure = ex; }
                Console.WriteLine("SCRIPT DONE");
                End(failure);
            };
            scriptTimer.Start();
            // Main is invoked with no arguments and blocks in its message loop. End exits the
            // process from inside that loop, so the next line runs only if Main returned first.
            typeof(Form1).Assembly.EntryPoint.Invoke(null, new object[0]);
            End(new Exception("the program ended before the script ran"));
        }

        void End(Exception failure)
        {
            try
            {
                if (failure != null)
                    throw new Exception("script failed", failure);
                Finish();
                Console.WriteLine("SCENARIO PASSED");
                // Output is flushed before Environment.Exit so the result line is not lost; the
                // exit code carries the scenario's result.
                Console.Out.Flush();
                Environment.Exit(0);
            }
            catch (Exception e)
            {
                Console.WriteLine("SCENARIO FAILED: " + e);
                Console.Out.Flush();
                Environment.Exit(1);
            }
        }

        /// <summary>Stops answering; fails when a dialog was unexpected or an expected one never came.</summary>
        public void Finish()
        {
            timer.Stop();
            List<string> missing = new List<string>();
            foreach (Step s in steps)
                missing.Add(s.What);
            // Unexpected dialogs and failed actions are reported before dialogs that never came.
            Assert.True(problems.Count == 0, string.Join("\n", problems.ToArray()));
            Assert.True(missing.Count == 0, "dialogs that never came: " + string.Join(", ", missing.ToArray()));
        }

        /// <summary>Lets the program's message loop run until the condition holds (or fails after the timeout).</summary>
        public static void WaitFor(Func<bool> condition, string what, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // WaitFor is called from inside a timer tick, so it pumps the loop itself, and the
            // dialog timer keeps answering meanwhile. A condition that is already true never
            // fails, even after the timeout.
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        // ---- controls, found by Name as a user finds them by label

        public static T Find<T>(Control form, string name) where T : Control
        {
            // Nested controls are searched too. A missing or duplicate name fails the test, and a
            // wrong T throws on the cast.
            Control[] found = form.Controls.Find(name, true);
            Assert.True(found.Length == 1, form.GetType().Name + " has no single control " + name);
            return (T)found[0];
        }

        public static void Set(Control form, string name, string text)
        {
            Find<Control>(form, name).Text = text;
        }

        public static void Check(Control form, string name, bool value)
        {
            Control c = Find<Control>(form, name);
            // Anything that is not a CheckBox must be a RadioButton, or the cast throws.
            if (c is CheckBox)
                ((CheckBox)c).Checked = value;
            else
                ((RadioButton)c).Checked = value;
        }

        /// <summary>Clicks a button after this tick, from the message loop, as a user's click comes.</summary>
        public static void Click(Control form, string name)
        {
            Button b = Find<Button>(form, name);
            // The click runs after this call returns, so a modal dialog it opens does not block
            // the caller.
            form.BeginInvoke(new MethodInvoker(b.PerformClick));
        }

        /// <summary>Runs what a user does in a dialog after this tick, from the message loop.</summary>
        public static void Later(Control form, Action act)
        {
            form.BeginInvoke(new MethodInvoker(act));
        }

        static void ClickText(Form form, string text)
        {
            // Only the form's direct controls are searched. & is dropped so mnemonic labels match,
            // e.g. "&Open" matches "Open".
            foreach (Control c in form.Controls)
                if (c is Button && c.Text.Replace("&", "") == text)
                {
                    form.BeginInvoke(new MethodInvoker(((Button)c).PerformClick));
                    return;
                }
            Assert.Fail(Describe(form) + " has no button " + text);
        }

        static bool IsMessage(Form f)
        {
            return f.GetType().Name == "MessageBoxForm";
        }

        public static string MessageText(Form f)
        {
            // Reads the message box's private text field by name; gives "" when the field is
            // absent or null.
            FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            return text == null ? "" : (string)text.GetValue(f) ?? "";
        }

        static string Describe(Form f)
        {
            return f.GetType().Name + " '" + f.Text + "'" + (IsMessage(f) ? " \"" + MessageText(f) + "\"" : "");
        }

        // ---- the program's private members, reached by reflection

        public static object Get(object o, string field)
        {
            // A missing field throws NullReferenceException, and private fields of base types are
            // not found.
            return o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        }

        public static object Call(object o, string method, params object[] args)
        {
            // A missing method throws NullReferenceException, and an overloaded name throws
            // AmbiguousMatchException.
            return o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o, args);
        }

        /// <summary>
        /// PerformClick runs the handler now, so every dialog it opens must be answered by the
        /// queued steps before this returns.
        /// </summary>
        public static void Menu(Form1 main, string item)
        {
            ((ToolStripItem)Get(main, item)).PerformClick();
        }
    }
}
