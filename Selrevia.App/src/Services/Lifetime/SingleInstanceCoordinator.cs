using System.Net.Sockets;

namespace Selrevia.App.Services.Lifetime;

/// <summary>
/// Keeps one running instance per data folder. The first instance holds an exclusive lock on the
/// lock file and listens on a socket beside it; a later launch finds the lock taken, asks the first
/// instance to come forward through the socket and exits.
/// </summary>
internal sealed class SingleInstanceCoordinator : IDisposable
{
	private readonly FileStream _lock;
	private readonly Socket _listener;
	private readonly string _socketPath;
	private Action? _activationHandler;

	private SingleInstanceCoordinator(FileStream lockStream, Socket listener, string socketPath)
	{
		_lock = lockStream;
		_listener = listener;
		_socketPath = socketPath;
		_ = AcceptAsync();
	}

	/// <summary>
	/// Takes the instance lock, or signals the instance that holds it and returns null.
	/// </summary>
	public static SingleInstanceCoordinator? TryAcquire(string lockPath)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(lockPath)!);
		string socketPath = lockPath + ".sock";
		FileStream lockStream;
		try
		{
			lockStream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
		}
		catch (IOException)
		{
			Signal(socketPath);
			return null;
		}

		// The lock is held, so a socket file left behind by a crashed instance can be replaced.
		File.Delete(socketPath);
		Socket listener = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
		listener.Bind(new UnixDomainSocketEndPoint(socketPath));
		listener.Listen(4);
		return new SingleInstanceCoordinator(lockStream, listener, socketPath);
	}

	/// <summary>
	/// Sets what runs when a later launch asks this instance to come forward; it may run on any
	/// thread.
	/// </summary>
	public void SetActivationHandler(Action handler) => _activationHandler = handler;

	public void Dispose()
	{
		_listener.Dispose();
		File.Delete(_socketPath);
		_lock.Dispose();
	}

	private static void Signal(string socketPath)
	{
		try
		{
			using Socket client = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
			client.Connect(new UnixDomainSocketEndPoint(socketPath));
			client.Send("activate"u8);
		}
		catch (SocketException)
		{
			// The first instance is still starting or already gone; there is nothing to bring
			// forward.
		}
	}

	private async Task AcceptAsync()
	{
		while (true)
		{
			try
			{
				using Socket connection = await _listener.AcceptAsync();
				_activationHandler?.Invoke();
			}
			catch (Exception exception) when (exception is SocketException or ObjectDisposedException)
			{
				return;
			}
		}
	}
}
