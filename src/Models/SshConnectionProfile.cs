/*
 * Describes how to reach the server over SSH: host or ~/.ssh/config alias, optional user, port and
 * key file. WidgetConfig builds one from its settings and the setup wizard from its input boxes.
 * The two Build methods turn the profile into ssh command-line arguments; VpsMonitorService puts
 * the options before the target and "bash -s", OpenSshTerminal uses them for an interactive
 * session.
 */
using System.Collections.Generic;

namespace GeminiServerWidget.Models;

public class SshConnectionProfile
{
    public string Host { get; set; } = "";
    public string User { get; set; } = "";
    /// <summary>
    /// 0 or less means no -p option, so an alias from ~/.ssh/config keeps its own port.
    /// </summary>
    public int Port { get; set; } = 22;
    public string IdentityFile { get; set; } = "";

    /// <summary>
    /// Only the host is required; a bare alias is enough for ssh to find the rest in its config.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Host);

    /// <summary>
    /// "user@host", or the bare host or alias when no user is given.
    /// </summary>
    public string BuildTargetArgument()
    {
        return string.IsNullOrWhiteSpace(User) ? Host.Trim() : User.Trim() + "@" + Host.Trim();
    }

    /// <summary>
    /// Each option and its value are separate list entries, ready for ProcessStartInfo.ArgumentList.
    /// Batch mode never prompts, so it also accepts a new host key instead of asking for it.
    /// </summary>
    public List<string> BuildSshOptions(bool batchMode)
    {
        var args = new List<string>();
        if (Port > 0)
        {
            args.Add("-p");
            args.Add(Port.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        if (!string.IsNullOrWhiteSpace(IdentityFile))
        {
            args.Add("-i");
            args.Add(IdentityFile.Trim());
        }
        if (batchMode)
        {
            args.Add("-o");
            args.Add("BatchMode=yes");
            args.Add("-o");
            args.Add("ConnectTimeout=8");
            args.Add("-o");
            args.Add("StrictHostKeyChecking=accept-new");
        }
        return args;
    }
}
