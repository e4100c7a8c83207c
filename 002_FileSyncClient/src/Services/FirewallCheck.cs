using System.ComponentModel;
using System.Diagnostics;

namespace FileSyncClient.Services;

/// <summary>
/// Whether Windows Firewall lets phones on the Wi-Fi reach this program, read and changed with
/// netsh. Reading needs no rights; the fix runs netsh as administrator, so Windows asks first.
/// </summary>
public static class FirewallCheck
{
    public enum Result { Allowed, Blocked, Missing, Unknown }

    public enum FixResult { Fixed, Cancelled, Failed }

    const string RuleName = "WELVALIO-FileSync";

    static string Program => Environment.ProcessPath ?? "";

    /// <summary>
    /// Looks at the enabled inbound rules for this program: any Block rule wins, then any Allow
    /// rule; none is Missing. Unknown when netsh cannot be read.
    /// </summary>
    public static Result Check()
    {
        string text;
        try
        {
            using var p = Process.Start(new ProcessStartInfo("netsh", "advfirewall firewall show rule name=all dir=in verbose")
            {
                RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true,
            })!;
            text = p.StandardOutput.ReadToEnd();
            p.WaitForExit(10000);
            if (p.ExitCode != 0) return Result.Unknown;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            AppLog.Info("firewall", "netsh could not be read: " + ex.Message);
            return Result.Unknown;
        }

        bool allowed = false;
        // netsh prints one block of "Name: value" lines per rule, with a blank line between them.
        foreach (var block in text.Replace("\r", "").Split("\n\n"))
        {
            var rule = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in block.Split('\n'))
            {
                var colon = line.IndexOf(':');
                if (colon > 0) rule.TryAdd(line[..colon].Trim(), line[(colon + 1)..].Trim());
            }
            if (!rule.TryGetValue("Program", out var program)
                || !string.Equals(program, Program, StringComparison.OrdinalIgnoreCase)
                || !rule.TryGetValue("Enabled", out var enabled) || enabled != "Yes") continue;
            if (rule.TryGetValue("Action", out var action) && action == "Block") return Result.Blocked;
            allowed |= action == "Allow";
        }
        return allowed ? Result.Allowed : Result.Missing;
    }

    /// <summary>Drops this program's inbound rules and adds one that allows it, as administrator.</summary>
    public static FixResult Fix()
    {
        var program = Program;
        try
        {
            using var p = Process.Start(new ProcessStartInfo("cmd.exe",
                $"/c netsh advfirewall firewall delete rule name=all dir=in program=\"{program}\" & "
                + $"netsh advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow program=\"{program}\" enable=yes profile=any")
            {
                UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
            })!;
            p.WaitForExit();
            if (p.ExitCode == 0) { AppLog.Info("firewall", "Allowed WELVALIO-FileSync through Windows Firewall"); return FixResult.Fixed; }
            AppLog.Warn("firewall", $"netsh could not add the firewall rule (exit code {p.ExitCode})");
            return FixResult.Failed;
        }
        // 1223: the person said No when Windows asked.
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) { return FixResult.Cancelled; }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            AppLog.Warn("firewall", "Could not run netsh: " + ex.Message);
            return FixResult.Failed;
        }
    }
}
