/*
 * Tests the CLI's update command against an HttpListener on a free loopback port, which serves
 * byte arrays from a path-keyed dictionary. Publish fills that dictionary with a manifest and, for
 * a version, a release zip and its checksum file. RunUpdateAsync points the command at this
 * server, and points the host's process path at a file named quasazo in a temp install folder that
 * starts with the content "old". The tests then check the exit code, the output and whether that
 * file was replaced.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using QuasaZo.Cli;

namespace QuasaZo.Tests.Cli;

/// <summary>
/// Runs update against a small file server on 127.0.0.1 holding the manifest, the release zip and
/// its checksum, and installs into a temp folder named through the host's process path.
/// </summary>
public sealed class CliUpdateCommandTests : IDisposable
{
    private readonly string _installDir = Directory.CreateTempSubdirectory("qz-cli-update-").FullName;
    /// <summary>
    /// Keyed by request path; Publish writes to it and ServeAsync reads from it, with unknown paths
    /// answered 404.
    /// </summary>
    private readonly Dictionary<string, byte[]> _files = new();
    private readonly HttpListener _listener = new();
    private readonly string _origin;

    public CliUpdateCommandTests()
    {
        // Binding a TcpListener to port 0 and stopping it yields a port number that HttpListener
        // then takes for the origin.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _origin = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(_origin + "/");
        _listener.Start();
        // Discarded on purpose: the serving loop runs until Dispose closes the listener.
        _ = ServeAsync();
        File.WriteAllText(ExePath, "old");
    }

    private string ExePath => Path.Combine(_installDir, "quasazo");

    public void Dispose()
    {
        _listener.Close();
        Directory.Delete(_installDir, recursive: true);
    }

    [Fact]
    public async Task Check_reports_a_newer_version_without_installing()
    {
        Publish("1.1.0", checksumOverride: null);

        var result = await RunUpdateAsync("--check");

        Assert.Equal(0, result.Exit);
        Assert.Contains("Update available: 1.0.0 → 1.1.0", result.Out);
        // --check only reports the version, so the installed file still reads "old".
        Assert.Equal("old", File.ReadAllText(ExePath));
    }

    [Fact]
    public async Task Update_installs_the_newer_release_into_the_install_folder()
    {
        Publish("1.1.0", checksumOverride: null);

        var result = await RunUpdateAsync();

        Assert.Equal(0, result.Exit);
        Assert.Contains("Updated quasazo from 1.0.0 to 1.1.0.", result.Out);
        // The zip's entries sit under one top-level folder, and the install copies their content
        // into the install folder itself, replacing quasazo and adding appsettings.json without
        // leaving quasazo.old.* files behind.
        Assert.Equal("new", File.ReadAllText(ExePath));
        Assert.True(File.Exists(Path.Combine(_installDir, "appsettings.json")));
        Assert.Empty(Directory.GetFiles(_installDir, "quasazo.old.*"));
    }

    [Theory]
    [InlineData("1.1.0", "Checksum mismatch for QuasaZo.Cli-1.1.0-")]
    [InlineData(null, "No CLI release is published yet")]
    public async Task Update_refuses_a_bad_release_and_keeps_the_installed_cli(string? latest, string message)
    {
        // With a version, the fixed checksum replaces the computed hash so the download fails
        // verification; with null, the manifest has no latestVersion and no zip is published.
        Publish(latest, checksumOverride: new string('0', 64));

        var result = await RunUpdateAsync();

        Assert.Equal(1, result.Exit);
        Assert.Contains(message, result.Error);
        Assert.Equal("old", File.ReadAllText(ExePath));
    }

    /// <summary>
    /// The version defaults to 1.0.0 in CliRun.NewHost, which is older than the published 1.1.0.
    /// </summary>
    private Task<(int Exit, string Out, string Error)> RunUpdateAsync(params string[] args)
        => CliRun.RunAsync(CliRun.NewHost(processPath: ExePath), ["update", "--site-origin", _origin, .. args]);

    /// <summary>Publishes a manifest and, for a version, its zip (one top-level folder) and checksum.</summary>
    private void Publish(string? version, string? checksumOverride)
    {
        // The $$ raw string keeps single braces literal, so the manifest is
        // {"latestVersion":"1.1.0"} for version 1.1.0.
        _files["/downloads/cli/index.json"] = Encoding.UTF8.GetBytes(version is null ? "{}" : $$"""{"latestVersion":"{{version}}"}""");
        if (version is null)
        {
            return;
        }

        using var zipStream = new MemoryStream();
        // The archive is disposed before ToArray, so the zip is finished when its bytes are taken.
        using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create))
        {
            foreach (var (name, content) in new[] { ("quasazo", "new"), ("appsettings.json", "{}") })
            {
                using var writer = new StreamWriter(zip.CreateEntry($"QuasaZo.Cli-{version}/{name}").Open());
                writer.Write(content);
            }
        }

        // Uses the command's own DetectRid, so the zip name matches the name the command requests
        // on this machine.
        var zipPath = $"/downloads/cli/{version}/QuasaZo.Cli-{version}-{CliUpdateCommand.DetectRid()}.zip";
        _files[zipPath] = zipStream.ToArray();
        var checksum = checksumOverride ?? Convert.ToHexStringLower(SHA256.HashData(_files[zipPath]));
        // The checksum file holds the hex hash, two spaces and a file name, ending in a newline.
        _files[zipPath + ".sha256"] = Encoding.UTF8.GetBytes(checksum + "  QuasaZo.Cli.zip\n");
    }

    /// <summary>
    /// GetContextAsync throws once Close is called, which ends the loop; each response is disposed
    /// after its body or its 404 is set.
    /// </summary>
    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            using var response = context.Response;
            if (_files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
            {
                await response.OutputStream.WriteAsync(body);
            }
            else
            {
                response.StatusCode = 404;
            }
        }
    }
}
