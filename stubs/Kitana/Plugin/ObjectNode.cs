// Stand-in for the Kitana host's node tree: ObjectNode, its children and its load/initialize/dispose lifecycle.
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using Splat;

namespace DortaTor.Desktop.Kitana.Plugin.Interfaces
{

public interface IObjectNode
{
    string Title { get; }
    IObjectNode? Parent { get; }
}

}

namespace DortaTor.Desktop.Kitana.Extension
{
/// <summary>
/// A node of a system's tree. Lifecycle (see <see cref="OpenAsync"/>): LoadAsync runs DoLoadAsync once;
/// the host then runs InitializeNodeAsync once, then opens each child the same way; when the whole tree is open it
/// calls InitializeNodeOnViewModelsBuilt on every node (parents first). A child added to a loaded node is loaded at
/// once; a child added to an initialized node is opened at once. Removing a child disposes it. A child that fails
/// to open is logged and left as it is; the others still open.
/// </summary>
public abstract class ObjectNode : ExtensionBase, IObjectNode, IDisposable
{
    private readonly List<ObjectNode> children = new();

    public ObjectNode? Parent { get; private set; }
    public IReadOnlyList<ObjectNode> Children => children;
    /// <summary>The arguments the extension attribute that created the node gave it.</summary>
    public object[]? OptionalArguments { get; set; }
    public bool IsInitialized { get; private set; }
    private bool isLoaded, isDisposed;

    /// <summary>Set on the root nodes of a built system.</summary>
    internal EvalSystem.EvalSystem? System { get; set; }

    IObjectNode? IObjectNode.Parent => Parent;

    public async Task LoadAsync()
    {
        if (isLoaded) return;
        isLoaded = true;
        await DoLoadAsync();
    }

    protected virtual Task DoLoadAsync() => Task.CompletedTask;

    public virtual Task InitializeNodeAsync() => Task.CompletedTask;

    public virtual Task InitializeNodeOnViewModelsBuilt() => Task.CompletedTask;

    /// <summary>Loads and initializes this node (each once), then opens its children.</summary>
    public async Task OpenAsync()
    {
        await LoadAsync();
        if (!IsInitialized)
        {
            await InitializeNodeAsync();
            IsInitialized = true;
        }

        foreach (var child in children.ToArray())
        {
            try
            {
                await child.OpenAsync();
            }
            catch (Exception e)
            {
                this.Log().Error(e, $"Could not open node {child.Title} of {Title}.");
            }
        }
    }

    /// <summary>Calls InitializeNodeOnViewModelsBuilt on this node, then on its children.</summary>
    public async Task ViewModelsBuiltAsync()
    {
        await InitializeNodeOnViewModelsBuilt();
        foreach (var child in children.ToArray())
        {
            await child.ViewModelsBuiltAsync();
        }
    }

    public async Task AddChildrenAsync(params ObjectNode[] nodes)
    {
        foreach (var node in nodes)
        {
            node.Parent = this;
            children.Add(node);
            if (IsInitialized) await node.OpenAsync();
            else if (isLoaded) await node.LoadAsync();
        }
    }

    /// <summary>Adds a child shown as a tab of this node.</summary>
    public Task AddTabbedChildAsync(ObjectNode node) => AddChildrenAsync(node);

    public Task RemoveChildrenAsync(params ObjectNode[] nodes)
    {
        foreach (var node in nodes)
        {
            if (!children.Remove(node)) continue;
            node.Parent = null;
            node.Dispose();
        }
        return Task.CompletedTask;
    }

    protected virtual void DoDispose()
    {
    }

    public void Dispose()
    {
        if (isDisposed) return;
        isDisposed = true;
        foreach (var child in children.ToArray()) child.Dispose();
        DoDispose();
    }
}
}
