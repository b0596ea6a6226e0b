// Stands in for Sdcb.LibRaw, which the NuGet registry does not serve; the work is handed on to Magick.NET.
namespace Sdcb.LibRaw;

/// <summary>Raised when a file cannot be opened, decoded or has no embedded thumbnail.</summary>
public class LibRawException : Exception
{
    public LibRawException(string message) : base(message) { }

    public LibRawException(string message, Exception innerException) : base(message, innerException) { }
}
