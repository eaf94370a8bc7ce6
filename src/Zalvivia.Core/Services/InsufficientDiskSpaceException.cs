/*
 * A message-only exception that adds nothing to the base Exception.
 */
namespace Zalvivia.Core.Services;

public sealed class InsufficientDiskSpaceException : Exception
{
    public InsufficientDiskSpaceException(string message) : base(message)
    {
    }
}
