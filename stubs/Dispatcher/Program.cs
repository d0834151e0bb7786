// Stand-in for the servers that the tests and the example need; it is not the real dispatcher.
// It serves the endpoints that HttpClientTest asks for (/helloworld, /verify, /sleep, /infinite),
// holds port 8082 without ever accepting a connection, and maps the relay API of RelayStub.
// It listens on http://localhost:8081 unless --urls says otherwise.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

DispatcherStub.Build(args).Run();

public static class DispatcherStub
{
	public static WebApplication Build(string[] args)
	{
		WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
		if (builder.Configuration["urls"] == null)
			builder.WebHost.UseUrls("http://localhost:8081");
		WebApplication app = builder.Build();

		RelayStub.Map(app);
		app.Map("/helloworld", () => "Hello World!");
		// An empty form still holds the closing boundary, but no field.
		app.MapPost("/verify", async (HttpRequest request) =>
			(await request.ReadFormAsync()).Count > 0 ? Results.Ok() : Results.StatusCode(422));
		app.Map("/sleep", async () =>
		{
			await Task.Delay(3000);
			return Results.Ok();
		});
		app.Map("/infinite", async (HttpRequest request) =>
		{
			await request.Body.CopyToAsync(Stream.Null);
			return Results.Ok();
		});

		Socket[] sockets = HoldPortWithoutAccepting(8082);
		app.Lifetime.ApplicationStopped.Register(() => Array.ForEach(sockets, s => s.Dispose()));
		return app;
	}

	/// <summary>
	/// A listener with backlog 0 whose queue is filled by two connections of its own, so that any
	/// further connect hangs until the client gives up.
	/// </summary>
	static Socket[] HoldPortWithoutAccepting(int port)
	{
		IPEndPoint endPoint = new IPEndPoint(IPAddress.Loopback, port);
		Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		listener.Bind(endPoint);
		listener.Listen(0);
		Socket[] sockets = { listener, new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp), new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) };
		// Not awaited: once the queue is full, a connect never completes.
		sockets[1].ConnectAsync(endPoint);
		sockets[2].ConnectAsync(endPoint);
		return sockets;
	}
}
