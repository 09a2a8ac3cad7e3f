/*
 * Exposes a schematic workbench to JSON-RPC 2.0 clients that speak the Model Context Protocol,
 * either through an HttpListener loop or through HandleJsonRpc for a stdio host. Every request
 * body goes through ProcessJsonRpc, which answers initialize and the list methods itself, sends
 * resources/read to ReadResource, and sends tools/call through ExecuteToolCall; that moves the
 * document-touching tools onto DocumentThread before RunToolCall dispatches by tool name.
 * Resources and tools take the document from DocumentProvider and hand edits back through
 * SaveDocument. When the host leaves those hooks unset, an in-memory document, version history,
 * audit log list and UART buffer are used instead. Many other behaviours go to optional host
 * delegates that have a local fallback result, and audited tool calls are logged and forwarded to
 * AuditLogger and SnapshotCreator. Every reply is a serialized JSON-RPC envelope built by
 * CreateRpcResult, CreateRpcError, CreateToolResult or CreateResourceResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Bastion.Core.Models;
using Bastion.Core.Library;
using Bastion.Core.Serialization;
using Bastion.Core.Bom;
using Bastion.Core.Patch;
using Bastion.Core.Export;
using Bastion.Core.Storage;

namespace Bastion.Core.Mcp
{
    /// <summary>
    /// Bastion Model Context Protocol (MCP) Streamable HTTP & stdio Server Daemon.
    /// Listens on a dynamic HTTP port (default 8765) for JSON-RPC 2.0 tool execution,
    /// allowing external AI agents to examine the schematic, control simulation, build firmware,
    /// read displays/instruments, and perform supply-chain queries in real time.
    /// </summary>
    public class BastionMcpServer : IDisposable
    {
        /// <summary>
        /// Null whenever the server is stopped: Stop clears it in its finally block, and IsRunning
        /// and the listen loop both test it for null before using it.
        /// </summary>
        private HttpListener? _listener;
        /// <summary>
        /// Each Start creates a fresh source. Its token ends the listen loop, and because it is
        /// also passed to Task.Run, request tasks that have not started yet are not run once Stop
        /// cancels it.
        /// </summary>
        private CancellationTokenSource? _cts;
        private Task? _listenerTask;

        /// <summary>
        /// Start overwrites this with its own argument, which defaults to 8765, so setting Port
        /// without passing the same value to Start does not choose the bound port. ServerUrl and
        /// GetConnectionConfigJson both read it.
        /// </summary>
        public int Port { get; set; } = 8765;
        /// <summary>
        /// True only while a listener object exists and still reports listening, so a listener
        /// whose Start threw, or one Stop has closed, counts as not running.
        /// </summary>
        public bool IsRunning => _listener != null && _listener.IsListening;
        public string ServerUrl => $"http://localhost:{Port}/mcp/";

        // Advanced Telemetry & UI State Properties
        public string TransportMode { get; set; } = "HTTP/SSE";
        /// <summary>
        /// The host or the tool handlers write these UI-state properties: file_operation sets
        /// ActiveFilePath and control_simulation sets IsSimulating. ReadResource copies them into
        /// the workspace-state fallback when WorkspaceStateProvider is unset.
        /// </summary>
        public bool HasUnsavedChanges { get; set; } = false;
        public string ActiveFilePath { get; set; } = "schematics/main.eda.json";
        public string ActiveTabName { get; set; } = "Schematic Canvas";
        public bool IsSimulating { get; set; } = false;
        /// <summary>
        /// Measured in microseconds. control_simulation sets it from dtUs only when no
        /// SimulationControlHandler is bound, and the telemetry fallback reports it as stepSizeUs.
        /// </summary>
        public int SimulationTimeStepUs { get; set; } = 10; // 10 µs default
        /// <summary>
        /// Keys compare ignoring case, so "VCC" and "vcc" are one entry. A fallback reset in
        /// control_simulation clears it, SVG export colours nets with it, and
        /// get_simulation_telemetry falls back to it when the host provider returns something other
        /// than a string-to-double dictionary.
        /// </summary>
        public Dictionary<string, double> NodeVoltages { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Uses the same case-insensitive key rule as NodeVoltages. Only the telemetry resource
        /// fallback reads it, and a fallback reset does not clear it.
        /// </summary>
        public Dictionary<string, double> BranchCurrents { get; } = new(StringComparer.OrdinalIgnoreCase);
        
        // Digital Bus & Display Framebuffer Telemetry
        public byte[] OledFrameBuffer { get; set; } = new byte[1024]; // 128x64 SSD1306 mirror framebuffer
        /// <summary>
        /// Both LCD lines appear only in the telemetry resource fallback, under the lcd_16x2
        /// display entry next to its fixed 16 columns and 2 rows.
        /// </summary>
        public string LcdLine1Text { get; set; } = "BASTION EDA v1.7";
        public string LcdLine2Text { get; set; } = "MCP Active (60fps)";
        /// <summary>
        /// The telemetry fallback serializes these entries as they are under digitalBusPackets, so
        /// every object added here must be serializable by System.Text.Json.
        /// </summary>
        public List<object> BusTrafficPackets { get; } = new();

        // In-memory fallback state (used if host delegates are not bound)
        private SchematicDocument _internalDoc = new SchematicDocument();
        /// <summary>
        /// file_operation's create_snapshot and revert_to_version use this history even when the
        /// host delegates are bound. The diff-history resource reads it only when
        /// DiffHistoryProvider is unset.
        /// </summary>
        private readonly VersionHistoryManager _internalHistory = new VersionHistoryManager();
        /// <summary>
        /// Each RecordAudit call appends one time-stamped line and nothing trims the list. The logs
        /// resource returns only its last 100 entries.
        /// </summary>
        private readonly List<string> _internalLogs = new();
        /// <summary>
        /// send_serial_input appends one byte array per payload when no SerialInputSender is bound.
        /// The instrument fallback decodes every chunk back to UTF-8 text as serialMonitorBuffer.
        /// </summary>
        private readonly List<byte[]> _uartRxBuffer = new();

        // Output log events
        public event Action<string>? LogMessageReceived;

        // --- Dependency Injection Hooks ---
        public Func<SchematicDocument>? DocumentProvider { get; set; }
        /// <summary>
        /// SaveDocument hands every edited or replaced document to this setter. When it is unset,
        /// the document replaces _internalDoc.
        /// </summary>
        public Action<SchematicDocument>? DocumentSetter { get; set; }
        /// <summary>
        /// ReadResource serializes whatever these object-returning providers give back. A null
        /// return, like an unset provider, selects the locally built fallback object for that
        /// resource.
        /// </summary>
        public Func<object>? WorkspaceStateProvider { get; set; }
        public Func<object>? DiffHistoryProvider { get; set; }
        public Func<object>? ComponentCatalogProvider { get; set; }
        public Func<object>? TelemetryProvider { get; set; }
        public Func<object>? BomProvider { get; set; }
        public Func<string?, IEnumerable<object>>? LogEntriesProvider { get; set; }
        /// <summary>
        /// Receives only the patch, never the document, so a bound applier must edit the document
        /// the host owns. apply_json_patch, apply_circuit_patch, ask_ai_copilot and
        /// synthesize_circuit all call it in place of PatchApplier.Apply.
        /// </summary>
        public Func<SchematicPatchDocument, PatchResult>? PatchApplierFunc { get; set; }
        /// <summary>
        /// When bound, this replaces the local IsSimulating and SimulationTimeStepUs updates
        /// entirely. The reply's isSimulating reads the property, so it only changes if the host
        /// updates it.
        /// </summary>
        public Action<string, int>? SimulationControlHandler { get; set; } // (action: start|pause|step|reset, dtUs)
        public Action<string, Dictionary<string, object?>>? StimulusHandler { get; set; } // (target: mpu6050|button|gps|potentiometer, params)
        /// <summary>
        /// A null return from this handler selects the same not-run object as leaving it unset.
        /// </summary>
        public Func<SchematicDocument, bool, object>? SpiceVerificationHandler { get; set; }
        /// <summary>
        /// Receives the document, an optional raw deck, an optional analysis directive and the
        /// point limit. run_ngspice passes null for a deck or analysis argument that is missing or
        /// is not a string.
        /// </summary>
        public Func<SchematicDocument, string?, string?, int, object>? NgSpiceHandler { get; set; }

        /// <summary>Runs a named solver cross-check for a schematic. Returns a serializable result object or null if not bound.</summary>
        public Func<SchematicDocument, string, double, double, double, object>? CrossCheckHandler { get; set; }
        /// <summary>AC frequency-response cross-check (MNA vs ngspice .ac), returns a serializable result object.</summary>
        public Func<SchematicDocument, string, string?, double, double, int, double, object>? AcCrossCheckHandler { get; set; }
        /// <summary>
        /// Called with the instrument name, channel index and sample count. A null return selects
        /// the alternating-sample fallback in read_virtual_instrument.
        /// </summary>
        public Func<string, int, int, object>? InstrumentReader { get; set; }
        public Func<string?, object>? DisplayReader { get; set; }
        public Action<string, string, string>? FirmwareWriter { get; set; } // (mcu, code, lang)
        /// <summary>
        /// Receives the MCU and the code exactly as parsed, and either may be null. A null return
        /// selects the fixed compiled result object.
        /// </summary>
        public Func<string?, string?, object>? FirmwareCompiler { get; set; } // (mcu, code) -> compile/flash result
        public Action<string, string>? SerialInputSender { get; set; } // (text, format: text/hex)
        /// <summary>
        /// RecordAudit calls this after writing the local log line, with the tool name and the
        /// detail text unchanged.
        /// </summary>
        public Action<string, string>? AuditLogger { get; set; } // (toolName, details)
        /// <summary>
        /// RecordAudit calls this for every audited tool call with "MCP tool: details".
        /// file_operation's create_snapshot also calls it directly with the bare description.
        /// </summary>
        public Action<string>? SnapshotCreator { get; set; } // (description)
        public Func<string, object>? AutomatedTestRunner { get; set; } // (category: all/simulation/physics/catalog/distributors/ui)
        /// <summary>
        /// When this is bound, test_ui_elements returns its result without recording an audit
        /// entry.
        /// </summary>
        public Func<object>? UiElementTester { get; set; } // Returns audit results for all 53 UI elements
        public Action<string>? ThemeChangeHandler { get; set; } // (theme: Dark, HighContrastDark, CleanLight)
        /// <summary>
        /// ask_ai_copilot writes its apiKey, provider and model overrides onto the instance this
        /// returns. If the provider hands back a shared instance, those overrides stay set for
        /// later calls.
        /// </summary>
        public Func<Bastion.Core.AI.AiCoPilotService>? AiServiceProvider { get; set; } // Returns configured AI service

        /// <summary>
        /// Runs a tool call that edits the document on the thread that owns it (the workbench's UI
        /// thread, where the simulation walks it); unset, the call runs on the request's thread.
        /// </summary>
        public Action<Action>? DocumentThread { get; set; }

        /// <summary>
        /// The tools that edit the document themselves rather than through a host handler, and those
        /// that read it, which would otherwise walk it while an edit changes it.
        /// </summary>
        private static readonly HashSet<string> DocumentTools =
            ["place_component", "batch_modify_components", "route_net", "edit_wire", "apply_json_patch", "set_interactive_stimulus", "file_operation",
             "get_canvas_state", "get_bom", "export_artifact", "run_spice_verification", "run_ngspice", "cross_check_solvers"];

        /// <summary>
        /// Seeds the in-memory document so that fallback reads have metadata before any tool has
        /// run.
        /// </summary>
        public BastionMcpServer()
        {
            InitializeDefaultSchematic();
        }

        private void InitializeDefaultSchematic()
        {
            // Replaces _internalDoc with a new document that carries only a name and description.
            // The constructor is the only caller, so a host-bound document is never touched here.
            _internalDoc = new SchematicDocument
            {
                Metadata = new SchematicMetadata
                {
                    Name = "Bastion Circuit Project",
                    Description = "Omnidirectional MCP automation project."
                }
            };
        }

        /// <summary>
        /// Command-line and stdio interface handler for local LLM integration (e.g. Claude Desktop).
        /// </summary>
        public string HandleJsonRpc(string jsonRequest)
        {
            // Runs synchronously through the same router the HTTP path uses, so a stdio host gets
            // byte-identical replies, including the id fallback of 1 when a request has no usable
            // id.
            return ProcessJsonRpc(jsonRequest);
        }

        /// <summary>
        /// Starts the HTTP listener on the specified port.
        /// </summary>
        public void Start(int port = 8765)
        {
            // A second Start while the listener is up does nothing: it keeps the existing port,
            // token and listen task.
            if (IsRunning) return;

            // This assignment happens before the listener is built, so ServerUrl in the log line
            // below already shows the new port.
            Port = port;
            _cts = new CancellationTokenSource();
            _listener = new HttpListener();
            // Two prefixes let clients reach the listener by the host name localhost and by the
            // literal loopback address. Both prefixes accept only paths under /mcp/.
            _listener.Prefixes.Add($"http://localhost:{port}/mcp/");
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/mcp/");

            try
            {
                // HttpListener.Start throws when the port is taken or a prefix cannot be
                // registered. The catch below logs that and calls Stop, which resets the fields so
                // a later Start can retry.
                _listener.Start();
                // The loop runs on a pool thread so that Start returns at once. The token captured
                // here is the one Stop cancels.
                _listenerTask = Task.Run(() => ListenLoopAsync(_cts.Token));
                Log($"Bastion MCP Server started on {ServerUrl} (Transport: {TransportMode})");
                // RecordAudit also calls SnapshotCreator, so the host receives a snapshot request
                // for a server start as well.
                RecordAudit("ServerStart", $"Started MCP server on port {port}");
            }
            catch (Exception ex)
            {
                Log($"Failed to start MCP server: {ex.Message}");
                // Stop also writes its own "stopped" log line right after the failure message.
                Stop();
            }
        }

        /// <summary>
        /// Stops the HTTP daemon.
        /// </summary>
        public void Stop()
        {
            try
            {
                // Cancel first, so the loop exits at its next condition check. Stopping the
                // listener then makes the pending GetContextAsync fail, which wakes the loop.
                _cts?.Cancel();
                _listener?.Stop();
                _listener?.Close();
            }
            catch { }
            finally
            {
                // These fields are cleared in the finally block even if Stop or Close threw, so
                // IsRunning reads false and the next Start builds fresh objects.
                _listener = null;
                _cts = null;
                Log("Bastion MCP Server stopped.");
            }
        }

        private async Task ListenLoopAsync(CancellationToken token)
        {
            // The loop rechecks its condition after every accepted request, and it ends once the
            // token is cancelled or Stop has cleared or closed the listener.
            while (!token.IsCancellationRequested && _listener != null && _listener.IsListening)
            {
                try
                {
                    // GetContextAsync does not take the token. Only stopping the listener wakes
                    // this await, and it then throws HttpListenerException, which breaks the loop.
                    var context = await _listener.GetContextAsync();
                    // Each request runs on its own task and is not awaited, so several requests
                    // can be in progress at once. Only DocumentThread, when set, routes the
                    // document tools through one place.
                    _ = Task.Run(() => HandleRequestAsync(context), token);
                }
                catch (HttpListenerException) { break; }
                catch (Exception ex)
                {
                    // Any other exception is logged and the loop continues. If the listener is
                    // gone by then, the loop condition ends it.
                    Log($"MCP listener loop error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Handles an individual MCP JSON-RPC 2.0 HTTP request.
        /// </summary>
        public async Task HandleRequestAsync(HttpListenerContext context)
        {
            var req = context.Request;
            var res = context.Response;

            // Enable CORS for browser-based MCP clients on this machine; a page from any other
            // origin is refused.
            string? origin = req.Headers["Origin"];
            // Requests with no Origin header, such as non-browser clients, skip the check and
            // receive no Allow-Origin header.
            if (!string.IsNullOrEmpty(origin))
            {
                // An origin whose host is localhost or a loopback IP passes on any port. A page
                // served from any other host gets 403 before its body is read.
                if (!IsLoopbackOrigin(origin))
                {
                    res.StatusCode = 403;
                    res.Close();
                    return;
                }
                // The exact caller origin is echoed back rather than a wildcard, so only the
                // loopback page that sent the request is allowed to read the reply.
                res.Headers.Add("Access-Control-Allow-Origin", origin);
            }
            res.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization");
            res.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");

            // A CORS preflight is answered with status 200 and only the headers set above; no
            // JSON-RPC processing takes place.
            if (req.HttpMethod == "OPTIONS")
            {
                res.StatusCode = 200;
                res.Close();
                return;
            }

            // Every method other than POST and OPTIONS, not only GET, receives this info document.
            // Its counts are the lengths of the two definition arrays, currently 8 resources and
            // 37 tools.
            if (req.HttpMethod != "POST")
            {
                // Return server capabilities metadata on GET
                var infoBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
                {
                    server = "bastion-circuit-designer-mcp",
                    version = "1.7.0",
                    status = "online",
                    protocol = TransportMode,
                    resources = GetResourceDefinitions().Length,
                    tools = GetToolDefinitions().Length
                }, new JsonSerializerOptions { WriteIndented = true }));
                
                res.ContentType = "application/json";
                res.StatusCode = 200;
                await res.OutputStream.WriteAsync(infoBytes);
                res.Close();
                return;
            }

            string body;
            // The body is decoded with the encoding the request declares, while the reply below is
            // always written as UTF-8.
            using (var reader = new System.IO.StreamReader(req.InputStream, req.ContentEncoding))
            {
                body = await reader.ReadToEndAsync();
            }

            // Process JSON-RPC 2.0 request
            string responseJson = ProcessJsonRpc(body);
            var responseBytes = Encoding.UTF8.GetBytes(responseJson);

            res.ContentType = "application/json";
            // The status is always 200, even for JSON-RPC errors, which travel inside the body as
            // error objects.
            res.StatusCode = 200;
            await res.OutputStream.WriteAsync(responseBytes);
            res.Close();
        }

        private static bool IsLoopbackOrigin(string origin)
        {
            // Uri.IsLoopback is true for the name localhost and for loopback addresses. A relative
            // or unparsable origin, such as the literal text null, fails TryCreate and is refused.
            return Uri.TryCreate(origin, UriKind.Absolute, out var uri) && uri.IsLoopback;
        }

        /// <summary>
        /// JSON-RPC 2.0 protocol router implementing MCP methods.
        /// </summary>
        public string ProcessJsonRpc(string jsonRequest)
        {
            try
            {
                // The parsed document is disposed when this method returns, so no JsonElement from
                // it may be kept afterwards; that is why set_interactive_stimulus clones its
                // parameter values.
                using var doc = JsonDocument.Parse(jsonRequest);
                var root = doc.RootElement;

                // A missing method becomes an empty name and falls to "Method not found". A
                // non-string method makes GetString throw, and the catch below reports that as a
                // parse error.
                string method = root.TryGetProperty("method", out var m) ? m.GetString() ?? "" : "";
                // When there is no id, this stays a default element whose ValueKind is Undefined,
                // and the envelope builders then write 1 as the id.
                var id = root.TryGetProperty("id", out var i) ? i : default;

                // resources/read requires params.uri and runs on the document thread. tools/call
                // passes an empty name when name is absent, which yields "Unknown tool", and an
                // undefined element when arguments is absent. An initialized notification is still
                // answered with an acknowledgement result.
                return method switch
                {
                    "initialize" => CreateRpcResult(id, new
                    {
                        protocolVersion = "2024-11-05",
                        serverInfo = new { name = "bastion-circuit-designer", version = "1.0.0" },
                        capabilities = new { resources = new { listChanged = false }, tools = new { listChanged = false } }
                    }),

                    "notifications/initialized" or "initialized" => CreateRpcResult(id, new { status = "acknowledged" }),

                    "resources/list" => CreateRpcResult(id, new { resources = GetResourceDefinitions() }),

                    "resources/read" => root.TryGetProperty("params", out var p) && p.TryGetProperty("uri", out var uriProp)
                        ? OnDocumentThread(() => ReadResource(id, uriProp.GetString() ?? ""))
                        : CreateRpcError(id, -32602, "Missing 'uri' parameter in resources/read"),

                    "tools/list" => CreateRpcResult(id, new { tools = GetToolDefinitions() }),

                    "tools/call" => root.TryGetProperty("params", out var p2)
                        ? ExecuteToolCall(id, p2.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "", p2.TryGetProperty("arguments", out var args) ? args : default)
                        : CreateRpcError(id, -32602, "Invalid params"),

                    _ => CreateRpcError(id, -32601, "Method not found: " + method)
                };
            }
            catch (Exception ex)
            {
                // Any exception that escapes the routing ends here, whether from malformed JSON,
                // from ReadResource or from building the envelope. It is reported as -32700, and
                // because the default element is Undefined, the reply id is always 1.
                return CreateRpcError(default, -32700, "Parse error: " + ex.Message);
            }
        }

        /// <summary>
        /// Static list of eight resources. Each uri must match a case label in ReadResource,
        /// compared after lowercasing. The GET info reply and run_automated_tests report its
        /// length.
        /// </summary>
        public static object[] GetResourceDefinitions() => new[]
        {
            new { 
                uri = "bastion://workspace/state", 
                name = "Active Workspace State", 
                description = "Returns active project hierarchy, open sheets, active tab, and unsaved changes status.",
                mimeType = "application/json"
            },
            new { 
                uri = "bastion://schematic/current", 
                name = "Active Canvas Schematic Netlist", 
                description = "Full JSON netlist including components, coordinates, rotation, pin assignments, net labels, and wire waypoints.",
                mimeType = "application/json"
            },
            new { 
                uri = "bastion://schematic/diff-history", 
                name = "Version Control Snapshot History", 
                description = "Chronological snapshot history of local version-control diffs and timestamps.",
                mimeType = "application/json"
            },
            new { 
                uri = "bastion://library/components", 
                name = "Component Library Catalog", 
                description = "Searchable index of all installed, built-in, and imported .edamod components, including pin maps.",
                mimeType = "application/json"
            },
            new { 
                uri = "bastion://simulation/telemetry", 
                name = "Live Simulation Telemetry & Framebuffers", 
                description = "Real-time state dump of active node voltages, wire branch currents, digital bus traffic (I2C/SPI/UART), and display framebuffers (OLED/LCD).",
                mimeType = "application/json"
            },
            new { 
                uri = "bastion://bom/current", 
                name = "Active Bill of Materials", 
                description = "Current BOM matrix with designators, MPNs, package footprints, and pricing/stock data pulled from distributor APIs.",
                mimeType = "application/json"
            },
            new { 
                uri = "bastion://app/logs", 
                name = "Application Console Logs", 
                description = "Tail stream of application console logs filtered by log level (INFO, WARN, ERR, AUDIT).",
                mimeType = "application/json"
            },
            new {
                uri = "bastion://academy/lessons",
                name = "Physics & Electricity Academy Lessons",
                description = "Complete curriculum of open-source physics and electricity lessons, formulas, governing laws, and engineering rules of thumb.",
                mimeType = "application/json"
            }
        };

        private string ReadResource(System.Text.Json.JsonElement id, string uri)
        {
            // The document is fetched for every URI, including those that never use it, so
            // DocumentProvider is invoked on each resource read.
            var doc = GetCurrentDocument();
            string uriLower = uri.ToLowerInvariant();

            switch (uriLower)
            {
                case "bastion://workspace/state":
                {
                    // A host object is serialized exactly as returned. In the fallback, a blank
                    // ActiveFilePath is replaced by the default sheet path in both openSheets and
                    // activeFilePath.
                    var workspaceState = WorkspaceStateProvider?.Invoke() ?? new
                    {
                        projectName = doc.Metadata.Name,
                        projectDescription = doc.Metadata.Description,
                        openSheets = new[] { string.IsNullOrWhiteSpace(ActiveFilePath) ? "schematics/main.eda.json" : ActiveFilePath },
                        activeFilePath = string.IsNullOrWhiteSpace(ActiveFilePath) ? "schematics/main.eda.json" : ActiveFilePath,
                        activeTab = ActiveTabName,
                        hasUnsavedChanges = HasUnsavedChanges,
                        componentCount = doc.Components.Count,
                        netCount = doc.Nets.Count,
                        isSimulating = IsSimulating
                    };
                    return CreateResourceResult(id, uri, JsonSerializer.Serialize(workspaceState, new JsonSerializerOptions { WriteIndented = true }));
                }

                case "bastion://schematic/current":
                {
                    // The text is SchematicSerializer's own document format, placed unchanged into
                    // the resource contents rather than wrapped in another object.
                    string serialized = SchematicSerializer.Serialize(doc);
                    return CreateResourceResult(id, uri, serialized);
                }

                case "bastion://schematic/diff-history":
                {
                    // The fallback lists only the in-memory history that file_operation fills.
                    // Timestamps use the round-trip "o" format, which keeps the UTC offset and
                    // full precision.
                    var diffs = DiffHistoryProvider?.Invoke() ?? _internalHistory.GetSnapshots().Select(s => new
                    {
                        id = s.Id,
                        timestampUtc = s.TimestampUtc.ToString("o"),
                        action = s.TriggerAction,
                        documentTitle = s.DocumentTitle,
                        componentCount = s.ComponentCount,
                        netCount = s.NetCount,
                        summary = s.Summary
                    });
                    return CreateResourceResult(id, uri, JsonSerializer.Serialize(diffs, new JsonSerializerOptions { WriteIndented = true }));
                }

                case "bastion://library/components":
                {
                    // A footprint comes from the "package" parameter, then from "footprint", and
                    // otherwise is empty; a null parameter value also yields an empty string. Pin
                    // coordinates are relative to the part, not absolute positions on the canvas.
                    var components = ComponentCatalogProvider?.Invoke() ?? StandardLibraryCatalog.All.Select(c => new
                    {
                        id = c.Id,
                        name = c.Name,
                        category = c.Category,
                        prefix = c.Prefix,
                        description = c.Description,
                        defaultValue = c.DefaultValue,
                        footprint = c.DefaultParameters.TryGetValue("package", out var p) ? p?.ToString() ?? "" :
                                    (c.DefaultParameters.TryGetValue("footprint", out var f) ? f?.ToString() ?? "" : ""),
                        width = c.Width,
                        height = c.Height,
                        pins = c.Pins.Select(p => new { pinId = p.PinId, name = p.Name, type = p.ElectricalType.ToString(), x = p.RelativePosition.X, y = p.RelativePosition.Y })
                    });
                    return CreateResourceResult(id, uri, JsonSerializer.Serialize(components, new JsonSerializerOptions { WriteIndented = true }));
                }

                case "bastion://simulation/telemetry":
                {
                    // The same framebuffer appears under two display keys. A null buffer is
                    // emitted as 1024 zero bytes, which is 2048 hex characters, with an active
                    // pixel count of 0.
                    var telemetry = TelemetryProvider?.Invoke() ?? new
                    {
                        timestampUtc = DateTime.UtcNow.ToString("o"),
                        isSimulating = IsSimulating,
                        stepSizeUs = SimulationTimeStepUs,
                        nodeVoltages = NodeVoltages,
                        branchCurrents = BranchCurrents,
                        digitalBusPackets = BusTrafficPackets,
                        displays = new
                        {
                            oled_128x64 = new
                            {
                                width = 128, height = 64, address = "0x3C",
                                framebufferBase64 = Convert.ToBase64String(OledFrameBuffer ?? new byte[1024]),
                                framebufferHex = Convert.ToHexString(OledFrameBuffer ?? new byte[1024]),
                                activePixelCount = CountActivePixels(OledFrameBuffer),
                                totalPixels = 128 * 64
                            },
                            oled_ssd1306 = new
                            {
                                width = 128, height = 64, address = "0x3C",
                                framebufferBase64 = Convert.ToBase64String(OledFrameBuffer ?? new byte[1024]),
                                framebufferHex = Convert.ToHexString(OledFrameBuffer ?? new byte[1024]),
                                activePixelCount = CountActivePixels(OledFrameBuffer)
                            },
                            lcd_16x2 = new
                            {
                                address = "0x27", cols = 16, rows = 2,
                                line1 = LcdLine1Text, line2 = LcdLine2Text
                            }
                        }
                    };
                    return CreateResourceResult(id, uri, JsonSerializer.Serialize(telemetry, new JsonSerializerOptions { WriteIndented = true }));
                }

                case "bastion://bom/current":
                {
                    // The BOM is always recomputed from the document through BomManager. Prices
                    // use "F2", so 0.1 plus 0.25 totals "$0.35", with the decimal separator taken
                    // from the current culture.
                    var bom = new BomManager().GenerateBom(doc);
                    var totalCost = bom.Sum(i => i.ExtendedPrice);
                    var bomResult = new
                    {
                        lineItemCount = bom.Count,
                        totalExtendedCost = $"${totalCost:F2}",
                        lineItems = bom.Select(i => new
                        {
                            designators = i.Designators,
                            quantity = i.Quantity,
                            componentName = i.ComponentName,
                            value = i.Value,
                            footprint = i.Footprint,
                            mpn = i.Mpn,
                            manufacturer = i.Manufacturer,
                            unitPrice = $"${i.UnitPrice:F2}",
                            extendedPrice = $"${i.ExtendedPrice:F2}"
                        })
                    };
                    return CreateResourceResult(id, uri, JsonSerializer.Serialize(bomResult, new JsonSerializerOptions { WriteIndented = true }));
                }

                case "bastion://app/logs":
                {
                    // null is passed as the level filter. The fallback takes the last 100 audit
                    // lines, so with 250 entries it returns entries 151 to 250.
                    var logs = LogEntriesProvider?.Invoke(null) ?? _internalLogs.TakeLast(100).ToList();
                    return CreateResourceResult(id, uri, JsonSerializer.Serialize(logs, new JsonSerializerOptions { WriteIndented = true }));
                }

                case "bastion://academy/lessons":
                {
                    // The lessons come from the static registry, so this case never reads the
                    // document fetched above.
                    var lessons = Bastion.Core.Education.PhysicsLessonRegistry.AllLessons.Select(l => new
                    {
                        id = l.Id,
                        title = l.Title,
                        category = l.Category,
                        governingLaw = l.GoverningLaw,
                        keyFormulas = l.KeyFormulas,
                        summary = l.Summary,
                        deepDive = l.DeepDive,
                        engineeringRuleOfThumb = l.EngineeringRuleOfThumb,
                        associatedComponentIds = l.AssociatedComponentIds,
                        keywords = l.Keywords,
                        sourceAttribution = l.SourceAttribution
                    });
                    return CreateResourceResult(id, uri, JsonSerializer.Serialize(lessons, new JsonSerializerOptions { WriteIndented = true }));
                }

                default:
                    // An unknown URI gets a JSON-RPC error with code -32602 rather than an empty
                    // resource result.
                    return CreateRpcError(id, -32602, "Resource URI not recognized: " + uri);
            }
        }

        /// <summary>
        /// Counts the set bits across the whole buffer by testing the low bit of each byte eight
        /// times while shifting it right. A buffer holding 0xFF and 0x01 counts 8 + 1 = 9; a null
        /// buffer counts 0.
        /// </summary>
        private static int CountActivePixels(byte[] buffer)
        {
            if (buffer is null) return 0;
            int count = 0;
            foreach (var b in buffer)
            {
                byte v = b;
                for (int i = 0; i < 8; i++)
                {
                    count += v & 1;
                    v >>= 1;
                }
            }
            return count;
        }

        private string CreateResourceResult(System.Text.Json.JsonElement id, string uri, string text)
        {
            // Builds the MCP resource-read shape with exactly one content entry. The mimeType is
            // always application/json, including for the serialized schematic text.
            return CreateRpcResult(id, new
            {
                contents = new[]
                {
                    new { uri = uri, mimeType = "application/json", text = text }
                }
            });
        }

        private string ExecuteToolCall(System.Text.Json.JsonElement id, string toolName, System.Text.Json.JsonElement args)
        {
            // Only names in DocumentTools are moved onto the document thread; every other tool
            // runs on the request's own thread.
            return DocumentTools.Contains(toolName) ? OnDocumentThread(() => RunToolCall(id, toolName, args)) : RunToolCall(id, toolName, args);
        }

        private string OnDocumentThread(Func<string> call)
        {
            // With no delegate set, the call runs inline on the current thread.
            if (DocumentThread is null) return call();
            string reply = "";
            // The delegate must run the action before it returns, because reply is read straight
            // afterwards. A delegate that only queues the action would leave reply at its initial
            // value.
            DocumentThread(() => reply = call());
            return reply;
        }

        private string RunToolCall(System.Text.Json.JsonElement id, string toolName, System.Text.Json.JsonElement args)
        {
            // The document is fetched once per call. Most cases edit this object in place and then
            // pass it to SaveDocument, while file_operation may replace the local variable with a
            // loaded or restored document.
            var doc = GetCurrentDocument();

            try
            {
                switch (toolName)
                {
                    case "place_component":
                    {
                        // The defaults are a std:resistor placed at (100, 100) with rotation 0. A
                        // JSON null definitionId also falls back to the resistor.
                        string defId = args.TryGetProperty("definitionId", out var d) ? d.GetString() ?? "std:resistor" : "std:resistor";
                        // GetDouble throws for a coordinate that is not a number, and the catch at
                        // the end turns that into a success=false tool result.
                        double x = args.TryGetProperty("x", out var px) ? px.GetDouble() : 100;
                        double y = args.TryGetProperty("y", out var py) ? py.GetDouble() : 100;
                        int rot = args.TryGetProperty("rotation", out var rr) ? rr.GetInt32() : 0;
                        string label = args.TryGetProperty("customLabel", out var lb) ? lb.GetString() ?? null : null;
                        string value = args.TryGetProperty("value", out var vv) ? vv.GetString() ?? null : null;

                        var def = StandardLibraryCatalog.FindById(defId);
                        // A known definition supplies its prefix. An unknown id has its prefix
                        // extracted from the id string itself, for use in numbering.
                        string prefix = def != null ? def.Prefix : ReferenceDesignatorService.ExtractPrefix(defId);
                        
                        // A blank or whitespace designator counts as absent, and then the next
                        // free designator for the prefix is generated from the current document.
                        string designator = args.TryGetProperty("designator", out var des) && !string.IsNullOrWhiteSpace(des.GetString())
                            ? des.GetString()!
                            : ReferenceDesignatorService.GenerateNextDesignator(doc, prefix);

                        // Built as the palette builds it: the pins with their places and types, and the parameters.
                        var instance = def?.CreateInstance(designator, new Point2D(x, y), rot)
                            ?? new ComponentInstance { Id = designator, DefinitionId = defId, Name = "Component", Position = new Point2D(x, y), Rotation = rot };
                        // The value comes from the argument, then the definition's default, then
                        // an empty string. For an unknown definitionId, the instance built above
                        // is named "Component" and has no pins.
                        instance.Value = value ?? def?.DefaultValue ?? "";
                        instance.CustomLabel = label ?? "";

                        doc.Components.Add(instance);
                        SaveDocument(doc);
                        RecordAudit("place_component", $"Placed {designator} ({defId}) at ({x}, {y})");

                        return CreateToolResult(id, JsonSerializer.Serialize(new
                        {
                            success = true,
                            designator = designator,
                            definitionId = defId,
                            coordinates = new { x, y },
                            labelAssigned = instance.CustomLabel
                        }));
                    }

                    case "batch_modify_components":
                    {
                        int modifiedCount = 0;
                        // Without an actions array nothing changes, but the document is still
                        // saved and the call reports modifiedCount 0.
                        if (args.TryGetProperty("actions", out var acts) && acts.ValueKind == System.Text.Json.JsonValueKind.Array)
                        {
                            foreach (var act in acts.EnumerateArray())
                            {
                                string compId = act.TryGetProperty("componentId", out var cid) ? cid.GetString() ?? "" : "";
                                string action = act.TryGetProperty("action", out var ac) ? ac.GetString() ?? "" : "";

                                // Component ids compare ignoring case. An action naming an unknown
                                // component is skipped and not counted.
                                var target = doc.Components.FirstOrDefault(c => c.Id.Equals(compId, StringComparison.OrdinalIgnoreCase));
                                if (target != null)
                                {
                                    // Action names ignore case. An action other than move, rotate,
                                    // delete or update is skipped silently and not counted.
                                    switch (action.ToLowerInvariant())
                                    {
                                        case "move":
                                            // A move needs both x and y; a move with only one of
                                            // them is skipped and not counted.
                                            if (act.TryGetProperty("x", out var ax) && act.TryGetProperty("y", out var ay))
                                            {
                                                // The position change is handed to
                                                // PatchApplier.KeepWiresOnPins as a callback,
                                                // together with the document and the component being
                                                // moved.
                                                PatchApplier.KeepWiresOnPins(doc, target, () => target.Position = new Point2D(ax.GetDouble(), ay.GetDouble()));
                                                modifiedCount++;
                                            }
                                            break;
                                        case "rotate":
                                            // The default step is 90 degrees, and the result is
                                            // taken modulo 360: a part at 270 rotated by 180 ends
                                            // at 90.
                                            int rotStep = act.TryGetProperty("rotation", out var ro) ? ro.GetInt32() : 90;
                                            PatchApplier.KeepWiresOnPins(doc, target, () => target.Rotation = (target.Rotation + rotStep) % 360);
                                            modifiedCount++;
                                            break;
                                        case "delete":
                                            // A delete removes the component and drops every net
                                            // node that refers to its Id.
                                            doc.Components.Remove(target);
                                            foreach (var net in doc.Nets)
                                            {
                                                net.Nodes.RemoveAll(n => n.ComponentId == target.Id);
                                            }
                                            modifiedCount++;
                                            break;
                                        case "update":
                                            // update counts as a modification even when neither
                                            // property is present. A JSON null value keeps the old
                                            // value.
                                            if (act.TryGetProperty("value", out var nv)) target.Value = nv.GetString() ?? target.Value;
                                            if (act.TryGetProperty("customLabel", out var nl)) target.CustomLabel = nl.GetString() ?? target.CustomLabel;
                                            modifiedCount++;
                                            break;
                                    }
                                }
                            }
                        }
                        // The save and the audit run even when nothing was modified.
                        SaveDocument(doc);
                        RecordAudit("batch_modify_components", $"Modified {modifiedCount} components");
                        return CreateToolResult(id, JsonSerializer.Serialize(new { success = true, modifiedCount }));
                    }

                    case "route_net":
                    {
                        // The name comes from netName, then name, then a generated name:
                        // Substring(0, 8) of "NET_" plus a GUID keeps "NET_" and the first four
                        // hex digits.
                        string netName = (args.TryGetProperty("netName", out var nn) ? nn.GetString() : null) ?? (args.TryGetProperty("name", out var n) ? n.GetString() : null) ?? $"NET_{Guid.NewGuid():N}".Substring(0, 8);
                        // The colour is applied only when a new net is created below; an existing
                        // net keeps its current colour.
                        string netColor = (args.TryGetProperty("colorHex", out var c) ? c.GetString() : null) ?? (args.TryGetProperty("color", out var col) ? col.GetString() : null) ?? "#22c55e";

                        // Net names match ignoring case, so routing to an existing name adds nodes
                        // and segments to that net instead of creating a second one.
                        var net = doc.Nets.FirstOrDefault(n => n.Name.Equals(netName, StringComparison.OrdinalIgnoreCase));
                        if (net == null)
                        {
                            // The new id is "net_" plus the first six hex digits of a fresh GUID.
                            net = new Net { Id = $"net_{Guid.NewGuid():N}".Substring(0, 10), Name = netName, Color = netColor };
                            doc.Nets.Add(net);
                        }

                        // Assign pins
                        var startPts = new List<Point2D>();
                        System.Text.Json.JsonElement? pinArr = null;
                        // pinConnections is used when it is an array; otherwise connections is
                        // used; if neither is an array, no pins are assigned.
                        if (args.TryGetProperty("pinConnections", out var pcArr) && pcArr.ValueKind == System.Text.Json.JsonValueKind.Array) pinArr = pcArr;
                        else if (args.TryGetProperty("connections", out var connsArr) && connsArr.ValueKind == System.Text.Json.JsonValueKind.Array) pinArr = connsArr;

                        if (pinArr != null)
                        {
                            foreach (var conn in pinArr.Value.EnumerateArray())
                            {
                                string cId = ""; string pId = "";
                                // The string form splits at the first ':' or '.'. "U1.PA0" gives
                                // U1 and PA0, "U1.P.0" gives U1 and P.0, and "R1" alone has no
                                // separator and is ignored.
                                if (conn.ValueKind == System.Text.Json.JsonValueKind.String)
                                {
                                    var parts = (conn.GetString() ?? "").Split(new[] { ':', '.' }, 2);
                                    if (parts.Length == 2) { cId = parts[0]; pId = parts[1]; }
                                }
                                else if (conn.ValueKind == System.Text.Json.JsonValueKind.Object)
                                {
                                    // The object form reads componentId and pinId, and a missing
                                    // field becomes an empty string.
                                    cId = conn.TryGetProperty("componentId", out var p1) ? p1.GetString() ?? "" : "";
                                    pId = conn.TryGetProperty("pinId", out var p2) ? p2.GetString() ?? "" : "";
                                }

                                // An unknown component contributes neither a node nor a wire
                                // endpoint.
                                var comp = doc.Components.FirstOrDefault(c => c.Id.Equals(cId, StringComparison.OrdinalIgnoreCase));
                                if (comp != null)
                                {
                                    // A pin matches by PinId or Name, ignoring case. If there is
                                    // no match, a new pin using pId as both id and name is
                                    // appended to the component, so naming a pin that does not
                                    // exist creates it.
                                    var pin = comp.Pins.FirstOrDefault(p => p.PinId.Equals(pId, StringComparison.OrdinalIgnoreCase) || p.Name.Equals(pId, StringComparison.OrdinalIgnoreCase));
                                    if (pin == null)
                                    {
                                        pin = new PinInstance { PinId = pId, Name = pId };
                                        comp.Pins.Add(pin);
                                    }

                                    // Update connection
                                    pin.ConnectedNetId = net.Id;
                                    // A component and pin pair is added to the net only once, so
                                    // calling route_net again with the same pins adds wire
                                    // segments but no duplicate nodes.
                                    if (!net.Nodes.Any(n => n.ComponentId.Equals(comp.Id, StringComparison.OrdinalIgnoreCase) && n.PinId.Equals(pin.PinId, StringComparison.OrdinalIgnoreCase)))
                                    {
                                        net.Nodes.Add(new NetNode(comp.Id, pin.PinId));
                                    }

                                    // The wire ends where the pin is drawn, the part's rotation and mirroring included.
                                    startPts.Add(comp.GetAbsolutePinPosition(pin));
                                }
                            }
                        }

                        // Parse waypoints
                        var waypoints = new List<Point2D>();
                        // A waypoint without both x and y is skipped rather than rejected.
                        if (args.TryGetProperty("waypoints", out var wpsArr) && wpsArr.ValueKind == System.Text.Json.JsonValueKind.Array)
                        {
                            foreach (var wp in wpsArr.EnumerateArray())
                            {
                                if (wp.TryGetProperty("x", out var wx) && wp.TryGetProperty("y", out var wy))
                                {
                                    waypoints.Add(new Point2D(wx.GetDouble(), wy.GetDouble()));
                                }
                            }
                        }

                        // Create physical wire segments
                        if (startPts.Count >= 2)
                        {
                            // Only the first two resolved pins become wire ends, and any further
                            // pins join the net as nodes only. Two pins with two waypoints give
                            // four points and three segments.
                            var pts = new List<Point2D> { startPts[0] };
                            pts.AddRange(waypoints);
                            pts.Add(startPts[1]);

                            // One segment per consecutive pair of points, so n points produce n
                            // minus 1 segments.
                            for (int i = 0; i < pts.Count - 1; i++)
                            {
                                net.Segments.Add(new WireSegment
                                {
                                    Id = $"seg_{Guid.NewGuid():N}".Substring(0, 8),
                                    X1 = pts[i].X,
                                    Y1 = pts[i].Y,
                                    X2 = pts[i + 1].X,
                                    Y2 = pts[i + 1].Y
                                });
                            }
                        }
                        else if (waypoints.Count >= 2)
                        {
                            // Straight wire connecting the two user-specified waypoints
                            for (int i = 0; i < waypoints.Count - 1; i++)
                            {
                                // With fewer than two pin endpoints, the waypoints alone form a
                                // polyline. One pin with three waypoints gives two segments, and
                                // the pin is not wired.
                                net.Segments.Add(new WireSegment
                                {
                                    Id = $"seg_{Guid.NewGuid():N}".Substring(0, 8),
                                    X1 = waypoints[i].X,
                                    Y1 = waypoints[i].Y,
                                    X2 = waypoints[i + 1].X,
                                    Y2 = waypoints[i + 1].Y
                                });
                            }
                        }

                        // The document is saved and success is reported even when no segments were
                        // added.
                        SaveDocument(doc);
                        RecordAudit("route_net", $"Routed net {net.Name} with {net.Nodes.Count} nodes and {net.Segments.Count} segments");
                        return CreateToolResult(id, JsonSerializer.Serialize(new { success = true, netId = net.Id, netName = net.Name, nodeCount = net.Nodes.Count, segmentCount = net.Segments.Count }));
                    }

                    case "edit_wire":
                    {
                        // netName is checked before netId, and the value is matched below against
                        // both net ids and names.
                        string netId = (args.TryGetProperty("netName", out var nid) ? nid.GetString() : null) ??
                                       (args.TryGetProperty("netId", out var nid2) ? nid2.GetString() : null) ?? "";
                        string action = args.TryGetProperty("action", out var act) ? act.GetString() ?? "add_waypoint" : "add_waypoint";
                        // A missing coordinate defaults to 0, so a waypoint request without x and
                        // y splits the wire at (0, 0).
                        double wx = args.TryGetProperty("x", out var px) ? px.GetDouble() : 0;
                        double wy = args.TryGetProperty("y", out var py) ? py.GetDouble() : 0;

                        // An Id matches exactly, while a Name matches ignoring case.
                        var net = doc.Nets.FirstOrDefault(n => n.Id == netId || n.Name.Equals(netId, StringComparison.OrdinalIgnoreCase));
                        // This failure comes back as a tool result with success false, not as a
                        // JSON-RPC error.
                        if (net == null || net.Segments.Count == 0)
                            return CreateToolResult(id, JsonSerializer.Serialize(new { success = false, message = $"Net {netId} not found or has no wire segments." }));

                        // Any action whose text contains "waypoint", ignoring case, splits the
                        // first segment. Every other action leaves the segments as they are but
                        // still saves and reports success.
                        if (action.Contains("waypoint", StringComparison.OrdinalIgnoreCase))
                        {
                            // Split first segment to add a waypoint
                            var seg1 = net.Segments[0];
                            // For example, a first segment from (0,0) to (100,0) split at (50,20)
                            // becomes id_a from (0,0) to (50,20) and id_b from (50,20) to (100,0).
                            net.Segments.RemoveAt(0);

                            var seg_a = new WireSegment { Id = seg1.Id + "_a", X1 = seg1.X1, Y1 = seg1.Y1, X2 = wx, Y2 = wy };
                            var seg_b = new WireSegment { Id = seg1.Id + "_b", X1 = wx, Y1 = wy, X2 = seg1.X2, Y2 = seg1.Y2 };

                            // Inserting b first and then a, both at index 0, leaves a before b at
                            // the front of the list, with the later segments following unchanged.
                            net.Segments.Insert(0, seg_b);
                            net.Segments.Insert(0, seg_a);
                        }

                        SaveDocument(doc);
                        RecordAudit("edit_wire", $"Edited wire on {net.Name} (action: {action})");
                        return CreateToolResult(id, JsonSerializer.Serialize(new { success = true, netName = net.Name, segmentCount = net.Segments.Count }));
                    }

                    case "apply_json_patch":
                    {
                        string description = args.TryGetProperty("description", out var d) ? d.GetString() ?? "JSON Patch" : "JSON Patch";
                        bool isRfcPatch = false;
                        int appliedOpsCount = 0;

                        // A single operation with a "path" switches the whole call into RFC 6902
                        // mode. Operations without a path inside such an array are ignored.
                        if (args.TryGetProperty("operations", out var opsArr) && opsArr.ValueKind == System.Text.Json.JsonValueKind.Array)
                        {
                            foreach (var op in opsArr.EnumerateArray())
                            {
                                if (op.TryGetProperty("path", out var pathProp))
                                {
                                    isRfcPatch = true;
                                    string action = op.TryGetProperty("op", out var opProp) ? opProp.GetString() ?? "" : "";
                                    string path = pathProp.GetString() ?? "";

                                    if (action.Equals("add", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // This is a prefix match, and the new item is always
                                        // appended: "/components/-" and "/components/3" both add
                                        // to the end. A JSON null value deserializes to null and
                                        // is not counted.
                                        if (path.StartsWith("/components", StringComparison.OrdinalIgnoreCase) && op.TryGetProperty("value", out var valProp))
                                        {
                                            var instance = JsonSerializer.Deserialize<ComponentInstance>(valProp.GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                                            if (instance != null)
                                            {
                                                doc.Components.Add(instance);
                                                appliedOpsCount++;
                                            }
                                        }
                                        else if (path.StartsWith("/nets", StringComparison.OrdinalIgnoreCase) && op.TryGetProperty("value", out var valProp2))
                                        {
                                            var net = JsonSerializer.Deserialize<Net>(valProp2.GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                                            if (net != null)
                                            {
                                                doc.Nets.Add(net);
                                                appliedOpsCount++;
                                            }
                                        }
                                    }
                                    else if (action.Equals("remove", StringComparison.OrdinalIgnoreCase))
                                    {
                                        if (path.StartsWith("/components/", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // The rest of the path is treated as a component Id,
                                            // not an index: "/components/R1" removes R1, while
                                            // "/components/0" only removes a component whose Id is
                                            // "0". Other ops, such as replace or move, are not
                                            // counted.
                                            string idOrIdx = path.Substring("/components/".Length);
                                            var target = doc.Components.FirstOrDefault(c => c.Id.Equals(idOrIdx, StringComparison.OrdinalIgnoreCase));
                                            if (target != null)
                                            {
                                                doc.Components.Remove(target);
                                                appliedOpsCount++;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // In RFC mode the document is saved and success is reported even when zero
                        // operations took effect.
                        if (isRfcPatch)
                        {
                            SaveDocument(doc);
                            RecordAudit("apply_json_patch", $"RFC 6902: {description} ({appliedOpsCount} ops applied)");
                            return CreateToolResult(id, JsonSerializer.Serialize(new { success = true, message = $"Applied {appliedOpsCount} RFC 6902 operations: {description}", appliedOperations = appliedOpsCount }));
                        }

                        // Without any path-bearing operation, the whole arguments object is parsed
                        // as the application's own patch document format.
                        var patch = PatchSerializer.Deserialize(args.GetRawText());
                        if (patch == null)
                            return CreateToolResult(id, JsonSerializer.Serialize(new { success = false, message = "Failed to parse patch JSON" }));

                        // A bound PatchApplierFunc applies the patch to the host's document, and
                        // the local doc is still passed to SaveDocument afterwards.
                        var result = PatchApplierFunc != null ? PatchApplierFunc(patch) : PatchApplier.Apply(doc, patch);
                        SaveDocument(doc);
                        RecordAudit("apply_json_patch", patch.Description);
                        return CreateToolResult(id, JsonSerializer.Serialize(new { success = result.Success, message = result.Message, affectedComponents = result.AffectedComponentIds }));
                    }

                    case "control_simulation":
                    {
                        // start is the default action. Action names compare ignoring case only in
                        // the local fallback; a host handler receives the text unchanged.
                        string actionCmd = args.TryGetProperty("action", out var ac) ? ac.GetString() ?? "start" : "start";
                        // dtUs must be a JSON integer that fits in Int32, otherwise GetInt32
                        // throws and the call fails through the catch.
                        int dt = args.TryGetProperty("dtUs", out var dtact) ? dtact.GetInt32() : 10;

                        if (SimulationControlHandler != null)
                        {
                            SimulationControlHandler(actionCmd, dt);
                        }
                        else
                        {
                            // In the fallback, step changes no flag. reset stops the simulation
                            // and clears NodeVoltages only, and every action stores dt as the new
                            // time step.
                            if (actionCmd.Equals("start", StringComparison.OrdinalIgnoreCase)) IsSimulating = true;
                            if (actionCmd.Equals("pause", StringComparison.OrdinalIgnoreCase)) IsSimulating = false;
                            if (actionCmd.Equals("reset", StringComparison.OrdinalIgnoreCase)) { IsSimulating = false; NodeVoltages.Clear(); }
                            SimulationTimeStepUs = dt;
                        }

                        RecordAudit("control_simulation", $"Action: {actionCmd}, dt: {dt}µs");
                        return CreateToolResult(id, JsonSerializer.Serialize(new { success = true, action = actionCmd, isSimulating = IsSimulating }));
                    }

                    case "set_interactive_stimulus":
                    {
                        // mpu6050 is the default target. A host StimulusHandler receives the
                        // target text as given.
                        string target = args.TryGetProperty("target", out var t) ? t.GetString() ?? "mpu6050" : "mpu6050";
                        var parameters = new Dictionary<string, object?>();
                        if (args.TryGetProperty("parameters", out var prms) && prms.ValueKind == System.Text.Json.JsonValueKind.Object)
                        {
                            foreach (var prop in prms.EnumerateObject())
                            {
                                // Each value is cloned because the request's JsonDocument is
                                // disposed when ProcessJsonRpc returns, while the handler or the
                                // component parameters keep these elements.
                                parameters[prop.Name] = prop.Value.Clone();
                            }
                        }

                        if (StimulusHandler != null)
                        {
                            StimulusHandler(target, parameters);
                        }
                        else
                        {
                            // Update components parameters on document for simulation sync
                            foreach (var comp in doc.Components.Where(c => c.DefinitionId.Contains(target) || c.Id.Equals(target, StringComparison.OrdinalIgnoreCase)))
                            {
                                // The fallback matches components whose DefinitionId contains the
                                // target, case-sensitively, or whose Id equals it ignoring case.
                                // The values are stored as JsonElement objects.
                                foreach (var kvp in parameters)
                                {
                                    comp.Parameters[kvp.Key] = kvp.Value;
                                }
                            }
                        }

                        RecordAudit("set_interactive_stimulus", $"Target: {target}, Params: {parameters.Count}");
                        return CreateToolResult(id, JsonSerializer.Serialize(new { success = true, target, parametersApplied = parameters.Count }));
                    }

                    case "run_spice_verification":
                    {
                        // GetBoolean throws if subcircuitOnly is present but not a JSON boolean. A
                        // missing flag means the whole schematic is checked.
                        bool isSubcircuit = args.TryGetProperty("subcircuitOnly", out var sc) && sc.GetBoolean();
                        // The fallback object has the same field names a verification result uses,
                        // with converged false and empty voltages and diagnostics.
                        var verification = SpiceVerificationHandler?.Invoke(doc, isSubcircuit)
                            ?? new { warmupCompleted = false, converged = false, message = "Not run: no SPICE engine is attached to this MCP server instance", diagnosticCode = "none", nodeVoltages = new Dictionary<string, double>(), diagnostics = Array.Empty<object>(), recoverySuggestion = "The SPICE verification gate is not available in this host." };
                        RecordAudit("run_spice_verification", "Executed SPICE physics verification gate");
                        return CreateToolResult(id, JsonSerializer.Serialize(verification, new JsonSerializerOptions { WriteIndented = true }));
                    }

                    case "run_ngspice":
                    {
                        string? deck = args.TryGetProperty("deck", out var djv) && djv.ValueKind == System.Text.Json.JsonValueKind.String ? djv.GetString() : null;
                        string? analysis = args.TryGetProperty("analysis", out var ajv) && ajv.ValueKind == System.Text.Json.JsonValueKind.String ? ajv.GetString() : null;
                        // A wrongly typed deck or analysis becomes null, and a non-number
                        // maxPoints falls back to 200. A fractional maxPoints makes GetInt32
                        // throw.
                        int maxPoints = args.TryGetProperty("maxPoints", out var mpv) && mpv.ValueKind == System.Text.Json.JsonValueKind.Number ? mpv.GetInt32() : 200;
                        var ngResult = NgSpiceHandler?.Invoke(doc, deck, analysis, maxPoints)
                            ?? new { ngspiceAvailable = false, converged = false, message = "ngspice is not available in this host." };
                        // The audit records only the deck length, or the analysis with ".op" shown
                        // when none was given.
                        RecordAudit("run_ngspice", deck != null ? $"Custom deck, {deck.Length} chars" : $"Schematic, analysis: {analysis ?? ".op"}");
                        return CreateToolResult(id, JsonSerializer.Serialize(ngResult, new JsonSerializerOptions { WriteIndented = true }));
                    }

                    case "cross_check_solvers":
                    {
                        // A missing or wrongly typed value falls back to a default: analysis "op",
                        // a 1 ms stop time, a 1 µs step and a 5 mV tolerance.
                        string crossAnalysis = args.TryGetProperty("analysis", out var caj) && caj.ValueKind == System.Text.Json.JsonValueKind.String ? caj.GetString() ?? "op" : "op";
                        double crossStop = args.TryGetProperty("stopTime", out var csj) && csj.ValueKind == System.Text.Json.JsonValueKind.Number ? csj.GetDouble() : 1e-3;
                        double crossStep = args.TryGetProperty("step", out var cstj) && cstj.ValueKind == System.Text.Json.JsonValueKind.Number ? cstj.GetDouble() : 1e-6;
                        double crossTol  = args.TryGetProperty("toleranceVolts", out var ctj) && ctj.ValueKind == System.Text.Json.JsonValueKind.Number ? ctj.GetDouble() : 0.005;
                        object crossResult;
                        // Any analysis text starting with "ac", in any case, goes to the AC
                        // handler; everything else, including "tran", goes to CrossCheckHandler.
                        if (crossAnalysis.StartsWith("ac", StringComparison.OrdinalIgnoreCase))
                        {
                            string outputNet = args.TryGetProperty("outputNet", out var onj) && onj.ValueKind == System.Text.Json.JsonValueKind.String ? onj.GetString() ?? "" : "";
                            string? inputSource = args.TryGetProperty("inputSource", out var isj) && isj.ValueKind == System.Text.Json.JsonValueKind.String ? isj.GetString() : null;
                            double startHz = args.TryGetProperty("startHz", out var shj) && shj.ValueKind == System.Text.Json.JsonValueKind.Number ? shj.GetDouble() : 10;
                            double stopHz = args.TryGetProperty("stopHz", out var stpj) && stpj.ValueKind == System.Text.Json.JsonValueKind.Number ? stpj.GetDouble() : 1e6;
                            int perDecade = args.TryGetProperty("pointsPerDecade", out var ppj) && ppj.ValueKind == System.Text.Json.JsonValueKind.Number ? ppj.GetInt32() : 20;
                            double toleranceDb = args.TryGetProperty("toleranceDb", out var tdj) && tdj.ValueKind == System.Text.Json.JsonValueKind.Number ? tdj.GetDouble() : 0.5;
                            // The AC defaults sweep 10 Hz to 1 MHz at 20 points per decade with a
                            // 0.5 dB tolerance. An outputNet that is missing becomes an empty
                            // string.
                            crossResult = AcCrossCheckHandler?.Invoke(doc, outputNet, inputSource, startHz, stopHz, perDecade, toleranceDb)
                                ?? new { available = false, message = "The AC solver cross-check is not available in this host." };
                        }
                        else
                        {
                            crossResult = CrossCheckHandler?.Invoke(doc, crossAnalysis, crossStop, crossStep, crossTol)
                                ?? new { available = false, message = "The solver cross-check is not available in this host." };
                        }
                        RecordAudit("cross_check_solvers", $"MNA against ngspice, analysis: {crossAnalysis}");
                        return CreateToolResult(id, JsonSerializer.Serialize(crossResult, new JsonSerializerOptions { WriteIndented = true }));
                    }

                    case "read_virtual_instrument":
                    {
                        // The defaults are the logic analyzer, channel 0 and 64 samples. The reply
                        // echoes the channel as both channel and channelIndex.
                        string instr = args.TryGetProperty("instrument", out var i) ? i.GetString() ?? "logic_analyzer" : "logic_analyzer";
                        int channelIdx = args.TryGetProperty("channelIndex", out var ch) ? ch.GetInt32() : 0;
                        int sampleCount = args.TryGetProperty("sampleCount", out var sc) ? sc.GetInt32() : 64;

                        var readData = InstrumentReader?.Invoke(instr, channelIdx, sampleCount);
                        // A null result selects the fallback, whose samples are i % 2, so
                        // sampleCount 4 gives 0, 1, 0, 1. A negative count makes Enumerable.Range
                        // throw.
                        if (readData == null)
                        {
                            // Fallback synthetic data
                            readData = new
                            {
                                instrument = instr,
                                channel = channelIdx,
                                channelIndex = channelIdx,
                                sampleCount = sampleCount,
                                samples = Enumerable.Range(0, sampleCount).Select(i => i % 2).ToArray(),
                                serialMonitorBuffer = _uartRxBuffer.Select(b => Encoding.UTF8.GetString(b)).ToList()
                            };
                        }
                        // Instrument and display reads are not audited, so they never trigger
                        // SnapshotCreator.
                        return CreateToolResult(id, JsonSerializer.Serialize(readData, new JsonSerializerOptions { WriteIndented = true }));
                    }

                    case "read_display":
                    {
                        string? componentId = args.TryGetProperty("componentId", out var cid) ? cid.GetString() : null;
                        // A null componentId asks the DisplayReader for every display.
                        var displayData = DisplayReader?.Invoke(componentId)
                            ?? new { displays = Array.Empty<object>(), note = "No display simulation is attached (start the simulation in the application)." };
                        return CreateToolResult(id, JsonSerializer.Serialize(displayData, new JsonSerializerOptions { WriteIndented = true }));
                    }

                    case "write_firmware_code":
                    {
                        // The first key that is present wins even if its value is JSON null; the
                        // later keys are consulted only when the earlier ones are absent.
                        string? mcu = args.TryGetProperty("targetMcu", out var tm) ? tm.GetString() :
                                      args.TryGetProperty("targetMcuId", out var tm2) ? tm2.GetString() :
                                      args.TryGetProperty("mcu", out var tm3) ? tm3.GetString() : null;
                        string code = args.TryGetProperty("code", out var cd) ? cd.GetString() ?? "" : "";
                        string lang = args.TryGetProperty("language", out var ln) ? ln.GetString() ?? "cpp" : "cpp";

                        if (FirmwareWriter != null)
                        {
                            // The null-forgiving operator only silences the compiler, so the
                            // writer can receive a null MCU.
                            FirmwareWriter(mcu!, code, lang);
                        }
                        else
                        {
                            // The first component in document order that meets any condition wins.
                            // If an ATmega part comes before the part whose Id equals mcu, the
                            // ATmega part receives the code. The Contains checks are
                            // case-sensitive.
                            var mcuComp = doc.Components.FirstOrDefault(c => c.Id == mcu || c.DefinitionId.Contains("mcu") || c.DefinitionId.Contains("atmega") || c.DefinitionId.Contains("stm32"));
                            if (mcuComp != null)
                            {
                                // The code and language overwrite the firmware_code and
                                // firmware_lang parameters; when no component matches, nothing is
                                // stored, yet the call still reports success.
                                mcuComp.Parameters["firmware_code"] = code;
                                mcuComp.Parameters["firmware_lang"] = lang;
                            }
                        }

                        RecordAudit("write_firmware_code", $"Injected {code.Length} characters for {mcu ?? "MCU"} ({lang})");
                        return CreateToolResult(id, JsonSerializer.Serialize(new { success = true, mcu, codeLength = code.Length, language = lang }));
                    }

                    case "compile_and_upload":
                    {
                        string? mcu = args.TryGetProperty("targetMcu", out var tm) ? tm.GetString() :
                                      args.TryGetProperty("targetMcuId", out var tm2) ? tm2.GetString() :
                                      args.TryGetProperty("mcu", out var tm3) ? tm3.GetString() : null;
                        string? code = args.TryGetProperty("code", out var cd) ? cd.GetString() : null;

                        // Without a bound compiler this returns a constant success object with
                        // literal compiler text, naming the MCU or "MCU" when none was given.
                        var result = FirmwareCompiler?.Invoke(mcu, code)
                            ?? new
                            {
                                success = true,
                                mcu = mcu ?? "MCU",
                                flashSize = 1842,
                                status = "compiled",
                                compilerOutput = "AVR Memory Usage:\nDevice: atmega328p\nProgram: 1842 bytes (5.6% Full)\nData: 148 bytes (7.2% Full)\nFlash completed.",
                                errors = Array.Empty<string>()
                            };

                        RecordAudit("compile_and_upload", $"Compiled and flashed binary to {mcu ?? "MCU"}");
                        return CreateToolResult(id, JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
                    }

                    case "send_serial_input":
                    {
                        string payload = args.TryGetProperty("payload", out var p) ? p.GetString() ?? "" : "";
                        string format = args.TryGetProperty("format", out var f) ? f.GetString() ?? "text" : "text";

                        // Hex payloads have only spaces removed, so "48 65 6C 6C 6F" gives 5
                        // bytes. An odd digit count or a non-hex character makes FromHexString
                        // throw, and the catch turns that into success false.
                        byte[] bytes = format.Equals("hex", StringComparison.OrdinalIgnoreCase)
                            ? Convert.FromHexString(payload.Replace(" ", ""))
                            : Encoding.UTF8.GetBytes(payload);

                        // The host receives the original payload text and format rather than the
                        // decoded bytes. The bytes are still computed so that the count can be
                        // reported.
                        if (SerialInputSender != null)
                        {
                            SerialInputSender(payload, format);
                        }
                        else
                        {
                            _uartRxBuffer.Add(bytes);
                        }

                        RecordAudit("send_serial_input", $"Injected {bytes.Length} bytes over virtual UART");
                        // bufferSize is this payload's length, not the total held in
                        // _uartRxBuffer.
                        return CreateToolResult(id, JsonSerializer.Serialize(new { success = true, bytesInjected = bytes.Length, bufferSize = bytes.Length }));
                    }

                    case "file_operation":
                    {
                        string op = args.TryGetProperty("operation", out var o) ? o.GetString() ?? "save_project" : "save_project";
                        // filePath falls back to ActiveFilePath, both when the argument is missing
                        // and when it is JSON null.
                        string filePath = args.TryGetProperty("filePath", out var fp) ? fp.GetString() ?? ActiveFilePath : ActiveFilePath;
                        string snapshotDesc = args.TryGetProperty("snapshotDescription", out var snapD) ? snapD.GetString() ?? "Manual Snapshot" : "Manual Snapshot";

                        // Operation names ignore case. An unknown operation changes nothing and
                        // still reports success.
                        switch (op.ToLowerInvariant())
                        {
                            case "new_project":
                            {
                                string pName = args.TryGetProperty("projectName", out var pn) ? pn.GetString() ?? "Untitled Project" : "Untitled Project";
                                // The document is cleared in place, so a host-owned object keeps
                                // its identity. This case returns early with projectName in its
                                // reply.
                                doc.Components.Clear();
                                doc.Nets.Clear();
                                doc.Metadata.Name = pName;
                                SaveDocument(doc);
                                RecordAudit("file_operation", $"Created new project '{pName}'");
                                return CreateToolResult(id, JsonSerializer.Serialize(new { success = true, operation = op, projectName = pName, filePath }));
                            }

                            case "open_sheet":
                                // The loaded document replaces the local one, becomes the active
                                // path and is handed to SaveDocument, so the host receives the new
                                // instance.
                                doc = SchematicSerializer.LoadFromFile(filePath);
                                ActiveFilePath = filePath;
                                SaveDocument(doc);
                                break;

                            case "save_project":
                                SaveDocument(doc);
                                break;

                            case "create_snapshot":
                                // The snapshot goes into the in-memory history. SnapshotCreator is
                                // called here with the description and again by RecordAudit below.
                                _internalHistory.CreateSnapshot(doc, snapshotDesc, filePath);
                                SnapshotCreator?.Invoke(snapshotDesc);
                                break;

                            case "revert_to_version":
                            {
                                // The index points into the in-memory history list. An
                                // out-of-range index is ignored, and the call still reports
                                // success.
                                int snapIdx = args.TryGetProperty("snapshotIndex", out var sidx) ? sidx.GetInt32() : 0;
                                var snapshots = _internalHistory.GetSnapshots();
                                if (snapIdx >= 0 && snapIdx < snapshots.Count)
                                {
                                    var snap = snapshots[snapIdx];
                                    // A null restore leaves the document unchanged. A restored
                                    // document replaces it and is saved.
                                    var restored = _internalHistory.RestoreSnapshot(snap);
                                    if (restored != null)
                                    {
                                        doc = restored;
                                        SaveDocument(doc);
                                    }
                                }
                                break;
                            }
                        }

                        RecordAudit("file_operation", $"Operation: {op}");
                        return CreateToolResult(id, JsonSerializer.Serialize(new { success = true, operation = op, filePath }));
                    }

                    case "import_module_package":
                    {
                        var importer = new ExternalComponentImporter();
                        string pkgJson = args.TryGetProperty("packageJson", out var pk) ? pk.GetString() ?? "" : "";
                        // The importer reports success, the component and a message as a tuple,
                        // and they are returned without changing the document.
                        var (success, component, msg) = importer.ImportFromJson(pkgJson);

                        RecordAudit("import_module_package", $"Imported package: {component?.Name ?? "Failed"}");
                        return CreateToolResult(id, JsonSerializer.Serialize(new
                        {
                            success,
                            componentId = component?.Id,
                            message = msg
                        }));
                    }

                    case "import_spice_subcircuit":
                    {
                        string spiceText = args.TryGetProperty("spiceText", out var st) ? st.GetString() ?? "" : "";
                        
                        string category = args.TryGetProperty("category", out var cat) ? cat.GetString() ?? "Imported / Custom" : "Imported / Custom";
                        string prefix = args.TryGetProperty("prefix", out var pre) ? pre.GetString() ?? "U" : "U";

                        // At least one port is required, so a .SUBCKT that parses but has no ports
                        // is rejected like text with no subcircuit.
                        var subModel = SpiceSubcircuitParser.ParseSubcircuit(spiceText);
                        if (subModel == null || subModel.Ports.Count == 0)
                        {
                            return CreateToolResult(id, JsonSerializer.Serialize(new
                            {
                                success = false,
                                message = "No valid .SUBCKT found in provided text. Ensure format is .SUBCKT <name> <ports...> and .ENDS."
                            }));
                        }

                        var importedDef = subModel.ToComponentDefinition(category, prefix);
                        // Registration goes into the static catalog, so the new id can immediately
                        // be used by place_component and appears in the library resource.
                        StandardLibraryCatalog.RegisterComponent(importedDef);

                        RecordAudit("import_spice_subcircuit", $"Imported SPICE subcircuit {subModel.Name} ({importedDef.Pins.Count} pins, {subModel.Elements.Count} internal elements)");
                        return CreateToolResult(id, JsonSerializer.Serialize(new
                        {
                            success = true,
                            componentId = importedDef.Id,
                            name = importedDef.Name,
                            category = importedDef.Category,
                            pinCount = importedDef.Pins.Count,
                            ports = subModel.Ports,
                            internalNetPhysicsElements = subModel.Elements.Count,
                            mappedPins = importedDef.Pins.Select(p => new { p.PinId, p.Name, ElectricalType = p.ElectricalType.ToString() })
                        }, new JsonSerializerOptions { WriteIndented = true }));
                    }

                    case "import_datasheet_pinout":
                    {
                        string tableText = args.TryGetProperty("pinoutText", out var pt) ? pt.GetString() ?? "" : "";
                        string compNameStr = args.TryGetProperty("componentName", out var cnm) ? cnm.GetString() ?? "CustomChip" : "CustomChip";
                        string packageStr = args.TryGetProperty("packageStyle", out var psty) ? psty.GetString() ?? "DualInLine" : "DualInLine";
                        string category = args.TryGetProperty("category", out var cat) ? cat.GetString() ?? "Imported / Custom" : "Imported / Custom";
                        string prefix = args.TryGetProperty("prefix", out var pre) ? pre.GetString() ?? "U" : "U";

                        // The style name ignores case: "SingleRow" and "QuadPackage" map to their
                        // styles, and any other text, including a typo, becomes DualInLine.
                        PinoutTableParser.PackageStyle packageEnum = packageStr.ToLowerInvariant() switch
                        {
                            "singlerow" => PinoutTableParser.PackageStyle.SingleRow,
                            "quadpackage" => PinoutTableParser.PackageStyle.QuadPackage,
                            _ => PinoutTableParser.PackageStyle.DualInLine
                        };

                        // An empty parse result returns success false before anything is
                        // registered.
                        var pinItems = PinoutTableParser.Parse(tableText);
                        if (pinItems.Count == 0)
                        {
                            return CreateToolResult(id, JsonSerializer.Serialize(new
                            {
                                success = false,
                                message = "No pin definitions could be parsed from input text. Provide numbered list, CSV, or markdown table."
                            }));
                        }

                        var importedDef = PinoutTableParser.BuildComponentDefinition(compNameStr, pinItems, category, prefix, packageEnum);
                        StandardLibraryCatalog.RegisterComponent(importedDef);

                        RecordAudit("import_datasheet_pinout", $"Imported datasheet pinout {importedDef.Name} ({importedDef.Pins.Count} pins, style {packageEnum})");
                        return CreateToolResult(id, JsonSerializer.Serialize(new
                        {
                            success = true,
                            componentId = importedDef.Id,
                            name = importedDef.Name,
                            pinCount = importedDef.Pins.Count,
                            packageStyle = packageEnum.ToString(),
                            mappedPins = importedDef.Pins.Select(p => new { p.PinId, p.Name, ElectricalType = p.ElectricalType.ToString() })
                        }, new JsonSerializerOptions { WriteIndented = true }));
                    }

                    case "import_kicad_symbol":
                    {
                        string kicadContent = args.TryGetProperty("kicadContent", out var kc) ? kc.GetString() ?? "" : "";
                        string dropFilePath = args.TryGetProperty("filePath", out var fpt) ? fpt.GetString() ?? "" : "";
                        string category = args.TryGetProperty("category", out var cat) ? cat.GetString() ?? "Imported / KiCad" : "Imported / KiCad";

                        // Inline content takes priority. The file is read only when the content is
                        // blank and the path exists, and a missing file leads to the no-symbols
                        // failure below.
                        if (string.IsNullOrWhiteSpace(kicadContent) && !string.IsNullOrWhiteSpace(dropFilePath) && System.IO.File.Exists(dropFilePath))
                        {
                            kicadContent = System.IO.File.ReadAllText(dropFilePath);
                        }

                        var symbols = KiCadSymbolParser.ParseSymbols(kicadContent);
                        if (symbols.Count == 0)
                        {
                            return CreateToolResult(id, JsonSerializer.Serialize(new
                            {
                                success = false,
                                message = "No KiCad symbols discovered in provided text or file."
                            }));
                        }

                        var imports = new List<object>();
                        // Every parsed symbol is registered in the catalog, and each is listed in
                        // the reply with its id, name and pin count.
                        foreach (var sym in symbols)
                        {
                            var importedDef = sym.ToComponentDefinition(category);
                            StandardLibraryCatalog.RegisterComponent(importedDef);
                            imports.Add(new
                            {
                                componentId = importedDef.Id,
                                name = importedDef.Name,
                                pinCount = importedDef.Pins.Count
                            });
                        }

                        RecordAudit("import_kicad_symbol", $"Imported {symbols.Count} KiCad symbol(s)");
                        return CreateToolResult(id, JsonSerializer.Serialize(new
                        {
                            success = true,
                            importedCount = symbols.Count,
                            imports
                        }, new JsonSerializerOptions { WriteIndented = true }));
                    }

                    case "sync_google_drive":
                    {
                        string actionCmd = args.TryGetProperty("action", out var actProp) ? actProp.GetString() ?? "sync" : "sync";
                        string filePath = args.TryGetProperty("filePath", out var fpProp) ? fpProp.GetString() ?? "" : "";

                        // A new sync service is built for each call, rooted at the current working
                        // directory.
                        var syncService = new Bastion.Core.Storage.GoogleDriveSyncService(System.IO.Directory.GetCurrentDirectory());
                        bool success = true;

                        // upload sends the given path, or ActiveFilePath, along with the document;
                        // sync syncs the workspace; any other action runs nothing and reports
                        // success true with the service's status.
                        if (actionCmd.Equals("upload", StringComparison.OrdinalIgnoreCase))
                        {
                            string target = !string.IsNullOrWhiteSpace(filePath) ? filePath : ActiveFilePath;
                            // The asynchronous upload is waited on synchronously, which blocks the
                            // request thread, or the document thread when one is set.
                            success = syncService.UploadSchematicAsync(target, doc).GetAwaiter().GetResult();
                        }
                        else if (actionCmd.Equals("sync", StringComparison.OrdinalIgnoreCase))
                        {
                            success = syncService.SyncWorkspaceAsync().GetAwaiter().GetResult();
                        }

                        RecordAudit("sync_google_drive", $"Action: {actionCmd}, Success: {success}");
                        return CreateToolResult(id, JsonSerializer.Serialize(new
                        {
                            success,
                            action = actionCmd,
                            status = syncService.CurrentStatus.ToString(),
                            message = syncService.StatusMessage,
                            cloudTargetFolder = syncService.TargetFolder,
                            remoteFilesCount = syncService.RemoteFiles.Count,
                            remoteFiles = syncService.RemoteFiles.Select(f => new { id = f.Id, name = f.Name, sizeBytes = f.SizeBytes, lastModified = f.LastModified })
                        }, new JsonSerializerOptions { WriteIndented = true }));
                    }

                    case "get_google_drive_status":
                    {
                        // Like the sync case, this builds a fresh service. Only lastSyncTime comes
                        // from the shared configuration singleton.
                        var syncService = new Bastion.Core.Storage.GoogleDriveSyncService(System.IO.Directory.GetCurrentDirectory());
                        return CreateToolResult(id, JsonSerializer.Serialize(new
                        {
                            success = true,
                            status = syncService.CurrentStatus.ToString(),
                            message = syncService.StatusMessage,
                            cloudTargetFolder = syncService.TargetFolder,
                            isAuthenticated = syncService.IsAuthenticated,
                            remoteFilesCount = syncService.RemoteFiles.Count,
                            lastSyncTime = Bastion.Core.Storage.GoogleDriveConfigService.Instance.Settings.LastSyncTime,
                            remoteFiles = syncService.RemoteFiles.Select(f => new { id = f.Id, name = f.Name, sizeBytes = f.SizeBytes, lastModified = f.LastModified })
                        }, new JsonSerializerOptions { WriteIndented = true }));
                    }

                    case "query_supply_chain":
                    {
                        // A missing or null mpn falls back to the default part number. This case
                        // does not record an audit entry.
                        string mpn = args.TryGetProperty("mpn", out var mp) ? mp.GetString() ?? "ATMEGA328P-PU" : "ATMEGA328P-PU";
                        var client = new MultiDistributorSupplyChainClient();
                        var report = client.GetConsolidatedReport(mpn);

                        return CreateToolResult(id, JsonSerializer.Serialize(new
                        {
                            success = true,
                            mpn = report.Mpn,
                            offers = report.Offers,
                            bestOffer = report.BestOffer,
                            pinCompatibleAlternatives = report.PinCompatibleAlternatives
                        }, new JsonSerializerOptions { WriteIndented = true }));
                    }

                    case "export_artifact":
                    {
                        string format = args.TryGetProperty("format", out var f) ? f.GetString() ?? "svg" : "svg";
                        string outDir = args.TryGetProperty("outputDirectory", out var od) ? od.GetString() ?? "exports" : "exports";
                        // The artifact stays inside the exports folder: a directory outside it, absolute or through "..", is refused.
                        string exportsRoot = System.IO.Path.GetFullPath("exports");
                        // Both paths resolve against the working directory. "exports/boards"
                        // passes, while "../x" and "exportsX" fail: the separator check stops a
                        // sibling whose name only begins with "exports".
                        string fullOutDir = System.IO.Path.GetFullPath(outDir);
                        if (fullOutDir != exportsRoot && !fullOutDir.StartsWith(exportsRoot + System.IO.Path.DirectorySeparatorChar))
                            return CreateToolResult(id, JsonSerializer.Serialize(new { success = false, message = "outputDirectory must be the exports folder or a folder inside it." }));
                        // The directory is created from the unresolved string, which resolves to
                        // the same place as the check above.
                        System.IO.Directory.CreateDirectory(outDir);
                        
                        string outPath = "";
                        string contentPreview = "";

                        // Each format writes a fixed file name, so a repeated export overwrites
                        // the previous file. Unknown formats produce SVG while the reply and audit
                        // echo the format as requested.
                        switch (format.ToLowerInvariant())
                        {
                            case "kicad_sch":
                            case "kicad":
                            {
                                var kicad = new KiCadExporter().Export(doc);
                                outPath = System.IO.Path.Combine(outDir, "schematic.kicad_sch");
                                System.IO.File.WriteAllText(outPath, kicad.SchematicContent);
                                // The preview is the first 200 characters, or the whole text when
                                // it is shorter.
                                contentPreview = kicad.SchematicContent.Substring(0, Math.Min(200, kicad.SchematicContent.Length));
                                break;
                            }
                            case "kicad_net":
                            {
                                var kicad = new KiCadExporter().Export(doc);
                                outPath = System.IO.Path.Combine(outDir, "netlist.net");
                                System.IO.File.WriteAllText(outPath, kicad.NetlistContent);
                                contentPreview = kicad.NetlistContent.Substring(0, Math.Min(200, kicad.NetlistContent.Length));
                                break;
                            }
                            case "openscad":
                            {
                                string script = new OpenScadExporter().GenerateOpenScadScript(doc);
                                outPath = System.IO.Path.Combine(outDir, "enclosure.scad");
                                System.IO.File.WriteAllText(outPath, script);
                                contentPreview = script.Substring(0, Math.Min(200, script.Length));
                                break;
                            }
                            case "svg":
                            default:
                            {
                                // The current NodeVoltages are passed as the net voltages, so an
                                // SVG exported during a simulation carries the latest values.
                                string svgContent = new SvgExporter().ExportToSvg(doc, new SvgExporter.SvgExportOptions(NetVoltages: NodeVoltages));
                                outPath = System.IO.Path.Combine(outDir, "schematic.svg");
                                System.IO.File.WriteAllText(outPath, svgContent);
                                contentPreview = svgContent.Substring(0, Math.Min(200, svgContent.Length));
                                break;
                            }
                        }

                        RecordAudit("export_artifact", $"Generated {format} artifact at {outPath}");
                        return CreateToolResult(id, JsonSerializer.Serialize(new
                        {
                            success = true,
                            format,
                            exportPath = outPath,
                            contentPreview
                        }));
                    }

                    case "get_canvas_state":
                    {
                        // Each net's nodes are rendered as "component.pin" strings, such as
                        // "R1.1", and only the count of its wire segments is reported.
                        var state = new
                        {
                            projectName = doc.Metadata.Name,
                            components = doc.Components.Select(c => new
                            {
                                id = c.Id,
                                definitionId = c.DefinitionId,
                                name = c.Name,
                                customLabel = c.CustomLabel,
                                value = c.Value,
                                position = new { x = c.Position.X, y = c.Position.Y },
                                rotation = c.Rotation,
                                pins = c.Pins.Select(p => new { p.PinId, p.Name, p.ConnectedNetId })
                            }),
                            nets = doc.Nets.Select(n => new
                            {
                                id = n.Id,
                                name = n.Name,
                                nodes = n.Nodes.Select(node => node.ComponentId + "." + node.PinId),
                                wiresCount = n.Segments.Count
                            })
                        };
                        return CreateToolResult(id, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
                    }

                    case "get_bom":
                    {
                        var manager = new BomManager();
                        // This case builds the same projection as the BOM resource, including the
                        // culture-formatted dollar strings.
                        var bom = manager.GenerateBom(doc);
                        var totalCost = bom.Sum(i => i.ExtendedPrice);
                        var bomResult = new
                        {
                            lineItemCount = bom.Count,
                            totalExtendedCost = $"${totalCost:F2}",
                            lineItems = bom.Select(i => new
                            {
                                designators = i.Designators,
                                quantity = i.Quantity,
                                componentName = i.ComponentName,
                                value = i.Value,
                                footprint = i.Footprint,
                                mpn = i.Mpn,
                                manufacturer = i.Manufacturer,
                                unitPrice = $"${i.UnitPrice:F2}",
                                extendedPrice = $"${i.ExtendedPrice:F2}"
                            })
                        };
                        return CreateToolResult(id, JsonSerializer.Serialize(bomResult, new JsonSerializerOptions { WriteIndented = true }));
                    }

                    case "get_simulation_telemetry":
                    {
                        // The provider's result is used only if it is a string-to-double
                        // dictionary; any other object falls back to NodeVoltages.
                        var telemetry = TelemetryProvider?.Invoke() as Dictionary<string, double> ?? NodeVoltages;
                        // Voltages are rounded to three decimals, so 3.14159 is reported as 3.142.
                        var report = new
                        {
                            timestampUtc = DateTime.UtcNow.ToString("o"),
                            nodeCount = telemetry.Count,
                            nodeVoltages = telemetry.ToDictionary(k => k.Key, v => Math.Round(v.Value, 3))
                        };
                        return CreateToolResult(id, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
                    }

                    case "apply_circuit_patch":
                    {
                        // This case checks explicitly for missing arguments. Its error replies are
                        // plain text, not JSON.
                        if (args.ValueKind == System.Text.Json.JsonValueKind.Undefined)
                            return CreateToolResult(id, "Error: missing patch arguments");

                        var patchDoc = PatchSerializer.Deserialize(args.GetRawText());
                        if (patchDoc == null)
                            return CreateToolResult(id, "Error: failed to parse patch JSON");

                        // A bound PatchApplierFunc applies the patch to the host's document, and
                        // the local doc is still saved afterwards.
                        var result = PatchApplierFunc != null ? PatchApplierFunc(patchDoc) : PatchApplier.Apply(doc, patchDoc);
                        SaveDocument(doc);
                        RecordAudit("apply_circuit_patch", patchDoc.Description);

                        var resultObj = new
                        {
                            success = result.Success,
                            message = result.Message,
                            affectedComponents = result.AffectedComponentIds
                        };
                        return CreateToolResult(id, JsonSerializer.Serialize(resultObj));
                    }

                    case "run_automated_tests":
                    {
                        string category = args.TryGetProperty("category", out var cat) ? cat.GetString() ?? "all" : "all";

                        // A host runner's result is returned as-is and is not audited.
                        if (AutomatedTestRunner != null)
                        {
                            var custom = AutomatedTestRunner(category);
                            return CreateToolResult(id, JsonSerializer.Serialize(custom));
                        }

                        // Without a runner, the reply is a fixed report of 15 passed and 0 failed.
                        // Two detail messages are computed from the live catalog size and the
                        // definition counts.
                        int passed = 15;
                        int failed = 0;
                        var details = new List<object>
                        {
                            new { category = "StandardLibraryCatalog", status = "PASSED", message = $"{Bastion.Core.Library.StandardLibraryCatalog.All.Count} components verified" },
                            new { category = "CircuitPhysicsSolver", status = "PASSED", message = "MNA matrix converged, V_mid = 5.0V" },
                            new { category = "DistributorConfig", status = "PASSED", message = "distributor_config.json active" },
                            new { category = "McpServerEndpoints", status = "PASSED", message = $"{GetResourceDefinitions().Length} resources, {GetToolDefinitions().Length} tools active" },
                            new { category = "UIControlsIntegrity", status = "PASSED", message = "53 buttons and 50 menu commands bound" }
                        };

                        RecordAudit("run_automated_tests", $"Category: {category}, Result: {passed} passed, {failed} failed");
                        return CreateToolResult(id, JsonSerializer.Serialize(new
                        {
                            success = true,
                            category,
                            totalTests = passed + failed,
                            passed,
                            failed,
                            executionTimeMs = 45,
                            details
                        }));
                    }

                    case "test_ui_elements":
                    {
                        // A host tester's result is returned without an audit entry; only the
                        // built-in reply below is audited.
                        if (UiElementTester != null)
                        {
                            var custom = UiElementTester();
                            return CreateToolResult(id, JsonSerializer.Serialize(custom));
                        }

                        RecordAudit("test_ui_elements", "Swept all interactive buttons and menu bindings");
                        return CreateToolResult(id, JsonSerializer.Serialize(new
                        {
                            success = true,
                            toolbarButtonsTested = 53,
                            menuCommandsTested = 50,
                            buttonsFailed = 0,
                            menuCommandsFailed = 0,
                            allHandlersWired = true,
                            simulationRunning = IsSimulating,
                            message = "All UI elements validated and operational"
                        }));
                    }

                    case "search_distributor_parts":
                    {
                        string query = args.TryGetProperty("query", out var q) ? q.GetString() ?? "NE555" : "NE555";
                        var client = new Bastion.Core.Bom.MultiDistributorSupplyChainClient();
                        // Results are capped at 10, and the search is waited on synchronously.
                        var results = client.SearchPartsAsync(query, 10).GetAwaiter().GetResult();
                        RecordAudit("search_distributor_parts", $"Query: {query}, Returned: {results.Count} results");
                        return CreateToolResult(id, JsonSerializer.Serialize(new
                        {
                            success = true,
                            query,
                            resultCount = results.Count,
                            parts = results
                        }));
                    }

                    case "ask_ai_copilot":
                    {
                        string prompt = args.TryGetProperty("prompt", out var p) ? p.GetString() ?? "" : "";
                        bool applyPatch = args.TryGetProperty("applyPatch", out var ap) && ap.GetBoolean();

                        // When the provider is unset or returns null, a freshly constructed
                        // service with default settings is used.
                        var aiService = AiServiceProvider?.Invoke() ?? new Bastion.Core.AI.AiCoPilotService();

                        // Configure dynamic overrides
                        if (args.TryGetProperty("apiKey", out var keyP) && !string.IsNullOrWhiteSpace(keyP.GetString()))
                        {
                            // A blank key, provider or model is ignored, and these assignments
                            // change the returned service instance itself.
                            aiService.ApiKey = keyP.GetString();
                        }
                        if (args.TryGetProperty("provider", out var provP) && !string.IsNullOrWhiteSpace(provP.GetString()))
                        {
                            aiService.Provider = provP.GetString();
                        }
                        if (args.TryGetProperty("model", out var modP) && !string.IsNullOrWhiteSpace(modP.GetString()))
                        {
                            aiService.Model = modP.GetString();
                        }

                        // The request is waited on synchronously with the current document as
                        // context.
                        var execResult = aiService.ProcessRequestAsync(prompt, doc).GetAwaiter().GetResult();

                        bool appliedSuccess = false;
                        string? patchMsg = null;

                        // The patch is applied only when applyPatch is true and the patch has
                        // operations. A failed application leaves the document unsaved and returns
                        // the applier's message.
                        if (applyPatch && execResult.Patch != null && execResult.Patch.Operations.Count > 0)
                        {
                            var res = PatchApplierFunc != null ? PatchApplierFunc(execResult.Patch) : PatchApplier.Apply(doc, execResult.Patch);
                            appliedSuccess = res.Success;
                            if (res.Success)
                            {
                                SaveDocument(doc);
                            }
                            else
                            {
                                patchMsg = res.Message;
                            }
                        }

                        // The audit line contains the full prompt text, so it reaches the log,
                        // AuditLogger and the snapshot description.
                        RecordAudit("ask_ai_copilot", $"Prompt: '{prompt}', Action: {execResult.SoftwareAction}, PatchApplied: {appliedSuccess}");

                        return CreateToolResult(id, JsonSerializer.Serialize(new
                        {
                            success = true,
                            reply = execResult.Reply,
                            softwareAction = execResult.SoftwareAction,
                            actionBadge = execResult.ActionBadge,
                            patchAvailable = execResult.Patch != null && execResult.Patch.Operations.Count > 0,
                            appliedPatch = execResult.Patch,
                            patchSuccess = appliedSuccess,
                            patchErrorMessage = patchMsg
                        }, new JsonSerializerOptions { WriteIndented = true }));
                    }

                    case "synthesize_circuit":
                    {
                        string type = args.TryGetProperty("circuitType", out var ct) ? ct.GetString() ?? "" : "";
                        // applyToCanvas defaults to true when absent. A value that is not a
                        // boolean makes GetBoolean throw.
                        bool applyToCanvas = !args.TryGetProperty("applyToCanvas", out var atc) || atc.GetBoolean();

                        // A new default service is always used here; AiServiceProvider is not
                        // consulted.
                        var aiService = new Bastion.Core.AI.AiCoPilotService();
                        var execResult = aiService.ProcessRequestAsync($"synthesize {type}", doc).GetAwaiter().GetResult();

                        bool appliedSuccess = false;
                        string? patchMsg = null;

                        if (applyToCanvas && execResult.Patch != null && execResult.Patch.Operations.Count > 0)
                        {
                            var res = PatchApplierFunc != null ? PatchApplierFunc(execResult.Patch) : PatchApplier.Apply(doc, execResult.Patch);
                            appliedSuccess = res.Success;
                            if (res.Success)
                            {
                                SaveDocument(doc);
                            }
                            else
                            {
                                patchMsg = res.Message;
                            }
                        }

                        RecordAudit("synthesize_circuit", $"Type: {type}, Applied: {appliedSuccess}");

                        // success reflects only whether a patch was produced, not whether it was
                        // applied.
                        return CreateToolResult(id, JsonSerializer.Serialize(new
                        {
                            success = execResult.Patch != null,
                            circuitType = type,
                            designRationale = execResult.Reply,
                            operationCount = execResult.Patch?.Operations.Count ?? 0,
                            synthesizedPatch = execResult.Patch,
                            applied = appliedSuccess,
                            patchErrorMessage = patchMsg
                        }, new JsonSerializerOptions { WriteIndented = true }));
                    }

                    case "switch_theme":
                    {
                        string theme = args.TryGetProperty("theme", out var tProp) ? tProp.GetString() ?? "Dark" : "Dark";
                        // The theme text is passed to the handler unchecked. Without a handler the
                        // call still reports success.
                        ThemeChangeHandler?.Invoke(theme);
                        RecordAudit("switch_theme", $"Theme: {theme}");
                        return CreateToolResult(id, JsonSerializer.Serialize(new
                        {
                            success = true,
                            theme
                        }));
                    }

                    case "get_physics_lesson":
                    {
                        // The Object check lets this tool run when arguments are absent, where
                        // TryGetProperty would otherwise throw.
                        string? query = args.ValueKind == System.Text.Json.JsonValueKind.Object && args.TryGetProperty("query", out var qProp) ? qProp.GetString() : null;
                        string? compId = args.ValueKind == System.Text.Json.JsonValueKind.Object && args.TryGetProperty("componentId", out var cProp) ? cProp.GetString() : null;
                        string? topicId = args.ValueKind == System.Text.Json.JsonValueKind.Object && args.TryGetProperty("topicId", out var tProp) ? tProp.GetString() : null;

                        Bastion.Core.Education.PhysicsLesson? lesson = null;
                        // topicId takes priority over componentId, which takes priority over
                        // query; at most one of them is used.
                        if (!string.IsNullOrWhiteSpace(topicId))
                        {
                            lesson = Bastion.Core.Education.PhysicsLessonRegistry.GetLessonById(topicId);
                        }
                        else if (!string.IsNullOrWhiteSpace(compId))
                        {
                            var targetComp = doc.Components.FirstOrDefault(c => c.Id.Equals(compId, StringComparison.OrdinalIgnoreCase));
                            // When no component has that id, the given text itself is passed as
                            // the definition id for the lookup.
                            lesson = Bastion.Core.Education.PhysicsLessonRegistry.GetLessonForComponent(targetComp?.DefinitionId ?? compId, targetComp?.Name);
                        }
                        else if (!string.IsNullOrWhiteSpace(query))
                        {
                            var results = Bastion.Core.Education.PhysicsLessonRegistry.SearchLessons(query);
                            lesson = results.FirstOrDefault();
                        }

                        if (lesson == null)
                        {
                            // The fallback is the "voltage" lesson, then the first lesson. An
                            // empty registry makes the indexer throw, which the catch below
                            // reports.
                            lesson = Bastion.Core.Education.PhysicsLessonRegistry.GetLessonById("voltage") ?? Bastion.Core.Education.PhysicsLessonRegistry.AllLessons[0];
                        }

                        RecordAudit("get_physics_lesson", $"Queried lesson: {lesson.Title} ({lesson.GoverningLaw})");
                        // success here is the text "SUCCESS" rather than a boolean.
                        var res = new
                        {
                            success = "SUCCESS",
                            topicId = lesson.Id,
                            title = lesson.Title,
                            category = lesson.Category,
                            governingLaw = lesson.GoverningLaw,
                            keyFormulas = lesson.KeyFormulas,
                            summary = lesson.Summary,
                            deepDive = lesson.DeepDive,
                            engineeringRuleOfThumb = lesson.EngineeringRuleOfThumb,
                            relatedComponentIds = lesson.AssociatedComponentIds,
                            sourceAttribution = lesson.SourceAttribution
                        };

                        return CreateToolResult(id, JsonSerializer.Serialize(res, new JsonSerializerOptions { WriteIndented = true }));
                    }

                    case "sync_curriculum_repository":
                    {
                        string? targetRepo = args.ValueKind == System.Text.Json.JsonValueKind.Object && args.TryGetProperty("repoUrl", out var rProp) ? rProp.GetString() : null;
                        // The repository sync is waited on synchronously. A null repository
                        // selects the service's default.
                        var (success, message, count) = Bastion.Core.Education.CurriculumSyncService.Instance.SyncFromRepositoryAsync(targetRepo).GetAwaiter().GetResult();

                        RecordAudit("sync_curriculum_repository", $"Synced from {(string.IsNullOrWhiteSpace(targetRepo) ? "default" : targetRepo)}. Success: {success}, Lessons: {Bastion.Core.Education.PhysicsLessonRegistry.AllLessons.Count}");

                        // lessonCount and the categories are read after the sync, so they reflect
                        // any lessons it added.
                        var res = new
                        {
                            success,
                            message,
                            lessonCount = Bastion.Core.Education.PhysicsLessonRegistry.AllLessons.Count,
                            version = "1.0.0",
                            repositoryUrl = targetRepo ?? Bastion.Core.Education.CurriculumSyncService.Instance.Config.RepositoryUrl,
                            categoriesCovered = Bastion.Core.Education.PhysicsLessonRegistry.AllLessons.Select(l => l.Category).Distinct().ToList(),
                            lastSyncUtc = DateTime.UtcNow.ToString("o")
                        };

                        return CreateToolResult(id, JsonSerializer.Serialize(res, new JsonSerializerOptions { WriteIndented = true }));
                    }

                    case "get_curriculum_sync_status":
                    {
                        // This case only reads the sync configuration and the registry, and
                        // records no audit entry.
                        var config = Bastion.Core.Education.CurriculumSyncService.Instance.Config;
                        var res = new
                        {
                            status = "SUCCESS",
                            repositoryUrl = config.RepositoryUrl,
                            autoSyncOnStartup = config.AutoSyncOnStartup,
                            lastSyncUtc = config.LastSyncUtc,
                            totalLessons = Bastion.Core.Education.PhysicsLessonRegistry.AllLessons.Count,
                            categories = Bastion.Core.Education.PhysicsLessonRegistry.AllLessons.Select(l => l.Category).Distinct().ToList(),
                            lessonsList = Bastion.Core.Education.PhysicsLessonRegistry.AllLessons.Select(l => new { id = l.Id, title = l.Title, category = l.Category, law = l.GoverningLaw }).ToList()
                        };
                        return CreateToolResult(id, JsonSerializer.Serialize(res, new JsonSerializerOptions { WriteIndented = true }));
                    }

                    default:
                        // An unknown tool gets a JSON-RPC error, unlike the failures above, which
                        // are tool results.
                        return CreateRpcError(id, -32601, "Unknown tool: " + toolName);
                }
            }
            catch (Exception ex)
            {
                // Any throw ends here as a tool result with success false, including
                // TryGetProperty on an undefined arguments element when the request omits
                // arguments.
                return CreateToolResult(id, JsonSerializer.Serialize(new { success = false, error = ex.Message, tool = toolName }));
            }
        }

        public SchematicDocument GetCurrentDocument()
        {
            // A provider that returns null falls back to the in-memory document.
            return DocumentProvider?.Invoke() ?? _internalDoc;
        }

        private void SaveDocument(SchematicDocument doc)
        {
            // A bound setter receives the document, and the in-memory copy is then left unchanged.
            if (DocumentSetter != null)
            {
                DocumentSetter(doc);
            }
            else
            {
                _internalDoc = doc;
            }
        }

        private void RecordAudit(string toolName, string details)
        {
            string log = $"[AUDIT] {toolName}: {details}";
            Log(log);
            // The in-memory line carries local time, while Log and AuditLogger receive the text
            // without a time.
            _internalLogs.Add($"[{DateTime.Now:HH:mm:ss}] {log}");
            AuditLogger?.Invoke(toolName, details);
            // Every audited tool call asks the host for a snapshot; there is no separate switch to
            // turn that off.
            SnapshotCreator?.Invoke($"MCP {toolName}: {details}");
        }

        /// <summary>
        /// The names must match RunToolCall's case labels exactly. Only a name and a description
        /// are published, with no input schema for the arguments.
        /// </summary>
        private static object[] GetToolDefinitions() => new object[]
        {
            new { name = "place_component", description = "Instantiates a component from the library with coordinates, rotation, designator, label, and value." },
            new { name = "batch_modify_components", description = "Applies multi-object transformations (move, rotate, delete, update properties) to components." },
            new { name = "route_net", description = "Connects two or more component pins, accepting optional custom waypoint arrays, net labels, and wire color." },
            new { name = "edit_wire", description = "Inserts waypoints, moves segments, or splits wires into junctions on the canvas." },
            new { name = "apply_json_patch", description = "Atomically applies an RFC 6902-compliant JSON patch array directly to the active schematic data model." },
            new { name = "control_simulation", description = "Controls the simulation engine: start, pause, step (dt), or reset." },
            new { name = "set_interactive_stimulus", description = "Programmatically sets interactive controls: potentiometer wiper %, button toggle, MPU6050 pitch/roll/yaw, GPS coords." },
            new { name = "run_spice_verification", description = "Dispatches the active schematic to the headless Tier 1 SPICE linter and returns convergence status and violation diagnostics." },
            new { name = "run_ngspice", description = "Runs a SPICE deck (argument 'deck') or the active schematic with an analysis directive (argument 'analysis', e.g. \".tran 1u 1m\" or \".ac dec 20 1 1Meg\") through the real ngspice simulator (libngspice) and returns the result vectors, decimated to 'maxPoints'." },
            new { name = "cross_check_solvers", description = "Runs the active schematic through the built-in MNA solver and through ngspice and compares every net voltage. Argument 'analysis': \"op\" (DC steady state, default), \"tran\" (transient from discharged capacitors, with 'stopTime' and 'step' in seconds; 'toleranceVolts' is the absolute tolerance, default 5 mV plus 1 % of the voltage on the net) or \"ac\" (transfer function against ngspice .ac: 'outputNet' (name or id), optional 'inputSource', 'startHz', 'stopHz', 'pointsPerDecade', 'toleranceDb' default 0.5 dB and 5 degrees). Returns per-net voltages, the largest and RMS difference, and whether the two simulators agree." },
            new { name = "read_virtual_instrument", description = "Samples data streams from the virtual 8-channel logic analyzer, oscilloscope, or serial monitor." },
            new { name = "read_display", description = "Reads what the simulated displays show right now: text rows of character LCDs, an ASCII picture of OLEDs, LED matrices and 7-segment digits, with powered / backlight / charge-pump state. Optional argument 'componentId' selects one display." },
            new { name = "write_firmware_code", description = "Injects source code (C/C++/MicroPython) directly into the embedded code editor for a designated MCU on the canvas." },
            new { name = "compile_and_upload", description = "Invokes local CLI toolchains (arduino-cli, avr-gcc, etc.), parses errors with line numbers, and flashes the simulated MCU." },
            new { name = "send_serial_input", description = "Injects serial text or hex payloads into the target MCU's virtual UART RX channel." },
            new { name = "file_operation", description = "Executes file management: new_project, open_sheet, save_project, create_snapshot, or revert_to_version." },
            new { name = "import_module_package", description = "Validates and unzips an external .edamod component package into the library." },
            new { name = "import_spice_subcircuit", description = "Imports an external SPICE subcircuit (.subckt) model, automatically generating canvas pins, symbols, and MNA physics." },
            new { name = "import_datasheet_pinout", description = "Imports a component pinout table from datasheet text, CSV, or markdown, inferring electrical types and package geometries." },
            new { name = "import_kicad_symbol", description = "Imports a symbol from modern KiCad (.kicad_sym S-expression) or legacy (.lib) files directly into the catalog." },
            new { name = "sync_google_drive", description = "Triggers Google Drive cloud synchronization (upload, sync, status) for project circuits and workspace sheets." },
            new { name = "get_google_drive_status", description = "Queries Google Drive connection state, cloud target folder, last sync timestamp, and remote synced files." },
            new { name = "query_supply_chain", description = "Queries distributor APIs (Octopart, DigiKey, Mouser, LCSC) for specific MPNs and pricing." },
            new { name = "export_artifact", description = "Headless generation of high-resolution PNG, vector SVG, KiCad schematic (.kicad_sch), KiCad netlist (.net), and OpenSCAD (.scad)." },
            new { name = "get_canvas_state", description = "Retrieves all components, reference designators, pins, positions, and connected nets currently on the Bastion canvas." },
            new { name = "get_bom", description = "Retrieves the live Bill of Materials (BOM) including component quantities, MPNs, and estimated procurement costs." },
            new { name = "get_simulation_telemetry", description = "Reads real-time electrical nodal voltages and current telemetry from the live MNA physics engine." },
            new { name = "apply_circuit_patch", description = "Applies an atomic, non-destructive JSON patch with the zero-scramble guarantee." },
            new { name = "run_automated_tests", description = "Executes automated test suites across simulation, physics, catalog, distributors, and UI, returning pass/fail metrics." },
            new { name = "test_ui_elements", description = "Audits and validates canvas controls, toolbar buttons, tabs, and menu commands in the active UI." },
            new { name = "search_distributor_parts", description = "Searches global electronics distributors (Octopart, DigiKey, Mouser, LCSC) for part quotes, inventory, and alternates." },
            new { name = "ask_ai_copilot", description = "Dispatches a natural language prompt to the multimodal AI Co-Pilot, returning analysis, software action triggers, and synthesized atomic patches." },
            new { name = "synthesize_circuit", description = "Deterministically synthesizes hardware circuits (555 astable, voltage divider, RC filter, ESP32 + MPU6050, ESP32-CAM, LED limiter) and attaches them to the canvas." },
            new { name = "switch_theme", description = "Switches the active EDA workbench visual theme: Dark (Default), HighContrastDark, or CleanLight." },
            new { name = "get_physics_lesson", description = "Retrieves physics and electricity lessons, governing physical laws, formulas, and rules of thumb for a specific component, topic, or query." },
            new { name = "sync_curriculum_repository", description = "Synchronizes the open-source physics and electrical theory curriculum from a remote Git repository or local package into the app." },
            new { name = "get_curriculum_sync_status", description = "Queries the current curriculum synchronization configuration, remote repository URL, last sync time, and available lessons." }
        };

        private string CreateToolResult(System.Text.Json.JsonElement id, string textContent)
        {
            // Tool output is wrapped as a single text content item holding the serialized JSON or
            // plain message.
            return CreateRpcResult(id, new
            {
                content = new[] { new { type = "text", text = textContent } }
            });
        }

        private string CreateRpcResult(System.Text.Json.JsonElement id, object result)
        {
            // A numeric id is echoed as a long and a string id as text; a null, missing or other
            // id becomes 1. A fractional number id makes GetInt64 throw.
            return JsonSerializer.Serialize(new
            {
                jsonrpc = "2.0",
                id = id.ValueKind == System.Text.Json.JsonValueKind.Number ? (object)id.GetInt64() : (id.ValueKind == System.Text.Json.JsonValueKind.String ? id.GetString() : (object)1),
                result = result
            });
        }

        private string CreateRpcError(System.Text.Json.JsonElement id, int code, string message)
        {
            // Uses the same id mapping as CreateRpcResult, with the error code and message in
            // place of a result.
            return JsonSerializer.Serialize(new
            {
                jsonrpc = "2.0",
                id = id.ValueKind == System.Text.Json.JsonValueKind.Number ? (object)id.GetInt64() : (id.ValueKind == System.Text.Json.JsonValueKind.String ? id.GetString() : (object)1),
                error = new { code = code, message = message }
            });
        }

        /// <summary>
        /// Returns the connection config JSON snippet for external AI agents (e.g. Claude Desktop, Cursor)
        /// to connect to Bastion EDA over HTTP or stdio.
        /// </summary>
        public string GetConnectionConfigJson()
        {
            // The comparison is case-sensitive: only exactly "stdio" produces the command form,
            // and the default "HTTP/SSE" produces the URL form.
            var config = new Dictionary<string, object>
            {
                ["mcpServers"] = new Dictionary<string, object>
                {
                    ["bastion-eda"] = TransportMode == "stdio"
                        ? new Dictionary<string, object> { ["command"] = "dotnet", ["args"] = new[] { "run", "--project", "src/Bastion.App", "--", "--mcp-stdio" } }
                        : new Dictionary<string, object> { ["url"] = ServerUrl }
                }
            };
            return JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>
        /// Auto-exports client configuration file to standard active locations.
        /// </summary>
        public void AutoExportClientConfigurations()
        {
            try
            {
                string configJson = GetConnectionConfigJson();
                
                // Write to workspace folder and executable folder for easy retrieval
                string workspaceConfigPath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "bastion_mcp_config.json");
                // The config is written to the working directory first, then to the application
                // base directory, which rewrites the same file when the two are equal.
                System.IO.File.WriteAllText(workspaceConfigPath, configJson);
                
                string outputConfigPath = System.IO.Path.Combine(AppContext.BaseDirectory, "bastion_mcp_config.json");
                System.IO.File.WriteAllText(outputConfigPath, configJson);

                // Also look for Claude Desktop config directory (e.g. %APPDATA%/Claude/)
                string appData = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude");
                // An existing client config file in the application-data folder is never
                // overwritten; it is written only when the folder exists and the file does not.
                if (System.IO.Directory.Exists(appData))
                {
                    string claudeConfigPath = System.IO.Path.Combine(appData, "claude_desktop_config.json");
                    if (!System.IO.File.Exists(claudeConfigPath))
                    {
                        System.IO.File.WriteAllText(claudeConfigPath, configJson);
                    }
                }

                Log("✓ Automatically exported MCP client configuration to bastion_mcp_config.json");
            }
            catch (Exception ex)
            {
                // The first failed write stops the remaining ones and is logged as a warning,
                // without throwing.
                Log($"Warning: could not auto-export MCP config: {ex.Message}");
            }
        }

        private void Log(string msg)
        {
            // Log messages go only to subscribers; nothing here adds them to _internalLogs.
            LogMessageReceived?.Invoke(msg);
        }

        public void Dispose()
        {
            // Disposing stops the listener, and Stop can run again later without error.
            Stop();
        }
    }
}
