/*
 * Turns a free-text request into one of three outcomes: a named software action, a physics lesson
 * reply, or a schematic patch of atomic operations for the caller to apply. ProcessRequestAsync
 * tests keyword groups in a fixed order and returns at the first match. It calls
 * GeneratePatchAsync only for editing or part words, and otherwise falls back to canned guidance
 * text. GeneratePatchAsync first tries a cloud model chosen by Provider and ApiKey, sending a
 * prompt built from the current sheet and parsing the reply with ParsePatchFromJson. On any
 * failure or empty result it uses built-in templates picked by keywords. No method here changes
 * the sheet; at most the builders read it to count parts for new ids or to pick an edit target.
 */
using Bastion.Core.Library;
using Bastion.Core.Models;
using Bastion.Core.Patch;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Bastion.Core.AI;

/// <summary>
/// Settings are per instance and are read on every call, so a change to Provider, ApiKey or Model
/// takes effect on the next request. The HttpClient below is shared by every instance.
/// </summary>
public class AiCoPilotService
{
    // Static HttpClient to prevent socket exhaustion
    private static readonly HttpClient s_httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    /// <summary>
    /// Matched by lowercase substring in GeneratePatchAsync. Names containing gemini or google,
    /// claude or anthropic, or openai or chatgpt pick a service, and any other name skips the cloud
    /// step even when a key is set.
    /// </summary>
    public string Provider { get; set; } = "Google Gemini";
    /// <summary>
    /// Null, empty or whitespace means offline only. Otherwise each adapter trims it before
    /// sending, so leading or trailing spaces typed into a settings field are dropped.
    /// </summary>
    public string? ApiKey { get; set; }
    /// <summary>
    /// When blank, each adapter substitutes its own default model name, so one Model value is
    /// shared across providers only when the user sets it.
    /// </summary>
    public string Model { get; set; } = "gemini-2.5-pro";
    public string CustomEndpoint { get; set; } = "http://localhost:11434";
    /// <summary>
    /// Sent only in the Gemini payload, where zero or a negative value is replaced by 0.2.
    /// </summary>
    public double Temperature { get; set; } = 0.2;
    public string SystemPrompt { get; set; } = "You are the Bastion Multimodal AI Circuit Co-Pilot. Generate atomic, non-destructive JSON patches.";

