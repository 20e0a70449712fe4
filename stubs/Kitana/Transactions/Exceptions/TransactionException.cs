// Stand-in for the Kitana host's transaction exception.
namespace DortaTor.Desktop.Kitana.Transactions.Exceptions;

public class TransactionException : Exception
{
    public TransactionException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
