/*
 * Adds each post to its player's totals and returns all totals. After the first post, a name is
 * only accepted with the token it was first sent with.
 */
#:sdk Microsoft.NET.Sdk.Web
#:property PublishAot=false
#:property Nullable=disable
// Stand-in for the tally server on http://localhost:5000, players kept in memory. POST /count {name, token, count}.
var players = new Dictionary<string, Player>();
var app = WebApplication.Create(args);
app.MapPost("/count", (Req r) => {
    lock (players) {
        if (string.IsNullOrEmpty(r.name)) return Results.BadRequest();
        var p = players.TryGetValue(r.name, out var old) ? old : players[r.name] = new Player { name = r.name, token = r.token };
        if (p.token != r.token) return Results.StatusCode(403);
        if (p.day != DateTime.Today) (p.day, p.today) = (DateTime.Today, 0);
        p.count += r.count;
        p.today += r.count;
        var list = players.Values.Select(e => new { e.name, e.count, today = e.day == DateTime.Today ? e.today : 0 }).ToArray();
        return Results.Ok(new { total = list.Sum(e => e.count), todayTotal = list.Sum(e => e.today), players = list });
    }
});
app.Run("http://localhost:5000");

record Req(string name, string token, int count);
class Player { public string name, token; public int count, today; public DateTime day; }
