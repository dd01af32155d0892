/*
 * Exception for a concurrency conflict on a license, optionally wrapping the underlying exception
 * that caused it.
 */
using System;

namespace LicenseManager.Core.Exceptions;

public sealed class LicenseConcurrencyException : LicenseException
{
    public LicenseConcurrencyException(string message) : base(message) { }
    public LicenseConcurrencyException(string message, Exception innerException) : base(message, innerException) { }
}
