namespace WiFiStudio.Core;

/// <summary>One HTTP GET attempt in a round — success or timeout alike.</summary>
public readonly record struct HttpAttempt(string Id, string Url, double? Ms, int? Status);
