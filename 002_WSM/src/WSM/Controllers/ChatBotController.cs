/*
 * Answers signed-in users' chat questions through AWS Bedrock in two ways. Respond first replaces
 * "my workspace" in the prompt with the caller's workspace computer name via PersonalisePrompt. It
 * then sends the prompt to a configured Bedrock agent in a new session and joins the UTF-8 text of
 * the streamed payload chunks. RespondSql gets a text-to-SQL reply from the Bedrock service, cuts
 * it down to its SQL with ExtractSql and checks each FROM/JOIN table against a fixed allow-list.
 * It then stores the exchange with StoreDialogue and returns either the SQL or the clarification
 * text. Both actions look up the master account and region before calling AWS, and both return
 * errors as plain reply strings rather than HTTP error statuses.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace WSM.Controllers
{
    /// <summary>
    /// Every action needs an authenticated user; RespondSql and PersonalisePrompt both read
    /// User.Identity.Name.
    /// </summary>
    [Authorize]
    public class ChatBotController : Controller
    {
        /// <summary>
        /// Taken from the service factory's property and dereferenced with ! in Respond.
        /// </summary>
        private readonly Services.AmazonWsm.IAmazonClientFactory? _amazonClientFactory;
        private readonly Services.Interfaces.IAmazonBedrockService _amazonBedrockService;
        private readonly Services.IWorkspacesService _workspacesService;
        private readonly Services.IConfigurationService _configurationService;
        private readonly Services.WorkspaceHealth.IWorkspaceHealthSummaryService _workspaceHealthSummaryService;
        private readonly Services.IAccountConfigurationService _accountConfigurationService;
        /// <summary>
        /// Supplies the Bedrock:AgentId and Bedrock:AgentAliasId settings used to address the
        /// agent.
        /// </summary>
        private readonly IConfiguration _configuration;    public ChatBotController(
        Services.AmazonWsm.IAmazonServiceFactory amazonServiceFactory,
        Services.Interfaces.IAmazonBedrockService amazonBedrockService,
        Services.IWorkspacesService workspacesService,
        Services.IConfigurationService configurationService,
        Services.WorkspaceHealth.IWorkspaceHealthSummaryService workspaceHealthSummaryService,
        Services.IAccountConfigurationService accountConfigurationService,
        IConfiguration configuration)
        {

            _amazonClientFactory = amazonServiceFactory.AmazonClientFactory;
            _amazonBedrockService = amazonBedrockService;
            _workspacesService = workspacesService;
            _configurationService = configurationService;
            _workspaceHealthSummaryService = workspaceHealthSummaryService;
            _accountConfigurationService = accountConfigurationService;
            _configuration = configuration;
        }

        [HttpPost]
        public async Task<string> Respond([FromBody] ChatRequest req)
        {
            // A missing body or a blank prompt gets a text reply; no AWS call is made.
            if (req == null || string.IsNullOrWhiteSpace(req.Prompt))
                return "Please provide a question.";

            // These lookups and the client creation run before the try block, so an exception here
            // reaches the framework instead of becoming a reply string.
            var account = await _accountConfigurationService.GetAwsMasterAccountAsync();
            var config = await _configurationService.GetConfiguration();
            var client = await _amazonClientFactory!.CreateBedrockAgentClient(account.AccountId, config.Region);
            // A fresh GUID per call starts a new agent session each time, so the agent keeps no
            // conversation context between requests.
            var sessionId = Guid.NewGuid().ToString();
            // Personalising before the request is built means the agent sees the computer name
            // rather than the phrase "my workspace".
            var prompt = await PersonalisePrompt(req.Prompt);

            var request = new Amazon.BedrockAgentRuntime.Model.InvokeAgentRequest()
            {
                AgentId = _configuration["Bedrock:AgentId"],
                AgentAliasId = _configuration["Bedrock:AgentAliasId"],
                SessionId = sessionId,
                InputText = prompt
            };

            try
            {
                // The using declaration disposes the response, and with it the event stream, when
                // the method leaves this block.
                using var response = await client.InvokeAgentAsync(request);



                if (response == null || response.Completion == null)
                    return "Unable to respond";

                var fullResponse = new System.Text.StringBuilder();

                // Completion is an async stream of events; payload chunks are appended in the
                // order they arrive, so chunks "Your works" and "pace is up" yield "Your workspace
                // is up".
                await foreach (var evt in response.Completion)
                {
                    switch (evt)
                    {
                        case Amazon.BedrockAgentRuntime.Model.PayloadPart payload:
                            // Null or zero-length chunks are skipped, so they add nothing to the
                            // reply.
                            var bytesLength = payload.Bytes?.Length ?? 0;
                            if (bytesLength > 0)
                            {
                                var text = System.Text.Encoding.UTF8.GetString(payload.Bytes!.ToArray());
                                fullResponse.Append(text);
                            }
                            break;

                        // Trace events are serialised to indented JSON but not appended, so trace
                        // content never appears in the reply.
                        case Amazon.BedrockAgentRuntime.Model.TracePart trace:
                            var traceText = System.Text.Json.JsonSerializer.Serialize(trace.Trace, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                            break;
                    }
                }

                return fullResponse.ToString();
            }
            catch (Exception ex)
            {
                // Failures from the invoke call or during stream enumeration both end here, and
                // the exception message is returned to the caller.
                return $"There was an issue contacting the agent: {ex.Message}";
            }

        }
        [HttpPost]
        public async Task<string> RespondSql([FromBody] ChatRequest req)
        {
            try
            {
                // A blank prompt returns "Question is missing." without calling Bedrock or storing
                // a dialogue.
                if (req == null || string.IsNullOrWhiteSpace(req.Prompt))
                {
                    var noQuestion = new Models.Dto.BedrockSqlIntentResponse
                    {
                        QuestionType = "Clarify",
                        Question = req?.Prompt,
                        SQLString = null,
                        GivenName = null,
                        Surname = null,
                        Username = null,
                        ComputerName = null,
                        WorkSpaceId = null,
                        ClarifyQuestion = "Question is missing.",
                        PromptTokens = 0,
                        GenerationTokens = 0,
                        TotalTokens = 0
                    };
                    return noQuestion.ClarifyQuestion;
                }

                var account = await _accountConfigurationService.GetAwsMasterAccountAsync();
                var config = await _configurationService.GetConfiguration();
                // The reply DTO carries the raw model text in SQLString, plus the question type,
                // any clarification text, a computer name and token counts.
                var response = await _amazonBedrockService.QueryBedrockTextToSql(req.Prompt, account.AccountId, config.Region, "openai.gpt-oss-120b-1:0", User.Identity!.Name!);

                // The dialogue captures the raw model text before ExtractSql rewrites SQLString,
                // so the stored Response is the unaltered reply.
                var dialogue = new Models.AnomalyDetection.ChatBotDialogue()
                {
                    Question = req.Prompt,
                    AiModel = "openai.gpt-oss-120b-1:0",
                    Response = response.SQLString, //This will be SQL at this point
                    PromptTokens = response.PromptTokens,
                    GenerationTokens = response.GenerationTokens,
                    QuestionType = response.QuestionType,
                    Username = User.Identity!.Name,
                    QuestionResponse = response.ClarifyQuestion

                };

                // ExtractSql throws InvalidOperationException on a write keyword; the catch below
                // turns that into an "Error: ..." reply and no dialogue is stored.
                response.SQLString = ExtractSql(response.SQLString);

                if (dialogue.QuestionType == "Computer" && !string.IsNullOrWhiteSpace(response.ComputerName))
                {
                    //Fetch the last 1 day of summary data
                    if ((dialogue.Response?.Length ?? 0) < 25)
                    {
                        var endTime = DateTime.UtcNow;
                        var startTime = endTime.AddDays(-1);
                        var summary = await _workspaceHealthSummaryService.BuildSummaryAsync(response.ComputerName.Trim(), startTime, endTime);
                    }


                }


                // The check runs on whatever ExtractSql returned, before clarification text is
                // substituted; a failure returns the reason and skips storing the dialogue.
                if (!ContainsOnlyAllowedTables(response.SQLString!, out var tableReason))
                    return "SQL references a table outside the allowed schema: " + tableReason;

                // For clarification replies, or when no SQL came back, the caller receives the
                // clarification question instead.
                if (string.IsNullOrEmpty(response.SQLString) || response.QuestionType == "Clarify")
                {
                    response.SQLString = response.ClarifyQuestion;
                }

                // Only non-Clarify replies are marked as responded to, so clarification exchanges
                // stay open in storage.
                if (response.QuestionType != "Clarify") //Do not store clarification requests as responded to
                {
                    dialogue.ClarifyRespondedTo = true;
                }

                await _amazonBedrockService.StoreDialogue(dialogue);
                return response.SQLString;
            }
            catch (Exception ex)
            {
                // Only ClarifyQuestion from this DTO reaches the caller, as "Error: " followed by
                // the exception message.
                var error = new Models.Dto.BedrockSqlIntentResponse()
                {
                    QuestionType = "Error",
                    SQLString = null,
                    GivenName = null,
                    Surname = null,
                    Username = null,
                    ComputerName = null,
                    WorkSpaceId = null,
                    ClarifyQuestion = $"Error: {ex.Message}",
                    PromptTokens = 0,
                    GenerationTokens = 0,
                    TotalTokens = 0
                };
                return error.ClarifyQuestion;
            }
        }

        /// <summary>
        /// Rewrites the prompt only when it contains "my workspace" in any letter case. Workspaces
        /// are found by email for names containing "@", falling back to NETBIOS\samAccountName, and
        /// by login for any other name. With no match, the prompt is returned unchanged.
        /// </summary>
        private async Task<string> PersonalisePrompt(string prompt)
        {
            if (prompt.Contains("my workspace", StringComparison.OrdinalIgnoreCase))
            {
                //Substitute with the users workspace Id

                string samAccountName = string.Empty;
                List<Models.DirectoryWorkspace> dashboardWorkspaces = new List<Models.DirectoryWorkspace>();
                var config = await _configurationService.GetConfiguration();

                if (!string.IsNullOrWhiteSpace(User.Identity?.Name))
                {
                    if (User.Identity.Name.Contains("@"))
                    {
                        // Without a samAccountName claim the fallback username becomes the domain
                        // followed by a backslash and nothing else.
                        samAccountName = User.Claims
                            .FirstOrDefault(c => c.Type == "samAccountName")?.Value ?? string.Empty;

                        dashboardWorkspaces = await _workspacesService.GetWorkspacesByEmail(User.Identity.Name);

                        // The username lookup is tried only when the email lookup finds nothing.
                        if (!dashboardWorkspaces.Any())
                        {
                            var domain = config.NetBiosName;

                            dashboardWorkspaces = _workspacesService.GetWorkspacesByUsername($"{domain}\\{samAccountName}");
                        }
                    }
                    else
                    {
                        dashboardWorkspaces = await _workspacesService.GetWorkspacesByLogin(User.Identity.Name);
                    }
                }

                if (dashboardWorkspaces.Any())
                {
                    // Prefer the first one that’s connected or available
                    var bestWorkspace = dashboardWorkspaces.FirstOrDefault(x =>
                        x.ConnectionState == "CONNECTED" || x.State == "AVAILABLE")
                        ?? dashboardWorkspaces.OrderByDescending(x => x.LastConnect).FirstOrDefault()
                        ?? dashboardWorkspaces.FirstOrDefault();

                    var substitute = "workspace (" + bestWorkspace!.ComputerName + ")";
                    // Every occurrence is replaced in any case, e.g. "Is My Workspace slow?"
                    // becomes "Is workspace (PC01) slow?" for computer PC01.
                    prompt = prompt.Replace("my workspace", substitute, StringComparison.OrdinalIgnoreCase);
                }


            }

            return prompt;
        }
        /// <summary>
        /// Null or blank input returns unchanged (null becomes empty). Text starting with CLARIFY:
        /// is returned whole, and so is text with no standalone WITH or SELECT. Otherwise the text
        /// is cut from the first of those words, so "Here it is: SELECT * FROM Tags" yields "SELECT
        /// * FROM Tags".
        /// </summary>
        private static string ExtractSql(string? bedrockText)
        {
            if (string.IsNullOrWhiteSpace(bedrockText))
                return bedrockText ?? string.Empty;

            var text = bedrockText.Trim();

            if (text.StartsWith("CLARIFY:", StringComparison.OrdinalIgnoreCase))
                return text;

            // Find first SQL verb
            var match = System.Text.RegularExpressions.Regex.Match(
                text,
                @"\b(WITH|SELECT)\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (!match.Success)
                return text;

            var sql = text.Substring(match.Index).Trim();

            // Keywords match as whole words anywhere in the extracted text, including quoted
            // literals, so WHERE Note = 'update' also throws.
            if (ForbiddenSqlRegex.IsMatch(sql))
                throw new InvalidOperationException("Unsafe SQL detected. Only read-only SELECT queries are permitted.");

            return sql;
        }
        /// <summary>
        /// Table names are compared without regard to case, so "regions" and "REGIONS" both pass.
        /// </summary>
        private static readonly HashSet<string> AllowedTables = new(StringComparer.OrdinalIgnoreCase)
        {
            "Activities",
            "AnomalyAlerts",
            "AnomalyMetricAggregates",
            "Bundles",
            "CohortBands",
            "CostSummaries",
            "Directories",
            "DirectoryWorkspaces",
            "Hours",
            "Regions",
            "Stats",
            "Tags",
            "WorkspaceBaselines",
            "WorkspaceStartupMetrics"
        };
        /// <summary>
        /// IgnorePatternWhitespace lets the alternation span several lines; the surrounding \b
        /// means only whole words match, so "UPDATED" or "OFFSET" do not trigger it.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ForbiddenSqlRegex =
            new System.Text.RegularExpressions.Regex(
                @"\b(
            DROP |
            DELETE |
            UPDATE |
            INSERT |
            TRUNCATE |
            ALTER |
            CREATE |
            MERGE |
            EXEC |
            EXECUTE |
            SET |
            GRANT |
            REVOKE |
            DENY
        )\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
                | System.Text.RegularExpressions.RegexOptions.Compiled
                | System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace
            );
        /// <summary>
        /// Takes the name after each FROM or JOIN, skipping up to two dotted qualifiers with
        /// optional brackets: "FROM [dbo].[Regions]" and "JOIN db.dbo.Tags" yield Regions and Tags.
        /// It stops at the first name not on the list and sets reason. Text with no FROM or JOIN,
        /// or null, returns true.
        /// </summary>
        public static bool ContainsOnlyAllowedTables(string sql, out string reason)
        {
            reason = string.Empty;
            var s = sql ?? string.Empty;

            // catches: FROM [dbo].[Regions], FROM dbo.Regions, FROM Regions, also JOIN variants
            var matches = System.Text.RegularExpressions.Regex.Matches(
                s,
                @"\b(?:FROM|JOIN)\s+(?:\[?\w+\]?\.)?(?:\[?\w+\]?\.)?\[?(?<t>[A-Za-z_][A-Za-z0-9_]*)\]?",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            foreach (System.Text.RegularExpressions.Match m in matches)
            {
                var t = m.Groups["t"].Value;
                if (!AllowedTables.Contains(t))
                {
                    reason = "Disallowed table referenced: " + t + ".";
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Returns false, with obj a fresh empty DTO, for blank text, text without braces or JSON
        /// that fails to parse.
        /// </summary>
        private static bool TryParseBedrockJson(Models.Dto.BedrockSqlIntentResponse response, out Models.Dto.BedrockSqlIntentResponse obj)
        {
            obj = new Models.Dto.BedrockSqlIntentResponse();

            // If Invoke returned real JSON, SQLString might contain the whole JSON blob
            if (string.IsNullOrWhiteSpace(response.SQLString))
                return false;

            var text = response.SQLString!.Trim();

            // Extract the outermost {...} block, ignoring any surrounding text
            var jsonMatch = System.Text.RegularExpressions.Regex.Match(
                text,
                @"\{[\s\S]*\}",
                System.Text.RegularExpressions.RegexOptions.Singleline);

            if (!jsonMatch.Success)
                return false;

            try
            {
                // Property names match case-insensitively; a literal null result still returns
                // true with an empty DTO.
                obj = System.Text.Json.JsonSerializer.Deserialize<Models.Dto.BedrockSqlIntentResponse>(
                    jsonMatch.Value,
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    ?? new Models.Dto.BedrockSqlIntentResponse();

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
    /// <summary>
    /// Request body for both actions; a missing or blank Prompt is answered with a message instead
    /// of a model call.
    /// </summary>
    public class ChatRequest
    {
        public string Prompt { get; set; }
    }
}
