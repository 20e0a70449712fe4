// Stand-in for the Kitana host's transaction metadata attributes (names and tool descriptions; nothing here reads them).
namespace DortaTor.Desktop.Kitana.Transactions;

[AttributeUsage(AttributeTargets.Class)]
public class TransactionAttribute : Attribute
{
    public TransactionAttribute()
    {
    }

    public TransactionAttribute(string name, bool cancellable = true)
    {
    }

    public TransactionAttribute(bool isScriptable, string? name, string? description, bool cancellable)
    {
    }

    public bool IsScriptable { get; set; }
    public string? ToolName { get; set; }
    public string? ToolTitle { get; set; }
    public string? ToolDescription { get; set; }
    public bool IsReadOnly { get; set; }
    public bool IsIdempotent { get; set; }
}

/// <summary>Marks a property of a transaction's parameters as one a user or script supplies.</summary>
[AttributeUsage(AttributeTargets.Property)]
public class TransactionParameterAttribute : Attribute
{
}
