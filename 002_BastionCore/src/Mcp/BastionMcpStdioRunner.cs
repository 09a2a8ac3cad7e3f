using System.Text.Json;
using Bastion.Core.Mcp;

namespace Bastion.Core.Mcp
{
    /// <summary>
    /// Standard Input/Output JSON-RPC transport host runner.
    /// Reads JSON-RPC line payloads from stdin, processes them via BastionMcpServer, and writes responses to stdout.
    /// </summary>
    public class BastionMcpStdioRunner
    {
        /// <summary>
        /// The server must not be null; the constructor throws ArgumentNullException otherwise, so
        /// every later use can skip the check.
        /// </summary>
        private readonly BastionMcpServer _server;
        private readonly TextReader? _defaultInput;
        private readonly TextWriter? _defaultOutput;

        public BastionMcpStdioRunner(BastionMcpServer server, TextReader? defaultInput = null, TextWriter? defaultOutput = null)
        {
            _server = server ?? throw new ArgumentNullException(nameof(server));
            _defaultInput = defaultInput;
            _defaultOutput = defaultOutput;
        }

        /// <summary>
        /// Executes the blocking loop reading from Console.In and writing to Console.Out.
        /// </summary>
        public Task RunAsync(CancellationToken cancellationToken = default)
        {
            // Injected reader and writer win over the console, which lets tests drive the loop
            // without real stdin or stdout.
            var input = _defaultInput ?? Console.In;
            var output = _defaultOutput ?? Console.Out;
            return RunAsync(input, output, cancellationToken);
        }

        /// <summary>
        /// Executes the background loop reading incoming JSON requests line-by-line.
        /// </summary>
        public async Task RunAsync(TextReader input, TextWriter output, CancellationToken cancellationToken = default)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // A null line means end of input, and the loop ends quietly with no error written.
                var line = await input.ReadLineAsync(cancellationToken);
                if (line == null) // EOF
                    break;

                // Blank or whitespace-only lines between messages are skipped, so stray newlines
                // never reach the server.
                line = line.Trim();
                if (string.IsNullOrEmpty(line))
                    continue;

                string? messageContent = null;

                // Support standard Content-Length headers if present
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                {
                    // A header whose length does not parse is dropped, and reading goes on with
                    // the next line as a fresh message.
                    if (!int.TryParse(line.Substring("Content-Length:".Length).Trim(), out var length))
                        continue;

                    // Read empty separating line
                    string? separator;
                    // Lines are read up to the first blank one, so any further header lines after
                    // Content-Length are thrown away.
                    do
                    {
                        separator = await input.ReadLineAsync(cancellationToken);
                    }
                    while (separator != null && !string.IsNullOrWhiteSpace(separator));

                    // Read payload chars
                    var buffer = new char[length];
                    int charsRead = 0;
                    int bytesRead = 0;
                    // The length counts UTF-8 bytes, not chars, so chars are read one at a time
                    // until their encoded size reaches the count.
                    while (bytesRead < length)
                    {
                        int read = await input.ReadAsync(buffer, charsRead, 1);
                        // If the input ends early, the partial payload is still passed on with
                        // only the chars that were read.
                        if (read <= 0)
                            break;
                        var c = buffer[charsRead];
                        bytesRead += c < 0x80 ? 1 : (c < 0x800 || char.IsSurrogate(c)) ? 2 : 3;
                        charsRead += read;
                    }
                    messageContent = new string(buffer, 0, charsRead);
                }
                else
                {
                    // Fallback: Line-delimited JSON
                    messageContent = line;
                }

                if (string.IsNullOrWhiteSpace(messageContent))
                    continue;

                // Process through JSON-RPC server and emit raw response line
                try
                {
                    var responseJson = _server.ProcessJsonRpc(messageContent);
                    // An empty reply, as for a notification, writes nothing, so the client gets no
                    // blank line.
                    if (!string.IsNullOrWhiteSpace(responseJson))
                    {
                        await output.WriteLineAsync(responseJson);
                        // Flushing after each reply matters because the client waits on every line
                        // before it sends more.
                        await output.FlushAsync(cancellationToken);
                    }
                }
                catch (Exception ex)
                {
                    // Fallback safety catch
                    var errorCtx = new
                    {
                        jsonrpc = "2.0",
                        id = (object?)null,
                        error = new { code = -32603, message = $"Internal stdio processing error: {ex.Message}" }
                    };
                    // Any exception becomes a JSON-RPC internal error (-32603) with a null id, so
                    // one bad message never stops the loop.
                    await output.WriteLineAsync(JsonSerializer.Serialize(errorCtx));
                    await output.FlushAsync(cancellationToken);
                }
            }
        }
    }
}
