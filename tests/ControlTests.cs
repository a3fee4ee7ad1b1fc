/*
 * Checks two WinForms controls on a shown form. PowerLEDTests compares the picture's Image, by
 * reference, with CPowerLED's private images during activation and sequence mode. TreeViewTests
 * uses DeviceTestBase's Plug, WaitForAdded and m_DeviceManager to check that
 * CTreeViewFrameworkDevices adds nodes for devices and removes them when the devices go.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using VELRORA.DEVICE_FRAMEWORK;
using Xunit;

public class PowerLEDTests
{
    /// <summary>
    /// Runs the form's message loop until the condition holds; false after p_TimeoutMs.
    /// </summary>
    internal static bool PumpUntil(Func<bool> p_Condition, int p_TimeoutMs)
    {
        // The condition is checked before the clock, so a condition that already holds returns
        // true even with a timeout of 0. DoEvents runs queued window messages on this thread, and
        // the sleep keeps the loop from spinning.
        Stopwatch l_Watch = Stopwatch.StartNew();
        while (!p_Condition())
        {
            if (l_Watch.ElapsedMilliseconds > p_TimeoutMs)
            {
                return false;
            }
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return true;
    }

    [Fact]
    public void LedShowsItsColorAndSwitchesInSequence()
    {
        using (Form l_Form = new Form())
        {
            CPowerLED l_Led = new CPowerLED();
            l_Form.Controls.Add(l_Led);
            l_Form.Show();
            PictureBox l_Picture = (PictureBox)l_Led.Controls[0];
            // The images are read by field name and indexed by POWER_LED_COLOR, so renaming that
            // field breaks this line.
            Image[] l_Images = (Image[])typeof(CPowerLED).GetField("m_LEDColorImages", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(l_Led);
            Assert.All(l_Images, p_Image => Assert.IsType<Bitmap>(p_Image));
            Image l_Red = l_Images[(int)POWER_LED_COLOR.RED], l_Blue = l_Images[(int)POWER_LED_COLOR.BLUE];

            l_Led.SetLedColor(POWER_LED._1, POWER_LED_COLOR.RED);
            l_Led.SetLedColor(POWER_LED._2, POWER_LED_COLOR.BLUE);
            l_Led.ActivateLED(POWER_LED._2);
            Assert.Same(l_Blue, l_Picture.Image);
            l_Led.ActivateLED(POWER_LED._1);
            Assert.Same(l_Red, l_Picture.Image);

            l_Led.SetLedTime(POWER_LED._1, 150);
            l_Led.SetLedTime(POWER_LED._2, 100);
            // With times 150 and 100, sequence mode is expected to show blue and then red again.
            l_Led.SequenceMode = true;
            Assert.True(PumpUntil(() => l_Picture.Image == l_Blue, 3000));
            Assert.True(PumpUntil(() => l_Picture.Image == l_Red, 3000));

            // With LED 2's time at 0, red is expected to stay: the negated PumpUntil asserts that
            // no other image appears within 600.
            l_Led.SetLedTime(POWER_LED._2, 0);
            Assert.True(PumpUntil(() => l_Picture.Image == l_Red, 3000));
            Assert.False(PumpUntil(() => l_Picture.Image != l_Red, 600));
            l_Led.SequenceMode = false;
            l_Led.SetLedTime(POWER_LED._2, 100);
            l_Led.SetLedTime(POWER_LED._1, 0);
            l_Led.SequenceMode = true;
            Assert.True(PumpUntil(() => l_Picture.Image == l_Blue, 3000));
            l_Led.SequenceMode = false;
            // A last pump lets pending messages run before the form is disposed.
            PumpUntil(() => false, 200);
        }
    }
}

public class TreeViewTests : DeviceTestBase
{
    [Fact]
    public void TreeShowsDevicesAndDropsThemWhenTheyGo()
    {
        var l_StubA = Plug("UID-T1", "1234AG500042", FRAMEWORK_MODE.APPLICATION);
        IFrameworkDevice l_DeviceA = WaitForAdded("UID-T1", FRAMEWORK_MODE.APPLICATION);
        using (Form l_Form = new Form())
        {
            CTreeViewFrameworkDevices l_Tree = new CTreeViewFrameworkDevices();
            l_Form.Controls.Add(l_Tree);
            l_Form.Show();
            int l_Changes = 0;
            l_Tree.DeviceSelectionChanged += (p_Sender, p_Args) => l_Changes++;
            // The handler is attached before Create, so the first selection that Create makes
            // counts as one change.
            l_Tree.Create(m_DeviceManager);

            TreeNode l_Root = ((TreeView)l_Tree.Controls[0]).Nodes[0];
            Assert.Equal("Velrora", l_Root.Text);
            Assert.Equal("Sensors", l_Root.Nodes[0].Text);
            TreeNode l_Type = l_Root.Nodes[0].Nodes[0];
            Assert.Equal("Pressure", l_Type.Text);
            Assert.Equal("1234AG500042", l_Type.Nodes[0].Text);
            Assert.Equal(1, l_Changes);
            Assert.Same(l_DeviceA, l_Tree.CurrentlySelectedDevice);

            // A device with serial "none" is expected to be listed as "Unknown serial" and to
            // become the selected device.
            var l_StubB = Plug("UID-T2", "none", FRAMEWORK_MODE.APPLICATION);
            Assert.True(PowerLEDTests.PumpUntil(() => l_Type.Nodes.Count == 2, 15000));
            Assert.Equal("Unknown serial", l_Type.Nodes[1].Text);
            Assert.Equal("UID-T2", l_Tree.CurrentlySelectedDevice.UniqueID);

            l_StubB.Unplug();
            Assert.True(PowerLEDTests.PumpUntil(() => l_Type.Nodes.Count == 1, 15000));
            Assert.Single(l_Root.Nodes);
            l_StubA.Unplug();
            Assert.True(PowerLEDTests.PumpUntil(() => l_Root.Nodes.Count == 0, 15000));
        }
        // After the tree's form is disposed, the device manager is still expected to pick up a new
        // device.
        Plug("UID-T3", "1234AG500043", FRAMEWORK_MODE.APPLICATION);
        WaitForAdded("UID-T3", FRAMEWORK_MODE.APPLICATION);
        PowerLEDTests.PumpUntil(() => false, 1000);
        Assert.Contains(m_DeviceManager.Devices, p_Device => p_Device.UniqueID == "UID-T3");
    }
}
