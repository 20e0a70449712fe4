// Stand-in for the Kitana host's documentation tab: [Documentation] on a device node makes the host open the Markdown file named.
using DortaTor.Desktop.Kitana.Extensions;
using DortaTor.Desktop.Kitana.Plugin.Interfaces;
using DortaTor.Desktop.Kitana.Plugin.Interfaces.Attributes;

namespace DortaTor.Desktop.Kitana.Plugin.Common.Markdown;

/// <summary>A documentation tab showing a Markdown file (path relative to the plugin's folder).</summary>
public class DocumentationAttribute : ExtensionAttribute
{
    public DocumentationAttribute(string title, string filePath) : base(typeof(MarkdownNode), title)
    {
        Arguments = [filePath];
    }
}

/// <summary>On load: reads the Markdown file named by OptionalArguments[0].</summary>
public class MarkdownNode : ObjectNode
{
    public string? FilePath { get; private set; }
    public string Content { get; private set; } = string.Empty;

    protected override async Task DoLoadAsync()
    {
        var fileName = (string)OptionalArguments![0];
        FilePath = this.FindPluginFile(fileName) ?? throw new FileNotFoundException($"Document {fileName} not found in the plugin's folder.", fileName);
        Content = await File.ReadAllTextAsync(FilePath);
        await base.DoLoadAsync();
    }
}
