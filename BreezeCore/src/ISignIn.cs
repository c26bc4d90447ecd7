using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Breeze.Core;

/// <summary>
/// Where a sign-in gets its parameters. How it gets them is the platform's business.
/// </summary>
public interface ISignIn
{
    /// <remarks><paramref name="create"/> asks for a new account; <paramref name="cancel"/> cancels the sign-in.</remarks>
    Task<IReadOnlyDictionary<string, string>> AuthorizeAsync(bool create, CancellationToken cancel);
}
