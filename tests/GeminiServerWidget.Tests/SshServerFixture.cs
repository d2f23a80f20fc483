/*
 * Starts Debian's sshd on 127.0.0.1 and a free port for the VPS tests, with its own config, host
 * key and client key in a temporary folder, and stops it by its pid file when the tests end. The
 * client key's authorized_keys line puts stubs/ first on the remote PATH and points
 * DOCKER_STUB_DIR at a folder of the fixture's, so "docker" on the remote side is the stand-in.
 * Profile is the SshConnectionProfile the tests hand to the program's own services.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using GeminiServerWidget.Models;
using Xunit;

namespace GeminiServerWidget.Tests;

[CollectionDefinition("Ssh", DisableParallelization = true)]
public class SshCollection : ICollectionFixture<SshServerFixture>
{
}

public sealed class SshServerFixture : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("gsw-sshd-").FullName;

    public SshConnectionProfile Profile { get; }

    /// <summary>The stand-in's state folder: the containers file, logs and data folders.</summary>
    public string DockerDir { get; }

    public static string StubsDir { get; } = FindStubsDir();

    public SshServerFixture()
    {
        DockerDir = Directory.CreateDirectory(Path.Combine(_dir, "docker")).FullName;
        string hostKey = Path.Combine(_dir, "host_key");
        string clientKey = Path.Combine(_dir, "client_key");
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", hostKey);
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", clientKey);

        int port = FreePort();
        string path = StubsDir + ":/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin";
        File.WriteAllText(Path.Combine(_dir, "authorized_keys"),
            $"environment=\"PATH={path}\",environment=\"DOCKER_STUB_DIR={DockerDir}\" {File.ReadAllText(clientKey + ".pub").Trim()}\n");
        string config = Path.Combine(_dir, "sshd_config");
        File.WriteAllLines(config, new[]
        {
            $"Port {port}",
            "ListenAddress 127.0.0.1",
            $"HostKey {hostKey}",
            $"PidFile {Path.Combine(_dir, "sshd.pid")}",
            $"AuthorizedKeysFile {Path.Combine(_dir, "authorized_keys")}",
            "UsePAM no",
            "StrictModes no",
            "PermitRootLogin prohibit-password",
            "PasswordAuthentication no",
            "PermitUserEnvironment yes"
        });

        // sshd needs its privilege separation folder; a port used before may have left an older
        // host key in known_hosts, which accept-new would refuse.
        Directory.CreateDirectory("/run/sshd");
        Run("ssh-keygen", "-R", $"[127.0.0.1]:{port}");
        Run("/usr/sbin/sshd", "-f", config, "-E", Path.Combine(_dir, "sshd.log"));
        WaitForPort(port);

        Profile = new SshConnectionProfile { Host = "127.0.0.1", User = Environment.UserName, Port = port, IdentityFile = clientKey };
    }

    /// <summary>
    /// Replaces the stand-in's containers, given as name|state|status|cpu|memory lines, and clears
    /// their logs and data folders.
    /// </summary>
    public void SetContainers(params string[] lines)
    {
        foreach (var entry in Directory.EnumerateFileSystemEntries(DockerDir))
        {
            if (Directory.Exists(entry)) Directory.Delete(entry, true); else File.Delete(entry);
        }
        File.WriteAllLines(Path.Combine(DockerDir, "containers"), lines);
    }

    public void Dispose()
    {
        string pidFile = Path.Combine(_dir, "sshd.pid");
        if (File.Exists(pidFile))
        {
            try { Process.GetProcessById(int.Parse(File.ReadAllText(pidFile).Trim())).Kill(); } catch { }
        }
        Directory.Delete(_dir, true);
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Starts an HTTP listener on 127.0.0.1 and a free port that hands every request to respond
    /// and then closes the response; stopping or disposing the listener ends the loop.
    /// </summary>
    public static HttpListener ServeHttp(Func<HttpListenerContext, Task> respond, out int port)
    {
        port = FreePort();
        var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var ctx = await http.GetContextAsync();
                await respond(ctx);
                ctx.Response.Close();
            }
        });
        return http;
    }

    private static void WaitForPort(int port)
    {
        for (int i = 0; i < 100; i++)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
        throw new InvalidOperationException($"sshd did not start on port {port}");
    }

    private static void Run(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(psi)!;
        string err = process.StandardError.ReadToEnd();
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // ssh-keygen -R fails harmlessly when there is no known_hosts file yet.
        if (process.ExitCode != 0 && args[0] != "-R")
            throw new InvalidOperationException($"{file} failed: {err}");
    }

    private static string FindStubsDir()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            string candidate = Path.Combine(dir.FullName, "stubs");
            if (File.Exists(Path.Combine(candidate, "docker"))) return candidate;
        }
        throw new DirectoryNotFoundException("stubs/docker not found above " + AppContext.BaseDirectory);
    }
}
