// Stand-in for the Kitana host's toast and message-box services: they write to the host's console instead of showing windows.
namespace DortaTor.Desktop.Kitana.Services;

public interface IToastService
{
    void Show(string title, string message);
}

/// <summary>Writes each toast as one line.</summary>
public class ToastService : IToastService
{
    private readonly TextWriter output;

    public ToastService(TextWriter output)
    {
        this.output = output;
    }

    public void Show(string title, string message) => output.WriteLine($"[toast] {title}: {message}");
}

public enum MessageBoxButton
{
    OK,
}

public enum MessageBoxType
{
    Error,
}

public enum MessageBoxResult
{
    None,
    OK,
    Custom1,
    Custom2,
}

public interface IMessageBoxHandle
{
    string? CustomPrimaryButtonText { get; set; }
    string? CustomSecondaryButtonText { get; set; }
    MessageBoxType Type { get; set; }
    Task<MessageBoxResult> ShowAsync();
}

public interface IMessageBoxService
{
    IMessageBoxHandle CreateMessageBox(string title, string message, MessageBoxButton buttons);
}

/// <summary>
/// Shows a message box on text: writes the title, message and the buttons (numbered: the custom ones, then OK), then
/// reads the number of the chosen button from the input. An empty or unknown answer (or the end of the input) is None.
/// </summary>
public class ConsoleMessageBoxService : IMessageBoxService
{
    private readonly TextReader input;
    private readonly TextWriter output;

    public ConsoleMessageBoxService(TextReader input, TextWriter output)
    {
        this.input = input;
        this.output = output;
    }

    public IMessageBoxHandle CreateMessageBox(string title, string message, MessageBoxButton buttons) =>
        new Handle(this, title, message);

    private sealed class Handle(ConsoleMessageBoxService service, string title, string message) : IMessageBoxHandle
    {
        public string? CustomPrimaryButtonText { get; set; }
        public string? CustomSecondaryButtonText { get; set; }
        public MessageBoxType Type { get; set; }

        public Task<MessageBoxResult> ShowAsync()
        {
            var choices = new List<(string Text, MessageBoxResult Result)>();
            if (CustomPrimaryButtonText != null) choices.Add((CustomPrimaryButtonText, MessageBoxResult.Custom1));
            if (CustomSecondaryButtonText != null) choices.Add((CustomSecondaryButtonText, MessageBoxResult.Custom2));
            choices.Add(("OK", MessageBoxResult.OK));

            service.output.WriteLine($"[{Type}] {title}: {message}");
            for (var i = 0; i < choices.Count; i++) service.output.WriteLine($"  {i + 1}. {choices[i].Text}");
            var answer = service.input.ReadLine();
            return Task.FromResult(int.TryParse(answer, out var n) && n >= 1 && n <= choices.Count ? choices[n - 1].Result : MessageBoxResult.None);
        }
    }
}
