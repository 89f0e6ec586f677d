/*
 * xUnit tests drive DICtrl through its public members and its child controls, looked up by name,
 * against an IOModule server started in the same process on a free loopback port. Panel builds the
 * CIO the way the example host does, NoModule yields a port with nothing listening, and Lit reads
 * a channel lamp by its color. The tests expect layout to follow the channel count, the hex text
 * and lamps to follow the module's inputs and reverse flag, offline panels to skip the network,
 * and error codes and messages to reach the host.
 */
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using IOModule;
using LANNOTRA;
using Protocol;
using Xunit;

// DICtrl as the host uses it, against the stand-in module on a free port
public class DICtrlTests
{
    static DICtrl Panel(int port, string id, int diCh, bool active = false, bool offline = false)
    {
        CIO io = new CIO();
        io.port = port;
        io.module.ID = id;
        io.module.diCh = diCh;
        io.module.hasDIActive = active;
        return new DICtrl(io, offline);
    }

    /// <summary>
    /// The listener is stopped at once, so a later connect to this port is refused and Exchange
    /// returns -1 quickly.
    /// </summary>
    static int NoModule()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// The tests count a lamp as on only when its BackColor is Color.Lime.
    /// </summary>
    static bool Lit(DICtrl ctrl, int ch)
    {
        return ctrl.Controls["DI_" + ch].BackColor == Color.Lime;
    }

    [Fact]
    public void LayoutFollowsChannelCount()
    {
        // A one-channel module is expected to get the "PIR Status" label, no DI_1 lamp and a
        // hidden hex label.
        DICtrl pir = Panel(NoModule(), "PIR-100", 1);
        Assert.Equal("PIR Status", pir.Controls["lbReadDI"].Text);
        Assert.Null(pir.Controls["DI_1"]);
        Assert.False(pir.Controls["lbDIHex"].Visible);

        // Eight channels are expected on one row. With 16, DI_8 starts a second row and the hex
        // label sits below DI_15.
        DICtrl eight = Panel(NoModule(), "ET7051", 8);
        Assert.Equal(eight.Controls["DI_0"].Top, eight.Controls["DI_7"].Top);

        DICtrl sixteen = Panel(NoModule(), "ET7052", 16);
        Assert.True(sixteen.Controls["DI_8"].Top > sixteen.Controls["DI_7"].Top);
        Assert.True(sixteen.Controls["lbDIHex"].Top > sixteen.Controls["DI_15"].Top);
        Assert.Equal("DI", sixteen.assemName);
        Assert.Equal("0.0.1.0", sixteen.assemVer);
    }

    [Fact]
    public void UpdateDIShowsTheInputs()
    {
        // Port 0 makes Module take any free port, which it reports in module.port.
        Module module = new Module(0, 8);
        DICtrl ctrl = Panel(module.port, "ET7051", 8);
        module.di = 0xA5;
        // 0xA5 is 10100101, so channels 0, 2, 5 and 7 are lit and channel 1 is not. 0x5A is its
        // inverse.
        Assert.Equal(0, ctrl.UpdateDI());
        Assert.Equal("A5h", ctrl.Controls["lbDIHex"].Text);
        Assert.True(Lit(ctrl, 0) && !Lit(ctrl, 1) && Lit(ctrl, 7));
        module.di = 0x5A;
        ctrl.UpdateDI();
        Assert.Equal("5Ah", ctrl.Controls["lbDIHex"].Text);
        Assert.True(!Lit(ctrl, 0) && Lit(ctrl, 1) && !Lit(ctrl, 7));
    }

    /// <summary>
    /// The hex width is expected to follow the channel count: four digits for 16, eight for 32. The
    /// last lamp checks the top bit, which is set in both 0x8421 and 0x89ABCDEF.
    /// </summary>
    [Theory]
    [InlineData(16, 0x8421u, "8421h")]
    [InlineData(32, 0x89ABCDEFu, "89ABCDEFh")]
    public void UpdateDIHexDigitsFollowChannelCount(int diCh, uint di, string hex)
    {
        Module module = new Module(0, diCh);
        DICtrl ctrl = Panel(module.port, "ET7052", diCh);
        module.di = di;
        Assert.Equal(0, ctrl.UpdateDI());
        Assert.Equal(hex, ctrl.Controls["lbDIHex"].Text);
        Assert.True(Lit(ctrl, diCh - 1));
    }

