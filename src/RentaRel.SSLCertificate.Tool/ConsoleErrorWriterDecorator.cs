using System.Text;

namespace RentaRel.SSLCertificate.Tool;

/// <summary>
/// Output redirector, making sure errors are written to the Error stream in the console in red.
/// </summary>
public class ConsoleErrorWriterDecorator : TextWriter
{
  private readonly TextWriter _originalConsoleStream;

  /// <summary>
  /// Wraps the specified console text writer
  /// </summary>
  public ConsoleErrorWriterDecorator(TextWriter consoleTextWriter)
  {
    _originalConsoleStream = consoleTextWriter;
  }

  /// <summary>
  /// Only WriteLine(string?) is overridden, so other writes through this writer fall back to the
  /// TextWriter base behaviour and are not coloured red.
  /// </summary>
  public override void WriteLine(string? value)
  {
    // The previous colour is restored after the write so later normal output keeps the console's
    // prior colour.
    var currentColor = Console.ForegroundColor;
    Console.ForegroundColor = ConsoleColor.Red;
    _originalConsoleStream.WriteLine(value);
    Console.ForegroundColor = currentColor;
  }

  /// <inheritdoc />
  public override Encoding Encoding => Encoding.Default;

  /// <summary>
  /// Sets the error output to Console.Error
  /// </summary>
  public static void SetToConsole()
  {
    Console.SetError(new ConsoleErrorWriterDecorator(Console.Error));
  }
}
