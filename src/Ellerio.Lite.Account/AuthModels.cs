/*
 * Declares the account layer's shared vocabulary: sign-in states, OAuth providers, callback page
 * kinds, refresh outcomes, token validation failures, and a hook for opening a URI.
 */
using System;

namespace Ellerio.Lite.Account;

public enum AuthStatus { SignedOut, Restoring, WaitingForBrowser, CompletingSignIn, SignedIn }
public enum OAuthProvider { Google, Discord }
public enum CallbackPageKind { Success, Cancelled, Failed, NotFound }
public enum RefreshOutcome { Refreshed, Rejected, Offline }
public enum TokenProblem { None, Malformed, WrongAlgorithm, BadSignature, WrongIssuer, WrongAudience, WrongProduct, NotActive, WrongUser, BadLifetime, Expired }
public interface IBrowserLauncher { void Open(Uri uri); }
