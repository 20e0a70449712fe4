/*
 * Defines an exception that adds no state and passes its message unchanged to Exception.
 */
namespace DortaTor.DiagramSerializeable.Exceptions;
public class NonSerializableException(string message) : Exception(message)
{
}
