/*
 * An exception that carries a status code alongside its message; the code can only be set through
 * the constructor.
 */
namespace Elvilia.Application.Exceptions;

public class AppException : Exception
{
    public AppException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
