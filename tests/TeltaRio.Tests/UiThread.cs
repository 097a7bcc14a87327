using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

// A UI thread as the program's host has one: a form whose handle marshals work onto it, and the
// errors that the program's handler (Application.ThreadException) would log. Mono's X11 driver
// can miss the wake-up of one of several UI threads; a ticking timer makes this one look at its
// queue again.
sealed class UiThread : IDisposable
{
    internal Form Form;
    internal readonly List<Exception> Errors = new List<Exception>();
    readonly Thread th;

    internal UiThread()
    {
        var ready = new ManualResetEventSlim();
        th = new Thread(() =>
        {
            Application.ThreadException += (s, e) => { lock (Errors) Errors.Add(e.Exception); };
            Form = new Form(); _ = Form.Handle;
            var tick = new System.Windows.Forms.Timer { Interval = 50, Enabled = true };
            ready.Set(); Application.Run(); tick.Dispose();
        }) { IsBackground = true };
        th.SetApartmentState(ApartmentState.STA);
        th.Start();
        ready.Wait();
    }

    internal T Run<T>(Func<T> f) => (T)Form.Invoke(f);

    public void Dispose()
    {
        Form.BeginInvoke((Action)Application.ExitThread);
        th.Join(5000);
    }
}
