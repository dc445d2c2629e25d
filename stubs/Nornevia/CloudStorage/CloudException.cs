// Stand-in for the error of the maker's cloud client (Nornevia.CloudStorage): an HTTP-like status
// and a short reason code.
using System;

namespace Nornevia.CloudStorage;

public class CloudException(int status, string reason, string message) : Exception(message)
{
    public int Status { get; } = status;

    public string Reason { get; } = reason;
}
