// Stand-in for the product's backend server: started as `Server <port> <data.json>`, bound to
// 127.0.0.1 only. Each concern answers from its own section of the data file; add an endpoint
// file and a section for each further part of the backend's API.
using SelvaLin.Stubs.Server;

if (args.Length < 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: Server <port> <data.json>");
    return 2;
}

var data = new DataFile(args[1]);
var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Services.AddSingleton(data);
builder.Services.AddSingleton<Sessions>();
var app = builder.Build();

AppConfigEndpoint.Map(app);
FilesEndpoint.Map(app);

// The add-in's API: every call carries the headers ApiService signs it with.
var api = app.MapGroup("/").AddEndpointFilter(async (context, next) => Sessions.CheckSignature(context.HttpContext.Request) ?? await next(context));
AuthEndpoint.Map(app, api);
UserEndpoint.Map(api);
MessagesEndpoint.Map(api);
ContentEndpoint.Map(api);

app.Run();
return 0;
