/*
 * Wraps an outside failure, keeping the original as the inner exception.
 */
namespace MelraZo.Auth.Abstractions.Exceptions;

public class NatashaSDKException(string message, Exception innerException) : Exception(message, innerException);
