/*
 * Runs the local OpenSSH test server's start script and then exposes the key=value settings that
 * the server writes to server.env. Those settings come back as ready-made password and key login
 * requests and as the host key the tests expect. The constructor first climbs from the test binary
 * folder to the solution root to find the script. It reads server.env only after the script has
 * returned, so the values describe the server that the script left running.
 */
using System.Diagnostics;
using Selrevia.App.Services.Ssh;

namespace Selrevia.App.Tests;

/// <summary>
/// The local OpenSSH server of stubs/ssh-server/start.sh, started when it is not running, as its
/// server.env describes it (SELREVIA_SSHD_DIR, default /tmp/selrevia-sshd).
/// </summary>
public sealed class LocalSshServer
{
	private readonly Dictionary<string, string> _values;

	public LocalSshServer()
	{
		string root = AppContext.BaseDirectory;
		// Climbs one parent directory per pass; once the filesystem root is passed,
		// GetDirectoryName yields null and the constructor throws.
		while (!File.Exists(Path.Combine(root, "Selrevia.sln")))
		{
			root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("Selrevia.sln not found.");
		}

		Run("bash", Path.Combine(root, "stubs", "ssh-server", "start.sh"));
		string folder = Environment.GetEnvironmentVariable("SELREVIA_SSHD_DIR") ?? "/tmp/selrevia-sshd";
		// Split with a limit of 2 keeps any '=' inside a value. A line without '=' fails at
		// pair[1], and a repeated key makes ToDictionary throw.
		_values = File.ReadLines(Path.Combine(folder, "server.env"))
			.Select(line => line.Split('=', 2))
			.ToDictionary(pair => pair[0], pair => pair[1]);
	}

	public string this[string key] => _values[key];

	public SshConnectionRequest PasswordLogin => new(this["SELREVIA_SSH_HOST"], int.Parse(this["SELREVIA_SSH_PORT"]), this["SELREVIA_SSH_USER"], this["SELREVIA_SSH_PASSWORD"]);

	/// <summary>
	/// The record `with` copy keeps host, port and user from the password login, drops the password
	/// and adds the key file path.
	/// </summary>
	public SshConnectionRequest KeyLogin => PasswordLogin with { Password = null, KeyPath = this["SELREVIA_SSH_KEY_PATH"] };

	public SshHostKey HostKey => new(this["SELREVIA_SSH_HOST_KEY_ALGORITHM"], this["SELREVIA_SSH_HOST_FINGERPRINT"]);

	/// <summary>Runs a program and returns its standard output; a non-zero exit throws.</summary>
	public static string Run(string fileName, params string[] arguments)
	{
		using Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { RedirectStandardOutput = true, RedirectStandardError = true })!;
		string output = process.StandardOutput.ReadToEnd();
		string error = process.StandardError.ReadToEnd();
		process.WaitForExit();
		// A failing program surfaces as an exception carrying its exit code and standard error, so
		// a failed start script stops the fixture before server.env is read.
		return process.ExitCode == 0 ? output : throw new InvalidOperationException($"{fileName} exited with {process.ExitCode}: {error}");
	}
}
