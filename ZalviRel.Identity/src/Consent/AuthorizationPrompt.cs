namespace ZalviRel.Identity.Consent;

/// <summary>
/// What an authorize request asks for — the consent screen's copy. It carries parsed
/// client details and scopes.
/// </summary>
public sealed record AuthorizationPrompt(
   AuthorizationDetails Details,
   // Set when the client already holds a grant for these scopes: authorizing is then a
   // no-op, and the correct response is to send the visitor where they were headed.
   Uri? AlreadyGranted);

/// <summary>The parsed OAuth request the consent screen explains to its visitor.</summary>
public sealed record AuthorizationDetails(string ClientName, IReadOnlyList<string> Scopes);
