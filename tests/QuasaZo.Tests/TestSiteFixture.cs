/*
 * Gives the integration tests a real HTTP site to crawl on an address that is not loopback. The
 * constructor first makes sure the qzsite namespace and its veth link exist. It then starts
 * python3's http.server inside that namespace unless the port already answers, and waits until a
 * TCP connection succeeds. Dispose undoes only the state recorded in the two fields. Every ip call
 * goes through Run, which throws on a non-zero exit code.
 */
using System.Diagnostics;
using System.Net.Sockets;

namespace QuasaZo.Tests;

/// <summary>
/// Serves tests/site at <see cref="Origin"/> from the network namespace qzsite, because the
/// crawler's guard refuses loopback and private addresses. Reuses a namespace or server that is
/// already there and tears down only what it made itself. Needs root and iproute2.
/// </summary>
public sealed class TestSiteFixture : IDisposable
{
    /// <summary>
    /// This is the address the server binds to inside the namespace, and the host end of the link
    /// sits at .1 in the same /24.
    /// </summary>
    public const string Origin = "http://198.51.100.2:8080";
    public const string SitemapUrl = Origin + "/sitemap.xml";

    private const string Namespace = "qzsite";

    /// <summary>
    /// This is true only when this instance added the namespace, so Dispose deletes the namespace
    /// and the link only in that case.
    /// </summary>
    private readonly bool _createdNamespace;
    /// <summary>
    /// This stays null when a server that was already running answered, and in that case Dispose
    /// kills nothing.
    /// </summary>
    private readonly Process? _server;

    public TestSiteFixture()
    {
        // Each line of ip netns list can carry extra text after the name, such as an id, so only
        // the first space-separated token is compared.
        if (!Run("ip", "netns", "list").Split('\n').Any(l => l.Split(' ')[0] == Namespace))
        {
            Run("ip", "netns", "add", Namespace);
            _createdNamespace = true;
            // The veth pair keeps qzh on the host and moves qzs into the namespace, which gives
            // the host a direct route to 198.51.100.2.
            Run("ip", "link", "add", "qzh", "type", "veth", "peer", "name", "qzs");
            Run("ip", "link", "set", "qzs", "netns", Namespace);
            Run("ip", "addr", "add", "198.51.100.1/24", "dev", "qzh");
            Run("ip", "link", "set", "qzh", "up");
            Run("ip", "netns", "exec", Namespace, "ip", "addr", "add", "198.51.100.2/24", "dev", "qzs");
            Run("ip", "netns", "exec", Namespace, "ip", "link", "set", "qzs", "up");
            Run("ip", "netns", "exec", Namespace, "ip", "link", "set", "lo", "up");
        }

        if (IsServing())
            return;

        // The server is started through ip netns exec so that it runs inside the namespace.
        // ArgumentList passes each argument separately, so a site path with spaces needs no
        // quoting.
        var start = new ProcessStartInfo("ip")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var arg in new[] { "netns", "exec", Namespace, "python3", "-m", "http.server", "8080", "--bind", "198.51.100.2", "--directory", FindSiteDirectory() })
            start.ArgumentList.Add(arg);
        _server = Process.Start(start)!;
        // The server logs each request; reading and dropping its output keeps the pipes from filling.
        _server.OutputDataReceived += (_, _) => { };
        _server.ErrorDataReceived += (_, _) => { };
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();

        // Polls every 100 ms for up to 15 seconds, and either an early exit of the process or the
        // deadline ends the wait.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!IsServing())
        {
            if (_server.HasExited || DateTime.UtcNow > deadline)
            {
                // A constructor that throws hands no instance to anyone who could dispose it, so
                // the server and namespace are cleaned up here before the throw.
                Dispose();
                throw new InvalidOperationException($"The test site did not start at {Origin}.");
            }
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        if (_server is { HasExited: false })
        {
            // Killing the whole tree also covers the server process that was started under ip
            // netns exec.
            _server.Kill(entireProcessTree: true);
            _server.WaitForExit();
        }
        _server?.Dispose();

        if (_createdNamespace)
        {
            // Deleting one end of a veth pair removes its peer as well, so qzs inside the
            // namespace goes away together with qzh.
            Run("ip", "link", "del", "qzh");
            Run("ip", "netns", "del", Namespace);
        }
    }

    private static bool IsServing()
    {
        using var client = new TcpClient();
        try
        {
            // A refused connection faults the task and comes out of Wait as an AggregateException.
            // A connection that has not completed after 500 ms simply returns false.
            return client.ConnectAsync("198.51.100.2", 8080).Wait(TimeSpan.FromMilliseconds(500));
        }
        catch (AggregateException)
        {
            return false;
        }
    }

    /// <summary>tests/site, found by walking up from the test assembly's folder.</summary>
    private static string FindSiteDirectory()
    {
        // Walks from the test binaries up to the filesystem root and takes the first tests/site
        // that holds a sitemap.xml.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var site = Path.Combine(dir.FullName, "tests", "site");
            if (File.Exists(Path.Combine(site, "sitemap.xml")))
                return site;
        }
        throw new DirectoryNotFoundException("tests/site not found above " + AppContext.BaseDirectory);
    }

    private static string Run(string file, params string[] args)
    {
        var start = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // A failed ip step throws with ip's own error text, so the fixture stops at the step that
        // failed.
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{file} {string.Join(' ', args)} failed: {error}");
        return output;
    }
}

/// <summary>
/// Tests in the TestSite collection share one fixture instance, which is created before the first
/// of them runs and disposed after the last.
/// </summary>
[CollectionDefinition("TestSite")]
public sealed class TestSiteCollection : ICollectionFixture<TestSiteFixture>
{
}
