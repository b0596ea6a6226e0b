/*
 * Exception signalling a concurrency conflict, optionally wrapping the underlying cause.
 */
using System;

namespace ZalviRel.Core.Exceptions;

public sealed class ConcurrencyConflictException(
    string message,
    Exception? innerException = null) : Exception(message, innerException)
{
}