    [Fact]
    public void ReverseFlagFollowsAndSetsTheModule()
    {
        Module module = new Module(0, 8);
        module.di = 0x0F;
        // With the flag at 1, the stub reports 0x0F ^ 0xFF = 0xF0. For this ID the box is expected
        // to start checked and end in "(INIT*)".
        module.reverse = 1;
        DICtrl ctrl = Panel(module.port, "ET7051", 8, active: true);
        CheckBox box = (CheckBox)ctrl.Controls["ckDIReverse"];
        Assert.True(box.Checked);
        Assert.EndsWith("(INIT*)", box.Text);
        ctrl.UpdateDI();
        Assert.Equal("F0h", ctrl.Controls["lbDIHex"].Text);

        // Setting CheckState is expected to write 0 to the module's register before this line
        // returns.
        box.CheckState = CheckState.Unchecked;   // as a click does
        Assert.Equal(0, module.reverse);
        ctrl.UpdateDI();
        Assert.Equal("0Fh", ctrl.Controls["lbDIHex"].Text);

        // The IDs "ZT-2053" and "2055" are expected to show no INIT mark.
        Assert.DoesNotContain("INIT", Panel(module.port, "ZT-2053", 8, active: true).Controls["ckDIReverse"].Text);
        Assert.DoesNotContain("INIT", Panel(module.port, "2055", 8, active: true).Controls["ckDIReverse"].Text);
    }

    [Fact]
    public void UpdateAlarmDIOReadsAlarmDOAndDI()
    {
        // The stub's registers 1 to 3 hold the alarm mode, DO and DI, here 1, 3 and 0x81.
        Module module = new Module(0, 8);
        module.alarmMode = 1;
        module.doVal = 3;
        module.di = 0x81;
        DICtrl ctrl = Panel(module.port, "ET7018", 8);
        short alarmMode = 0, doVal = 0, diVal = 0;
        Assert.Equal(0, ctrl.UpdateAlarmDIO(ref alarmMode, ref doVal, ref diVal));
        Assert.Equal(new short[] { 1, 3, 0x81 }, new[] { alarmMode, doVal, diVal });
        Assert.Equal("81h", ctrl.Controls["lbDIHex"].Text);
        Assert.True(Lit(ctrl, 0) && !Lit(ctrl, 1) && Lit(ctrl, 7));
    }

    [Fact]
    public void OfflineDoesNotTalkToTheModule()
    {
        // An offline panel is expected to return 0 and leave the hex label at "0", though nothing
        // listens on the port.
        DICtrl ctrl = Panel(NoModule(), "ET7051", 8, offline: true);
        short alarmMode = 0, doVal = 0, diVal = 0;
        Assert.Equal(0, ctrl.UpdateDI());
        Assert.Equal(0, ctrl.UpdateAlarmDIO(ref alarmMode, ref doVal, ref diVal));
        Assert.Equal("0", ctrl.Controls["lbDIHex"].Text);
    }

    [Fact]
    public void ErrorsReachTheHost()
    {
        // With no listener the result is -1. Asking an 8-channel stub for 16 channels (0 + 16 > 8)
        // gives its exception code 2.
        Assert.Equal(-1, Panel(NoModule(), "ET7051", 8).UpdateDI());
        Assert.Equal(2, Panel(new Module(0, 8).port, "ET7052", 16).UpdateDI());

        string raised = null;
        System.Action<string, string> handler = (message, source) => raised = source;
        EventCenter.Raised += handler;
        // With zero channels, construction is expected to raise a message whose source is "InitDI
        // failed " with its trailing space.
        Panel(NoModule(), "ET7051", 0);
        EventCenter.Raised -= handler;
        Assert.Equal("InitDI failed ", raised);
    }
}
