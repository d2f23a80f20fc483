/*
 * Checks the ssh arguments that SshConnectionProfile builds for VpsMonitorService and the
 * terminal, and SshConfigDiscoveryService's reading of host aliases from an ssh config file.
 */
using GeminiServerWidget.Models;
using GeminiServerWidget.Services;
using Xunit;

namespace GeminiServerWidget.Tests;

public class SshProfileAndDiscoveryTests
{
    [Fact]
    public void BatchOptions_CarryPortKeyAndNonInteractiveSettings()
    {
        // Port and identity file each add an option pair, ahead of the three fixed -o settings
        // that keep ssh from prompting.
        var profile = new SshConnectionProfile { Host = "vps.example", User = "deploy", Port = 2222, IdentityFile = "/keys/id" };

        Assert.Equal("deploy@vps.example", profile.BuildTargetArgument());
        Assert.Equal(
            new[] { "-p", "2222", "-i", "/keys/id", "-o", "BatchMode=yes", "-o", "ConnectTimeout=8", "-o", "StrictHostKeyChecking=accept-new" },
            profile.BuildSshOptions(batchMode: true));
    }

    [Fact]
    public void AliasProfile_LeavesPortAndUserToTheSshConfig()
    {
        // The wizard's alias buttons clear user and port, so the alias keeps its own settings.
        var profile = new SshConnectionProfile { Host = "myvps", User = "", Port = 0 };

        // A host alone counts as configured; a host of only whitespace does not.
        Assert.True(profile.IsConfigured);
        Assert.Equal("myvps", profile.BuildTargetArgument());
        // Port 0 adds no -p, no identity file adds no -i, and without batch mode none of the -o
        // settings appear either.
        Assert.Empty(profile.BuildSshOptions(batchMode: false));
        Assert.False(new SshConnectionProfile { Host = "  " }.IsConfigured);
    }

    [Fact]
    public void DiscoverSshConfigHosts_KeepsExplicitAliasesOnce()
    {
        string path = Path.Combine(Path.GetTempPath(), $"gsw-ssh-config-{Guid.NewGuid():N}");
        // CRLF lines cover a wildcard and a negated pattern being skipped, a tab after Host, a cut
        // inline comment, WEB dropped as a case-insensitive repeat of web, and Host * and Match
        // lines ignored.
        File.WriteAllText(path, string.Join("\r\n",
            "# comment",
            "Host web db-* !old",
            "    HostName 10.0.0.5",
            "Host\tprod backup # inline comment",
            "Host WEB",
            "Host *",
            "Match host x"));
        try
        {
            Assert.Equal(new[] { "web", "prod", "backup" }, SshConfigDiscoveryService.DiscoverSshConfigHosts(path));
            // A file that does not exist yields an empty list, not an exception.
            Assert.Empty(SshConfigDiscoveryService.DiscoverSshConfigHosts(path + ".missing"));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