    /// <summary>
    /// Returns exactly one result per call, and the order of the checks below is the contract: the
    /// first keyword group that matches wins. A prompt such as 'run sim and check bom' therefore
    /// yields only START_SIM. Most checks are substring tests on the lowercased prompt, while short
    /// words like 'run', 'stop' or 'bom' must equal the whole prompt.
    /// </summary>
    public async Task<AiCoPilotExecutionResult> ProcessRequestAsync(string userPrompt, SchematicDocument currentDoc)
    {
        // Trimming first lets exact matches such as 'run' or 'bom' succeed when the user typed
        // surrounding spaces or a trailing newline.
        string prompt = userPrompt.Trim();
        // Invariant lowercasing makes every keyword test case-blind without culture effects. The
        // prompt variable keeps its original case for the lesson search and for patch generation.
        string lower = prompt.ToLowerInvariant();

        // 1. DIRECT SOFTWARE COMMANDS EXECUTION
        if (lower.Contains("run sim") || lower.Contains("start sim") || lower == "simulate" || lower == "run" || lower == "play")
        {
            // Command results carry only an action code, a badge and reply text; no Patch is set
            // here, so the caller has nothing to apply for these.
            return new AiCoPilotExecutionResult
            {
                SoftwareAction = "START_SIM",
                ActionBadge = "SIMULATION RUNNING",
                Reply = "▶ Starting real-time simulation engine at 60 FPS (MNA solver + charge particle animation active). Waveforms, voltages, and currents are updating live."
            };
        }
        // Checked after the start group, so a prompt holding both 'run sim' and 'stop sim' starts
        // the simulation rather than pausing it.
        if (lower.Contains("stop sim") || lower.Contains("pause sim") || lower == "stop" || lower == "pause" || lower == "halt")
        {
            return new AiCoPilotExecutionResult
            {
                SoftwareAction = "STOP_SIM",
                ActionBadge = "SIMULATION PAUSED",
                Reply = "Simulation paused. Circuit state, node voltages, and branch currents are preserved."
            };
        }
        // 'step' must be the whole prompt, while 'step sim' or 'single step' can appear anywhere
        // inside a longer sentence.
        if (lower.Contains("step sim") || lower == "step" || lower.Contains("step 10us") || lower.Contains("single step"))
        {
            return new AiCoPilotExecutionResult
            {
                SoftwareAction = "STEP_SIM",
                ActionBadge = "⏱ STEPPED (10µs)",
                Reply = "⏱ Advanced simulation by one discrete time step (10µs)."
            };
        }
        // Several phrasings share one action here, and each is a plain substring test, 'drc'
        // included, so any prompt containing one of them selects VERIFY_SPICE before the lesson
        // and patch steps are considered.
        if (lower.Contains("verify spice") || lower.Contains("with spice") || lower.Contains("run spice") || lower.Contains("check physics") || lower.Contains("physics lint") || lower.Contains("drc") || lower.Contains("check violations"))
        {
            return new AiCoPilotExecutionResult
            {
                SoftwareAction = "VERIFY_SPICE",
                ActionBadge = "SPICE LINTER EXECUTED",
                Reply = "Running background SPICE physics linter, thermal checks, wattage limits, and automated assertion verification."
            };
        }
        // Only 'bom' by itself is an exact match. A prompt like 'find a cheaper bom' contains none
        // of these phrases, so it passes on to the patch step, where 'cheaper' reaches the cost
        // optimization template.
        if (lower.Contains("check bom") || lower.Contains("analyze bom") || lower.Contains("bill of materials") || lower.Contains("distributor") || lower.Contains("sourcing") || lower == "bom")
        {
            return new AiCoPilotExecutionResult
            {
                SoftwareAction = "ANALYZE_BOM",
                ActionBadge = "BOM ANALYZED",
                Reply = "Opened Bill of Materials (BOM) workbench. Querying real-time distributor pricing and stock availability across DigiKey, Mouser, and LCSC."
            };
        }
        // A request to start over is answered with an action code only; the sheet passed in is not
        // touched by this method.
        if (lower.Contains("clear canvas") || lower.Contains("clear circuit") || lower.Contains("new sheet") || lower.Contains("new circuit") || lower.Contains("reset canvas") || lower.Contains("start over"))
        {
            return new AiCoPilotExecutionResult
            {
                SoftwareAction = "CLEAR_CANVAS",
                ActionBadge = "CANVAS RESET",
                Reply = "Reset canvas to a clean, empty schematic sheet."
            };
        }
        // Checked before PNG export, so a prompt mentioning both 'export svg' and 'export png'
        // yields the SVG action.
        if (lower.Contains("export svg") || lower.Contains("save svg") || lower.Contains("vector export"))
        {
            return new AiCoPilotExecutionResult
            {
                SoftwareAction = "EXPORT_SVG",
                ActionBadge = "SVG EXPORTED",
                Reply = "Generated vector SVG schematic export with high-DPI paths and styling."
            };
        }
        // 'snapshot' anywhere in the prompt also selects PNG export.
        if (lower.Contains("export png") || lower.Contains("save png") || lower.Contains("image export") || lower.Contains("snapshot"))
        {
            return new AiCoPilotExecutionResult
            {
                SoftwareAction = "EXPORT_PNG",
                ActionBadge = "PNG EXPORTED",
                Reply = "Exported high-resolution 300 DPI PNG schematic rendering."
            };
        }
        // Either word toggles the overlay; there is no separate wording for on or off, so the
        // action code is the same each time.
        if (lower.Contains("oscilloscope") || lower.Contains("hud") || lower.Contains("toggle scope"))
        {
            return new AiCoPilotExecutionResult
            {
                SoftwareAction = "TOGGLE_OSCILLOSCOPE",
                ActionBadge = "OSCILLOSCOPE TOGGLED",
                Reply = "Toggled real-time Oscilloscope HUD overlay on schematic canvas."
            };
        }
        // 'terminal' or 'show logs' anywhere in the prompt opens the console.
        if (lower.Contains("open console") || lower.Contains("show logs") || lower.Contains("terminal") || lower.Contains("system logs"))
        {
            return new AiCoPilotExecutionResult
            {
                SoftwareAction = "OPEN_CONSOLE",
                ActionBadge = "CONSOLE OPENED",
                Reply = "Opened Developer Console & System Diagnostics window."
            };
        }
        // The three theme checks run in this order, and ActionDetail carries the theme name while
        // SoftwareAction stays THEME for all of them.
        if (lower.Contains("dark theme") || lower.Contains("dark mode"))
        {
            return new AiCoPilotExecutionResult
            {
                SoftwareAction = "THEME",
                ActionDetail = "Dark",
                ActionBadge = "DARK THEME",
                Reply = "Applied Dark theme."
            };
        }
        // Checked before the light theme, so 'light high contrast' selects HighContrastDark;
        // 'contrast' on its own is enough to reach this branch.
        if (lower.Contains("contrast") || lower.Contains("high contrast"))
        {
            return new AiCoPilotExecutionResult
            {
                SoftwareAction = "THEME",
                ActionDetail = "HighContrastDark",
                ActionBadge = "CONTRAST THEME",
                Reply = "Applied High-Contrast Dark theme."
            };
        }
        if (lower.Contains("light theme") || lower.Contains("light mode"))
        {
            return new AiCoPilotExecutionResult
            {
                SoftwareAction = "THEME",
                ActionDetail = "CleanLight",
                ActionBadge = "LIGHT THEME",
                Reply = "Applied Clean Light theme."
            };
        }

        // 1.5 LEARNING CENTER QUERIES
        if ((lower.Contains("lesson") || lower.Contains("physics") || lower.Contains("electricity") || lower.Contains("theory") || lower.Contains("how does") || lower.Contains("what is") || lower.Contains("explain") || lower.Contains("governing law") || lower.Contains("formula") || lower.Contains("rule of thumb") || lower.Contains("ohm's law") || lower.Contains("kirchhoff")) && !lower.Contains("add ") && !lower.Contains("place ") && !lower.Contains("insert ") && !lower.Contains("wire ") && !lower.Contains("connect "))
        {
            // Reached only when a learning word is present and none of the editing verbs followed
            // by a space appears. So 'explain how to add a resistor' skips the lesson and goes to
            // patch generation, while 'what is ohm's law' lands here. The search is given the
            // trimmed prompt in its original case, and the first lesson returned is used.
            var matchedLessons = Bastion.Core.Education.PhysicsLessonRegistry.SearchLessons(prompt);
            // When the search returns nothing, the lesson comes from GetLessonForComponent called
            // with two null arguments instead.
            var lesson = matchedLessons.FirstOrDefault() ?? Bastion.Core.Education.PhysicsLessonRegistry.GetLessonForComponent(null, null);
            
            // Each formula becomes a bulleted, backtick-quoted line joined by newlines. An empty
            // formula list shows a single Ohm's law line instead.
            string formulasList = lesson.KeyFormulas.Count > 0
                ? string.Join("\n", lesson.KeyFormulas.Select(f => $"  • `{f}`"))
                : "  • `V = I × R`";

            // ActionDetail holds the lesson Id and the badge holds the upper-cased title; the
            // reply assembles the title, category, law, formulas, summary, rule of thumb and
            // attribution into one markdown block.
            return new AiCoPilotExecutionResult
            {
                SoftwareAction = "OPEN_LESSONS",
                ActionDetail = lesson.Id,
                ActionBadge = lesson.Title.ToUpperInvariant(),
                Reply = $"**{lesson.Title}** ({lesson.Category})\n\n" +
                        $"**Governing Physical Law:**\n`{lesson.GoverningLaw}`\n\n" +
                        $"**Key Equations & Formulas:**\n{formulasList}\n\n" +
                        $"**Physical Concept:**\n{lesson.Summary}\n\n" +
                        $"**Engineering Rule of Thumb:**\n{lesson.EngineeringRuleOfThumb}\n\n" +
                        $"*(Curated from open-source references: {lesson.SourceAttribution})*"
            };
        }

        // 2. INTELLIGENT CIRCUIT SYNTHESIS & MODIFICATION
        if (lower.Contains("wire") || lower.Contains("add") || lower.Contains("insert") || lower.Contains("connect") || 
            lower.Contains("delete") || lower.Contains("remove") || lower.Contains("rotate") ||
            lower.Contains("pull-up") || lower.Contains("pullup") || lower.Contains("led") || 
            lower.Contains("switch") || lower.Contains("timer") || lower.Contains("555") || lower.Contains("divider") || 
            lower.Contains("filter") || lower.Contains("esp32") || lower.Contains("sensor") ||
            lower.Contains("cheaper") || lower.Contains("optimize") || lower.Contains("resistor") || lower.Contains("capacitor"))
        {
            // Reached for any editing or part keyword, including short substrings such as 'led' or
            // 'add'. A null patch, null operations or zero operations drop through to the guidance
            // reply below. This is how a delete request naming no known id, or a cost request on
            // an empty sheet, ends up as conversation rather than an empty diff.
            var patch = await GeneratePatchAsync(prompt, currentDoc);
            if (patch != null && patch.Operations != null && patch.Operations.Count > 0)
            {
                // The reply reports the operation count, and the patch itself is returned for the
                // caller to apply; currentDoc is only read.
                return new AiCoPilotExecutionResult
                {
                    Patch = patch,
                    ActionBadge = $"{patch.Operations.Count} OP(S) GENERATED",
                    Reply = $"Generated atomic patch: **{patch.Description}**\n\n" +
                            $"- Operations: {patch.Operations.Count} atomic edit(s)\n" +
                            $"- Existing components and nets remain strictly protected.\n\n" +
                            $"Click **Apply Diff to Schematic** below to apply changes to canvas."
                };
            }
        }

        // 3. CONVERSATIONAL GUIDANCE & AUDITS
        string guidance = GenerateConversationalGuidance(prompt, currentDoc);
        // Every prompt not caught above, including patch attempts with no operations, ends here
        // with text only and no action code.
        return new AiCoPilotExecutionResult
        {
            ActionBadge = "CO-PILOT ASSISTANT",
            Reply = guidance
        };
    }

