namespace ZalviRel.UI.Services.Hosting;

/// <summary>
/// The host's sign-in screen, which <see cref="App"/> shows in place of the pages while nobody is
/// signed in. A host registers it only when it runs with accounts.
/// </summary>
public sealed record SignInView(Type Component);
