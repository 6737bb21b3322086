/*
 * Collects an address and key, loads the service's model list into a checked list, and lets the
 * user tick models, choose a default and pick a client target. Preview builds masked text and, for
 * the five single-file targets, a ConfigPlan that Apply later writes; Apply writes the other
 * targets itself or opens the import link. The catalog, the ticked set and the plan are state
 * shared across the handlers. Any change to an input a preview was made from clears the plan and
 * disables Apply, so Apply only runs after a fresh preview. Errors of the kinds IsShown accepts
 * become warnings.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;

namespace BradeNia.AgentSetup;

/// <summary>
/// The main window: address and key, the model list, the target client, preview and apply.
/// </summary>
internal sealed class SetupForm : Form
{
    /// <summary>
    /// The drop-down lists these names in this order, and SelectedTarget maps its index back
    /// through this array, so each name must stay paired with its Target.
    /// </summary>
    private static readonly (string Name, Target Target)[] Targets =
    {
        ("Claude Code", Target.Claude), ("ZCode CLI", Target.ZCodeCli), ("ZCode 桌面版", Target.ZCodeDesktop),
        ("WorkBuddy", Target.WorkBuddy), ("CodeBuddy", Target.CodeBuddy), ("DeepSeek Harness", Target.DeepSeekHarness),
        ("CC Switch → Codex", Target.CcSwitchCodex), ("CC Switch → Claude Code", Target.CcSwitchClaude),
        ("CC Switch 导入链接", Target.CcSwitch)
    };

    private readonly TextBox address = new() { Text = Access.DefaultOrigin, Dock = DockStyle.Fill };
    private readonly TextBox key = new() { UseSystemPasswordChar = true, Dock = DockStyle.Fill };
    private readonly CheckBox remember = new() { Text = "在此电脑上记住地址和 Key", AutoSize = true };
    private readonly Button load = new() { Text = "加载模型", AutoSize = true };
    private readonly TextBox search = new() { Width = 240 };
    private readonly CheckBox deepSeekOnly = new() { Text = "仅 DeepSeek", AutoSize = true };
    private readonly CheckedListBox models = new() { CheckOnClick = true, Dock = DockStyle.Fill, IntegralHeight = false };
    /// <summary>
    /// This is an editable combo, so an ID that is not in the list can be typed; Selection uses
    /// that text on its own when nothing is ticked.
    /// </summary>
    private readonly ComboBox defaultModel = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// DropDownList allows only the listed names, which keeps SelectedIndex a valid index into
    /// Targets.
    /// </summary>
    private readonly ComboBox target = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
    private readonly Button preview = new() { Text = "预览", AutoSize = true };
    /// <summary>
    /// Only ShowPreview enables this button; DropPreview and a finished Apply disable it again.
    /// </summary>
    private readonly Button apply = new() { Text = "应用", AutoSize = true, Enabled = false };
    private readonly TextBox previewText = new()
    {
        Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill
    };

    /// <summary>
    /// Read once in the constructor; Remember saves to it or clears it after each successful load
    /// or apply.
    /// </summary>
    private readonly CredentialStore store = CredentialStore.ForCurrentUser();
    /// <summary>
    /// One client serves every load for the window's lifetime.
    /// </summary>
    private readonly HttpClient http = Catalog.CreateClient();
    /// <summary>
    /// IDs the user has ticked, kept apart from the visible list so that a model hidden by the
    /// search or the DeepSeek switch keeps its tick. IDs that differ only in case are distinct.
    /// </summary>
    private readonly HashSet<string> ticked = new(StringComparer.Ordinal);
    /// <summary>
    /// The last loaded list, in the order Catalog.LoadAsync returns; empty until the first
    /// successful load.
    /// </summary>
    private CatalogModel[] catalog = [];
    /// <summary>
    /// Source for the load in flight; a new load and closing the window both cancel it.
    /// </summary>
    private CancellationTokenSource? loading;
    /// <summary>
    /// The plan written by Apply for the one-file targets, made by the preview still shown.
    /// </summary>
    private ConfigPlan? plan;
    /// <summary>
    /// True only while ShowModels refills the list, so that TickModel returns early during the
    /// refill.
    /// </summary>
    private bool filling;

    public SetupForm()
    {
        Text = "BradeNia 客户端配置";
        ClientSize = new Size(720, 640);
        MinimumSize = new Size(560, 480);
        // Only the names go in, so the drop-down index is the index into Targets.
        target.Items.AddRange(Targets.Select(item => (object)item.Name).ToArray());
        // This runs before the SelectedIndexChanged handler is attached, so it triggers no
        // DropPreview.
        target.SelectedIndex = 0;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Adds one table row: the label goes in the first column and the controls in the second. A
        // single control goes in directly; several share a non-wrapping flow panel so they sit
        // side by side.
        void Row(string label, SizeType size, params Control[] controls)
        {
            // The 50 only matters for Percent rows: the model list and the preview each get half
            // the height left over by the auto-sized rows.
            layout.RowStyles.Add(new RowStyle(size, 50));
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            if (controls.Length == 1)
            {
                layout.Controls.Add(controls[0]);
                return;
            }
            var flow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false };
            flow.Controls.AddRange(controls);
            layout.Controls.Add(flow);
        }
        Row("API 地址", SizeType.AutoSize, address);
        Row("API Key", SizeType.AutoSize, key);
        // The empty label keeps the load button and the checkbox in the second column.
        Row("", SizeType.AutoSize, load, remember);
        Row("搜索", SizeType.AutoSize, search, deepSeekOnly);
        Row("模型", SizeType.Percent, models);
        Row("默认模型", SizeType.AutoSize, defaultModel);
        Row("目标", SizeType.AutoSize, target, preview, apply);
        Row("预览", SizeType.Percent, previewText);
        Controls.Add(layout);

        try
        {
            // A saved access fills both boxes and ticks remember, so the next Remember keeps it
            // stored. The TextChanged handlers are attached later, so this raises no DropPreview.
            if (store.Load() is { } saved)
            {
                address.Text = saved.Origin;
                key.Text = saved.Key;
                remember.Checked = true;
            }
        }
        // An unreadable store starts empty.
        catch (Exception ex) when (ex is CryptographicException or SetupException or IOException) { }

        load.Click += LoadModels;
        search.TextChanged += (_, _) => ShowModels();
        deepSeekOnly.CheckedChanged += (_, _) => ShowModels();
        models.ItemCheck += TickModel;
        // Preview and Apply both go through Run, which shows known errors as a warning instead of
        // letting them escape the handler.
        preview.Click += (_, _) => Run(ShowPreview);
        apply.Click += (_, _) => Run(Apply);
        // Every input the preview was made from drops it.
        address.TextChanged += (_, _) => DropPreview();
        key.TextChanged += (_, _) => DropPreview();
        defaultModel.TextChanged += (_, _) => DropPreview();
        target.SelectedIndexChanged += (_, _) => DropPreview();
        // Cancels a load that is still waiting. Its await then ends in a cancellation that
        // LoadModels swallows, and the finally block checks IsDisposed before it touches the
        // button.
        FormClosed += (_, _) => loading?.Cancel();
    }

    /// <summary>
    /// Checks the inputs with Access.From, fetches the catalog, then refreshes the list, the
    /// default choices and the preview, and saves or clears the remembered access. The catches are
    /// ordered: a cancel this load asked for is silent, a network failure or other cancellation
    /// gives the connection warning, and setup, file and crypto errors show their own message.
    /// </summary>
    private async void LoadModels(object? sender, EventArgs e)
    {
        loading?.Cancel();
        // The local copy holds this load's own source, so the exception filter below still tests
        // this load after a newer one has replaced the field.
        var cancellation = loading = new CancellationTokenSource();
        load.Enabled = false;
        try
        {
            var access = Access.From(address.Text, key.Text);
            catalog = await Catalog.LoadAsync(http, access, cancellation.Token);
            // Ticks stay only on the models the service still lists.
            ticked.IntersectWith(catalog.Select(model => model.Id));
            ShowModels();
            ShowDefaults();
            DropPreview();
            // Reached only after a successful load, so an address or key the service refused is
            // never saved.
            Remember(access);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            Warn("无法连接 API，请检查网络后重试。");
        }
        catch (Exception ex) when (IsShown(ex))
        {
            Warn(ex.Message);
        }
        finally
        {
            // The window may have closed during the await.
            if (!IsDisposed) load.Enabled = true;
        }
    }

    /// <summary>
    /// Rebuilds the visible list through Catalog.Filter, using the current search text and DeepSeek
    /// switch, and ticks each shown model whose ID is in ticked. Hidden models keep their entries
    /// in the set.
    /// </summary>
    private void ShowModels()
    {
        // Refilling sets the ticks of the shown models without counting as the user's change.
        filling = true;
        // BeginUpdate and EndUpdate stop the list from repainting once for each item added.
        models.BeginUpdate();
        models.Items.Clear();
        foreach (var model in Catalog.Filter(catalog, deepSeekOnly.Checked, search.Text))
            models.Items.Add(model, ticked.Contains(model.Id));
        models.EndUpdate();
        filling = false;
    }

    /// <summary>
    /// ItemCheck fires before the box changes, so NewValue, not the item's current state, decides
    /// whether the ID is added or removed.
    /// </summary>
    private void TickModel(object? sender, ItemCheckEventArgs e)
    {
        if (filling) return;
        // The items are the CatalogModel objects themselves; the list shows their ToString, for
        // example "deepseek-chat  ·  DeepSeek V3".
        var id = ((CatalogModel)models.Items[e.Index]).Id;
        if (e.NewValue == CheckState.Checked) ticked.Add(id);
        else ticked.Remove(id);
        ShowDefaults();
        DropPreview();
    }

    /// <summary>
    /// Refills the default-model choices with the ticked IDs and then restores the text the user
    /// had, because clearing the items can change the combo's text.
    /// </summary>
    private void ShowDefaults()
    {
        var typed = defaultModel.Text;
        defaultModel.Items.Clear();
        defaultModel.Items.AddRange(TickedIds().Cast<object>().ToArray());
        defaultModel.Text = typed;
    }

    /// <summary>
    /// Walks the catalog rather than the set, so the IDs come in catalog order, not in the order
    /// they were ticked.
    /// </summary>
    private IEnumerable<string> TickedIds() => catalog.Select(model => model.Id).Where(ticked.Contains);

    /// <summary>
    /// For example, ticking deepseek-chat and glm-4.6 with default glm-4.6 gives the selection the
    /// tests call Two, whose Ids put glm-4.6 first. If nothing is ticked and nothing is typed,
    /// ModelSelection rejects the empty ID.
    /// </summary>
    private ModelSelection Selection()
    {
        // With nothing ticked, a typed model ID stands alone.
        var ids = TickedIds().ToArray();
        return new ModelSelection(ids.Length == 0 ? [defaultModel.Text] : ids, defaultModel.Text);
    }

    private Target SelectedTarget => Targets[target.SelectedIndex].Target;

    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    private static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    /// <summary>
    /// An unset variable becomes "". Claude's ConfigPath, for one, treats a blank value as unset
    /// and falls back to .claude under the home folder.
    /// </summary>
    private static string Variable(string name) => Environment.GetEnvironmentVariable(name) ?? "";

    private static string DshHome => DesktopSetup.DshHome(Home, Variable("DSH_HOME"));

    /// <summary>
    /// Resolves the file named above the preview, honouring each client's own home variable.
    /// ConfigPath may give null, and a null path leaves out the target line.
    /// </summary>
    private static string? TargetPath(Target target) => target switch
    {
        Target.Claude => Setup.ConfigPath(target, Home, Variable("CLAUDE_CONFIG_DIR")),
        Target.WorkBuddy => DesktopSetup.BuddyPath(Home, Variable("WORKBUDDY_HOME")),
        Target.DeepSeekHarness => DesktopSetup.DshProfile(DshHome),
        Target.CcSwitchCodex or Target.CcSwitchClaude => CcSwitchSetup.DatabasePath(Home, AppData),
        _ => Setup.ConfigPath(target, Home)
    };

    /// <summary>
    /// Drops the old preview first, so if any later step throws (for example Access.From refusing
    /// the key) the window is left with no preview and Apply disabled. ConfigPlan.Create reads the
    /// current file now, and the plan's Apply refuses if the file has changed since.
    /// </summary>
    private void ShowPreview()
    {
        DropPreview();
        var access = Access.From(address.Text, key.Text);
        var selection = Selection();
        var target = SelectedTarget;
        var path = TargetPath(target);
        var text = Setup.Preview(target, access, selection);
        // The null-forgiving operator relies on TargetPath giving a path for each of these five
        // targets.
        if (target is Target.Claude or Target.ZCodeCli or Target.ZCodeDesktop or Target.WorkBuddy or Target.CodeBuddy)
            plan = ConfigPlan.Create(path!, target, access, selection);
        // A multiline TextBox needs \r\n to start a new line.
        previewText.Text = (path is null ? "" : "目标：" + path + "\r\n\r\n") + text;
        apply.Enabled = true;
    }

    /// <summary>
    /// Reads the inputs again rather than keeping them from the preview. That is sound because
    /// changing any of them has already dropped the preview and disabled this button. A plan from
    /// the preview takes priority; DSH and the two CC Switch targets are written directly, and the
    /// import-link target opens the link.
    /// </summary>
    private void Apply()
    {
        var access = Access.From(address.Text, key.Text);
        var selection = Selection();
        var target = SelectedTarget;
        string message;
        if (plan is not null)
        {
            // Returns the backup path, or null when nothing was backed up (a new file or an
            // unchanged one, as the tests show).
            var backup = plan.Apply();
            message = plan.IsUnchanged ? Unchanged(plan.FilePath) : Written(plan.FilePath, backup is null ? [] : [backup]);
        }
        else if (target == Target.DeepSeekHarness)
        {
            var (unchanged, backups) = DesktopSetup.ApplyDsh(DshHome, access, selection);
            var path = DesktopSetup.DshProfile(DshHome);
            message = unchanged ? Unchanged(path) : Written(path, backups);
        }
        else if (target is Target.CcSwitchCodex or Target.CcSwitchClaude)
        {
            // The client's own directory variable is passed as read, null when it is unset.
            var (unchanged, path, backups) = CcSwitchSetup.Apply(target, access, selection, Home, AppData,
                Environment.GetEnvironmentVariable(target == Target.CcSwitchCodex ? "CODEX_HOME" : "CLAUDE_CONFIG_DIR"));
            message = unchanged ? Unchanged(path) : Written(path, backups);
        }
        else
        {
            // The link holds the real key, so neither it nor an error that may quote it is shown.
            var link = Setup.CcSwitchUri(access, selection);
            try
            {
                Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
            }
            catch (Exception)
            {
                // The original exception is not wrapped.
                throw new SetupException("无法打开 CC Switch 导入链接。请确认已安装 CC Switch，或改用其他目标。");
            }
            message = "已在 CC Switch 中打开导入，请在其窗口中确认。";
        }
        // The files now differ from what the preview read, so Apply waits for the next preview.
        plan = null;
        // An exception from any branch skips these steps, so the preview and the Apply button stay
        // as they were.
        apply.Enabled = false;
        Remember(access);
        MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private static string Unchanged(string path) => "配置已是最新，未修改文件：\r\n" + path;

    /// <summary>
    /// With one backup the message reads "已写入：", the path, a blank line, "备份：" and the backup path.
    /// </summary>
    private static string Written(string path, string[] backups) => "已写入：\r\n" + path +
        (backups.Length == 0 ? "" : "\r\n\r\n备份：\r\n" + string.Join("\r\n", backups));

    /// <summary>
    /// Saves the access when the box is ticked and clears any stored copy when it is not, so
    /// unticking forgets the access at the next successful load or apply.
    /// </summary>
    private void Remember(Access access)
    {
        if (remember.Checked) store.Save(access);
        else store.Clear();
    }

    private void DropPreview()
    {
        plan = null;
        apply.Enabled = false;
        previewText.Clear();
    }

    /// <summary>
    /// Only exceptions that IsShown accepts become a warning; any other kind escapes the handler.
    /// </summary>
    private void Run(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex) when (IsShown(ex))
        {
            Warn(ex.Message);
        }
    }

    /// <summary>
    /// HttpRequestException is not in this list; LoadModels handles it separately with its own
    /// connection message.
    /// </summary>
    private static bool IsShown(Exception ex) =>
        ex is SetupException or IOException or UnauthorizedAccessException or CryptographicException;

    private void Warn(string message) => MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
