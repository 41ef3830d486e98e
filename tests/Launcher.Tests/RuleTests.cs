/*
 * Unit checks of the launcher's rules for argument quoting, proxy line parsing, per-tab proxy
 * storage and the settings file.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Xunit;

public class RuleTests
{
    [Theory]
    [InlineData("a b", "\"a b\"")]
    [InlineData("a\"b", "\"a\\\"b\"")]
    [InlineData("a\\\"b", "\"a\\\\\\\"b\"")]
    [InlineData("C:\\x\\", "\"C:\\x\\\\\"")]
    public void QQuotesByTheWindowsRules(string arg, string quoted)
    {
        // Q is private and static, so it is fetched by reflection. Backslashes are doubled only
        // before a quote or before the closing quote, so C:\x\ keeps its inner backslash and
        // doubles the trailing one.
        MethodInfo q = typeof(MainForm).GetMethod("Q", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.Equal(quoted, q.Invoke(null, new object[] { arg }));
    }

    [Theory]
    [InlineData("1.2.3.4:8080", "1.2.3.4:8080")]
    [InlineData(" http://h:3128:u:p ", "http://h:3128:u:p")]
    [InlineData("socks5://h:1080", "h:1080")]
    [InlineData("", null)]
    [InlineData("h", null)]
    [InlineData(":80", null)]
    [InlineData("h:0", null)]
    [InlineData("h:65536", null)]
    [InlineData("h:x", null)]
    [InlineData("h:80:u", null)]
    public void ProxyLinesParseOrAreRefused(string line, string normal)
    {
        ProxyItem p = ProxyItem.Parse(line);
        Assert.Equal(normal, p == null ? null : p.Line);
    }

    [Fact]
    public void ProxyChoicesPersistAndFallBackToDirect()
    {
        Launch.Wipe();
        ProxyItem a = ProxyItem.Parse("http://a:1:u:p"), b = ProxyItem.Parse("b:2");
        ProxyStore.Save(new List<ProxyItem> { a, b }, new Dictionary<int, ProxyItem> { { 1, a }, { 3, b } });
        // The second save sets tab 1 to null, meaning direct, and adds tab 2. Tab 3 is absent from
        // this save and keeps b from the first save.
        ProxyStore.Save(new List<ProxyItem> { a, b }, new Dictionary<int, ProxyItem> { { 1, null }, { 2, a } });
        ProxyStore.Load();
        Assert.Null(ProxyStore.ForTab(1));
        Assert.Equal("http://a:1:u:p", ProxyStore.ForTab(2).Line);
        Assert.Equal("b:2", ProxyStore.ForTab(3).Line);
        // Saving a list without b drops tab 3's choice, so that tab falls back to direct.
        ProxyStore.Save(new List<ProxyItem> { a }, new Dictionary<int, ProxyItem>());
        ProxyStore.Load();
        Assert.Null(ProxyStore.ForTab(3));
    }

    [Fact]
    public void SettingsRoundTrip()
    {
        Launch.Wipe();
        Settings.Load();
        Assert.Equal(7, Settings.Int("winX", 7));
        Settings.Set("winX", -5);
        Settings.Save();
        // A line without = and a non-numeric value are ignored on load, so Int returns the
        // default.
        File.AppendAllText(Path.Combine(Launch.Dir, "settings.txt"), "broken\nwinY=x\n");
        Settings.Load();
        Assert.Equal(-5, Settings.Int("winX", 0));
        Assert.Equal(9, Settings.Int("winY", 9));
    }
}
