namespace Selrevia.App.Tests;

/// <summary>
/// The tests that change the local server's /opt/selrevia. What is there is moved aside before the
/// first of them and put back after the last, so a run leaves the server as it found it.
/// </summary>
[CollectionDefinition("/opt/selrevia")]
public sealed class ServerStackCollection : ICollectionFixture<ServerStackCollection.SetAside>
{
	public sealed class SetAside : IDisposable
	{
		private const string StackFolder = "/opt/selrevia";
		private readonly string _aside = $"/opt/selrevia-before-tests-{Guid.NewGuid():N}";

		public SetAside()
		{
			if (Directory.Exists(StackFolder))
			{
				Directory.Move(StackFolder, _aside);
			}
		}

		public void Dispose()
		{
			if (Directory.Exists(StackFolder))
			{
				Directory.Delete(StackFolder, recursive: true);
			}

			if (Directory.Exists(_aside))
			{
				Directory.Move(_aside, StackFolder);
			}
		}
	}
}
