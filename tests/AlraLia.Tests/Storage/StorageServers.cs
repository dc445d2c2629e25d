/*
 * Test fixtures that run an external server program on a free loopback port. ServerFixture picks
 * the port, starts the process, waits until the port accepts connections and kills the process on
 * dispose. MotoServer runs an S3-compatible server through python3. RcloneWebDav serves a
 * temporary folder over WebDAV with fixed credentials.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace AlraLia.Tests.Storage;

/// <summary>A server program started on a free 127.0.0.1 port and killed on dispose.</summary>
public abstract class ServerFixture : IDisposable
{
    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}";
    private readonly Process process;

    protected ServerFixture(string file, Func<int, string> args)
    {
        // Port 0 lets the OS choose a free port. The listener is stopped at once so the server
        // process can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Both output streams are redirected and drained with no-op handlers, so the child cannot
        // block on a full pipe.
        process = Process.Start(new ProcessStartInfo(file, args(Port)) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Tries a connection every 100 ms. It returns on the first success. Once 30 s have passed
        // or the process has exited, the filter no longer matches, so the SocketException escapes
        // the constructor.
        for (var until = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(100))
        {
            try { using var c = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) when (DateTime.UtcNow < until && !process.HasExited) { }
        }
    }

    public void Dispose()
    {
        // Kills the started process together with any children it spawned.
        process.Kill(entireProcessTree: true);
        process.WaitForExit();
    }
}

public sealed class MotoServer : ServerFixture
{
    public MotoServer() : base("python3", p => $"-m moto.server -H 127.0.0.1 -p {p}")
    {
        // These run after the base constructor, so the server is already up. They set dummy
        // credentials and a region in this process's environment for the S3 client the tests
        // create, and turn off the SDK's instance-metadata lookup.
        Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", "test");
        Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", "test");
        Environment.SetEnvironmentVariable("AWS_REGION", "us-east-1");
        Environment.SetEnvironmentVariable("AWS_EC2_METADATA_DISABLED", "true");
    }
}

public sealed class RcloneWebDav : ServerFixture
{
    /// <summary>
    /// Static, so every fixture instance serves the same temporary folder, created once when the
    /// type is initialised.
    /// </summary>
    public static readonly string Root = Directory.CreateTempSubdirectory("davroot").FullName;
    public RcloneWebDav() : base("rclone", p => $"serve webdav {Root} --addr 127.0.0.1:{p} --user u --pass p") { }
}
