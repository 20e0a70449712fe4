// Stand-in for the Kitana host's transaction exception (the project only catches it).
namespace DortaTor.Desktop.Kitana.Transactions.Exceptions;

public class TransactionException : Exception
{
}
