// Stand-in for the tax-invoice web API (the real service can't be had here): a small working
// replacement, on loopback at the address given on the command line, with its state in memory,
// seeded from seed.json beside it. It serves the calls ExcelMoaddiyan makes and answers every
// error as a JSON-encoded string.
using System.Text.Json;
using System.Text.Json.Serialization;
using DordaBex.Models.Import;
using DordaBex.Models.Intamedia;
using DordaBex.Models.Workspace;
using RSecurityBackend.Models.Auth.ViewModels;

// Login matches the posted username and password against the seeded users and stores a new session
// under a random 64-hex-digit token, and every other route looks that token up from the Bearer
// header and answers 401 without it. Routes taking a workspace id also need the caller among that
// company's member ids, else 404. Invoices sit in one list per seeded workspace, which refuses a
// repeated invoice number with 400 and reports the highest number as the last. One lock guards
// both the sessions and the invoice lists.
var url = args.Length > 0 ? args[0] : "http://127.0.0.1:5080";
var jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
jsonOptions.Converters.Add(new JsonStringEnumConverter());
var seed = JsonSerializer.Deserialize<Seed>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")), jsonOptions);

var sessions = new Dictionary<string, LoggedOnUserModel>();
var invoices = seed.Companies.ToDictionary(c => c.Company.Workspace.Id, c => new List<IntamediaInvoice>());
var gate = new object();

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls(url);
builder.Logging.ClearProviders();
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
var app = builder.Build();

IResult Error(string message, int status) => Results.Json(message, statusCode: status);

// The session whose bearer token the request carries, or null.
LoggedOnUserModel Caller(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    lock (gate)
    {
        return header.StartsWith("Bearer ") && sessions.TryGetValue(header.Substring(7), out var s) ? s : null;
    }
}

// The company with that id when the caller is one of its members, or null.
SeedCompany CompanyOf(LoggedOnUserModel caller, Guid workspaceId) =>
    seed.Companies.FirstOrDefault(c => c.Company.Workspace.Id == workspaceId && c.MemberIds.Contains(caller.User.Id.Value));

app.MapPost("/api/users/login", (LoginRequest login) =>
{
    var user = seed.Users.FirstOrDefault(u => u.Username == login.Username && u.Password == login.Password);
    if (user == null)
        return Error("نام کاربری یا گذرواژه نادرست است.", 401);
    var session = new LoggedOnUserModel
    {
        User = new PublicRAppUser { Id = user.Id },
        Token = Convert.ToHexString(Guid.NewGuid().ToByteArray()) + Convert.ToHexString(Guid.NewGuid().ToByteArray()),
        SessionId = Guid.NewGuid(),
    };
    lock (gate)
    {
        sessions[session.Token] = session;
    }
    return Results.Ok(session);
});

app.MapDelete("/api/users/delsession", (HttpRequest request, Guid userId, Guid sessionId) =>
{
    var caller = Caller(request);
    if (caller == null)
        return Error("نشست معتبر نیست.", 401);
    lock (gate)
    {
        var token = sessions.Where(s => s.Value.User.Id == userId && s.Value.SessionId == sessionId).Select(s => s.Key).FirstOrDefault();
        if (token == null || userId != caller.User.Id)
            return Error("نشست یافت نشد.", 404);
        sessions.Remove(token);
    }
    return Results.Ok(true);
});

app.MapGet("/api/workspace/ex", (HttpRequest request, bool onlyActive, bool onlyOwned, bool onlyMember) =>
{
    var caller = Caller(request);
    if (caller == null)
        return Error("نشست معتبر نیست.", 401);
    var userId = caller.User.Id.Value;
    return Results.Ok(seed.Companies
        .Where(c => c.MemberIds.Contains(userId))
        .Where(c => !onlyActive || c.Active)
        .Where(c => !onlyOwned || c.OwnerId == userId)
        .Where(c => !onlyMember || c.OwnerId != userId)
        .Select(c => c.Company).ToArray());
});

app.MapGet("/api/excelmapping/{workspaceId}", (HttpRequest request, Guid workspaceId) =>
{
    var caller = Caller(request);
    if (caller == null)
        return Error("نشست معتبر نیست.", 401);
    var company = CompanyOf(caller, workspaceId);
    return company == null ? Error("شرکت یافت نشد.", 404) : Results.Ok(company.Mappings.ToArray());
});

app.MapGet("/api/invoice/{workspaceId}/last", (HttpRequest request, Guid workspaceId) =>
{
    var caller = Caller(request);
    if (caller == null)
        return Error("نشست معتبر نیست.", 401);
    if (CompanyOf(caller, workspaceId) == null)
        return Error("شرکت یافت نشد.", 404);
    lock (gate)
    {
        return Results.Json(invoices[workspaceId].OrderByDescending(i => i.InvoiceNumber).FirstOrDefault());
    }
});

app.MapPost("/api/invoice/{workspaceId}", (HttpRequest request, Guid workspaceId, IntamediaInvoice invoice) =>
{
    var caller = Caller(request);
    if (caller == null)
        return Error("نشست معتبر نیست.", 401);
    if (CompanyOf(caller, workspaceId) == null)
        return Error("شرکت یافت نشد.", 404);
    lock (gate)
    {
        if (invoices[workspaceId].Any(i => i.InvoiceNumber == invoice.InvoiceNumber))
            return Error($"صورتحساب با شمارهٔ {invoice.InvoiceNumber} قبلاً ثبت شده است.", 400);
        invoice.WorkspaceId = workspaceId;
        invoices[workspaceId].Add(invoice);
    }
    return Results.Ok(invoice);
});

app.Run();

record LoginRequest(string Username, string Password);

class Seed
{
    public List<SeedUser> Users { get; set; }
    public List<SeedCompany> Companies { get; set; }
}

class SeedUser
{
    public Guid Id { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
}

class SeedCompany
{
    public Guid OwnerId { get; set; }
    public List<Guid> MemberIds { get; set; }
    public bool Active { get; set; }
    public WorkspaceExViewModel Company { get; set; }
    public List<ExcelMapping> Mappings { get; set; }
}
