using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ExcelMoaddiyan.Tests
{
    /// <summary>
    /// Drives the program's own forms: runs them on an STA thread with a message loop, reaches
    /// their controls and handlers, and answers the message boxes they show.
    /// </summary>
    static class Ui
    {
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        // Mono marshals every await's continuation to the first thread that ran a form, so one
        // STA thread runs all of them, one after the other.
        static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();
        static readonly Thread Worker = StartWorker();

        static Thread StartWorker()
        {
            var thread = new Thread(() =>
            {
                foreach (var action in Work.GetConsumingEnumerable())
                    action();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        }

        /// <summary>
        /// Runs a form's message loop (or the program's start) on the forms' thread.
        /// </summary>
        public static Task Start(Action run)
        {
            var done = new TaskCompletionSource<bool>();
            Work.Add(() =>
            {
                try
                {
                    run();
                    done.SetResult(true);
                }
                catch (Exception exp)
                {
                    done.SetException(exp);
                }
            });
            return done.Task;
        }

        public static T WaitFor<T>(Func<T> find, string what, int seconds = 60) where T : class
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                T found = null;
                try
                {
                    found = find();
                }
                catch (InvalidOperationException)
                {
                }
                if (found != null)
                    return found;
                Thread.Sleep(100);
            }
            throw new TimeoutException("Waited in vain for " + what);
        }

        public static T WaitForForm<T>() where T : Form =>
            WaitFor(() => Application.OpenForms.Cast<Form>().OfType<T>().FirstOrDefault(f => f.IsHandleCreated && !f.IsDisposed && f.Visible), typeof(T).Name);

        public static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, Members).GetValue(owner);

        public static TResult Invoke<TResult>(Control control, Func<TResult> action) => (TResult)control.Invoke(action);

        /// <summary>
        /// Starts one of the form's own methods on its thread, as a click or the program would,
        /// without waiting for it: it may stop in a message box.
        /// </summary>
        public static Task Begin(Form form, string method, params object[] arguments)
        {
            var started = new TaskCompletionSource<Task>();
            form.BeginInvoke(new Action(() =>
            {
                try
                {
                    started.SetResult(form.GetType().GetMethod(method, Members).Invoke(form, arguments) as Task ?? Task.FromResult(0));
                }
                catch (TargetInvocationException exp)
                {
                    started.SetException(exp.InnerException);
                }
            }));
            return started.Task.Unwrap();
        }

        public static Form OpenMessageBox()
        {
            try
            {
                return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.IsHandleCreated && f.Visible);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Waits for the next message box, answers it and returns its text and caption.
        /// </summary>
        public static string Answer(DialogResult answer = DialogResult.OK)
        {
            var box = WaitFor(OpenMessageBox, "a message box");
            var text = Field<string>(box, "msgbox_text") + Environment.NewLine + box.Text;
            box.Invoke(new Action(() => box.DialogResult = answer));
            WaitFor(() => box.Visible ? null : box, "the message box to close");
            return text;
        }

        /// <summary>
        /// Waits for a handler's task, answering every message box it shows on the way.
        /// </summary>
        public static string[] Await(Task task, int seconds = 120)
        {
            var answered = new List<string>();
            var clock = Stopwatch.StartNew();
            while (!task.IsCompleted || OpenMessageBox() != null)
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "the handler did not finish");
                if (OpenMessageBox() != null)
                    answered.Add(Answer());
                Thread.Sleep(100);
            }
            task.GetAwaiter().GetResult();
            return answered.ToArray();
        }
    }
}
