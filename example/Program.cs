// The host's part: shows one DICtrl for a module and polls it every 500 ms.
// DIExample HOST:PORT MODULE_ID DI_CHANNELS [active] [alarm] [offline]
using System;
using System.Linq;
using System.Windows.Forms;
using LANNOTRA;
using Protocol;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // The first argument is split at the colon, so "host:502" gives host "host" and port 502.
        string[] hostPort = args[0].Split(':');
        CIO io = new CIO();
        io.host = hostPort[0];
        io.port = int.Parse(hostPort[1]);
        io.module.ID = args[1];
        io.module.diCh = int.Parse(args[2]);
        // Each of the words active, alarm and offline is matched as a whole argument anywhere
        // after the first three, so their order does not matter and only their presence counts.
        io.module.hasDIActive = args.Contains("active");
        EventCenter.Raised += (message, source) => Console.Error.WriteLine(source + ": " + message);

        DICtrl ctrl = new DICtrl(io, args.Contains("offline"));
        Form form = new Form();
        form.Text = ctrl.assemName + " " + ctrl.assemVer;
        form.AutoSize = true;
        form.Controls.Add(ctrl);

        bool alarm = args.Contains("alarm");
        Timer timer = new Timer();
        timer.Interval = 500;
        // This is the Windows Forms timer, so each tick runs on the UI thread that owns the
        // control's child controls.
        timer.Tick += delegate
        {
            // Each tick starts the three values again at zero, and the host ignores what
            // UpdateAlarmDIO writes back into them.
            short alarmMode = 0, doVal = 0, diVal = 0;
            if (alarm)
                ctrl.UpdateAlarmDIO(ref alarmMode, ref doVal, ref diVal);
            else
                ctrl.UpdateDI();
        };
        timer.Start();
        // Run blocks until the form is closed, and the timer keeps polling until then.
        Application.Run(form);
    }
}
