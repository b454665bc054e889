// Stands in for the maker's account and client database: users from users.json; sign-in tokens, client
// slots, Global Network totals and results, logged errors and notified reports in state.json, and
// reports as files, all in the state folder so that they outlive a restart.
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using TeamRobot;
using TeamRobot.Azure;
using TeamRobot.Wow.Simulator;
using TeamRobot.Wow.Simulator.Data;

namespace GarmetraStandIn
{
    public record User(string Username, string Password, bool Premium);

    public record LoginRequest(string Username, string Password, bool IsToken);

    /// <summary>
    /// The client's ping body and connect answer (ClientServices.ConnectRequest, ConnectResponse).
    /// </summary>
    public record ConnectRequest(string ClientId, bool IsGlobalNetwork, double GlobalNetworkSec, double GlobalNetworkIterations);

    public class ConnectResponse
    {
        public SasInfo QueueInfo { get; set; }
        public SasInfo ChunkQueueInfo { get; set; }
        public SasInfo ChunkTableInfo { get; set; }
        public SasInfo GnChunkQueueInfo { get; set; }
        public SasInfo GnLockTableInfo { get; set; }
        public string ClientId { get; set; }
    }

    /// <summary>
    /// A try route's submission: Version overrides the announced one; ChunkSize is for a batch,
    /// VariantIndexes for a Global Network chunk.
    /// </summary>
    public record TrySubmit(string Username, SimRunSetup Setup, int? Version, int ChunkSize, List<int> VariantIndexes);

    public record GnChunkRecord(string ClientId, string Username, bool IsError, DateTime At, SimChunkResult Result);

    public class ClientSlot
    {
        public string Username { get; set; }
        public bool Connected { get; set; }
        public DateTime LastSeen { get; set; }
        public bool IsGlobalNetwork { get; set; }
    }

    public class GnTotal
    {
        public double Seconds { get; set; }
        public double Iterations { get; set; }
    }

    public class State
    {
        /// <summary>
        /// Username by token.
        /// </summary>
        public Dictionary<string, string> Tokens { get; set; } = new();
        public Dictionary<string, ClientSlot> Clients { get; set; } = new();
        public Dictionary<string, GnTotal> GlobalNetwork { get; set; } = new();
        public List<GnChunkRecord> GlobalNetworkChunks { get; set; } = new();
        public List<ErrorData> Errors { get; set; } = new();
        public List<string> Notified { get; set; } = new();
    }

    public class Store
    {
        private const int MAX_FAILURES = 5;
        private const int MAX_KEPT = 1000;
        private static readonly TimeSpan FailureWindow = TimeSpan.FromMinutes(5);
        private static readonly Regex IdPattern = new Regex("^[A-Za-z0-9-]{1,64}$");

        private readonly object _lock = new();
        private readonly string _file;
        private readonly string _reports;
        private readonly TimeSpan _slotTimeout;
        private readonly Dictionary<string, User> _users;
        private readonly Dictionary<string, List<DateTime>> _failures = new();
        private readonly State _state;

        /// <summary>
        /// A client slot that has not pinged for slotTimeout may be taken by another client.
        /// </summary>
        public Store(string dir, string usersFile, TimeSpan slotTimeout)
        {
            _reports = Path.Combine(dir, "reports");
            Directory.CreateDirectory(_reports);
            _file = Path.Combine(dir, "state.json");
            _slotTimeout = slotTimeout;
            _users = JsonUtility.DeserializeObject<List<User>>(File.ReadAllText(usersFile)).ToDictionary(x => x.Username.ToLowerInvariant());
            _state = File.Exists(_file) ? JsonUtility.DeserializeObject<State>(File.ReadAllText(_file)) : new State();
        }

        public bool IsUser(string username)
        {
            return username != null && _users.ContainsKey(username.ToLowerInvariant());
        }

        /// <summary>
        /// 200 with a new token (a saved token is replaced by it), else 401 for a wrong password, 403
        /// for an unknown saved token, 409 after MAX_FAILURES for the name within FailureWindow.
        /// </summary>
        public (int Status, string Token, string Message) Login(string username, string password, bool isToken)
        {
            var name = (username ?? "").ToLowerInvariant();
            lock (_lock)
            {
                if (isToken)
                {
                    if (password == null || !_state.Tokens.TryGetValue(password, out var owner) || owner != name)
                    {
                        return (403, null, "The saved credentials are not valid.");
                    }
                    _state.Tokens.Remove(password);
                }
                else
                {
                    var now = DateTime.UtcNow;
                    var failures = _failures.TryGetValue(name, out var list) ? list : _failures[name] = new List<DateTime>();
                    failures.RemoveAll(x => x < now - FailureWindow);
                    if (failures.Count >= MAX_FAILURES)
                    {
                        return (409, null, "Too many failed attempts. Please wait a few minutes.");
                    }
                    if (!_users.TryGetValue(name, out var user) || user.Password != password)
                    {
                        failures.Add(now);
                        return (401, null, "The username or password is not correct.");
                    }
                    failures.Clear();
                }
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
                _state.Tokens[token] = name;
                Save();
                return (200, token, null);
            }
        }

