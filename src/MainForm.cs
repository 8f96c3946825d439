/*
 * Runs a window whose buttons scan this PC into a report, save that report as JSON, open and
 * validate a download list, and download every item of that list into a chosen folder. The report
 * and manifest fields carry state between buttons: SaveReport needs a Scan first and Download
 * needs OpenList first. Every button runs through Action, so a failure shows as a message box and
 * the program keeps running.
 */
using System.Text.Json;

namespace MallDrivers;

public sealed class MainForm : Form
{
    readonly FlowLayoutPanel actions = new() { Dock = DockStyle.Top, AutoSize = true };
    readonly TextBox output = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };
    readonly Label status = new() { Dock = DockStyle.Bottom, Height = 24 };
    HardwareReport? report;
    DownloadManifest? manifest;

    public MainForm()
    {
        Text = "MallDrivers"; Width = 900; Height = 600;
        // The Fill control is added first so that the Top and Bottom controls are docked before it
        // and it takes only the space they leave.
        Controls.AddRange([output, actions, status]);
        Action("Scaneaza PC-ul", Scan); Action("Salveaza raportul", SaveReport); Action("Deschide lista", OpenList); Action("Descarca", Download);
    }

    /// <summary>
    /// Every action shows an exception's own message instead of ending the program.
    /// </summary>
    void Action(string text, Func<Task> run)
    {
        Button button = new() { Text = text, AutoSize = true };
        // The whole panel is disabled while an action awaits, so a second button cannot start
        // another action at the same time; finally re-enables it even when the action throws.
        button.Click += async (_, _) => { actions.Enabled = false; try { await run(); } catch (Exception e) { MessageBox.Show(this, e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); } finally { actions.Enabled = true; } };
        actions.Controls.Add(button);
    }

    void Display(IEnumerable<string> lines) => output.Text = string.Join(Environment.NewLine, lines);

    async Task Scan()
    {
        status.Text = "Se scaneaza...";
        // Collect runs on the thread pool so the window keeps responding; if it throws, report
        // keeps its earlier value and the exception reaches Action before anything is displayed.
        try { report = await Task.Run(Hardware.Collect); } finally { status.Text = ""; }
        // Shows the machine and Windows lines, a blank line, one line per device, then each
        // warning.
        Display(new[] { $"{report.System.Manufacturer} {report.System.Model}", $"Windows {report.Os.Major} {report.Os.Release} (build {report.Os.Build}, {report.Os.Architecture})", "" }
            .Concat(report.Devices.Select(d => $"{d.Name} [{d.Class}] cod {d.ProblemCode}; driver: {d.DriverProvider} {d.DriverVersion} {d.DriverDate}; {string.Join(", ", d.HardwareIds)}"))
            .Concat(report.Warnings.Select(w => "Atentie: " + w)));
    }

    Task SaveReport()
    {
        if (report == null) throw new InvalidOperationException("Scanati mai intai PC-ul.");
        using SaveFileDialog dialog = new() { Filter = "Raport JSON|*.json", FileName = "raport.json" };
        // Cancelling the dialog writes nothing.
        if (dialog.ShowDialog(this) == DialogResult.OK) File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(report, Json.Options));
        return Task.CompletedTask;
    }

    Task OpenList()
    {
        using OpenFileDialog dialog = new() { Filter = "Lista JSON|*.json" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return Task.CompletedTask;
        // An invalid list throws here, leaving any earlier manifest in place.
        manifest = Validation.Manifest(dialog.FileName);
        Display(new[] { $"Lista pentru {manifest.Target.Manufacturer} {manifest.Target.Model}, Windows {manifest.Target.Os} {manifest.Target.Release} {manifest.Target.Architecture}", "" }
            .Concat(manifest.Items.Select(i => $"{i.Name} {i.Version}: {i.Filename} ({(i.Bytes == null ? "marime necunoscuta" : i.Bytes + " octeti")})")));
        return Task.CompletedTask;
    }

    async Task Download()
    {
        if (manifest == null) throw new InvalidOperationException("Deschideti mai intai o lista de descarcare.");
        using FolderBrowserDialog dialog = new();
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Items are fetched one at a time in list order; the first failure stops the loop, keeps
        // files already fetched and leaves the status showing the failed item.
        for (int n = 0; n < manifest.Items.Count; n++)
        {
            status.Text = $"Se descarca {manifest.Items[n].Name} ({n + 1}/{manifest.Items.Count})...";
            await Downloads.Fetch(manifest.Items[n], dialog.SelectedPath);
        }
        status.Text = "Toate pachetele au fost descarcate.";
    }
}
