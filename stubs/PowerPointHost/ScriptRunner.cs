// Stand-in host (plays PowerPoint): runs the `--click` list after start-up, closes modal dialogs they open, then exits if asked.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace PowerPointHost
{
    public sealed class ScriptRunner
    {
        readonly Form _main;
        readonly RibbonHost _ribbon;
        readonly Queue<string> _clicks;
        readonly bool _exitAfter;
        readonly Timer _timer = new Timer { Interval = 1500 };
        bool _running;

        public ScriptRunner(Form main, RibbonHost ribbon, Queue<string> clicks, bool exitAfter)
        {
            _main = main;
            _ribbon = ribbon;
            _clicks = clicks;
            _exitAfter = exitAfter;
            _timer.Tick += (s, e) => Tick();
        }

        public void Start()
        {
            if (_clicks.Count > 0 || _exitAfter) _timer.Start();
        }

        void Tick()
        {
            var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f != _main && f.Modal);
            if (dialog != null)
            {
                HostLog.Write("closing dialog \"" + dialog.Text + "\" (" + dialog.GetType().FullName + ")");
                // Every modal dialog is closed on the next tick here, while in PowerPoint a dialog
                // that an add-in opens stays up until the user closes it.
                dialog.Close();
                return;
            }
            if (_running) return;
            if (_clicks.Count > 0)
            {
                var name = _clicks.Dequeue();
                _running = true;
                // Posted, not run in the tick: a timer does not tick again while its own handler waits on a dialog.
                _main.BeginInvoke((Action)(() =>
                {
                    HostLog.Write("--click " + name);
                    try
                    {
                        if (_ribbon == null) HostLog.Error("--click " + name, new InvalidOperationException("The add-in's ribbon is not loaded."));
                        else if (!_ribbon.Click(name)) HostLog.Error("--click " + name, new MissingMethodException("No ribbon control or callback named " + name + "."));
                    }
                    finally { _running = false; }
                }));
                return;
            }
            _timer.Stop();
            if (_exitAfter) _main.Close();
        }
    }
}
