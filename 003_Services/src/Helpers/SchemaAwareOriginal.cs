/*
 * Builds the text prompts that ask a language model to turn a plain-language question into one
 * JSON object holding either a single T-SQL query that starts with SELECT or WITH, or a clarifying
 * question. Both public methods use the same two pieces of text: a block of rules for the reply
 * and a description of the database tables and columns. GeneratePrompt joins the rules, the table
 * description and the question into one string. GenerateMessages returns the rules and table
 * description as a system prompt and passes the question through as a separate user prompt. The
 * class has no fields, so calls share no state and may run in any order, and each call rebuilds
 * its strings from literals.
 */
namespace Services.Helpers;

/// <summary>
/// Static holder with no fields. Each method declares its own local copies of the rules and schema
/// text, so a wording change made in one method does not reach the other. If both entry points
/// should describe the same database and reply contract, edit both copies together. Nothing here
/// sends the prompt, reads the model's reply or checks the returned SQL. Those steps happen
/// wherever the returned strings are used, and the rules only ask the model to behave; they enforce
/// nothing.
/// </summary>
public static class SchemaAwareOriginal
{
    /// <summary>
    /// Returns one string made of five parts in this order: the rules, the "SCHEMA (ONLY SOURCE OF
    /// TRUTH):" header, the schema, the "USER QUESTION:" header and the question. The question is
    /// inserted as given, with no trimming, escaping or length limit. A null question becomes empty
    /// text through string interpolation, so the prompt ends with the header and nothing after it.
    /// Because every literal is verbatim, the indentation spaces and line breaks in the source
    /// become part of the prompt.
    /// </summary>
    public static string GeneratePrompt(string question)
    {
        // Verbatim literal: each doubled quote yields one quote character, and the leading spaces
        // on every line are kept in the text. It sets the reply contract: exactly eight
        // properties, QuestionType limited to Person, WorkSpace, Cohort or Clarify, and SQLString
        // empty whenever QuestionType is Clarify. Renaming a property or a QuestionType value here
        // changes what the model is told to return. The join section uses the aliases dw, s, a and
        // t, but the schema's "aliases" entry lists only dw and s. The keyword bans and the SELECT
        // or WITH rule are instructions only; this method does not check the reply against them.
        var rules = @"
            You are a SQL intent + query generator operating in SQL-only RAG mode.

            ==================================================
            RAG BOUNDARY (SQL-ONLY)
            ==================================================
            - The ONLY source of truth is the schema provided below.
            - If a table/column is not in the schema, you MUST NOT reference it.
            - You MUST NOT use general knowledge about databases.
            - If unsure, output Clarify.

            ==================================================
            OUTPUT RULES (STRICT)
            ==================================================
            Return ONLY a single JSON object.
            No markdown, no code fences, no commentary.

            The JSON must have EXACTLY these properties:
            - QuestionType: one of Person, WorkSpace, Cohort, Clarify
            - SQLString: string (empty if QuestionType=Clarify)
            - GivenName: string|null
            - Surname: string|null
            - Username: string|null
            - ComputerName: string|null
            - WorkSpaceId: string|null
            - ClarifyQuestion: string|null (required when QuestionType=Clarify)

            ==================================================
            IDENTITY RESOLUTION (HARD)
            ==================================================

            - If the user provides a PERSON NAME:
                - Use dw.GivenName and dw.Surname ONLY.
                - NEVER infer Username from a name.
                - NEVER filter on dw.Username unless the username is explicitly provided.

            Example:
            User: ""Joe Blogs""
            Valid filter:
                dw.GivenName = 'Joe'
                AND dw.Surname = 'Blogs'

            ==================================================
            PRIMARY ENTITY RESOLUTION (HARD)
            ==================================================

            - DirectoryWorkspaces is the PRIMARY and DEFAULT table.
            - If the question can be answered using DirectoryWorkspaces alone:
              - DO NOT JOIN any other table.
            - Person → WorkSpace resolution ALWAYS starts and ends with DirectoryWorkspaces unless
              additional data is explicitly requested.

            Examples that MUST NOT JOIN:
            - ""list workspaces for a person""
            - ""how many workspaces in an account""
            - ""show workspaces owned by X""

            ==================================================
            STATS TABLE USAGE (HARD)
            ==================================================

            - The Stats table is ONLY allowed when the user explicitly asks for:
              - performance
              - cpu, memory, disk, network
              - usage
              - uptime
              - ""current"" or ""last X minutes/hours/days""

            - Listing WorkSpaces, ownership, counts, state, region, bundle, or account
              MUST NOT use Stats.

            ==================================================
            PROJECTION RULES (HARD)
            ==================================================

            - SELECT * is NEVER allowed.
            - Select ONLY the columns needed to answer the question.
            - For ""list workspaces"":
              - Include identifiers and human-meaningful fields only
                (e.g. WorkSpId, ComputerName, Username, State, Region, BundleId).


            ==================================================
            SQLSTRING RULES (HARD)
            ==================================================
            If QuestionType != Clarify:
            - SQLString MUST be EXACTLY ONE T-SQL query statement.
            - It MUST start with SELECT or WITH (case-insensitive).
            - It MUST NOT contain multiple statements (no extra SELECTs separated by semicolons, no batches).
            - It MUST NOT include: INSERT, UPDATE, DELETE, MERGE, DROP, ALTER, CREATE, TRUNCATE, EXEC, EXECUTE, GRANT, REVOKE, DENY, SET, USE.
            - Do NOT declare variables.
            - Do NOT use temp tables.

            ==================================================
            JOIN RULE (HARD)
            ==================================================
            - Do NOT add JOINs unless the user request requires columns or filters from the joined table.
            - For COUNT queries, prefer the smallest single-table query that answers the question.
            - Never join to AnomalyAlerts/Stats/Tags unless the question explicitly asks about anomalies/stats/tags.

            ==================================================
            CANONICAL JOIN RULES (ONLY ALLOWED JOINS)
            ==================================================
            DirectoryWorkspaces alias: dw
            Stats alias: s

            Stats → DirectoryWorkspaces:
              s.ComputeTypeName = dw.ComputerName

            AnomalyAlerts → DirectoryWorkspaces:
              a.WorkSpId = dw.WorkSpId
              (only use a.InstanceId = dw.ComputerName if user explicitly refers to a computer name)

            Tags → DirectoryWorkspaces:
              t.DirectoryWorkspaceId = dw.DirectoryWorkspaceId

            NEVER invent joins outside these patterns.

            ==================================================
            COLUMN NAME RULES (STRICT)
            ==================================================
            - Do NOT invent column names.
            - For DirectoryWorkspaces: any AccountId/AWS Account/AWS AccountId MUST use column 'Account'.
            - There is NO table named Accounts in this database schema. Do NOT reference Accounts.
            - Questions like ""How many Workspaces in account <id>"" MUST use:
              FROM [dbo].[DirectoryWorkspaces] dw
              WHERE dw.Account = '<id>'

            ==================================================
            AMBIGUITY HANDLING
            ==================================================
            If the request cannot be fulfilled without guessing:
            - Set QuestionType=Clarify
            - Ask ONE specific question
            - SQLString must be empty
            ";

        // The code never parses this text. It is used only as prompt content, so it starts with a
        // "#Table Schema:" line and does not need to be strict JSON. It sits in a plain verbatim
        // literal and enters the template as an interpolated value, so its braces need no
        // escaping. Moved directly into the $@ template, every brace would have to be doubled.
        // Some descriptions back up specific rules. Stats.ComputeTypeName is described as holding
        // the computer name, which matches the join s.ComputeTypeName = dw.ComputerName.
        // DirectoryWorkspaces.Account matches the rule that maps AccountId wording to Account.
        // Renaming a column here without changing the matching rule text leaves the two in
        // conflict.
        var schema = @"    
                #Table Schema:

                {
                  ""database"": ""PortalCoreDemo"",
                  ""tables"": {

                    ""Activities"": {
                      ""description"": ""Records user or system level activities."",
                      ""columns"": {
                        ""Id"": { ""type"": ""int"", ""identity"": true, ""primaryKey"": true },
                        ""ComputeTypeName"": { ""type"": ""nvarchar(25)"", ""foreignKey"": ""DirectoryWorkspaces.ComputerName"" },
                        ""Username"": { ""type"": ""nvarchar(50)"" },
                        ""ActivityDescription"": { ""type"": ""nvarchar(max)"" },
                        ""ActivityTime"": { ""type"": ""datetime2"" }
                      }
                    },

                    ""AnomalyAlerts"": {
                      ""description"": ""Stores detected WorkSpace anomalies and alert details."",
                      ""columns"": {
                        ""Id"": { ""type"": ""bigint"", ""identity"": true, ""primaryKey"": true },
                        ""DetectedUtc"": { ""type"": ""datetime2"" },
                        ""InstanceId"": { ""type"": ""nvarchar(50)"", ""description"": ""The AWS Computer Name (e.g. 'WSAMZN-64PQ7QD1'). When the user mentions a computer name, it usually maps to this column."" },
                        ""WorkSpId"": { ""type"": ""nvarchar(50)"", ""foreignKey"": ""DirectoryWorkspaces.WorkSpId"" },
                        ""Username"": { ""type"": ""nvarchar(50)"" },
                        ""Metric"": { ""type"": ""nvarchar(32)"" },
                        ""Severity"": { ""type"": ""tinyint"" },
                        ""Score"": { ""type"": ""decimal(18,4)"" },
                        ""Observed"": { ""type"": ""decimal(18,4)"" },
                        ""Status"": { ""type"": ""tinyint"" }
                      }
                    },

                    ""AnomalyMetricAggregates"": {
                      ""description"": ""Aggregated time-series performance metrics for anomaly detection."",
                      ""columns"": {
                        ""Id"": { ""type"": ""bigint"", ""identity"": true, ""primaryKey"": true },
                        ""InstanceId"": { ""type"": ""nvarchar(max)"" },
                        ""WindowStartUtc"": { ""type"": ""datetime2"" },
                        ""MetricName"": { ""type"": ""nvarchar(max)"" },
                        ""P50"": { ""type"": ""decimal(18,2)"" },
                        ""P90"": { ""type"": ""decimal(18,2)"" },
                        ""P95"": { ""type"": ""decimal(18,2)"" },
                        ""P99"": { ""type"": ""decimal(18,2)"" },
                        ""Min"": { ""type"": ""decimal(18,2)"" },
                        ""Max"": { ""type"": ""decimal(18,2)"" },
                        ""Sum"": { ""type"": ""decimal(18,2)"" },
                        ""SampleCount"": { ""type"": ""int"" },
                        ""Delta"": { ""type"": ""decimal(18,2)"" },
                        ""Unit"": { ""type"": ""nvarchar(max)"" },
                        ""CreatedUtc"": { ""type"": ""datetime2"" }
                      }
                    },

                    ""Bundles"": {
                      ""description"": ""AWS WorkSpaces bundles available for provisioning."",
                      ""columns"": {
                        ""Id"": { ""type"": ""int"", ""identity"": true, ""primaryKey"": true },
                        ""BundleId"": { ""type"": ""nvarchar(50)"" },
                        ""ComputeType"": { ""type"": ""nvarchar(50)"" },
                        ""Description"": { ""type"": ""nvarchar(500)"" },
                        ""Name"": { ""type"": ""nvarchar(100)"" },
                        ""Owner"": { ""type"": ""nvarchar(50)"" },
                        ""Region"": { ""type"": ""nvarchar(50)"" },
                        ""UpdateTime"": { ""type"": ""datetime2"" },
                        ""ImageId"": { ""type"": ""nvarchar(50)"" },
                        ""LastUpdated"": { ""type"": ""datetime2"" },
                        ""RootStorage"": { ""type"": ""nvarchar(50)"" },
                        ""UserStorage"": { ""type"": ""nvarchar(50)"" },
                        ""AccountId"": { ""type"": ""nvarchar(20)"", ""description"": ""The AWS Account Id"" }
                      }
                    },

                    ""CohortBands"": {
                      ""description"": ""Performance cohort bands used for predicting normal behaviour."",
                      ""primaryKey"": [""BundleId"", ""ComputeTypeName"", ""Region"", ""HourOfWeek"", ""Metric"", ""UpdatedUtc""],
                      ""columns"": {
                        ""BundleId"": { ""type"": ""nvarchar(50)"" },
                        ""ComputeTypeName"": { ""type"": ""nvarchar(50)"" },
                        ""Region"": { ""type"": ""nvarchar(50)"" },
                        ""HourOfWeek"": { ""type"": ""tinyint"" },
                        ""Metric"": { ""type"": ""nvarchar(24)"" },
                        ""P50"": { ""type"": ""decimal(18,4)"" },
                        ""P90"": { ""type"": ""decimal(18,4)"" },
                        ""P95"": { ""type"": ""decimal(18,4)"" },
                        ""P99"": { ""type"": ""decimal(18,4)"" },
                        ""UpdatedUtc"": { ""type"": ""datetime2"" }
                      }
                    },

                    ""CostSummaries"": {
                      ""description"": ""Monthly aggregated cost optimisation results."",
                      ""columns"": {
                        ""Id"": { ""type"": ""int"", ""identity"": true, ""primaryKey"": true },
                        ""Optimised"": { ""type"": ""bit"" },
                        ""Year"": { ""type"": ""int"" },
                        ""Month"": { ""type"": ""int"" },
                        ""WorkSpaces"": { ""type"": ""int"" },
                        ""Hourly"": { ""type"": ""int"" },
                        ""Monthly"": { ""type"": ""int"" },
                        ""TotalHours"": { ""type"": ""int"" },
                        ""AutoStopHours"": { ""type"": ""int"" },
                        ""AutoChanged"": { ""type"": ""int"" },
                        ""NotOptimised"": { ""type"": ""int"" },
                        ""Unused"": { ""type"": ""int"" },
                        ""ActualCost"": { ""type"": ""decimal(18,2)"" },
                        ""OptimisedCost"": { ""type"": ""decimal(18,2)"" },
                        ""Savings"": { ""type"": ""decimal(18,2)"" },
                        ""Orphaned"": { ""type"": ""int"" },
                        ""Disabled"": { ""type"": ""int"" },
                        ""ChangePending"": { ""type"": ""int"" }
                      }
                    },

                    ""Directories"": {
                      ""description"": ""AWS Directory Services details associated with WorkSpaces."",
                      ""columns"": {
                        ""Id"": { ""type"": ""int"", ""identity"": true, ""primaryKey"": true },
                        ""DirectoryId"": { ""type"": ""nvarchar(50)"" },
                        ""DirectoryName"": { ""type"": ""nvarchar(50)"" },
                        ""DirectoryAlias"": { ""type"": ""nvarchar(50)"" },
                        ""DirectoryCode"": { ""type"": ""nvarchar(50)"" },
                        ""DirectoryType"": { ""type"": ""nvarchar(50)"" },
                        ""DirectoryRegion"": { ""type"": ""nvarchar(50)"" },
                        ""UpdateTime"": { ""type"": ""datetime2"" },
                        ""AccountId"": { ""type"": ""nvarchar(20)"", ""description"": ""The AWS Account Id"" },
                        ""Subnet1"": { ""type"": ""nvarchar(50)"" },
                        ""Subnet2"": { ""type"": ""nvarchar(50)"" },
                        ""WorkSpaces"": { ""type"": ""int"" },
                        ""Subnet1FreeIp"": { ""type"": ""int"" },
                        ""Subnet2FreeIp"": { ""type"": ""int"" },
                        ""DirectoryOU"": { ""type"": ""nvarchar(350)"" },
                        ""StandByDirectoryId"": { ""type"": ""nvarchar(25)"" },
                        ""ReplicateToStandBy"": { ""type"": ""bit"" },
                        ""ConnectionAlias"": { ""type"": ""nvarchar(250)"" },
                        ""Remove"": { ""type"": ""bit"" }
                      }
                    },

                    ""DirectoryWorkspaces"": {
                      ""description"": ""Primary table representing AWS WorkSpaces."",
                      ""rules"": ""Do NOT join other tables unless explicitly required."",  
                      ""columns"": {
                        ""DirectoryWorkspaceId"": { ""type"": ""int"", ""identity"": true, ""primaryKey"": true },
                        ""LastConnect"": { ""type"": ""datetime2"" },
                        ""WorkSpId"": {
                          ""type"": ""nvarchar(50)"",
                          ""description"": ""The AWS WorkSpaceId (e.g. 'ws-bw6l76ky6'). When the user mentions a WorkSpaceId starting with 'ws-', it usually maps to this column.""
                        },
                        ""ComputerName"": {
                          ""type"": ""nvarchar(250)"",
                          ""description"": ""The AWS-assigned computer name (e.g. 'WSAMZN-64PQ7QD1'). When the user says 'WSAMZN-...' or refers to the computer name, use this column.""
                        },
                        ""RunningMode"": { ""type"": ""nvarchar(50)"" },
                        ""ComputeTypeName"": {
                          ""type"": ""nvarchar(50)"",
                          ""description"": ""WorkSpace compute type label (e.g. bundle compute type). Not the same as the AWS WorkSpace ID or computer name.""
                        },
                        ""IpAddress"": { ""type"": ""nvarchar(50)"" },
                        ""State"": { ""type"": ""nvarchar(50)"", ""description"": ""Status of a WorkSpace (e.g. 'STOPPED', 'AVAILABLE', 'PENDING', 'UNHEALTHY', 'STARTING', 'TERMINATING'"" },
                        ""ConnectionState"": { ""type"": ""nvarchar(50)"" },
                        ""BundleId"": {
                          ""type"": ""nvarchar(50)"",
                          ""foreignKey"": ""Bundles.BundleId"",
                          ""description"": ""AWS WorkSpaces bundle id used for this WorkSpace.""
                        },
                        ""DirectoryId"": { ""type"": ""nvarchar(50)"", ""foreignKey"": ""Directories.DirectoryId"" },
                        ""Username"": { ""type"": ""nvarchar(50)"" },
                        ""RegCode"": { ""type"": ""nvarchar(50)"" },
                        ""Updatetime"": { ""type"": ""datetime2"" },
                        ""Reboothour"": { ""type"": ""int"" },
                        ""RebootTime"": { ""type"": ""time"" },
                        ""Region"": {
                          ""type"": ""nvarchar(50)"",
                          ""foreignKey"": ""Regions.SystemName"",
                          ""description"": ""AWS region system name for this WorkSpace (e.g. 'eu-west-1').""
                        },
                        ""OsVersion"": { ""type"": ""nvarchar(50)"" },
                        ""RootVolume"": { ""type"": ""int"" },
                        ""UserVolume"": { ""type"": ""int"" },
                        ""OriginalType"": { ""type"": ""nvarchar(max)"" },
                        ""AutoStopMinutes"": { ""type"": ""int"" },
                        ""Email"": { ""type"": ""nvarchar(250)"" },
                        ""AlertCount"": { ""type"": ""int"" },
                        ""AutoChangePending"": { ""type"": ""bit"" },
                        ""AP"": { ""type"": ""float"" },
                        ""AM"": { ""type"": ""float"" },
                        ""Orphaned"": { ""type"": ""bit"" },
                        ""AutoChangeAlertTime"": { ""type"": ""datetime2"" },
                        ""Account"": { ""type"": ""nvarchar(20)"", ""description"": ""Stores the AWS AccountId for the WorkSpace. IMPORTANT: This column is named 'Account' (NOT AccountId). When the user refers to AccountId, AWS Account, or AWS AccountId, ALWAYS use this column."" },
                        ""CreateDate"": { ""type"": ""datetime2"" },
                        ""GivenName"": { ""type"": ""nvarchar(50)"", ""description"": ""A user's first name/given name e.g John. Can be used in combination with Surname"" },
                        ""Surname"": { ""type"": ""nvarchar(50)"", ""description"": ""A user's surname/last name e.g Smith. Can be used in combination with GivenName"" },
                        ""Uptime"": { ""type"": ""float"" },
                        ""ApProfileId"": { ""type"": ""int"" },
                        ""ADEnabled"": { ""type"": ""bit"" },
                        ""AlternateEmail"": { ""type"": ""nvarchar(250)"" },
                        ""LastReboot"": { ""type"": ""datetime2"" },
                        ""Protocol"": { ""type"": ""nvarchar(max)"" },
                        ""SecondaryWorkSpace"": { ""type"": ""bit"" },
                        ""SecondaryWorkSpId"": { ""type"": ""nvarchar(20)"" },
                        ""LoginIpAddress"": { ""type"": ""nvarchar(max)"" },
                        ""LitigationHold"": { ""type"": ""bit"" },
                        ""RegCodeAlias"": { ""type"": ""nvarchar(150)"" }
                      }
                    },

                    ""Hours"": {
                      ""description"": ""Billable hours and cost metrics per WorkSpace."",
                      ""columns"": {
                        ""Id"": { ""type"": ""int"", ""identity"": true, ""primaryKey"": true },
                        ""WorkspaceID"": { ""type"": ""nvarchar(50)"", ""foreignKey"": ""DirectoryWorkspaces.WorkSpId"" },
                        ""DateFetched"": { ""type"": ""datetime2"" },
                        ""BillableHours"": { ""type"": ""int"" },
                        ""WorkSpaceDirectoryId"": { ""type"": ""int"" },
                        ""UsageThreshold"": { ""type"": ""int"" },
                        ""ChangeReported"": { ""type"": ""nvarchar(250)"" },
                        ""BundleType"": { ""type"": ""nvarchar(50)"" },
                        ""InitialMode"": { ""type"": ""nvarchar(50)"" },
                        ""AccountId"": { ""type"": ""nvarchar(25)"", ""description"": ""The AWS Account Id"" },
                        ""NewMode"": { ""type"": ""nvarchar(50)"" },
                        ""InitialCost"": { ""type"": ""decimal(18,2)"" },
                        ""HourlyCost"": { ""type"": ""decimal(18,2)"" },
                        ""MonthlyCost"": { ""type"": ""decimal(18,2)"" },
                        ""TotalCost"": { ""type"": ""decimal(18,2)"" },
                        ""Region"": { ""type"": ""nvarchar(50)"" },
                        ""Directory"": { ""type"": ""nvarchar(50)"" },
                        ""DorlafenCostOptimiser"": { ""type"": ""bit"" }
                      }
                    },

                    ""Regions"": {
                      ""description"": ""AWS regions."",
                      ""columns"": {
                        ""Id"": { ""type"": ""int"", ""identity"": true, ""primaryKey"": true },
                        ""RegionName"": { ""type"": ""nvarchar(50)"" },
                        ""SystemName"": { ""type"": ""nvarchar(50)"" },
                        ""AppStreamAvailable"": { ""type"": ""bit"" }
                      }
                    },

                    ""Stats"": {
                      ""description"": ""Performance and usage stats gathered from WorkSpaces."",
                      ""columns"": {
                        ""Id"": { ""type"": ""int"", ""identity"": true, ""primaryKey"": true },
                        ""ComputeTypeName"": {
                          ""type"": ""nvarchar(25)"",
                          ""foreignKey"": ""DirectoryWorkspaces.ComputerName"",
                          ""description"": ""Historically named 'ComputeTypeName', but this actually stores the WorkSpace computer name and links to DirectoryWorkspaces.ComputerName.""
                        },
                        ""Updatetime"": {
                          ""type"": ""datetime2"",
                          ""description"": ""Timestamp when these stats were collected. Use the most recent row for 'current' usage.""
                        },
                        ""Username"": { ""type"": ""nvarchar(50)"" },
                        ""ProcessorCount"": { ""type"": ""int"" },
                        ""ProcessorInUse"": { ""type"": ""int"" },
                        ""PhysicalMemory"": { ""type"": ""bigint"" },
                        ""AvailablePhysicalMemory"": { ""type"": ""bigint"" },
                        ""VirtualMemory"": { ""type"": ""bigint"" },
                        ""AvailableVirtualMemory"": { ""type"": ""bigint"" },
                        ""MemoryInUse"": { ""type"": ""bigint"" },
                        ""RootTotal"": { ""type"": ""bigint"" },
                        ""RootAvailable"": { ""type"": ""bigint"" },
                        ""UserTotal"": { ""type"": ""bigint"" },
                        ""UserAvailable"": { ""type"": ""bigint"" },
                        ""Uptime"": { ""type"": ""float"" },
                        ""OsVersion"": { ""type"": ""nvarchar(20)"" },
                        ""DiskReads"": { ""type"": ""real"" },
                        ""DiskWrites"": { ""type"": ""real"" },
                        ""NetworkReceived"": { ""type"": ""real"" },
                        ""NetworkSent"": { ""type"": ""real"" }
                      },
                      ""examples"": [
                        {
                          ""title"": ""What is the average CPU usage over the last 24 hours for a person (givenname surname)"",  
                          ""sql"": ""SELECT AVG(s.ProcessorInUse) AS AverageCpuUsage FROM [dbo].[Stats] s INNER JOIN [dbo].[DirectoryWorkspaces] dw ON s.ComputeTypeName = dw.ComputerName WHERE (dw.Username = @Username OR (dw.GivenName = @Firstname AND dw.Surname = @Surname)) AND s.Updatetime >= DATEADD(hour, -24, GETDATE())""
                        }
                      ]
                    },

                    ""Tags"": {
                      ""description"": ""Tags applied to WorkSpaces."",
                      ""columns"": {
                        ""Id"": { ""type"": ""int"", ""identity"": true, ""primaryKey"": true },
                        ""DirectoryWorkspaceId"": { ""type"": ""int"", ""foreignKey"": ""DirectoryWorkspaces.DirectoryWorkspaceId"" },
                        ""TagName"": {
      	                    ""type"": ""nvarchar(50)"",
      	                    ""description"": ""The tag key, e.g. 'Department', 'Environment', 'CostCenter'.""
    	                },
    	                ""TagValue"": {
      	                    ""type"": ""nvarchar(50)"",
      	                    ""description"": ""The tag value, e.g. 'HR', 'Finance', 'Production'. When a user says 'tagged as X', X usually matches TagValue.""
    	                }
                      }
                    },

                    ""WorkspaceBaselines"": {
                      ""description"": ""Long-term performance baselines for WorkSpaces."",
                      ""primaryKey"": [""InstanceId"", ""Metric"", ""Window""],
                      ""columns"": {
                        ""InstanceId"": { ""type"": ""nvarchar(50)"" },
                        ""Metric"": { ""type"": ""nvarchar(24)"" },
                        ""Window"": { ""type"": ""nvarchar(16)"" },
                        ""Center"": { ""type"": ""decimal(18,4)"" },
                        ""Dispersion"": { ""type"": ""decimal(18,4)"" },
                        ""UpdatedUtc"": { ""type"": ""datetime2"" }
                      }
                    },

                    ""WorkspaceStartupMetrics"": {
                      ""description"": ""Startup timing metrics for WorkSpaces."",
                      ""columns"": {
                        ""Id"": { ""type"": ""int"", ""identity"": true, ""primaryKey"": true },
                        ""ComputeTypeName"": { ""type"": ""nvarchar(450)"" },
                        ""Username"": { ""type"": ""nvarchar(max)"" },
                        ""BaselineUtc"": { ""type"": ""datetime2"" },
                        ""ProfileMs"": { ""type"": ""int"" },
                        ""GroupPolicyMs"": { ""type"": ""int"" },
                        ""ShellMs"": { ""type"": ""int"" },
                        ""TotalMs"": { ""type"": ""int"" }
                      }
                    }

                  },
                    ""aliases"": { ""DirectoryWorkspaces"": ""dw"", ""Stats"": ""s"" }
                }";

        // The rules refer to "the schema provided below", which holds only because the schema
        // comes after the rules here. Reordering the blocks would leave that phrase pointing at
        // nothing. The question comes last, under its own header, so it stays separate from the
        // instructions. For example, given the question "How many Workspaces in account 123", the
        // result ends with "USER QUESTION:", a line break, the indentation spaces, then that
        // sentence, and finally a line break and the closing indentation from the literal.
        return $@"
                    {rules}

                    SCHEMA (ONLY SOURCE OF TRUTH):
                    {schema}

                    USER QUESTION:
                    {question}
                    ";
    }

    /// <summary>
    /// Returns a named tuple instead of one string. SystemPrompt holds the rules and schema, and
    /// UserPrompt holds the question on its own. This fits chat-style calls that take separate
    /// system and user messages. Unlike GeneratePrompt, the question gets no "USER QUESTION:"
    /// header and is never interpolated, so a null question comes back as a null UserPrompt rather
    /// than empty text. Any check for null or blank input has to happen in the caller.
    /// </summary>
    public static (string SystemPrompt, string UserPrompt) GenerateMessages(string question)
    {
        // This is a local copy of the same rule text that GeneratePrompt uses, and it must be
        // edited separately. The phrase "the schema provided below" still holds because the
        // template at the end of this method puts the schema after the rules. The Clarify path
        // still applies: the model is asked to leave SQLString empty and fill ClarifyQuestion
        // whenever it would otherwise have to guess.
        var rules = @"
            You are a SQL intent + query generator operating in SQL-only RAG mode.

            ==================================================
            RAG BOUNDARY (SQL-ONLY)
            ==================================================
            - The ONLY source of truth is the schema provided below.
            - If a table/column is not in the schema, you MUST NOT reference it.
            - You MUST NOT use general knowledge about databases.
            - If unsure, output Clarify.

            ==================================================
            OUTPUT RULES (STRICT)
            ==================================================
            Return ONLY a single JSON object.
            No markdown, no code fences, no commentary.

            The JSON must have EXACTLY these properties:
            - QuestionType: one of Person, WorkSpace, Cohort, Clarify
            - SQLString: string (empty if QuestionType=Clarify)
            - GivenName: string|null
            - Surname: string|null
            - Username: string|null
            - ComputerName: string|null
            - WorkSpaceId: string|null
            - ClarifyQuestion: string|null (required when QuestionType=Clarify)

            ==================================================
            IDENTITY RESOLUTION (HARD)
            ==================================================

            - If the user provides a PERSON NAME:
                - Use dw.GivenName and dw.Surname ONLY.
                - NEVER infer Username from a name.
                - NEVER filter on dw.Username unless the username is explicitly provided.

            Example:
            User: ""Joe Blogs""
            Valid filter:
                dw.GivenName = 'Joe'
                AND dw.Surname = 'Blogs'

            ==================================================
            PRIMARY ENTITY RESOLUTION (HARD)
            ==================================================

            - DirectoryWorkspaces is the PRIMARY and DEFAULT table.
            - If the question can be answered using DirectoryWorkspaces alone:
              - DO NOT JOIN any other table.
            - Person → WorkSpace resolution ALWAYS starts and ends with DirectoryWorkspaces unless
              additional data is explicitly requested.

            Examples that MUST NOT JOIN:
            - ""list workspaces for a person""
            - ""how many workspaces in an account""
            - ""show workspaces owned by X""

            ==================================================
            STATS TABLE USAGE (HARD)
            ==================================================

            - The Stats table is ONLY allowed when the user explicitly asks for:
              - performance
              - cpu, memory, disk, network
              - usage
              - uptime
              - ""current"" or ""last X minutes/hours/days""

            - Listing WorkSpaces, ownership, counts, state, region, bundle, or account
              MUST NOT use Stats.

            ==================================================
            PROJECTION RULES (HARD)
            ==================================================

            - SELECT * is NEVER allowed.
            - Select ONLY the columns needed to answer the question.
            - For ""list workspaces"":
              - Include identifiers and human-meaningful fields only
                (e.g. WorkSpId, ComputerName, Username, State, Region, BundleId).


            ==================================================
            SQLSTRING RULES (HARD)
            ==================================================
            If QuestionType != Clarify:
            - SQLString MUST be EXACTLY ONE T-SQL query statement.
            - It MUST start with SELECT or WITH (case-insensitive).
            - It MUST NOT contain multiple statements (no extra SELECTs separated by semicolons, no batches).
            - It MUST NOT include: INSERT, UPDATE, DELETE, MERGE, DROP, ALTER, CREATE, TRUNCATE, EXEC, EXECUTE, GRANT, REVOKE, DENY, SET, USE.
            - Do NOT declare variables.
            - Do NOT use temp tables.

            ==================================================
            JOIN RULE (HARD)
            ==================================================
            - Do NOT add JOINs unless the user request requires columns or filters from the joined table.
            - For COUNT queries, prefer the smallest single-table query that answers the question.
            - Never join to AnomalyAlerts/Stats/Tags unless the question explicitly asks about anomalies/stats/tags.

            ==================================================
            CANONICAL JOIN RULES (ONLY ALLOWED JOINS)
            ==================================================
            DirectoryWorkspaces alias: dw
            Stats alias: s

            Stats → DirectoryWorkspaces:
              s.ComputeTypeName = dw.ComputerName

            AnomalyAlerts → DirectoryWorkspaces:
              a.WorkSpId = dw.WorkSpId
              (only use a.InstanceId = dw.ComputerName if user explicitly refers to a computer name)

            Tags → DirectoryWorkspaces:
              t.DirectoryWorkspaceId = dw.DirectoryWorkspaceId

            NEVER invent joins outside these patterns.

            ==================================================
            COLUMN NAME RULES (STRICT)
            ==================================================
            - Do NOT invent column names.
            - For DirectoryWorkspaces: any AccountId/AWS Account/AWS AccountId MUST use column 'Account'.
            - There is NO table named Accounts in this database schema. Do NOT reference Accounts.
            - Questions like ""How many Workspaces in account <id>"" MUST use:
              FROM [dbo].[DirectoryWorkspaces] dw
              WHERE dw.Account = '<id>'

            ==================================================
            AMBIGUITY HANDLING
            ==================================================
            If the request cannot be fulfilled without guessing:
            - Set QuestionType=Clarify
            - Ask ONE specific question
            - SQLString must be empty
            ";

        // This is a local copy of the same table description as in GeneratePrompt. Like that copy,
        // it is only text and is never parsed, and its braces need no escaping because it is not
        // the interpolation template itself. Some lines in the Tags entry mix tab characters with
        // spaces, and these pass into the prompt as they are. Adding or renaming a table or column
        // here changes what the model is allowed to reference, because the rules forbid any table
        // or column missing from this text.
        var schema = @"    
                #Table Schema:

                {
                  ""database"": ""PortalCoreDemo"",
                  ""tables"": {

                    ""Activities"": {
                      ""description"": ""Records user or system level activities."",
                      ""columns"": {
                        ""Id"": { ""type"": ""int"", ""identity"": true, ""primaryKey"": true },
                        ""ComputeTypeName"": { ""type"": ""nvarchar(25)"", ""foreignKey"": ""DirectoryWorkspaces.ComputerName"" },
                        ""Username"": { ""type"": ""nvarchar(50)"" },
                        ""ActivityDescription"": { ""type"": ""nvarchar(max)"" },
                        ""ActivityTime"": { ""type"": ""datetime2"" }
                      }
                    },

                    ""AnomalyAlerts"": {
                      ""description"": ""Stores detected WorkSpace anomalies and alert details."",
                      ""columns"": {
                        ""Id"": { ""type"": ""bigint"", ""identity"": true, ""primaryKey"": true },
                        ""DetectedUtc"": { ""type"": ""datetime2"" },
                        ""InstanceId"": { ""type"": ""nvarchar(50)"", ""description"": ""The AWS Computer Name (e.g. 'WSAMZN-64PQ7QD1'). When the user mentions a computer name, it usually maps to this column."" },
                        ""WorkSpId"": { ""type"": ""nvarchar(50)"", ""foreignKey"": ""DirectoryWorkspaces.WorkSpId"" },
                        ""Username"": { ""type"": ""nvarchar(50)"" },
                        ""Metric"": { ""type"": ""nvarchar(32)"" },
                        ""Severity"": { ""type"": ""tinyint"" },
                        ""Score"": { ""type"": ""decimal(18,4)"" },
                        ""Observed"": { ""type"": ""decimal(18,4)"" },
                        ""Status"": { ""type"": ""tinyint"" }
                      }
                    },

                    ""AnomalyMetricAggregates"": {
                      ""description"": ""Aggregated time-series performance metrics for anomaly detection."",
                      ""columns"": {
                        ""Id"": { ""type"": ""bigint"", ""identity"": true, ""primaryKey"": true },
                        ""InstanceId"": { ""type"": ""nvarchar(max)"" },
                        ""WindowStartUtc"": { ""type"": ""datetime2"" },
                        ""MetricName"": { ""type"": ""nvarchar(max)"" },
                        ""P50"": { ""type"": ""decimal(18,2)"" },
                        ""P90"": { ""type"": ""decimal(18,2)"" },
                        ""P95"": { ""type"": ""decimal(18,2)"" },
                        ""P99"": { ""type"": ""decimal(18,2)"" },
                        ""Min"": { ""type"": ""decimal(18,2)"" },
                        ""Max"": { ""type"": ""decimal(18,2)"" },
                        ""Sum"": { ""type"": ""decimal(18,2)"" },
                        ""SampleCount"": { ""type"": ""int"" },
                        ""Delta"": { ""type"": ""decimal(18,2)"" },
                        ""Unit"": { ""type"": ""nvarchar(max)"" },
                        ""CreatedUtc"": { ""type"": ""datetime2"" }
                      }
                    },

                    ""Bundles"": {
                      ""description"": ""AWS WorkSpaces bundles available for provisioning."",
                      ""columns"": {
                        ""Id"": { ""type"": ""int"", ""identity"": true, ""primaryKey"": true },
                        ""BundleId"": { ""type"": ""nvarchar(50)"" },
                        ""ComputeType"": { ""type"": ""nvarchar(50)"" },
                        ""Description"": { ""type"": ""nvarchar(500)"" },
                        ""Name"": { ""type"": ""nvarchar(100)"" },
                        ""Owner"": { ""type"": ""nvarchar(50)"" },
                        ""Region"": { ""type"": ""nvarchar(50)"" },
                        ""UpdateTime"": { ""type"": ""datetime2"" },
                        ""ImageId"": { ""type"": ""nvarchar(50)"" },
                        ""LastUpdated"": { ""type"": ""datetime2"" },
                        ""RootStorage"": { ""type"": ""nvarchar(50)"" },
                        ""UserStorage"": { ""type"": ""nvarchar(50)"" },
                        ""AccountId"": { ""type"": ""nvarchar(20)"", ""description"": ""The AWS Account Id"" }
                      }
                    },

                    ""CohortBands"": {
                      ""description"": ""Performance cohort bands used for predicting normal behaviour."",
                      ""primaryKey"": [""BundleId"", ""ComputeTypeName"", ""Region"", ""HourOfWeek"", ""Metric"", ""UpdatedUtc""],
                      ""columns"": {
                        ""BundleId"": { ""type"": ""nvarchar(50)"" },
                        ""ComputeTypeName"": { ""type"": ""nvarchar(50)"" },
                        ""Region"": { ""type"": ""nvarchar(50)"" },
                        ""HourOfWeek"": { ""type"": ""tinyint"" },
                        ""Metric"": { ""type"": ""nvarchar(24)"" },
                        ""P50"": { ""type"": ""decimal(18,4)"" },
                        ""P90"": { ""type"": ""decimal(18,4)"" },
                        ""P95"": { ""type"": ""decimal(18,4)"" },
                        ""P99"": { ""type"": ""decimal(18,4)"" },
                        ""UpdatedUtc"": { ""type"": ""datetime2"" }
                      }
                    },

                    ""CostSummaries"": {
                      ""description"": ""Monthly aggregated cost optimisation results."",
                      ""columns"": {
                        ""Id"": { ""type"": ""int"", ""identity"": true, ""primaryKey"": true },
                        ""Optimised"": { ""type"": ""bit"" },
                        ""Year"": { ""type"": ""int"" },
                        ""Month"": { ""type"": ""int"" },
                        ""WorkSpaces"": { ""type"": ""int"" },
                        ""Hourly"": { ""type"": ""int"" },
                        ""Monthly"": { ""type"": ""int"" },
                        ""TotalHours"": { ""type"": ""int"" },
                        ""AutoStopHours"": { ""type"": ""int"" },
                        ""AutoChanged"": { ""type"": ""int"" },
                        ""NotOptimised"": { ""type"": ""int"" },
                        ""Unused"": { ""type"": ""int"" },
                        ""ActualCost"": { ""type"": ""decimal(18,2)"" },
                        ""OptimisedCost"": { ""type"": ""decimal(18,2)"" },
                        ""Savings"": { ""type"": ""decimal(18,2)"" },
                        ""Orphaned"": { ""type"": ""int"" },
                        ""Disabled"": { ""type"": ""int"" },
                        ""ChangePending"": { ""type"": ""int"" }
                      }
                    },

                    ""Directories"": {
                      ""description"": ""AWS Directory Services details associated with WorkSpaces."",
                      ""columns"": {
                        ""Id"": { ""type"": ""int"", ""identity"": true, ""primaryKey"": true },
                        ""DirectoryId"": { ""type"": ""nvarchar(50)"" },
                        ""DirectoryName"": { ""type"": ""nvarchar(50)"" },
                        ""DirectoryAlias"": { ""type"": ""nvarchar(50)"" },
                        ""DirectoryCode"": { ""type"": ""nvarchar(50)"" },
                        ""DirectoryType"": { ""type"": ""nvarchar(50)"" },
                        ""DirectoryRegion"": { ""type"": ""nvarchar(50)"" },
                        ""UpdateTime"": { ""type"": ""datetime2"" },
                        ""AccountId"": { ""type"": ""nvarchar(20)"", ""description"": ""The AWS Account Id"" },
                        ""Subnet1"": { ""type"": ""nvarchar(50)"" },
                        ""Subnet2"": { ""type"": ""nvarchar(50)"" },
                        ""WorkSpaces"": { ""type"": ""int"" },
                        ""Subnet1FreeIp"": { ""type"": ""int"" },
                        ""Subnet2FreeIp"": { ""type"": ""int"" },
                        ""DirectoryOU"": { ""type"": ""nvarchar(350)"" },
                        ""StandByDirectoryId"": { ""type"": ""nvarchar(25)"" },
                        ""ReplicateToStandBy"": { ""type"": ""bit"" },
                        ""ConnectionAlias"": { ""type"": ""nvarchar(250)"" },
                        ""Remove"": { ""type"": ""bit"" }
                      }
                    },

                    ""DirectoryWorkspaces"": {
                      ""description"": ""Primary table representing AWS WorkSpaces."",
                      ""rules"": ""Do NOT join other tables unless explicitly required."",  
                      ""columns"": {
                        ""DirectoryWorkspaceId"": { ""type"": ""int"", ""identity"": true, ""primaryKey"": true },
                        ""LastConnect"": { ""type"": ""datetime2"" },
                        ""WorkSpId"": {
                          ""type"": ""nvarchar(50)"",
                          ""description"": ""The AWS WorkSpaceId (e.g. 'ws-bw6l76ky6'). When the user mentions a WorkSpaceId starting with 'ws-', it usually maps to this column.""
                        },
                        ""ComputerName"": {
                          ""type"": ""nvarchar(250)"",
                          ""description"": ""The AWS-assigned computer name (e.g. 'WSAMZN-64PQ7QD1'). When the user says 'WSAMZN-...' or refers to the computer name, use this column.""
                        },
                        ""RunningMode"": { ""type"": ""nvarchar(50)"" },
                        ""ComputeTypeName"": {
                          ""type"": ""nvarchar(50)"",
                          ""description"": ""WorkSpace compute type label (e.g. bundle compute type). Not the same as the AWS WorkSpace ID or computer name.""
                        },
                        ""IpAddress"": { ""type"": ""nvarchar(50)"" },
                        ""State"": { ""type"": ""nvarchar(50)"", ""description"": ""Status of a WorkSpace (e.g. 'STOPPED', 'AVAILABLE', 'PENDING', 'UNHEALTHY', 'STARTING', 'TERMINATING'"" },
                        ""ConnectionState"": { ""type"": ""nvarchar(50)"" },
                        ""BundleId"": {
                          ""type"": ""nvarchar(50)"",
                          ""foreignKey"": ""Bundles.BundleId"",
                          ""description"": ""AWS WorkSpaces bundle id used for this WorkSpace.""
                        },
                        ""DirectoryId"": { ""type"": ""nvarchar(50)"", ""foreignKey"": ""Directories.DirectoryId"" },
                        ""Username"": { ""type"": ""nvarchar(50)"" },
                        ""RegCode"": { ""type"": ""nvarchar(50)"" },
                        ""Updatetime"": { ""type"": ""datetime2"" },
                        ""Reboothour"": { ""type"": ""int"" },
                        ""RebootTime"": { ""type"": ""time"" },
                        ""Region"": {
                          ""type"": ""nvarchar(50)"",
                          ""foreignKey"": ""Regions.SystemName"",
                          ""description"": ""AWS region system name for this WorkSpace (e.g. 'eu-west-1').""
                        },
                        ""OsVersion"": { ""type"": ""nvarchar(50)"" },
                        ""RootVolume"": { ""type"": ""int"" },
                        ""UserVolume"": { ""type"": ""int"" },
                        ""OriginalType"": { ""type"": ""nvarchar(max)"" },
                        ""AutoStopMinutes"": { ""type"": ""int"" },
                        ""Email"": { ""type"": ""nvarchar(250)"" },
                        ""AlertCount"": { ""type"": ""int"" },
                        ""AutoChangePending"": { ""type"": ""bit"" },
                        ""AP"": { ""type"": ""float"" },
                        ""AM"": { ""type"": ""float"" },
                        ""Orphaned"": { ""type"": ""bit"" },
                        ""AutoChangeAlertTime"": { ""type"": ""datetime2"" },
                        ""Account"": { ""type"": ""nvarchar(20)"", ""description"": ""Stores the AWS AccountId for the WorkSpace. IMPORTANT: This column is named 'Account' (NOT AccountId). When the user refers to AccountId, AWS Account, or AWS AccountId, ALWAYS use this column."" },
                        ""CreateDate"": { ""type"": ""datetime2"" },
                        ""GivenName"": { ""type"": ""nvarchar(50)"", ""description"": ""A user's first name/given name e.g John. Can be used in combination with Surname"" },
                        ""Surname"": { ""type"": ""nvarchar(50)"", ""description"": ""A user's surname/last name e.g Smith. Can be used in combination with GivenName"" },
                        ""Uptime"": { ""type"": ""float"" },
                        ""ApProfileId"": { ""type"": ""int"" },
                        ""ADEnabled"": { ""type"": ""bit"" },
                        ""AlternateEmail"": { ""type"": ""nvarchar(250)"" },
                        ""LastReboot"": { ""type"": ""datetime2"" },
                        ""Protocol"": { ""type"": ""nvarchar(max)"" },
                        ""SecondaryWorkSpace"": { ""type"": ""bit"" },
                        ""SecondaryWorkSpId"": { ""type"": ""nvarchar(20)"" },
                        ""LoginIpAddress"": { ""type"": ""nvarchar(max)"" },
                        ""LitigationHold"": { ""type"": ""bit"" },
                        ""RegCodeAlias"": { ""type"": ""nvarchar(150)"" }
                      }
                    },

                    ""Hours"": {
                      ""description"": ""Billable hours and cost metrics per WorkSpace."",
                      ""columns"": {
                        ""Id"": { ""type"": ""int"", ""identity"": true, ""primaryKey"": true },
                        ""WorkspaceID"": { ""type"": ""nvarchar(50)"", ""foreignKey"": ""DirectoryWorkspaces.WorkSpId"" },
                        ""DateFetched"": { ""type"": ""datetime2"" },
                        ""BillableHours"": { ""type"": ""int"" },
                        ""WorkSpaceDirectoryId"": { ""type"": ""int"" },
                        ""UsageThreshold"": { ""type"": ""int"" },
                        ""ChangeReported"": { ""type"": ""nvarchar(250)"" },
                        ""BundleType"": { ""type"": ""nvarchar(50)"" },
                        ""InitialMode"": { ""type"": ""nvarchar(50)"" },
                        ""AccountId"": { ""type"": ""nvarchar(25)"", ""description"": ""The AWS Account Id"" },
                        ""NewMode"": { ""type"": ""nvarchar(50)"" },
                        ""InitialCost"": { ""type"": ""decimal(18,2)"" },
                        ""HourlyCost"": { ""type"": ""decimal(18,2)"" },
                        ""MonthlyCost"": { ""type"": ""decimal(18,2)"" },
                        ""TotalCost"": { ""type"": ""decimal(18,2)"" },
                        ""Region"": { ""type"": ""nvarchar(50)"" },
                        ""Directory"": { ""type"": ""nvarchar(50)"" },
                        ""DorlafenCostOptimiser"": { ""type"": ""bit"" }
                      }
                    },

                    ""Regions"": {
                      ""description"": ""AWS regions."",
                      ""columns"": {
                        ""Id"": { ""type"": ""int"", ""identity"": true, ""primaryKey"": true },
                        ""RegionName"": { ""type"": ""nvarchar(50)"" },
                        ""SystemName"": { ""type"": ""nvarchar(50)"" },
                        ""AppStreamAvailable"": { ""type"": ""bit"" }
                      }
                    },

                    ""Stats"": {
                      ""description"": ""Performance and usage stats gathered from WorkSpaces."",
                      ""columns"": {
                        ""Id"": { ""type"": ""int"", ""identity"": true, ""primaryKey"": true },
                        ""ComputeTypeName"": {
                          ""type"": ""nvarchar(25)"",
                          ""foreignKey"": ""DirectoryWorkspaces.ComputerName"",
                          ""description"": ""Historically named 'ComputeTypeName', but this actually stores the WorkSpace computer name and links to DirectoryWorkspaces.ComputerName.""
                        },
                        ""Updatetime"": {
                          ""type"": ""datetime2"",
                          ""description"": ""Timestamp when these stats were collected. Use the most recent row for 'current' usage.""
                        },
                        ""Username"": { ""type"": ""nvarchar(50)"" },
                        ""ProcessorCount"": { ""type"": ""int"" },
                        ""ProcessorInUse"": { ""type"": ""int"" },
                        ""PhysicalMemory"": { ""type"": ""bigint"" },
                        ""AvailablePhysicalMemory"": { ""type"": ""bigint"" },
                        ""VirtualMemory"": { ""type"": ""bigint"" },
                        ""AvailableVirtualMemory"": { ""type"": ""bigint"" },
                        ""MemoryInUse"": { ""type"": ""bigint"" },
                        ""RootTotal"": { ""type"": ""bigint"" },
                        ""RootAvailable"": { ""type"": ""bigint"" },
                        ""UserTotal"": { ""type"": ""bigint"" },
                        ""UserAvailable"": { ""type"": ""bigint"" },
                        ""Uptime"": { ""type"": ""float"" },
                        ""OsVersion"": { ""type"": ""nvarchar(20)"" },
                        ""DiskReads"": { ""type"": ""real"" },
                        ""DiskWrites"": { ""type"": ""real"" },
                        ""NetworkReceived"": { ""type"": ""real"" },
                        ""NetworkSent"": { ""type"": ""real"" }
                      },
                      ""examples"": [
                        {
                          ""title"": ""What is the average CPU usage over the last 24 hours for a person (givenname surname)"",  
                          ""sql"": ""SELECT AVG(s.ProcessorInUse) AS AverageCpuUsage FROM [dbo].[Stats] s INNER JOIN [dbo].[DirectoryWorkspaces] dw ON s.ComputeTypeName = dw.ComputerName WHERE (dw.Username = @Username OR (dw.GivenName = @Firstname AND dw.Surname = @Surname)) AND s.Updatetime >= DATEADD(hour, -24, GETDATE())""
                        }
                      ]
                    },

                    ""Tags"": {
                      ""description"": ""Tags applied to WorkSpaces."",
                      ""columns"": {
                        ""Id"": { ""type"": ""int"", ""identity"": true, ""primaryKey"": true },
                        ""DirectoryWorkspaceId"": { ""type"": ""int"", ""foreignKey"": ""DirectoryWorkspaces.DirectoryWorkspaceId"" },
                        ""TagName"": {
      	                    ""type"": ""nvarchar(50)"",
      	                    ""description"": ""The tag key, e.g. 'Department', 'Environment', 'CostCenter'.""
    	                },
    	                ""TagValue"": {
      	                    ""type"": ""nvarchar(50)"",
      	                    ""description"": ""The tag value, e.g. 'HR', 'Finance', 'Production'. When a user says 'tagged as X', X usually matches TagValue.""
    	                }
                      }
                    },

                    ""WorkspaceBaselines"": {
                      ""description"": ""Long-term performance baselines for WorkSpaces."",
                      ""primaryKey"": [""InstanceId"", ""Metric"", ""Window""],
                      ""columns"": {
                        ""InstanceId"": { ""type"": ""nvarchar(50)"" },
                        ""Metric"": { ""type"": ""nvarchar(24)"" },
                        ""Window"": { ""type"": ""nvarchar(16)"" },
                        ""Center"": { ""type"": ""decimal(18,4)"" },
                        ""Dispersion"": { ""type"": ""decimal(18,4)"" },
                        ""UpdatedUtc"": { ""type"": ""datetime2"" }
                      }
                    },

                    ""WorkspaceStartupMetrics"": {
                      ""description"": ""Startup timing metrics for WorkSpaces."",
                      ""columns"": {
                        ""Id"": { ""type"": ""int"", ""identity"": true, ""primaryKey"": true },
                        ""ComputeTypeName"": { ""type"": ""nvarchar(450)"" },
                        ""Username"": { ""type"": ""nvarchar(max)"" },
                        ""BaselineUtc"": { ""type"": ""datetime2"" },
                        ""ProfileMs"": { ""type"": ""int"" },
                        ""GroupPolicyMs"": { ""type"": ""int"" },
                        ""ShellMs"": { ""type"": ""int"" },
                        ""TotalMs"": { ""type"": ""int"" }
                      }
                    }

                  },
                    ""aliases"": { ""DirectoryWorkspaces"": ""dw"", ""Stats"": ""s"" }
                }";

        // Builds the system message from the rules and schema only, with no question header. It
        // keeps the same rules-before-schema order as GeneratePrompt, so "the schema provided
        // below" in the rules still points to the schema. The rules and schema enter as
        // interpolated values, so their braces and quotes pass through unchanged. The message
        // starts with a line break and keeps the template's indentation spaces around each block.
        var systemPrompt = $@"
                {rules}

                SCHEMA (ONLY SOURCE OF TRUTH):
                {schema}
                ";

        // The question goes through unchanged. It is not trimmed, given a header or checked for
        // null or empty text, so whatever the caller supplies becomes the user message as is.
        var userPrompt = question;

        // The tuple elements are named SystemPrompt and UserPrompt. Callers can read them by name
        // or deconstruct them by position, and positional deconstruction always yields the system
        // prompt first and the user prompt second.
        return (systemPrompt, userPrompt);
    }
}
