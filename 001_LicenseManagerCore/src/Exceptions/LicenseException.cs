/*
 * Base type of every license exception here, letting callers catch all of them with one handler.
 */
using System;

namespace LicenseManager.Core.Exceptions;

public class LicenseException : Exception
{
    public LicenseException(string message) : base(message) { }
    public LicenseException(string message, Exception innerException) : base(message, innerException) { }
}
