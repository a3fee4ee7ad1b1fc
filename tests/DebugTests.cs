/*
 * Checks CDebug tracing while DebugOutputEnable is set. Enter and Leave write the calling class
 * and method and raise or lower the indent, and Out writes at the current level. All output is
 * captured through a TextWriterTraceListener added to Debug.
 */
using System.Diagnostics;
using System.IO;
using VELRORA.DEVICE_FRAMEWORK;
using Xunit;

public class DebugTests
{
    private static void Outer()
    {
        CDebug.Enter();
        CDebug.Out("outer step");
        Inner();
        CDebug.Leave();
    }

    private static void Inner()
    {
        CDebug.Enter();
        CDebug.Out("inner step");
        CDebug.Leave();
    }

    [Fact]
    public void TraceShowsNestedCallsIndented()
    {
        StringWriter l_Text = new StringWriter();
        TextWriterTraceListener l_Listener = new TextWriterTraceListener(l_Text);
        Debug.Listeners.Add(l_Listener);
        CDebug.DebugOutputEnable = true;
        try
        {
            Outer();
        }
        finally
        {
            // Output is switched off and the listener removed even if Outer throws, so later tests
            // write no trace into it.
            CDebug.DebugOutputEnable = false;
            Debug.Listeners.Remove(l_Listener);
        }

        string l_Indent = new string(' ', Debug.IndentSize);
        // Carriage returns are dropped before splitting on \n. Each indent level is
        // Debug.IndentSize spaces, and the final empty entry comes from the trailing newline.
        Assert.Equal(new[]
        {
            "Enter: DebugTests::Outer",
            l_Indent + "outer step",
            l_Indent + "Enter: DebugTests::Inner",
            l_Indent + l_Indent + "inner step",
            l_Indent + "Leave: DebugTests::Inner",
            "Leave: DebugTests::Outer",
            ""
        }, l_Text.ToString().Replace("\r", "").Split('\n'));
    }
}
