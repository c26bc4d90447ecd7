namespace Breeze.Core;

/// <summary>Where sign-in and sign-out stand.</summary>
public enum AuthState { Checking, SignedOut, SigningIn, SignedIn }
