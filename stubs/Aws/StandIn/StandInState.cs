// AWS stand-in: the one in-memory AWS state of this process, shared by every replacement client, loaded from the JSON file that AWS_STANDIN_STATE names.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AwsStandIn
{
    /// <summary>
    /// What one account holds in one region. Each service's replacement adds its collections to this
    /// partial class (see the StandIn.cs file beside each service). Items are the SDK-shaped model
    /// objects; the JSON file uses their property names.
    /// </summary>
    public partial class RegionState
    {
    }

    /// <summary>What one account holds outside any region (Cost Explorer is a global service).</summary>
    public partial class AccountState
    {
        public Dictionary<string, RegionState> Regions { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Public data that is the same for every account (the price list).</summary>
    public partial class GlobalState
    {
    }

    /// <summary>The whole file: accounts by id, access keys that name an account, and the global part.</summary>
    public class StateFile
    {
        public string DefaultAccount { get; set; }
        public Dictionary<string, string> AccessKeys { get; set; } = new(StringComparer.Ordinal);
        public Dictionary<string, AccountState> Accounts { get; set; } = new(StringComparer.Ordinal);
        public GlobalState Global { get; set; } = new();
    }

    /// <summary>
    /// The process-wide store. Every client call takes <see cref="Gate"/> while it reads or changes
    /// the state, so the store is thread-safe. The file named by AWS_STANDIN_STATE is read once, on
    /// first use; without it the state starts empty.
    /// </summary>
    public static class StandInState
    {
        public const string StateFileVariable = "AWS_STANDIN_STATE";
        public const string AccountVariable = "AWS_STANDIN_ACCOUNT";
        public const string TransitionVariable = "AWS_STANDIN_TRANSITION_SECONDS";
        public const string FallbackAccount = "123456789012";

        public static readonly object Gate = new();
        private static StateFile _state;
        private static TimeSpan? _transition;

        /// <summary>How long a transitional state (REBOOTING, STOPPING, STARTING …) lasts before it settles.
        /// AWS_STANDIN_TRANSITION_SECONDS, default 5 seconds.</summary>
        public static TimeSpan TransitionDelay
        {
            get
            {
                if (_transition == null)
                {
                    var text = Environment.GetEnvironmentVariable(TransitionVariable);
                    _transition = double.TryParse(text, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var s) && s >= 0
                        ? TimeSpan.FromSeconds(s)
                        : TimeSpan.FromSeconds(5);
                }
                return _transition.Value;
            }
            set => _transition = value;
        }

        public static StateFile State
        {
            get
            {
                lock (Gate)
                {
                    if (_state == null)
                    {
                        var path = Environment.GetEnvironmentVariable(StateFileVariable);
                        _state = string.IsNullOrWhiteSpace(path) ? new StateFile() : ParseFile(path);
                    }
                    return _state;
                }
            }
        }

        private static StateFile ParseFile(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException($"AWS stand-in: {StateFileVariable} names a file that does not exist", path);
            return Parse(File.ReadAllText(path));
        }

        public static StateFile Parse(string json)
        {
            var file = JsonSerializer.Deserialize<StateFile>(json, StandInJson.Options) ?? new StateFile();
            file.AccessKeys ??= new Dictionary<string, string>(StringComparer.Ordinal);
            file.Accounts ??= new Dictionary<string, AccountState>(StringComparer.Ordinal);
            file.Global ??= new GlobalState();
            foreach (var account in file.Accounts.Values)
            {
                account.Regions ??= new Dictionary<string, RegionState>(StringComparer.OrdinalIgnoreCase);
                foreach (var region in account.Regions.Values) region.AfterLoad();
            }
            file.Global.AfterLoad();
            return file;
        }

        /// <summary>Replaces the whole state (tests use it to start clean); null or empty JSON gives an empty state.</summary>
        public static void Reset(string json = null)
        {
            lock (Gate)
            {
                _state = string.IsNullOrWhiteSpace(json) ? new StateFile() : Parse(json);
            }
        }

        /// <summary>Writes the current state in the same JSON shape the file uses.</summary>
        public static string Export()
        {
            lock (Gate) return JsonSerializer.Serialize(State, StandInJson.IndentedOptions);
        }

        public static string ResolveAccount(string accessKey)
        {
            var state = State;
            if (!string.IsNullOrEmpty(accessKey) && state.AccessKeys.TryGetValue(accessKey, out var mapped) && !string.IsNullOrEmpty(mapped))
                return mapped;
            var env = Environment.GetEnvironmentVariable(AccountVariable);
            if (!string.IsNullOrWhiteSpace(env)) return env.Trim();
            return string.IsNullOrWhiteSpace(state.DefaultAccount) ? FallbackAccount : state.DefaultAccount;
        }

        /// <summary>The account's state, made on first use. Call with <see cref="Gate"/> held.</summary>
        public static AccountState Account(string account)
        {
            var accounts = State.Accounts;
            if (!accounts.TryGetValue(account, out var state))
            {
                state = new AccountState();
                accounts[account] = state;
            }
            return state;
        }

        /// <summary>The account's state in one region, made on first use. Call with <see cref="Gate"/> held.</summary>
        public static RegionState Region(string account, string region)
        {
            var regions = Account(account).Regions;
            if (!regions.TryGetValue(region, out var state))
            {
                state = new RegionState();
                state.AfterLoad();
                regions[region] = state;
            }
            return state;
        }

        public static GlobalState Global => State.Global;

        private static long _counter;

        /// <summary>A new id: prefix and 9 lower-case hex/alnum characters, never repeated in this process.</summary>
        public static string NewId(string prefix, int length = 9)
        {
            var n = Interlocked.Increment(ref _counter);
            var random = Guid.NewGuid().ToString("N");
            var tail = (n.ToString("x") + random).Substring(0, length);
            return prefix + tail;
        }

        /// <summary>A deep copy through JSON, so that callers never hold the stored objects.</summary>
        public static T Clone<T>(T item)
        {
            if (item == null) return default;
            var json = JsonSerializer.Serialize(item, item.GetType(), StandInJson.Options);
            return (T)JsonSerializer.Deserialize(json, item.GetType(), StandInJson.Options);
        }

        public static List<T> CloneAll<T>(IEnumerable<T> items) => items.Select(Clone).ToList();
    }

    public partial class RegionState
    {
        /// <summary>Tags by resource id or ARN, for every service in this region.</summary>
        public Dictionary<string, List<StandInTag>> Tags { get; set; } = new(StringComparer.Ordinal);

        /// <summary>Changes that AWS finishes some time after the call (REBOOTING → AVAILABLE …); not saved.</summary>
        [JsonIgnore]
        public List<PendingChange> Pending { get; } = new();

        /// <summary>Schedules <paramref name="apply"/> to run on the first call after <see cref="StandInState.TransitionDelay"/>;
        /// a later change for the same key replaces an earlier one.</summary>
        public void Later(string key, Action apply)
        {
            Pending.RemoveAll(p => p.Key == key);
            Pending.Add(new PendingChange { Key = key, Due = DateTime.UtcNow + StandInState.TransitionDelay, Apply = apply });
        }

        /// <summary>Runs the changes whose time has come, oldest first.</summary>
        public void Settle()
        {
            var now = DateTime.UtcNow;
            var due = Pending.Where(p => p.Due <= now).OrderBy(p => p.Due).ToList();
            foreach (var change in due)
            {
                Pending.Remove(change);
                change.Apply();
            }
        }

        /// <summary>Gives every collection left null by the file an empty one.</summary>
        public void AfterLoad() => StandInJson.FillNullCollections(this);

        public List<StandInTag> TagsOf(string resource)
        {
            if (!Tags.TryGetValue(resource, out var list))
            {
                list = new List<StandInTag>();
                Tags[resource] = list;
            }
            return list;
        }

        /// <summary>Adds or overwrites tags by key, as the tagging calls of AWS do.</summary>
        public void SetTags(string resource, IEnumerable<StandInTag> tags)
        {
            var list = TagsOf(resource);
            foreach (var tag in tags)
            {
                list.RemoveAll(t => t.Key == tag.Key);
                list.Add(new StandInTag { Key = tag.Key, Value = tag.Value ?? "" });
            }
        }

        public void RemoveTags(string resource, IEnumerable<string> keys)
        {
            if (!Tags.TryGetValue(resource, out var list)) return;
            var set = new HashSet<string>(keys);
            list.RemoveAll(t => set.Contains(t.Key));
        }
    }

    public partial class GlobalState
    {
        public void AfterLoad() => StandInJson.FillNullCollections(this);
    }

    public class PendingChange
    {
        public string Key { get; set; }
        public DateTime Due { get; set; }
        public Action Apply { get; set; }
    }

    /// <summary>One tag as the store keeps it, whatever the service's own Tag type.</summary>
    public class StandInTag
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
