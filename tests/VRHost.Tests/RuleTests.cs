// The rules the jobs rest on, checked on the plug-in's own classes.
using System.Reflection;
using UnityEngine;
using Xunit;

namespace VRHost.Tests;

[Collection("host")]
public sealed class RuleTests(Host host)
{
    [Fact]
    public void TelemetryBufferCapsDrainsAndRequeues()
    {
        var others = TelemetryBuffer.Drain(int.MaxValue);
        for (int i = 0; i < 20001; i++) TelemetryBuffer.Add(" Teste ", "l" + i, "log");
        TelemetryBuffer.Add("teste", "", "log");
        var first = Assert.Single(TelemetryBuffer.Drain(2000));
        Assert.Equal(("Teste", 2000, "l1"), (first.Module, first.Lines.Count, first.Lines[0].Text));
        // A batch that failed to send goes back ahead of the newer lines, in its own order.
        TelemetryBuffer.Requeue(first);
        var rest = Assert.Single(TelemetryBuffer.Drain(20000)).Lines.Select(l => l.Text).ToList();
        Assert.Equal(new[] { "l1", "l2", "l2000", "l2001", "l20000" }, new[] { rest[0], rest[1], rest[1999], rest[2000], rest[19999] });
        Assert.Equal(20000, rest.Count);
        Assert.Empty(TelemetryBuffer.Drain());
        foreach (var b in others) TelemetryBuffer.Requeue(b);
    }

    [Fact]
    public void UsageTrackerCollectsWholeSecondsAndRestoresFailedSends()
    {
        var t = host.Now;
        UsageTracker.Loaded("uso");
        UsageTracker.SetActive("uso", true);
        Time.realtimeSinceStartup = t + 2.5f;
        UsageTracker.Tick();
        Time.realtimeSinceStartup = t + 12f; // pausa longa: nao conta
        UsageTracker.Tick();
        var sent = UsageTracker.Collect();
        Assert.Contains(("uso", 2L, 2L), sent);
        UsageTracker.Restore(sent);
        UsageTracker.SetActive("uso", false);
        Time.realtimeSinceStartup = t + 13f;
        UsageTracker.Tick();
        var again = UsageTracker.Collect();
        Assert.Contains(("uso", 3L, 2L), again);
        UsageTracker.Restore(again);
        UsageTracker.Removed("uso");
        host.Now = t + 13f;
    }

    [Fact]
    public void DevSpecKeepsEntriesWithThreeOrMoreFields()
    {
        var specs = DevSpec.Parse(" A | a.dll | A.Main ;B|b.dll;C|c.dll|C.Main|c.cfg|x;;");
        Assert.Equal(new[] { "A|a.dll|A.Main|", "C|c.dll|C.Main|c.cfg" }, specs.Select(s => $"{s.Name}|{s.Path}|{s.EntryType}|{s.ConfigFile}"));
        Assert.Empty(DevSpec.Parse(null!));
    }

    [Theory]
    [InlineData("aa bb cc", 5, "aa bb/cc")]
    [InlineData("palavralonga x", 4, "palavralonga/x")]
    [InlineData("a\r\n\nb", 10, "a//b")]
    public void ScrollWrapBreaksAtTheWidthAndKeepsBlankLines(string text, int width, string lines)
        => Assert.Equal(lines, string.Join("/", Scroll.Wrap(text, width)));

    [Fact]
    public void WindowPositionsAreParsedAndClampedToTheScreen()
    {
        var saved = HostPlugin.WindowPositions.Value;
        HostPlugin.WindowPositions.Value = "a=10,20;ruim;b=x,1;c=5000,5000;a=15,25";
        Windows.Reload();
        Event.current = new Event { type = EventType.Layout };
        Assert.Equal(new Vector2(15, 25), Windows.Window("a", new Rect(0, 0, 100, 100)).position);
        Assert.Equal(new Vector2(7, 8), Windows.Window("b", new Rect(7, 8, 100, 100)).position);
        Assert.Equal(new Vector2(Screen.width - 100, Screen.height - 40), Windows.Window("c", new Rect(0, 0, 100, 300)).position);
        HostPlugin.WindowPositions.Value = saved;
        Windows.Reload();
    }

    [Fact]
    public void TextInputFocusesByClickCapsMasksAndCyclesWithTab()
    {
        string x = "", y = "";
        void Pass(EventType type, char c = '\0', KeyCode key = KeyCode.None, bool shift = false, float at = 5f)
        {
            Event.current = new Event { type = type, character = c, keyCode = key, shift = shift, mousePosition = new Vector2(5f, at) };
            TextInput.BeginEvent(true);
            x = TextInput.Field(new Rect(0, 0, 100, 20), x, 3, '\0', "x");
            y = TextInput.Field(new Rect(0, 30, 100, 20), y, 8, '*', "y");
        }
        Pass(EventType.Repaint);
        Pass(EventType.MouseDown);
        foreach (var c in "abcd") Pass(EventType.KeyDown, c);
        Pass(EventType.KeyDown, key: KeyCode.Tab);
        foreach (var c in "pw") Pass(EventType.KeyDown, c);
        Pass(EventType.KeyDown, key: KeyCode.Backspace);
        Pass(EventType.KeyDown, key: KeyCode.Tab, shift: true);
        Pass(EventType.KeyDown, key: KeyCode.Backspace);
        Assert.Equal(("ab", "p"), (x, y));
        GUI.Painted.Clear();
        Pass(EventType.Repaint);
        Assert.Contains(GUI.Painted, p => p.Position.y == 30 && p.Text.TrimEnd('|') == "*");
        Pass(EventType.MouseDown, at: 100f);
        Assert.False(TextInput.HasFocus);
    }

    [Fact]
    public void RefusedTelemetryPausesUntilTheNextUtcDay()
    {
        var update = typeof(Session).GetMethod("UpdateTelemetry", BindingFlags.NonPublic | BindingFlags.Static)!;
        var resume = typeof(Session).GetField("_telemetryResumeAt", BindingFlags.NonPublic | BindingFlags.Static)!;
        TelemetryBuffer.Add("pausa", "linha", "log");
        update.Invoke(null, [false]);
        Assert.Equal(DateTime.UtcNow.Date.AddDays(1), (DateTime)resume.GetValue(null)!);
        update.Invoke(null, [true]); // permissao durante a pausa nao religa
        Assert.False(TelemetryBuffer.Enabled);
        Assert.Empty(TelemetryBuffer.Drain());
        resume.SetValue(null, DateTime.UtcNow.AddSeconds(-1));
        host.Frame();
        Assert.True(TelemetryBuffer.Enabled);
    }
}
