// STAND-IN for the game's account service (sign-in, rewards, server status, crash reports), which
// is not part of this project. It serves the routes that the launcher's AccountClient and
// CrashReporter call, on http://127.0.0.1:PORT/ (PORT from the first argument, 5080 when absent),
// and keeps everything in memory: one seeded account, "goku" / "kamehameha", with two characters.
// Start: dotnet stubs/AccountServer/bin/Debug/net10.0/AccountServer.dll 5080
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// Requests are answered one at a time. Handle looks up the Bearer token in sessions and serves the
// icon and the routes that need no sign-in, all under a lock on accounts. It refuses every other
// route with 401 when the token is unknown. A thrown exception becomes a 500 reply, and a byte
// array is sent as PNG while anything else is sent as JSON. Some routes only imitate work: forgot
// and resend change nothing and return a fixed message. Founder is always 0, and vipExpiresAt is a
// fixed value for any VIP account.
var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
var sessions = new Dictionary<string, Account>();
var crashReports = 0L;
var capsulePrizes = new[] { new Prize("100 Cash", 100, 0), new Prize("Senzu", 0, 1001), new Prize("500 Cash", 500, 0) };
var shenlongPrizes = new[] { new Prize("5000 Cash", 5000, 0), new Prize("Dogi raro", 0, 2001) };
// A 1x1 PNG: every prize shows this icon.
var icon = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
var seed = new Account("goku", "kamehameha", "goku@example.com") { Cash = 1500, Vip = 1 };
seed.Characters.Add(new JsonObject { ["id"] = 1, ["name"] = "Kakarotto", ["level"] = 42, ["race"] = 0, ["raceName"] = "Humano", ["class"] = 1, ["className"] = "Lutador", ["gender"] = 0, ["guild"] = "Capsule Corp", ["zeni"] = 120000, ["playSeconds"] = 86400, ["deletePending"] = false });
seed.Characters.Add(new JsonObject { ["id"] = 2, ["name"] = "Piccolo", ["level"] = 30, ["race"] = 1, ["raceName"] = "Namekuseijin", ["class"] = 3, ["className"] = "Guerreiro", ["gender"] = 0, ["guild"] = null, ["zeni"] = 5000, ["playSeconds"] = 3600, ["deletePending"] = false });
accounts[seed.Username] = seed;

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"account service stand-in on http://127.0.0.1:{port}/");
while (true)
{
    var context = await listener.GetContextAsync();
    int status;
    object reply;
    try { (status, reply) = Handle(context.Request); }
    catch (Exception exception) { (status, reply) = Refuse(500, exception.Message, "server"); }
    var bytes = reply as byte[] ?? Encoding.UTF8.GetBytes(((JsonNode)reply).ToJsonString());
    context.Response.StatusCode = status;
    context.Response.ContentType = reply is byte[] ? "image/png" : "application/json";
    context.Response.Close(bytes, false);
}

