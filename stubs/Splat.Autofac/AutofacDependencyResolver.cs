// Stand-in for the Splat.Autofac package (not served on this feed), written from the program's callers.
using Autofac;
using Autofac.Core;

namespace Splat.Autofac;

/// <summary>
/// Splat's read-only resolver over a built Autofac container or lifetime scope, for <c>App.Services</c>.
/// A contract is looked up as an Autofac key (a service registered with <c>Named&lt;T&gt;(contract)</c> or
/// <c>Keyed&lt;T&gt;(contract)</c>); without a contract the default registration is used.
/// </summary>
/// <remarks>
/// An unregistered service yields null (or an empty sequence), as Splat requires. A registered service whose
/// construction fails still throws Autofac's exception, so that a broken registration is not mistaken for a
/// missing one.
/// </remarks>
public sealed class AutofacDependencyResolver : IReadonlyDependencyResolver
{
	private readonly ILifetimeScope _scope;

	/// <summary>Initializes a resolver that resolves from <paramref name="scope"/> (e.g. the built <see cref="IContainer"/>).</summary>
	/// <param name="scope">The container or lifetime scope; the caller keeps ownership of it.</param>
	public AutofacDependencyResolver(ILifetimeScope scope)
	{
		ArgumentNullException.ThrowIfNull(scope);
		_scope = scope;
	}

	/// <inheritdoc />
	public object? GetService(Type? serviceType) => GetService(serviceType, null);

	/// <inheritdoc />
	public object? GetService(Type? serviceType, string? contract)
	{
		if (serviceType is null)
		{
			return null;
		}

		return _scope.ResolveOptionalService(ToService(serviceType, contract));
	}

	/// <inheritdoc />
	public T? GetService<T>() => (T?)GetService(typeof(T), null);

	/// <inheritdoc />
	public T? GetService<T>(string? contract) => (T?)GetService(typeof(T), contract);

	/// <inheritdoc />
	public IEnumerable<object> GetServices(Type? serviceType) => GetServices(serviceType, null);

	/// <inheritdoc />
	public IEnumerable<object> GetServices(Type? serviceType, string? contract)
	{
		if (serviceType is null)
		{
			return [];
		}

		// Autofac answers IEnumerable<T> with every registration of T (an empty array when there is none).
		var collectionType = typeof(IEnumerable<>).MakeGenericType(serviceType);
		var services = _scope.ResolveService(ToService(collectionType, contract));
		return ((System.Collections.IEnumerable)services).Cast<object>().ToArray();
	}

	/// <inheritdoc />
	public IEnumerable<T> GetServices<T>() => GetServices<T>(null);

	/// <inheritdoc />
	public IEnumerable<T> GetServices<T>(string? contract) => GetServices(typeof(T), contract).Cast<T>().ToArray();

	private static Service ToService(Type serviceType, string? contract) =>
		contract is null ? new TypedService(serviceType) : new KeyedService(contract, serviceType);
}