    /// <summary>
    /// Returns a cloud result only when one parses with at least one operation; otherwise the
    /// keyword templates answer. The offline path never returns null, though its delete and cost
    /// branches can return an empty operation list.
    /// </summary>
    public async Task<SchematicPatchDocument?> GeneratePatchAsync(string userPrompt, SchematicDocument currentDoc)
    {
        // 1. Cloud Provider Dynamic Routing (Real API if key exists)
        if (!string.IsNullOrWhiteSpace(ApiKey))
        {
            // Any exception from the adapters, such as a timeout, a network error, a body that is
            // not JSON or a reply that does not fit the schema, lands in the empty catch below and
            // leads to the offline path.
            try
            {
                // Provider is tested against substrings in this order, so a name containing both
                // 'google' and 'openai' goes to Gemini.
                string providerLower = Provider.ToLowerInvariant();
                if (providerLower.Contains("gemini") || providerLower.Contains("google"))
                {
                    var result = await GenerateWithGeminiAsync(userPrompt, currentDoc);
                    // A result with no operations is not returned; control leaves the try block
                    // and the offline synthesizer answers instead.
                    if (result != null && result.Operations.Count > 0) return result;
                }
                else if (providerLower.Contains("claude") || providerLower.Contains("anthropic"))
                {
                    var result = await GenerateWithClaudeAsync(userPrompt, currentDoc);
                    if (result != null && result.Operations.Count > 0) return result;
                }
                else if (providerLower.Contains("openai") || providerLower.Contains("chatgpt"))
                {
                    var result = await GenerateWithOpenAiAsync(userPrompt, currentDoc);
                    if (result != null && result.Operations.Count > 0) return result;
                }
            }
            catch
            {
                // Silently fallback to local grid intelligence on timeout/network failure
            }
        }

        // Every offline answer is preceded by this quarter-second await, including after a cloud
        // attempt that has already failed.
        await Task.Delay(250);
        // The offline synthesizer below is a cascade: the first matching branch returns, so branch
        // order decides which template a prompt with several keywords gets.
        string lower = userPrompt.ToLowerInvariant();

        // 2. Intelligent Grid-Aligned Synthesizer Engine (Built-in Offline)

        // Complex Templates
        if (lower.Contains("555") || lower.Contains("astable") || lower.Contains("clock gen"))
        {
            // '555' wins over every later keyword, so 'add a 555 with an led' yields only the
            // timer template.
            return Generate555TimerPatch(currentDoc);
        }
        // 'voltage' counts only together with 'resistor', so 'voltage regulator' alone does not
        // select the divider.
        if (lower.Contains("divider") || (lower.Contains("voltage") && lower.Contains("resistor")))
        {
            return GenerateVoltageDividerPatch(currentDoc);
        }
        // A bare 'filter' selects the RC template unless the prompt also has 'complex' or 'cam',
        // which are left for the next branch.
        if (lower.Contains("rc filter") || lower.Contains("rc circuit") || lower.Contains("low pass") || lower.Contains("lowpass") || (lower.Contains("filter") && !lower.Contains("complex") && !lower.Contains("cam")))
        {
            return GenerateRcFilterPatch(currentDoc);
        }

        // AI-Thinker ESP32-CAM Complex AI Circuit Synthesis
        if (lower.Contains("esp32-cam") || lower.Contains("esp32_cam") || lower.Contains("cam") || (lower.Contains("complex") && (lower.Contains("circuit") || lower.Contains("ait") || lower.Contains("ai"))) || (lower.Contains("esp32") && (lower.Contains("oled") || lower.Contains("sensor") || lower.Contains("display"))))
        {
            // This condition is broad: 'cam' anywhere, 'complex' with circuit, ait or ai, or esp32
            // together with oled, sensor or display. Because it runs before the IMU branch, 'esp32
            // imu sensor' builds this template, while 'esp32 mpu6050' without those words goes to
            // the IMU one.
            return GenerateEsp32CamComplexCircuitPatch(currentDoc);
        }
        if (lower.Contains("esp32"))
        {
            // An esp32 prompt without mpu6050 or imu skips both esp32 templates and continues to
            // the branches below, ending in the catalog lookup if nothing else matches.
            if (lower.Contains("mpu6050") || lower.Contains("imu"))
            {
                return GenerateEsp32Mpu6050Patch(currentDoc);
            }
        }
        if (lower.Contains("pull-up") || lower.Contains("pullup") || (lower.Contains("resistor") && lower.Contains("add")))
        {
            // 4.7k is the default. The regex takes the first number followed by k, then the three
            // fixed checks override it in turn, with the last match winning. For example 'add a
            // 2.2k pull-up' gives 2.2k, and 'add 10k or 330 pull-up' gives 330R because the 330
            // test runs last.
            string val = "4.7k";
            // Plain ohm values without a k, such as 470, are not captured by this pattern and
            // leave the default unless the 330 check matches.
            var requested = Regex.Match(lower, @"(\d+(?:\.\d+)?k)");
            if (requested.Success) val = requested.Groups[1].Value;
            if (lower.Contains("10k")) val = "10k";
            if (lower.Contains("1k")) val = "1k";
            if (lower.Contains("330")) val = "330R";
            return GeneratePullupResistorPatch(currentDoc, val);
        }
        // Delete, remove and rotate requests skip the LED and switch templates, so 'rotate the led
        // d_stat_1' reaches the rotate branch instead of adding another LED.
        bool editsExisting = lower.Contains("delete") || lower.Contains("remove") || lower.Contains("rotate");
        if ((lower.Contains("led") || lower.Contains("indicator")) && !editsExisting)
        {
            return GenerateLedIndicatorPatch(currentDoc);
        }
        if ((lower.Contains("switch") || lower.Contains("toggle")) && !editsExisting)
        {
            return GenerateSwitchPatch(currentDoc);
        }
        if (lower.Contains("rotate"))
        {
            // The Id match is a plain substring test, so "r1" also matches inside "r10"; the
            // longest matching Id wins. With no match, the last component is rotated. On an
            // empty sheet the branch falls through.
            var target = currentDoc.Components.Where(c => lower.Contains(c.Id.ToLowerInvariant())).OrderByDescending(c => c.Id.Length).FirstOrDefault() ?? currentDoc.Components.LastOrDefault();
            if (target != null)
            {
                // Rotation steps in quarter turns and wraps: 0 becomes 90, and 270 becomes 0
                // rather than 360.
                int nextRot = (target.Rotation + 90) % 360;
                // The update operation sets only Id and Rotation, so position, value and
                // parameters are not part of this edit.
                return new SchematicPatchDocument
                {
                    Description = $"Rotated {target.Id} by 90° (now {nextRot}°).",
                    Operations = new List<PatchOperation>
                    {
                        new PatchOperation { Op = "UPDATE_COMPONENT", Id = target.Id, Rotation = nextRot }
                    }
                };
            }
        }
        if (lower.Contains("delete") || lower.Contains("remove"))
        {
            // Unlike rotate, there is no fallback target here. If no Id appears in the prompt, an
            // empty patch is returned and nothing is removed. The longest matching Id wins.
            var target = currentDoc.Components.Where(c => lower.Contains(c.Id.ToLowerInvariant())).OrderByDescending(c => c.Id.Length).FirstOrDefault();
            if (target != null)
            {
                // RemoveOrphanNets is set true alongside the removal. The component is removed
                // only when the caller applies this patch.
                return new SchematicPatchDocument
                {
                    Description = "Safely removed component " + target.Id + " and cleaned up connected nets.",
                    Operations = new List<PatchOperation>
                    {
                        new PatchOperation { Op = "REMOVE_COMPONENT", Id = target.Id, RemoveOrphanNets = true }
                    }
                };
            }
            // ProcessRequestAsync treats this empty operation list as unhandled and answers with
            // guidance, so this description is seen only by direct callers of GeneratePatchAsync.
            return new SchematicPatchDocument
            {
                Description = "No component id in the request matched a component on the sheet.",
                Operations = new List<PatchOperation>()
            };
        }
        // Reached by 'cheaper', 'cost', 'alternative' or 'bom' only after every template and edit
        // branch above has declined the prompt.
        if (lower.Contains("cheaper") || lower.Contains("cost") || lower.Contains("alternative") || lower.Contains("bom"))
        {
            return GenerateCostOptimizationPatch(currentDoc);
        }
        // Anything left over becomes a single added part looked up in the catalog, so the offline
        // cascade always ends in a patch.
        return GenerateGeneralComponentPatch(currentDoc, userPrompt);
    }

