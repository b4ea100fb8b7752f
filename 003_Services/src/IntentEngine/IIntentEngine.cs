using Models.IntentEngine;

namespace Services.IntentEngine;

/// <summary>
/// Handles a single natural language question and returns a list of results.
/// </summary>
public interface IIntentEngine {
    Task<IReadOnlyList<WorkspaceInsight>> HandleAsync(
        string naturalLanguageQuestion,
        CancellationToken        ct = default);
}

/// <summary>
/// Keyword-only classifier.
/// </summary>
public interface IKeywordIntentEngine {
    /// <summary>
    /// Synchronous, unlike HandleAsync: builds an intent from the question text alone.
    /// </summary>
    WorkspaceQueryIntent BuildIntent(string question);
}
