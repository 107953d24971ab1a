/*
 * Keeps one AccountSession in memory behind ISessionStore; set ReadError or WriteError to make
 * loads or writes throw, while SaveCount and DeleteCount count successful writes.
 */
using System;

namespace WiFiStudio.Core;

/// <summary>In-memory store for tests and previews.</summary>
public sealed class MemorySessionStore(AccountSession? initial = null) : ISessionStore
{
    public AccountSession? Session { get; set; } = initial;
    public Exception? ReadError { get; set; }
    public Exception? WriteError { get; set; }
    public int SaveCount { get; private set; }
    public int DeleteCount { get; private set; }

    public AccountSession? Load() => ReadError is { } e ? throw e : Session;
    /// <summary>
    /// WriteError is checked first, so a failing Save or Delete leaves Session and both counts
    /// unchanged.
    /// </summary>
    public void Save(AccountSession s) { if (WriteError is { } e) throw e; Session = s; SaveCount++; }
    public void Delete() { if (WriteError is { } e) throw e; Session = null; DeleteCount++; }
}