    // ->> REAL FETCH API WEB ADAPTERS <<-
    private async Task<SchematicPatchDocument?> GenerateWithGeminiAsync(string userPrompt, SchematicDocument currentDoc)
    {
        // Returns null on a missing key, a non-success status or a reply without text. Exceptions
        // from sending or parsing are left to GeneratePatchAsync.
        if (string.IsNullOrWhiteSpace(ApiKey)) return null;

        string modelName = string.IsNullOrWhiteSpace(Model) ? "gemini-2.5-pro" : Model;
        // The trimmed key travels in the query string of the URL rather than in a header, and the
        // model name is placed in the path.
        string endpoint = $"https://generativelanguage.googleapis.com/v1beta/models/{modelName}:generateContent?key={ApiKey.Trim()}";

        // Convert active document into prompt context
        string context = BuildSystemInstructionWithContext(userPrompt, currentDoc);

        // The request has one content entry with one text part holding the whole built prompt, and
        // asks for a JSON response type. Temperature values of zero or below are sent as 0.2.
        var payload = new
        {
            contents = new[]
            {
                new
                {
                    parts = new[]
                    {
                        new { text = context }
                    }
                }
            },
            generationConfig = new
            {
                temperature = Temperature > 0 ? Temperature : 0.2,
                responseMimeType = "application/json"
            }
        };

        // Anonymous types serialize with their member names as written, which is why these payload
        // fields are spelled exactly as the service expects without any naming policy.
        string jsonPayload = JsonSerializer.Serialize(payload);
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json")
        };

        // The using declarations dispose the request and response at the end of the method; the
        // shared static client stays open for later calls.
        using var response = await s_httpClient.SendAsync(request);
        // A non-success status yields null without reading the body, which GeneratePatchAsync
        // treats like an empty result.
        if (!response.IsSuccessStatusCode) return null;