        /// <summary>
        /// The user's name when the token is theirs, else null.
        /// </summary>
        public string CheckToken(string username, string token)
        {
            lock (_lock)
            {
                return token != null && _state.Tokens.TryGetValue(token, out var owner) && owner == username?.ToLowerInvariant() ? owner : null;
            }
        }

        /// <summary>
        /// Takes a client slot (free users 1, premium 100) and answers its ClientId: the sent one when it
        /// is this user's, else a new one. Null when every slot is taken.
        /// </summary>
        public string Connect(string username, string sentId)
        {
            lock (_lock)
            {
                var now = DateTime.UtcNow;
                foreach (var stale in _state.Clients.Values.Where(x => x.Connected && now - x.LastSeen > _slotTimeout))
                {
                    stale.Connected = false;
                }
                var id = OwnsClient(username, sentId) ? sentId : null;
                if (_state.Clients.Count(x => x.Value.Connected && x.Value.Username == username && x.Key != id) >= (_users[username].Premium ? 100 : 1))
                {
                    return null;
                }
                id ??= TrUtil.NewGuid();
                _state.Clients[id] = new ClientSlot { Username = username, Connected = true, LastSeen = now };
                Save();
                return id;
            }
        }

        /// <summary>
        /// Keeps a connected client's slot and adds the Global Network work it reports to the user's
        /// totals. False for a client that is not connected for this user.
        /// </summary>
        public bool Ping(string username, ConnectRequest ping)
        {
            lock (_lock)
            {
                if (!OwnsClient(username, ping.ClientId) || !_state.Clients[ping.ClientId].Connected)
                {
                    return false;
                }
                _state.Clients[ping.ClientId].LastSeen = DateTime.UtcNow;
                _state.Clients[ping.ClientId].IsGlobalNetwork = ping.IsGlobalNetwork;
                var total = _state.GlobalNetwork.TryGetValue(username, out var known) ? known : _state.GlobalNetwork[username] = new GnTotal();
                total.Seconds += Math.Max(0, ping.GlobalNetworkSec);
                total.Iterations += Math.Max(0, ping.GlobalNetworkIterations);
                Save();
                return true;
            }
        }

        public bool Disconnect(string username, string clientId)
        {
            lock (_lock)
            {
                if (!OwnsClient(username, clientId))
                {
                    return false;
                }
                _state.Clients[clientId].Connected = false;
                Save();
                return true;
            }
        }

        public bool OwnsClient(string username, string clientId)
        {
            lock (_lock)
            {
                return clientId != null && _state.Clients.TryGetValue(clientId, out var slot) && slot.Username == username;
            }
        }

        /// <summary>
        /// Adds to one of the kept lists, which hold the latest MAX_KEPT entries.
        /// </summary>
        public void Add<T>(Func<State, List<T>> list, T item)
        {
            lock (_lock)
            {
                list(_state).Add(item);
                if (list(_state).Count > MAX_KEPT)
                {
                    list(_state).RemoveAt(0);
                }
                Save();
            }
        }

        public T Read<T>(Func<State, T> read)
        {
            lock (_lock)
            {
                return read(_state);
            }
        }

        /// <summary>
        /// All that is kept, as JSON, with only the clients whose slots are taken.
        /// </summary>
        public string Snapshot(object server)
        {
            lock (_lock)
            {
                var now = DateTime.UtcNow;
                var clients = _state.Clients.Where(x => x.Value.Connected && now - x.Value.LastSeen <= _slotTimeout)
                    .GroupBy(x => x.Value.Username)
                    .ToDictionary(g => g.Key, g => g.Select(x => new { ClientId = x.Key, x.Value.LastSeen, x.Value.IsGlobalNetwork }));
                return JsonUtility.SerializeObject(new { Server = server, Clients = clients, _state.GlobalNetwork, _state.GlobalNetworkChunks, _state.Errors, _state.Notified });
            }
        }

        public SimReport GetReport(string id)
        {
            lock (_lock)
            {
                var path = id != null && IdPattern.IsMatch(id) ? Path.Combine(_reports, id + ".json") : null;
                return path != null && File.Exists(path) ? JsonUtility.DeserializeObject<SimReport>(File.ReadAllText(path)) : null;
            }
        }

        /// <summary>
        /// The report's id must be one this server made (GetReport found it, or TrUtil.NewGuid).
        /// </summary>
        public void SaveReport(SimReport report)
        {
            lock (_lock)
            {
                File.WriteAllText(Path.Combine(_reports, report.Id + ".json"), JsonUtility.SerializeObject(report));
            }
        }

        private void Save()
        {
            File.WriteAllText(_file + ".tmp", JsonUtility.SerializeObject(_state, true, false, false));
            File.Move(_file + ".tmp", _file, true);
        }
    }
}
