/*
 * Dialog that edits the saved proxy list as text and picks a proxy, or a direct connection, for
 * each tab number passed in. The drop-downs start from ProxyStore.ForTab, and every edit of the
 * text re-parses it quietly and refills them with the labels that parse. Saving parses strictly
 * and stops at the first bad line. It then maps each selected label back to a proxy, records the
 * tabs whose full proxy line changed and writes everything through ProxyStore.Save.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Hộp thoại Proxy: sửa danh sách proxy và chọn proxy (hoặc trực tiếp) cho từng tab đang mở.
/// Lưu xong, TabsToRestart là các tab đổi proxy, cần mở lại.
/// </summary>
internal class ProxyForm : Form
{
    /// <summary>
    /// First entry of every drop-down; a tab left on it gets a null choice, meaning a direct
    /// connection.
    /// </summary>
    const string Direct = "Trực tiếp";

    readonly TextBox list = new TextBox();
    /// <summary>
    /// One drop-down per tab number, filled in the constructor and read back when saving.
    /// </summary>
    readonly Dictionary<int, ComboBox> picks = new Dictionary<int, ComboBox>();
    /// <summary>
    /// Filled only by a successful save, so the caller reads it after the dialog returns OK.
    /// </summary>
    public readonly List<int> TabsToRestart = new List<int>();

    public ProxyForm(List<int> tabNos)
    {
        Text = "Proxy";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ClientSize = new Size(460, 404);

        Controls.Add(new Label { Text = "Mỗi dòng một proxy: host:port hoặc host:port:user:pass, thêm http:// ở đầu nếu là proxy HTTP", Location = new Point(12, 8), Size = new Size(436, 36) });
        list.Multiline = true;
        list.AcceptsReturn = true;
        list.ScrollBars = ScrollBars.Vertical;
        list.SetBounds(12, 46, 436, 130);
        var lines = new List<string>();
        foreach (ProxyItem p in ProxyStore.Items) lines.Add(p.Line);
        list.Text = string.Join(Environment.NewLine, lines);
        Controls.Add(list);

        Controls.Add(new Label { Text = "Proxy cho từng tab:", Location = new Point(12, 184), AutoSize = true });
        var panel = new Panel { AutoScroll = true };
        panel.SetBounds(12, 206, 436, 150);
        int y = 0;
        foreach (int no in tabNos)
        {
            panel.Controls.Add(new Label { Text = "Tab " + no, Location = new Point(0, y + 4), Width = 64 });
            var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(70, y), Width = 340 };
            ProxyItem cur = ProxyStore.ForTab(no);
            // A tab whose stored choice is missing or no longer in the list starts on the direct
            // entry.
            FillPick(cb, cur == null ? Direct : cur.Label);
            panel.Controls.Add(cb);
            picks[no] = cb;
            y += 30;
        }
        Controls.Add(panel);
        // Sửa danh sách thì các ô chọn cập nhật theo, giữ lựa chọn nếu proxy đó còn
        list.TextChanged += delegate
        {
            foreach (ComboBox cb in picks.Values) FillPick(cb, (string)cb.SelectedItem);
        };

        var ok = new Button { Text = "Lưu", Location = new Point(266, 366), Width = 86 };
        var cancel = new Button { Text = "Hủy", DialogResult = DialogResult.Cancel, Location = new Point(362, 366), Width = 86 };
        ok.Click += delegate { SaveAndClose(); };
        Controls.AddRange(new Control[] { ok, cancel });
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>
    /// Reads every line, or returns null after naming the first one it cannot read.
    /// </summary>
    List<ProxyItem> ReadList(bool quiet)
    {
        var items = new List<ProxyItem>();
        string text = list.Text.Trim();
        if (text.Length == 0) return items;
        // Line endings are normalized so Split gives one entry per line; the Trim above removes
        // only leading and trailing blank lines.
        string[] lines = text.Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            ProxyItem p = ProxyItem.Parse(lines[i]);
            if (p != null) { items.Add(p); continue; }
            if (quiet) continue;
            MessageBox.Show(this, "Dòng " + (i + 1) + " không đọc được: \"" + lines[i].Trim() + "\"\nCần host:port hoặc host:port:user:pass, cổng từ 1 đến 65535.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Null tells SaveAndClose to keep the dialog open so the line can be corrected.
            return null;
        }
        return items;
    }

    void FillPick(ComboBox cb, string keep)
    {
        cb.Items.Clear();
        cb.Items.Add(Direct);
        foreach (ProxyItem p in ReadList(true))
            if (!cb.Items.Contains(p.Label)) cb.Items.Add(p.Label);
        int at = keep == null ? -1 : cb.Items.IndexOf(keep);
        // If the kept label is no longer in the list, the selection falls back to index 0, the
        // direct entry.
        cb.SelectedIndex = at < 0 ? 0 : at;
    }

    void SaveAndClose()
    {
        List<ProxyItem> items = ReadList(false);
        if (items == null) return;
        var choices = new Dictionary<int, ProxyItem>();
        foreach (KeyValuePair<int, ComboBox> kv in picks)
        {
            ProxyItem chosen = null;
            foreach (ProxyItem p in items)
                if (p.Label == (string)kv.Value.SelectedItem) { chosen = p; break; }
            choices[kv.Key] = chosen;
            ProxyItem before = ProxyStore.ForTab(kv.Key);
            // A changed password or type also needs a restart, so whole lines are compared.
            if ((before == null ? null : before.Line) != (chosen == null ? null : chosen.Line))
                TabsToRestart.Add(kv.Key);
        }
        ProxyStore.Save(items, choices);
        Log.Write("lưu " + items.Count + " proxy, mở lại " + TabsToRestart.Count + " tab");
        // Setting DialogResult closes the modal dialog; returning earlier leaves it open.
        DialogResult = DialogResult.OK;
    }
}