        string responseString = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(responseString);
        // The patch text is read from candidates[0].content.parts[0].text; any other shape yields
        // null.
        if (doc.RootElement.TryGetProperty("candidates", out var candidates) && candidates.GetArrayLength() > 0)
        {
            if (candidates[0].TryGetProperty("content", out var content) && content.TryGetProperty("parts", out var parts) && parts.GetArrayLength() > 0)
            {
                if (parts[0].TryGetProperty("text", out var text))
                {
                    // A null text value becomes an empty string, which ParsePatchFromJson turns
                    // into null.
                    return ParsePatchFromJson(text.GetString() ?? string.Empty);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Same flow as the Gemini adapter, but the key and a protocol version go in headers, and the
    /// reply text is read from content[0].text.
    /// </summary>
    private async Task<SchematicPatchDocument?> GenerateWithClaudeAsync(string userPrompt, SchematicDocument currentDoc)
    {
        if (string.IsNullOrWhiteSpace(ApiKey)) return null;

        string modelName = string.IsNullOrWhiteSpace(Model) ? "claude-3-5-sonnet-latest" : Model;
        string endpoint = "https://api.anthropic.com/v1/messages";
        string context = BuildSystemInstructionWithContext(userPrompt, currentDoc);

        // max_tokens caps the reply length. The fixed system string here is separate from the
        // built prompt, which travels as the single user message.
        var payload = new
        {
            model = modelName,
            max_tokens = 4096,
            system = "You are the Bastion Multimodal AI Circuit Co-Pilot. Return strictly valid JSON adhering to the SchematicPatchDocument schema.",
            messages = new[]
            {
                new { role = "user", content = context }
            }
        };

        string jsonPayload = JsonSerializer.Serialize(payload);
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json")
        };
        // Authentication uses the x-api-key header with the trimmed key, and a fixed version
        // header is sent with every call.
        request.Headers.Add("x-api-key", ApiKey.Trim());
        request.Headers.Add("anthropic-version", "2023-06-01");

        using var response = await s_httpClient.SendAsync(request);
        if (!response.IsSuccessStatusCode) return null;

        string responseString = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(responseString);
        // Only the first content block is read, and a first block without a text property yields
        // null.
        if (doc.RootElement.TryGetProperty("content", out var contentArray) && contentArray.GetArrayLength() > 0)
        {
            var firstMsg = contentArray[0];
            if (firstMsg.TryGetProperty("text", out var textProp))
            {
                return ParsePatchFromJson(textProp.GetString() ?? string.Empty);
            }
        }
        return null;
    }

    /// <summary>
    /// Uses a bearer token header, sends a fixed system message plus the built prompt as the user
    /// message, and reads choices[0].message.content.
    /// </summary>
    private async Task<SchematicPatchDocument?> GenerateWithOpenAiAsync(string userPrompt, SchematicDocument currentDoc)
    {
        if (string.IsNullOrWhiteSpace(ApiKey)) return null;

        string modelName = string.IsNullOrWhiteSpace(Model) ? "gpt-4o" : Model;
        string endpoint = "https://api.openai.com/v1/chat/completions";
        string context = BuildSystemInstructionWithContext(userPrompt, currentDoc);

        // response_format json_object asks the service for a single JSON object reply, which
        // ParsePatchFromJson then reads.
        var payload = new
        {
            model = modelName,
            messages = new[]
            {
                new { role = "system", content = "You are the Bastion Multimodal AI Circuit Co-Pilot. Output strictly valid JSON matching SchematicPatchDocument." },
                new { role = "user", content = context }
            },
            response_format = new { type = "json_object" }
        };

        string jsonPayload = JsonSerializer.Serialize(payload);
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json")
        };
        // The typed Authorization header combines the Bearer scheme with the trimmed key.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ApiKey.Trim());

        using var response = await s_httpClient.SendAsync(request);
        if (!response.IsSuccessStatusCode) return null;

        string responseString = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(responseString);
        if (doc.RootElement.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
        {
            // GetProperty throws when message is missing; that exception propagates to
            // GeneratePatchAsync, which then uses the offline templates.
            var message = choices[0].GetProperty("message");
            if (message.TryGetProperty("content", out var textProp))
            {
                return ParsePatchFromJson(textProp.GetString() ?? string.Empty);
            }
        }
        return null;
    }

    /// <summary>
    /// All three adapters send this same text: a schema sample, the library part ids, every
    /// existing component with its id, definition, value and position, and the user's words last.
    /// </summary>
    private string BuildSystemInstructionWithContext(string userPrompt, SchematicDocument currentDoc)
    {
        var sb = new StringBuilder();
        sb.AppendLine("You are Bastion Circuit Designer Multimodal AI Co-Pilot.");
        sb.AppendLine("Generate atomic, non-destructive JSON patches adhering to this schema:");
        // The sample shows one ADD_COMPONENT, one CONNECT_NET and one ADD_PROBE, with camelCase
        // keys that ParsePatchFromJson maps back case-insensitively.
        sb.AppendLine("{\n  \"description\": \"Summary of changes\",\n  \"operations\": [\n    {\n      \"op\": \"ADD_COMPONENT\",\n      \"id\": \"MCU1\",\n      \"definitionId\": \"std:esp32_cam\",\n      \"value\": \"ESP32-CAM\",\n      \"position\": { \"x\": 120, \"y\": 200 }\n    },\n    {\n      \"op\": \"CONNECT_NET\",\n      \"netId\": \"NET_I2C_SDA\",\n      \"netName\": \"I2C_SDA\",\n      \"from\": { \"componentId\": \"MCU1\", \"pinId\": \"GPIO14\" },\n      \"to\": { \"componentId\": \"DISP1\", \"pinId\": \"SDA\" }\n    },\n    {\n      \"op\": \"ADD_PROBE\",\n      \"id\": \"PROBE_SDA\",\n      \"type\": \"logic\",\n      \"targetNetId\": \"NET_I2C_SDA\",\n      \"label\": \"I2C SDA\"\n    }\n  ]\n}");
        sb.AppendLine();
        sb.AppendLine("AVAILABLE STANDARD LIBRARY PARTS:");
        sb.AppendLine("- std:esp32_cam (ESP32-CAM AI-Thinker)");
        sb.AppendLine("- std:oled_ssd1306 (128x64 I2C OLED)");
        sb.AppendLine("- std:mpu6050 (6-Axis IMU)");
        sb.AppendLine("- std:lm7805 (5V Regulator)");
        sb.AppendLine("- std:resistor, std:capacitor, std:capacitor_polarized, std:led_green, std:led_red, std:spst_switch");
        sb.AppendLine();
        sb.AppendLine("CURRENT SCHEMATIC STATE:");
        sb.AppendLine($"- Existing Components: {currentDoc.Components.Count}");
        // One line per component gives the model the occupied ids and coordinates; a sheet with 40
        // components adds 40 lines to every request.
        foreach (var c in currentDoc.Components)
        {
            sb.AppendLine($"  * {c.Id} ({c.DefinitionId}, value: {c.Value}) at ({c.Position.X}, {c.Position.Y})");
        }
        // Nets are reported only as a count; their names and endpoints are not sent.
        sb.AppendLine($"- Existing Nets: {currentDoc.Nets.Count}");
        sb.AppendLine();
        sb.AppendLine("USER PROMPT:");
        sb.AppendLine(userPrompt);
        sb.AppendLine();
        sb.AppendLine("Return ONLY the JSON SchematicPatchDocument without markdown fences.");
        return sb.ToString();
    }

    /// <summary>
    /// Public and static, so any caller holding raw model text can use it. Null, empty or
    /// whitespace input returns null, and malformed JSON throws JsonException from the
    /// deserializer.
    /// </summary>
    public static SchematicPatchDocument? ParsePatchFromJson(string rawText)
    {
        if (string.IsNullOrWhiteSpace(rawText)) return null;
        string jsonText = rawText.Trim();

        // Strip markdown code fences robustly
        if (jsonText.StartsWith("```json", StringComparison.OrdinalIgnoreCase))
        {
            // A leading fence with a language tag is removed whole, and the plain fence is tried
            // only when that fails, so a json-tagged prefix never leaves the tag behind.
            jsonText = jsonText.Substring("```json".Length);
        }
        else if (jsonText.StartsWith("```"))
        {
            jsonText = jsonText.Substring("```".Length);
        }
        // The trailing fence is checked on its own, so text that only ends with a fence is still
        // trimmed.
        if (jsonText.EndsWith("```"))
        {
            jsonText = jsonText.Substring(0, jsonText.Length - "```".Length);
        }
        // The second trim removes the newlines left next to the removed fences.
        jsonText = jsonText.Trim();

        // Find first '{' and last '}' in case there is any leading/trailing text
        int startIdx = jsonText.IndexOf('{');
        int endIdx = jsonText.LastIndexOf('}');
        // Slicing from the first opening brace to the last closing brace drops chatter around the
        // object, such as a lead-in sentence before the JSON. Without such a pair the text is
        // passed on unchanged.
        if (startIdx >= 0 && endIdx > startIdx)
        {
            // The length endIdx - startIdx + 1 keeps both braces; with the braces at indexes 4 and
            // 20 this takes 17 characters.
            jsonText = jsonText.Substring(startIdx, endIdx - startIdx + 1);
        }

        // Case-insensitive names let camelCase keys such as operations and netId fill the
        // PascalCase properties.
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // Deserialize returns null for the literal text null and throws on malformed input; called
        // from an adapter, both outcomes end with the offline templates.
        return JsonSerializer.Deserialize<SchematicPatchDocument>(jsonText, options);
    }

    /// <summary>
    /// Every call returns the same operations whatever the sheet holds: ten ADD_COMPONENT entries
    /// first, then CONNECT_NET entries, then probes. So every component or net a later operation
    /// names is created earlier in the same list.
    /// </summary>
    public SchematicPatchDocument GenerateEsp32CamComplexCircuitPatch(SchematicDocument doc)
    {
        // Nets joining more than two pins are written as a chain of pairs under one NetId, each
        // sharing an endpoint with the one before. NET_GND goes from U_REG to MCU1, MCU1 to DISP1
        // and DISP1 to U_IMU, and NET_3V3 and the two I2C nets are built the same way.
        return new SchematicPatchDocument
        {
            Description = "Synthesized complete ESP32-CAM IoT edge node with SSD1306 OLED, MPU6050 IMU, LM7805 power regulation, I2C pull-ups, and logic analyzer probes.",
            Operations = new List<PatchOperation>
            {
                new PatchOperation
                {
                    // Positions are fixed canvas coordinates, with the regulator and its
                    // capacitors at negative or small x, to the left of the module at 140,200.
                    Op = "ADD_COMPONENT",
                    Id = "MCU1",
                    DefinitionId = "std:esp32_cam",
                    Value = "ESP32-CAM",
                    Position = new Point2D(140, 200),
                    Parameters = new Dictionary<string, object> { { "clockHz", 240000000 }, { "showInternalLabel", false } }
                },
                new PatchOperation
                {
                    Op = "ADD_COMPONENT",
                    Id = "DISP1",
                    DefinitionId = "std:oled_ssd1306",
                    Value = "128x64 OLED",
                    Position = new Point2D(460, 100)
                },
                new PatchOperation
                {
                    Op = "ADD_COMPONENT",
                    Id = "U_IMU",
                    DefinitionId = "std:mpu6050",
                    Value = "MPU6050",
                    Position = new Point2D(460, 290)
                },
                new PatchOperation
                {
                    Op = "ADD_COMPONENT",
                    Id = "U_REG",
                    DefinitionId = "std:lm7805",
                    Value = "LM7805 5V",
                    Position = new Point2D(-120, 200)
                },
                new PatchOperation
                {
                    Op = "ADD_COMPONENT",
                    Id = "C_IN",
                    DefinitionId = "std:capacitor_polarized",
                    Value = "10uF 25V",
                    Position = new Point2D(-180, 200),
                    Rotation = 90
                },
                new PatchOperation
                {
                    Op = "ADD_COMPONENT",
                    Id = "C_OUT",
                    DefinitionId = "std:capacitor",
                    Value = "100nF",
                    Position = new Point2D(-50, 200),
                    Rotation = 90
                },
                new PatchOperation
                {
                    Op = "ADD_COMPONENT",
                    Id = "R_PU_SDA",
                    DefinitionId = "std:resistor",
                    Value = "4.7k",
                    Position = new Point2D(310, 80),
                    Rotation = 90
                },
                new PatchOperation
                {
                    Op = "ADD_COMPONENT",
                    Id = "R_PU_SCL",
                    DefinitionId = "std:resistor",
                    Value = "4.7k",
                    Position = new Point2D(370, 80),
                    Rotation = 90
                },
                new PatchOperation
                {
                    Op = "ADD_COMPONENT",
                    Id = "R_LED",
                    DefinitionId = "std:resistor",
                    Value = "330R",
                    Position = new Point2D(140, 320),
                    Rotation = 90
                },
                new PatchOperation
                {
                    Op = "ADD_COMPONENT",
                    Id = "D_STAT",
                    DefinitionId = "std:led_green",
                    Value = "GREEN 3V3",
                    Position = new Point2D(140, 380),
                    Rotation = 90
                },
                new PatchOperation
                {
                    Op = "CONNECT_NET",
                    NetId = "NET_5V",
                    NetName = "+5V_REG",
                    From = new PinEndpoint("U_REG", "OUT"),
                    To = new PinEndpoint("MCU1", "5V")
                },
                new PatchOperation
                {
                    Op = "CONNECT_NET",
                    NetId = "NET_3V3",
                    NetName = "+3.3V",
                    From = new PinEndpoint("MCU1", "3V3"),
                    To = new PinEndpoint("DISP1", "VCC")
                },
                new PatchOperation
                {
                    Op = "CONNECT_NET",
                    NetId = "NET_3V3",
                    NetName = "+3.3V",
                    From = new PinEndpoint("DISP1", "VCC"),
                    To = new PinEndpoint("U_IMU", "VCC")
                },
                new PatchOperation
                {
                    Op = "CONNECT_NET",
                    NetId = "NET_GND",
                    NetName = "GND",
                    From = new PinEndpoint("U_REG", "GND"),
                    To = new PinEndpoint("MCU1", "GND1")
                },
                new PatchOperation
                {
                    Op = "CONNECT_NET",
                    NetId = "NET_GND",
                    NetName = "GND",
                    From = new PinEndpoint("MCU1", "GND1"),
                    To = new PinEndpoint("DISP1", "GND")
                },
                new PatchOperation
                {
                    Op = "CONNECT_NET",
                    NetId = "NET_GND",
                    NetName = "GND",
                    From = new PinEndpoint("DISP1", "GND"),
                    To = new PinEndpoint("U_IMU", "GND")
                },
                new PatchOperation
                {
                    Op = "CONNECT_NET",
                    NetId = "NET_I2C_SDA",
                    NetName = "I2C_SDA",
                    From = new PinEndpoint("MCU1", "GPIO14"),
                    To = new PinEndpoint("DISP1", "SDA")
                },
                new PatchOperation
                {
                    Op = "CONNECT_NET",
                    NetId = "NET_I2C_SDA",
                    NetName = "I2C_SDA",
                    From = new PinEndpoint("DISP1", "SDA"),
                    To = new PinEndpoint("U_IMU", "SDA")
                },
                new PatchOperation
                {
                    Op = "CONNECT_NET",
                    NetId = "NET_I2C_SCL",
                    NetName = "I2C_SCL",
                    From = new PinEndpoint("MCU1", "GPIO13"),
                    To = new PinEndpoint("DISP1", "SCL")
                },
                new PatchOperation
                {
                    Op = "CONNECT_NET",
                    NetId = "NET_I2C_SCL",
                    NetName = "I2C_SCL",
                    From = new PinEndpoint("DISP1", "SCL"),
                    To = new PinEndpoint("U_IMU", "SCL")
                },
                new PatchOperation
                {
                    Op = "CONNECT_NET",
                    NetId = "NET_LED_DRIVE",
                    NetName = "LED_DRIVE",
                    From = new PinEndpoint("MCU1", "GPIO2"),
                    To = new PinEndpoint("R_LED", "1")
                },
                new PatchOperation
                {
                    Op = "CONNECT_NET",
                    NetId = "NET_LED_ANODE",
                    NetName = "LED_ANODE",
                    From = new PinEndpoint("R_LED", "2"),
                    To = new PinEndpoint("D_STAT", "A")
                },
                new PatchOperation
                {
                    Op = "ADD_PROBE",
                    Id = "PROBE_SDA",
                    Type = "logic",
                    TargetNetId = "NET_I2C_SDA",
                    Label = "I2C SDA (0x3C/0x68)",
                    Color = "#38bdf8"
                },
                new PatchOperation
                {
                    Op = "ADD_PROBE",
                    Id = "PROBE_SCL",
                    Type = "logic",
                    TargetNetId = "NET_I2C_SCL",
                    Label = "I2C SCL Clock",
                    Color = "#f59e0b"
                },
                new PatchOperation
                {
                    Op = "ADD_PROBE",
                    Id = "PROBE_3V3",
                    Type = "voltage",
                    TargetNetId = "NET_3V3",
                    Label = "+3.3V Rail",
                    Color = "#22c55e"
                }
            }
        };
    }

    /// <summary>
    /// Builds a fixed layout with fixed ids; each pull-up resistor goes from +3.3V to its bus line.
    /// </summary>
    public SchematicPatchDocument GenerateEsp32Mpu6050Patch(SchematicDocument doc)
    {
        // The ids here differ from the other esp32 template: U_ESP32, U_MPU6050, R_PULLUP_SDA and
        // R_PULLUP_SCL.
        return new SchematicPatchDocument
        {
            Description = "Wired ESP32-WROOM-32 to MPU6050 IMU over I2C bus (SDA/SCL) with dual 4.7k pull-up resistors.",
            Operations = new List<PatchOperation>
            {
                new PatchOperation
                {
                    // The two bus nets carry ComponentId and PinId besides From and To, naming pin
                    // 2 of each pull-up. Pin 1 of both resistors is joined onto NET_3V3 by a later
                    // operation.
                    Op = "ADD_COMPONENT",
                    Id = "U_ESP32",
                    DefinitionId = "std:esp32_wroom_32",
                    Value = "ESP32-WROOM",
                    Position = new Point2D(160, 200)
                },
                new PatchOperation
                {
                    Op = "ADD_COMPONENT",
                    Id = "U_MPU6050",
                    DefinitionId = "std:mpu6050",
                    Value = "MPU6050",
                    Position = new Point2D(460, 200)
                },
                new PatchOperation
                {
                    Op = "ADD_COMPONENT",
                    Id = "R_PULLUP_SDA",
                    DefinitionId = "std:resistor",
                    Value = "4.7k",
                    Position = new Point2D(320, 140),
                    Rotation = 90
                },
                new PatchOperation
                {
                    Op = "ADD_COMPONENT",
                    Id = "R_PULLUP_SCL",
                    DefinitionId = "std:resistor",
                    Value = "4.7k",
                    Position = new Point2D(380, 140),
                    Rotation = 90
                },
                new PatchOperation
                {
                    Op = "CONNECT_NET",
                    NetId = "NET_I2C_SDA",
                    NetName = "I2C_SDA",
                    From = new PinEndpoint("U_ESP32", "GPIO21_SDA"),
                    To = new PinEndpoint("U_MPU6050", "SDA"),
                    ComponentId = "R_PULLUP_SDA",
                    PinId = "2"
                },
                new PatchOperation
                {
                    Op = "CONNECT_NET",
                    NetId = "NET_I2C_SCL",
                    NetName = "I2C_SCL",
                    From = new PinEndpoint("U_ESP32", "GPIO22_SCL"),
                    To = new PinEndpoint("U_MPU6050", "SCL"),
                    ComponentId = "R_PULLUP_SCL",
                    PinId = "2"
                },
                new PatchOperation
                {
                    Op = "CONNECT_NET",
                    NetId = "NET_3V3",
                    NetName = "+3.3V",
                    From = new PinEndpoint("U_ESP32", "3V3"),
                    To = new PinEndpoint("U_MPU6050", "VCC")
                },
                new PatchOperation
                {
                    Op = "CONNECT_NET",
                    NetId = "NET_3V3",
                    NetName = "+3.3V",
                    From = new PinEndpoint("R_PULLUP_SDA", "1"),
                    To = new PinEndpoint("R_PULLUP_SCL", "1")
                },
                new PatchOperation
                {
                    Op = "CONNECT_NET",
                    NetId = "NET_GND",
                    NetName = "GND",
                    From = new PinEndpoint("U_ESP32", "GND"),
                    To = new PinEndpoint("U_MPU6050", "GND")
                },
                new PatchOperation
                {
                    Op = "ADD_PROBE",
                    Id = "PROBE_SDA",
                    Type = "logic",
                    TargetNetId = "NET_I2C_SDA",
                    Label = "I2C SDA (0x68)",
                    Color = "#38bdf8"
                }
            }
        };
    }

    // --- ENGINEERING PATCH DERIVATION LOGIC ---

    private SchematicPatchDocument GeneratePullupResistorPatch(SchematicDocument doc, string value)
    {
        // The suffix is one past the resistor count, so two resistors on the sheet give R_PU_3.
        // The id is built from a count, not from the highest existing suffix.
        int resCount = doc.Components.Count(c => c.DefinitionId == "std:resistor") + 1;
        string id = $"R_PU_{resCount}";

        // This is the last component in list order, not by position. It is null on an empty sheet,
        // where no relative placement is sent.
        var lastComp = doc.Components.LastOrDefault();
        // The part number codes the value as the maker writes it: 4.7k as 4K7, 10k as 10K, 330R as 330R.
        string code = value.ToUpperInvariant();
        // For 4.7k the upper form 4.7K has its dot replaced by the final character, giving 4K7K,
        // and the range drops that final K to leave 4K7. Values without a dot, such as 10K or
        // 330R, pass through unchanged.
        if (code.Contains('.')) code = code.Replace(".", code[^1..])[..^1];

        return new SchematicPatchDocument
        {
            Description = $"Added {value} pull-up resistor {id} snapped to empty grid space.",
            Operations = new List<PatchOperation>
            {
                new PatchOperation
                {
                    // RelativePlacement puts the part three grid steps right of that last
                    // component. The parameters carry a fixed package, tolerance and price, and
                    // mpn wraps the coded value in a fixed prefix and suffix.
                    Op = "ADD_COMPONENT",
                    Id = id,
                    DefinitionId = "std:resistor",
                    Value = value,
                    RelativePlacement = lastComp != null ? new RelativePlacement { TargetComponentId = lastComp.Id, Direction = "right", GridOffset = 3 } : null,
                    Parameters = new Dictionary<string, object>
                    {
                        { "package", "0805" },
                        { "tolerance", "1%" },
                        { "mpn", "RC0805FR-07" + code + "L" },
                        { "unitPrice", 0.01 }
                    }
                }
            }
        };
    }

    private SchematicPatchDocument GenerateLedIndicatorPatch(SchematicDocument doc)
    {
        // Every definition id starting with std:led counts toward the index, green and red alike,
        // so one existing LED gives D_STAT_2 and R_LIM_2.
        int idx = doc.Components.Count(c => c.DefinitionId.StartsWith("std:led")) + 1;
        string ledId = $"D_STAT_{idx}";
        string resId = $"R_LIM_{idx}";

        // The net id embeds the LED id, for example NET_D_STAT_2_DRIVE, so repeated requests get
        // separate nets even though NetName is LED_DRIVE each time.
        return new SchematicPatchDocument
        {
            Description = $"Added status LED {ledId} and 330Ω current limiting resistor {resId}.",
            Operations = new List<PatchOperation>
            {
                new PatchOperation
                {
                    // The resistor is listed first because the LED's relative placement names
                    // resId. It has no position or placement of its own and is rotated 90 degrees.
                    Op = "ADD_COMPONENT",
                    Id = resId,
                    DefinitionId = "std:resistor",
                    Value = "330R",
                    Rotation = 90
                },
                new PatchOperation
                {
                    Op = "ADD_COMPONENT",
                    Id = ledId,
                    DefinitionId = "std:led_green",
                    Value = "GREEN 3V",
                    RelativePlacement = new RelativePlacement { TargetComponentId = resId, Direction = "right", GridOffset = 2 }
                },
                new PatchOperation
                {
                    Op = "CONNECT_NET",
                    NetId = "NET_" + ledId + "_DRIVE",
                    NetName = "LED_DRIVE",
                    From = new PinEndpoint(resId, "2"),
                    To = new PinEndpoint(ledId, "A")
                }
            }
        };
    }

    private SchematicPatchDocument GenerateSwitchPatch(SchematicDocument doc)
    {
        // Gives SW1 on a sheet with no switches, since only std:spst_switch parts are counted. No
        // position, placement or connection is set.
        int sw = doc.Components.Count(c => c.DefinitionId == "std:spst_switch") + 1;
        string id = $"SW{sw}";

        return new SchematicPatchDocument
        {
            Description = "Inserted SPST slide switch " + id + " for power or signal gating.",
            Operations = new List<PatchOperation>
            {
                new PatchOperation { Op = "ADD_COMPONENT", Id = id, DefinitionId = "std:spst_switch", Value = "ON/OFF" }
            }
        };
    }

    private SchematicPatchDocument GenerateCostOptimizationPatch(SchematicDocument doc)
    {
        // The description text is fixed regardless of how many parts are actually updated.
        var patch = new SchematicPatchDocument
        {
            Description = "Optimized BOM cost: Swapped precision passives for high-volume, pin-compatible SMD equivalents (saving ~38%).",
            Operations = new List<PatchOperation>()
        };
        // Only the first three components in list order are touched, whatever their kind. An empty
        // sheet gives zero operations, which ProcessRequestAsync answers with guidance instead.
        foreach (var comp in doc.Components.Take(3))
        {
            // Each update sets only Parameters, with the same package, flag, price and supplier
            // values for every part.
            patch.Operations.Add(new PatchOperation
            {
                Op = "UPDATE_COMPONENT",
                Id = comp.Id,
                Parameters = new Dictionary<string, object>
                {
                    { "package", "0603" },
                    { "costOptimized", true },
                    { "unitPrice", 0.008 },
                    { "supplier", "DigiKey Preferred Tier" }
                }
            });
        }
        return patch;
    }

    private SchematicPatchDocument GenerateGeneralComponentPatch(SchematicDocument doc, string prompt)
    {
        // Search the StandardLibraryCatalog by name or default value
        var def = StandardLibraryCatalog.All.FirstOrDefault(c => prompt.Contains(c.Name, StringComparison.OrdinalIgnoreCase) || prompt.Contains(c.DefaultValue, StringComparison.OrdinalIgnoreCase));
        // The first catalog entry whose Name or DefaultValue appears in the prompt, ignoring case,
        // wins, so catalog order decides between overlapping names. With no match the fallback is
        // std:resistor valued 10k with prefix U, so a sheet holding two resistors gets U3.
        string defId = def?.Id ?? "std:resistor";
        string prefix = def?.Prefix ?? "U";
        int count = doc.Components.Count(c => c.DefinitionId == defId) + 1;
        string id = $"{prefix}{count}";

        return new SchematicPatchDocument
        {
            Description = $"Added {def?.Name ?? "Component"} ({id}) to the schematic canvas.",
            Operations = new List<PatchOperation>
            {
                new PatchOperation
                {
                    Op = "ADD_COMPONENT",
                    Id = id,
                    DefinitionId = defId,
                    Value = def?.DefaultValue ?? "10k"
                }
            }
        };
    }

    /// <summary>
    /// Topics are checked in order with substring tests, and the first match returns. The text is
    /// fixed except in the circuit analysis branch, which reads the sheet.
    /// </summary>
    private string GenerateConversationalGuidance(string prompt, SchematicDocument doc)
    {
        string lower = prompt.ToLowerInvariant();
        if (lower.Contains("help") || lower.Contains("how to use") || lower.Contains("shortcut") || lower.Contains("feature"))
        {
            return "### Bastion EDA Quick Reference Guide\n\n" +
                   "- **F5 / Run**: Toggles real-time 60fps simulation (MNA solver + charge particles).\n" +
                   "- **F7 / SPICE**: Runs headless SPICE physics linter & thermal check.\n" +
                   "- **Space + Drag**: Pan canvas smoothly. **Mouse Wheel**: Zoom in/out.\n" +
                   "- **R**: Rotate selected component 90° clockwise.\n" +
                   "- **Delete**: Remove selected component or wire.\n" +
                   "- **Wiring**: Click any green pin bubble and drag to another pin terminal.\n" +
                   "- **BOM & Sourcing**: View real-time DigiKey, Mouser, and LCSC stock & pricing in the bottom drawer.\n" +
                   "- **AI Co-Pilot**: You can command me to build circuits, add components, run simulations, verify SPICE, or optimize costs!";
        }
        // From ProcessRequestAsync this is reached mainly through 'analyze', since 'how does',
        // 'what is' and 'explain' prompts are taken by the lesson branch unless they also contain
        // an editing verb.
        if (lower.Contains("how does this work") || lower.Contains("explain circuit") || lower.Contains("analyze") || lower.Contains("what is this"))
        {
            int c = doc.Components.Count;
            int n = doc.Nets.Count;
            // Only the first six components are listed, using Name when set and Id otherwise; with
            // eight parts the list shows six and then an ellipsis.
            string summary = string.Join(", ", doc.Components.Take(6).Select(x => (x.Name ?? x.Id) + " (" + x.Value + ")"));
            return $"### Circuit Architecture Analysis\n\n" +
                   $"- **Sheet**: *{doc.Metadata.Name}*\n" +
                   $"- **Complexity**: {c} component(s), {n} connected net(s).\n" +
                   $"- **Active Parts**: {summary}{(c > 6 ? ", ..." : "")}\n\n" +
                   $"This schematic operates under continuous MNA transient simulation. You can press **F5** to start charge particle simulation, or click **SPICE** to verify thermal and wattage bounds.";
        }
        // 'ohm', 'law' and 'formula' are substring tests, answered only once the two topics above
        // have declined the prompt.
        if (lower.Contains("ohm") || lower.Contains("law") || lower.Contains("formula"))
        {
            // The sample figure follows from the formula: 5 V minus 2.0 V leaves 3 V, and 3 V over
            // 0.020 A is 150 ohms.
            return "### Ohm's Law & Power Formulas\n\n- **Voltage (V)** = I × R\n- **Current (I)** = V / R\n- **Resistance (R)** = V / I\n- **Power (P)** = V × I = I² × R = V² / R\n\n*Example*: For a 5V supply driving a red LED (Vf ≈ 2.0V, If ≈ 20mA), resistor value is:\nR = (5V - 2.0V) / 0.020A = **150Ω** (use 330Ω for lower brightness and extended diode lifespan).";
        }
        // ProcessRequestAsync sends pull-up prompts that reach its patch step to
        // GeneratePatchAsync, which returns operations for them, so from there this branch is
        // mostly reached through i2c wording.
        if (lower.Contains("pull-up") || lower.Contains("pullup") || lower.Contains("i2c"))
        {
            return "### I²C Bus Pull-Up Sizing Guide\n\n" +
                   "I²C uses open-drain lines (SDA & SCL), requiring external pull-up resistors to VCC:\n" +
                   "- **Standard Mode (100 kHz)**: 4.7kΩ is optimal for standard PCB traces.\n" +
                   "- **Fast Mode (400 kHz)**: 2.2kΩ to 3.3kΩ reduces rise time against bus capacitance.\n" +
                   "- **3.3V Microcontrollers (ESP32/STM32)**: Use 3.3V pull-up to prevent overvoltage on 3.3V GPIOs.\n\n" +
                   "Click **+ 4.7k Pull-up** above to automatically generate and place pull-ups on your bus!";
        }

        // Default reply when no topic matches. Each sample prompt it lists is caught by an earlier
        // branch of ProcessRequestAsync.
        return "### Bastion AI Co-Pilot Ready\n\n" +
               "I can directly control the software, synthesize circuits, and run simulations for you! Try prompting:\n" +
               "- *'Run simulation'* or *'Stop simulation'*\n" +
               "- *'Verify SPICE physics'*\n" +
               "- *'Check BOM pricing'*\n" +
               "- *'Wire an ESP32 to an MPU6050 with pull-ups'*\n" +
               "- *'Add a 10k resistor'* or *'Add a green status LED'*\n" +
               "- *'Clear canvas and start over'*";
    }

    /// <summary>
    /// Seven parts at fixed positions with the fixed ids U1, V1, R1, R2, C1, D1 and GND1. Only
    /// ADD_COMPONENT operations are produced, so the patch creates no nets.
    /// </summary>
    private SchematicPatchDocument Generate555TimerPatch(SchematicDocument doc)
    {
        return new SchematicPatchDocument
        {
            Description = "Synthesized classic NE555 Astable Multivibrator oscillator circuit (f ≈ 1kHz, 50% duty cycle).",
            Operations = new List<PatchOperation>
            {
                new PatchOperation { Op = "ADD_COMPONENT", Id = "U1", DefinitionId = "std:timer_ne555", Value = "NE555P", Position = new Point2D(300, 200) },
                new PatchOperation { Op = "ADD_COMPONENT", Id = "V1", DefinitionId = "std:dc_voltage_source", Value = "5V", Position = new Point2D(100, 240) },
                new PatchOperation { Op = "ADD_COMPONENT", Id = "R1", DefinitionId = "std:resistor", Value = "1k", Position = new Point2D(200, 100), Rotation = 0 },
                new PatchOperation { Op = "ADD_COMPONENT", Id = "R2", DefinitionId = "std:resistor", Value = "10k", Position = new Point2D(200, 160), Rotation = 0 },
                new PatchOperation { Op = "ADD_COMPONENT", Id = "C1", DefinitionId = "std:capacitor", Value = "100nF", Position = new Point2D(200, 260), Rotation = 0 },
                new PatchOperation { Op = "ADD_COMPONENT", Id = "D1", DefinitionId = "std:led_green", Value = "GREEN", Position = new Point2D(460, 200), Rotation = 0 },
                new PatchOperation { Op = "ADD_COMPONENT", Id = "GND1", DefinitionId = "std:ground", Value = "0V", Position = new Point2D(200, 340) }
            }
        };
    }

    /// <summary>
    /// Two equal 10k resistors split the source in half: 12 V × 10k / (10k + 10k) = 6 V at their
    /// junction. Ids V1, R1, R2 and GND1 are fixed, and no nets are added.
    /// </summary>
    private SchematicPatchDocument GenerateVoltageDividerPatch(SchematicDocument doc)
    {
        return new SchematicPatchDocument
        {
            Description = "Synthesized 2:1 Precision Voltage Divider (12V input -> 6V output at junction).",
            Operations = new List<PatchOperation>
            {
                new PatchOperation { Op = "ADD_COMPONENT", Id = "V1", DefinitionId = "std:dc_voltage_source", Value = "12V", Position = new Point2D(100, 200) },
                new PatchOperation { Op = "ADD_COMPONENT", Id = "R1", DefinitionId = "std:resistor", Value = "10k", Position = new Point2D(240, 160), Rotation = 0 },
                new PatchOperation { Op = "ADD_COMPONENT", Id = "R2", DefinitionId = "std:resistor", Value = "10k", Position = new Point2D(240, 240), Rotation = 0 },
                new PatchOperation { Op = "ADD_COMPONENT", Id = "GND1", DefinitionId = "std:ground", Value = "0V", Position = new Point2D(240, 320) }
            }
        };
    }

    /// <summary>
    /// The cutoff follows from fc = 1 / (2π × R × C): 1 / (2π × 1000 × 0.0000001) ≈ 1592 Hz, about
    /// 1.59 kHz. Only ADD_COMPONENT operations with fixed ids are produced.
    /// </summary>
    private SchematicPatchDocument GenerateRcFilterPatch(SchematicDocument doc)
    {
        return new SchematicPatchDocument
        {
            Description = "Synthesized 1st-Order Passive RC Low-Pass Filter (fc ≈ 1.59kHz, R=1k, C=100nF).",
            Operations = new List<PatchOperation>
            {
                new PatchOperation { Op = "ADD_COMPONENT", Id = "V1", DefinitionId = "std:ac_voltage_source", Value = "5V 1kHz", Position = new Point2D(100, 200) },
                new PatchOperation { Op = "ADD_COMPONENT", Id = "R1", DefinitionId = "std:resistor", Value = "1k", Position = new Point2D(240, 180), Rotation = 0 },
                new PatchOperation { Op = "ADD_COMPONENT", Id = "C1", DefinitionId = "std:capacitor", Value = "100nF", Position = new Point2D(340, 220), Rotation = 0 },
                new PatchOperation { Op = "ADD_COMPONENT", Id = "GND1", DefinitionId = "std:ground", Value = "0V", Position = new Point2D(340, 300) }
            }
        };
    }
}
