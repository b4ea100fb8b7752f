/*
 * Collects error messages per key, and the result succeeds only while no key has been recorded.
 */
namespace Models.Setup
{
    public sealed class SetupResult
    {
        public Dictionary<string, string[]> Errors { get; } = new();

        public bool Success => Errors.Count == 0;
        public bool IsValid => Success;

        public void AddModelError(string key, string message)
        {
            // A repeated key gets a new, longer array, so earlier messages for that key are kept.
            Errors[key] = Errors.TryGetValue(key, out var current)
                ? current.Append(message).ToArray()
                : [message];
        }
    }
}