(int, object) Handle(HttpListenerRequest request)
{
    var path = request.Url.AbsolutePath.Trim('/');
    var body = request.HasEntityBody ? JsonNode.Parse(new StreamReader(request.InputStream).ReadToEnd()) as JsonObject : null;
    string Field(string name) => body?[name]?.GetValue<string>()?.Trim() ?? "";
    var auth = request.Headers["Authorization"] ?? "";
    sessions.TryGetValue(auth.StartsWith("Bearer ") ? auth.Substring(7) : "", out var account);
    lock (accounts)
    {
        if (path.StartsWith("v1/rewards/icons/")) return (200, icon);
        switch (path)
        {
            case "v1/login":
                {
                    if (Field("username") == "" || Field("password") == "") return Refuse(400, "Informe usuário e senha.", "invalid");
                    if (!accounts.TryGetValue(Field("username"), out var found) || found.Password != Field("password"))
                        return Refuse(403, "Usuário ou senha incorretos.", "credentials");
                    var token = RandomNumberGenerator.GetHexString(64, true);
                    sessions[token] = found;
                    return (200, new JsonObject { ["token"] = token, ["account"] = Info(found) });
                }
            case "v1/register":
                if (Field("username").Length < 3 || Field("password").Length < 6 || !Field("email").Contains('@'))
                    return Refuse(400, "Usuário (3+ letras), senha (6+) e e-mail válidos são obrigatórios.", "invalid");
                if (accounts.ContainsKey(Field("username"))) return Refuse(409, "Esse usuário já existe.", "taken");
                accounts[Field("username")] = new Account(Field("username"), Field("password"), Field("email"));
                return Message("Conta criada. Já pode entrar.");
            case "v1/forgot":
                return Message("Se a conta existir, enviamos um e-mail para trocar a senha.");
            case "v1/resend":
                return Message("Se a conta existir e não estiver confirmada, reenviamos o e-mail de confirmação.");
            case "v1/status":
                return (200, new JsonObject { ["online"] = true, ["players"] = accounts.Values.Count(a => a.Ticket != null) });
            case "v1/crash-reports":
                return (200, new JsonObject { ["id"] = ++crashReports });
        }
        if (account == null) return Refuse(401, "Sessão expirada. Entre de novo.", "session");
        switch (path)
        {
            case "v1/logout":
                sessions.Remove(auth.Substring(7));
                if (!sessions.ContainsValue(account)) account.Ticket = null;
                return (200, new JsonObject { ["message"] = "Até logo!" });
            case "v1/me":
                return (200, Info(account));
            case "v1/characters":
                return (200, new JsonArray(account.Characters.Select(c => c.DeepClone()).ToArray()));
            case "v1/password":
                if (Field("current") != account.Password) return Refuse(403, "A senha atual não confere.", "credentials");
                if (Field("password").Length < 6) return Refuse(400, "A nova senha precisa de 6 ou mais caracteres.", "invalid");
                account.Password = Field("password");
                return Message("Senha trocada.");
            case "v1/email":
                if (Field("password") != account.Password) return Refuse(403, "Senha incorreta.", "credentials");
                if (!Field("email").Contains('@')) return Refuse(400, "E-mail inválido.", "invalid");
                account.Email = Field("email");
                return Message("E-mail trocado.");
            case "v1/ticket":
                account.Ticket = RandomNumberGenerator.GetHexString(32, true);
                return (200, new JsonObject { ["username"] = account.Username, ["ticket"] = account.Ticket });
            case "v1/rewards":
                return (200, Rewards(account));
            case "v1/rewards/capsule":
                if (account.NextCapsule > DateTime.UtcNow) return Refuse(409, "A cápsula ainda não está pronta.", "wait");
                account.NextCapsule = DateTime.UtcNow.AddHours(20);
                account.Balls = Math.Min(7, account.Balls + 1);
                return Win(account, "capsule", capsulePrizes[Random.Shared.Next(capsulePrizes.Length)]);
            case "v1/rewards/shenlong":
                if (account.Balls < 7) return Refuse(409, "Junte as 7 esferas para chamar o Shenlong.", "balls");
                account.Balls = 0;
                return Win(account, "shenlong", shenlongPrizes[Random.Shared.Next(shenlongPrizes.Length)]);
        }
        return Refuse(404, "Rota desconhecida.", "route");
    }
}

(int, object) Refuse(int status, string error, string code) => (status, new JsonObject { ["error"] = error, ["code"] = code });

(int, object) Message(string text) => (200, new JsonObject { ["message"] = text });

JsonObject Info(Account a) => new()
{
    ["username"] = a.Username, ["email"] = a.Email, ["cash"] = a.Cash, ["vip"] = a.Vip, ["vipExpiresAt"] = a.Vip > 0 ? "2027-01-31" : null,
    ["founder"] = 0, ["createdAt"] = a.CreatedAt, ["lastLogin"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm")
};

JsonObject PrizeJson(Prize p) => new() { ["label"] = p.Label, ["cash"] = p.Cash, ["item"] = p.Item, ["icon"] = "v1/rewards/icons/" + (p.Cash > 0 ? "cash" : "item") + ".png" };

JsonObject Rewards(Account a) => new()
{
    ["capsuleReady"] = a.NextCapsule <= DateTime.UtcNow, ["nextCapsuleAt"] = a.NextCapsule.ToString("yyyy-MM-dd HH:mm"), ["balls"] = a.Balls,
    ["canSummon"] = a.Balls >= 7, ["capsulePrizes"] = new JsonArray(capsulePrizes.Select(p => (JsonNode)PrizeJson(p)).ToArray()),
    ["shenlongPrizes"] = new JsonArray(shenlongPrizes.Select(p => (JsonNode)PrizeJson(p)).ToArray()),
    ["history"] = new JsonArray(a.History.Select(h => h.DeepClone()).ToArray())
};

(int, object) Win(Account a, string source, Prize prize)
{
    a.Cash += prize.Cash;
    a.History.Insert(0, new JsonObject { ["source"] = source, ["label"] = prize.Label, ["status"] = "entregue", ["createdAt"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm") });
    return (200, new JsonObject { ["prize"] = PrizeJson(prize), ["state"] = Rewards(a) });
}

record Prize(string Label, long Cash, long Item);

class Account(string username, string password, string email)
{
    public string Username { get; } = username;
    public string Password { get; set; } = password;
    public string Email { get; set; } = email;
    public long Cash { get; set; }
    public int Vip { get; set; }
    public int Balls { get; set; }
    public DateTime NextCapsule { get; set; } = DateTime.UtcNow;
    public string Ticket { get; set; }
    public string CreatedAt { get; } = DateTime.UtcNow.ToString("yyyy-MM-dd");
    public List<JsonObject> Characters { get; } = new();
    public List<JsonObject> History { get; } = new();
}
