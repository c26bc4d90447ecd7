/*
 * Only the contract is declared here; each front end or test supplies the code that opens pages
 * and sets the clipboard.
 */
using System;

namespace Breeze.Core;

/// <summary>
/// What the app asks of the operating system: open a page, put something on the clipboard. They live
/// behind an interface so each front end, and each test, can provide them its own way.
/// </summary>
public interface IPlatform
{
    void Open(Uri url);
    void Copy(string text);
}
